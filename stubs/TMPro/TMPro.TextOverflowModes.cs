// Stand-in for TextMeshPro: TMPro.TextOverflowModes, with only the members the mod uses.

namespace TMPro
{
    public enum TextOverflowModes { Overflow }
}
