// Stand-in for TextMesh Pro: text components hold their text and style; the input field keeps its text and fires
// onValueChanged on changes.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Left = 513, Center = 514, Right = 516,
    }

    public enum TextOverflowModes { Overflow }
    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_FontAsset : Object { }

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
        public class OnChangeEvent : UnityEvent<string> { }

        private string m_text = "";
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public RectTransform textViewport { get; set; }
        public bool isFocused { get; private set; }

        public string text { get => m_text; set => SetText(value, true); }

        private void SetText(string value, bool notify)
        {
            value = value ?? "";
            if (value == m_text) return;
            m_text = value;
            if (textComponent != null) textComponent.text = m_text;
            if (placeholder != null) placeholder.enabled = m_text.Length == 0;
            if (notify) onValueChanged.Invoke(m_text);
        }

        /// <summary>
        /// Focus is set at once here, whereas TMP_InputField only requests activation and takes
        /// focus in a later update; no code in this stub sets isFocused back to false.
        /// </summary>
        public void ActivateInputField()
        {
            if (isFocused || !IsInteractable()) return;
            isFocused = true;
        }
    }
}
