// Stand-in for Unity engine (UnityEngine core): UnityEngine.SystemInfo, with only the members the mod uses.

namespace UnityEngine
{
    public static class SystemInfo
    {
        // A real device, so the mod's visuals (tints, icons, effects) run; Null would turn them off.
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
    }
}
