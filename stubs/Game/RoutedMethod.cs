// Stand-in for the game's own classes: RoutedMethod, the delegate type of a six-argument routed RPC.

public class RoutedMethod<T, U, V, B, K, M>
{
    public delegate void Method(long sender, T p0, U p1, V p2, B p3, K p4, M p5);
}
