// Stand-in for Unity engine (UnityEngine core): UnityEngine.TextureFormat, with only the members the mod uses.

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }
}
