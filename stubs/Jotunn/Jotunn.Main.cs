// Stand-in for Jotunn (mod library): Jotunn.Main, with only the members the mod uses.

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string Version = "2.x";
    }
}
