// Stand-in for the game's own classes: Talker, a player's chat voice (a type only here).

public class Talker : MonoBehaviour
{
}
