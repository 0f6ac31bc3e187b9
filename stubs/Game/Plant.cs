// Stand-in for the game's own classes: Plant, a sapling or crop that grows into one of its grown prefabs once its
// grow time has passed, provided it is healthy (in one of its biomes).

public class Plant : MonoBehaviour
{
    public float m_growTime = 10f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    /// <summary>The biomes it grows in (None: any).</summary>
    public Heightmap.Biome m_biome;
    public Plant.Status m_status;

    private ZNetView m_nview;
    private float m_checkTimer;

    public enum Status { Healthy, WrongBiome }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetLong("plantTime", 0L) == 0L && ZNet.instance != null)
            m_nview.GetZDO().Set("plantTime", ZNet.instance.GetTime().Ticks);
    }

    private double TimeSincePlanted()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return 0.0;
        return (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong("plantTime", ZNet.instance.GetTime().Ticks))).TotalSeconds;
    }

    public void UpdateHealth(double timeSincePlanted)
    {
        bool rightBiome = m_biome == Heightmap.Biome.None || (Heightmap.FindBiome(transform.position) & m_biome) != 0;
        m_status = rightBiome ? Status.Healthy : Status.WrongBiome;
    }

    /// <summary>Replaces the plant with one of its grown prefabs; null when it is not healthy or has none.</summary>
    public GameObject Grow()
    {
        if (m_status != Status.Healthy || m_grownPrefabs.Length == 0) return null;
        GameObject prefab = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        if (prefab == null) return null;
        GameObject grown = Object.Instantiate(prefab, transform.position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
        return grown;
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_checkTimer -= Time.deltaTime;
        if (m_checkTimer > 0f) return;
        m_checkTimer = 10f;
        double age = TimeSincePlanted();
        UpdateHealth(age);
        if (m_status == Status.Healthy && age >= m_growTime) Grow();
    }
}
