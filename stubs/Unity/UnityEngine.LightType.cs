// Stand-in for Unity engine (UnityEngine core): UnityEngine.LightType, with only the members the mod uses.

namespace UnityEngine
{
    public enum LightType { Point }
}
