// Stand-in for the game's own classes: Aoe, an area that damages what stands in it (a type only here).

public class Aoe : MonoBehaviour
{
}
