// Stand-in for the game's own classes: ZNetScene, the prefab table (by name and name hash) and the live networked objects.

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake() => instance = this;

    public void AddPrefab(GameObject prefab)
    {
        int hash = prefab.name.GetStableHashCode();
        if (m_namedPrefabs.ContainsKey(hash)) return;
        m_prefabs.Add(prefab);
        m_namedPrefabs[hash] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;
    }

    /// <summary>
    /// This stub only destroys the local object. The game's ZNetScene also destroys the object's
    /// ZDO, so that it goes away on every peer.
    /// </summary>
    public void Destroy(GameObject go) => Object.Destroy(go);
}
