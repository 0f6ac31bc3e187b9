/*
 * Caches the local character's feature flags, ability modifiers, resistances and worn-armour
 * category for gameplay code that runs often. Reading R rebuilds all the character-derived fields
 * from CharacterApi.Local whenever MarkDirty has been called. FeaturesModule subscribes MarkDirty
 * to CharacterApi.OnChanged, and the runner calls it on player change. The other fields are plain
 * statics, so they are current only after R has been read since the last change. Armour is polled
 * separately by RefreshEquipment at most every 0.25 s. SpeedBonus and InFavoredBiome combine both
 * caches, and Tier scales by the cached level.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BepInEx.Configuration;
using TenthWorld.Core;

namespace TenthWorld.Features {
    // Local character + equipment cache
    internal static class FeatureState {
        /// <summary>
        /// Rec is null unless the local record exists and is confirmed. Read it through R so it is
        /// refreshed first.
        /// </summary>
        public static TenthWorld.Core.CharacterRecord Rec;
        public static TenthWorld.Core.ClassId Cls;
        public static TenthWorld.Core.RaceId Race;
        /// <summary>
        /// Level is clamped to at least 1 during recompute, and it is 1 when there is no record.
        /// </summary>
        public static int Level = 1;
        public static int StrMod, DexMod, ConMod, MagMod;

        // ---------- has* (local character only) ----------
        public static bool Rage, Reckless, UnarmoredCon, DangerSense, ExtraAttack, FastMovement;
        public static bool Song, Jack, SongOfRest, Blessed, Turn, Destroy, Growth, ImprovedCrit, SecondWind, Surge;
        public static FStyle Style;
        public static bool Martial, UnarmoredMag, UnarmoredMove, Lay, Sense, Smite, Aura;
        public static bool ArcheryMastery, Companion, FavoredBiome;
        /// <summary>
        /// Recompute does not reset Biome, so it can hold an earlier choice. InFavoredBiome also
        /// requires FavoredBiome, so an earlier value has no effect once the feature is gone.
        /// </summary>
        public static Heightmap.Biome Biome = Heightmap.Biome.Meadows;
        public static bool Sneak, Stealthy, Cunning, Uncanny, Draconic, Meta, Familiar;
        public static bool DevilsSight, ArmorShadows, ArcaneRecovery;
        public static bool Human, Darkvision, Fey, Trance, DwarvenResilience, ArmorUnhindered,
                           Stonecunning, Lucky, Brave, GnomeCunning, Relentless, Savage, Hellish,
                           DraconicAncestry, Breath, StoneEndurance, PowerfulBuild, MountainBorn;
        public static bool ResFire, ResFrost, ResLightning, ResPoison;

        /// <summary>
        /// One list is reused: it is cleared and refilled on each recompute. It holds at most four
        /// Resistant pairs, one per damage type.
        /// </summary>
        public static readonly List<HitData.DamageModPair> ResistPairs = new List<HitData.DamageModPair>(4);
        public static float UnarmoredArmor;
        /// <summary>
        /// Only RefreshEquipment sets WornCat, Heavy, Unarmored and WearingArmor; Recompute leaves
        /// them alone.
        /// </summary>
        public static TenthWorld.Core.ArmorCategory WornCat = TenthWorld.Core.ArmorCategory.None;
        public static bool Heavy;
        public static bool Unarmored = true, WearingArmor;
        /// <summary>
        /// Nothing shown here assigns CurrentBiome. While it stays None, InFavoredBiome is false.
        /// </summary>
        public static Heightmap.Biome CurrentBiome = Heightmap.Biome.None;
        public static bool InFavoredBiome {
            get { return FavoredBiome && CurrentBiome == Biome; }
        }
        static float _eqNext;
        /// <summary>
        /// The flag starts dirty so the first read of R computes everything.
        /// </summary>
        static bool _dirty = true;

        public static void MarkDirty() { _dirty = true; }

        public static CharacterRecord R {
            get { if (_dirty) Recompute(); return Rec; }
        }

        static void Recompute() {
            // The flag is cleared before any work. If a later step throws, reads keep the values
            // set so far until the next MarkDirty.
            _dirty = false;
            var r = CharacterApi.Local;
            bool H(string id) { return CharacterApi.HasFeature(r, id); }
            Rec = r != null && r.Confirmed ? r : null;
            // Every field is reset before the early return, so an unconfirmed or missing record
            // leaves all flags false and all modifiers 0.
            Cls = ClassId.None; Race = RaceId.None; Level = 1;
            StrMod = DexMod = ConMod = MagMod = 0;
            FastMovement = UnarmoredCon = Reckless = Rage = ExtraAttack = DangerSense = false;
            Growth = Destroy = Turn = Blessed = SongOfRest = Jack = Song = false;
            Surge = SecondWind = ImprovedCrit = false; Style = FStyle.None;
            Aura = Smite = Sense = Lay = UnarmoredMove = UnarmoredMag = Martial = false;
            FavoredBiome = Companion = ArcheryMastery = false;
            ArcaneRecovery = ArmorShadows = DevilsSight = Familiar = Meta = Draconic = Uncanny = Cunning = Stealthy = Sneak = false;
            Brave = Lucky = Stonecunning = ArmorUnhindered = DwarvenResilience = Trance = Fey = Darkvision = Human = false;
            MountainBorn = PowerfulBuild = StoneEndurance = Breath = DraconicAncestry = Hellish = Savage = Relentless = GnomeCunning = false;
            ResPoison = ResLightning = ResFrost = ResFire = false;
            ResistPairs.Clear();
            UnarmoredArmor = 0f;
            if (Rec == null) return;

            Cls = r.Class; Race = r.Race; Level = Mathf.Max(1, r.Level);
            StrMod = CharacterApi.Mod(r, Stat.STR); DexMod = CharacterApi.Mod(r, Stat.DEX); ConMod = CharacterApi.Mod(r, Stat.CON); MagMod = CharacterApi.Mod(r, Stat.MAG);

            Rage = H("rage"); Reckless = H("reckless_attack"); UnarmoredCon = H("unarmored_defense_con");
            DangerSense = H("danger_sense"); ExtraAttack = H("extra_attack"); FastMovement = H("fast_movement");
            Song = H("bardic_song"); Jack = H("jack_of_all_trades"); SongOfRest = H("song_of_rest");
            Blessed = H("blessed_healer"); Turn = H("turn_undead"); Destroy = H("destroy_undead");
            Growth = H("wild_growth"); ImprovedCrit = H("improved_critical"); SecondWind = H("second_wind");
            Surge = H("action_surge");
            // Style is set only for the four listed strings. Any other choice leaves it at None.
            if (H("fighting_style")) {
                var fs = CharacterApi.GetChoice(r, "fighting_style");
                switch (fs) { case "Defense": Style = FStyle.Defense; break; case "GreatWeapon": Style = FStyle.GreatWeapon; break;
                              case "Archery": Style = FStyle.Archery; break; case "Dueling": Style = FStyle.Dueling; break; }
            }
            Martial = H("martial_arts"); UnarmoredMag = H("unarmored_defense_mag"); UnarmoredMove = H("unarmored_movement");
            Lay = H("lay_on_hands"); Sense = H("divine_sense"); Smite = H("divine_smite");
            Aura = H("aura_of_protection"); ArcheryMastery = H("archery_mastery"); Companion = H("animal_companion");
            FavoredBiome = H("favored_biome");
            if (FavoredBiome) {
                var b = CharacterApi.GetChoice(r, "favored_biome");
                // Enum.Parse matches names case-sensitively. A missing choice or one that cannot
                // be parsed falls back to Meadows.
                try { Biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), b ?? "Meadows"); }
                catch { Biome = Heightmap.Biome.Meadows; }
            }
            Sneak = H("sneak_attack"); Stealthy = H("stealthy"); Cunning = H("cunning_action");
            Uncanny = H("uncanny_dodge"); Draconic = H("draconic_resilience"); Meta = H("metamagic"); Familiar = H("pact_familiar");
            ArcaneRecovery = H("arcane_recovery"); DevilsSight = false; ArmorShadows = H("armor_of_shadows");
            // Darkvision is set by either the darkvision feature or DevilsSight.
            Human = H("versatile"); Darkvision = H("darkvision") || DevilsSight; Fey = H("fey_ancestry");
            Trance = H("trance"); DwarvenResilience = H("dwarven_resilience"); ArmorUnhindered = H("armor_unhindered");
            Stonecunning = H("stonecunning"); Lucky = H("lucky"); Brave = H("brave");
            GnomeCunning = H("gnome_cunning"); Relentless = H("relentless_endurance"); Savage = H("savage_attacks");
            Hellish = H("hellish_resistance"); DraconicAncestry = H("draconic_ancestry"); Breath = H("breath_weapon");
            StoneEndurance = H("stone_endurance"); PowerfulBuild = H("powerful_build"); MountainBorn = H("mountain_born");

            // Racial traits set resistance flags first, and the dragon element can then add one
            // more. The flags combine by OR, so two sources of the same element still produce a
            // single pair. For example, hellish_resistance together with a Fire element gives one
            // Fire pair.
            if (DwarvenResilience) ResPoison = true;
            if (Hellish) ResFire = true;
            if (MountainBorn) ResFrost = true;
            // the Draconic Sorcerer's resistance and Draconic Ancestry read the same element choice
            if (Draconic || DraconicAncestry) {
                switch (CharacterApi.GetChoice(r, "dragon_element")) {
                    case "Fire": ResFire = true; break; case "Cold": ResFrost = true; break;
                    case "Lightning": ResLightning = true; break; case "Poison": ResPoison = true; break;
                    // An Acid element sets the same flag as Poison.
                    case "Acid": ResPoison = true; break;
                }
            }
            if (ResFire) ResistPairs.Add(Pair(HitData.DamageType.Fire));
            if (ResFrost) ResistPairs.Add(Pair(HitData.DamageType.Frost));
            if (ResLightning) ResistPairs.Add(Pair(HitData.DamageType.Lightning));
            if (ResPoison) ResistPairs.Add(Pair(HitData.DamageType.Poison));

            float ua = 0f;
            // For example, with UnarmoredArmorPerMod at 1, DEX mod 2 and MAG mod 3, this adds 5. A
            // negative total is clamped to 0 below.
            if (UnarmoredMag) ua += FeatureCfg.UnarmoredArmorPerMod.Value * (DexMod + MagMod);
            if (Draconic) ua += FeatureCfg.DraconicArmorPerCon.Value * ConMod + FeatureCfg.DraconicBaseArmor.Value;
            if (ArmorShadows) ua += FeatureCfg.ArmorOfShadows.Value;
            UnarmoredArmor = Mathf.Max(0f, ua);
            // Setting this to zero makes the next RefreshEquipment poll immediately instead of
            // waiting out the 0.25 s throttle.
            _eqNext = 0f;
        }

        static HitData.DamageModPair Pair(HitData.DamageType t) {
            return new HitData.DamageModPair { m_type = t, m_modifier = HitData.DamageModifier.Resistant };
        }

        public static void RefreshEquipment(Player p) {
            float now = Time.time;
            // Polling is throttled to once per 0.25 s of game time. A null player does not advance
            // the timer.
            if (now < _eqNext || p == null) return;
            _eqNext = now + 0.25f;
            ArmorCategory cat = ArmorCategory.None;
            // If the lookup throws, the category stays None, which counts as unarmored.
            try { cat = CharacterApi.WornArmorCategory(p); } catch { }
            WornCat = cat;
            // Robes count as unarmored, so they allow unarmored movement and exclude WearingArmor.
            Unarmored = cat == ArmorCategory.None || cat == ArmorCategory.Robes;
            Heavy = cat == ArmorCategory.Heavy;
            WearingArmor = !Unarmored;
        }

        public static float SpeedBonus() {
            float s = 0f;
            if (FastMovement && !Heavy) s += FeatureCfg.FastMovement.Value;
            // The bonuses add up. For example, fast_movement while not in heavy armour plus
            // unarmored movement at level 6 or above gives FastMovement + UnarmoredMove6, and the
            // biome bonus is added on top when InFavoredBiome is true.
            if (UnarmoredMove && Unarmored) s += Level >= 6 ? FeatureCfg.UnarmoredMove6.Value : FeatureCfg.UnarmoredMove.Value;
            if (InFavoredBiome) s += FeatureCfg.BiomeSpeed.Value;
            return s;
        }

        public static bool IsMeleeSkill(Skills.SkillType s) {
            switch (s) {
                case Skills.SkillType.Axes: case Skills.SkillType.Clubs:
                case Skills.SkillType.Knives: case Skills.SkillType.Spears:
                case Skills.SkillType.Polearms: case Skills.SkillType.Swords:
                case Skills.SkillType.Unarmed:
                    return true;
                default: return false;
            }
        }
        public static bool IsRangedSkill(Skills.SkillType s) { return s == Skills.SkillType.Bows || s == Skills.SkillType.Crossbows; }
        public static bool IsWeaponSkill(Skills.SkillType s) { return IsMeleeSkill(s) || IsRangedSkill(s); }

        /// <summary>
        /// Undead faction membership counts first. Otherwise a case-sensitive prefix match on the
        /// prefab name is used. Any exception gives false.
        /// </summary>
        public static bool IsUndead(Character c) {
            if (c == null) return false;
            try {
                if (c.GetFaction() == Character.Faction.Undead) return true;
                // undead outside the Undead faction, by prefab name prefix
                string n = Utils.GetPrefabName(c.gameObject);
                return n.StartsWith("Skeleton", StringComparison.Ordinal) || n.StartsWith("Draugr", StringComparison.Ordinal)
                    || n.StartsWith("Ghost", StringComparison.Ordinal) || n.StartsWith("Wraith", StringComparison.Ordinal);
            } catch { return false; }
        }
        /// <summary>
        /// Fiends are creatures of the Demon faction, and any exception gives false.
        /// </summary>
        public static bool IsUndeadOrFiend(Character c) {
            if (c == null) return false;
            try { return IsUndead(c) || c.GetFaction() == Character.Faction.Demon; } catch { return false; }
        }
        public static float Tier(int homeLevel) { return TenthWorld.Core.Scaling.TierScale(Level, homeLevel); }
    }
}
