// Stand-in for the game's own classes: SE_Shield, the game's damage-absorbing shield effect (a type only here).

public class SE_Shield : StatusEffect
{
}
