// Stand-in for the game's WearNTear class: a placed piece's material, its support rule (worked out
// every half second for all pieces in list order; what has too little support falls) and its
// removal: drops, loose fragments, the destroy effect.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Unlike the game's class, this stub keeps no health and takes no damage: a piece goes only when
/// its support drops below its material's minimum or when Remove or Destroy is called. Removal
/// makes no network call either: Destroy calls RPC_CreateFragments directly with peer 0, and the
/// peer argument is ignored.
/// </summary>
public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood }

    // A loose piece of debris left by a destroyed piece, and the effect objects destroyed pieces
    // made (stub-only).
    public class Fragment : MonoBehaviour { }
    public static readonly List<GameObject> s_effects = new List<GameObject>();

    static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    static readonly Collider[] s_hits = new Collider[128];
    static float s_nextUpdate;
    static int s_mask;

    public Piece m_piece;
    public MaterialType m_materialType;
    public bool m_supports = true;
    public bool m_noSupportWear = true;
    public Vector3 m_comOffset;
    public bool m_forceCorrectCOMCalculation;
    public EffectList m_destroyedEffect = new EffectList();

    float m_support;
    List<WearNTear> m_supportWearNTear = new List<WearNTear>();
    List<float> m_supportValue = new List<float>();
    List<Collider> m_supportColliders = new List<Collider>();
    bool m_clearCachedSupport;
    int m_myIndex = -1;

    public static List<WearNTear> GetAllInstances() { return s_allInstances; }

    // Prefabs under the hidden prefab holder are not placed pieces.
    public void Awake()
    {
        m_piece = GetComponent<Piece>();
        m_supportWearNTear = new List<WearNTear>();
        m_supportValue = new List<float>();
        m_supportColliders = new List<Collider>();
        GetMaterialProperties(out m_support, out _, out _, out _);
        m_myIndex = -1;
        if (!gameObject.activeInHierarchy) return;
        m_myIndex = s_allInstances.Count;
        s_allInstances.Add(this);
    }

    // The last piece of the list takes the place of the one that goes.
    public void OnDestroy()
    {
        if (m_myIndex < 0 || m_myIndex >= s_allInstances.Count || !ReferenceEquals(s_allInstances[m_myIndex], this)) return;
        int last = s_allInstances.Count - 1;
        WearNTear moved = s_allInstances[last];
        s_allInstances[m_myIndex] = moved;
        moved.m_myIndex = m_myIndex;
        s_allInstances.RemoveAt(last);
        m_myIndex = -1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlaced() { m_clearCachedSupport = true; }

    // Whichever piece updates first in a frame runs the round for all, every half second.
    void Update()
    {
        if (m_myIndex < 0 || (Time.time < s_nextUpdate && s_nextUpdate - Time.time <= 0.5f)) return;
        s_nextUpdate = Time.time + 0.5f;
        for (int i = 0; i < s_allInstances.Count; i++)
        {
            WearNTear piece = s_allInstances[i];
            piece.UpdateSupport();
            if (!piece.HaveSupport()) piece.Destroy();
        }
    }

    void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: maxSupport = 1000f; minSupport = 100f; horizontalLoss = 1f; verticalLoss = 0.125f; break;
            case MaterialType.Iron: maxSupport = 1500f; minSupport = 20f; horizontalLoss = 0.07f; verticalLoss = 0.077f; break;
            case MaterialType.HardWood: maxSupport = 140f; minSupport = 10f; horizontalLoss = 0.1f; verticalLoss = 0.083f; break;
            default: maxSupport = 100f; minSupport = 10f; horizontalLoss = 0.15f; verticalLoss = 0.1f; break;
        }
    }

    float GetSupport() { return m_support; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveSupport()
    {
        GetMaterialProperties(out _, out float min, out _, out _);
        return !m_noSupportWear || m_support >= min;
    }

    Bounds ColliderBounds()
    {
        Bounds b = new Bounds(transform.position, Vector3.zero);
        foreach (Collider c in GetComponentsInChildren<Collider>())
            if (!c.isTrigger) b.Encapsulate(c.bounds);
        return b;
    }

    // The highest ground under the middle and the corners of the bounds.
    static float GroundUnder(Bounds b)
    {
        if (ZoneSystem.instance == null) return 0f;
        float ground = ZoneSystem.instance.GetGroundHeight(b.center);
        for (int i = 0; i < 4; i++)
            ground = Mathf.Max(ground, ZoneSystem.instance.GetGroundHeight(new Vector3((i & 1) == 0 ? b.min.x : b.max.x, 0f, (i & 2) == 0 ? b.min.z : b.max.z)));
        return ground;
    }

    // Full support on the ground (or on anything solid that is no piece); otherwise the best of
    // the touching pieces' support, less a loss by distance: horizontal sideways, vertical from below.
    void UpdateSupport()
    {
        GetMaterialProperties(out float max, out _, out float horizontal, out float vertical);
        float before = m_support;
        m_supportWearNTear.Clear();
        m_supportValue.Clear();
        m_supportColliders.Clear();
        Bounds own = ColliderBounds();
        if (!m_noSupportWear || own.min.y <= GroundUnder(own) + 0.15f) { m_support = max; m_clearCachedSupport = before != max; return; }
        if (s_mask == 0) s_mask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
        Vector3 com = transform.position + transform.rotation * m_comOffset;
        float best = 0f;
        foreach (Collider collider in GetComponentsInChildren<Collider>())
        {
            if (collider.isTrigger) continue;
            Bounds b = collider.bounds;
            int n = Physics.OverlapBoxNonAlloc(b.center, b.extents + Vector3.one * 0.15f, s_hits, Quaternion.identity, s_mask);
            for (int i = 0; i < n; i++)
            {
                Collider hit = s_hits[i];
                if (hit.isTrigger || hit.attachedRigidbody != null || hit.transform.IsChildOf(transform)) continue;
                WearNTear other = hit.GetComponentInParent<WearNTear>();
                if (other == null) { m_support = max; m_clearCachedSupport = before != max; return; }
                if (!other.m_supports) continue;
                Vector3 otherCom = other.transform.position + other.transform.rotation * other.m_comOffset;
                float d = Vector3.Distance(com, otherCom) + 0.1f;
                float dh = Vector3.Distance(com, other.transform.position) + 0.1f;
                if (dh < d && !m_forceCorrectCOMCalculation) d = dh;
                float value = other.GetSupport();
                best = Mathf.Max(best, value * (1f - horizontal * d));
                Vector3 point = hit.ClosestPoint(com);
                if (point.y >= com.y + 0.05f) continue;
                Vector3 dir = (point - com).normalized;
                if (dir.y < 0f) best = Mathf.Max(best, value * (1f - Mathf.Lerp(horizontal, vertical, Mathf.Acos(1f - Mathf.Abs(dir.y)) / 1.5707964f) * d));
                // The pieces it rests on, remembered with their support.
                m_supportWearNTear.Add(other);
                m_supportValue.Add(value);
                m_supportColliders.Add(hit);
            }
        }
        m_support = Mathf.Min(best, max);
        m_clearCachedSupport = m_support != before;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Remove(bool blockDrop = false)
    {
        Destroy(null, blockDrop);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        if (this == null) return;
        if (!blockDrop && m_piece != null) m_piece.DropResources();
        if (!blockDrop) GetComponent<DropOnDestroyed>()?.OnDestroyed();
        if (m_destroyedEffect != null) s_effects.AddRange(m_destroyedEffect.Create(transform.position, transform.rotation));
        RPC_CreateFragments(0L);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }

    // Three loose fragments around the piece's middle.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_CreateFragments(long peer)
    {
        Bounds b = ColliderBounds();
        for (int i = 0; i < 3; i++)
        {
            GameObject fragment = StubWorld.Track(new GameObject("fragment " + Utils.GetPrefabName(gameObject)));
            fragment.transform.position = b.center + new Vector3(i - 1, 0f, 0f) * b.extents.x * 0.5f;
            fragment.AddComponent<Fragment>();
        }
    }
}
