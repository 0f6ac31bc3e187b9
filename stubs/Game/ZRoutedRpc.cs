// Stand-in for the game's own classes: ZRoutedRpc, RPCs routed by peer id. One peer here: a call to everybody (0)
// or to this peer runs the handler at once, the sender included, as the game's single-player session does.

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != Everybody && targetPeerID != ZNet.GetUID()) return;   // no other peers connected
        if (m_functions.TryGetValue(methodName, out Delegate f)) RpcCall.Invoke(f, ZNet.GetUID(), parameters);
    }

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name] = f;
    public void Register<T, U, V, B, K, M>(string name, RoutedMethod<T, U, V, B, K, M>.Method f) => m_functions[name] = f;
}
