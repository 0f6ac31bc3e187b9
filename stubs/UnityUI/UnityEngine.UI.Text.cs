// Stand-in for Unity UI, EventSystems and Events: UnityEngine.UI.Text, with only the members the mod uses.

using System.Text.RegularExpressions;

namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        private static readonly Regex s_tags = new Regex("<[^<>]+>");

        public virtual string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool supportRichText { get; set; } = true;

        // Estimated sizes (see Measure): the width on one line per paragraph, the height wrapped at the rect's width.
        public float preferredWidth => Measure(text, fontSize, supportRichText, 0f).x;
        public float preferredHeight
            => Measure(text, fontSize, supportRichText, horizontalOverflow == HorizontalWrapMode.Wrap ? rectTransform.rect.width : 0f).y;

        // No glyphs here: a character is taken as half the font size wide and a line as 1.15 of it high. Rich-text
        // tags take no room. A positive wrapWidth breaks longer lines.
        internal static Vector2 Measure(string text, float fontSize, bool richText, float wrapWidth)
        {
            if (string.IsNullOrEmpty(text)) return Vector2.zero;
            if (richText) text = StripTags(text);
            float charWidth = fontSize * 0.5f, width = 0f;
            int lines = 0;
            foreach (string line in text.Split('\n'))
            {
                float lineWidth = line.Length * charWidth;
                bool wraps = wrapWidth > 0f && lineWidth > wrapWidth;
                lines += wraps ? Mathf.CeilToInt(lineWidth / wrapWidth) : 1;
                width = Mathf.Max(width, wraps ? wrapWidth : lineWidth);
            }
            return new Vector2(width, lines * fontSize * 1.15f);
        }

        // The text as shown: rich-text tags such as <color=...> and <size=...> removed.
        internal static string StripTags(string text) => s_tags.Replace(text, "");
    }
}
