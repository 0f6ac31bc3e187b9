// Stand-in for Unity UI, EventSystems and Events: UnityEngine.UI.Outline, with only the members the mod uses.

namespace UnityEngine.UI
{
    public class Outline : UIBehaviour
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; }
    }
}
