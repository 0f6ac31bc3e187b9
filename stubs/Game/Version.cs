// Stand-in for the game's own classes: Version, the running game's version (this stand-in counts as 0.0.0).

public class Version
{
    public static GameVersion CurrentVersion { get; } = new GameVersion(0, 0, 0);
}
