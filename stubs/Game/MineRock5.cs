// Stand-in for the game's own classes: MineRock5, a large mineable rock made of parts (a type only here).

public class MineRock5 : MonoBehaviour
{
}
