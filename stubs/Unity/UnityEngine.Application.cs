// Stand-in for Unity engine (UnityEngine core): UnityEngine.Application, with only the members the mod uses.

namespace UnityEngine
{
    public static class Application
    {
        // The stand-ins run as a game client with a screen, not as a headless server.
        public static bool isBatchMode { get; set; } = false;
    }
}
