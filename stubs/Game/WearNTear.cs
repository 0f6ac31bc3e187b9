// Stand-in for the game's own classes: WearNTear, a building piece's health and support (a type only here).

public class WearNTear : MonoBehaviour
{
}
