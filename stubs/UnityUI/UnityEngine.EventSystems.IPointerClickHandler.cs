// Stand-in for Unity UI, EventSystems and Events: UnityEngine.EventSystems.IPointerClickHandler, with only the members the mod uses.

namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}
