/*
 * Stand-in for TextMeshPro's UI text. Nothing is drawn: the text and its settings are kept, and
 * measuring is plain (characters times a fixed width), enough for layouts to size captions.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Left = 0x101,
        Center = 0x102,
        Right = 0x104,
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1,
    }

    public sealed class TMP_FontAsset : Object
    {
    }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Left;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        /// <summary>The size the given text would take at this font size, without setting it.</summary>
        public Vector2 GetPreferredValues(string text) => Measure.Size(text, fontSize);

        internal override Vector2 PreferredSize => GetPreferredValues(text);
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
