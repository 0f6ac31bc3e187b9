// Stand-in for Jotunn (mod library): Jotunn.Configs.ItemConfig, with only the members the mod uses.

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>Whether the item's recipe can be crafted.</summary>
        public bool Enabled { get; set; } = true;
        public string CraftingStation { get; set; }
        public string RepairStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}
