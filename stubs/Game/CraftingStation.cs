// Stand-in for the game's own classes: CraftingStation, a workbench, forge or cauldron. Recipes that name a station
// are crafted within its range, at its level (1 here: stations have no upgrades).

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public float m_rangeBuild = 20f;

    private void Awake() => s_allStations.Add(this);
    private void OnDestroy() => s_allStations.Remove(this);

    public int GetLevel() => 1;

    /// <summary>The station of this kind (same prefab) in range of the point, or null.</summary>
    public static CraftingStation HaveBuildStationInRange(CraftingStation kind, Vector3 point)
    {
        string name = Utils.GetPrefabName(kind.gameObject);
        foreach (CraftingStation station in s_allStations)
            if (station != null && Utils.GetPrefabName(station.gameObject) == name
                && Vector3.Distance(station.transform.position, point) <= station.m_rangeBuild) return station;
        return null;
    }
}
