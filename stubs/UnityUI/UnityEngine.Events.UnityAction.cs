// Stand-in for Unity UI, EventSystems and Events: UnityEngine.Events.UnityAction, with only the members the mod uses.

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}
