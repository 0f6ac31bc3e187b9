// Stand-in for the game's own classes: CinematicsManager; no cutscene ever plays here.

public class CinematicsManager : MonoBehaviour
{
    public static bool IsPlaying() => false;
}
