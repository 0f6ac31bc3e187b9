// Stand-in for the game's own classes: Container, a chest (or tombstone) with an inventory. Its default items are
// added once, when the chest is first filled; taking all moves everything that fits to a character.

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 4;
    public int m_height = 2;
    /// <summary>The items a new chest starts with.</summary>
    public List<GameObject> m_defaultItems = new List<GameObject>();
    public Action m_onTakeAllSuccess;

    private Inventory m_inventory;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetBool("addedDefaultItems")) return;
        AddDefaultItems();
        zdo.Set("addedDefaultItems", true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            m_inventory.AddItem(item);
        }
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Opening the chest: there is no container window here, so its items go straight to the character (take all).</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        return TakeAll(character);
    }

    /// <summary>Moves every item that fits into the character's inventory; true (and m_onTakeAllSuccess) when all did.</summary>
    public bool TakeAll(Humanoid character)
    {
        if (character == null) return false;
        Inventory target = character.GetInventory();
        bool all = true;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            if (target.AddItem(item)) m_inventory.RemoveItem(item);
            else all = false;
        }
        if (all) m_onTakeAllSuccess?.Invoke();
        return all;
    }
}
