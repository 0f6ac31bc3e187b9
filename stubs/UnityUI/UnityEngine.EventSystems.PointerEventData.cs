// Stand-in for Unity UI, EventSystems and Events: UnityEngine.EventSystems.PointerEventData, with only the members the mod uses.

namespace UnityEngine.EventSystems
{
    public class PointerEventData : BaseEventData
    {
        public PointerEventData.InputButton button { get; set; }
        public enum InputButton { Left, Right, Middle }
    }
}
