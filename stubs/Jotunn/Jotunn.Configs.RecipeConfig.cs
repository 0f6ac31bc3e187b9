// Stand-in for Jotunn (mod library): Jotunn.Configs.RecipeConfig, with only the members the mod uses.

namespace Jotunn.Configs
{
    public class RecipeConfig
    {
        /// <summary>Prefab name of the item made.</summary>
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        /// <summary>Prefab name of the station; none means crafting by hand.</summary>
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}
