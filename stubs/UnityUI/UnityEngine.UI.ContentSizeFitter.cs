// Stand-in for Unity UI, EventSystems and Events: UnityEngine.UI.ContentSizeFitter, with only the members the mod uses.

namespace UnityEngine.UI
{
    // Sizes its own rect to its content when the layout is rebuilt (LayoutRebuilder).
    public class ContentSizeFitter : UIBehaviour
    {
        public ContentSizeFitter.FitMode horizontalFit { get; set; }
        public ContentSizeFitter.FitMode verticalFit { get; set; }
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
    }
}
