// Stand-in for the game's own classes: Fermenter, a barrel that turns one item (mead base) into several of another
// over m_fermentationDuration seconds. Its content (the item's prefab name) and start time live in the ZDO; a ready
// barrel is tapped through the RPC "RPC_Tap".

public class Fermenter : MonoBehaviour
{
    public float m_fermentationDuration = 2400f;
    public List<Fermenter.ItemConversion> m_conversion = new List<Fermenter.ItemConversion>();
    public ZNetView m_nview;

    public enum Status { Empty, Fermenting, Ready }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_Tap", RPC_Tap);
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
    }

    public string GetContent() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("Content", "") : "";

    public Fermenter.Status GetStatus()
    {
        if (string.IsNullOrEmpty(GetContent())) return Status.Empty;
        if (ZNet.instance == null) return Status.Fermenting;
        double seconds = (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong("StartTime", 0L))).TotalSeconds;
        return seconds >= m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    public Fermenter.ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion conversion in m_conversion)
            if (conversion.m_from != null && conversion.m_from.gameObject.name == itemName) return conversion;
        return null;
    }

    /// <summary>Puts an item the barrel can ferment into an empty barrel.</summary>
    public bool AddItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || item.m_dropPrefab == null || GetStatus() != Status.Empty) return false;
        string name = item.m_dropPrefab.name;
        if (GetItemConversion(name) == null || !user.GetInventory().RemoveOneItem(item)) return false;
        m_nview.InvokeRPC("RPC_AddItem", name);
        return true;
    }

    public void RPC_AddItem(long sender, string name)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Empty) return;
        m_nview.GetZDO().Set("Content", name);
        m_nview.GetZDO().Set("StartTime", ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
    }

    /// <summary>An empty barrel takes a mead base from the user's inventory; a ready one is tapped.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (GetStatus() == Status.Empty)
        {
            foreach (ItemDrop.ItemData item in user.GetInventory().GetAllItems())
                if (item.m_dropPrefab != null && GetItemConversion(item.m_dropPrefab.name) != null) return AddItem(user, item);
            return false;
        }
        if (GetStatus() != Status.Ready) return false;
        m_nview.InvokeRPC("RPC_Tap");
        return true;
    }

    /// <summary>Empties a ready barrel and drops what it made.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Ready) return;
        ItemConversion conversion = GetItemConversion(GetContent());
        m_nview.GetZDO().Set("Content", "");
        m_nview.GetZDO().Set("StartTime", 0L);
        if (conversion == null || conversion.m_to == null) return;
        var drops = new List<KeyValuePair<GameObject, int>> { new KeyValuePair<GameObject, int>(conversion.m_to.gameObject, conversion.m_producedItems) };
        CharacterDrop.DropItems(drops, transform.position + Vector3.up, 0.3f);
    }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }
}
