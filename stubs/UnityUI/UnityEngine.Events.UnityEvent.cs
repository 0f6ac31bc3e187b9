// Stand-in for Unity UI, EventSystems and Events: UnityEngine.Events.UnityEvent, with only the members the mod uses.

namespace UnityEngine.Events
{
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddCall(call);

        // Persistent listeners first, then those added from code, in the order added.
        public void Invoke()
        {
            foreach (Delegate call in PrepareInvoke()) ((UnityAction)call)();
        }
    }
}
