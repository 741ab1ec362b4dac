// Stand-in for TextMeshPro, not the package itself: text graphics that keep their settings, the
// dropdown's value and the input validator base.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, Midline = 4610, MidlineLeft = 4609, MidlineRight = 4612, Justified = 528 }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : MaskableGraphic
    {
        private string textValue = string.Empty;
        private Material fontMaterialInstance;
        public virtual string text { get { return textValue; } set { if (textValue != value) { textValue = value ?? string.Empty; SetVerticesDirty(); } } }
        public float alpha { get { return color.a; } set { Color c = color; c.a = value; color = c; } }
        public TMP_FontAsset font { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        /// <summary>A per-text material instance (its placeholder shader declares no properties).</summary>
        public Material fontMaterial { get { return fontMaterialInstance ??= new Material((Shader)null) { name = "Font Material (Instance)" }; } set { fontMaterialInstance = value; } }

        /// <summary>One quad per visible character.</summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            Color32 c = color;
            foreach (char ch in textValue)
            {
                if (char.IsWhiteSpace(ch)) continue;
                int first = vh.currentVertCount;
                // Each quad spans the whole rect rather than one glyph's box, so only the vertex
                // and triangle counts follow TextMeshPro.
                vh.AddVert(new Vector3(r.xMin, r.yMin), c, Vector4.zero);
                vh.AddVert(new Vector3(r.xMin, r.yMax), c, Vector4.zero);
                vh.AddVert(new Vector3(r.xMax, r.yMax), c, Vector4.zero);
                vh.AddVert(new Vector3(r.xMax, r.yMin), c, Vector4.zero);
                vh.AddTriangle(first, first + 1, first + 2);
                vh.AddTriangle(first + 2, first + 3, first);
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>
    /// Only the value is kept here; TextMeshPro's dropdown also holds its options and raises
    /// onValueChanged when the value changes.
    /// </summary>
    public class TMP_Dropdown : Selectable
    {
        /// <summary>The selected option's index; -1 when a placeholder shows no selection.</summary>
        public int value { get; set; }
    }

    [Serializable]
    public abstract class TMP_InputValidator : UnityEngine.Object
    {
        public abstract char Validate(ref string text, ref int pos, char ch);
    }
}
