// Stand-in for TextMeshPro: TMPro.TextAlignmentOptions, with only the members the mod uses.

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258 }
}
