// Stand-in for Unity engine (UnityEngine core): UnityEngine.Rendering.IndexFormat, with only the members the mod uses.

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt32 }
}
