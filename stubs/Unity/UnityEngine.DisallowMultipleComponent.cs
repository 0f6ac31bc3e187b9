// Stand-in for Unity engine (UnityEngine core): UnityEngine.DisallowMultipleComponent, with only the members the mod uses.

namespace UnityEngine
{
    public class DisallowMultipleComponent : Attribute
    {
    }
}
