// Stand-ins for the game's HUD classes: Hud (the root the UI is built under, the crosshair, the
// hovered piece's name, the build menu, the piece icons), BuildUi and BuildUiPieceButton (the build
// menu's piece icons, tinted red when the player cannot build the piece), MessageHud (the player's messages)
// and GameCamera (the third-person camera behind the player's head, pulled in front of what
// blocks it and kept above the water; it captures the mouse).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public class PieceIconData { public Image m_icon; }

    public static Hud instance;
    public GameObject m_rootObject;
    public Image m_crosshair;
    public TextMeshProUGUI m_hoverName;
    public BuildUi m_buildUi;
    public List<PieceIconData> m_pieceIcons = new List<PieceIconData>();

    void Awake()
    {
        instance = this;
        m_rootObject = UiObject("hudroot", transform);
        m_crosshair = UiObject("crosshair", m_rootObject.transform).AddComponent<Image>();
        m_hoverName = UiObject("HoverName", m_rootObject.transform).AddComponent<TextMeshProUGUI>();
        m_buildUi = UiObject("BuildHud", m_rootObject.transform).AddComponent<BuildUi>();
        m_buildUi.gameObject.SetActive(false);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    internal static GameObject UiObject(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    void Update()
    {
        Player player = Player.m_localPlayer;
        Piece hover = player != null && player.InPlaceMode() ? player.GetHoveringPiece() : null;
        m_hoverName.text = hover != null ? Localization.instance.Localize(hover.m_name) : "";
        if (IsPieceSelectionVisible() && (player == null || !player.InPlaceMode())) TogglePieceSelection();
        UpdatePieceIcons(IsPieceSelectionVisible() ? player.m_buildPieces.GetPiecesInSelectedCategory() : new List<Piece>());
        if (!IsPieceSelectionVisible()) return;
        foreach (BuildUiPieceButton button in m_buildUi.m_pieceButtons) button.UpdateRequirements();
    }

    // The piece icons of the selected category while the selection is open, tinted as the build
    // menu's (red where the player cannot build the piece).
    void UpdatePieceIcons(List<Piece> pieces)
    {
        for (int i = m_pieceIcons.Count - 1; i >= pieces.Count; i--)
        {
            Destroy(m_pieceIcons[i].m_icon.gameObject);
            m_pieceIcons.RemoveAt(i);
        }
        for (int i = 0; i < pieces.Count; i++)
        {
            if (i == m_pieceIcons.Count) m_pieceIcons.Add(new PieceIconData { m_icon = UiObject("PieceIcon", m_rootObject.transform).AddComponent<Image>() });
            m_pieceIcons[i].m_icon.sprite = pieces[i].m_icon;
            m_pieceIcons[i].m_icon.color = BuildUiPieceButton.Tint(pieces[i]);
        }
    }

    public static bool IsPieceSelectionVisible()
    {
        return instance != null && instance.m_buildUi != null && instance.m_buildUi.gameObject.activeSelf;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TogglePieceSelection()
    {
        if (IsPieceSelectionVisible()) m_buildUi.gameObject.SetActive(false);
        else m_buildUi.OpenBuildMenu();
    }
}

public class BuildUi : MonoBehaviour
{
    public List<BuildUiPieceButton> m_pieceButtons = new List<BuildUiPieceButton>();
    public bool SearchFieldFocused;

    // Shows the pieces of the selected category of the local player's build table.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenBuildMenu()
    {
        gameObject.SetActive(true);
        foreach (BuildUiPieceButton old in m_pieceButtons) Destroy(old.gameObject);
        m_pieceButtons.Clear();
        Player player = Player.m_localPlayer;
        if (player == null || player.m_buildPieces == null) return;
        player.UpdateAvailablePiecesList();
        foreach (Piece piece in player.m_buildPieces.GetPiecesInSelectedCategory())
        {
            var button = Hud.UiObject(piece.name, transform).AddComponent<BuildUiPieceButton>();
            button.m_piece = piece;
            button.m_icon = button.gameObject.AddComponent<Image>();
            button.m_icon.sprite = piece.m_icon;
            button.UpdateRequirements();
            m_pieceButtons.Add(button);
        }
    }
}

public class BuildUiPieceButton : MonoBehaviour
{
    public Image m_icon;
    public Piece m_piece;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRequirements() { m_icon.color = Tint(m_piece); }

    // White where the local player can build the piece, red where not.
    internal static Color Tint(Piece piece)
    {
        Player player = Player.m_localPlayer;
        bool can = player != null && player.HaveRequirements(piece, Player.RequirementMode.CanBuild);
        return can ? Color.white : new Color(1f, 0.3f, 0.3f);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    // Stub-only: every message shown, and when.
    public static readonly List<string> Shown = new List<string>();
    public static readonly List<float> ShownAt = new List<float>();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        Shown.Add(amount > 0 ? text + " x" + amount : text);
        ShownAt.Add(Time.time);
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public LayerMask m_blockCameraMask;
    public float m_minWaterDistance = 0.3f;
    public float m_distance = 4f;

    void Awake()
    {
        instance = this;
        m_blockCameraMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
    }

    void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        UpdateMouseCapture();
        Follow();
    }

    // In the game the mouse also turns the view here; the stand-in turns it only through Look.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMouseCapture()
    {
        if (Player.m_localPlayer == null) return;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    // Stub-only: turns the camera to look at the point (through the player's head).
    public void Look(Vector3 point)
    {
        if (Player.m_localPlayer == null) return;
        Vector3 dir = point - Player.m_localPlayer.GetEyePoint();
        if (dir.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(dir);
        Follow();
    }

    // Behind the head along the view, in front of anything in the block mask, above the water.
    internal void Follow()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Vector3 head = player.GetEyePoint(), back = -transform.forward;
        float distance = m_distance;
        if (m_blockCameraMask.value != 0 && Physics.Raycast(head, back, out RaycastHit hit, m_distance, m_blockCameraMask.value))
            distance = Mathf.Max(0f, hit.distance - 0.2f);
        Vector3 pos = head + back * distance;
        float water = (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f) + m_minWaterDistance;
        if (pos.y < water) pos.y = water;
        transform.position = pos;
    }
}
