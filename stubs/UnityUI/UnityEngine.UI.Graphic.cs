// Stand-in for Unity UI, EventSystems and Events: UnityEngine.UI.Graphic, with only the members the mod uses.

namespace UnityEngine.UI
{
    // Something the canvas would draw. Nothing is drawn here, so the mesh is never built.
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        protected virtual void OnPopulateMesh(VertexHelper vh) { }
    }
}
