/*
 * Holds numeric spell tuning values. Defaults names every known key with its fallback value. Init
 * binds each key as a float config entry in the "Spells" section, and Get and Count read the live
 * values. Before Init runs, Get returns the default. A key absent from Defaults throws
 * KeyNotFoundException from the dictionary indexer.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TenthWorld.Core;

namespace TenthWorld.Spells
{
    internal static class SpellTuning
    {
        /// <summary>
        /// Filled only by Init, using the same keys as Defaults.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<float>> Entries = new Dictionary<string, ConfigEntry<float>>();
        private static readonly Dictionary<string, float> Defaults = new Dictionary<string, float>
        {
            ["IgniteFraction"] = .2f, ["IgniteSeconds"] = 3f,
            ["FreezeHitCount"] = 3f, ["FreezeWindow"] = 6f, ["FreezeSeconds"] = 1.5f,
            ["GraspWetBonus"] = .3f, ["AcidUnlockRadius"] = 2.5f, ["SacredUndeadMultiplier"] = 1.5f,
            ["SplitRadius"] = 5f, ["SplitTargets"] = 3f, ["MockeryDurationMultiplier"] = 2f,
            ["ShillelaghStaggerMultiplier"] = 1.5f, ["PlacedLightMaximum"] = 3f,
            ["ShieldBlockPower"] = 80f, ["ThunderwaveRadiusBonus"] = 1.5f, ["SleepRadiusBonus"] = 2f,
            ["SleepAmbushMultiplier"] = 1.5f, ["MageArmorDodgeReduction"] = .2f,
            ["CureRegenerationFraction"] = .25f, ["CureRegenerationSeconds"] = 5f,
            ["BlessUnlockRadius"] = 15f, ["BlessControlDurationMultiplier"] = .5f,
            ["GuidingBoltUnlockHits"] = 2f, ["ThornPower"] = 32f, ["EntangleRadiusMultiplier"] = 1.5f,
            ["GoodberryStamina"] = 20f, ["MarkJumpRadius"] = 15f, ["RebukeBaseSeconds"] = 6f,
            ["RebukeUnlockSeconds"] = 8f, ["MistyStepUnlockRange"] = 15f,
            ["HoldUnlockTargets"] = 2f, ["SpiritualWeaponStagger"] = 2f,
            ["MoonbeamRadiusBonus"] = 1f, ["InvisibilityAllyRadius"] = 3f,
            ["AidMaximumHealth"] = 20f, ["AidTargets"] = 3f, ["AidStaminaBonus"] = .1f,
            ["RestorationWardSeconds"] = 10f, ["RevivifyWindowSeconds"] = 300f,
            ["GuardianLeash"] = 10f, ["GuardianHealth"] = 100f, ["GuardianPower"] = 48f,
            ["GuardianFireShare"] = .5f, ["GuardianCount"] = 2f
        };

        internal static void Init()
        {
            // Every key is limited to the range 0 to 10000. SpiritualWeaponStagger gets its own
            // description because zero switches that behaviour off.
            foreach (KeyValuePair<string, float> pair in Defaults)
                Entries[pair.Key] = TWConfig.Bind("Spells", pair.Key, pair.Value,
                    pair.Key == "SpiritualWeaponStagger"
                        ? "Positive values enable an explicit stagger on unlocked Spiritual Weapon hits; zero disables it."
                        : "Spell tuning: " + pair.Key + ".",
                    new AcceptableValueRange<float>(0f, 10000f), true);
        }

        /// <summary>
        /// Prefers the bound config value and falls back to the default while no entry is bound.
        /// </summary>
        internal static float Get(string key) => Entries.TryGetValue(key, out ConfigEntry<float> entry) ? entry.Value : Defaults[key];
        /// <summary>
        /// Truncates toward zero and floors at 1, so 2.9 gives 2 and 0 gives 1. A count setting can
        /// therefore never reach zero.
        /// </summary>
        internal static int Count(string key) => Math.Max(1, (int)Get(key));
    }
}
