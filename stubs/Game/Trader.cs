// Stand-in for the game's own classes: Trader, a merchant and the items it sells; an item with a required global key
// is offered once that key is set in the world.

public class Trader : MonoBehaviour
{
    public List<Trader.TradeItem> m_items = new List<Trader.TradeItem>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<Trader.TradeItem> GetAvailableItems()
    {
        var available = new List<TradeItem>();
        foreach (TradeItem item in m_items)
            if (string.IsNullOrEmpty(item.m_requiredGlobalKey) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey)))
                available.Add(item);
        return available;
    }

    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public EffectList m_levelUpEffect = new EffectList();
        public EffectList m_buyPlayerEffects = new EffectList();
        public Sprite m_icon;
        public string m_name = "";
        public string m_tooltip = "";
        public string m_buyKey = "";
        public string m_incrementKey = "";
        public int m_incrementAmount;
    }
}
