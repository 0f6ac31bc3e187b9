// Stand-in for Unity UI, EventSystems and Events: UnityEngine.UI.Toggle, with only the members the mod uses.

namespace UnityEngine.UI
{
    // An on/off control; a left click flips it.
    public class Toggle : Selectable, IPointerClickHandler
    {
        public bool isOn { get; set; }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !interactable) return;
            isOn = !isOn;
        }
    }
}
