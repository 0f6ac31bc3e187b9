// Stand-in for the game's own classes: ZNetView, which ties a GameObject to its ZDO and carries its RPCs.
// Every object is owned here, so an RPC reaches its handler at once, with the local peer as sender.

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;
    public static bool m_forceDisableInit;
    public bool m_distant;
    public bool m_persistent;
    public bool m_syncInitialScale;
    public ZDO.ObjectType m_type;
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO();
        if (ZNetScene.instance != null) ZNetScene.instance.m_instances[m_zdo] = this;
    }

    private void OnDestroy()
    {
        if (m_zdo == null) return;
        ZNetScene.instance?.m_instances.Remove(m_zdo);
        ZDOMan.instance?.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public void ClaimOwnership() => m_zdo?.SetOwner(ZNet.GetUID());
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public bool IsValid() => m_zdo != null;
    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
        m_zdo?.Set("scale", scale.x);
    }

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo == null || !m_functions.TryGetValue(method, out Delegate f)) return;
        RpcCall.Invoke(f, ZNet.GetUID(), parameters);
    }

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;
}

/// <summary>Calls an RPC handler with the sender first, converting the arguments as the wire format would.</summary>
public static class RpcCall
{
    public static void Invoke(Delegate f, long sender, object[] parameters)
    {
        var types = f.Method.GetParameters();
        int offset = types.Length - 1 - parameters.Length;   // a closed-over instance adds no parameter
        var args = new object[parameters.Length + 1];
        args[0] = sender;
        for (int i = 0; i < parameters.Length; i++)
        {
            Type want = types[offset + 1 + i].ParameterType;
            object v = parameters[i];
            args[i + 1] = v != null && !want.IsInstanceOfType(v) && v is IConvertible ? Convert.ChangeType(v, want) : v;
        }
        f.DynamicInvoke(args);
    }
}
