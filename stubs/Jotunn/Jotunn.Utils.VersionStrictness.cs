// Stand-in for Jotunn (mod library): Jotunn.Utils.VersionStrictness, with only the members the mod uses.

namespace Jotunn.Utils
{
    public enum VersionStrictness { Minor }
}
