// Stand-in for Unity engine (UnityEngine core): UnityEngine.LightRenderMode, with only the members the mod uses.

namespace UnityEngine
{
    public enum LightRenderMode { ForcePixel }
}
