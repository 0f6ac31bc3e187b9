// Stand-in for the game's own classes: StaticTarget, with only the members the mod uses.

public class StaticTarget
{
}
