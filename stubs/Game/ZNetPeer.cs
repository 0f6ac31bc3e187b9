// Stand-in for the game's own classes: ZNetPeer, with only the members the mod uses.

public class ZNetPeer
{
}
