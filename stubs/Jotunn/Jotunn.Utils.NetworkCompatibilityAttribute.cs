// Stand-in for Jotunn (mod library): Jotunn.Utils.NetworkCompatibilityAttribute, with only the members the mod uses.

namespace Jotunn.Utils
{
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) { }
    }
}
