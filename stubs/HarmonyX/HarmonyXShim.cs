// Stand-in for HarmonyX (BepInEx's Harmony fork): HarmonyXShim, with only the members the mod uses.

public static class HarmonyXShim
{
    /// <summary>HarmonyX's UnpatchSelf: removes the patches made under this instance's id, and no others.</summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
