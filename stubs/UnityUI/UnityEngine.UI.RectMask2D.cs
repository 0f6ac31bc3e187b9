// Stand-in for Unity UI, EventSystems and Events: UnityEngine.UI.RectMask2D, with only the members the mod uses.

namespace UnityEngine.UI
{
    public class RectMask2D : UIBehaviour
    {
    }
}
