// Stand-in for Jotunn (mod library): Jotunn.Managers.PrefabManager, with only the members the mod uses.

namespace Jotunn.Managers
{
    // The mods' prefabs by name, and the game's through ZNetScene and ObjectDB. Mod prefabs are kept under an
    // inactive container, so none of their scripts wake up, and are put into ZNetScene once it exists.
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>
        /// Raised once the game's prefabs exist. Jotunn's own handler comes first: it puts what the mods added before
        /// the game's tables existed into ZNetScene and ObjectDB.
        /// </summary>
        public static Action OnVanillaPrefabsAvailable = RegisterCustom;

        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private readonly List<GameObject> m_networked = new List<GameObject>();
        private GameObject m_container;

        /// <summary>A mod prefab by name, else the game's (ZNetScene, then ObjectDB items), else null.</summary>
        public GameObject GetPrefab(string name)
        {
            if (m_prefabs.TryGetValue(name, out GameObject custom) && custom != null) return custom;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(name);
            return prefab;
        }

        /// <summary>
        /// A copy of baseObject named name, kept as a mod prefab; null if a prefab of that name exists. It is made
        /// under an inactive container, so no Awake runs on it.
        /// </summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (GetPrefab(name) != null) return null;
            GameObject clone = Object.Instantiate(baseObject, Container().transform, false);
            clone.name = name;
            m_prefabs[name] = clone;
            return clone;
        }

        /// <summary>Keeps the prefab and puts it into ZNetScene; false if another prefab has its name.</summary>
        public bool AddPrefab(CustomPrefab customPrefab)
        {
            GameObject prefab = customPrefab.Prefab;
            if (prefab == null) return false;
            if (m_prefabs.TryGetValue(prefab.name, out GameObject known) && known != null && known != prefab) return false;
            m_prefabs[prefab.name] = prefab;
            if (!m_networked.Contains(prefab)) m_networked.Add(prefab);
            RegisterInScene();
            return true;
        }

        /// <summary>Puts every added prefab into the game's ZNetScene, once there is one.</summary>
        public void RegisterInScene()
        {
            if (ZNetScene.instance == null) return;
            foreach (GameObject prefab in m_networked)
                if (prefab != null) ZNetScene.instance.AddPrefab(prefab);
        }

        private GameObject Container()
        {
            if (m_container == null)
            {
                m_container = new GameObject("_JotunnPrefabContainer");
                m_container.SetActive(false);
                Object.DontDestroyOnLoad(m_container);
            }
            return m_container;
        }

        private static void RegisterCustom()
        {
            Instance.RegisterInScene();
            ItemManager.Instance.RegisterInObjectDB();
        }
    }
}
