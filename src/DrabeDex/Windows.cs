// The plug-in's window over the HUD: a panel with a title, a subtitle, a scrolling list and a
// footer, closed by its X button or Escape. MaterialsList and the schematic library draw their
// rows into it with the small helpers below, which place everything in pixels from the parent's
// top left. One window is open at a time; while it is, the player's game input is off and the
// cursor is free.
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DrabeDex
{
    internal class Windows : MonoBehaviour
    {
        internal static readonly Color Gold = new Color(0.95f, 0.78f, 0.40f);
        internal static readonly Color Body = new Color(0.92f, 0.90f, 0.86f);
        internal static readonly Color Dim = new Color(0.62f, 0.60f, 0.56f);
        internal static readonly Color RowEven = new Color(1f, 1f, 1f, 0.05f);
        internal static readonly Color RowOdd = new Color(0f, 0f, 0f, 0.15f);
        private static readonly Color Background = new Color(0.10f, 0.09f, 0.08f, 0.96f);
        private static readonly Color Shade = new Color(0f, 0f, 0f, 0.45f);
        private static readonly Color ButtonColour = new Color(0.32f, 0.26f, 0.18f, 1f);
        private static readonly Color FieldColour = new Color(0f, 0f, 0f, 0.45f);

        internal sealed class Window
        {
            public RectTransform Panel;
            /// <summary>
            /// The scrolling list: rows go in from its top left, and Done sets its height.
            /// </summary>
            public RectTransform Content;
            public float RowWidth;
            /// <summary>
            /// Set by the caller when the window has a search box; it gets the keys while the
            /// window is open.
            /// </summary>
            public TMP_InputField Search;
        }

        private static Window _window;

        /// <summary>
        /// The window goes when its panel does, for example with the HUD when the world is left.
        /// </summary>
        internal static bool IsOpen => _window != null && _window.Panel != null;

        /// <summary>
        /// Replaces any open window. The list fills the panel from listTop down to the footer,
        /// and step is how far one turn of the mouse wheel scrolls it. Returns null without a HUD.
        /// </summary>
        internal static Window Open(string title, string subtitle, float width, float height, string footer, float step, Action back, float listTop)
        {
            Close();
            GameObject hud = Hud.instance != null ? Hud.instance.m_rootObject : null;
            if (hud == null)
                return null;

            // A shade over the whole HUD keeps clicks off the game behind the panel.
            RectTransform shade = Rect("NorroVia_Window", hud.transform);
            Stretch(shade);
            shade.gameObject.AddComponent<Image>().color = Shade;

            RectTransform panel = Rect("Panel", shade);
            panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
            panel.anchoredPosition = Vector2.zero;
            panel.sizeDelta = new Vector2(width, height);
            panel.gameObject.AddComponent<Image>().color = Background;

            Window window = new Window { Panel = panel, RowWidth = width - 80f };
            Place(Text(panel, title, 30f, Gold).rectTransform, 24f, 18f, width - 220f, 40f);
            Place(Text(panel, subtitle ?? "", 20f, Dim).rectTransform, 24f, 60f, width - 48f, 28f);
            Place(Text(panel, footer ?? "", 18f, Dim).rectTransform, 24f, height - 44f, width - 48f, 28f);
            Button(panel, "X", width - 64f, 16f, 44f, 44f, Close);
            if (back != null)
                Button(panel, "Back", width - 180f, 16f, 104f, 44f, () =>
                {
                    Close();
                    back();
                });

            // The list: a masked viewport with the content inside, scrolled only up and down.
            RectTransform list = Rect("List", panel);
            Place(list, 24f, listTop, width - 48f, height - listTop - 56f);
            RectTransform viewport = Rect("Viewport", list);
            Stretch(viewport);
            viewport.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            viewport.gameObject.AddComponent<RectMask2D>();
            window.Content = Rect("Content", viewport);
            Place(window.Content, 0f, 0f, window.RowWidth, 0f);
            ScrollRect scroll = list.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = window.Content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.scrollSensitivity = step;

            _window = window;
            return window;
        }

        internal static void Close()
        {
            if (IsOpen)
                Destroy(_window.Panel.parent.gameObject);
            _window = null;
        }

        /// <summary>
        /// Sets the list's height to that of its rows, so it scrolls just far enough.
        /// </summary>
        internal static void Done(Window window, float height)
        {
            if (window != null && window.Content != null)
                window.Content.sizeDelta = new Vector2(window.RowWidth, height);
        }

        internal static RectTransform Rect(string name, Transform parent)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>
        /// x and y are pixels right of and below the parent's top left corner.
        /// </summary>
        internal static void Place(RectTransform rect, float x, float y, float w, float h)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
        }

        /// <summary>
        /// Fills the parent.
        /// </summary>
        internal static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = Vector2.zero;
        }

        internal static TextMeshProUGUI Text(Transform parent, string text, float size, Color colour, TextAlignmentOptions alignment = TextAlignmentOptions.Left)
        {
            TextMeshProUGUI label = Rect("Text", parent).gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = size;
            label.color = colour;
            label.alignment = alignment;
            return label;
        }

        internal static Image Picture(Transform parent, Sprite sprite, float x, float y, float w, float h)
        {
            RectTransform rect = Rect("Picture", parent);
            Place(rect, x, y, w, h);
            Image image = rect.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            return image;
        }

        internal static Button Button(Transform parent, string label, float x, float y, float w, float h, UnityAction onClick)
        {
            RectTransform rect = Rect("Button " + label, parent);
            Place(rect, x, y, w, h);
            rect.gameObject.AddComponent<Image>().color = ButtonColour;
            Button button = rect.gameObject.AddComponent<Button>();
            button.onClick.AddListener(onClick);
            Stretch(Text(rect, label, 20f, Body, TextAlignmentOptions.Center).rectTransform);
            return button;
        }

        internal static void SetLabel(Button button, string text)
        {
            TextMeshProUGUI label = button != null ? button.GetComponentInChildren<TextMeshProUGUI>() : null;
            if (label != null)
                label.text = text;
        }

        internal static TMP_InputField SearchBox(Transform parent, float x, float y, float w, float h, string placeholder)
        {
            RectTransform rect = Rect("Search", parent);
            Place(rect, x, y, w, h);
            rect.gameObject.AddComponent<Image>().color = FieldColour;
            // The text sits in a masked area 10 pixels in from the sides.
            RectTransform area = Rect("Text Area", rect);
            Stretch(area);
            area.sizeDelta = new Vector2(-20f, -8f);
            area.gameObject.AddComponent<RectMask2D>();
            TextMeshProUGUI hint = Text(area, placeholder, 19f, Dim);
            Stretch(hint.rectTransform);
            TextMeshProUGUI text = Text(area, "", 19f, Body);
            Stretch(text.rectTransform);
            TMP_InputField box = rect.gameObject.AddComponent<TMP_InputField>();
            box.textViewport = area;
            box.textComponent = text;
            box.placeholder = hint;
            return box;
        }

        private void Update()
        {
            if (!IsOpen)
                return;

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }

            // The game locks the cursor again each frame for the camera, so it is freed each frame.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            if (_window.Search != null && !_window.Search.isFocused)
                _window.Search.ActivateInputField();
        }

        internal static void Patch(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Player), "UpdatePlacement"), prefix: new HarmonyMethod(typeof(Windows), nameof(NoPlacing)));
            harmony.Patch(AccessTools.Method(typeof(Player), "TakeInput"), postfix: new HarmonyMethod(typeof(Windows), nameof(NoInput)));
            harmony.Patch(AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture"), prefix: new HarmonyMethod(typeof(Windows), nameof(NoCapture)));
        }

        private static void NoPlacing(ref bool takeInput)
        {
            if (IsOpen)
                takeInput = false;
        }

        private static void NoInput(ref bool __result)
        {
            if (IsOpen)
                __result = false;
        }

        /// <summary>
        /// Skips the camera's cursor capture, and with it the mouse turning, while a window is open.
        /// </summary>
        private static bool NoCapture()
        {
            return !IsOpen;
        }
    }
}
