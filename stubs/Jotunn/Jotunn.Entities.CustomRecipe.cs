// Stand-in for Jotunn (mod library): Jotunn.Entities.CustomRecipe, with only the members the mod uses.

namespace Jotunn.Entities
{
    public class CustomRecipe
    {
        // The game's recipe, its item, station and materials looked up by prefab name (custom ones included).
        public CustomRecipe(RecipeConfig recipeConfig)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + recipeConfig.Item;
            recipe.m_item = Find<ItemDrop>(recipeConfig.Item);
            recipe.m_amount = recipeConfig.Amount;
            recipe.m_craftingStation = Find<CraftingStation>(recipeConfig.CraftingStation);
            recipe.m_minStationLevel = recipeConfig.MinStationLevel;
            recipe.m_resources = Array.ConvertAll(recipeConfig.Requirements, r => r.GetRequirement());
            Recipe = recipe;
        }

        public Recipe Recipe { get; }

        private static T Find<T>(string prefabName) where T : Component
        {
            GameObject prefab = string.IsNullOrEmpty(prefabName) ? null : PrefabManager.Instance.GetPrefab(prefabName);
            return prefab != null ? prefab.GetComponent<T>() : null;
        }
    }
}
