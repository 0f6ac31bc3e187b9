// Stand-in for Unity UI, EventSystems and Events: UnityEngine.UI.VerticalWrapMode, with only the members the mod uses.

namespace UnityEngine.UI
{
    public enum VerticalWrapMode { Truncate, Overflow }
}
