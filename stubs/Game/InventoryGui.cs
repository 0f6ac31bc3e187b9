// Stand-in for the game's own classes: InventoryGui, the inventory and crafting window. Crafting the selected recipe
// (at its station, when it names one) takes its materials from the player and gives the item, or raises the quality
// of the item being upgraded.

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || m_craftRecipe.m_item == null || player == null) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (m_craftUpgradeItem != null && quality > m_craftUpgradeItem.m_shared.m_maxQuality) return;
        if (m_craftRecipe.m_craftingStation != null)
        {
            CraftingStation station = CraftingStation.HaveBuildStationInRange(m_craftRecipe.m_craftingStation, player.transform.position);
            if (station == null || station.GetLevel() < m_craftRecipe.GetRequiredStationLevel(quality))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingstation");
                return;
            }
        }
        Inventory inventory = player.GetInventory();
        foreach (Piece.Requirement requirement in m_craftRecipe.m_resources)
        {
            if (requirement.m_resItem == null) continue;
            int amount = requirement.GetAmount(quality);
            if (amount > 0 && inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < amount)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return;
            }
        }
        if (m_craftUpgradeItem != null)
        {
            m_craftUpgradeItem.m_quality = quality;
            m_craftUpgradeItem.m_durability = m_craftUpgradeItem.m_shared.m_maxDurability;
        }
        else if (inventory.AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount, quality, 0, player.GetPlayerID(), player.GetPlayerName()) == null)
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return;
        }
        // Materials are always taken in this stub. The game's crafting window skips taking them
        // while the player's no-cost mode is on.
        foreach (Piece.Requirement requirement in m_craftRecipe.m_resources)
            if (requirement.m_resItem != null) inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(quality));
        player.RaiseSkill(Skills.SkillType.Crafting, 1f);
    }
}
