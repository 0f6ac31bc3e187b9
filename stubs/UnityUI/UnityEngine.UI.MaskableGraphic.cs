// Stand-in for Unity UI, EventSystems and Events: UnityEngine.UI.MaskableGraphic, with only the members the mod uses.

namespace UnityEngine.UI
{
    public abstract class MaskableGraphic : Graphic
    {
    }
}
