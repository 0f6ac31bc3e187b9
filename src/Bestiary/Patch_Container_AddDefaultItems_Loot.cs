using System;
using HarmonyLib;

namespace TenthWorld.Bestiary
{
    /// <summary>Fills a Swamp Dungeon treasure chest with extra loot when its default items are added.</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.AddDefaultItems))]
    internal static class Patch_Container_AddDefaultItems_Loot
    {
        [HarmonyPostfix]
        private static void Postfix(Container __instance)
        {
            try
            {
                // As a postfix this runs after the chest's own default items, so scroll and potion
                // are added on top. Other containers are left alone.
                if (__instance == null || !LootTables.IsLootChest(Utils.GetPrefabName(__instance.gameObject))) return;
                LootTables.FillChest(__instance.GetInventory());
            }
            catch (Exception ex) { Safe.Log("Container.AddDefaultItems postfix", ex); }
        }
    }
}
