/*
 * Holds every playable class as a ClassDef, built once when the type initializes and read through
 * Get or Defs. Build calls Make for each class, and Feat turns level/id pairs into a per-level
 * feature map, adding an "asi" entry at each level in DndMath.AsiLevels. Class choices are keyed
 * by string. ChoiceOptions lists the allowed values for each key, ChoiceDefaults gives a starting
 * value, and ValidateChoice checks a value against ChoiceOptions. Invocations are handled as a
 * comma-separated list of exactly InvocationCount distinct entries. The weapon-skill arrays are
 * shared by reference between classes, and Martial also serves as the full weapon-skill list that
 * IsWeaponSkill and SkillData's "Weapons" entry use.
 */
using System;
using System.Collections.Generic;
using TenthWorld.Rules;
using static TenthWorld.Core.ArmorProf;
using static Skills;

namespace TenthWorld.Core
{
    /// <summary>D&D classes (adapted): hit die, primary stats, caster type, armor, weapon skills, features per level and class choices.</summary>

    public static class ClassData
    {
        // --- classes ------------------------------------------------------

        public const string KeyFightingStyle = "fighting_style";      // Defense / GreatWeapon / Archery / Dueling
        /// <summary>
        /// RaceData's Dragonborn uses the same literal "dragon_element" as a race choice key, so
        /// the same ChoiceOptions list and ChoiceDefaults entry cover both the race and the
        /// Sorcerer.
        /// </summary>
        public const string KeyDragonElement = "dragon_element";      // Sorcerer + Dragonborn ancestry
        public const string KeyFavoredBiome  = "favored_biome";       // Ranger
        public const string KeyInvocations = "invocations";          // Warlock: two Eldritch Invocations
        /// <summary>
        /// ValidateChoice requires exactly this many distinct invocations, and the default value in
        /// ChoiceDefaults holds two entries to match.
        /// </summary>
        public const int InvocationCount = 2;

        // Armor-proficiency shorthands for the table below (flags combine with |).
        private const ArmorProf L = ArmorProf.Light, M = ArmorProf.Medium, H = ArmorProf.Heavy, S = ArmorProf.Shields;

        /// <summary>True when a class choice may be skipped. The Paladin's fighting style is the only one.</summary>
        public static bool IsChoiceOptional(ClassId cls, string key)
            => cls == ClassId.Paladin && key == KeyFightingStyle;

        /// <summary>Allowed values for a class-specific choice (empty for unknown keys). Get the key from a ClassDef's ChoiceKeys.</summary>
        public static string[] AllowedValues(string key)
            => key != null && ChoiceOptions.TryGetValue(key, out var v) ? v : new string[0];

        /// <summary>Validates a class-choice value: null when legal, otherwise a short error. Empty values are rejected.</summary>
        public static string ValidateChoice(string key, string value)
        {
            // The key is checked before the value, so an unknown key reports "Unknown choice" even
            // when the value is blank.
            if (!ChoiceOptions.TryGetValue(key, out var allowed))
                return $"Unknown choice '{key}'.";
            if (string.IsNullOrWhiteSpace(value))
                return $"Choice '{key}' is empty.";
            if (key == KeyInvocations)
            {
                // Empty entries are dropped and each entry is trimmed. For example,
                // "agonizing_blast, devils_sight" passes, "agonizing_blast,,devils_sight" also
                // counts as two, "agonizing_blast,agonizing_blast" fails as a duplicate, and
                // "agonizing_blast" alone fails the count check.
                var parts = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                var seen = new HashSet<string>();
                foreach (var raw in parts)
                {
                    string p = raw.Trim();
                    if (Array.IndexOf(allowed, p) < 0) return $"'{p}' is not a valid invocation.";
                    if (!seen.Add(p)) return "Invocations must be different.";
                }
                // The count is checked only after every entry has passed, so an invalid or
                // repeated name is reported before a wrong count.
                if (seen.Count != InvocationCount) return $"Pick exactly {InvocationCount} invocations.";
                return null;
            }
            // Only surrounding whitespace is ignored. Array.IndexOf compares strings exactly and
            // case-sensitively, so "defense" is rejected while " Defense " is accepted.
            if (Array.IndexOf(allowed, value.Trim()) < 0)
                return $"'{value}' is not a valid {key}.";
            return null;
        }

        /// <summary>True when the skill is one of the weapon skills.</summary>
        public static bool IsWeaponSkill(SkillType s)
            => Array.IndexOf(AllWeaponSkills, s) >= 0;

        /// <summary>
        /// Values are matched exactly by ValidateChoice, so any spelling used elsewhere for a
        /// choice value must match these strings character for character.
        /// </summary>
        public static readonly Dictionary<string, string[]> ChoiceOptions = new Dictionary<string, string[]>
        {
            { KeyFightingStyle, new[] { "Defense", "GreatWeapon", "Archery", "Dueling" } },
            { KeyDragonElement, new[] { "Fire", "Cold", "Lightning", "Poison", "Acid" } },
            { KeyFavoredBiome,  new[] { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains" } },
            { KeyInvocations,   new[] { "agonizing_blast", "repelling_blast", "devils_sight", "armor_of_shadows" } },
        };

        /// <summary>Sensible defaults for class choices (keys match <see cref="ChoiceOptions"/>).</summary>
        public static readonly Dictionary<string, string> ChoiceDefaults = new Dictionary<string, string>
        {
            { KeyFightingStyle, "Defense" },
            { KeyDragonElement, "Fire" },
            { KeyFavoredBiome,  "Meadows" },
            { KeyInvocations,   "agonizing_blast,repelling_blast" },
        };

        // Weapon skills available to most classes.
        static readonly SkillType[] Simple = {
            SkillType.Clubs, SkillType.Knives, SkillType.Spears, SkillType.Axes, SkillType.Bows,
            SkillType.Crossbows,
            SkillType.Unarmed,
        };
        /// <summary>
        /// Martial is Simple plus Swords and Polearms. It is also AllWeaponSkills, so a skill
        /// missing here is not a weapon skill for IsWeaponSkill or for SkillData's "Weapons"
        /// shorthand.
        /// </summary>
        static readonly SkillType[] Martial = {
            SkillType.Clubs, SkillType.Knives, SkillType.Spears, SkillType.Axes, SkillType.Bows,
            SkillType.Crossbows,
            SkillType.Unarmed,
            SkillType.Swords, SkillType.Polearms,
        };
        /// <summary>
        /// SimpleSwords is Simple plus Swords only. It is used by Bard, Monk and Rogue.
        /// </summary>
        static readonly SkillType[] SimpleSwords = {
            SkillType.Clubs, SkillType.Knives, SkillType.Spears, SkillType.Axes, SkillType.Bows,
            SkillType.Crossbows,
            SkillType.Unarmed,
            SkillType.Swords,
        };
        // Druids: clubs, knives, spears, swords and unarmed; metal armor is out (below).
        static readonly SkillType[] DruidSkills = {
            SkillType.Clubs, SkillType.Knives, SkillType.Spears, SkillType.Swords,
            SkillType.Unarmed,
        };
        /// <summary>
        /// Arcane is the narrowest list, shared by Sorcerer and Wizard.
        /// </summary>
        static readonly SkillType[] Arcane = {
            SkillType.Knives, SkillType.Clubs,
            SkillType.Crossbows,
            SkillType.Unarmed,
        };

        // Every weapon skill (the martial list).
        public static readonly SkillType[] AllWeaponSkills = Martial;

        /// <summary>
        /// Returns null for any ClassId that Build did not add, such as None, so callers must check
        /// the result.
        /// </summary>
        public static ClassDef Get(ClassId id)
            => Defs.TryGetValue(id, out var d) ? d : null;

        /// <summary>
        /// Static initializers run in textual order, so this line must stay below the weapon-skill
        /// arrays and ChoiceOptions. Otherwise Build would read them while they are still null.
        /// </summary>
        public static readonly Dictionary<ClassId, ClassDef> Defs = Build();

        /// <summary>Builds the FeaturesByLevel map from level/id pairs, then adds the ASI (feat) entry at every ASI level.</summary>
        static Dictionary<int, string[]> Feat(params object[] levelAndIds)
        {
            // Level lists are collected first and converted to arrays only at the end, so several
            // pairs for the same level and the ASI pass can all append to one list.
            var lists = new Dictionary<int, List<string>>();
            // Arguments alternate between an int level and a comma-separated id string. The i + 1
            // bound ignores a trailing unpaired argument, and a wrongly typed argument makes the
            // casts throw InvalidCastException.
            for (int i = 0; i + 1 < levelAndIds.Length; i += 2)
            {
                int lvl = (int)levelAndIds[i];
                var ids = ((string)levelAndIds[i + 1]).Split(',');
                // A level that appears twice in the arguments is merged into the same list rather
                // than replaced.
                if (!lists.TryGetValue(lvl, out var list)) lists[lvl] = list = new List<string>();
                // Empty pieces, such as one left by a trailing comma, are skipped. For example,
                // Feat(1, "rage,reckless_attack", 2, "danger_sense") yields level 1 with two ids
                // and level 2 with one.
                foreach (var id in ids) if (id.Length > 0) list.Add(id.Trim());
            }
            // "asi" is appended after any class features at that level. A level with no features
            // becomes a list holding only "asi", so every class gets an entry at each ASI level.
            foreach (int lvl in DndMath.AsiLevels)
            {
                if (!lists.TryGetValue(lvl, out var list)) lists[lvl] = list = new List<string>();
                list.Add("asi");
            }
            var result = new Dictionary<int, string[]>();
            foreach (var kv in lists) result[kv.Key] = kv.Value.ToArray();
            return result;
        }

        /// <summary>
        /// A null choiceKeys becomes an empty array, so callers can loop over ChoiceKeys without a
        /// null check. noMetal sets NoMetalArmor, and only the Druid passes it.
        /// </summary>
        static ClassDef Make(ClassId id, string name, string summary, int hitDie, Stat[] primary, CasterType caster,
            ArmorProf armor, SkillType[] weapons, Dictionary<int, string[]> features, string[] choiceKeys = null,
            bool noMetal = false)
            => new ClassDef
            {
                Id = id, Name = name, Summary = summary, HitDie = hitDie, PrimaryStats = primary,
                Caster = caster, Armor = armor, WeaponSkills = weapons, FeaturesByLevel = features,
                NoMetalArmor = noMetal, ChoiceKeys = choiceKeys ?? new string[0],
            };

        static Dictionary<ClassId, ClassDef> Build()
        {
            var d = new Dictionary<ClassId, ClassDef>();
            // Adding by indexer means a repeated ClassId silently replaces the earlier definition.
            void Add(ClassDef c) => d[c.Id] = c;

            Add(Make(ClassId.Barbarian, "Barbarian",
                "Rage for bonus damage and less physical damage taken. Tough, tireless, best in light or no armor.",
                12, new[] { Stat.STR, Stat.CON }, CasterType.None, L | M | S, Martial,
                Feat(1, "rage,reckless_attack,unarmored_defense_con", 2, "danger_sense",
                     5, "extra_attack,fast_movement")));

            Add(Make(ClassId.Bard, "Bard",
                "Two songs: one weakens nearby enemies, the other speeds up allies. Knows a bit of everything.",
                8, new[] { Stat.MAG, Stat.DEX }, CasterType.Full, L, SimpleSwords,
                Feat(1, "bardic_song", 2, "song_of_rest", 5, "font_of_inspiration")));

            Add(Make(ClassId.Cleric, "Cleric",
                "Healing is much stronger. Turns the undead. Medium armor and shields.",
                8, new[] { Stat.MAG, Stat.CON }, CasterType.Full, L | M | S, Simple,
                Feat(1, "blessed_healer", 2, "turn_undead", 5, "destroy_undead")));

            // The Druid is granted light, medium and shields, and noMetal marks metal armor as
            // penalized rather than removing the proficiency.
            Add(Make(ClassId.Druid, "Druid",
                "Instant growth for 2 spell points. Nature magic. Metal armor reduces spell power.",
                8, new[] { Stat.MAG, Stat.CON }, CasterType.Full, L | M | S, DruidSkills,
                Feat(1, "wild_growth,druid_no_metal"),
                noMetal: true));

            // A class lists a choice key here to make it a required choice. IsChoiceOptional
            // relaxes that only for the Paladin's fighting style.
            Add(Make(ClassId.Fighter, "Fighter",
                "10% critical hit chance. Fighting style, Second Wind and Action Surge. All armor and weapons.",
                10, new[] { Stat.STR, Stat.CON }, CasterType.None, L | M | H | S, Martial,
                Feat(1, "improved_critical,fighting_style,second_wind", 2, "action_surge", 5, "extra_attack"),
                new[] { KeyFightingStyle }));

            Add(Make(ClassId.Monk, "Monk",
                "Strong fists, armor from DEX and MAG when unarmored, faster movement. No armor.",
                8, new[] { Stat.DEX, Stat.MAG }, CasterType.None, ArmorProf.None, SimpleSwords,
                Feat(1, "martial_arts,unarmored_defense_mag", 2, "unarmored_movement")));

            // The Paladin takes fighting_style at level 2, while the Fighter takes it at level 1,
            // yet both share the KeyFightingStyle choice.
            Add(Make(ClassId.Paladin, "Paladin",
                "Lay on Hands and Divine Smite (2-point radiant melee buff). Heavy armor and shields.",
                10, new[] { Stat.STR, Stat.MAG }, CasterType.Half, L | M | H | S, Martial,
                Feat(1, "lay_on_hands,divine_sense", 2, "divine_smite,fighting_style", 5, "extra_attack", 6, "aura_of_protection"),
                new[] { KeyFightingStyle }));

            Add(Make(ClassId.Ranger, "Ranger",
                "Deadlier with bows and bonded to one tamed animal. Faster travel in a favored biome.",
                10, new[] { Stat.DEX, Stat.MAG }, CasterType.Half, L | M | S, Martial,
                Feat(1, "archery_mastery,animal_companion,favored_biome", 5, "extra_attack"),
                new[] { KeyFavoredBiome }));

            Add(Make(ClassId.Rogue, "Rogue",
                "Better sneaking and Sneak Attack damage (also with an ally next to the target).",
                8, new[] { Stat.DEX }, CasterType.None, L, SimpleSwords,
                Feat(1, "sneak_attack,stealthy", 2, "cunning_action", 5, "uncanny_dodge")));

            // The Sorcerer's features sit at levels 1, 3 and 6, and Feat still adds "asi" at each
            // ASI level.
            Add(Make(ClassId.Sorcerer, "Sorcerer",
                "Extra base armor from a draconic bloodline, a wide damage spell list and Metamagic.",
                6, new[] { Stat.MAG, Stat.CON }, CasterType.Full, ArmorProf.None, Arcane,
                Feat(1, "draconic_resilience", 3, "metamagic", 6, "elemental_affinity"),
                new[] { KeyDragonElement }));

            Add(Make(ClassId.Warlock, "Warlock",
                "A pact familiar, spell points that refresh on a short rest, and Armor of Shadows at level 2.",
                8, new[] { Stat.MAG }, CasterType.Pact, L, Simple,
                Feat(1, "pact_familiar,pact_magic", 2, "armor_of_shadows")));

            Add(Make(ClassId.Wizard, "Wizard",
                "The biggest spell list, extra spell slots and extra spell damage. Learns spells from scrolls.",
                6, new[] { Stat.MAG }, CasterType.Full, ArmorProf.None, Arcane,
                Feat(1, "arcane_mastery,spellbook,arcane_recovery")));

            // The finished map is assigned to Defs and is not rebuilt afterwards.
            return d;
        }
    }
}
