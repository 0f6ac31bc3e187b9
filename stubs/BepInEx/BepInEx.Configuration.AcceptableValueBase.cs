// Stand-in for BepInEx (plugin loader and configuration): BepInEx.Configuration.AcceptableValueBase, with only the members the mod uses.

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        /// <summary>The nearest acceptable value to value.</summary>
        public abstract object Clamp(object value);
    }
}
