// Stand-in for the game's own classes: ZNet, the network session. One process, one peer: the local one, which is also the server.

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static readonly long s_uid = Math.Abs(Guid.NewGuid().GetHashCode()) + 1L;
    private static readonly DateTime s_epoch = new DateTime(2026, 1, 1);

    public static long GetUID() => s_uid;
    public DateTime GetTime() => s_epoch.AddSeconds(GetTimeSeconds());
    public double GetTimeSeconds() => Time.timeAsDouble;
    public bool IsServer() => true;
    public bool IsDedicated() => false;
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>();

    private void Awake() => instance = this;
}
