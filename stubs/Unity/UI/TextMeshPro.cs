// Stand-in for the TextMesh Pro package (namespace TMPro): TMP_Text and its UI / 3D components keep their text and settings;
// SetText formats TMP's {0:0.0} placeholders. Nothing is laid out or drawn.
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Settings live in plain serialized fields behind matching properties, and text changes only
    /// mark vertices dirty. SetText fills placeholders through float.ToString with the invariant
    /// culture, and visibleText strips recognised tags for reading back.
    /// </summary>
    [Flags] public enum FontStyles { Normal = 0, Bold = 1 }

    public enum TextAlignmentOptions
    {
        TopLeft = 0x101, Top = 0x102,
        Left = 0x201, Center = 0x202, Right = 0x204,
        MidlineLeft = 0x1001, MidlineRight = 0x1004,
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected float m_fontSizeMin = 18f;
        [SerializeField] protected float m_fontSizeMax = 72f;
        [SerializeField] protected bool m_enableAutoSizing;
        [SerializeField] protected FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] protected TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] protected int m_maxVisibleCharacters = 99999;
        [SerializeField] protected float m_characterSpacing;
        [SerializeField] protected float m_lineSpacing;
        [SerializeField] protected float m_outlineWidth;
        [SerializeField] protected Color32 m_outlineColor = new Color32(0, 0, 0, 255);

        public virtual string text { get => m_text; set { value ??= ""; if (m_text == value) return; m_text = value; SetVerticesDirty(); } }
        public TMP_FontAsset font { get => m_fontAsset; set => m_fontAsset = value; }
        public virtual Material fontSharedMaterial { get => m_sharedMaterial ? m_sharedMaterial : m_fontAsset ? m_fontAsset.material : null; set => m_sharedMaterial = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public float fontSizeMin { get => m_fontSizeMin; set => m_fontSizeMin = value; }
        public float fontSizeMax { get => m_fontSizeMax; set => m_fontSizeMax = value; }
        public bool enableAutoSizing { get => m_enableAutoSizing; set => m_enableAutoSizing = value; }
        public FontStyles fontStyle { get => m_fontStyle; set => m_fontStyle = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set => m_TextWrappingMode = value; }
        public TextOverflowModes overflowMode { get => m_overflowMode; set => m_overflowMode = value; }
        public int maxVisibleCharacters { get => m_maxVisibleCharacters; set => m_maxVisibleCharacters = value; }
        public float characterSpacing { get => m_characterSpacing; set => m_characterSpacing = value; }
        public float lineSpacing { get => m_lineSpacing; set => m_lineSpacing = value; }
        public float outlineWidth { get => m_outlineWidth; set => m_outlineWidth = value; }
        public Color32 outlineColor { get => m_outlineColor; set => m_outlineColor = value; }

        public void SetText(string sourceText, float arg0) => text = Format(sourceText, arg0, 0f, 0f);
        public void SetText(string sourceText, float arg0, float arg1) => text = Format(sourceText, arg0, arg1, 0f);

        static readonly Regex Placeholder = new Regex(@"\{(\d)(?::([^}]*))?\}");

        static string Format(string sourceText, float arg0, float arg1, float arg2)
        {
            if (sourceText == null) return "";
            float[] args = { arg0, arg1, arg2 };
            return Placeholder.Replace(sourceText, m =>
            {
                int index = m.Groups[1].Value[0] - '0';
                if (index > 2) return m.Value;
                string format = m.Groups[2].Success ? m.Groups[2].Value : null;
                return args[index].ToString(format, CultureInfo.InvariantCulture);
            });
        }

        static readonly Regex RichTextTag = new Regex(
            @"</?(?:color|b|i|u|s|size|alpha|mark|sup|sub|nobr|noparse|cspace|mspace|voffset|indent|line-indent|line-height|pos|space|width|margin|align|font|font-weight|sprite|style|link|rotate|gradient|uppercase|lowercase|smallcaps|allcaps|#[0-9a-fA-F]{3,8})(?:=[^<>]*)?\s*/?>",
            RegexOptions.IgnoreCase);

        // Host hook: the text as it reads on screen, rich-text tags removed, cut at maxVisibleCharacters.
        internal string visibleText
        {
            get
            {
                string plain = RichTextTag.Replace(m_text ?? "", "").Replace("<br>", "\n");
                return m_maxVisibleCharacters < plain.Length ? plain.Substring(0, Math.Max(0, m_maxVisibleCharacters)) : plain;
            }
        }

        /// <summary>
        /// This stub clears the vertex buffer instead of building glyph quads, so its text
        /// components emit no geometry, unlike TextMesh Pro, which generates a mesh for its
        /// characters.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }
}
