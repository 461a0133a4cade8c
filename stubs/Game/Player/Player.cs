// Stand-in for the game's Player class: the local player's walking, jumping, running and
// debug flying, stamina, god mode, and building with the hammer: the build table of the
// equipped tool, the ghost where the camera looks within reach, placing (requirements,
// resources, stamina and tool wear) and removing pieces, and messages to the HUD.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown }

    public static Player m_localPlayer;
    public long m_playerID = 1;
    public bool m_noPlacementCost;
    public float m_maxPlaceDistance = 5f;
    public GameObject m_placementGhost;
    public int m_placeRotation;
    public float m_scrollAmountThreshold = 0.1f;
    public int m_placeRayMask;
    public PieceTable m_buildPieces;
    public float m_stamina = 100f, m_maxStamina = 100f;
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public bool m_godMode, m_teleporting, m_intro;
    Piece m_hoveringPiece;
    bool m_placementValid;
    Vector3 m_placePos;
    Quaternion m_placeRot;
    float m_staminaUsedAt = -10f;
    const float SwingStamina = 5f, JumpStamina = 10f, RunStamina = 10f;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
    }

    void OnDestroy()
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Update()
    {
        if (this != m_localPlayer) { base.Update(); return; }
        float dt = Time.deltaTime;
        bool takeInput = TakeInput();
        m_run = takeInput && ZInput.GetButton("Run");
        UpdateBuildGuiInput();
        // The hide key puts the tool in hand away.
        if (takeInput && ZInput.GetButtonDown("Hide")) UnequipItem(GetRightItem());
        UpdatePlacement(takeInput, dt);
        Vector3 move = Vector3.zero;
        if (takeInput)
        {
            Transform look = GameCamera.instance != null ? GameCamera.instance.transform : transform;
            Vector3 forward = look.forward, right = look.right;
            forward.y = right.y = 0f;
            move = forward.normalized * Axis("Forward", "Backward") + right.normalized * Axis("Right", "Left");
            if (m_debugFly) move.y = Axis("Jump", "Crouch");
            if (move.sqrMagnitude > 1f) move.Normalize();
        }
        bool jump = takeInput && !m_debugFly && ZInput.GetButtonDown("Jump") && m_onGround;
        if (jump) UseStamina(JumpStamina);
        if (m_run && !m_debugFly && move.sqrMagnitude > 0f) UseStamina(RunStamina * dt);
        float speed = m_debugFly ? m_debugFlySpeed * (m_run ? 2.5f : 1f) : m_run ? 7f : 4f;
        Move(move * speed * dt, jump, dt);
        if (Time.time - m_staminaUsedAt > 1f) m_stamina = Mathf.Min(m_maxStamina, m_stamina + 10f * dt);
    }

    static float Axis(string plus, string minus) { return (ZInput.GetButton(plus) ? 1f : 0f) - (ZInput.GetButton(minus) ? 1f : 0f); }

    // False while the chat, the console, a text box, the menu, the inventory or the map has the keyboard.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        return !(Chat.instance != null && Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible()
            && !Menu.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen();
    }

    public Vector3 GetEyePoint() { return transform.position + Vector3.up * 1.6f; }
    public long GetPlayerID() { return m_playerID; }
    public bool IsTeleporting() { return m_teleporting; }
    public bool InIntro() { return m_intro; }
    public void SetGodMode(bool on) { m_godMode = on; }
    public override bool InGodMode() { return m_godMode; }
    public float GetStamina() { return m_stamina; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseStamina(float v)
    {
        if (v <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaUsedAt = Time.time;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public void SetNoPlacementCost(bool value)
    {
        if (value == m_noPlacementCost) return;
        m_noPlacementCost = value;
        UpdateAvailablePiecesList();
    }

    // Taking out a tool with a build table puts the player in place mode.
    public override bool EquipItem(ItemDrop.ItemData item)
    {
        if (!base.EquipItem(item)) return false;
        m_buildPieces = item.m_shared.m_buildPieces;
        UpdateAvailablePiecesList();
        return true;
    }

    public override void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null || item != m_rightItem) return;
        base.UnequipItem(item);
        m_buildPieces = null;
        if (Hud.IsPieceSelectionVisible()) Hud.instance.TogglePieceSelection();
    }

    public bool InPlaceMode() { return m_buildPieces != null; }
    public void UpdateAvailablePiecesList() { if (m_buildPieces != null) m_buildPieces.UpdateAvailable(); }
    public Piece GetSelectedPiece() { return m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null; }
    public Piece GetHoveringPiece() { return m_hoveringPiece != null ? m_hoveringPiece : null; }

    // IsKnown: a known piece (all are in no-cost mode). CanBuild: the crafting station in range and,
    // unless in no-cost mode, each resource in the inventory.
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null) return false;
        if (mode == RequirementMode.IsKnown) return m_noPlacementCost || m_knownRecipes.Contains(piece.m_name);
        if (mode == RequirementMode.CanBuild && piece.m_craftingStation != null
            && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null) return false;
        if (m_noPlacementCost) return true;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req == null || req.m_resItem == null || req.m_amount <= 0) continue;
            int have = m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name);
            if (have < req.m_amount) return false;
        }
        return true;
    }

    // The build menu key opens and closes the piece selection; Escape closes it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBuildGuiInput()
    {
        if (Hud.instance == null) return;
        bool open = Hud.IsPieceSelectionVisible();
        if ((InPlaceMode() && TakeInput() && ZInput.GetButtonDown("BuildMenu")) || (open && Input.GetKeyDown(KeyCode.Escape)))
            Hud.instance.TogglePieceSelection();
    }

    // With a build table: the scroll wheel turns the piece, the aim within reach gives the ghost
    // and the hovered piece, the attack button places the selected piece, the remove button
    // removes the hovered one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        m_placementValid = false;
        m_hoveringPiece = null;
        Piece piece = GetSelectedPiece();
        if (InPlaceMode()) Aim(piece);
        if (m_placementGhost != null && (!m_placementValid || m_placementGhost.name != piece.name + " ghost"))
            Destroy(m_placementGhost);
        if (m_placementValid)
        {
            if (m_placementGhost == null) m_placementGhost = new GameObject(piece.name + " ghost");
            m_placementGhost.transform.position = m_placePos;
            m_placementGhost.transform.rotation = m_placeRot;
        }
        if (!InPlaceMode() || !takeInput || Hud.IsPieceSelectionVisible()) return;
        float wheel = ZInput.GetMouseScrollWheel();
        if (wheel > m_scrollAmountThreshold) m_placeRotation++;
        else if (wheel < -m_scrollAmountThreshold) m_placeRotation--;
        if (ZInput.GetButtonDown("Attack") && piece != null) TryPlacePiece(piece);
        else if (ZInput.GetButtonDown("Remove")) RemovePiece();
    }

    void Aim(Piece piece)
    {
        GameCamera cam = GameCamera.instance;
        if (cam == null || !Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 50f + cam.m_distance, m_placeRayMask)) return;
        if (Vector3.Distance(GetEyePoint(), hit.point) > m_maxPlaceDistance) return;
        m_hoveringPiece = hit.collider.GetComponentInParent<Piece>();
        m_placePos = hit.point;
        m_placeRot = Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f);
        m_placementValid = piece != null;
    }

    // Stub-only: the attack that places the piece at this spot, as if the camera aimed there.
    public bool PlaceAt(Piece piece, Vector3 pos, Quaternion rot)
    {
        m_placePos = pos;
        m_placeRot = rot;
        m_placementValid = true;
        return TryPlacePiece(piece);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        if (!m_placementValid) return false;
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "Missing requirements");
            return false;
        }
        ItemDrop.ItemData tool = GetRightItem();
        if (tool != null && tool.m_shared.m_useDurability && tool.m_durability <= 0f)
        {
            Message(MessageHud.MessageType.Center, Localization.instance.Localize(tool.m_shared.m_name) + " is broken");
            return false;
        }
        PlacePiece(piece, m_placePos, m_placeRot, true, true);
        return true;
    }

    // Places a copy of the piece's prefab, owned by this player; doAttack swings the tool
    // (stamina and wear), consume takes the piece's resources unless in no-cost mode.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool consume)
    {
        GameObject go = Instantiate(piece.gameObject, pos, rot);
        go.GetComponent<Piece>().SetCreator(GetPlayerID());
        WearNTear wear = go.GetComponent<WearNTear>();
        if (wear != null) wear.OnPlaced();
        if (piece.m_placeEffect != null) piece.m_placeEffect.Create(pos, rot, go.transform);
        if (consume && !m_noPlacementCost)
            foreach (Piece.Requirement req in piece.m_resources)
                if (req != null && req.m_resItem != null) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
        if (doAttack) Swing();
    }

    void Swing()
    {
        UseStamina(SwingStamina);
        ItemDrop.ItemData tool = GetRightItem();
        if (tool != null && tool.m_shared.m_useDurability)
            tool.m_durability = Mathf.Max(0f, tool.m_durability - tool.m_shared.m_useDurabilityDrain);
    }

    // Removes the hovered piece if a player built it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        Piece piece = GetHoveringPiece();
        if (piece == null || !piece.IsPlacedByPlayer() || !piece.CanBeRemoved()) return false;
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Remove();
        else Destroy(piece.gameObject);
        Swing();
        return true;
    }
}
