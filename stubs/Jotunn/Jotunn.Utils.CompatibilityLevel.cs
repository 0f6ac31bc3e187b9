// Stand-in for Jotunn (mod library): Jotunn.Utils.CompatibilityLevel, with only the members the mod uses.

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
}
