// Stand-in for Unity engine (UnityEngine core): UnityEngine.Rendering.GraphicsDeviceType, with only the members the mod uses.

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}
