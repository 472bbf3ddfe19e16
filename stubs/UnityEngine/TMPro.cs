// Stand-in for TextMeshPro (TMPro), which the plug-in's files import: its text types and input field, with nothing drawn.
using System;
using UnityEngine;
using UnityEngine.Events;

namespace TMPro
{
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }
    public enum TextAlignmentOptions { Left, Center, Right }

    public class TMP_FontAsset : UnityEngine.Object
    {
        public Material material;
    }

    public class TMP_SpriteAsset : UnityEngine.Object
    {
        public Material material;
    }

    /// <summary>The project's TextMeshPro settings: its default font and sprite assets.</summary>
    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset;
        public static TMP_SpriteAsset defaultSpriteAsset;
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text;
        public TMP_FontAsset font;
        public TMP_SpriteAsset spriteAsset;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public TextOverflowModes overflowMode;
        public TextAlignmentOptions alignment;

        /// <summary>The height the text's lines take at its font size.</summary>
        public float preferredHeight => string.IsNullOrEmpty(text) ? 0f : text.Split('\n').Length * fontSize;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public enum ContentType { Standard, IntegerNumber, DecimalNumber }

        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }

        [SerializeField] string m_Text = "";
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();
        public ContentType contentType;
        public TMP_Text textComponent;

        /// <summary>Setting new text tells the listeners.</summary>
        public string text
        {
            get => m_Text;
            set
            {
                if (m_Text == (value ?? "")) return;
                m_Text = value ?? "";
                onValueChanged.Invoke(m_Text);
            }
        }

        public void SetTextWithoutNotify(string input) => m_Text = input ?? "";
    }
}
