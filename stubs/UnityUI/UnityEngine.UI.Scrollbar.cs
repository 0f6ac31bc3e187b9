// Stand-in for Unity UI, EventSystems and Events: UnityEngine.UI.Scrollbar, with only the members the mod uses.

namespace UnityEngine.UI
{
    public class Scrollbar : Selectable
    {
        public Scrollbar.Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
    }
}
