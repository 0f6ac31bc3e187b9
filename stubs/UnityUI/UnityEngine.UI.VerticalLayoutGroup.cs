// Stand-in for Unity UI, EventSystems and Events: UnityEngine.UI.VerticalLayoutGroup, with only the members the mod uses.

namespace UnityEngine.UI
{
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }
}
