// Stand-in for Unity engine (UnityEngine core): UnityEngine.Rendering.ShadowCastingMode, with only the members the mod uses.

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off }
}
