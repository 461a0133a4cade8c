// Stand-ins for the game's input and its other screens: ZInput (named buttons on keys), Chat,
// Console, Menu, InventoryGui and Minimap (never open here), TextInput with TextReceiver (the
// text box that asks the player for a line) and FejdStartup (the main menu).
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public static class ZInput
{
    static readonly Dictionary<string, KeyCode> Buttons = new Dictionary<string, KeyCode>
    {
        { "Jump", KeyCode.Space }, { "Attack", KeyCode.Mouse0 }, { "Remove", KeyCode.Mouse1 }, { "Run", KeyCode.LeftShift },
        { "Crouch", KeyCode.LeftControl }, { "BuildMenu", KeyCode.Tab }, { "Hide", KeyCode.R },
        { "Forward", KeyCode.W }, { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D },
    };

    public static bool GetButton(string name) { return Buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key); }
    public static bool GetButtonDown(string name) { return Buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key); }
    public static float GetMouseScrollWheel() { return Input.mouseScrollDelta.y; }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() { return m_focused; }
}

public static class Console { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public static class Menu { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public static class InventoryGui { public static bool m_visible; public static bool IsVisible() { return m_visible; } }
public static class Minimap { public static bool m_open; public static bool IsOpen() { return m_open; } }

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    public TextMeshProUGUI m_topic;
    TextReceiver m_receiver;
    int m_charLimit;

    void Awake()
    {
        instance = this;
        m_panel = Hud.UiObject("TextInput", Hud.instance != null ? Hud.instance.m_rootObject.transform : transform);
        m_topic = m_panel.AddComponent<TextMeshProUGUI>();
        m_panel.SetActive(false);
    }

    void OnDestroy()
    {
        if (m_panel != null) Destroy(m_panel);
        if (instance == this) instance = null;
    }

    public static bool IsVisible() { return instance != null && instance.m_panel != null && instance.m_panel.activeSelf; }

    public void RequestText(TextReceiver receiver, string topic, int charLimit)
    {
        m_receiver = receiver;
        m_charLimit = charLimit;
        m_topic.text = topic + ": " + receiver.GetText();
        m_panel.SetActive(true);
    }

    // Stub-only: the player types the text and confirms it.
    public void Submit(string text)
    {
        if (!IsVisible()) return;
        m_panel.SetActive(false);
        if (m_charLimit > 0 && text.Length > m_charLimit) text = text.Substring(0, m_charLimit);
        m_receiver.SetText(text);
    }
}

// The main menu: up between worlds; mods may add their lines under its transform.
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
}
