// Stand-in for Unity UI, EventSystems and Events: UnityEngine.Events.UnityAction, with only the members the mod uses.

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}
