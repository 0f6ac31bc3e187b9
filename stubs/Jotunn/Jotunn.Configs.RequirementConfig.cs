// Stand-in for Jotunn (mod library): Jotunn.Configs.RequirementConfig, with only the members the mod uses.

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public RequirementConfig(string item = "", int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
        }

        /// <summary>Prefab name of the material.</summary>
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }

        /// <summary>The game's requirement, with the material's ItemDrop looked up by prefab name.</summary>
        public Piece.Requirement GetRequirement()
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(Item);
            return new Piece.Requirement
            {
                m_resItem = prefab != null ? prefab.GetComponent<ItemDrop>() : null,
                m_amount = Amount,
                m_amountPerLevel = AmountPerLevel
            };
        }
    }
}
