// Stand-in for the game's own classes: CharacterDrop, the loot a creature drops when it dies: each entry rolls its
// chance and an amount (times the creature's level when m_levelMultiplier is set).

public class CharacterDrop : MonoBehaviour
{
    public Vector3 m_spawnOffset = Vector3.zero;
    public List<CharacterDrop.Drop> m_drops = new List<CharacterDrop.Drop>();
    private Character m_character;

    private void Awake() => m_character = GetComponent<Character>();

    /// <summary>The death of the character: the loot drops now, or with the ragdoll when that drops items.</summary>
    public void OnDeath(Ragdoll ragdoll)
    {
        List<KeyValuePair<GameObject, int>> drops = GenerateDropList();
        if (ragdoll != null && ragdoll.m_dropItems) ragdoll.SetDrops(drops);
        else DropItems(drops, (m_character != null ? m_character.GetCenterPoint() : transform.position) + m_spawnOffset, 0.5f);
    }

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? m_character.GetLevel() : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, Mathf.Max(drop.m_amountMin, drop.m_amountMax) + 1);
            if (drop.m_levelMultiplier) amount *= level;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    /// <summary>Puts the items on the ground around the point, in stacks no larger than each item's maximum.</summary>
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
        {
            ItemDrop itemDrop = drop.Key.GetComponent<ItemDrop>();
            int max = itemDrop != null ? Mathf.Max(1, itemDrop.m_itemData.m_shared.m_maxStackSize) : 1;
            for (int left = drop.Value; left > 0;)
            {
                int stack = Mathf.Min(left, max);
                left -= stack;
                Vector3 pos = centerPos + UnityEngine.Random.insideUnitSphere * dropArea;
                GameObject go = Object.Instantiate(drop.Key, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                ItemDrop placed = go.GetComponent<ItemDrop>();
                if (placed == null) continue;
                placed.m_itemData.m_stack = stack;
                placed.Save();
            }
        }
    }

    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }
}
