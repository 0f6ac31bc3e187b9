// Stand-in for the game's own classes: CharacterAnimEvent, which relays a character's animation events (a type only
// here: attacks resolve without animations).

public class CharacterAnimEvent : MonoBehaviour
{
}
