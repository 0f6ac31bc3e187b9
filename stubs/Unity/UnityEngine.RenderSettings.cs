// Stand-in for Unity engine (UnityEngine core): UnityEngine.RenderSettings, with only the members the mod uses.

namespace UnityEngine
{
    public static class RenderSettings
    {
        public static Color ambientLight { get; set; }
    }
}
