// Stand-in for Unity engine (UnityEngine core): UnityEngine.Canvas, with only the members the mod uses.

namespace UnityEngine
{
    // Nothing is drawn; a root canvas's RectTransform covers the screen (see RectTransform).
    public class Canvas : Behaviour
    {
        // The outermost canvas this one is nested in, or itself.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t is not null; t = t.parent)
                {
                    Canvas above = t.GetComponent<Canvas>();
                    if (above != null) root = above;
                }
                return root;
            }
        }
    }
}
