// Stand-in for the game's own classes: Recipe, how an item is crafted: the item and amount made, the materials, and
// the crafting station level it needs (one more for each quality level above the first).

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    /// <summary>The station it is crafted at (none: anywhere).</summary>
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + Mathf.Max(0, quality - 1);
}
