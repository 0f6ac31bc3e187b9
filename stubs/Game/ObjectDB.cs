// Stand-in for the game's own classes: ObjectDB, the game's table of item prefabs, recipes and status effects.

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
            if (item != null && item.name == name) return item;
        return null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject item in m_items)
            if (item != null && item.name.GetStableHashCode() == hash) return item;
        return null;
    }

    /// <summary>The registered effect whose asset name hashes to nameHash.</summary>
    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
            if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }
}
