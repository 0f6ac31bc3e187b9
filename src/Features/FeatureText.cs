/*
 * Builds the player-facing names and descriptions of class and race features from a static table
 * keyed by feature id. Each entry pairs a fixed name with a delegate that assembles its text only
 * when asked, so config values, the character's level and the dragon element choice are read at
 * that moment. TextOf runs the delegate and then swaps the key placeholders for the labels of the
 * bound keys, logging any exception and returning an empty string. ChoiceText describes single
 * picks separately, and small formatting helpers turn config multipliers and fractions into
 * percentages.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TenthWorld.Core;

namespace TenthWorld.Features
{
    /// <summary>
    /// Player-facing names and descriptions of class and race features.
    /// Numbers come from config, so the text matches the current settings
    /// rather than the defaults.
    /// </summary>
    internal static class FeatureText
    {
        /// <summary>
        /// Takes a fraction, not a multiplier: 0.15 becomes RoundToInt(15) and so "15%". Use this
        /// for config values that already hold the extra amount.
        /// </summary>
        private static string Pct(float f) { return Mathf.RoundToInt(f * 100f) + "%"; }
        /// <summary>
        /// Takes a multiplier above 1 and shows the part over 1: 1.25 gives (0.25 * 100) = 25, so
        /// "+25%". Rounding absorbs float noise, such as 1.1f - 1 giving 10.0000024, which still
        /// prints "+10%".
        /// </summary>
        private static string Bonus(float mult) { return "+" + Mathf.RoundToInt((mult - 1f) * 100f) + "%"; }
        /// <summary>
        /// Takes a multiplier below 1 and shows the part removed: 0.75 gives (1 - 0.75) * 100 = 25,
        /// so "25% less". Use this with damage-taken, stamina and noise multipliers.
        /// </summary>
        private static string Less(float mult) { return Mathf.RoundToInt((1f - mult) * 100f) + "% less"; }
        /// <summary>
        /// Without a current character (FeatureState.R null), level 1 is used. With one, the level
        /// is clamped to at least 1, so a level of 0 still reads as 1. Every level-based formula in
        /// the table therefore works from a value of 1 or more.
        /// </summary>
        private static int Lvl() { return Mathf.Max(1, FeatureState.R != null ? FeatureState.Level : 1); }
        /// <summary>
        /// Passes the clamped level and the entry's home value straight to Scaling.TierScale.
        /// Entries pass 1, 2 or 5 as home.
        /// </summary>
        private static float Tier(int home) { return Scaling.TierScale(Lvl(), home); }
        /// <summary>
        /// Scales a base power by the tier factor before handing it to Scaling.Describe together
        /// with the skill that governs it. For example, song_of_rest describes SongOfRestPower
        /// times Tier(2) against Blood Magic.
        /// </summary>
        private static string D(float power, int home, Skills.SkillType skill) { return Scaling.Describe(power * Tier(home), skill); }
        /// <summary>
        /// Picks the rage uses per long rest by level bracket and returns the count as text for
        /// insertion into the rage description.
        /// </summary>
        private static string RageUses()
        {
            int n = Lvl();
            // Brackets are checked from the top: level 4 fails n >= 6 but passes n >= 3, so
            // RageUsesLv3 is used. With no character, Lvl() gives 1, so RageUsesLv1 is shown.
            return (n >= 6 ? FeatureCfg.RageUsesLv6.Value : n >= 3 ? FeatureCfg.RageUsesLv3.Value : FeatureCfg.RageUsesLv1.Value).ToString();
        }
        /// <summary>
        /// Gives the chosen dragon element in lower case for use inside sentences. It is shared by
        /// the entries that mention the element.
        /// </summary>
        private static string Element()
        {
            // The choice is read only when a character exists. Otherwise e stays null and the
            // fallback applies.
            string e = FeatureState.R != null ? TenthWorld.Core.CharacterApi.GetChoice(FeatureState.R, "dragon_element") : null;
            // A missing or empty choice reads as "your element", so the sentence still makes
            // sense. A choice of "Fire" becomes "fire".
            return string.IsNullOrEmpty(e) ? "your element" : e.ToLowerInvariant();
        }

        /// <summary>
        /// The display name of a feature, or null if the id is unknown.
        /// </summary>
        public static string NameOf(string id)
        {
            Entry e;
            // A null id is looked up as "" because Dictionary throws on a null key. No entry has
            // that key, so the result is null, the same as for any unknown id.
            return Table.TryGetValue(id ?? "", out e) ? e.Name : null;
        }

        /// <summary>
        /// The shared key placeholders, filled in with the keys the player
        /// actually has bound.
        /// </summary>
        private static string Keys(string text)
        {
            // Skips the three key-label lookups when there is no text or no brace at all, which is
            // the case for most entries. Braces that match none of the three placeholders are left
            // untouched.
            if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0) return text;
            return text
                .Replace("{key1}", TenthWorld.UI.UiInput.KeyLabel(FeatureKey.Feature1))
                .Replace("{key2}", TenthWorld.UI.UiInput.KeyLabel(FeatureKey.Feature2))
                .Replace("{racial}", TenthWorld.UI.UiInput.KeyLabel(FeatureKey.Racial));
        }

        /// <summary>
        /// Returns null for an unknown id, the finished text for a known one, and an empty string
        /// when building the text throws. Callers can therefore tell "no such feature" from
        /// "feature whose description failed".
        /// </summary>
        public static string TextOf(string id)
        {
            Entry e;
            // The null id is mapped to "" for the same reason as in NameOf.
            if (!Table.TryGetValue(id ?? "", out e)) return null;
            // The delegate reads config, the character state and choices, and it builds key labels
            // through Keys. All of that sits inside this try, so one failing entry yields ""
            // instead of breaking the caller.
            try { return Keys(e.Text()); }
            catch (Exception ex) { TWLog.Debug("[Features] describing " + id + " failed: " + ex.Message); return ""; }
        }

        /// <summary>
        /// The null check comes first because ContainsKey throws on a null key. Unlike NameOf, this
        /// returns false rather than looking up "".
        /// </summary>
        public static bool Known(string id) { return id != null && Table.ContainsKey(id); }

        /// <summary>
        /// What a single pick of a feature choice means, in words, or null if
        /// there is nothing to say about it.
        /// </summary>
        public static string ChoiceText(string key, string value)
        {
            // Any exception while formatting, such as value being null in a branch that calls
            // ToLowerInvariant on it, is logged and ends in the null at the bottom.
            try
            {
                // Only three choice keys have text. Any other key, and any fighting style not
                // listed below, falls through to null.
                switch (key)
                {
                    case "fighting_style":
                        // String switch cases match exactly and are case-sensitive, so "defense"
                        // or "Great Weapon" match nothing and give null.
                        switch (value)
                        {
                            // Defense uses Less, so StyleDefense is a damage-taken multiplier
                            // below 1: 0.9 reads "10% less". The three offensive styles use Bonus,
                            // so their values are multipliers above 1.
                            case "Defense": return "Take " + Less(FeatureCfg.StyleDefense.Value) + " damage while wearing armor.";
                            case "GreatWeapon": return Bonus(FeatureCfg.StyleGreatWeapon.Value) + " damage with two-handed melee weapons.";
                            case "Archery": return Bonus(FeatureCfg.StyleArchery.Value) + " damage with bows and crossbows.";
                            case "Dueling": return Bonus(FeatureCfg.StyleDueling.Value) + " damage with a one-handed melee weapon and nothing in the other hand (a shield is fine).";
                        }
                        // Reached only for a fighting style value none of the cases match. The
                        // break leads to the null return.
                        break;
                    case "dragon_element":
                        // The same element word appears twice, lower-cased from the choice value.
                        // The acid note is added only when value is exactly "Acid", because this
                        // comparison is case-sensitive. The 50% figure is fixed text and not read
                        // from config.
                        return "Your breath weapon deals " + value.ToLowerInvariant() + " damage, and you take 50% less " + value.ToLowerInvariant() + " damage" + (value == "Acid" ? " (acid counts as poison)." : ".");
                    case "favored_biome":
                        // BiomeSpeed and BiomeStamina go through Pct, so they hold fractions: 0.1
                        // reads "10%". UiText.Pretty formats the raw biome value for display.
                        return "In the " + TenthWorld.UI.UiText.Pretty(value) + " you move " + Pct(FeatureCfg.BiomeSpeed.Value) + " faster and recover " + Pct(FeatureCfg.BiomeStamina.Value) + " more stamina.";
                }
            }
            catch (Exception e) { TWLog.Debug("[Features] describing choice " + key + " failed: " + e.Message); }
            // Reached for unknown keys, unmatched styles and caught exceptions alike.
            return null;
        }

        /// <summary>
        /// Ids are matched ordinally and case-sensitively. The texts mix three conventions for
        /// config values: Pct for fractions, Bonus for multipliers above 1 and Less for multipliers
        /// below 1. Bardic Song's Swiftness wraps a fraction as Bonus(1f + value), so 0.2 still
        /// prints "+20%". Trance divides 100 by TranceSpeed, so a speed of 2 reads "50%", and a
        /// speed of zero or below shows 100 instead of dividing by zero. Sneak Attack uses
        /// CeilToInt(level / 2), so level 5 gives 3 times SneakPower.
        /// </summary>
        private static readonly Dictionary<string, Entry> Table = new Dictionary<string, Entry>(StringComparer.Ordinal)
        {
            { "asi", new Entry {
                Name = "Ability Score Improvement",
                Text = () => "Spend an ability point on STR, DEX, CON or MAG." } },

            { "rage", new Entry {
                Name = "Rage",
                Text = () => "Press {key1} to rage for " + FeatureCfg.RageSeconds.Value + " s (" + RageUses() + " uses per long rest at your level). Melee hits deal +" + Mathf.RoundToInt(FeatureCfg.RageBonusMin.Value * 100f) + "-" + Mathf.RoundToInt(FeatureCfg.RageBonusMax.Value * 100f) + "% damage, growing with the skill of the weapon in your hand, and you take " + Less(FeatureCfg.RageIncoming.Value) + " blunt, slash and pierce damage." } },

            { "reckless_attack", new Entry {
                Name = "Reckless Attack",
                Text = () => "Press {key2} to toggle. Melee hits deal " + Bonus(FeatureCfg.RecklessDealt.Value) + " damage, but you take " + Bonus(FeatureCfg.RecklessTaken.Value) + " damage from everything." } },

            { "unarmored_defense_con", new Entry {
                Name = "Unarmored Defense",
                Text = () => "With no chest or leg armor: " + Pct(AbilityRules.UnarmoredReduction.Value) + " less damage taken and +" + Pct(AbilityRules.UnarmoredMelee.Value) + " melee damage. Clothing counts as unarmored; optional." } },

            { "danger_sense", new Entry {
                Name = "Danger Sense",
                Text = () => "Hits from an attacker more than " + FeatureCfg.DangerSenseRange.Value + " m away deal " + Less(FeatureCfg.DangerSenseMult.Value) + " damage." } },

            { "extra_attack", new Entry {
                Name = "Extra Attack",
                Text = () => "Your weapon attacks deal " + Bonus(FeatureCfg.ExtraAttackMult.Value) + " damage (Valheim has no second swing, so the extra attack is folded into the hit)." } },

            { "fast_movement", new Entry {
                Name = "Fast Movement",
                Text = () => "+" + Pct(FeatureCfg.FastMovement.Value) + " movement speed unless you wear heavy armor." } },

            { "bardic_song", new Entry {
                Name = "Bardic Song",
                Text = () => "Press {key1} to sing for " + FeatureCfg.SongSecondsMin.Value + "-" + FeatureCfg.SongSecondsMax.Value + " s (longer with Blood Magic); you have max(1, MAG modifier) songs per rest. Press {key2} to choose the song. Mockery: enemies within " + FeatureCfg.SongRange.Value + " m deal " + Less(FeatureCfg.MockeryDamage.Value) + " damage and move " + Less(FeatureCfg.MockerySpeed.Value) + ". Swiftness: allies within " + FeatureCfg.SongRange.Value + " m move " + Bonus(1f + FeatureCfg.SwiftnessSpeed.Value) + " faster and recover " + Bonus(1f + FeatureCfg.SwiftnessStamina.Value) + " more stamina." } },

            { "jack_of_all_trades", new Entry {
                Name = "Jack of All Trades",
                Text = () => "+" + Pct(FeatureCfg.JackOfAllTrades.Value) + " skill gain for every skill." } },

            { "song_of_rest", new Entry {
                Name = "Song of Rest",
                Text = () => "When your short rest ends, you and the allies within " + FeatureCfg.SongOfRestRange.Value + " m are healed for " + D(FeatureCfg.SongOfRestPower.Value, 2, Skills.SkillType.BloodMagic) + ". Rested lasts " + AbilityRules.RestedBonus.Value + " s longer." } },

            { "font_of_inspiration", new Entry {
                Name = "Font of Inspiration",
                Text = () => "Your Bardic Songs come back after a short rest, not only after a long one." } },

            { "blessed_healer", new Entry {
                Name = "Blessed Healer",
                Text = () => "Your healing spells restore " + Bonus(FeatureCfg.BlessedHealer.Value) + " more." } },

            { "turn_undead", new Entry {
                Name = "Turn Undead",
                Text = () => "Press {key1} (once per short rest): undead within " + FeatureCfg.TurnRange.Value + " m that fail a MAG save flee for " + FeatureCfg.TurnFleeMin.Value + "-" + FeatureCfg.TurnFleeMax.Value + " s (longer with Faith). The save gets harder with Faith." } },

            { "destroy_undead", new Entry {
                Name = "Destroy Undead",
                Text = () => "Turn Undead destroys weak undead (challenge rating " + FeatureCfg.DestroyUndeadMaxCr.Value + " or less) that fail their save: they take " + D(FeatureCfg.DestroyUndeadPower.Value, 5, Faith.Skill) + " radiant damage instead of fleeing." } },

            { "wild_growth", new Entry {
                Name = "Wild Growth",
                Text = () => "Press {key1}: spend " + AbilityRules.GrowthCost.Value + " spell points and every plant and sapling around you grows at once, and picked bushes are ripe again. Radius " + FeatureCfg.GrowthBaseRadius.Value + " m + " + FeatureCfg.GrowthPerSlot.Value + " m per unlocked spell level, " + Pct(FeatureCfg.GrowthMinFactor.Value) + "-100% of it by your Farming skill." } },

            { "druid_no_metal", new Entry {
                Name = "Nature's Taboo",
                Text = () => "Metal armor counts as non-proficient, reducing spell power and increasing attack/dodge stamina cost." } },

            { "improved_critical", new Entry {
                Name = "Improved Critical",
                Text = () => Pct(FeatureCfg.ImprovedCritChance.Value) + " of your weapon hits are critical hits dealing x" + FeatureCfg.CritMultiplier.Value + " damage." } },

            { "fighting_style", new Entry {
                Name = "Fighting Style",
                Text = () => "Defense: " + Less(FeatureCfg.StyleDefense.Value) + " damage taken while armored. Great Weapon: " + Bonus(FeatureCfg.StyleGreatWeapon.Value) + " with two-handed weapons. Archery: " + Bonus(FeatureCfg.StyleArchery.Value) + " with bows and crossbows. Dueling: " + Bonus(FeatureCfg.StyleDueling.Value) + " with a one-handed weapon and no weapon in the other hand." } },

            { "second_wind", new Entry {
                Name = "Second Wind",
                Text = () => "Press {key1} (once per short rest): heal " + D((FeatureCfg.SecondWindFlat.Value + FeatureCfg.SecondWindPerLevel.Value * Lvl()) * FeatureCfg.SecondWindMult.Value, 1, Skills.SkillType.Blocking) + " health. It scales with your Blocking skill." } },

            { "action_surge", new Entry {
                Name = "Action Surge",
                Text = () => "Press {key2} (once per short rest): for " + FeatureCfg.SurgeSeconds.Value + " s your attacks cost no stamina and deal " + Bonus(FeatureCfg.SurgeDamage.Value) + " damage." } },

            { "martial_arts", new Entry {
                Name = "Martial Arts",
                Text = () => "Your unarmed hits deal " + D(Lvl() >= 5 ? FeatureCfg.MartialPower5.Value : FeatureCfg.MartialPower1.Value, 1, Skills.SkillType.Unarmed) + " extra blunt damage, growing with your Unarmed skill." } },

            { "unarmored_defense_mag", new Entry {
                Name = "Unarmored Defense",
                Text = () => "Without chest armor (robes count as none) you gain armor equal to " + FeatureCfg.UnarmoredArmorPerMod.Value + " x (DEX + MAG modifiers)." } },

            { "unarmored_movement", new Entry {
                Name = "Unarmored Movement",
                Text = () => "+" + Pct(FeatureCfg.UnarmoredMove.Value) + " movement speed (+" + Pct(FeatureCfg.UnarmoredMove6.Value) + " at level 6) while you wear no armor." } },

            { "lay_on_hands", new Entry {
                Name = "Lay on Hands",
                Text = () => "Press {key1}: heal the ally under your crosshair within 5 m (or yourself) for " + D(FeatureCfg.LayPower.Value, 1, Faith.Skill) + " from a pool of " + Mathf.RoundToInt(FeatureCfg.LayPoolPerLevel.Value * Lvl()) + " health (" + Mathf.RoundToInt(FeatureCfg.LayPoolPerLevel.Value) + " per level) that a long rest refills. Also cures poison." } },

            { "divine_sense", new Entry {
                Name = "Divine Sense",
                Text = () => "Every " + FeatureCfg.SenseInterval.Value + " s you are told how many undead and fiends are within " + FeatureCfg.SenseRange.Value + " m." } },

            { "divine_smite", new Entry {
                Name = "Divine Smite",
                Text = () => "Press {key2}: spend " + AbilityRules.SmiteCost.Value + " spell points for " + AbilityRules.SmiteMin.Value + "-" + AbilityRules.SmiteMax.Value + " s of radiant melee hits (duration and power grow with Faith). Each hit adds " + D(FeatureCfg.SmiteBase.Value * AbilityRules.SmiteHitFraction.Value, 2, Faith.Skill) + " radiant damage, extra against undead and fiends, and x" + AbilityRules.SmiteStagger.Value + " stagger." } },

            { "aura_of_protection", new Entry {
                Name = "Aura of Protection",
                Text = () => "You and the players within " + FeatureCfg.AuraRange.Value + " m take " + FeatureCfg.AuraPerMag.Value + "% less damage per point of your MAG modifier." } },

            { "archery_mastery", new Entry {
                Name = "Archery Mastery",
                Text = () => "Bows and crossbows deal " + Bonus(FeatureCfg.ArcheryMastery.Value) + " damage." } },

            { "animal_companion", new Entry {
                Name = "Animal Companion",
                Text = () => "Press {key1}: tame the tameable creature under your crosshair within " + FeatureCfg.CompanionRange.Value + " m at once. It follows you and has +" + Pct(FeatureCfg.CompanionHpPerLevel.Value) + " health per level. Only one at a time (a new bond frees the old one); if it dies you cannot bond another until a long rest." } },

            { "favored_biome", new Entry {
                Name = "Favored Biome",
                Text = () => "In your favored biome you move " + Pct(FeatureCfg.BiomeSpeed.Value) + " faster and recover " + Pct(FeatureCfg.BiomeStamina.Value) + " more stamina." } },

            { "sneak_attack", new Entry {
                Name = "Sneak Attack",
                Text = () => "Knife, sword, bow or crossbow hits on a target that has not noticed you, or with an ally within " + FeatureCfg.SneakAllyRange.Value + " m of it, deal " + D(FeatureCfg.SneakPower.Value * Mathf.CeilToInt(Lvl() / 2f), 1, Skills.SkillType.Sneak) + " extra damage (every " + FeatureCfg.SneakCooldown.Value + " s at most). It grows with your Sneak skill." } },

            { "stealthy", new Entry {
                Name = "Stealthy",
                Text = () => "Sneak skill grows x" + FeatureCfg.StealthySkill.Value + " as fast, sneaking costs " + Less(FeatureCfg.StealthyStamina.Value) + " stamina and you make " + Less(FeatureCfg.StealthyNoise.Value) + " noise." } },

            { "cunning_action", new Entry {
                Name = "Cunning Action",
                Text = () => "Dodging costs " + Less(FeatureCfg.CunningDodge.Value) + " stamina." } },

            { "uncanny_dodge", new Entry {
                Name = "Uncanny Dodge",
                Text = () => "Once every " + FeatureCfg.UncannyCooldown.Value + " s a hit that lands deals " + Less(FeatureCfg.UncannyMult.Value) + " damage." } },

            { "draconic_resilience", new Entry {
                Name = "Draconic Resilience",
                Text = () => "Without chest armor you gain armor " + FeatureCfg.DraconicBaseArmor.Value + " + " + FeatureCfg.DraconicArmorPerCon.Value + " x CON modifier, +" + FeatureCfg.DraconicHpPerLevel.Value + " max health per level, and you take 50% less damage of your dragon element (" + Element() + ")." } },

            { "metamagic", new Entry {
                Name = "Metamagic",
                Text = () => "Press {key1} to cycle Off, Quickened, Twinned. You have " + FeatureCfg.SorceryPointsPerLevel.Value + " sorcery point(s) per level (long rest). Quickened (" + FeatureCfg.QuickenedCost.Value + " points): the spell has no wind-up. Twinned (spell level, at least " + FeatureCfg.TwinnedMinCost.Value + "): a single-target spell also hits a second target." } },

            { "elemental_affinity", new Entry {
                Name = "Elemental Affinity",
                Text = () => "Your spells of your dragon element (" + Element() + ") deal extra damage, more with a high MAG modifier." } },

            { "pact_familiar", new Entry {
                Name = "Pact Familiar",
                Text = () => "Press {key1} (once per short rest): call an infernal hound. It follows and fights for you, bites with fire, and has " + Scaling.Describe(( FeatureCfg.FamiliarHpBase.Value + FeatureCfg.FamiliarHpPerLevel.Value * Lvl()) * Tier(1), Skills.SkillType.BloodMagic) + " health. One at a time." } },

            { "pact_magic", new Entry {
                Name = "Pact Magic",
                Text = () => "Your spell slots come back after a short rest." } },

            { "eldritch_invocations", new Entry {
                Name = "Eldritch Invocations",
                Text = () => "Choose two invocations: Agonizing Blast, Repelling Blast, Devil's Sight or Armor of Shadows." } },

            { "agonizing_blast", new Entry {
                Name = "Agonizing Blast",
                Text = () => "Eldritch Blast adds your MAG modifier to its damage." } },

            { "repelling_blast", new Entry {
                Name = "Repelling Blast",
                Text = () => "Eldritch Blast pushes its target back." } },

            { "devils_sight", new Entry {
                Name = "Devil's Sight",
                Text = () => "You see in the dark, even in magical darkness (darkvision)." } },

            { "armor_of_shadows", new Entry {
                Name = "Armor of Shadows",
                Text = () => "Without chest armor you gain " + FeatureCfg.ArmorOfShadows.Value + " armor." } },

            { "arcane_mastery", new Entry {
                Name = "Arcane Mastery",
                Text = () => "Your damage spells hit harder." } },

            { "spellbook", new Entry {
                Name = "Spellbook",
                Text = () => "You learn more spells at level-up and by reading scrolls." } },

            { "arcane_recovery", new Entry {
                Name = "Arcane Recovery",
                Text = () => "Once a day, finishing a short rest gives back " + Mathf.RoundToInt(Lvl() * SpellPoints.ArcaneRecoveryPerLevel) + " spell points (your Wizard level)." } },

            { "versatile", new Entry {
                Name = "Versatile",
                Text = () => "+" + Pct(FeatureCfg.HumanSkillGain.Value) + " skill gain for every skill." } },

            { "darkvision", new Entry {
                Name = "Darkvision",
                Text = () => "You see in the dark: at night and indoors a soft light of " + FeatureCfg.DarkRange.Value + " m shows the way. Only you see it." } },

            { "fey_ancestry", new Entry {
                Name = "Fey Ancestry",
                Text = () => "You cannot be put to sleep, entranced or charmed." } },

            { "trance", new Entry {
                Name = "Trance",
                Text = () => "Your short rest takes " + (FeatureCfg.TranceSpeed.Value > 0 ? Mathf.RoundToInt(100f / FeatureCfg.TranceSpeed.Value) : 100) + "% of the time." } },

            { "dwarven_resilience", new Entry {
                Name = "Dwarven Resilience",
                Text = () => "You take 50% less poison damage." } },

            { "armor_unhindered", new Entry {
                Name = "Armor Unhindered",
                Text = () => "Armor never slows you down." } },

            { "stonecunning", new Entry {
                Name = "Stonecunning",
                Text = () => "Pickaxes deal " + Bonus(FeatureCfg.StoneDamage.Value) + " damage and the Pickaxes skill grows " + Bonus(FeatureCfg.StoneSkillGain.Value) + " faster. Exposed ore glows; buried silver glows after Bonemass." } },

            { "lucky", new Entry {
                Name = "Lucky",
                Text = () => Pct(FeatureCfg.LuckyChance.Value) + " of the hits against you simply miss (\"Lucky!\")." } },

            { "brave", new Entry {
                Name = "Brave",
                Text = () => "You cannot be frightened." } },

            { "gnome_cunning", new Entry {
                Name = "Gnome Cunning",
                Text = () => "You take " + Less(FeatureCfg.GnomeCunning.Value) + " fire, frost, lightning and spirit damage from monsters." } },

            { "relentless_endurance", new Entry {
                Name = "Relentless Endurance",
                Text = () => "Once per long rest a blow that would kill you leaves you with 1 health." } },

            { "savage_attacks", new Entry {
                Name = "Savage Attacks",
                Text = () => "+" + Pct(FeatureCfg.SavageChance.Value) + " critical hit chance with weapons; your critical hits deal x" + FeatureCfg.SavageMult.Value + " damage." } },

            { "infernal_legacy", new Entry {
                Name = "Infernal Legacy",
                Text = () => "You know Hellish Rebuke (see the spell list)." } },

            { "hellish_resistance", new Entry {
                Name = "Hellish Resistance",
                Text = () => "You take 50% less fire damage." } },

            { "draconic_ancestry", new Entry {
                Name = "Draconic Ancestry",
                Text = () => "You take 50% less " + Element() + " damage (acid counts as poison)." } },

            { "breath_weapon", new Entry {
                Name = "Breath Weapon",
                Text = () => "Press {racial} (once per short rest): breathe " + Element() + " in a " + FeatureCfg.BreathRange.Value + " m cone for " + D(Lvl() >= 6 ? FeatureCfg.BreathPower6.Value : FeatureCfg.BreathPower1.Value, 1, Skills.SkillType.ElementalMagic) + ". A Physical save halves it. Grows with Elemental Magic." } },

            { "stone_endurance", new Entry {
                Name = "Stone's Endurance",
                Text = () => "Once per short rest, a single hit of " + Pct(FeatureCfg.StoneEndThreshold.Value) + " of your max health or more is reduced by " + D(FeatureCfg.StoneEndPower.Value + FeatureCfg.StoneEndPerCon.Value * (FeatureState.R != null ? FeatureState.ConMod : 0), 1, Skills.SkillType.Blocking) + ". Grows with Blocking." } },

            { "powerful_build", new Entry {
                Name = "Powerful Build",
                Text = () => "+" + FeatureCfg.PowerfulBuild.Value + " carry weight." } },

            { "mountain_born", new Entry {
                Name = "Mountain Born",
                Text = () => "You take 50% less frost damage and Freezing weather is reduced to Cold. Gear is still needed to stay warm." } }
        };

        /// <summary>
        /// One row of the table. The display name is fixed, while the text is rebuilt on every
        /// call.
        /// </summary>
        private sealed class Entry
        {
            /// <summary>
            /// Returned as-is by NameOf. Keys is never applied to it, so it must not contain
            /// placeholders.
            /// </summary>
            public string Name;
            /// <summary>
            /// Invoked by TextOf on each request. It may read config, level and choices, may
            /// contain {key1}, {key2} or {racial}, and may throw, since TextOf catches and logs.
            /// </summary>
            public Func<string> Text;
        }
    }
}
