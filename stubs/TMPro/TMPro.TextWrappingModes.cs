// Stand-in for TextMeshPro: TMPro.TextWrappingModes, with only the members the mod uses.

namespace TMPro
{
    public enum TextWrappingModes { NoWrap, Normal }
}
