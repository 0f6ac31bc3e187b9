/*
 * Binds the combat-ability config entries and holds small shared rules (Smite duration, the
 * unarmored check, critical chance), then patches the game's environment checks. While the local
 * player's environment effects update and FeatureState.MountainBorn is set, IsFreezing reports
 * false and IsCold reports true whenever it was freezing, so freezing weather is downgraded to
 * cold rather than removed. The Prefix reads IsFreezing before it raises CheckingWeather, so that
 * reading is not itself suppressed. The Finalizer lowers the flag again, so the override covers
 * only that one update call.
 */
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using TenthWorld.Core;
using TenthWorld.Effects;
namespace TenthWorld.Features
{
    /// <summary>
    /// Config entries and shared rules for combat abilities.
    /// </summary>
    internal static class AbilityRules
    {
        internal static BepInEx.Configuration.ConfigEntry<bool> BarbarianUnarmored;
        internal static BepInEx.Configuration.ConfigEntry<float> UnarmoredReduction, UnarmoredMelee;
        internal static BepInEx.Configuration.ConfigEntry<float> SmiteMin, SmiteMax, SmiteHitFraction, SmiteStagger, RestedBonus;
        internal static BepInEx.Configuration.ConfigEntry<int> SmiteCost, GrowthCost;
        /// <summary>
        /// Thread-static flags that exist only for the span of one UpdateEnvStatusEffects call;
        /// CheckingWeather gates both EnvMan postfixes and WasFreezing holds the unpatched freezing
        /// result.
        /// </summary>
        [System.ThreadStatic] internal static bool CheckingWeather;
        [System.ThreadStatic] internal static bool WasFreezing;

        internal static void Init()
        {
            BarbarianUnarmored = TWConfig.Bind("Features", "BarbarianUnarmoredEnabled", true, "Enable optional Barbarian Unarmored Defense.", true);
            UnarmoredReduction = TWConfig.Bind("Features", "BarbarianUnarmoredReduction", 0.15f, "Damage reduction without chest or leg armor.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 0.95f), true);
            UnarmoredMelee = TWConfig.Bind("Features", "BarbarianUnarmoredMelee", 0.1f, "Melee bonus without chest or leg armor.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 2f), true);
            SmiteCost = TWConfig.Bind("Faith", "DivineSmitePointCost", 2, "Spell points for the Divine Smite buff.", new BepInEx.Configuration.AcceptableValueRange<int>(1, 100), true);
            SmiteMin = TWConfig.Bind("Faith", "DivineSmiteSecondsMin", 8f, "Smite duration at Faith 0.", new BepInEx.Configuration.AcceptableValueRange<float>(1f, 120f), true);
            SmiteMax = TWConfig.Bind("Faith", "DivineSmiteSecondsMax", 15f, "Smite duration at Faith 100.", new BepInEx.Configuration.AcceptableValueRange<float>(1f, 120f), true);
            SmiteHitFraction = TWConfig.Bind("Faith", "DivineSmitePerHitFraction", 0.25f, "Fraction of DivineSmiteBase and DivineSmiteVsUndead added per melee hit.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 2f), true);
            SmiteStagger = TWConfig.Bind("Faith", "DivineSmiteStaggerMultiplier", 2f, "Stagger multiplier while Smite is active.", new BepInEx.Configuration.AcceptableValueRange<float>(1f, 10f), true);
            GrowthCost = TWConfig.Bind("Features", "WildGrowthPointCost", 2, "Spell points for Wild Growth.", new BepInEx.Configuration.AcceptableValueRange<int>(1, 100), true);
            RestedBonus = TWConfig.Bind("Features", "SongOfRestRestedBonus", 120f, "Extra Rested seconds on a Bard's completed short rest.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1800f), true);
            // Each long rest removes the Smite status from the local player.
            CharacterApi.OnLongRest += () => FeatureStatus.Remove(Player.m_localPlayer, FeatureStatus.H_Smite);
        }

        /// <summary>
        /// Faith is divided by 100 and clamped to 0..1 before interpolating: with min 8 and max 15,
        /// faith 50 gives 8 + 7 × 0.5 = 11.5 s, faith 150 gives 15 s and negative faith gives 8 s.
        /// </summary>
        internal static float SmiteDuration(float faith, float min, float max) => min + (max - min) * System.Math.Max(0, System.Math.Min(1, faith / 100f));
        /// <summary>
        /// Relies on the enum order: any category at or below Robes counts as no body armor, and
        /// both the chest and leg slots must qualify.
        /// </summary>
        internal static bool NoBodyArmor(ArmorCategory chest, ArmorCategory legs) => chest <= ArmorCategory.Robes && legs <= ArmorCategory.Robes;
        internal static bool BarbarianDefense(Player p)
        {
            // A null BarbarianUnarmored entry (Init not yet run) counts as enabled; the class flag
            // and a non-null player are still required.
            return FeatureState.UnarmoredCon
                && (BarbarianUnarmored?.Value ?? true)
                && p != null
                && NoBodyArmor(ArmorClassifier.Classify(p.m_chestItem), ArmorClassifier.Classify(p.m_legItem));
        }
        internal static float CriticalChance(bool fighter, bool halfOrc, float fighterChance, float racialChance)
        {
            // The two chances are added and capped at 1: 0.1 + 0.05 gives 0.15, and 0.7 + 0.5
            // gives 1; there is no lower clamp.
            return System.Math.Min(1f, (fighter ? fighterChance : 0f) + (halfOrc ? racialChance : 0f));
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
    internal static class Patch_Goliath_Weather
    {
        static void Prefix(Player __instance)
        {
            // Captured while CheckingWeather is still false, so it holds the true freezing state
            // that the Cold postfix later folds in.
            AbilityRules.WasFreezing = EnvMan.IsFreezing();
            AbilityRules.CheckingWeather = __instance == Player.m_localPlayer && FeatureState.R != null && FeatureState.MountainBorn;
        }
        /// <summary>
        /// A Finalizer runs even if the patched method throws, so the flag cannot leak into
        /// unrelated IsFreezing or IsCold calls.
        /// </summary>
        static void Finalizer() => AbilityRules.CheckingWeather = false;
    }
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.IsFreezing))]
    internal static class Patch_Goliath_Freezing
    {
        static void Postfix(ref bool __result) { if (AbilityRules.CheckingWeather) __result = false; }
    }
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.IsCold))]
    internal static class Patch_Goliath_Cold
    {
        /// <summary>
        /// Cold is only ever added here, never cleared, so a cold biome stays cold.
        /// </summary>
        static void Postfix(ref bool __result) { if (AbilityRules.CheckingWeather) __result |= AbilityRules.WasFreezing; }
    }
}
