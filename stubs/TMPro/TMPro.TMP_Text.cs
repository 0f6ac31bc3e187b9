// Stand-in for TextMeshPro: TMPro.TMP_Text, with only the members the mod uses.

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        // The size text would take at fontSize, estimated as UI Text does; a width of 0 means no wrapping. Rich-text
        // tags take no room.
        public Vector2 GetPreferredValues(string text, float width, float height) => Text.Measure(text, fontSize, true, width);
    }
}
