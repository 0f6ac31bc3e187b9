// Stand-in for the game's own classes: Inventory, a grid of width x height slots, filled row by row. Each item takes
// one slot; items of the same kind and quality stack up to their maximum stack size.

public class Inventory
{
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int NrOfItems() => m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    /// <summary>The item in slot (x, y); items fill the slots row by row in the order they were added.</summary>
    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        int index = y * m_width + x;
        return x >= 0 && x < m_width && index >= 0 && index < m_inventory.Count ? m_inventory[index] : null;
    }

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) weight += item.GetWeight();
        return weight;
    }

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b)
        => a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_shared.m_maxStackSize > 1;

    /// <summary>Whether the whole stack fits, in room left on stacks of its kind and in empty slots.</summary>
    public bool CanAddItem(ItemDrop.ItemData item)
    {
        int room = (m_width * m_height - m_inventory.Count) * Mathf.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData other in m_inventory)
            if (SameKind(other, item)) room += Mathf.Max(0, other.m_shared.m_maxStackSize - other.m_stack);
        return room >= item.m_stack;
    }

    /// <summary>Adds the item, topping up stacks of its kind first; nothing changes when it does not all fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (left <= 0) break;
            if (!SameKind(other, item)) continue;
            int move = Mathf.Min(left, other.m_shared.m_maxStackSize - other.m_stack);
            if (move <= 0) continue;
            other.m_stack += move;
            left -= move;
        }
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        bool first = true;
        while (left > 0)
        {
            ItemDrop.ItemData part = first ? item : item.Clone();
            part.m_stack = Mathf.Min(left, max);
            left -= part.m_stack;
            m_inventory.Add(part);
            first = false;
        }
        Changed();
        return true;
    }

    /// <summary>Adds a new item made from the ObjectDB prefab of that name; returns it, or null when it does not fit.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool isFromGround = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_durability = item.m_shared.m_maxDurability;
        return AddItem(item) ? item : null;
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (item.m_stack > 1) item.m_stack--;
        else m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>Removes amount items of that name, from as many stacks as it takes.</summary>
    public void RemoveItem(string name, int amount, int quality = -1)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != name || (quality >= 0 && item.m_quality != quality)) continue;
            int take = Mathf.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.RemoveAt(i);
        }
        Changed();
    }

    private void Changed() => m_onChanged?.Invoke();
}
