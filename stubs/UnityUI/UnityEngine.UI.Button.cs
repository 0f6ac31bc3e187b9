// Stand-in for Unity UI, EventSystems and Events: UnityEngine.UI.Button, with only the members the mod uses.

namespace UnityEngine.UI
{
    public class Button : Selectable, IPointerClickHandler
    {
        public Button.ButtonClickedEvent onClick { get; set; } = new Button.ButtonClickedEvent();

        // A left click on an active, interactable button runs its listeners.
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !interactable) return;
            onClick.Invoke();
        }

        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }
    }
}
