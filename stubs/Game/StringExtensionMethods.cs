// Stand-in for the game's own classes: StringExtensionMethods.GetStableHashCode, a hash that is the same in every run
// (FNV-1a over the characters).

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}
