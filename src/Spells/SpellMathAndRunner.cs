/*
 * Turns a spell definition and a caster into numbers and hits, and drives spell work that runs
 * over time. A CastCtx carries one cast's caster, record, spell, modifiers, skill and DC.
 * SpellMath reads it to get power from SpellPower, scales that by skill, casting modifier, armor
 * fit and class bonuses, and builds HitData with the matching damage type. SpellRunner is one
 * persistent MonoBehaviour whose Update ticks effects, runs delayed jobs, and ticks zones,
 * concentration, haste and summons each frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using TenthWorld.Core;
using TenthWorld.Rules;
using TenthWorld.Effects;

namespace TenthWorld.Spells
{
    /// <summary>
    /// Built for each cast and passed to SpellMath. The derived properties read S and R on every
    /// access, so they follow later changes to those fields.
    /// </summary>
    internal sealed class CastCtx
    {
        public Player P; public CharacterRecord R; public SpellDef S;
        public int Slot;
        public bool Free;
        public bool Landed;
        internal bool Finished;
        internal bool Trained;
        public int Dc, MagMod, ConMod, Prof;
        public float Skill, FocusScale = 1f;
        public int Nonce;
        public float Range => SpellGeometry.Range(S, R);
        public float Radius => SpellGeometry.Radius(S, R);
        public Skills.SkillType SkillType => SpellEngine.SkillTypeOf(S.Skill);
        /// <summary>
        /// Tier is just FocusScale, which defaults to 1 and is passed to Power as the tier scale.
        /// </summary>
        public float Tier => FocusScale;
        public float Duration => Dur(S.Duration);
        /// <summary>
        /// Durations scale with skill only. Skill 50 gives 0.6 + 0.4 × 0.5 = 0.8, so a 10 s base
        /// lasts 8 s, and skill 0 gives 6 s.
        /// </summary>
        public float Dur(float baseSeconds) => baseSeconds * SpellPower.DurationFactor(Skill);
    }

    // ----------------------------------------------------------------------
    // Per-cast values: power from SpellPower, scaled by the caster's skill,
    // casting modifier, armor fit and, for damage, class bonuses.
    // ----------------------------------------------------------------------
    internal static class SpellMath
    {
        public static float TierScale(SpellDef s, int characterLevel) =>
            Scaling.TierScale(characterLevel, Scaling.HomeLevelForSpellLevel(s != null ? s.Level : 1));

        public static float Power(CastCtx c, float extraFlat = 0f) =>
            SpellPower.Power(c.S, extraFlat, c.MagMod, Scaling.PowerPerPoint(c.S.Level), c.Tier);

        public static float MagFactor(int magMod) => SpellPower.MagFactor(magMod, SpellCfg.MagPerMod.Value);
        public static float MagFactor(CastCtx c) => MagFactor(c.MagMod);

        /// <summary>
        /// Multiplies power by the spread skill factor, the casting-modifier factor and the armor
        /// multiplier. The class bonus is added only when damage is true, so healing never gets it.
        /// </summary>
        public static float Scale(CastCtx c, float power, bool damage)
        {
            float v = power * Scaling.Spread(Scaling.Factor(c.Skill)) * MagFactor(c);
            v *= ArmorFit.SpellMultiplier(c.P);
            if (damage) v *= ClassDamageBonus(c.R, c.MagMod, c.S.DamageType);
            return v;
        }

        /// <summary>
        /// A null record gives 1. The sorcerer bonus is clamped to at least 1, so a negative
        /// modifier cannot lower damage. With a modifier of 3 and a per-mod setting of 0.05, the
        /// bonus is 1.15.
        /// </summary>
        public static float ClassDamageBonus(CharacterRecord r, int magMod, DndDamage type)
        {
            float bonus = 1f;
            if (r == null) return bonus;
            if (r.Class == ClassId.Wizard && CharacterApi.HasFeature(r, "arcane_mastery"))
                bonus *= SpellCfg.ArcaneMasteryMult.Value;
            if (r.Class == ClassId.Sorcerer && CharacterApi.HasFeature(r, "elemental_affinity") && ElementMatches(CharacterApi.GetChoice(r, "dragon_element"), type))
                bonus *= Mathf.Max(1f, 1f + magMod * SpellCfg.ElementalAffinityPerMod.Value);
            return bonus;
        }

        public static float ClassDamageBonus(CastCtx c, DndDamage type) => ClassDamageBonus(c.R, c.MagMod, type);

        /// <summary>
        /// The same value for an arbitrary record, level and skill — for
        /// previews. Pass damage:false to leave out the class damage bonus and
        /// spread:true to apply the skill spread.
        /// </summary>
        public static float ValueFor(SpellDef s, CharacterRecord r, int level, float skillLevel, float extraFlat = 0f, bool damage = true, bool spread = false)
        {
            if (s == null || r == null) return 0f;
            int mag = CharacterApi.Mod(r, Stat.MAG);
            // Previews take the tier from SpellFocus for the local player rather than a cast's
            // FocusScale, and use the armor preview multiplier rather than the live one.
            float power = SpellPower.Power(s, extraFlat, mag, Scaling.PowerPerPoint(s.Level), SpellFocus.TierScale(Player.m_localPlayer, r, s, level));
            float strip = spread ? Scaling.Spread(Scaling.Factor(skillLevel)) : Scaling.Factor(skillLevel);
            float v = power * strip * MagFactor(mag) * ArmorFit.PreviewMultiplier(r);
            if (damage) v *= ClassDamageBonus(r, mag, s.DamageType);
            return v;
        }

        /// <summary>
        /// Evaluates at skill 100, with no extra flat points and no spread.
        /// </summary>
        public static float FullPowerFor(SpellDef s, CharacterRecord r, int level, bool damage = true) =>
            ValueFor(s, r, level, 100f, 0f, damage);

        /// <summary>
        /// Compares the stored choice exactly and case-sensitively. Damage types outside these
        /// five, such as Thunder or Radiant, never match.
        /// </summary>
        public static bool ElementMatches(string element, DndDamage type)
        {
            if (string.IsNullOrEmpty(element)) return false;
            switch (type)
            {
                case DndDamage.Fire: return element == "Fire";
                case DndDamage.Cold: return element == "Cold";
                case DndDamage.Lightning: return element == "Lightning";
                case DndDamage.Poison: return element == "Poison";
                case DndDamage.Acid: return element == "Acid";
                default: return false;
            }
        }

        public static float Damage(CastCtx c, float extraFlat = 0f) => Scale(c, Power(c, extraFlat), true);
        public static float Healing(CastCtx c) => Scale(c, Power(c), false);

        public static bool TargetSaves(CastCtx c, Character target)
        {
            if (c.S.Save == SaveType.None || target == null) return false;
            return TargetSaves(c.Dc, target);
        }

        /// <summary>
        /// If the save bonus cannot be read, it counts as 0. A random value below the save chance
        /// means the target saves, so a chance of 0.3 succeeds about 30% of the time.
        /// </summary>
        public static bool TargetSaves(int dc, Character target)
        {
            int bonus = 0;
            try { bonus = ChallengeRatings.SaveBonus(target); } catch { }
            return UnityEngine.Random.value < DndMath.SaveChance(dc, bonus);
        }

        public static float SaveChance(int dc, Character target)
        {
            int bonus = 0;
            try { bonus = ChallengeRatings.SaveBonus(target); } catch { }
            return DndMath.SaveChance(dc, bonus);
        }

        // Duration and DC packed into one float; durations are clamped to 99999 s.
        public static float Pack(float duration, int dc) =>
            Mathf.Max(0, dc) * 100000f + Mathf.Clamp(duration, 0f, 99999f);
        /// <summary>
        /// Reverses Pack. For example, Pack(30, 14) gives 1,400,030, which splits back into dc 14
        /// and duration 30. The clamp in Pack keeps the duration below 100000, so it stays out of
        /// the dc part.
        /// </summary>
        public static void Unpack(float packed, out float duration, out int dc)
        {
            dc = (int)(packed / 100000f);
            duration = packed - dc * 100000f;
        }

        public static HitData MakeHit(CastCtx c, DndDamage type, float amount, Vector3 point, Vector3 dir, float push = 0f)
        {
            var hit = new HitData();
            hit.m_point = point;
            hit.m_dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
            hit.m_skill = c.SkillType;
            hit.m_skillRaiseAmount = 0f;                 // no skill raise from the hit
            hit.m_skillLevel = c.Skill;
            hit.m_ranged = true;
            hit.m_dodgeable = false;
            hit.m_blockable = false;
            hit.m_pushForce = push;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.SetAttacker(c.P);
            SetDamage(ref hit.m_damage, type, amount, ref hit.m_pushForce);
            return hit;
        }

        /// <summary>
        /// Writes the amount into the one field for the type and leaves the other fields as they
        /// were. Only Thunder touches push, and only when no push was given.
        /// </summary>
        public static void SetDamage(ref HitData.DamageTypes d, DndDamage type, float amount, ref float push)
        {
            switch (type)
            {
                case DndDamage.Fire: d.m_fire = amount; break;
                case DndDamage.Cold: d.m_frost = amount; break;
                case DndDamage.Lightning: d.m_lightning = amount; break;
                case DndDamage.Poison: d.m_poison = amount; break;
                case DndDamage.Bludgeoning: d.m_blunt = amount; break;
                case DndDamage.Piercing: d.m_pierce = amount; break;
                case DndDamage.Slashing: d.m_slash = amount; break;
                case DndDamage.Radiant:
                    // RadiantTrueShare as true damage, which resistances cannot
                    // touch; the rest as spirit damage.
                    float f = Mathf.Clamp01(SpellCfg.RadiantTrueShare.Value);
                    // Example: with a share of 0.25, 40 radiant damage becomes 10 true and 30
                    // spirit.
                    d.m_damage = amount * f;
                    d.m_spirit = amount * (1f - f);
                    break;
                case DndDamage.Thunder:
                    d.m_blunt = amount;
                    if (push <= 0f) push = SpellCfg.ThunderPush.Value;
                    break;
                default: d.m_damage = amount; break;   // Generic
            }
        }

        /// <summary>
        /// Lets the caster's status effects adjust the hit for the spell's skill. A failure is
        /// logged and the hit is kept as it is.
        /// </summary>
        public static void ApplyAttackMods(CastCtx c, HitData hit)
        {
            try
            {
                var se = c.P.GetSEMan();
                if (se != null) se.ModifyAttack(c.SkillType, ref hit);
            }
            catch (Exception e) { TWLog.Debug("[Spells] ModifyAttack failed: " + e.Message); }
        }

        /// <summary>
        /// Factors of about 1 leave the hit alone. Push force is kept for positive factors and
        /// zeroed otherwise, rather than scaled.
        /// </summary>
        public static void ScaleHit(HitData hit, float factor)
        {
            if (Mathf.Approximately(factor, 1f)) return;
            hit.m_damage.Modify(factor);
            hit.m_pushForce *= factor > 0f ? 1f : 0f;
        }
    }
    /// <summary>
    /// Create builds one instance that is kept across scene loads. Scheduled jobs live in static
    /// lists that this instance drains.
    /// </summary>
    internal sealed class SpellRunner : MonoBehaviour
    {
        internal static void Create()
        {
            if (_inst != null) return;
            var go = new GameObject("TW_SpellRunner");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _inst = go.AddComponent<SpellRunner>();
        }

        private static SpellRunner _inst;
        private Player _lastPlayer;
        private bool _animBoosted;
        private float _errorLogAt;

        /// <summary>
        /// Negative delays become 0. The job runs on the first frame at or after its time while a
        /// local player exists. If the local player changes first, onCancel runs instead.
        /// </summary>
        internal static void Schedule(float delay, Action fn, Action onCancel = null)
        {
            if (fn == null) return;
            Jobs.Add(new Job { At = Time.time + Mathf.Max(0f, delay), Fn = fn, Cancel = onCancel });
        }

        private static readonly List<Job> Jobs = new List<Job>();
        private static readonly List<Action> Due = new List<Action>();
        private struct Job { public float At; public Action Fn; public Action Cancel; }

        private float _dt;
        private Action _stepFx, _stepReset, _stepZones, _stepConcentration, _stepHaste, _stepSummons;
        /// <summary>
        /// The step delegates are built once and read _dt, which Update sets before running them,
        /// so the same delegates are reused every frame.
        /// </summary>
        private void Awake()
        {
            _stepFx = () => SpellFx.Update(_dt);
            _stepReset = SpellEngine.ResetSession;
            _stepZones = () => SpellZones.Update(_dt);
            _stepConcentration = Concentration.Update;
            _stepHaste = () => HasteTick(_lastPlayer);
            _stepSummons = SpellSummons.Tick;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            _dt = dt;
            Step("fx", _stepFx);
            var p = Player.m_localPlayer;
            // A player change, including going to no player, cancels every pending job through its
            // callback, drops the jobs, clears the haste flag and resets the spell session.
            if (p != _lastPlayer)
            {
                _lastPlayer = p;
                if (Jobs.Count > 0)
                    foreach (var j in Jobs.ToArray()) if (j.Cancel != null) Step("cancel", j.Cancel);
                Jobs.Clear();
                _animBoosted = false;
                Step("reset", _stepReset);
            }
            // Without a local player, only the effects step runs; jobs wait and the other steps
            // are skipped.
            if (p == null) return;
            if (Jobs.Count > 0)
            {
                float now = Time.time;
                Due.Clear();
                // Walking backwards lets RemoveAt work in place, while Insert(0) keeps due jobs in
                // scheduling order. Jobs scheduled by a running job go into Jobs, not Due, so they
                // run on a later frame at the earliest.
                for (int i = Jobs.Count - 1; i >= 0; i--)
                    if (Jobs[i].At <= now) { Due.Insert(0, Jobs[i].Fn); Jobs.RemoveAt(i); }
                foreach (var fn in Due) Step("job", fn);
            }
            Step("zones", _stepZones);
            Step("concentration", _stepConcentration);
            Step("haste", _stepHaste);
            Step("summons", _stepSummons);
            Step("spell additions", SpellAdditions.Tick);
        }

        /// <summary>
        /// Each step is isolated, so one failure does not stop the rest. Warnings are limited to
        /// one every 5 s of real time across all steps.
        /// </summary>
        private void Step(string what, Action a)
        {
            try { a(); }
            catch (Exception e)
            {
                if (Time.realtimeSinceStartup - _errorLogAt > 5f)
                {
                    _errorLogAt = Time.realtimeSinceStartup;
                    TWLog.Warn("[Spells] runner step '" + what + "' failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Raises animator speed only while hasted and mid-attack, and sets it back to 1 once when
        /// that ends. _animBoosted stops it from resetting speed on frames where it did not raise
        /// it.
        /// </summary>
        private void HasteTick(Player p)
        {
            var anim = p.m_animator;
            if (anim == null) return;
            var se = p.GetSEMan();
            bool hasted = se != null && se.HaveStatusEffect(SpellStatus.H_Haste) && p.InAttack();
            if (hasted) { anim.speed = 1f + SpellCfg.HasteAttack.Value; _animBoosted = true; }
            else if (_animBoosted) { anim.speed = 1f; _animBoosted = false; }
        }
    }
}
