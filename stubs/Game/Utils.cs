// Stand-in for the game's own classes: Utils, small helpers.

public static class Utils
{
    public static Vector3 ColorToVec3(Color c) => new Vector3(c.r, c.g, c.b);

    /// <summary>The prefab name of an instance: its name without the "(Clone)" that Instantiate adds.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }
}
