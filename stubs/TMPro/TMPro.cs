// Stand-in for TextMesh Pro: text components hold their text and style; the input field keeps its text, fires
// onValueChanged on changes and takes typed text (Input.inputString) while focused.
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

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Text : Graphic
    {
        private string m_text = "";

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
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
        public int caretPosition { get; set; }
        public bool isFocused { get; private set; }

        public string text { get => m_text; set => SetText(value, true); }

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
