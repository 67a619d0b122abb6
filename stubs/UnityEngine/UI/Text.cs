// Stand-in for Unity's UnityEngine.UI Text, Image and RawImage. They keep their values; Text's preferred sizes are an
// estimate from the characters (half the font size wide, full width for CJK/Hangul), Image/RawImage build their quads.
using System;
using System.Text.RegularExpressions;

namespace UnityEngine.UI
{
    public partial class Text : MaskableGraphic
    {
        [SerializeField] Font m_Font;
        [SerializeField] int m_FontSize = 14;
        [SerializeField] FontStyle m_FontStyle = FontStyle.Normal;
        [SerializeField] bool m_BestFit = false;
        [SerializeField] int m_MinSize = 10, m_MaxSize = 40;
        [SerializeField] TextAnchor m_Alignment = TextAnchor.UpperLeft;
        [SerializeField] bool m_AlignByGeometry = false;
        [SerializeField] bool m_RichText = true;
        [SerializeField] HorizontalWrapMode m_HorizontalOverflow = HorizontalWrapMode.Wrap;
        [SerializeField] VerticalWrapMode m_VerticalOverflow = VerticalWrapMode.Truncate;
        [SerializeField] float m_LineSpacing = 1f;
        [SerializeField] protected string m_Text = string.Empty;
        static readonly Regex s_Tags = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.Compiled);
        protected Text() { useLegacyMeshGeneration = false; }

        public virtual string text
        {
            get => m_Text;
            set
            {
                if (string.IsNullOrEmpty(value)) { if (string.IsNullOrEmpty(m_Text)) return; m_Text = ""; SetVerticesDirty(); }
                else if (m_Text != value) { m_Text = value; SetVerticesDirty(); SetLayoutDirty(); }
            }
        }
        public Font font { get => m_Font; set { if (m_Font == value) return; m_Font = value; SetAllDirty(); } }
        public int fontSize { get => m_FontSize; set { if (m_FontSize == value) return; m_FontSize = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public FontStyle fontStyle { get => m_FontStyle; set { if (m_FontStyle == value) return; m_FontStyle = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public bool resizeTextForBestFit { get => m_BestFit; set { m_BestFit = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public int resizeTextMinSize { get => m_MinSize; set { m_MinSize = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public int resizeTextMaxSize { get => m_MaxSize; set { m_MaxSize = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public TextAnchor alignment { get => m_Alignment; set { if (m_Alignment == value) return; m_Alignment = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public bool alignByGeometry { get => m_AlignByGeometry; set { m_AlignByGeometry = value; SetVerticesDirty(); } }
        public bool supportRichText { get => m_RichText; set { if (m_RichText == value) return; m_RichText = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public HorizontalWrapMode horizontalOverflow { get => m_HorizontalOverflow; set { if (m_HorizontalOverflow == value) return; m_HorizontalOverflow = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public VerticalWrapMode verticalOverflow { get => m_VerticalOverflow; set { if (m_VerticalOverflow == value) return; m_VerticalOverflow = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public float lineSpacing { get => m_LineSpacing; set { if (m_LineSpacing == value) return; m_LineSpacing = value; SetVerticesDirty(); SetLayoutDirty(); } }
        /// <summary>
        /// Fixed at 1 in this stub, whereas Unity derives it from the canvas scale factor.
        /// </summary>
        public float pixelsPerUnit => 1f;
        /// <summary>
        /// Always null in this stub, whereas Unity returns the texture of the font's material.
        /// </summary>
        public override Texture mainTexture => null;

        public virtual float minWidth => 0f;
        public virtual float minHeight => 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
        // Unity measures the preferred width unwrapped and the preferred height wrapped to the rect's width.
        public virtual float preferredWidth
        {
            get { float w = 0f; foreach (string line in Lines()) w = Math.Max(w, Width(line)); return w; }
        }
        public virtual float preferredHeight
        {
            get
            {
                float limit = m_HorizontalOverflow == HorizontalWrapMode.Wrap && rectTransform != null ? rectTransform.rect.width : float.PositiveInfinity;
                int lines = 0;
                foreach (string line in Lines()) lines += WrappedLineCount(line, limit);
                return lines * LineHeight;
            }
        }
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public void FontTextureChanged() { SetAllDirty(); }

        /// <summary>
        /// Estimates a line as 1.15 font sizes, scaled by lineSpacing, where Unity takes the line
        /// height from the font's metrics.
        /// </summary>
        float LineHeight => m_FontSize * 1.15f * m_LineSpacing;
        string[] Lines()
        {
            string s = m_Text ?? "";
            if (m_RichText) s = s_Tags.Replace(s, "");
            return s.Length == 0 ? new string[0] : s.Replace("\r", "").Split('\n');
        }
        float CharWidth(char c) => TextGenerator.CharWidth(c, m_FontSize, m_FontStyle);
        float Width(string s) { float w = 0f; foreach (char c in s) w += CharWidth(c); return w; }
        int WrappedLineCount(string line, float limit)
        {
            if (float.IsInfinity(limit) || limit <= 0f || Width(line) <= limit) return 1;
            int count = 1; float x = 0f;
            foreach (string word in Regex.Split(line, "(?<= )"))
            {
                float ww = Width(word);
                if (x > 0f && x + Width(word.TrimEnd()) > limit) { count++; x = 0f; }
                while (ww > limit) { count++; ww -= limit; }
                x += ww;
            }
            return count;
        }

        /// <summary>
        /// Leaves the mesh empty, so the text draws nothing, unlike Unity, which builds a quad for
        /// each glyph.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper toFill) { toFill.Clear(); }
        public override string ToString() => m_Text;
    }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }
        public enum OriginVertical { Bottom, Top }
        public enum Origin90 { BottomLeft, TopLeft, TopRight, BottomRight }
        public enum Origin180 { Bottom, Left, Top, Right }
        public enum Origin360 { Bottom, Right, Top, Left }

        [SerializeField] Sprite m_Sprite;
        [NonSerialized] Sprite m_OverrideSprite;
        [SerializeField] Type m_Type = Type.Simple;
        [SerializeField] bool m_PreserveAspect = false;
        [SerializeField] bool m_FillCenter = true;
        [SerializeField] FillMethod m_FillMethod = FillMethod.Radial360;
        [SerializeField] float m_FillAmount = 1.0f;
        [SerializeField] bool m_FillClockwise = true;
        [SerializeField] int m_FillOrigin;
        [SerializeField] bool m_UseSpriteMesh;
        [SerializeField] float m_PixelsPerUnitMultiplier = 1.0f;
        protected Image() { useLegacyMeshGeneration = false; }

        public Sprite sprite { get => m_Sprite; set { if (m_Sprite == value) return; m_Sprite = value; SetAllDirty(); } }
        public Sprite overrideSprite { get => activeSprite; set { if (m_OverrideSprite == value) return; m_OverrideSprite = value; SetAllDirty(); } }
        Sprite activeSprite => m_OverrideSprite != null ? m_OverrideSprite : sprite;
        public Type type { get => m_Type; set { if (m_Type == value) return; m_Type = value; SetVerticesDirty(); } }
        public bool preserveAspect { get => m_PreserveAspect; set { if (m_PreserveAspect == value) return; m_PreserveAspect = value; SetVerticesDirty(); } }
        public bool fillCenter { get => m_FillCenter; set { m_FillCenter = value; SetVerticesDirty(); } }
        public FillMethod fillMethod { get => m_FillMethod; set { if (m_FillMethod == value) return; m_FillMethod = value; SetVerticesDirty(); m_FillOrigin = 0; } }
        public float fillAmount { get => m_FillAmount; set { float v = Mathf.Clamp01(value); if (m_FillAmount == v) return; m_FillAmount = v; SetVerticesDirty(); } }
        public bool fillClockwise { get => m_FillClockwise; set { m_FillClockwise = value; SetVerticesDirty(); } }
        public int fillOrigin { get => m_FillOrigin; set { m_FillOrigin = value; SetVerticesDirty(); } }
        public bool useSpriteMesh { get => m_UseSpriteMesh; set { m_UseSpriteMesh = value; SetVerticesDirty(); } }
        public float pixelsPerUnitMultiplier { get => m_PixelsPerUnitMultiplier; set => m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); }
        public float alphaHitTestMinimumThreshold { get; set; }
        /// <summary>
        /// Null without a sprite in this stub, whereas Unity falls back to the material's texture
        /// or a white texture.
        /// </summary>
        public override Texture mainTexture => activeSprite != null ? activeSprite.texture : null;

        // A quad over the rect (the sprite's aspect kept when asked); a horizontal or vertical fill cuts it at fillAmount.
        protected override void OnPopulateMesh(VertexHelper toFill)
        {
            Rect r = GetPixelAdjustedRect();
            Sprite s = activeSprite;
            if (s != null && m_PreserveAspect && s.rect.height > 0f && r.height > 0f)
            {
                float spriteRatio = s.rect.width / s.rect.height, rectRatio = r.width / r.height;
                if (spriteRatio > rectRatio) { float h = r.width / spriteRatio; r = new Rect(r.x, r.y + (r.height - h) * rectTransform.pivot.y, r.width, h); }
                else { float w = r.height * spriteRatio; r = new Rect(r.x + (r.width - w) * rectTransform.pivot.x, r.y, w, r.height); }
            }
            // The UVs start out covering the whole texture (0 to 1) instead of the sprite's
            // rectangle inside it, as Unity uses, so a sprite packed in an atlas shows the whole
            // atlas.
            float x0 = r.x, y0 = r.y, x1 = r.x + r.width, y1 = r.y + r.height, u0 = 0f, v0 = 0f, u1 = 1f, v1 = 1f;
            toFill.Clear();
            // Simple, Sliced and Tiled all draw this one quad, and the radial fill methods draw it
            // uncut, whereas Unity slices, tiles and sweeps the sprite; useSpriteMesh and
            // fillCenter are not read here.
            if (m_Type == Type.Filled)
            {
                if (m_FillAmount < 0.001f) return;
                if (m_FillMethod == FillMethod.Horizontal)
                {
                    if (m_FillOrigin == 1) { x0 = x1 - r.width * m_FillAmount; u0 = 1f - m_FillAmount; } else { x1 = x0 + r.width * m_FillAmount; u1 = m_FillAmount; }
                }
                else if (m_FillMethod == FillMethod.Vertical)
                {
                    if (m_FillOrigin == 1) { y0 = y1 - r.height * m_FillAmount; v0 = 1f - m_FillAmount; } else { y1 = y0 + r.height * m_FillAmount; v1 = m_FillAmount; }
                }
            }
            Color32 c = color;
            toFill.AddVert(new Vector3(x0, y0), c, new Vector4(u0, v0, 0f, 0f));
            toFill.AddVert(new Vector3(x0, y1), c, new Vector4(u0, v1, 0f, 0f));
            toFill.AddVert(new Vector3(x1, y1), c, new Vector4(u1, v1, 0f, 0f));
            toFill.AddVert(new Vector3(x1, y0), c, new Vector4(u1, v0, 0f, 0f));
            toFill.AddTriangle(0, 1, 2);
            toFill.AddTriangle(2, 3, 0);
        }
    }

    public partial class RawImage : MaskableGraphic
    {
        [SerializeField] Texture m_Texture;
        [SerializeField] Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);
        protected RawImage() { useLegacyMeshGeneration = false; }
        /// <summary>
        /// Null when no texture is set, whereas Unity falls back to the material's texture or a
        /// white texture.
        /// </summary>
        public override Texture mainTexture => m_Texture;
        public Texture texture { get => m_Texture; set { if (m_Texture == value) return; m_Texture = value; SetVerticesDirty(); SetMaterialDirty(); } }
        public Rect uvRect { get => m_UVRect; set { if (m_UVRect == value) return; m_UVRect = value; SetVerticesDirty(); } }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            Rect uv = m_UVRect;
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.x, r.y), c, new Vector4(uv.x, uv.y, 0f, 0f));
            vh.AddVert(new Vector3(r.x, r.y + r.height), c, new Vector4(uv.x, uv.y + uv.height, 0f, 0f));
            vh.AddVert(new Vector3(r.x + r.width, r.y + r.height), c, new Vector4(uv.x + uv.width, uv.y + uv.height, 0f, 0f));
            vh.AddVert(new Vector3(r.x + r.width, r.y), c, new Vector4(uv.x + uv.width, uv.y, 0f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }
}
