// Stand-in for the game's own classes: ZDO, an object's networked key/value record. Values are kept by name hash,
// so a value set by string can be read back by hash and the other way round.

public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    /// <summary>
    /// One map holds every type in this stub, so a key set as an int and then as a float keeps only
    /// the float. The game's ZDO keeps a separate store per value type.
    /// </summary>
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(ZDOID uid, long owner) { m_uid = uid; m_owner = owner; }

    public bool IsOwner() => m_owner == ZNet.GetUID();
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;

    public float GetFloat(string name, float defaultValue = 0) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public ZDOID GetZDOID(string name) => Get(name.GetStableHashCode(), ZDOID.None);

    public void Set(string name, int value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, float value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, long value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, bool value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, string value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, ZDOID id) => m_values[name.GetStableHashCode()] = id;
    /// <summary>
    /// okForNotOwner is ignored in this stub, and no Set here checks ownership.
    /// </summary>
    public void Set(int hash, int value, bool okForNotOwner = false) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, Vector3 value) => m_values[hash] = value;

    public enum ObjectType { Default }
}
