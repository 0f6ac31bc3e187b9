// Stand-in for Unity engine (UnityEngine core): UnityEngine.HideFlags, with only the members the mod uses.

namespace UnityEngine
{
    // Flags only; hidden objects still run (EngineLoop updates them).
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
}
