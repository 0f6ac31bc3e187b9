// Stand-in for Unity engine (UnityEngine core): UnityEngine.SerializeField, with only the members the mod uses.

namespace UnityEngine
{
    public class SerializeField : Attribute
    {
    }
}
