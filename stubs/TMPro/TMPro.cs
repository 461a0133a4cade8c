// Stand-in for TextMesh Pro: text components hold their text and style (preferred size estimated from font size and line
// count); the input field keeps its text, fires onValueChanged on changes and takes typed text (Input.inputString) while focused.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 544, CenterGeoAligned = 528,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196,
    }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Text : MaskableGraphic
    {
        private static readonly Regex Tags = new Regex("<[^>]*>");
        private string m_text = "";

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public void SetText(string value) => text = value;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;

        // Estimates: a character is half the font size wide, a line 1.2 font sizes high; wrapped at the rect's width.
        public string GetParsedText() => richText ? Tags.Replace(m_text, "") : m_text;
        public float preferredWidth { get { float w = 0f; foreach (string line in GetParsedText().Split('\n')) w = Mathf.Max(w, line.Length * fontSize * 0.5f); return w; } }
        public float preferredHeight => Lines() * fontSize * 1.2f;
        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(string s) { string keep = m_text; m_text = s ?? ""; Vector2 v = GetPreferredValues(); m_text = keep; return v; }
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }

        private int Lines()
        {
            if (m_text.Length == 0) return 0;
            float width = rectTransform != null ? rectTransform.rect.width : 0f;
            int lines = 0;
            foreach (string line in GetParsedText().Split('\n'))
                lines += enableWordWrapping && width > 0f ? Mathf.Max(1, Mathf.CeilToInt(line.Length * fontSize * 0.5f / width)) : 1;
            return lines;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }

        private string m_text = "";
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public RectTransform textViewport { get; set; }
        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        public bool readOnly { get; set; }
        public bool richText { get; set; } = true;
        public int caretPosition { get; set; }
        public bool isFocused { get; private set; }
        public bool multiLine => lineType != LineType.SingleLine;

        public string text { get => m_text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string value) => SetText(value, false);

        private void SetText(string value, bool notify)
        {
            value = value ?? "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == m_text) return;
            m_text = value;
            caretPosition = m_text.Length;
            if (textComponent != null) textComponent.text = m_text;
            if (placeholder != null) placeholder.enabled = m_text.Length == 0;
            if (notify) onValueChanged.Invoke(m_text);
        }

        public void ActivateInputField()
        {
            if (isFocused || !IsInteractable()) return;
            isFocused = true;
            onSelect.Invoke(m_text);
        }
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(m_text);
            onDeselect.Invoke(m_text);
        }

        // While focused, typed characters (Input.inputString, '\b' deletes) edit the text; Return submits, Escape leaves.
        private void Update()
        {
            if (!isFocused) return;
            if (Input.GetKeyDown(KeyCode.Escape)) { DeactivateInputField(); return; }
            string typed = Input.inputString;
            if (!readOnly && typed.Length > 0)
            {
                string t = m_text;
                foreach (char c in typed)
                {
                    if (c == '\b') { if (t.Length > 0) t = t.Substring(0, t.Length - 1); }
                    else if (c == '\n' || c == '\r') { if (lineType == LineType.MultiLineNewline) t += "\n"; }
                    else t += c;
                }
                text = t;
            }
            if ((Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) && lineType != LineType.MultiLineNewline)
            {
                onSubmit.Invoke(m_text);
                DeactivateInputField();
            }
        }
    }
}
