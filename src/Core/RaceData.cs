/*
 * Holds every playable race as a RaceDef, built once by Build when the type initializes and read
 * through Get or Defs. Make packs the four stat bonuses into one array in the fixed order STR,
 * DEX, CON, MAG. It stores trait ids and optional race choice keys, using the same string-key
 * scheme as class choices.
 */
using System;
using System.Collections.Generic;

namespace TenthWorld.Core
{
    /// <summary>
    /// Get returns null for any RaceId that Build does not add, such as None.
    /// </summary>
    public static class RaceData
    {
        /// <summary>D&D races (adapted). Bonuses are flat points. Traits map to passive effects the same way class features do.</summary>

        public static RaceDef Get(RaceId id)
            => Defs.TryGetValue(id, out var d) ? d : null;

        /// <summary>
        /// StatBonus is indexed 0 = STR, 1 = DEX, 2 = CON, 3 = MAG, so Dwarf's 1, 0, 2, 0 means +1
        /// STR and +2 CON. A null choiceKeys becomes an empty array.
        /// </summary>
        static RaceDef Make(RaceId id, string name, string summary, int str, int dex, int con, int mag,
            bool darkvision, float height, string[] traits, string[] choiceKeys = null)
            => new RaceDef
            {
                Id = id, Name = name, Summary = summary,
                StatBonus = new[] { str, dex, con, mag },
                Darkvision = darkvision, Height = height,
                TraitIds = traits, ChoiceKeys = choiceKeys ?? new string[0],
            };

        static Dictionary<RaceId, RaceDef> Build()
        {
            var d = new Dictionary<RaceId, RaceDef>();
            // Adding by indexer means a repeated RaceId replaces the earlier entry.
            void Add(RaceDef r) => d[r.Id] = r;
            Add(Make(RaceId.Human, "Human", "+1 to every stat and faster skill gain.",
                1, 1, 1, 1, false, 1f, new[] { "versatile" }));
            Add(Make(RaceId.Elf, "Elf", "Darkvision, immune to sleep and charm, Trance (shorter rest).",
                0, 2, 0, 1, true, 1f, new[] { "darkvision", "fey_ancestry", "trance" }));
            Add(Make(RaceId.HalfElf, "Half-Elf", "Darkvision, +MAG, resists charm.",
                0, 1, 1, 2, true, 1f, new[] { "darkvision", "fey_ancestry" }));
            Add(Make(RaceId.Dwarf, "Dwarf", "Darkvision, poison resistance, no heavy-armor slowdown, senses ore.",
                1, 0, 2, 0, true, 0.85f, new[] { "darkvision", "dwarven_resilience", "armor_unhindered", "stonecunning" }));
            Add(Make(RaceId.Halfling, "Halfling", "Lucky (a small chance that a hit misses you) and immune to fear.",
                0, 2, 1, 0, false, 0.75f, new[] { "lucky", "brave" }));
            Add(Make(RaceId.Gnome, "Gnome", "Darkvision and resistance to enemy spells.",
                0, 1, 0, 2, true, 0.75f, new[] { "darkvision", "gnome_cunning" }));
            Add(Make(RaceId.HalfOrc, "Half-Orc", "Darkvision, Relentless Endurance, brutal critical hits.",
                2, 0, 1, 0, true, 1f, new[] { "darkvision", "relentless_endurance", "savage_attacks" }));
            Add(Make(RaceId.Tiefling, "Tiefling", "Darkvision, fire resistance and Hellish Rebuke.",
                0, 1, 0, 2, true, 1f,
                new[] { "darkvision", "hellish_resistance", "infernal_legacy" }));
            // "dragon_element" equals ClassData.KeyDragonElement, so the element pick is validated
            // against ClassData.ChoiceOptions.
            Add(Make(RaceId.Dragonborn, "Dragonborn", "Breath weapon and matching resistance (pick an element).",
                2, 0, 0, 1, false, 1f, new[] { "draconic_ancestry", "breath_weapon" }, new[] { "dragon_element" }));
            Add(Make(RaceId.Goliath, "Goliath", "Frost resistance, Freezing counts as Cold, big carry weight, Stone's Endurance.",
                2, 0, 1, 0, false, 1.15f, new[] { "stone_endurance", "powerful_build", "mountain_born" }));
            return d;
        }

        /// <summary>
        /// Build reads no other static field, so this initializer has no ordering dependency within
        /// the class.
        /// </summary>
        public static readonly Dictionary<RaceId, RaceDef> Defs = Build();
    }
}
