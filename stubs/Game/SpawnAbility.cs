// Stand-in for the game's own classes: SpawnAbility, an attack that spawns things (a type only here).

public class SpawnAbility : MonoBehaviour
{
}
