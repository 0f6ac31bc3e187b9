// Stand-in for the game's own classes: GameVersion, a version number.

public class GameVersion
{
    public readonly int m_major, m_minor, m_patch;
    public GameVersion(int major, int minor, int patch) { m_major = major; m_minor = minor; m_patch = patch; }
    public override string ToString() => $"{m_major}.{m_minor}.{m_patch}";
}
