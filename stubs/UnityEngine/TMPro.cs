/* Stand-in for TextMesh Pro: TMP_Text/TextMeshProUGUI as data holders that keep what is set, with a plain text
   measure (no font metrics) for their preferred sizes. */
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, Midline = 4610, MidlineLeft = 4609, MidlineRight = 4612,
    }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Text : MaskableGraphic, ILayoutSized
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
        public bool richText = true;
        public bool enableAutoSizing;
        public float lineSpacing;

        /// <summary>The size this text would take on one line per line break.</summary>
        public Vector2 GetPreferredValues(string text) => TextSize.Measure(text, fontSize, 1f + lineSpacing / 100f, richText);
        public Vector2 GetPreferredValues() => GetPreferredValues(text);
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
        int ILayoutSized.layoutPriority => 0;
        float ILayoutSized.Min(int axis) => 0f;
        float ILayoutSized.Preferred(int axis) => axis == 0 ? preferredWidth : preferredHeight;
        float ILayoutSized.Flexible(int axis) => -1f;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
