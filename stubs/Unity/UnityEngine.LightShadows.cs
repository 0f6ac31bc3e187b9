// Stand-in for Unity engine (UnityEngine core): UnityEngine.LightShadows, with only the members the mod uses.

namespace UnityEngine
{
    public enum LightShadows { None }
}
