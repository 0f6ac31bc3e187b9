// Stand-in for the game's own classes: Fireplace, with only the members the mod uses.

public class Fireplace : MonoBehaviour
{
    public bool IsBurning() => throw new NotImplementedException();
}
