// Stub-only (not a game class): the game's start of a world and return to the main menu, and what
// the example host and the tests need to act as the player and to read the screen as text.
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class StubGame
{
    static readonly List<GameObject> Objects = new List<GameObject>();
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static GameObject Keep(GameObject go) { Objects.Add(go); return go; }

    // The prefabs, the world (its generator start and zones), the HUD, and the local player on
    // the ground at the centre with an empty inventory, knowing every piece of the hammer.
    public static Player StartWorld(string name)
    {
        Clear();
        StubPrefabs.Create();
        StubWorld.Start(name);
        GameObject hud = Keep(new GameObject("Hud", typeof(RectTransform)));
        hud.AddComponent<Hud>();
        hud.AddComponent<MessageHud>();
        hud.AddComponent<TextInput>();
        hud.AddComponent<Chat>();
        GameObject go = Keep(new GameObject("Player", typeof(Rigidbody)));
        go.AddComponent<ZNetView>();
        Player player = go.AddComponent<Player>();
        Player.m_localPlayer = player;
        go.transform.position = StubWorld.OnGround(Vector3.zero);
        PieceTable table = HammerTable();
        if (table != null)
            foreach (GameObject prefab in table.m_pieces)
                if (prefab != null && prefab.GetComponent<Piece>() != null) player.m_knownRecipes.Add(prefab.GetComponent<Piece>().m_name);
        Keep(new GameObject("Main Camera", typeof(Camera))).AddComponent<GameCamera>().Look(player.GetEyePoint() + Vector3.forward * 10f);
        return player;
    }

    public static void ToMenu()
    {
        Clear();
        StubWorld.ToMenu();
        Keep(new GameObject("FejdStartup", typeof(RectTransform))).AddComponent<FejdStartup>();
    }

    // The player's own objects, the pieces placed and the items lying about.
    static void Clear()
    {
        foreach (GameObject go in Objects)
            if (go != null) Object.Destroy(go);
        Objects.Clear();
        foreach (Piece piece in Piece.s_allPieces.ToArray())
            if (piece != null) Object.Destroy(piece.gameObject);
        foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            if (drop != null && drop.gameObject.activeInHierarchy && drop.transform.parent == null) Object.Destroy(drop.gameObject);
    }

    static PieceTable HammerTable()
    {
        GameObject hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
        return hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
    }

    // Takes out a tool with a build table (none: false) and selects the piece or hammer-menu tool
    // with that prefab or display name.
    public static bool Select(string name)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return false;
        ItemDrop.ItemData tool = player.GetInventory().GetAllItems().Find(i => i.m_shared.m_buildPieces != null);
        if (tool == null) return false;
        if (player.GetRightItem() != tool) player.EquipItem(tool);
        foreach (GameObject prefab in tool.m_shared.m_buildPieces.m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null && (Same(prefab.name, name) || Same(Localization.instance.Localize(piece.m_name), name)))
                return tool.m_shared.m_buildPieces.SetSelected(piece);
        }
        return false;
    }

    static bool Same(string a, string b) { return string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase); }

    // The attack with that piece selected and aimed at that spot; false if out of reach or refused.
    public static bool Place(string prefab, Vector3 pos, float yaw)
    {
        Player player = Player.m_localPlayer;
        if (!Select(prefab) || Vector3.Distance(player.GetEyePoint(), pos) > player.m_maxPlaceDistance) return false;
        return player.PlaceAt(player.GetSelectedPiece(), pos, Quaternion.Euler(0f, yaw, 0f));
    }

    // Puts the player there, the camera following.
    public static void Go(Vector3 pos)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        player.transform.position = pos;
        if (player.m_body != null) { player.m_body.position = pos; player.m_body.linearVelocity = Vector3.zero; }
        if (GameCamera.instance != null) GameCamera.instance.Look(player.GetEyePoint() + GameCamera.instance.transform.forward);
    }

    // What the screen shows: the main menu's lines, the messages of the last 5 seconds, the texts,
    // buttons and text boxes under the HUD, the lines drawn in the world, the pieces tinted, and
    // the hammer menu's tab with the selected piece.
    public static List<string> Show()
    {
        var lines = new List<string>();
        if (FejdStartup.instance != null)
        {
            lines.Add("main menu");
            Walk(FejdStartup.instance.transform, lines);
        }
        for (int i = 0; i < MessageHud.Shown.Count && MessageHud.instance != null; i++)
            if (MessageHud.ShownAt[i] >= Time.time - 5f) lines.Add("message: " + MessageHud.Shown[i]);
        if (Hud.instance != null) Walk(Hud.instance.m_rootObject.transform, lines);
        foreach (LineRenderer line in Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None))
            if (line.enabled && line.gameObject.activeInHierarchy && line.positionCount == 2)
                lines.Add(string.Format(Inv, "line: {0} to {1}", line.GetPosition(0), line.GetPosition(1)));
        int tinted = 0;
        foreach (GameObject go in MaterialMan.instance.m_values.Keys) if (go != null) tinted++;
        if (tinted > 0) lines.Add("tinted: " + tinted + " pieces");
        Player player = Player.m_localPlayer;
        if (player == null || !player.InPlaceMode()) return lines;
        var red = new HashSet<Piece>();
        if (Hud.IsPieceSelectionVisible())
            foreach (BuildUiPieceButton button in Hud.instance.m_buildUi.m_pieceButtons)
                if (button.m_icon.color != Color.white) red.Add(button.m_piece);
        var names = new List<string>();
        foreach (Piece piece in player.m_buildPieces.GetPiecesInSelectedCategory())
            names.Add(Localization.instance.Localize(piece.m_name) + (red.Contains(piece) ? " (red)" : ""));
        lines.Add("hammer menu" + (Hud.IsPieceSelectionVisible() ? " (open)" : "") + ", " + player.m_buildPieces.m_selectedCategory + ": " + string.Join(", ", names.ToArray()));
        Piece selected = player.GetSelectedPiece();
        Texture2D icon = selected != null && selected.m_icon != null ? selected.m_icon.texture : null;
        lines.Add("selected: " + (selected != null ? Localization.instance.Localize(selected.m_name) + " (" + selected.name + ")" : "none")
            + (icon != null ? ", icon " + icon.name + " " + icon.width + "x" + icon.height : ""));
        if (Hud.IsPieceSelectionVisible())
            lines.Add("piece icons: " + Hud.instance.m_pieceIcons.Count + " (" + Hud.instance.m_pieceIcons.FindAll(i => i.m_icon.color != Color.white).Count + " red)");
        return lines;
    }

    // Texts side by side (the plain text children of one object, like a row's cells) share a line.
    static void Walk(Transform t, List<string> lines)
    {
        if (!t.gameObject.activeSelf) return;
        TMP_InputField input = t.GetComponent<TMP_InputField>();
        if (input != null) { lines.Add("input: " + input.text); return; }
        if (t.GetComponent<Button>() != null)
        {
            TMP_Text label = t.GetComponentInChildren<TMP_Text>();
            lines.Add("[" + (label != null ? Plain(label.text) : t.name) + "]");
            return;
        }
        TMP_Text text = t.GetComponent<TMP_Text>();
        if (text != null && !string.IsNullOrEmpty(text.text)) lines.Add(Plain(text.text));
        var row = new List<string>();
        for (int i = 0; i < t.childCount; i++)
        {
            Transform child = t.GetChild(i);
            TMP_Text cell = child.GetComponent<TMP_Text>();
            if (cell != null && child.childCount == 0 && child.GetComponent<Button>() == null && child.GetComponent<TMP_InputField>() == null)
            {
                if (child.gameObject.activeSelf && !string.IsNullOrEmpty(cell.text)) row.Add(Plain(cell.text));
                continue;
            }
            if (row.Count > 0) { lines.Add(string.Join(" | ", row.ToArray())); row.Clear(); }
            Walk(child, lines);
        }
        if (row.Count > 0) lines.Add(string.Join(" | ", row.ToArray()));
    }

    public static string Plain(string text) { return Regex.Replace(text, "<[^>]*>", ""); }

    // The player: where, flying, god mode, stamina, no-cost mode, reach, inventory.
    public static List<string> Status()
    {
        var lines = new List<string>();
        Player p = Player.m_localPlayer;
        if (p == null) { lines.Add("player: none"); return lines; }
        Vector3 pos = p.transform.position;
        bool collide = p.m_body == null || p.m_body.detectCollisions;
        lines.Add(string.Format(Inv, "player at ({0:0.0}, {1:0.0}, {2:0.0}), flying {3}, collisions {4}, god mode {5}, health {6:0}, stamina {7:0}/{8:0}, no-cost {9}, build distance {10:0.#} m",
            pos.x, pos.y, pos.z, p.IsDebugFlying() ? "yes" : "no", collide ? "on" : "off", p.InGodMode() ? "on" : "off",
            p.m_health, p.GetStamina(), p.m_maxStamina, p.m_noPlacementCost ? "on" : "off", p.m_maxPlaceDistance));
        if (GameCamera.instance != null)
        {
            Vector3 c = GameCamera.instance.transform.position;
            lines.Add(string.Format(Inv, "camera at ({0:0.0}, {1:0.0}, {2:0.0})", c.x, c.y, c.z));
        }
        var items = new List<string>();
        foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            items.Add(Localization.instance.Localize(item.m_shared.m_name) + " x" + item.m_stack
                + (item.m_shared.m_useDurability ? string.Format(Inv, " (durability {0:0}/{1:0})", item.m_durability, item.GetMaxDurability()) : "")
                + (item == p.GetRightItem() ? " (equipped)" : ""));
        lines.Add("inventory: " + (items.Count > 0 ? string.Join(", ", items.ToArray()) : "empty"));
        return lines;
    }
}
