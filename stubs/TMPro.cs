// Stand-in for TextMeshPro's UI text: the text and its settings are kept, nothing is drawn.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// In TextMeshPro, setting the text or these settings rebuilds the layout; here they only store
    /// values.
    /// </summary>
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, Midline = 4610, Capline = 8706 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32 }

    public class TMP_FontAsset : ScriptableObject { public Material material; }
    public class TMP_Text : Graphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36, fontSizeMin = 18, fontSizeMax = 72;
        public bool enableAutoSizing, enableWordWrapping = true;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
    }
    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { public int sortingOrder; }
}
