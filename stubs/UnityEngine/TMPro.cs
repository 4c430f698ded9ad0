// Stand-in for TextMeshPro: text components that keep their text, font and style; the
// preferred width is estimated from the visible characters and the font size.
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, BaselineLeft = 2049,
    }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, UpperCase = 16, SmallCaps = 32 }
    public enum VertexSortingOrder { Normal, Reverse }

    public class TMP_Asset : ScriptableObject { }

    public class TMP_FontAsset : TMP_Asset
    {
        public Material material { get; set; }
        public TMP_FontAsset() { material = new Material((Shader)null); }
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; } = new TMP_FontAsset { name = "LiberationSans SDF" };
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string _text = "";
        private TMP_FontAsset _font = TMP_Settings.defaultFontAsset;
        public virtual string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font { get => _font; set { _font = value; if (value != null) fontSharedMaterial = value.material; } }
        public Material fontSharedMaterial { get; set; } = TMP_Settings.defaultFontAsset.material;
        public Material fontMaterial { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get => textWrappingMode != TextWrappingModes.NoWrap; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public bool isTextObjectScaleStatic { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public Vector4 margin { get; set; }
        public int maxVisibleLines { get; set; } = 99999;
        public int pageToDisplay { get; set; } = 1;
        public Color32 faceColor { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
        public bool autoSizeTextContainer { get; set; }
        public void SetText(string s) => text = s;
        /// <summary>
        /// Does nothing; text metrics here are recomputed from the text on every read.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
        /// <summary>
        /// Strips everything between angle brackets even when richText is false, where TextMeshPro
        /// removes only tags it recognises and only with rich text on.
        /// </summary>
        public string GetParsedText() => Regex.Replace(text, "<[^>]*>", "");
        public int textLength => GetParsedText().Length;

        private string[] Lines() => GetParsedText().Split('\n');
        /// <summary>Stand-in estimate: 0.5 em a visible character of the longest line.</summary>
        public float preferredWidth { get { float w = 0; foreach (var l in Lines()) w = Mathf.Max(w, l.Length * fontSize * 0.5f); return w; } }
        /// <summary>
        /// Estimated as 1.2 em per newline-separated line, with no wrapping, whereas TextMeshPro
        /// measures laid-out lines from font metrics.
        /// </summary>
        public float preferredHeight => Lines().Length * fontSize * 1.2f;
        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(string s) { var t = text; text = s; var v = GetPreferredValues(); text = t; return v; }
        /// <summary>
        /// The width and height limits are ignored, so no wrapping is applied, unlike TextMeshPro,
        /// which lays the text out within them.
        /// </summary>
        public Vector2 GetPreferredValues(string s, float width, float height) => GetPreferredValues(s);
        public Bounds textBounds => new Bounds(Vector3.zero, new Vector3(preferredWidth, preferredHeight, 0));
        public TMP_TextInfo textInfo => new TMP_TextInfo { lineCount = Lines().Length, characterCount = textLength };
    }

    public class TMP_TextInfo
    {
        public int lineCount;
        public int characterCount;
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine
{
    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }
}

namespace TMPro
{
    /// <summary>Stand-in input field: text, caret and focus state.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class TMP_InputField : UnityEngine.UI.UIBehaviour
    {
        private string _text = "";
        public string text { get => _text; set { _text = value ?? ""; if (caretPosition > _text.Length) caretPosition = _text.Length; } }
        public int caretPosition { get; set; }
        public bool onFocusSelectAll { get; set; } = true;
        public bool isFocused { get; private set; }
        public TMP_Text textComponent { get; set; }
        public UnityEngine.UI.Graphic placeholder { get; set; }
        public void ActivateInputField() { isFocused = true; if (onFocusSelectAll) caretPosition = text.Length; }
        public void DeactivateInputField() => isFocused = false;
    }
}
