/*
 * Declares the Bestiary tuning values as BepInEx config entries and binds them all in one pass
 * through TWConfig.Bind, every one under the single section "Bestiary". The fields of this class
 * stay null until Bind runs, so code that reads them has to run after it; Bind also assigns
 * TW_TrollRegen.RegenPerSecond, which lives on another class. Every entry except the FactionRules
 * flag is bound with an AcceptableValueRange that limits the values it can take.
 */
using BepInEx.Configuration;
using TenthWorld.Core;

namespace TenthWorld.Bestiary
{
    internal static class Cfg
    {
        /// <summary>
        /// BepInEx finds a saved value by its section and key, so renaming this string or any key
        /// string below makes existing settings fall back to their defaults.
        /// </summary>
        public const string Section = "Bestiary";

        
        /// <summary>
        /// One multiplier for the roots of all three creatures, while the fields below hold only
        /// their durations. The default 0.1 and the range 0 to 1 mean a rooted target keeps a tenth
        /// of its speed by default, and 1 leaves speed unchanged.
        /// </summary>
        public static ConfigEntry<float> RootSpeedFactor;

        
        /// <summary>
        /// The three root durations share the range 0 to 10 seconds, and 0 is accepted.
        /// </summary>
        public static ConfigEntry<float> VineBlightRootSeconds;

        
        public static ConfigEntry<float> OwlbearRootSeconds;

        
        public static ConfigEntry<float> MimicRootSeconds;

        /// <summary>
        /// Duration and per-second rate are separate entries; at a steady rate the defaults give
        /// 1.5 × 4 = 6 damage per Stirge hit.
        /// </summary>
        public static ConfigEntry<float> StirgeBleedSeconds;

        public static ConfigEntry<float> StirgeBleedPerSecond;

        
        /// <summary>
        /// The config keys carry a Specter prefix that the field names drop
        /// (SpecterDrainPercentPerStack, SpecterDrainMaxStacks), so search by key when tracing a
        /// setting from the config file back to code.
        /// </summary>
        public static ConfigEntry<float> DrainPercentPerStack;

        /// <summary>
        /// Integer entry with range 1 to 9, so at least one stack is allowed.
        /// </summary>
        public static ConfigEntry<int> DrainMaxStacks;

        
        /// <summary>
        /// Dryad charm settings, bound under keys with the DryadCharm prefix; interval and range
        /// cannot go below 1, while the slow multiplier and the duration may be 0.
        /// </summary>
        public static ConfigEntry<float> CharmInterval;

        public static ConfigEntry<float> CharmRange;

        public static ConfigEntry<float> CharmSlow;

        public static ConfigEntry<float> CharmSeconds;

        
        /// <summary>
        /// Bandit Captain rally settings, bound under keys with the CaptainRally prefix. The bonus
        /// is a fraction: the default 0.2 reads as +20%, and the top of its range, 3, as +300%.
        /// </summary>
        public static ConfigEntry<float> RallyInterval;

        public static ConfigEntry<float> RallyRadius;

        public static ConfigEntry<float> RallyDamageBonus;

        public static ConfigEntry<float> RallySeconds;

        
        /// <summary>
        /// A 0-1 fraction, like the other chances in this class, whereas the Chance of a spawn rule
        /// in Definitions is a percentage (default 10, shown with a % sign).
        /// </summary>
        public static ConfigEntry<float> GoblinDashChance;

        
        public static ConfigEntry<float> GoblinDashMeters;

        /// <summary>
        /// Extras come on top of the one spawned bandit, so the defaults 1 and 3 give groups of 2
        /// to 4. Min and Max are separate entries with the same 0-8 range, and Bind does not relate
        /// them to each other.
        /// </summary>
        public static ConfigEntry<int> BanditGroupExtraMin;

        public static ConfigEntry<int> BanditGroupExtraMax;

        public static ConfigEntry<float> BanditArcherChance;

        public static ConfigEntry<float> BanditCaptainChance;

        /// <summary>
        /// Same scheme as the bandit extras: the defaults 1 and 4 give goblin groups of 2 to 5.
        /// </summary>
        public static ConfigEntry<int> GoblinGroupExtraMin;

        public static ConfigEntry<int> GoblinGroupExtraMax;

        public static ConfigEntry<float> BugbearGroupChance;

        
        public static ConfigEntry<float> MimicChance;

        public static ConfigEntry<bool> FactionRulesEnabled;

        /// <summary>
        /// Each call assigns every field from TWConfig.Bind; it has to run before any of the
        /// fields, or TW_TrollRegen.RegenPerSecond, is read.
        /// </summary>
        public static void Bind()
        {
            RootSpeedFactor = TWConfig.Bind(Section, "RootSpeedFactor", 0.1f,
                "Movement speed multiplier while Rooted (Vine Blight, Owlbear, Mimic hits). 0.1 = 10% speed, 1 = no effect.",
                new AcceptableValueRange<float>(0f, 1f));
            VineBlightRootSeconds = TWConfig.Bind(Section, "VineBlightRootSeconds", 1.5f,
                "Seconds a Vine Blight hit roots its target. A root that is still running is not extended.",
                new AcceptableValueRange<float>(0f, 10f));
            OwlbearRootSeconds = TWConfig.Bind(Section, "OwlbearRootSeconds", 1f,
                "Seconds an Owlbear hit roots its target (grapple).",
                new AcceptableValueRange<float>(0f, 10f));
            MimicRootSeconds = TWConfig.Bind(Section, "MimicRootSeconds", 1.5f,
                "Seconds a Mimic bite roots its target (sticky).",
                new AcceptableValueRange<float>(0f, 10f));
            StirgeBleedSeconds = TWConfig.Bind(Section, "StirgeBleedSeconds", 4f,
                "Duration of the blood-drain damage over time a Stirge hit applies.",
                new AcceptableValueRange<float>(0f, 30f));
            StirgeBleedPerSecond = TWConfig.Bind(Section, "StirgeBleedPerSecond", 1.5f,
                "Damage per second of the Stirge blood drain (ignores armor, like poison).",
                new AcceptableValueRange<float>(0f, 50f));
            DrainPercentPerStack = TWConfig.Bind(Section, "SpecterDrainPercentPerStack", 10f,
                "Percent of max HP removed per Drained stack (Specter hits) until the next long rest.",
                new AcceptableValueRange<float>(0f, 50f));
            DrainMaxStacks = TWConfig.Bind(Section, "SpecterDrainMaxStacks", 3,
                "Maximum Drained stacks.", new AcceptableValueRange<int>(1, 9));
            CharmInterval = TWConfig.Bind(Section, "DryadCharmInterval", 12f,
                "Seconds between two Dryad charm attempts.",
                new AcceptableValueRange<float>(1f, 120f));
            CharmRange = TWConfig.Bind(Section, "DryadCharmRange", 20f,
                "Maximum distance (m) from the Dryad to its target for a charm.",
                new AcceptableValueRange<float>(1f, 60f));
            CharmSlow = TWConfig.Bind(Section, "DryadCharmSlow", 0.5f,
                "Movement speed multiplier while Charmed (0.5 = slowed by 50%).",
                new AcceptableValueRange<float>(0f, 1f));
            CharmSeconds = TWConfig.Bind(Section, "DryadCharmSeconds", 3f,
                "Duration of the charm slow.",
                new AcceptableValueRange<float>(0f, 30f));
            RallyInterval = TWConfig.Bind(Section, "CaptainRallyInterval", 15f,
                "Seconds between two Bandit Captain rallies (only while the captain has a target).",
                new AcceptableValueRange<float>(1f, 120f));
            RallyRadius = TWConfig.Bind(Section, "CaptainRallyRadius", 15f,
                "Radius (m) in which the Bandit Captain rallies other bandits.",
                new AcceptableValueRange<float>(1f, 60f));
            RallyDamageBonus = TWConfig.Bind(Section, "CaptainRallyDamageBonus", 0.2f,
                "Damage bonus of a rallied bandit (0.2 = +20%).",
                new AcceptableValueRange<float>(0f, 3f));
            RallySeconds = TWConfig.Bind(Section, "CaptainRallySeconds", 8f,
                "Duration of the rally bonus.",
                new AcceptableValueRange<float>(1f, 60f));
            GoblinDashChance = TWConfig.Bind(Section, "GoblinDashChance", 0.3f,
                "Chance (0-1) that a Goblin dashes back after landing a melee hit (Nimble Escape).",
                new AcceptableValueRange<float>(0f, 1f));
            GoblinDashMeters = TWConfig.Bind(Section, "GoblinDashMeters", 3f,
                "Approximate length (m) of the Goblin dash.",
                new AcceptableValueRange<float>(0f, 12f));
            BanditGroupExtraMin = TWConfig.Bind(Section, "BanditGroupExtraMin", 1,
                "A natural bandit spawn brings this many (min) extra bandits along (group size = 1 + extras).",
                new AcceptableValueRange<int>(0, 8));
            BanditGroupExtraMax = TWConfig.Bind(Section, "BanditGroupExtraMax", 3,
                "... and at most this many extra bandits.",
                new AcceptableValueRange<int>(0, 8));
            BanditArcherChance = TWConfig.Bind(Section, "BanditArcherChance", 0.35f,
                "Chance that an extra bandit in a group is an Archer.",
                new AcceptableValueRange<float>(0f, 1f));
            BanditCaptainChance = TWConfig.Bind(Section, "BanditCaptainChance", 0.25f,
                "Chance that a bandit group gets a Captain (replaces one extra bandit).",
                new AcceptableValueRange<float>(0f, 1f));
            GoblinGroupExtraMin = TWConfig.Bind(Section, "GoblinGroupExtraMin", 1,
                "A natural goblin spawn brings this many (min) extra goblins along.",
                new AcceptableValueRange<int>(0, 8));
            GoblinGroupExtraMax = TWConfig.Bind(Section, "GoblinGroupExtraMax", 4,
                "... and at most this many extra goblins.",
                new AcceptableValueRange<int>(0, 8));
            BugbearGroupChance = TWConfig.Bind(Section, "BugbearGroupChance", 0.15f,
                "Chance that a goblin group is led by a Bugbear (replaces one extra goblin). Scaled by BugbearSpawnMultiplier.",
                new AcceptableValueRange<float>(0f, 1f));
            MimicChance = TWConfig.Bind(Section, "MimicChance", 0.1f,
                "Chance that a forest-crypt treasure chest is a Mimic. Decided per chest (deterministic from its ID), so a chest is a mimic or not for everybody. Scaled by MimicSpawnMultiplier.",
                new AcceptableValueRange<float>(0f, 1f));
            // The entry is stored on TW_TrollRegen rather than on a field of this class, so that
            // class gets its value only when Bind runs.
            TW_TrollRegen.RegenPerSecond = TWConfig.Bind(Section, "TrollRegenPerSecond", 5f,
                "HP per second a Troll regenerates unless it took fire or poison damage in the last 6 s.",
                new AcceptableValueRange<float>(0f, 100f));
            // The only entry bound without a value range, since it is a plain on/off flag; it
            // defaults to true.
            FactionRulesEnabled = TWConfig.Bind(Section, "FactionRules", true,
                "TenthWorld humanoid NPCs (bandits, goblins, bugbears) are hostile to players, tamed creatures and player summons and ignore every other monster (and are ignored by them). Turn off to fall back to vanilla faction rules.");
        }
    }
}
