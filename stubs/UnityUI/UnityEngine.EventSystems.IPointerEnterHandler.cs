// Stand-in for Unity UI, EventSystems and Events: UnityEngine.EventSystems.IPointerEnterHandler, with only the members the mod uses.

namespace UnityEngine.EventSystems
{
    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }
}
