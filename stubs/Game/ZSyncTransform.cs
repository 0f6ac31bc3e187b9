// Stand-in for the game's own classes: ZSyncTransform, with only the members the mod uses.

public class ZSyncTransform : MonoBehaviour
{
    public bool m_characterParentSync;
    public bool m_syncBodyVelocity;
}
