// Stand-in for Unity UI, EventSystems and Events: UnityEngine.UI.LayoutGroup, with only the members the mod uses.

namespace UnityEngine.UI
{
    // Arranges its children's rects; LayoutRebuilder does the arranging.
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }
}
