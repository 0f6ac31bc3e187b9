// Stand-in for Unity UI, EventSystems and Events: UnityEngine.EventSystems.IEventSystemHandler, with only the members the mod uses.

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }
}
