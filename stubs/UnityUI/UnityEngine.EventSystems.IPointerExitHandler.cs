// Stand-in for Unity UI, EventSystems and Events: UnityEngine.EventSystems.IPointerExitHandler, with only the members the mod uses.

namespace UnityEngine.EventSystems
{
    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }
}
