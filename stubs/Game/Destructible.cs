// Stand-in for the game's own classes: Destructible, a breakable object such as a rock or ore deposit (a type only here).

public class Destructible : MonoBehaviour
{
}
