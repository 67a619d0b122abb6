// Stand-in for Unity's TextGenerator and TextGenerationSettings: line breaking by estimated character widths
// (the same estimate as Text's preferred sizes), no glyphs.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct TextGenerationSettings
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public float lineSpacing;
        public bool richText;
        public Vector2 generationExtents;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public TextAnchor textAnchor;
        public float scaleFactor;
    }

    public struct UILineInfo
    {
        public int startCharIdx;
        public int height;
        public float topY;
        public float leading;
    }

    public sealed class TextGenerator
    {
        readonly List<UILineInfo> m_Lines = new List<UILineInfo>();
        public IList<UILineInfo> lines => m_Lines;
        public int lineCount => m_Lines.Count;

        internal static float CharWidth(char c, int fontSize, FontStyle style)
        {
            bool wide = c >= 0x1100 && (c <= 0x115F || (c >= 0x2E80 && c <= 0xA4CF) || (c >= 0xAC00 && c <= 0xD7A3) || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFF00 && c <= 0xFF60));
            float w = fontSize * (wide ? 1f : 0.5f);
            return style == FontStyle.Bold || style == FontStyle.BoldAndItalic ? w * 1.05f : w;
        }

        /// <summary>
        /// Records only line starts and heights, with no glyph or vertex data, and returns true
        /// every time; rich-text tags are measured as text, and vertical overflow, anchor and scale
        /// factor are not read, unlike Unity's generator, which lays out glyphs from the font.
        /// </summary>
        public bool Populate(string str, TextGenerationSettings settings)
        {
            m_Lines.Clear();
            str = str ?? "";
            float limit = settings.horizontalOverflow == HorizontalWrapMode.Wrap && settings.generationExtents.x > 0f ? settings.generationExtents.x : float.PositiveInfinity;
            int height = Mathf.CeilToInt(settings.fontSize * 1.15f * (settings.lineSpacing <= 0f ? 1f : settings.lineSpacing));
            float x = 0f; int lineStart = 0, lastBreak = -1;
            AddLine(0, height);
            for (int i = 0; i < str.Length; i++)
            {
                char c = str[i];
                if (c == '\n') { AddLine(i + 1, height); x = 0f; lineStart = i + 1; lastBreak = -1; continue; }
                float w = CharWidth(c, settings.fontSize, settings.fontStyle);
                if (x + w > limit && i > lineStart && c != ' ')
                {
                    int start = lastBreak > lineStart ? lastBreak : i;
                    AddLine(start, height);
                    lineStart = start; lastBreak = -1; x = 0f;
                    for (int k = start; k < i; k++) x += CharWidth(str[k], settings.fontSize, settings.fontStyle);
                }
                x += w;
                if (c == ' ') lastBreak = i + 1;
            }
            return true;
        }
        void AddLine(int start, int height) => m_Lines.Add(new UILineInfo { startCharIdx = start, height = height, topY = -m_Lines.Count * height });

        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            Populate(str, settings);
            return m_Lines.Count * (float)m_Lines[0].height;
        }
        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            float w = 0f, x = 0f;
            foreach (char c in str ?? "") { if (c == '\n') { x = 0f; continue; } x += CharWidth(c, settings.fontSize, settings.fontStyle); w = Mathf.Max(w, x); }
            return w;
        }
    }
}

namespace UnityEngine.UI
{
    public partial class Text
    {
        readonly TextGenerator m_LayoutGenerator = new TextGenerator();
        public TextGenerator cachedTextGeneratorForLayout => m_LayoutGenerator;
        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new TextGenerationSettings
        {
            font = font, fontSize = fontSize, fontStyle = fontStyle, lineSpacing = lineSpacing, richText = supportRichText,
            generationExtents = extents, horizontalOverflow = horizontalOverflow, verticalOverflow = verticalOverflow,
            textAnchor = alignment, scaleFactor = 1f,
        };
    }
}
