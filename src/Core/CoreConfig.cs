/*
 * Declares each tunable as a static BepInEx ConfigEntry and binds them once in Init through
 * TWConfig.Bind. It then copies the values the rules code reads into RulesParams, SpellPoints,
 * SkillData and SpellPickData. PushToRules does nothing until Init has run, because the entries
 * are still null and the _bound guard returns first. After the first push, any setting change
 * repeats the whole push and calls Progression.InvalidateCap. The skill and spell-pick tables are
 * reparsed only when their combined text changes. The two list parsers turn separated strings into
 * arrays without throwing.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using TenthWorld.Rules;

namespace TenthWorld.Core
{
    /// <summary>
    /// All v0.1 tunables (stats, core progression, races / classes, spells). Values are
    /// pushed into the static rule parameters on startup and whenever a setting changes.
    /// Complex tables live in strings parsed by the owning data class (SkillData,
    /// SpellPickData); bad entries are logged and skipped, never fatal.
    /// </summary>
    internal static class CoreConfig
    {
        // Stat mechanics
        public static ConfigEntry<int> PointBuyBudget;
        /// <summary>
        /// PushToRules copies only the point-buy, score-cap, wizard-slot, max-level, level-cap,
        /// arcane-recovery and table entries. The others are left for code that reads .Value
        /// itself.
        /// </summary>
        public static ConfigEntry<int> PointBuyMax;
        public static ConfigEntry<int> ScoreCap;
        public static ConfigEntry<float> HpPerLevelScale;
        public static ConfigEntry<float> StrMeleeDamagePerMod;
        public static ConfigEntry<float> StrCarryPerMod;
        public static ConfigEntry<float> DexRangedDamagePerMod;
        public static ConfigEntry<float> DexStaminaPerMod;
        public static ConfigEntry<float> TraderDiscountPerMag;
        public static ConfigEntry<float> TraderDiscountLimit;
        public static ConfigEntry<int> WizardExtraSlots;
        public static ConfigEntry<float> NonProfWeaponDamage;
        public static ConfigEntry<float> NonProfWeaponSkillGain;
        public static ConfigEntry<float> NonProfArmorStamina;

        // Core progression
        public static ConfigEntry<int> MaxLevel;
        /// <summary>
        /// Parsed by ParseIntList on each push. Text with no parsable number keeps the previous
        /// RulesParams.BossLevelCaps.
        /// </summary>
        public static ConfigEntry<string> LevelCaps;
        public static ConfigEntry<string> BossKeys;
        public static ConfigEntry<string> BossKeyMode;
        public static ConfigEntry<float> XpScale;
        public static ConfigEntry<float> XpShareRange;
        public static ConfigEntry<float> XpStarBonus;
        public static ConfigEntry<int> BiomeXpPerIndex;
        public static ConfigEntry<int> OceanBiomeTier;
        public static ConfigEntry<int> BossSaveBonus;
        public static ConfigEntry<bool> FallbackXpFromHealth;
        public static ConfigEntry<bool> ShowXpMessages;
        public static ConfigEntry<float> ShortRestSeconds;
        public static ConfigEntry<float> ShortRestRadius;
        public static ConfigEntry<bool> ShortRestOncePerDay;
        public static ConfigEntry<string> ArmorOverrides;
        public static ConfigEntry<string> DruidMetalKeywords;
        public static ConfigEntry<bool> LogArmorTable;

        // Races / classes
        public static ConfigEntry<string> RaceStartingSkills;
        /// <summary>
        /// This and the other skill table entries go to SkillData.Apply as raw text, and it does
        /// the parsing.
        /// </summary>
        public static ConfigEntry<string> ClassCoreSkills;
        public static ConfigEntry<int> ClassCoreStart;
        public static ConfigEntry<float> ClassCoreXpMultiplier;
        public static ConfigEntry<bool> SeedSkillsOnLoad;

        // Spells
        public static ConfigEntry<string> SpellPickTable;
        /// <summary>
        /// Copied to SpellPoints.ArcaneRecoveryPerLevel on every push, whether or not it changed.
        /// </summary>
        public static ConfigEntry<float> ArcaneRecoveryPointsPerLevel;

        /// <summary>
        /// Set by the first Init call. It blocks a second binding and a second SettingChanged
        /// subscription, and tells PushToRules whether the entries exist yet.
        /// </summary>
        private static bool _bound;
        /// <summary>
        /// Key of the table text last applied by PushTables. It is null until the first push, so
        /// that push always parses.
        /// </summary>
        private static string _lastTables;

        /// <summary>
        /// Binds every entry under its section, pushes the values once, then subscribes to setting
        /// changes. Later calls return at once.
        /// </summary>
        public static void Init()
        {
            if (_bound) return;
            _bound = true;

            // Section and key strings are the names stored in the config file. Renaming one makes
            // existing files keep the old value under the old key while the new key starts at its
            // default.
            PointBuyBudget = TWConfig.Bind("Stats", "PointBuyBudget", 18,
                "Point-buy budget at character creation (all stats start at 8).",
                new AcceptableValueRange<int>(0, 60));
            PointBuyMax = TWConfig.Bind("Stats", "PointBuyMax", 15,
                "Highest base score point-buy allows (before racial bonuses).",
                new AcceptableValueRange<int>(9, 20));
            ScoreCap = TWConfig.Bind("Stats", "ScoreCap", 20,
                "Highest ability score after racial bonuses and ASIs.",
                new AcceptableValueRange<int>(10, 30));
            // Not copied by PushToRules. CoreUtil.HpPerLevelText reads it live and uses 0.5 while
            // it is still unbound.
            HpPerLevelScale = TWConfig.Bind("Stats", "HpPerLevelScale", 0.5f,
                "Bonus max HP per character level = (hit die / 2 + 1 + CON mod) x this.",
                new AcceptableValueRange<float>(0f, 5f));
            StrMeleeDamagePerMod = TWConfig.Bind("Stats", "StrMeleeDamagePerMod", 0.04f,
                "Melee damage bonus per STR modifier point (0.04 = +4%).",
                new AcceptableValueRange<float>(0f, 0.5f));
            StrCarryPerMod = TWConfig.Bind("Stats", "StrCarryPerMod", 15f,
                "Carry weight per STR modifier point.",
                new AcceptableValueRange<float>(0f, 200f));
            DexRangedDamagePerMod = TWConfig.Bind("Stats", "DexRangedDamagePerMod", 0.04f,
                "Bow / crossbow / knife damage bonus per DEX modifier point.",
                new AcceptableValueRange<float>(0f, 0.5f));
            DexStaminaPerMod = TWConfig.Bind("Stats", "DexStaminaPerMod", 0.05f,
                "Attack and dodge stamina cost reduction per DEX modifier point (0.05 = -5%).",
                new AcceptableValueRange<float>(0f, 0.3f));
            TraderDiscountPerMag = TWConfig.Bind("Stats", "TraderDiscountPerMag", 0.02f,
                "Trader price reduction per MAG modifier point (0.02 = -2%).",
                new AcceptableValueRange<float>(0f, 0.2f));
            TraderDiscountLimit = TWConfig.Bind("Stats", "TraderDiscountLimit", 0.50f,
                "Largest price change the MAG modifier can cause, up or down (0.5 = +-50%).",
                new AcceptableValueRange<float>(0f, 0.9f));
            WizardExtraSlots = TWConfig.Bind("Stats", "WizardExtraSlots", 1,
                "Wizard signature: extra spell slots of every available level, converted to spell points at that level's cost (+1 slot of 1st level = +2 points).",
                new AcceptableValueRange<int>(0, 5));
            NonProfWeaponDamage = TWConfig.Bind("Stats", "NonProficientWeaponDamage", 0.75f,
                "Damage multiplier with a weapon skill the class is not proficient in (0.75 = -25%).",
                new AcceptableValueRange<float>(0f, 1f));
            NonProfWeaponSkillGain = TWConfig.Bind("Stats", "NonProficientWeaponSkillGain", 0.50f,
                "Skill gain multiplier for weapon skills the class is not proficient in (0.5 = -50%).",
                new AcceptableValueRange<float>(0f, 1f));
            NonProfArmorStamina = TWConfig.Bind("Stats", "NonProficientArmorStamina", 0.25f,
                "Extra stamina use (attack, dodge, run, jump, block) while wearing armor the class is not proficient in (0.25 = +25%).",
                new AcceptableValueRange<float>(0f, 2f));

            // Copied to RulesParams.MaxLevel. Its range stops at 20, the same as the highest
            // default LevelCaps entry.
            MaxLevel = TWConfig.Bind("Core", "MaxLevel", 6,
                "Hard maximum character level (v0.1 content covers levels 1-6).",
                new AcceptableValueRange<int>(1, 20));
            // Has no acceptable-value check, so any text is stored. Tokens that are not integers
            // are dropped later by ParseIntList.
            LevelCaps = TWConfig.Bind("Core", "LevelCaps", "2,4,6,9,12,15,18,20,20",
                "Level cap by number of defeated bosses (first value = no boss defeated).");
            BossKeys = TWConfig.Bind("Core", "BossKeys",
                "defeated_eikthyr,defeated_gdking,defeated_bonemass,defeated_dragon,defeated_goblinking,defeated_queen,defeated_fader,defeated_frozenking_p3",
                "Global / player keys that count as a defeated boss for the level cap. The Deep North boss (Kall Fimbulbringer) sets defeated_frozenking_p3 when its last phase dies.");
            // The value list restricts this entry to exactly the three strings Both, World and
            // Player.
            BossKeyMode = TWConfig.Bind("Core", "BossKeyMode", "Both",
                "Where to look for boss keys: World (world global keys), Player (character unique keys) or Both.",
                new AcceptableValueList<string>("Both", "World", "Player"));
            XpScale = TWConfig.Bind("Core", "XpScale", 1f,
                "Multiplier on all XP from kills.",
                new AcceptableValueRange<float>(0f, 20f));
            XpShareRange = TWConfig.Bind("Core", "XpShareRange", 50f,
                "Every living player within this many metres of a kill receives its full XP.",
                new AcceptableValueRange<float>(1f, 500f));
            XpStarBonus = TWConfig.Bind("Core", "XpStarBonus", 0.5f,
                "Extra XP per creature star (xp x (1 + this x stars)).",
                new AcceptableValueRange<float>(0f, 5f));
            BiomeXpPerIndex = TWConfig.Bind("Core", "BiomeXpPerIndex", 100,
                "XP for entering a biome for the first time = this x biome index (Meadows 0, Black Forest 1, Swamp 2, Mountain 3, Plains 4, Mistlands 5, Ashlands 6, Deep North 7).",
                new AcceptableValueRange<int>(0, 5000));
            OceanBiomeTier = TWConfig.Bind("Core", "OceanBiomeTier", 3,
                "Biome tier (0-8) used for creature save bonuses at sea.",
                new AcceptableValueRange<int>(0, 8));
            BossSaveBonus = TWConfig.Bind("Core", "BossSaveBonus", 4,
                "Extra save bonus for bosses.",
                new AcceptableValueRange<int>(0, 20));
            FallbackXpFromHealth = TWConfig.Bind("Core", "FallbackXpFromHealth", true,
                "Estimate a CR from base health for creatures missing from the CR table (modded creatures).");
            ShowXpMessages = TWConfig.Bind("Core", "ShowXpMessages", true,
                "Show '+N XP' messages.", false);
            ShortRestSeconds = TWConfig.Bind("Core", "ShortRestSeconds", 60f,
                "Seconds you must sit by a fire while Rested to take a short rest.",
                new AcceptableValueRange<float>(1f, 600f));
            ShortRestRadius = TWConfig.Bind("Core", "ShortRestRadius", 5f,
                "Distance to a burning fire for a short rest.",
                new AcceptableValueRange<float>(1f, 30f));
            ShortRestOncePerDay = TWConfig.Bind("Core", "ShortRestOncePerDay", true,
                "Limit short rests to one per in-game day.");
            ArmorOverrides = TWConfig.Bind("Core", "ArmorOverrides", "",
                "Armor classification overrides: 'PrefabName=Category;...' with Category Robes, Light, Medium or Heavy (applies to chest, legs and shield prefabs). Example: ArmorWolfChest=Heavy;ArmorLoxChest=Light");
            DruidMetalKeywords = TWConfig.Bind("Core", "DruidMetalKeywords", "bronze,iron,padded,carapace,flametal,blackmetal,silver,banded,gold,knight",
                "Prefab-name fragments that make an item 'metal' for the Druid no-metal rule (chest, legs, helmet, shield).");
            LogArmorTable = TWConfig.Bind("Core", "LogArmorTable", true,
                "Log every armor piece's classification once when the first character spawns.", false);

            // Stored only as text. SkillData.Apply parses it together with ClassCoreSkills,
            // ClassCoreStart and ClassCoreXpMultiplier in one call.
            RaceStartingSkills = TWConfig.Bind("Skills", "RaceStartingSkills",
                "Human:Weapons=5,Blocking=5;Elf:Bows=15,Sneak=15,Dodge=10,Knives=5;HalfElf:Bows=10,Sneak=10,BloodMagic=5,Swords=5;Dwarf:Pickaxes=20,Axes=10,Clubs=10,Blocking=10,Crafting=10;Halfling:Sneak=20,Knives=10,Dodge=10,Cooking=15;Gnome:ElementalMagic=10,Crafting=15,Crossbows=10;HalfOrc:Axes=15,Clubs=10,Unarmed=10,Run=10;Tiefling:ElementalMagic=15,BloodMagic=10,Knives=5;Dragonborn:Swords=10,Polearms=10,ElementalMagic=10,Blocking=5;Goliath:Clubs=15,Run=10,Jump=10,Swim=10,Polearms=5",
                "Skill levels a race starts with: 'Race:Skill=Level,Skill=Level;Race:...'. 'Weapons' stands for every weapon skill. A character's starting level in a skill is the race value plus the class core value; skills are only raised to it, never lowered.");
            ClassCoreSkills = TWConfig.Bind("Skills", "ClassCoreSkills",
                "Barbarian:Axes,Clubs,Unarmed,Run;Bard:Knives,Swords,BloodMagic,Dodge;Cleric:Clubs,Blocking,Faith;"
                + "Druid:Spears,ElementalMagic,BloodMagic,Farming;Fighter:Swords,Axes,Polearms,Blocking;Monk:Unarmed,Dodge,Run,Jump;"
                + "Paladin:Swords,Clubs,Blocking,Faith;Ranger:Bows,Spears,Sneak,Run;Rogue:Knives,Swords,Crossbows,Sneak,Dodge;"
                + "Sorcerer:ElementalMagic,Dodge;Warlock:ElementalMagic,BloodMagic,Knives;Wizard:ElementalMagic,BloodMagic",
                "Core skills of each class: 'Class:Skill,Skill;Class:...'. Core skills start +ClassCoreStart higher and gain skill XP x ClassCoreXpMultiplier.");
            ClassCoreStart = TWConfig.Bind("Skills", "ClassCoreStart", 5,
                "Starting skill levels a class adds to each of its core skills.",
                new AcceptableValueRange<int>(0, 50));
            ClassCoreXpMultiplier = TWConfig.Bind("Skills", "ClassCoreXpMultiplier", 1.5f,
                "Skill XP multiplier for a class's core skills (stacks with the non-proficient weapon penalty).",
                new AcceptableValueRange<float>(0f, 10f));
            SeedSkillsOnLoad = TWConfig.Bind("Skills", "SeedSkillsOnLoad", true,
                "Existing characters that were created before the skill rework get their race / class starting skills the next time they load.");

            ArcaneRecoveryPointsPerLevel = TWConfig.Bind("SpellPoints", "ArcaneRecoveryPointsPerLevel", 1f,
                "Arcane Recovery (Wizard): once a day, finishing a short rest gives back this many spell points per Wizard level (rounded).",
                new AcceptableValueRange<float>(0f, 10f));
            SpellPickTable = TWConfig.Bind("SpellPicks", "PickTable",
                "Bard=1:2s,*:1s,4:1c;Cleric=1:2s,*:1s,4:1c;Druid=1:2s,*:1s,4:1c;Sorcerer=1:3c2s,*:1s,4:1c;Wizard=1:3c3s,*:2s,4:1c;Warlock=1:1c1s,*:1s,4:1c;Ranger=2:2s,3:1s,5:1s",
                "Cantrips / spells each class chooses: 'Class=Level:picks,...;...' with picks like 2c2s (2 cantrips + 2 spells). Level 1 = character creation, '*' = every level-up.");

            // Pushed once right after binding, so the rules get the configured values even if no
            // setting ever changes.
            PushToRules();
            // The handler ignores which setting changed, so every edit re-pushes everything and
            // invalidates the cap. The cached key in PushTables keeps unrelated edits, such as
            // XpScale, from reparsing the tables.
            TWConfig.File.SettingChanged += (s, a) =>
            {
                PushToRules();
                Progression.InvalidateCap();
            };
        }

        /// <summary>
        /// Copies scalar settings into RulesParams and SpellPoints, then applies the tables. An
        /// exception is logged as a warning with its message only, and the steps after the failing
        /// one are skipped for that push.
        /// </summary>
        public static void PushToRules()
        {
            if (!_bound) return;
            try
            {
                RulesParams.PointBuyBudget = PointBuyBudget.Value;
                RulesParams.PointBuyMax = PointBuyMax.Value;
                RulesParams.ScoreCap = ScoreCap.Value;
                RulesParams.WizardExtraSlots = WizardExtraSlots.Value;
                RulesParams.MaxLevel = MaxLevel.Value;
                SpellPoints.ArcaneRecoveryPerLevel = ArcaneRecoveryPointsPerLevel.Value;
                // Example: the default '2,4,6,9,12,15,18,20,20' gives nine caps. A string with no
                // numbers gives an empty array, and the old caps stay.
                int[] caps = ParseIntList(LevelCaps.Value);
                if (caps.Length > 0) RulesParams.BossLevelCaps = caps;
                PushTables();
            }
            catch (Exception e) { TWLog.Warn("[Core] config push failed: " + e.Message); }
        }

        /// <summary>
        /// Joins the five table inputs with '|' into one key and reapplies the tables only when the
        /// key differs from the last one.
        /// </summary>
        private static void PushTables()
        {
            string tables = RaceStartingSkills.Value + "|" + ClassCoreSkills.Value + "|" +
                ClassCoreStart.Value + "|" + ClassCoreXpMultiplier.Value + "|" + SpellPickTable.Value;
            // Example: changing only ScoreCap leaves the key equal, so neither SkillData nor
            // SpellPickData runs again and no warnings are repeated.
            if (tables == _lastTables) return;
            // Stored before applying. A table that produced warnings is therefore not reparsed,
            // and its warnings not logged again, until its text changes.
            _lastTables = tables;
            // Skill tables are applied first, then spell picks. Each returns its problems as
            // strings, which are logged as warnings instead of thrown.
            var warnings = SkillData.Apply(RaceStartingSkills.Value, ClassCoreSkills.Value, ClassCoreStart.Value, ClassCoreXpMultiplier.Value);
            foreach (string w in warnings) TWLog.Warn("[Core] Skills config: " + w);
            foreach (string w in SpellPickData.Apply(SpellPickTable.Value)) TWLog.Warn("[Core] SpellPicks config: " + w);
        }

        /// <summary>
        /// Splits on commas, semicolons and spaces, dropping empty pieces and any piece
        /// int.TryParse rejects. Example: '2, 4;x 6' gives [2, 4, 6], and null or empty text gives
        /// an empty array.
        /// </summary>
        public static int[] ParseIntList(string s)
        {
            var l = new List<int>();
            if (!string.IsNullOrEmpty(s))
                foreach (string p in s.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    if (int.TryParse(p.Trim(), out int v)) l.Add(v);
            // Never returns null, so callers can test Length directly, as PushToRules does.
            return l.ToArray();
        }

        /// <summary>
        /// Splits on commas and semicolons only, so spaces stay inside an entry. Each piece is
        /// trimmed and blank pieces are dropped. Example: ' bronze , iron;; ' gives ['bronze',
        /// 'iron'].
        /// </summary>
        public static string[] ParseStringList(string s)
        {
            var l = new List<string>();
            if (!string.IsNullOrEmpty(s))
                foreach (string p in s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string t = p.Trim();
                    // Needed because a piece made only of spaces survives RemoveEmptyEntries and
                    // becomes empty only after Trim.
                    if (t.Length > 0) l.Add(t);
                }
            return l.ToArray();
        }
    }
}
