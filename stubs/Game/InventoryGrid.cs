// Stand-in for the game's own classes: InventoryGrid, the grid of item slots in the inventory window.

public class InventoryGrid : MonoBehaviour
{
    /// <summary>Fills a slot's tooltip with the item's name and tooltip text.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        tooltip.Set(item.m_shared.m_name, ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, 0f));
    }
}
