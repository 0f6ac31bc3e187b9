// Stand-in for the game's own classes: ZoneSystem, the world's global keys (bosses defeated) and ground height.

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() => instance = this;

    /// <summary>The ground is flat at height 0.</summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = 0f;
        return true;
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
}
