// Stand-in for UnityEngine.UI.Text, a type of the Unity engine: a text label that keeps what is set on it and measures its text.
using System.Text.RegularExpressions;

namespace UnityEngine.UI
{
    public partial class Text : MaskableGraphic
    {
        private static readonly Regex Tags = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>");

        public virtual string text { get; set; } = string.Empty;
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public float lineSpacing { get; set; } = 1f;

        // No font is rasterised: a glyph is taken as half the font size wide and a line as
        // 1.15 of it high, which is enough to size boxes around the text.
        public float preferredWidth
        {
            get
            {
                float widest = 0f;
                foreach (string line in Plain().Split('\n')) widest = Mathf.Max(widest, line.Length * GlyphWidth);
                return widest;
            }
        }

        public float preferredHeight
        {
            get
            {
                float width = rectTransform != null ? rectTransform.rect.width : 0f;
                int lines = 0;
                bool wraps = horizontalOverflow == HorizontalWrapMode.Wrap && width >= GlyphWidth;
                foreach (string line in Plain().Split('\n'))
                    lines += wraps ? Mathf.Max(1, Mathf.CeilToInt(line.Length / (float)(int)(width / GlyphWidth))) : 1;
                return lines * fontSize * 1.15f * lineSpacing;
            }
        }

        private float GlyphWidth => fontSize * 0.5f;

        private string Plain()
        {
            string shown = text ?? string.Empty;
            return supportRichText ? Tags.Replace(shown, string.Empty) : shown;
        }
    }
}
