// Stand-in for the game's own classes: Procreation, how tamed animals breed (a type only here).

public class Procreation : MonoBehaviour
{
}
