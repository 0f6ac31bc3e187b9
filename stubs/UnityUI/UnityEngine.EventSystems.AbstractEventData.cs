// Stand-in for Unity UI, EventSystems and Events: UnityEngine.EventSystems.AbstractEventData, with only the members the mod uses.

namespace UnityEngine.EventSystems
{
    public class AbstractEventData
    {
    }
}
