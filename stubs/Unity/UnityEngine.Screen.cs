// Stand-in for Unity engine (UnityEngine core): UnityEngine.Screen, with only the members the mod uses.

namespace UnityEngine
{
    // The size of the root canvas.
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
