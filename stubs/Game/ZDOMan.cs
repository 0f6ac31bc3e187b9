// Stand-in for the game's own classes: ZDOMan, the table of live ZDOs by id.

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private uint m_next;

    public ZDO CreateNewZDO()
    {
        var zdo = new ZDO(new ZDOID(ZNet.GetUID(), ++m_next), ZNet.GetUID());
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) => m_objects.Remove(zdo.m_uid);

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
}
