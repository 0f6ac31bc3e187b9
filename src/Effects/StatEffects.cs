/*
 * Applies the local confirmed character's ability modifiers to gameplay: outgoing damage goes
 * through a DamagePipeline outgoing hook, and Harmony patches on Player adjust max HP via the food
 * total, carry weight, attack and dodge stamina and skill gain, while a Trader patch discounts
 * prices by MAG. Every hook first checks for the local player or a local character, then calls
 * StatEffects.Rec(), which returns null for a missing or unconfirmed record, so those players keep
 * the game's own values. Modifiers are read live through CharacterApi.Mod and CoreConfig on each
 * call. Each Harmony patch body catches and logs its exceptions instead of throwing into the
 * game's call.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using TenthWorld.Core;

namespace TenthWorld.Effects
{
    // Stat consequences.
    //
    // All of this is client-local - it reads the local record only and adds no serialized
    // Player field. Only a confirmed character gets any effect.
    internal static class StatEffects
    {
        /// <summary>
        /// CoreModule.Init calls this once, behind its _initialised guard, so the outgoing hook is
        /// added a single time with priority 10 under the id "tw.stats.outgoing".
        /// </summary>
        internal static void Register()
        {
            // Per-hit damage scaling routes through DamagePipeline's outgoing layer.
            DamagePipeline.AddOutgoing(10, "tw.stats.outgoing", OutgoingDamage);
        }

        /// Returns the record ONLY when it is a real confirmed character.
        internal static CharacterRecord Rec()
        {
            // An unconfirmed record is treated as no character, so every effect below stays off
            // during creation.
            var r = CharacterStore.Local;
            return (r != null && r.Confirmed) ? r : null;
        }

        // STR vs DEX side for OUTGOING damage only. This gates DAMAGE, not weapon handling.
        internal static bool IsStrSkill(Skills.SkillType s)
        {
            // A skill in neither this list nor IsDexSkill's gets no ability scaling in
            // OutgoingDamage; its multiplier stays 1 before the proficiency check.
            switch (s)
            {
                case Skills.SkillType.Swords:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Spears:
                case Skills.SkillType.Unarmed:
                    return true;
                default:
                    return false;
            }
        }

        internal static bool IsDexSkill(Skills.SkillType s)
        {
            switch (s)
            {
                case Skills.SkillType.Bows:
                case Skills.SkillType.Knives:
                case Skills.SkillType.Crossbows:
                    return true;
                default:
                    return false;
            }
        }

        /// Whether `def` is proficient with `skill` - the class's explicit weapon list.
        /// Non-weapon skills always count as proficient.
        internal static bool IsSkillProficient(ClassDef def, Skills.SkillType skill)
        {
            // An unknown class (null def) is treated as proficient, so no penalty applies.
            if (def == null) return true;
            if (!ClassData.IsWeaponSkill(skill)) return true;          // rank skills are not weapons
            // Proficiency is plain membership in the class's WeaponSkills array.
            return Array.IndexOf(def.WeaponSkills, skill) >= 0;
        }

        /// <summary>
        /// Example with a per-mod setting of 0.05: STR mod +3 on a sword gives 1 + 0.15 = 1.15.
        /// With a per-mod setting of 0.2 and mod -5, it gives 0, which the floor raises to 0.1.
        /// </summary>
        private static void OutgoingDamage(Player attacker, Character target, HitData hit)
        {
            var r = Rec();
            if (r == null) return;

            var skill = hit.m_skill;
            // Starting at 1 makes the result a multiplier, so a zero modifier leaves damage
            // unchanged.
            float mod = 1f;
            if (IsStrSkill(skill))
                mod += CoreConfig.StrMeleeDamagePerMod.Value * CharacterApi.Mod(r, Stat.STR);
            else if (IsDexSkill(skill))
                mod += CoreConfig.DexRangedDamagePerMod.Value * CharacterApi.Mod(r, Stat.DEX);

            // Floor at 10% damage.
            if (mod < 0.1f) mod = 0.1f;

            // Non-proficiency scales damage down; non-weapon skills are never penalized
            // (IsSkillProficient returns true for them).
            var def = ClassData.Get(r.Class);
            // The penalty multiplies after the 10% floor, so the final value can fall below 0.1;
            // for example, 0.1 with a 0.5 penalty gives 0.05.
            if (!IsSkillProficient(def, skill))
                mod *= CoreConfig.NonProfWeaponDamage.Value;

            // Approximately avoids a Scale call for hits that net out to no change, including
            // float near-misses.
            if (!Mathf.Approximately(mod, 1f))
                DamagePipeline.Scale(hit, mod);
        }

        internal static float DexStaminaDelta()
        {
            var r = Rec();
            // The sign is flipped so a positive DEX mod lowers the stamina modifier; for example,
            // mod +2 with a per-mod setting of 0.05 gives -0.1.
            return r == null ? 0f : -CoreConfig.DexStaminaPerMod.Value * CharacterApi.Mod(r, Stat.DEX);
        }

        /// The flat stamina penalty for wearing non-proficient armor.
        internal static float ArmorStaminaDelta(Player p)
        {
            if (Rec() == null) return 0f;
            bool ok = ArmorClassifier.IsLocalProficientCached(p);
            // ArmorFit's setting takes precedence when it exists; only a null
            // ArmorFit.StaminaPenalty falls back to CoreConfig.NonProfArmorStamina.
            return ok ? 0f : (ArmorFit.StaminaPenalty?.Value ?? CoreConfig.NonProfArmorStamina.Value);
        }

        /// Keeps stamina modifiers at or above -0.9.
        internal static float Clamp(float modifier)
        {
            // The floor stops the summed modifier from reaching -1 or lower, however high DEX
            // gets.
            return Mathf.Max(-0.9f, modifier);
        }
    }

    // The max-HP bonus - added to the food total, local player only.
    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    internal static class Patch_Player_GetTotalFoodValue
    {
        /// <summary>
        /// hp is the game's food hp total; the bonus is added to it, so it reaches max HP through
        /// the same sum the game already uses.
        /// </summary>
        private static void Postfix(Player __instance, ref float hp)
        {
            try
            {
                // Remote Player instances run this method on this client too, and they are skipped
                // because the record describes only the local character.
                if (__instance != Player.m_localPlayer) return;
                var r = StatEffects.Rec();
                if (r == null) return;
                var def = ClassData.Get(r.Class);
                if (def == null) return;

                // Level, the class hit die, the CON mod and HpPerLevelScale all feed
                // DndMath.MaxHpBonus, so the bonus follows level-ups and ASI spends without any
                // stored value.
                hp += Rules.DndMath.MaxHpBonus(
                    r.Level, def.HitDie, CharacterApi.Mod(r, Stat.CON),
                    CoreConfig.HpPerLevelScale.Value);
            }
            catch (Exception e) { TWLog.Error("[Stats] max HP postfix failed: " + e.Message); }
        }
    }

    // carry weight
    [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
    internal static class Patch_Player_GetMaxCarryWeight
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            try
            {
                if (__instance != Player.m_localPlayer) return;
                var r = StatEffects.Rec();
                if (r == null) return;
                // The change is linear in the STR mod, so a negative mod reduces capacity.
                __result += CoreConfig.StrCarryPerMod.Value * CharacterApi.Mod(r, Stat.STR);
                // Clamp at zero; for example, a 300 base with a per-mod setting of 100 and a mod
                // of -5 gives -200, which becomes 0.
                if (__result < 0f) __result = 0f;
            }
            catch (Exception e) { TWLog.Error("[Stats] carry postfix failed: " + e.Message); }
        }
    }

    // attack stamina
    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentAttackStaminaModifier))]
    internal static class Patch_Player_AttackStamina
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            try
            {
                if (__instance != Player.m_localPlayer) return;
                // The clamp runs after the DEX and armor deltas are both added to the game's
                // modifier, so the floor limits the combined value and a DEX bonus can offset an
                // armor penalty.
                __result = StatEffects.Clamp(__result
                    + StatEffects.DexStaminaDelta() + StatEffects.ArmorStaminaDelta(__instance));
            }
            catch (Exception e) { TWLog.Error("[Stats] attack stamina postfix failed: " + e.Message); }
        }
    }

    // dodge stamina
    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentDodgeStaminaModifier))]
    internal static class Patch_Player_DodgeStamina
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            try
            {
                if (__instance != Player.m_localPlayer) return;
                // Same composition as attack stamina, so dodging and attacking share one DEX and
                // armor rule.
                __result = StatEffects.Clamp(__result
                    + StatEffects.DexStaminaDelta() + StatEffects.ArmorStaminaDelta(__instance));
            }
            catch (Exception e) { TWLog.Error("[Stats] dodge stamina postfix failed: " + e.Message); }
        }
    }

    // run / jump / block stamina - currently no adjustment.
    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentRunStaminaModifier))]
    internal static class Patch_Player_RunStamina
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            // Returns without touching __result, so run stamina keeps the game's value for every
            // player.
            try { if (__instance != Player.m_localPlayer) return; }
            catch (Exception e) { TWLog.Error("[Stats] run stamina postfix failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentJumpStaminaModifier))]
    internal static class Patch_Player_JumpStamina
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            // As with run stamina, jump stamina is left at the game's value.
            try { if (__instance != Player.m_localPlayer) return; }
            catch (Exception e) { TWLog.Error("[Stats] jump stamina postfix failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentBlockStaminaModifier))]
    internal static class Patch_Player_BlockStamina
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            // Block stamina is likewise left at the game's value.
            try { if (__instance != Player.m_localPlayer) return; }
            catch (Exception e) { TWLog.Error("[Stats] block stamina postfix failed: " + e.Message); }
        }
    }

    // Skill gain multiplier, local player only.
    [HarmonyPatch(typeof(Player), nameof(Player.RaiseSkill))]
    internal static class Patch_Player_RaiseSkill
    {
        /// <summary>
        /// As a prefix, this scales value before the game applies the skill raise, so the
        /// multiplier affects the stored progress directly.
        /// </summary>
        private static void Prefix(Player __instance, Skills.SkillType skill, ref float value)
        {
            try
            {
                if (__instance != Player.m_localPlayer) return;
                var r = StatEffects.Rec();
                if (r == null) return;
                // The non-proficiency skill-gain penalty rides the same multiplier lookup.
                bool prof = StatEffects.IsSkillProficient(ClassData.Get(r.Class), skill);
                // The proficiency result and the non-proficiency gain setting both go to
                // SkillData.XpMultiplier, whose return value multiplies the raise.
                value *= SkillData.XpMultiplier(r.Class, skill, prof,
                    CoreConfig.NonProfWeaponSkillGain.Value);
            }
            catch (Exception e) { TWLog.Error("[Stats] skill gain prefix failed: " + e.Message); }
        }
    }

    // MAG = Bargaining: the vendor discount.
    [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
    internal static class Patch_Trader_GetAvailableItems
    {
        // Clones are cached keyed by the ORIGINAL TradeItem's reference: mutating the trader's
        // own TradeItems in place would ACCUMULATE the discount on every re-open.
        private static readonly Dictionary<Trader.TradeItem, Trader.TradeItem> Clones =
            new Dictionary<Trader.TradeItem, Trader.TradeItem>();

        /// <summary>
        /// Example with a per-MAG setting of 0.02: mod +3 gives a discount of 0.06 and a factor of
        /// 0.94. With a 0.1 limit, mod +8 would give 0.16, which is clamped to 0.1, so the factor
        /// is 0.9. Negative mods raise prices, bounded by the same limit.
        /// </summary>
        internal static float PriceFactor()
        {
            var r = StatEffects.Rec();
            if (r == null) return 1f;
            // Clamped by an explicit discount limit, both ways.
            float limit = CoreConfig.TraderDiscountLimit.Value;
            float disc = Mathf.Clamp(CoreConfig.TraderDiscountPerMag.Value
                * CharacterApi.Mod(r, Stat.MAG), -limit, limit);
            return 1f - disc;
        }

        private static void Postfix(ref List<Trader.TradeItem> __result)
        {
            try
            {
                // A null or empty list, or no local player, passes through unchanged.
                if (__result == null || __result.Count == 0 || Player.m_localPlayer == null) return;
                float f = PriceFactor();
                // A neutral factor returns the trader's own list, so no clones are made.
                if (Mathf.Approximately(f, 1f)) return;

                var discounted = new List<Trader.TradeItem>(__result.Count);
                foreach (var t in __result)
                {
                    Trader.TradeItem clone;
                    // A clone is created on the first sight of each original TradeItem and reused
                    // on every later open.
                    if (!Clones.TryGetValue(t, out clone))
                    {
                        // Field-by-field clone keyed to the original instance - the price is
                        // assigned below from the original only, so nothing can accumulate.
                        clone = new Trader.TradeItem
                        {
                            m_prefab = t.m_prefab,
                            m_stack = t.m_stack,
                            m_requiredGlobalKey = t.m_requiredGlobalKey,
                            m_levelUpEffect = t.m_levelUpEffect,
                            m_buyPlayerEffects = t.m_buyPlayerEffects,
                            m_icon = t.m_icon,
                            m_name = t.m_name,
                            m_tooltip = t.m_tooltip,
                            m_buyKey = t.m_buyKey,
                            m_incrementKey = t.m_incrementKey,
                            m_incrementAmount = t.m_incrementAmount
                        };
                        Clones[t] = clone;
                    }
                    // Prices of zero or below are kept as they are. A positive price is rounded
                    // and floored at 1, so a discount never makes an item free: 10 × 0.94 = 9.4
                    // becomes 9, and 1 × 0.9 becomes 1.
                    clone.m_price = t.m_price <= 0 ? t.m_price
                        : Mathf.Max(1, Mathf.RoundToInt(t.m_price * f));
                    discounted.Add(clone);
                }
                // The caller gets the clones, while the trader's stored TradeItems keep their
                // original prices.
                __result = discounted;
            }
            catch (Exception e) { TWLog.Error("[Trader] discount postfix failed: " + e.Message); }
        }
    }
}
