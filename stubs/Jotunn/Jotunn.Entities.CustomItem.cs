// Stand-in for Jotunn (mod library): Jotunn.Entities.CustomItem, with only the members the mod uses.

namespace Jotunn.Entities
{
    // A new item made as a copy of a game (or custom) item prefab, renamed to name.
    public class CustomItem
    {
        public CustomItem(string name, string basePrefabName)
        {
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(basePrefabName);
            if (basePrefab == null) return;
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefab);
            if (ItemPrefab != null) ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
        }

        // The config's texts go onto the item; its requirements, if any, make the item's recipe.
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig) : this(name, basePrefabName)
        {
            if (ItemDrop == null) return;
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            if (itemConfig.Name != null) shared.m_name = itemConfig.Name;
            if (itemConfig.Description != null) shared.m_description = itemConfig.Description;
            if (itemConfig.Enabled && itemConfig.Requirements != null && itemConfig.Requirements.Length > 0)
            {
                Recipe = new CustomRecipe(new RecipeConfig
                {
                    Item = name,
                    CraftingStation = itemConfig.CraftingStation,
                    MinStationLevel = itemConfig.MinStationLevel,
                    Requirements = itemConfig.Requirements
                });
            }
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }
    }
}
