// Stand-in for Unity UI, EventSystems and Events: UnityEngine.EventSystems.BaseEventData, with only the members the mod uses.

namespace UnityEngine.EventSystems
{
    public class BaseEventData : AbstractEventData
    {
    }
}
