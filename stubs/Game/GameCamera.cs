// Stand-in for the game's own classes: GameCamera, with only the members the mod uses.

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
}
