// Stand-in for the game's own classes: MineRock, a mineable rock (a type only here).

public class MineRock : MonoBehaviour
{
}
