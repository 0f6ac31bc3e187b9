/*
 * Declares every spell tunable as a static config entry and binds them once under the Spells
 * section of the shared TWConfig file, each with a default, a description and usually an allowed
 * range. Init must run before any entry is read, since until then the fields are null. After
 * binding, it runs a one-time migration keyed on a ConfigRevision entry. It then rebuilds the
 * spell descriptions through RefreshText and hooks that rebuild to every later setting change in
 * the file.
 */
using BepInEx.Configuration;
using TenthWorld.Core;
using UnityEngine;
namespace TenthWorld.Spells
{
    /// <summary>Every tunable of the spell system, bound at load time to the shared
    /// config under a Spells section.</summary>
    internal static class SpellCfg
    {
        /// <summary>
        /// Section name shared by all entries bound here except ConfigRevision, which goes under
        /// Core.
        /// </summary>
        private const string S = "Spells";

        /// <summary>
        /// Float tunables: multipliers, fractions, seconds, metres and forces. Each is assigned in
        /// Init, and the range passed there bounds its value.
        /// </summary>
        public static ConfigEntry<float>
            MagPerMod, ArcaneMasteryMult, ElementalAffinityPerMod,
            StaminaBase, StaminaPerLevel, GlobalCooldown, CantripSharedCooldown,
            CooldownScale, CastTimeScale,
            AimAssistDegrees, ProjectileSpeed,
            ConcBase, ConcPerPoint, ConcMin, ConcMax,
            RadiantTrueShare, ThunderPush, RepellingBlastPush, MeleeStagger,
            NecroticNoHealSeconds, AcidCorrodeSeconds, AcidCorrodeBonus,
            BlessDamage, ShieldIncoming, ShieldOfFaithIncoming, BarkskinIncoming,
            FaerieFireIncoming, GuidingBoltBonus, MockeryDamageMult,
            MageArmorArmor,
            MageArmorPerSpellLevel, MageArmorSkillFloor, MageArmorHours,
            HasteMove, HasteAttack, HasteStaminaRegen,
            LethargySeconds, LethargySlow,
            RayOfFrostSlow, SpikeGrowthSlow, SpiritGuardiansSlow, WebSlow, RootSeconds,
            SleepHpPerPoolPoint,
            WetLightningBonus, LightRange, ZoneTick,
            FlamingSphereSpeed, SpiritualWeaponInterval, SummonSkillFactor,
            TeleportWallMargin,
            GoodberryHeal, GoodberrySeconds;

        public static ConfigEntry<bool> CastAnimation, LogCasts;

        public static ConfigEntry<int> LegendaryResistances, SkeletonMax, GoodberryCount;

        internal static ConfigEntry<int> ConfigRevision;

        /// <summary>
        /// Stored as plain text lists rather than numbers. The anchor and cap lists are both inputs
        /// to and outputs of the migration in Init.
        /// </summary>
        public static ConfigEntry<string> MageArmorAnchors, MageArmorCaps, MageArmorBiomeLevels;

        /// <summary>
        /// Set on the first Init call, so repeated calls neither rebind entries nor attach a second
        /// SettingChanged handler.
        /// </summary>
        private static bool _bound;

        public static void Init()
        {
            if (_bound) return;
            _bound = true;
            // One range object reused by every entry that is a 0..1 fraction or chance.
            AcceptableValueRange<float> p01 = new AcceptableValueRange<float>(0f, 1f);

            // With the default 0.05, a MAG modifier of +3 gives +15% per the description.
            MagPerMod = TWConfig.Bind(S, "MagBonusPerMod", 0.05f,
                "Spell damage and healing bonus per MAG modifier point (0.05 = +5%).",
                new AcceptableValueRange<float>(0f, 0.5f), true);
            ArcaneMasteryMult = TWConfig.Bind(S, "WizardArcaneMasteryMult", 1.2f,
                "Damage multiplier of the Wizard's arcane_mastery feature.",
                new AcceptableValueRange<float>(1f, 3f), true);
            ElementalAffinityPerMod = TWConfig.Bind(S, "SorcererAffinityPerMod", 0.05f,
                "Sorcerer elemental_affinity: extra damage per MAG modifier when the spell matches the draconic element.",
                new AcceptableValueRange<float>(0f, 0.5f), true);
            CantripSharedCooldown = TWConfig.Bind(S, "CantripSharedCooldown", 1.5f,
                "Shared recovery of the seven attack cantrips.",
                new AcceptableValueRange<float>(0f, 60f), true);
            // By the two descriptions, a level-3 spell costs 6 + 2 × 3 = 12 stamina at the
            // defaults. StaminaBase may also be rewritten by the migration at the end of Init.
            StaminaBase = TWConfig.Bind(S, "StaminaBase", 6f,
                "Stamina every cast costs.",
                new AcceptableValueRange<float>(0f, 100f), true);
            StaminaPerLevel = TWConfig.Bind(S, "StaminaPerSpellLevel", 2f,
                "Extra stamina per spell level.",
                new AcceptableValueRange<float>(0f, 50f), true);
            GlobalCooldown = TWConfig.Bind(S, "GlobalCooldown", 0.6f,
                "Seconds after any cast before the next cast.",
                new AcceptableValueRange<float>(0f, 10f), true);
            CooldownScale = TWConfig.Bind(S, "CooldownScale", 1f,
                "Multiplier on all spell cooldowns.",
                new AcceptableValueRange<float>(0f, 10f), true);
            // Per the description, a scale of 0 makes every cast instant, and 0.5 halves each cast
            // time.
            CastTimeScale = TWConfig.Bind(S, "CastTimeScale", 1f,
                "Multiplier on all cast times (0 = every spell is instant).",
                new AcceptableValueRange<float>(0f, 10f), true);
            CastAnimation = TWConfig.Bind(S, "CastAnimation", true,
                "Play the vanilla staff cast animation while casting (the animation moves the arms even without a staff).", false);
            AimAssistDegrees = TWConfig.Bind(S, "AimAssistDegrees", 7f,
                "Single-target spells pick the enemy within this angle of the crosshair when nothing is hit exactly.",
                new AcceptableValueRange<float>(0f, 45f), true);
            ProjectileSpeed = TWConfig.Bind(S, "ProjectileSpeed", 40f,
                "Speed (m/s) of bolt-like projectiles.",
                new AcceptableValueRange<float>(5f, 200f), true);
            LogCasts = TWConfig.Bind(S, "LogCasts", false, "Log every cast (damage dealt, targets) at Info level.", false);
            // Concentration.OnLocalDamage reads this exactly as the formula states. With defaults,
            // CON mod plus proficiency of 4 and a hit of 30% of max HP give 0.5 + 0.05 × 4 − 0.3 =
            // 0.4.
            ConcBase = TWConfig.Bind(S, "ConcentrationBase", 0.5f,
                "Chance to keep concentration = base + perPoint x (CON mod + proficiency) - damage / max HP.", p01, true);
            ConcPerPoint = TWConfig.Bind(S, "ConcentrationPerPoint", 0.05f, "See ConcentrationBase.", p01, true);
            // ConcMin and ConcMax clamp that result. At the defaults, even a huge hit leaves a 10%
            // chance to keep concentration, and a tiny hit still breaks it 5% of the time.
            ConcMin = TWConfig.Bind(S, "ConcentrationMin", 0.1f, "Lowest chance to keep concentration.", p01, true);
            ConcMax = TWConfig.Bind(S, "ConcentrationMax", 0.95f, "Highest chance to keep concentration.", p01, true);
            LegendaryResistances = TWConfig.Bind(S, "LegendaryResistances", 3,
                "Hard crowd control (fear, root) a boss shrugs off per in-game day.", new AcceptableValueRange<int>(0, 20), true);
            // With the default 0.5, half of each radiant hit ignores resistances and the other
            // half stays spirit damage, per the description.
            RadiantTrueShare = TWConfig.Bind(S, "RadiantTrueShare", 0.5f,
                "Radiant damage is spirit damage, but 90 of the 163 vanilla creatures are immune to spirit (all of Boar, Deer, Greydwarf, Troll, Dverger ...). This fraction of it is resist-proof generic damage so radiant spells still work on them; undead keep their spirit weakness on the rest.", p01, true);
            ThunderPush = TWConfig.Bind(S, "ThunderPushForce", 80f,
                "Knockback force of thunder damage (Thunderwave).", new AcceptableValueRange<float>(0f, 500f), true);
            RepellingBlastPush = TWConfig.Bind(S, "RepellingBlastPush", 120f,
                "Knockback force of an Eldritch Blast beam for a Warlock with the repelling_blast invocation.", new AcceptableValueRange<float>(0f, 500f), true);
            MeleeStagger = TWConfig.Bind(S, "ShockingGraspStagger", 2.5f,
                "Stagger multiplier of Shocking Grasp.", new AcceptableValueRange<float>(0f, 20f), true);
            NecroticNoHealSeconds = TWConfig.Bind(S, "NecroticNoHealSeconds", 4f,
                "Seconds a necrotic hit (Chill Touch) stops the target from healing.", new AcceptableValueRange<float>(0f, 60f), true);
            AcidCorrodeSeconds = TWConfig.Bind(S, "AcidCorrodeSeconds", 6f,
                "Seconds an acid hit corrodes the target's armor.", new AcceptableValueRange<float>(0f, 60f), true);
            AcidCorrodeBonus = TWConfig.Bind(S, "AcidCorrodeBonus", 0.15f,
                "Physical damage taken bonus while corroded (0.15 = +15%).", new AcceptableValueRange<float>(0f, 2f), true);
            BlessDamage = TWConfig.Bind(S, "BlessDamageMult", 1.15f,
                "Damage multiplier of a blessed creature.", new AcceptableValueRange<float>(1f, 3f), true);
            // Incoming multipliers below 1 reduce damage taken, so 0.5 under Shield turns a
            // 40-damage hit into 20. FaerieFireIncoming below uses a 1..3 range because it raises
            // damage instead.
            ShieldIncoming = TWConfig.Bind(S, "ShieldIncomingMult", 0.5f,
                "Damage taken multiplier under the Shield spell.", p01, true);
            ShieldOfFaithIncoming = TWConfig.Bind(S, "ShieldOfFaithIncomingMult", 0.8f,
                "Damage taken multiplier under Shield of Faith.", p01, true);
            BarkskinIncoming = TWConfig.Bind(S, "BarkskinIncomingMult", 0.75f,
                "Damage taken multiplier under Barkskin.", p01, true);
            FaerieFireIncoming = TWConfig.Bind(S, "FaerieFireIncomingMult", 1.2f,
                "Damage taken multiplier of a creature outlined by Faerie Fire.", new AcceptableValueRange<float>(1f, 3f), true);
            GuidingBoltBonus = TWConfig.Bind(S, "GuidingBoltBonus", 0.25f,
                "Extra damage of the next hit on a creature hit by Guiding Bolt.", new AcceptableValueRange<float>(0f, 3f), true);
            MockeryDamageMult = TWConfig.Bind(S, "MockeryDamageMult", 0.7f,
                "Damage dealt multiplier of a creature under Vicious Mockery.", p01, true);
            // Text default of eight comma-separated values, one per biome from Meadows to Deep
            // North per the description. ConfigMigration.Apply may replace it while ConfigRevision
            // is below 2.
            MageArmorAnchors = TWConfig.Bind(S, "MageArmorAnchors",
                "6,21,33,45,63,72,99,115",
                "Minimum-armor anchors by biome, Meadows through Deep North.", true);
            MageArmorCaps = TWConfig.Bind(S, "MageArmorCaps",
                "6,24,42,60,78,96,114,130",
                "Heavy armor caps by biome, Meadows through Deep North.", true);
            // Eight starting levels, one per armor biome, matching the eight entries of the anchor
            // and cap lists.
            MageArmorBiomeLevels = TWConfig.Bind(S, "MageArmorBiomeLevels",
                "1,3,5,7,10,13,16,19",
                "Starting character levels of the eight armor biomes.", true);
            // Per the descriptions, a highest spell level of 3 adds a minimum-armor bonus of 2 ×
            // 0.03 = 0.06, and Blood Magic skill 0 yields 60% of the anchor.
            MageArmorPerSpellLevel = TWConfig.Bind(S, "MageArmorPerSpellLevel", 0.03f,
                "Minimum-armor bonus per highest spell level above one.", new AcceptableValueRange<float>(0f, 1f), true);
            MageArmorSkillFloor = TWConfig.Bind(S, "MageArmorSkillFloor", 0.6f,
                "Minimum fraction of anchor at Blood Magic zero.", new AcceptableValueRange<float>(0f, 1f), true);
            // Real duration is hours / 24 × day length, so the default 8 on a 1200 s day gives 400
            // s. The 1..72 range spans up to three in-game days.
            MageArmorHours = TWConfig.Bind(S, "MageArmorHours", 8f,
                "In-game hours Mage Armor lasts from casting, on the world clock: hours / 24 x the day length (8 = 400 s real time at the vanilla 20-minute day). A skipped night uses it up; recasting refreshes it; death ends it.",
                new AcceptableValueRange<float>(1f, 72f), true);
            // Passed to the migration and overwritten with its LegacyMageArmor result.
            MageArmorArmor = TWConfig.Bind(S, "MageArmorArmor", 10f,
                "Unused since CHANGE-4. Retained for config compatibility; use MageArmorAnchors and MageArmorCaps.",
                new AcceptableValueRange<float>(0f, 200f), true);
            HasteMove = TWConfig.Bind(S, "HasteMoveSpeed", 0.5f,
                "Haste: movement speed bonus (0.5 = +50%).", new AcceptableValueRange<float>(0f, 3f), true);
            HasteAttack = TWConfig.Bind(S, "HasteAttackSpeed", 0.3f,
                "Haste: attack animation speed bonus.", new AcceptableValueRange<float>(0f, 2f), true);
            HasteStaminaRegen = TWConfig.Bind(S, "HasteStaminaRegen", 0.5f,
                "Haste: stamina regeneration bonus.", new AcceptableValueRange<float>(0f, 5f), true);
            LethargySeconds = TWConfig.Bind(S, "LethargySeconds", 3f,
                "Seconds of lethargy after Haste ends.", new AcceptableValueRange<float>(0f, 60f), true);
            LethargySlow = TWConfig.Bind(S, "LethargySlow", 0.5f,
                "Movement speed lost during lethargy.", p01, true);
            RayOfFrostSlow = TWConfig.Bind(S, "RayOfFrostSlow", 0.3f,
                "Movement speed lost after a Ray of Frost hit.", p01, true);
            SpikeGrowthSlow = TWConfig.Bind(S, "SpikeGrowthSlow", 0.4f,
                "Movement speed lost inside Spike Growth.", p01, true);
            SpiritGuardiansSlow = TWConfig.Bind(S, "SpiritGuardiansSlow", 0.5f,
                "Movement speed lost inside Spirit Guardians.", p01, true);
            WebSlow = TWConfig.Bind(S, "WebSlow", 0.5f,
                "Movement speed lost (after a successful save) inside Web.", p01, true);
            // Unlike most durations here, the range starts at 1 s, so a root cannot be set to
            // zero. The value also feeds the spell descriptions through RefreshText.
            RootSeconds = TWConfig.Bind(S, "RootSeconds", 12f,
                "Seconds Entangle / Web roots a creature that fails its save.",
                new AcceptableValueRange<float>(1f, 120f), true);
            // Per the description, a first-level pool of 40 points at the default 3 covers 120 HP
            // before tier and skill scaling. This value is also passed to RefreshText.
            SleepHpPerPoolPoint = TWConfig.Bind(S, "SleepHpPerPoolPoint", 3f,
                "Sleep: creature HP that one point of the spell's sleep pool puts to sleep (a first-level cast has a pool of 40 points); the pool is also scaled by the caster tier and Blood Magic skill.",
                new AcceptableValueRange<float>(0.1f, 50f), true);
            WetLightningBonus = TWConfig.Bind(S, "CallLightningWetBonus", 0.33f,
                "Call Lightning damage bonus while it rains.", new AcceptableValueRange<float>(0f, 2f), true);
            LightRange = TWConfig.Bind(S, "LightRange", 14f,
                "Range (m) of the Light spell's orb.", new AcceptableValueRange<float>(2f, 50f), true);
            // The lower bound of 0.5 s allows at most two zone ticks per second.
            ZoneTick = TWConfig.Bind(S, "ZoneTickSeconds", 2f,
                "Seconds between zone damage ticks (Moonbeam, Flaming Sphere, Spirit Guardians, Spike Growth).",
                new AcceptableValueRange<float>(0.5f, 10f), true);
            FlamingSphereSpeed = TWConfig.Bind(S, "FlamingSphereSpeed", 6f,
                "Metres per second the Flaming Sphere drifts toward the nearest enemy.",
                new AcceptableValueRange<float>(0f, 30f), true);
            SpiritualWeaponInterval = TWConfig.Bind(S, "SpiritualWeaponInterval", 2f,
                "Seconds between strikes of the Spiritual Weapon.",
                new AcceptableValueRange<float>(0.5f, 10f), true);
            // The int range 1..10 means Animate Dead always keeps at least one skeleton.
            SkeletonMax = TWConfig.Bind(S, "AnimateDeadMax", 2,
                "Skeletons Animate Dead keeps alive at once (the oldest crumbles).",
                new AcceptableValueRange<int>(1, 10), true);
            // At the default 0.01, Blood Magic skill 50 gives 1 + 50 × 0.01 = 1.5 times damage,
            // per the description.
            SummonSkillFactor = TWConfig.Bind(S, "SummonSkillFactor", 0.01f,
                "Summoned creatures deal x (1 + Blood Magic skill x this) damage.",
                new AcceptableValueRange<float>(0f, 0.1f), true);
            TeleportWallMargin = TWConfig.Bind(S, "TeleportWallMargin", 0.6f,
                "Misty Step keeps this many metres away from walls and terrain.",
                new AcceptableValueRange<float>(0.2f, 3f), true);
            GoodberryCount = TWConfig.Bind(S, "GoodberryCount", 10,
                "Goodberries created per cast.", new AcceptableValueRange<int>(1, 50), true);
            GoodberryHeal = TWConfig.Bind(S, "GoodberryHeal", 10f,
                "HP one Goodberry heals.", new AcceptableValueRange<float>(1f, 500f), true);
            GoodberrySeconds = TWConfig.Bind(S, "GoodberrySeconds", 5f,
                "Seconds a Goodberry heals over.", new AcceptableValueRange<float>(1f, 60f), true);

            // Bound under Core rather than Spells. Its saved value records how far migration has
            // gone, and it reads 0 when the entry is absent.
            ConfigRevision = TWConfig.Bind("Core", "ConfigRevision", 0, "One-time config migration revision.", false);
            if (ConfigRevision.Value < 2)
            {
                // The migration receives the current values as loaded from the file, and all four
                // settings plus the revision are overwritten with what it returns. If the returned
                // revision is 2 or more, later loads skip this block.
                ConfigMigration migration = ConfigMigration.Apply(ConfigRevision.Value, StaminaBase.Value,
                    MageArmorArmor.Value, MageArmorAnchors.Value, MageArmorCaps.Value);
                StaminaBase.Value = migration.Stamina;
                MageArmorArmor.Value = migration.LegacyMageArmor;
                MageArmorAnchors.Value = migration.Anchors;
                MageArmorCaps.Value = migration.Caps;
                ConfigRevision.Value = migration.Revision;
                // Writes the migrated values and revision to disk right away.
                TWConfig.File.Save();
            }
            // Called directly because the handler below is attached after the migration's writes,
            // so those writes do not trigger it.
            RefreshText();
            // Fires for a change to any setting in the shared file, not only Spells ones, and
            // rebuilds every description each time.
            TWConfig.File.SettingChanged += (o, a) => RefreshText();
        }

        /// <summary>Rebuilds the spell descriptions from the configured scaling.</summary>
        internal static void RefreshText()
        {
            try
            {
                // Mixes Scaling values with two entries bound above. Any exception is logged at
                // debug level and not rethrown, so a failure here cannot abort Init or the change
                // event.
                SpellText.Refresh(Scaling.Floor, Scaling.PowerPerDicePoint,
                    SleepHpPerPoolPoint.Value, RootSeconds.Value, Scaling.CantripPowerPerDicePoint);
            }
            catch (System.Exception e) { TWLog.Debug("[Spells] description refresh failed: " + e.Message); }
        }
    }
}
