// Stand-in for Unity UI, EventSystems and Events: UnityEngine.UI.Selectable, with only the members the mod uses.

namespace UnityEngine.UI
{
    // A control the pointer can use; a non-interactable one ignores clicks.
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
    }
}
