/*
 * Applies spell effects to combat and creature AI. SpellHandlers adds three damage-pipeline
 * callbacks. The outgoing one gives player hits the Hunter's Mark and Shillelagh bonuses and
 * breaks invisibility. The incoming one scales hits by the target's spell statuses and can trigger
 * Hellish Rebuke, and the final one passes the local player's damage to concentration.
 * SpellRuntime holds the mark and rebuke state these callbacks read, which Reset clears. Two
 * Harmony prefixes on BaseAI freeze or scare creatures with control statuses, and blind them to
 * invisible targets or from inside darkness.
 */
using System;
using HarmonyLib;
using TenthWorld.Core;
using TenthWorld.UI;
using UnityEngine;

namespace TenthWorld.Spells
{
    // Runtime state shared by the spell damage handlers.
    internal static class SpellRuntime
    {
        public static ZDOID MarkTarget = ZDOID.None; // Hunter's Mark target
        public static float MarkUntil;               // Hunter's Mark expiry
        public static CastCtx Rebuke;                // Hellish Rebuke cast (attacker resolved in the handler)
        public static CastCtx MarkCtx;

        /// <summary>
        /// Clears the mark and both cast contexts, so no mark bonus or rebuke outlives them.
        /// </summary>
        public static void Reset()
        {
            MarkTarget = ZDOID.None;
            MarkUntil = 0f;
            Rebuke = null;
            MarkCtx = null;
        }
    }

    internal static class SpellHandlers
    {
        /// <summary>
        /// The outgoing and incoming callbacks share priority 210; the concentration check is added
        /// at 500 as a final-stage hook.
        /// </summary>
        public static void Register()
        {
            DamagePipeline.AddOutgoing(210, "tw.spells.outgoing", Outgoing);
            DamagePipeline.AddIncoming(210, "tw.spells.incoming", Incoming);
            DamagePipeline.AddFinal(500, "tw.spells.concentration", Final);
        }

        // ----- outgoing: mark bonus, invisibility break, Shillelagh conversion -----
        private static void Outgoing(Player attacker, Character target, HitData hit)
        {
            // Hits with no damage neither break invisibility nor gain bonuses.
            if (hit.GetTotalDamage() <= 0f)
            {
                return;
            }

            SEMan am = attacker.GetSEMan();
            // Any damaging hit ends the attacker's invisibility before bonuses are added.
            if (am != null && am.HaveStatusEffect(SpellStatus.H_Invisible))
            {
                SpellStatus.Get(attacker, SpellStatus.H_Invisible)?.End();
            }

            // The mark bonus needs an unexpired mark on exactly this target. It is added to the
            // generic damage field, not to a typed one.
            if (!SpellRuntime.MarkTarget.IsNone() && Time.time < SpellRuntime.MarkUntil && target != null && target.GetZDOID() == SpellRuntime.MarkTarget)
            {
                SpellDef hunt = SpellEngine.Get("hunters_mark");
                // Bonus values come from the local character record; the attacker only supplies
                // the skill level.
                CharacterRecord rec = CharacterApi.Local;
                if (hunt != null && rec != null)
                {
                    hit.m_damage.m_damage += PassiveBonus(hunt, rec, attacker);
                }
            }

            // Club hits under Shillelagh swap strength scaling for magic: factor = (1 + c·MAG) /
            // (1 + c·STR), with each side at least 0.1. With c 0.04, MAG mod 3 and STR mod 1, that
            // gives 1.12 / 1.04 ≈ 1.08. The blunt bonus is added after scaling, so it is not
            // scaled.
            if (hit.m_skill == Skills.SkillType.Clubs && am != null && am.HaveStatusEffect(SpellStatus.H_Shillelagh))
            {
                CharacterRecord rec = CharacterApi.Local;
                if (rec != null)
                {
                    float c = CoreConfigStr();
                    float factor = Mathf.Max(0.1f, 1f + c * CharacterApi.Mod(rec, Stat.MAG)) / Mathf.Max(0.1f, 1f + c * CharacterApi.Mod(rec, Stat.STR));
                    DamagePipeline.Scale(hit, factor);
                    SpellDef shill = SpellEngine.Get("shillelagh");
                    if (shill != null)
                    {
                        hit.m_damage.m_blunt += PassiveBonus(shill, rec, attacker);
                    }

                    if (SpellUnlocks.Has(rec, "shillelagh", "stagger"))
                    {
                        hit.m_staggerMultiplier *= SpellTuning.Get("ShillelaghStaggerMultiplier");
                    }
                }
            }
        }

        /// <summary>
        /// The bonus comes from SpellMath.ValueFor, at the character's level and the player's level
        /// in the spell's skill; a null player counts as skill 0.
        /// </summary>
        private static float PassiveBonus(SpellDef def, CharacterRecord r, Player p)
        {
            float skill = p != null ? p.GetSkillLevel(SpellEngine.SkillTypeOf(def)) : 0f;
            return SpellMath.ValueFor(def, r, r.Level, skill, 0f, false, true);
        }

        private static float CoreConfigStr()
        {
            // Falls back to 0.04 per modifier point when the config entry is not bound.
            return CoreConfig.StrMeleeDamagePerMod != null ? CoreConfig.StrMeleeDamagePerMod.Value : 0.04f;
        }

        // ----- incoming multipliers -----
        private static void Incoming(Character target, HitData hit)
        {
            if (hit.GetTotalDamage() <= 0f)
            {
                return;
            }

            SEMan sem = target.GetSEMan();
            if (sem == null)
            {
                return;
            }

            if (hit.m_itemLevel == -31101) // Grasp marker: wet targets take the bonus
            {
                hit.m_damage.Modify(SpellAdditions.WetMultiplier(true, sem.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("Wet")), SpellTuning.Get("GraspWetBonus")));
                // Clearing the marker keeps the wet bonus from applying to the same hit twice.
                hit.m_itemLevel = 0;
            }

            // With no statuses, the multipliers below are skipped, but the grasp marker above is
            // still handled.
            if (sem.GetStatusEffects().Count == 0)
            {
                return;
            }

            // Status multipliers compound: 0.8 from Shield of Faith and 0.9 from Barkskin give
            // 0.72 on every damage type.
            float mult = 1f;
            if (sem.HaveStatusEffect(SpellStatus.H_ShieldOfFaith))
            {
                mult *= SpellCfg.ShieldOfFaithIncoming.Value;
            }

            if (sem.HaveStatusEffect(SpellStatus.H_Barkskin))
            {
                mult *= SpellCfg.BarkskinIncoming.Value;
            }

            if (sem.HaveStatusEffect(SpellStatus.H_FaerieFire))
            {
                mult *= SpellCfg.FaerieFireIncoming.Value;
            }

            SE_TW_Guided guided = SpellStatus.Get(target, SpellStatus.H_Guided) as SE_TW_Guided;
            // A guiding bolt mark is used up by the first damaging hit it boosts.
            if (guided != null && !guided.IsDone())
            {
                mult *= 1f + SpellCfg.GuidingBoltBonus.Value;
                (SpellStatus.Get(target, SpellStatus.H_Guided) as SE_TW_Guided)?.Consume();
            }

            SE_TW asleep = SpellStatus.Get(target, SpellStatus.H_Asleep);
            // A sleeping target with a positive Param takes the ambush multiplier, and its sleep
            // status is ended.
            if (asleep != null && !asleep.IsDone() && asleep.Param > 0 && hit.GetTotalDamage() > 0f)
            {
                mult *= SpellTuning.Get("SleepAmbushMultiplier");
                asleep.End();
            }

            if (!Mathf.Approximately(mult, 1f))
            {
                hit.m_damage.Modify(mult);
            }

            // Corrosion applies on top of the multipliers above, and only to blunt, slash and
            // pierce; a bonus of 0.25 makes them ×1.25.
            if (sem.HaveStatusEffect(SpellStatus.H_Corroded))
            {
                float cm = 1f + SpellCfg.AcidCorrodeBonus.Value;
                hit.m_damage.m_blunt *= cm;
                hit.m_damage.m_slash *= cm;
                hit.m_damage.m_pierce *= cm;
            }

            // Rebuke is resolved only when the damaged character is this client's player.
            if (target == Player.m_localPlayer && sem.HaveStatusEffect(SpellStatus.H_Rebuke))
            {
                TriggerRebuke(target as Player, hit);
            }
        }

        private static void TriggerRebuke(Player p, HitData hit)
        {
            Character attacker = hit.GetAttacker();
            // No rebuke against the player itself, a non-enemy or a missing attacker, or when no
            // rebuke cast is stored.
            if (attacker == null || attacker == p || !BaseAI.IsEnemy(p, attacker) || SpellRuntime.Rebuke == null)
            {
                return;
            }

            CastCtx c = SpellRuntime.Rebuke;
            float dmg = SpellMath.Damage(c, 0f);
            // The hit is centred on the attacker and points from the player towards it. A
            // successful save halves it before attack modifiers are applied.
            HitData h = SpellMath.MakeHit(c, c.S.DamageType, dmg, attacker.GetCenterPoint(), attacker.transform.position - p.transform.position, 0f);
            if (SpellMath.TargetSaves(c, attacker))
            {
                SpellMath.ScaleHit(h, 0.5f);
            }

            SpellMath.ApplyAttackMods(c, h);
            attacker.Damage(h);
            SpellFx.OneShot("fx_fenring_flames", attacker.transform.position);
            UiHint("Hellish Rebuke!");
        }

        private static void Final(Character target, HitData hit, ref float totalDamage)
        {
            // Only positive damage to the local player reaches concentration.
            if (totalDamage <= 0f || target != Player.m_localPlayer)
            {
                return;
            }

            Concentration.OnLocalDamage(target as Player, totalDamage);
        }

        internal static void UiHint(string text)
        {
            // Notification failures are swallowed, so a UI problem cannot abort the damage handler
            // that called it.
            try
            {
                UiApi.Notify(text);
            }
            catch
            {
            }
        }
    }

    // Held, asleep or incapacitated creatures stand still; frightened ones flee from the
    // closest player.
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateAI))]
    internal static class Patch_BaseAI_UpdateAI
    {
        /// <summary>
        /// Returning true lets the original UpdateAI run; returning false skips it with __result
        /// set to false.
        /// </summary>
        private static bool Prefix(BaseAI __instance, float dt, ref bool __result)
        {
            try
            {
                Character c = __instance.m_character;
                if (c == null)
                {
                    return true;
                }

                SEMan sem = c.GetSEMan();
                // Creatures with no statuses go straight to the normal AI.
                if (sem == null || sem.GetStatusEffects().Count == 0)
                {
                    return true;
                }

                ZNetView nv = __instance.m_nview;
                // Only the client that owns the creature's network view overrides its AI.
                if (nv == null || !nv.IsValid() || !nv.IsOwner())
                {
                    return true;
                }

                if (sem.HaveStatusEffect(SpellStatus.H_Held) || sem.HaveStatusEffect(SpellStatus.H_Asleep) || sem.HaveStatusEffect(SpellStatus.H_Incap))
                {
                    __instance.StopMoving();
                    c.SetRun(false);
                    __result = false;
                    return false;
                }

                if (sem.HaveStatusEffect(SpellStatus.H_Frightened))
                {
                    // Frightened creatures flee from the nearest player within 60 m; with no
                    // player in range, they act normally.
                    Player closest = Player.GetClosestPlayer(c.transform.position, 60f);
                    if (closest != null)
                    {
                        __instance.Flee(dt, closest.transform.position);
                        __result = false;
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // After an exception, the original AI runs.
                TWLog.Debug("[Spells] AI patch failed: " + ex.Message);
            }

            return true;
        }
    }

    // Invisible targets can't be seen; a creature standing in darkness sees no farther than 3 m.
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSeeTarget), new Type[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Character) })]
    internal static class Patch_BaseAI_CanSeeTarget
    {
        // Harmony binds me and target by name to the original method's parameters.
        private static bool Prefix(Transform me, Character target, ref bool __result)
        {
            try
            {
                if (target == null || me == null)
                {
                    return true;
                }

                if (IsInvisible(target))
                {
                    __result = false;
                    return false;
                }

                // The darkness test uses the viewer's position: a creature inside a zone still
                // sees targets within 3 m. The count check skips the zone scan when there are no
                // zones.
                if (SpellFx.Dark.Count > 0 && SpellFx.InDarkness(me.position) && Vector3.Distance(me.position, target.transform.position) > 3f)
                {
                    __result = false;
                    return false;
                }
            }
            catch (Exception ex)
            {
                TWLog.Debug("[Spells] sight patch failed: " + ex.Message);
            }

            return true;
        }

        internal static bool IsInvisible(Character c)
        {
            ZNetView nv = c.m_nview;
            // Invisibility is read from the target's ZDO value rather than its status list, so
            // every client that has the ZDO can evaluate it.
            return nv != null && nv.IsValid() && nv.GetZDO().GetInt("TW_invis", 0) != 0;
        }
    }
}
