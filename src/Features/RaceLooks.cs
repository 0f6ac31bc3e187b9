using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using System;
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.Features
{
    // Puts the race-looks driver on a player's body the first time its visuals update.
    [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
    internal static class Patch_RaceLooks_Attach
    {
        private static void Postfix(VisEquipment __instance)
        {
            try
            {
                // Only live player bodies get parts. Armour stands and batch-mode (headless)
                // processes are skipped.
                if (!__instance.m_isPlayer || __instance.m_isArmorStand || Application.isBatchMode)
                {
                    return;
                }
                // UpdateVisuals runs again and again, so this check keeps it to one driver per
                // body.
                if (__instance.GetComponent<RaceLooksDriver>() != null)
                {
                    return;
                }
                if (__instance.GetComponent<Player>() == null)
                {
                    return;
                }
                // Syncing straight away makes the new parts match the helmet state already shown.
                __instance.gameObject.AddComponent<RaceLooksDriver>().SyncHelmetNow();
            }
            catch (Exception e)
            {
                TWLog.Debug("[Races] race looks attach failed: " + e.Message);
            }
        }
    }

    // Re-syncs the race parts whenever the helmet visual actually changed.
    [HarmonyPatch(typeof(VisEquipment), "SetHelmetEquipped")]
    internal static class Patch_RaceLooks_HelmetHidden
    {
        private static void Postfix(VisEquipment __instance, bool __result)
        {
            // A false result means the helmet visual did not change, so there is nothing to
            // re-sync.
            if (!__result)
            {
                return;
            }
            try
            {
                RaceLooksDriver driver = __instance.GetComponent<RaceLooksDriver>();
                if (driver != null)
                {
                    driver.SyncHelmetNow();
                }
            }
            catch (Exception e)
            {
                TWLog.Debug("[Races] helmet visual sync failed: " + e.Message);
            }
        }
    }

    internal static class RacePartRules
    {
        // Any source other than "Code" uses the bundled models.
        internal static bool UseModels(string source)
        {
            // A null or empty source is not "Code", so it also selects the models.
            return !string.Equals(source, "Code", StringComparison.OrdinalIgnoreCase);
        }

        // The part prefab for a race and body model (1 = female), or null when the race has no parts.
        internal static string Prefab(RaceId race, int model, TieflingHorns horns)
        {
            string name;
            switch (race)
            {
                case RaceId.Elf:
                    name = "Ears_Elf";
                    break;
                case RaceId.HalfElf:
                    name = "Ears_HalfElf";
                    break;
                case RaceId.Gnome:
                    name = "Ears_Gnome";
                    break;
                case RaceId.HalfOrc:
                    name = "Tusks_HalfOrc";
                    break;
                case RaceId.Tiefling:
                    // Any horn value other than Curled gives the pointed horns.
                    name = horns == TieflingHorns.Curled ? "Horns_Curled" : "Horns_Pointed";
                    break;
                default:
                    return null;
            }
            // Only model 1 gets "_F" and every other value gets "_M", so a Gnome with model 0
            // gives "Ears_Gnome_M".
            return name + (model == 1 ? "_F" : "_M");
        }

        // Races whose parts take the skin colour.
        internal static bool Skin(RaceId race)
        {
            return race == RaceId.Elf || race == RaceId.HalfElf || race == RaceId.Gnome;
        }
    }

    internal sealed class SkinPalette
    {
        internal Color[] Stops;
        internal string[] Names;

        internal bool Discrete
        {
            get { return Names != null; }
        }
    }
}
