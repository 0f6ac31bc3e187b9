// Stand-in for Jotunn (mod library): Jotunn.Managers.ItemManager, with only the members the mod uses.

namespace Jotunn.Managers
{
    // The mods' items, recipes and status effects. They go into the game's ObjectDB at once if it exists, else
    // when it does (PrefabManager.OnVanillaPrefabsAvailable).
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public static Action OnItemsRegistered;

        private readonly List<CustomItem> m_items = new List<CustomItem>();
        private readonly List<CustomRecipe> m_recipes = new List<CustomRecipe>();
        private readonly List<CustomStatusEffect> m_statusEffects = new List<CustomStatusEffect>();

        /// <summary>Adds the item prefab (also to ZNetScene, and findable through PrefabManager at once) and its recipe.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem.ItemPrefab == null || m_items.Contains(customItem)) return false;
            if (!PrefabManager.Instance.AddPrefab(new CustomPrefab(customItem.ItemPrefab, false))) return false;
            m_items.Add(customItem);
            if (customItem.Recipe != null) AddRecipe(customItem.Recipe);
            RegisterInObjectDB();
            return true;
        }

        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (customRecipe.Recipe == null || m_recipes.Contains(customRecipe)) return false;
            m_recipes.Add(customRecipe);
            RegisterInObjectDB();
            return true;
        }

        /// <summary>False if a status effect of the same name was added before.</summary>
        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            StatusEffect effect = customStatusEffect.StatusEffect;
            if (effect == null || m_statusEffects.Exists(s => s.StatusEffect.name == effect.name)) return false;
            m_statusEffects.Add(customStatusEffect);
            RegisterInObjectDB();
            return true;
        }

        /// <summary>Puts every added item, recipe and status effect into the game's ObjectDB, once there is one.</summary>
        public void RegisterInObjectDB()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return;
            foreach (CustomItem item in m_items)
                if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            foreach (CustomRecipe recipe in m_recipes)
                if (!db.m_recipes.Contains(recipe.Recipe)) db.m_recipes.Add(recipe.Recipe);
            foreach (CustomStatusEffect effect in m_statusEffects)
                if (!db.m_StatusEffects.Contains(effect.StatusEffect)) db.m_StatusEffects.Add(effect.StatusEffect);
        }
    }
}
