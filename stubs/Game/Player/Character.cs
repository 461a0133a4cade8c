// Stand-in for the game's Character and Humanoid classes: a creature or the player with a
// faction, health, a body that falls onto the ground (or flies), the check that puts him
// back onto the ground when he gets below it, and (Humanoid) an inventory with the item in
// the right hand.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters }

    // Metres a second while flying; running flies 2.5 times as fast.
    public static float m_debugFlySpeed = 20f;
    public Faction m_faction = Faction.AnimalsVeg;
    public float m_health = 100f;
    public Rigidbody m_body;
    public bool m_run;
    protected bool m_debugFly, m_onGround;
    const float Gravity = 20f;

    protected virtual void Awake()
    {
        m_body = GetComponent<Rigidbody>();
    }

    protected virtual void Update() { UnderWorldCheck(Time.deltaTime); }

    public bool IsDebugFlying() { return m_debugFly; }
    public void ToggleDebugFly() { m_debugFly = !m_debugFly; if (m_body != null) m_body.linearVelocity = Vector3.zero; }
    public virtual bool InGodMode() { return false; }
    public bool IsDead() { return m_health <= 0f; }

    public void Damage(HitData hit)
    {
        if (InGodMode() || IsDead()) return;
        m_health -= hit.m_damage;
        if (IsDead() && !(this is Player)) Destroy(gameObject);
    }

    // Moves by the given horizontal and vertical wish: flying it goes there, walking it
    // falls under gravity and lands on the terrain or on a solid object. With collisions on,
    // solid objects stop the move and the terrain cannot be passed downwards.
    protected void Move(Vector3 move, bool jump, float dt)
    {
        Vector3 p = transform.position;
        bool collide = m_body == null || m_body.detectCollisions;
        Vector3 v = m_body != null ? m_body.linearVelocity : Vector3.zero;
        if (!m_debugFly)
        {
            float floor = Floor(p, Mathf.Max(0f, -v.y * dt));
            m_onGround = p.y <= floor + 0.01f && v.y <= 0f;
            if (m_onGround)
            {
                if (v.y < -16f) Damage(new HitData { m_damage = (-v.y - 16f) * 4f });
                v.y = jump ? 8f : 0f;
                p.y = floor;
            }
            else v.y -= Gravity * dt;
            move.y = v.y * dt;
        }
        if (collide && move.sqrMagnitude > 0f && Blocked(p, new Vector3(move.x, 0f, move.z))) move.x = move.z = 0f;
        p += move;
        if (collide && !m_debugFly) p.y = Mathf.Max(p.y, Floor(p, 0f) - 0.01f);
        if (collide && m_debugFly && ZoneSystem.instance != null) p.y = Mathf.Max(p.y, ZoneSystem.instance.GetGroundHeight(p));
        transform.position = p;
        if (m_body != null) { m_body.linearVelocity = v; m_body.position = p; }
        UnderWorldCheck(dt);
    }

    static int SolidMask { get { return LayerMask.GetMask("Default", "static_solid", "piece", "terrain"); } }

    // The highest ground under p: the terrain, or a solid object within reach below.
    float Floor(Vector3 p, float reach)
    {
        float floor = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : float.MinValue;
        if ((m_body == null || m_body.detectCollisions) && Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 0.6f + reach, SolidMask))
            floor = Mathf.Max(floor, hit.point.y);
        return floor;
    }

    static bool Blocked(Vector3 p, Vector3 step)
    {
        float length = step.magnitude;
        return length > 0f && Physics.Raycast(p + Vector3.up * 0.9f, step / length, out RaycastHit _, length + 0.3f, LayerMask.GetMask("Default", "static_solid", "piece"));
    }

    // A character that got below the ground is put back onto it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnderWorldCheck(float dt)
    {
        if (ZoneSystem.instance == null) return;
        Vector3 p = transform.position;
        float ground = ZoneSystem.instance.GetGroundHeight(p);
        if (p.y >= ground - 0.5f) return;
        p.y = ground + 0.2f;
        transform.position = p;
        if (m_body == null) return;
        m_body.position = p;
        m_body.linearVelocity = Vector3.zero;
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() { return m_inventory; }
    public ItemDrop.ItemData GetRightItem() { return m_rightItem; }

    public virtual bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.GetAllItems().Contains(item)) return false;
        if (m_rightItem != null) UnequipItem(m_rightItem);
        m_rightItem = item;
        return true;
    }

    public virtual void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null || item != m_rightItem) return;
        m_rightItem = null;
    }
}
