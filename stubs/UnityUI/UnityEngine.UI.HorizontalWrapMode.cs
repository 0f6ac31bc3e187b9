// Stand-in for Unity UI, EventSystems and Events: UnityEngine.UI.HorizontalWrapMode, with only the members the mod uses.

namespace UnityEngine.UI
{
    public enum HorizontalWrapMode { Wrap, Overflow }
}
