// Stand-in for BepInEx (plugin loader and configuration): BepInEx.Paths, with only the members the mod uses.

namespace BepInEx
{
    // BepInEx's folders. Here they sit in the system's temporary folder; the host may point the root elsewhere.
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TenthWorld", "BepInEx");
        public static string ConfigPath => System.IO.Path.Combine(BepInExRootPath, "config");
    }
}
