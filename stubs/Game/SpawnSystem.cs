// Stand-in for the game's own classes: SpawnSystem, the world's creature spawner. Every m_spawnInterval seconds each
// enabled entry for the player's biome and time of day rolls its chance and, while fewer than m_maxSpawned of its
// prefab are alive, spawns a group around the local player.

using System.Linq;

public class SpawnSystem : MonoBehaviour
{
    /// <summary>Every spawn entry of the world (the game's lists and the ones mods add).</summary>
    public static readonly List<SpawnData> m_spawnLists = new List<SpawnData>();
    private readonly Dictionary<SpawnData, float> m_lastSpawn = new Dictionary<SpawnData, float>();

    private void Update() => UpdateSpawning();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpawning()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Heightmap.Biome biome = Heightmap.FindBiome(player.transform.position);
        bool night = EnvMan.instance != null && EnvMan.instance.IsNight();
        foreach (SpawnData data in m_spawnLists.ToArray())
        {
            if (!data.m_enabled || data.m_prefab == null || (data.m_biome & biome) == 0) continue;
            if (night ? !data.m_spawnAtNight : !data.m_spawnAtDay) continue;
            m_lastSpawn.TryGetValue(data, out float last);
            if (Time.time - last < data.m_spawnInterval) continue;
            m_lastSpawn[data] = Time.time;
            if (UnityEngine.Random.Range(0f, 100f) > data.m_spawnChance) continue;
            if (CountAlive(data.m_prefab.name) >= data.m_maxSpawned) continue;
            float angle = UnityEngine.Random.Range(0f, 360f);
            Vector3 at = player.transform.position + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * data.m_spawnDistance;
            Spawn(data, at, false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        int count = UnityEngine.Random.Range(critter.m_groupSizeMin, critter.m_groupSizeMax + 1);
        for (int i = 0; i < count; i++)
        {
            Vector2 offset = UnityEngine.Random.insideUnitCircle * critter.m_groupRadius;
            Object.Instantiate(critter.m_prefab, spawnPoint + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
        }
    }

    private static int CountAlive(string prefabName) =>
        Character.GetAllCharacters().Count(c => !c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefabName);

    public class SpawnData
    {
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
    }
}
