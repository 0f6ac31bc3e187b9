/*
 * Adds a healing potion item cloned from MeadHealthMinor, its text and a cauldron recipe, and
 * patches the tooltip so the description shows the heal range. AddLocalization defines the
 * description with HealMarker in it, RegisterItem points the item's name and description at the
 * "$" tokens and sets SwampStatus.Healing as the consume effect, and the tooltip postfix swaps the
 * raw description token for localized text with the marker replaced. SwampStatus.Healing must be
 * registered before RegisterItem runs, because its value is read at that moment.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.Bestiary
{
    /// <summary>TW_PotionHealing: a red-tinted MeadHealthMinor clone; consuming it applies SwampStatus.Healing. Brewed at the cauldron.</summary>
    internal static class PotionItem
    {
        public const string Prefab = "TW_PotionHealing";
        public const string NameToken = "$tw_potionhealing_name";
        public const string DescToken = "$tw_potionhealing_desc";
        /// <summary>
        /// A literal inside the description text, replaced by MinHeal–MaxHeal in the tooltip; with
        /// a heal of 20 to 30 the text reads "Restores 20–30 health at once." A translation that
        /// drops the marker shows no range.
        /// </summary>
        public const string HealMarker = "@HEAL@";          // <-> Patch_ItemData_GetTooltip_Potion (replaced with the heal range)

        public static void AddLocalization()
        {
            // Keys are the NameToken and DescToken values without their leading "$".
            TWLoc.Add(new Dictionary<string, string>
            {
                { "tw_potionhealing_name", "Potion of Healing" },
                { "tw_potionhealing_desc", "A bright red draught. Restores @HEAL@ health at once." },
            });
        }

        /// <summary>Clone of MeadHealthMinor with a red tint (TWTint): consume effect SwampStatus.Healing.</summary>
        public static void RegisterItem()
        {
            // If the effect is missing, m_consumeStatusEffect is set to null below and the potion
            // heals nothing; registration still goes ahead.
            if (SwampStatus.Healing == null) TWLog.Warn("[Bestiary] SE_TW_Healing is not registered - the potion will do nothing");
            CustomItem ci = new CustomItem(Prefab, "MeadHealthMinor");
            ItemDrop drop = ci.ItemDrop;
            if (drop == null) { TWLog.Error("[Bestiary] could not clone MeadHealthMinor"); return; }
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = NameToken;
            shared.m_description = DescToken;
            shared.m_consumeStatusEffect = SwampStatus.Healing;
            // LootTables.NewPotion clamps requested stacks to this, so asking for 15 yields 10.
            shared.m_maxStackSize = 10;
            shared.m_value = 90;
            // A tint failure is only logged, so the item is still registered with the mead's own
            // colours.
            try { TWTint.Apply(drop.gameObject, new Color(1.50f, 0.55f, 0.65f, 1f)); }  // red tint
            catch (Exception ex) { TWLog.Warn("[Bestiary] potion tint: " + ex.Message); }
            ItemManager.Instance.AddItem(ci);
            TWLog.Info("[Bestiary] item TW_PotionHealing registered (consume effect " + (SwampStatus.Healing != null ? SwampStatus.Healing.name : "none") + ")");

            // Recipe at the cauldron: raspberries and blueberries for the red, and honey.
            try
            {
                RecipeConfig rc = new RecipeConfig();
                rc.Item = Prefab;
                rc.Amount = 1;
                rc.CraftingStation = "piece_cauldron";
                rc.MinStationLevel = 1;
                // One potion costs 4 raspberries, 4 blueberries and 1 honey at a cauldron of level
                // 1 or more.
                rc.Requirements = new[] { new RequirementConfig("Raspberry", 4, 0, true), new RequirementConfig("Blueberries", 4, 0, true), new RequirementConfig("Honey", 1, 0, true) };
                CustomRecipe recipe = new CustomRecipe(rc);
                // The recipe sits in its own try, so a failure here leaves the potion available as
                // loot.
                ItemManager.Instance.AddRecipe(recipe);
            }
            catch (Exception ex) { TWLog.Warn("[Bestiary] potion recipe not added: " + ex.Message); }
        }
    }

    /// <summary>Potion tooltip: replace the heal marker in its description with the item's actual heal range.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class Patch_ItemData_GetTooltip_Potion
    {
        [HarmonyPostfix]
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            try
            {
                // Potions are recognised by the shared name token, so every instance matches.
                if (item == null || item.m_shared == null || item.m_shared.m_name != PotionItem.NameToken || string.IsNullOrEmpty(__result)) return;
                // Only when the raw description token is still in the text
                if (__result.IndexOf(PotionItem.DescToken, StringComparison.Ordinal) < 0) return;
                // The marker is replaced after Localize, so it works for any translation that
                // keeps the marker.
                string localized = Localization.instance.Localize(PotionItem.DescToken).Replace(PotionItem.HealMarker, SE_TW_Healing.MinHeal() + "–" + SE_TW_Healing.MaxHeal());
                __result = __result.Replace(PotionItem.DescToken, localized);
            }
            catch (Exception ex) { Safe.Log("ItemData.GetTooltip postfix (potion)", ex); }
        }
    }
}
