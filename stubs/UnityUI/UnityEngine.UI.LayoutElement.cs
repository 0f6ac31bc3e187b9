// Stand-in for Unity UI, EventSystems and Events: UnityEngine.UI.LayoutElement, with only the members the mod uses.

namespace UnityEngine.UI
{
    // Size overrides for the layout (LayoutRebuilder); -1 leaves a size to the content.
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }
}
