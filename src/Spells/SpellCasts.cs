/*
 * Turns a prepared cast into its effect by switching on the spell id, and holds the shared helpers
 * for damage, healing, projectiles and target picking. Precheck rejects some aim-dependent casts
 * with a reason before they start. Run then calls RunInner, where each routine either sets the
 * failure text directly or records it through Fail into the thread-static _lastFail. Direct damage
 * goes through Hurt, which settles the save, builds and modifies the hit, and then applies
 * damage-type riders through TypeEffects. Projectile spells go through Launch and HitCallback
 * instead, so their riders fire only when the projectile reaches an enemy. Multi-shot spells
 * schedule delayed shots through SpellRunner, and each shot checks again that the caster is alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TenthWorld.Core;
using TenthWorld.Features;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
namespace TenthWorld.Spells
{
    // Per-spell implementations, dispatched by spell id.
    internal static class SpellCasts
    {
        // A spell implementation calls Fail() to record why it resolved nothing; Run() moves it
        // onto `fail` and clears it so a stale line never leaks into the next cast.
        [ThreadStatic] private static string _lastFail;
        /// <summary>
        /// Replaces the whole table, so every tracked frost sequence is dropped at once rather than
        /// ended one by one.
        /// </summary>
        internal static void ResetRiders() { Frost = new ConditionalWeakTable<Character, FrostSequence>(); }
        /// <summary>
        /// Counts frost hits per target and roots the target for FreezeSeconds, at the caster's DC,
        /// whenever FrostSequence.Hit reports success for the tuned hit count and time window.
        /// </summary>
        private static void TrackFrost(CastCtx c, Character target)
        {
            // Bosses are never tracked, so they can never be rooted this way.
            if (target.IsBoss()) return;
            // The sequence is created on a target's first tracked hit. The table holds weak keys,
            // so an entry goes away with its character without explicit removal.
            FrostSequence seq = Frost.GetValue(target, _ => new FrostSequence());
            if (seq.Hit(Time.time, SpellTuning.Count("FreezeHitCount"), C("FreezeWindow")))
                SpellStatus.Apply(target, SpellStatus.H_Rooted, C("FreezeSeconds"), c.Dc);
        }
        private static ConditionalWeakTable<Character, FrostSequence> Frost = new ConditionalWeakTable<Character, FrostSequence>();
        /// <summary>
        /// Delivers ignite as its own non-dodgeable hit that carries the ignite status. Its
        /// strength is damage times IgniteFraction, rounded and clamped to 0..32767 to fit the
        /// short field; if IgniteFraction were 0.25, 40 damage would give 10. The duration is
        /// packed into m_skillLevel.
        /// </summary>
        private static void ApplyIgnite(CastCtx c, Character target, float damage)
        {
            // Dead or missing targets and non-positive damage produce no hit at all.
            if (target == null || target.IsDead() || damage <= 0f) return;
            HitData hit = new HitData
            {
                m_statusEffectHash = "SE_TW_Ignited".GetStableHashCode(),
                m_itemLevel = (short)Mathf.Clamp(Mathf.RoundToInt(damage * C("IgniteFraction")), 0, 32767),
                m_skillLevel = SpellMath.Pack(C("IgniteSeconds"), 0),
                m_skill = SpellEngine.SkillTypeOf(c.S),
                m_point = target.GetCenterPoint(),
                m_dodgeable = false
            };
            // The attacker is set so the ignite hit is credited to the caster.
            hit.SetAttacker(c.P);
            target.Damage(hit);
        }
        /// <summary>
        /// Hard-coded list: only these three ids count as free recasts, so a new spell with that
        /// behaviour has to be added here.
        /// </summary>
        internal static bool IsFreeRecast(string id)
        {
            return id == "vampiric_touch" || id == "call_lightning" || id == "hunters_mark";
        }
        /// <summary>
        /// Picks an animation trigger from the spell archetype. Zones and summons use the summon
        /// pose, support archetypes use the shield pose, and everything else picks one of two
        /// fireball triggers at even odds.
        /// </summary>
        internal static void PlayCastAnimation(Player p, SpellDef s)
        {
            // The config switch, a missing player or a missing animator each skip the animation
            // without affecting the cast.
            if (!SpellCfg.CastAnimation.Value || p == null || p.m_zanim == null) return;
            try
            {
                string trigger;
                switch (s.Archetype)
                {
                    case SpellArchetype.Zone:
                    case SpellArchetype.Summon:
                        trigger = "staff_summon";
                        break;
                    case SpellArchetype.SelfBuff:
                    case SpellArchetype.AllyBuff:
                    case SpellArchetype.Heal:
                    case SpellArchetype.AreaHeal:
                    case SpellArchetype.Teleport:
                    case SpellArchetype.Reaction:
                    case SpellArchetype.Utility:
                        trigger = "staff_shield";
                        break;
                    default:
                        trigger = UnityEngine.Random.value < 0.5f ? "staff_fireball0" : "staff_fireball1";
                        break;
                }
                p.m_zanim.SetTrigger(trigger);
            }
            catch (Exception e) { TWLog.Debug("[Spells] cast animation failed: " + e.Message); }
        }
        // Extra targets granted by the engine hook; zero when no hook is set or it throws.
        private static int Extra(CastCtx c)
        {
            // Math.Max clamps a negative hook result to zero, so callers can treat the value as a
            // plain count.
            try { return Math.Max(0, SpellEngine.ExtraTargets != null ? SpellEngine.ExtraTargets(c.S) : 0); }
            catch { return 0; }
        }
        /// <summary>
        /// Tells the hook that extra targets were granted but none could be found. Hook errors are
        /// swallowed.
        /// </summary>
        private static void ExtraNotFound(CastCtx c)
        {
            try { SpellEngine.ExtraTargetsUnused?.Invoke(c.S); }
            catch (Exception e) { TWLog.Debug("[Spells] ExtraTargetsUnused hook failed: " + e.Message); }
        }
        /// <summary>
        /// Read from config on every access, so a changed speed applies to the next launch.
        /// </summary>
        private static float Speed => SpellCfg.ProjectileSpeed.Value;
        /// <summary>
        /// Validates preconditions for a handful of ids and returns false with a player-facing
        /// reason. Every other id passes. Aim is computed here and again during the cast, so the
        /// target can differ between the two calls.
        /// </summary>
        internal static bool Precheck(CastCtx c, out string why)
        {
            why = null;
            switch (c.S.Id)
            {
                case ("revivify"):
                    return Revivify.Check(c, out why);
                case ("shocking_grasp"):
                case ("vampiric_touch"):
                    // Both touch spells use the context range as their reach.
                    if (SpellAim.Compute(c.P, c.Range, true).Target == null) { why = "No creature within reach."; return false; }
                    return true;
                case ("hold_person"):
                    if (!SpellAdditions.IsHumanoid(SpellAim.Compute(c.P, c.Range, true).Target)) { why = "Hold Person needs a humanoid target."; return false; }
                    return true;
                case ("moonbeam"):
                case ("hunters_mark"):
                    if (SpellAim.Compute(c.P, c.Range, true).Target == null) { why = "No target in sight."; return false; }
                    return true;
                case ("counterspell"):
                    // Uses the loose picker, so an enemy anywhere within range passes even without
                    // a crosshair target.
                    if (PickEnemyLoose(c, c.Range) == null) { why = "No enemy within range."; return false; }
                    return true;
                case ("mage_armor"):
                    if (!MageArmor.ArmorAllows(c.P)) { why = "Mage Armor needs robes, leather or no armor."; return false; }
                    return true;
                default: return true;
            }
        }
        /// <summary>
        /// Prefers the crosshair target. Otherwise it takes the enemy nearest the caster inside a
        /// sphere of the given range, or null when there is none.
        /// </summary>
        private static Character PickEnemyLoose(CastCtx c, float range)
        {
            AimInfo info = SpellAim.Compute(c.P, range, true);
            if (info.Target != null) return info.Target;
            return SpellAim.EnemiesInSphere(c.P, c.P.transform.position, range)
                .OrderBy(e => Vector3.Distance(e.transform.position, c.P.transform.position)).FirstOrDefault();
        }
        internal static bool Run(CastCtx c, out string fail)
        {
            _lastFail = null;
            bool ok = RunInner(c, out fail);
            // A reason set directly by RunInner, as Summon and Revivify do, takes precedence.
            // _lastFail is only used when that reason is empty, and on success any recorded text
            // is ignored.
            if (!ok && string.IsNullOrEmpty(fail)) fail = _lastFail;
            _lastFail = null;
            return ok;
        }
        /// <summary>
        /// Routes each id to its routine, often with fixed prefabs or tuning. Most routines report
        /// failure through Fail; Summon and Revivify write fail themselves.
        /// </summary>
        private static bool RunInner(CastCtx c, out string fail)
        {
            fail = null;
            switch (c.S.Id)
            {
                case ("fire_bolt"): return SingleBolt(c, "Imp_fireball_projectile", 1.0f);
                case ("ray_of_frost"): return RayOfFrost(c);
                case ("shocking_grasp"): return ShockingGrasp(c);
                case ("acid_splash"): return Splash(c, null);
                case ("sacred_flame"): return SacredFlame(c);
                case ("eldritch_blast"): return EldritchBlast(c);
                // Splash damage plus a rider: every target that did not save, including the NoSave
                // result for spells without a save, is Mocked. The duration is multiplied when the
                // long addition is present.
                case ("vicious_mockery"): return Splash(c, (t, res) => { if (res != SaveResult.Saved) SpellStatus.Apply(t, SpellStatus.H_Mocked, c.Duration * (U(c,"long")? C("MockeryDurationMultiplier"):1f), c.Dc); });
                // Shillelagh and Mage Armor share SelfBuff, using the cast's scaled duration.
                case ("shillelagh"): return SelfBuff(c, SpellStatus.H_Shillelagh, c.Duration);
                case ("light"): return LightSpell(c);
                case ("magic_missile"): return MagicMissile(c);
                case ("burning_hands"): return ConeDamage(c);
                case ("shield"): return Shield(c);
                case ("thunderwave"): return Thunderwave(c);
                case ("sleep"): return Sleep(c);
                case ("cure_wounds"): return HealSingle(c);
                case ("bless"): return Bless(c);
                case ("guiding_bolt"): return SingleBolt(c, "staff_thunderblood_projectile", 1.0f);
                case ("shield_of_faith"): return AllyBuff(c, SpellStatus.H_ShieldOfFaith);
                case ("entangle"): return RootZone(c, "entangle", "fx_gdking_rootspawn");
                case ("goodberry"): return Goodberry(c);
                case ("hunters_mark"): return HuntersMark(c);
                case ("hellish_rebuke"): return HellishRebuke(c);
                case ("mage_armor"): return SelfBuff(c, SpellStatus.H_MageArmor, c.Duration);
                case ("scorching_ray"): return ScorchingRay(c);
                case ("misty_step"): return MistyStep(c);
                case ("hold_person"): return HoldPerson(c);
                case ("spiritual_weapon"): return SpiritualWeapon(c);
                case ("moonbeam"): return MoonbeamZone(c);
                case ("invisibility"): return AllyBuff(c, SpellStatus.H_Invisible);
                case ("barkskin"): return AllyBuff(c, SpellStatus.H_Barkskin);
                case ("fireball"): return Fireball(c);
                case ("lightning_bolt"): return LightningBolt(c);
                // GuardianCount is passed as both the count to summon and the maximum.
                case ("spirit_guardians"): return Summon(c, "TW_SpiritGuardian", SpellTuning.Count("GuardianCount"), SpellTuning.Count("GuardianCount"), null, out fail);
                case ("call_lightning"): return CallLightning(c);
                case ("counterspell"): return Counterspell(c);
                case ("haste"): return AllyBuff(c, SpellStatus.H_Haste);
                case ("mass_healing_word"): return MassHealing(c);
                case ("aid"): return Aid(c);
                case ("lesser_restoration"): return Restore(c);
                case ("revivify"): return Revivify.Cast(c, out fail);
                // Conjure Animals summons two wolves with a cap of two.
                case ("conjure_animals"): return Summon(c, "Wolf_spiritcaller", 2, 2, null, out fail);
                // Adds one skeleton per cast up to the configured maximum, passing wakeup as the
                // wake argument.
                case ("animate_dead"): return Summon(c, "Skeleton_Friendly", 1, SpellCfg.SkeletonMax.Value, "wakeup", out fail);
                case ("fear"): return Fear(c);
                case ("vampiric_touch"): return VampiricTouch(c);
                // Unknown ids fail here with a fixed message instead of throwing.
                default: fail = "That spell is not implemented."; return false;
            }
        }
        /// <summary>
        /// Convenience overload that discards the dealt amount.
        /// </summary>
        internal static SaveResult Hurt(CastCtx c, Character t, float amount, Vector3 dir, float push = 0f, bool allowSave = true, float stagger = 1f)
        {
            return Hurt(c, t, amount, dir, out float _, push, allowSave, stagger);
        }
        /// <summary>
        /// Applies one spell hit to a target. When allowed and the spell has a save type, the
        /// target rolls it. A saved target takes nothing unless the spell halves on save; for
        /// example, 20 halves to 10 before modifiers. Returns the save result, or NoSave for a
        /// missing or dead target or a non-positive amount.
        /// </summary>
        internal static SaveResult Hurt(CastCtx c, Character t, float amount, Vector3 dir, out float dealt, float push = 0f, bool allowSave = true, float stagger = 1f)
        {
            dealt = 0f;
            if (t == null || t.IsDead() || amount <= 0f) return SaveResult.NoSave;
            SaveResult res = SaveResult.NoSave;
            // allowSave=false skips the roll, so the result stays NoSave and full damage lands.
            if (allowSave && c.S.Save != SaveType.None) res = SpellMath.TargetSaves(c, t) ? SaveResult.Saved : SaveResult.Failed;
            if (res == SaveResult.Saved)
            {
                // Without HalfOnSave, a successful save ends the hit here: no damage, no Land, no
                // riders.
                if (!c.S.HalfOnSave) return res;
                amount *= 0.5f;
            }
            HitData hit = SpellMath.MakeHit(c, c.S.DamageType, amount, t.GetCenterPoint(), dir, push);
            // Only a non-default stagger is written, so the hit keeps its own multiplier when
            // stagger is 1.
            if (!Mathf.Approximately(stagger, 1f)) hit.m_staggerMultiplier = stagger;
            if (c.S.Id == "shocking_grasp" && U(c, "wet_bonus")) hit.m_itemLevel = -31101;
            SpellMath.ApplyAttackMods(c, hit);
            // dealt is read after attack modifiers but before Damage, so it is the hit's total
            // rather than the health actually lost.
            dealt = hit.GetTotalDamage();
            if (SpellCfg.LogCasts.Value) TWLog.Info($"[Spells] {c.S.Name} hits {t.m_name} for {dealt:0.#} (skill {c.Skill:0}, level {c.R?.Level}, save {res})");
            t.Damage(hit);
            // Land is signalled only when some damage was computed.
            if (dealt > 0f) SpellEngine.Land(c);
            // Riders receive the post-save amount, not the modified dealt value.
            TypeEffects(c, t, amount);
            return res;
        }

        // Damage-type riders: corrosion, scorch/ignite, death-rot No-Heal lock.
        // With dealt left at -1 the ignite amount falls back to the spell's rolled damage;
        // projectile hits take that path.
        internal static void TypeEffects(CastCtx c, Character t, float dealt = -1f)
        {
            if (t == null) return;
            switch (c.S.DamageType)
            {
                case DndDamage.Acid:
                    // Corrosion is applied whether or not the hit was saved against, as long as
                    // Hurt reached this point.
                    SpellStatus.Apply(t, SpellStatus.H_Corroded, c.Dur(SpellCfg.AcidCorrodeSeconds.Value));
                    break;
                case DndDamage.Fire:
                    if (U(c, "ignite")) ApplyIgnite(c, t, dealt < 0f ? SpellMath.Damage(c, 0f) : dealt);
                    // Fire burns webs within 2 units of the target whether or not ignite is
                    // unlocked.
                    SpellZones.BurnWebs(t.transform.position, 2f);
                    break;
                case DndDamage.Necrotic:
                    // Undead are exempt from the No-Heal lock.
                    if (!SpellAim.IsUndead(t)) SpellStatus.Apply(t, SpellStatus.H_NoHeal, c.Dur(SpellCfg.NecroticNoHealSeconds.Value));
                    break;
            }
        }
        /// <summary>
        /// Heals one living target. A hook multiplier scales the amount and is clamped at zero, so
        /// a negative multiplier gives no heal rather than damage. If the hook throws, the amount
        /// is left unscaled.
        /// </summary>
        private static void Heal(CastCtx c, Character t, float amount)
        {
            if (t == null || t.IsDead()) return;
            try { if (SpellEngine.HealMultiplier != null) amount *= Mathf.Max(0f, SpellEngine.HealMultiplier(c.S)); }
            catch (Exception e) { TWLog.Debug("[Spells] HealMultiplier hook failed: " + e.Message); }
            // The revive attempt comes before Heal so that the following heal applies to the
            // revived body.
            if (c.S.Id == "cure_wounds") Downed.TryRevive(t); // dropping bodies are mended back to the living
            t.Heal(amount, true);
            // The regeneration strength is based on the amount after the hook multiplier, rounded
            // to an integer.
            if (c.S.Id == "cure_wounds" && U(c, "regen")) SpellStatus.Apply(t, SpellAdditions.RegenHash, C("CureRegenerationSeconds"), 0, Mathf.RoundToInt(amount * C("CureRegenerationFraction")));
            SpellFx.OneShot(c.S.Vfx, t.transform.position + Vector3.up * 0.2f);
        }
        /// <summary>
        /// Spawns one projectile with the spell's hit data. It returns false when the prefab or its
        /// Projectile component is missing, and destroys the spawned instance in the second case.
        /// </summary>
        private static bool Launch(CastCtx c, string prefabName, Vector3 from, Vector3 dir, float damage, float push, OnProjectileHit onHit, Character homing = null, float spreadDeg = 0f)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab(prefabName) : null;
            if (prefab == null) { TWLog.Warn($"[Spells] projectile prefab '{prefabName}' missing"); return false; }
            // Adds a random offset scaled by tan(spreadDeg) and renormalises. At 18 degrees the
            // offset is up to about 0.325 of the unit direction, which tilts the shot by roughly
            // up to that angle.
            if (spreadDeg > 0f) dir = (dir + UnityEngine.Random.insideUnitSphere * Mathf.Tan(spreadDeg * Mathf.Deg2Rad)).normalized;
            GameObject projectileGo = UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(dir));
            Projectile proj = projectileGo.GetComponent<Projectile>();
            if (proj == null) { scene.Destroy(projectileGo); return false; }
            // Area damage, spawn-on-hit objects, gravity, and owner and friendly hits are
            // stripped, so only the hit data and the callback act.
            proj.m_aoe = 0f;
            proj.m_spawnOnHit = null;
            proj.m_randomSpawnOnHit.Clear();
            proj.m_gravity = 0f;
            proj.m_hitOwner = false;
            proj.m_hitFriendly = false;
            // Lifetime lets the projectile cover the range plus a margin, with a floor of one
            // second. For example, range 30 at speed 40 gives 0.75 + 0.6 = 1.35 s.
            proj.m_ttl = Mathf.Max(1f, c.Range / Speed + 0.6f);
            // The hit point is set at the far end of the range along the direction.
            HitData dmg = SpellMath.MakeHit(c, c.S.DamageType, damage, from + dir * c.Range, dir, push);
            SpellMath.ApplyAttackMods(c, dmg);
            dmg.m_statusEffectHash = 0; // statuses are applied by our own paths
            proj.m_onHit = onHit;
            proj.Setup(c.P, dir * Speed, -1f, dmg, null, null);
            // Homing is attached only when a target is given. The component steers toward it.
            if (homing != null) projectileGo.AddComponent<TW_Homing>().Target = homing;
            return true;
        }
        /// <summary>
        /// Builds the projectile hit handler. Damage itself comes from the projectile's hit data;
        /// this handler only signals Land, applies riders and runs the optional per-creature
        /// action.
        /// </summary>
        private static OnProjectileHit HitCallback(CastCtx c, Action<Character, Vector3> onCreature)
        {
            return (col, pt, water) =>
            {
                try
                {
                    Character t = SpellAim.CharacterOf(col);
                    // Hits on terrain, non-characters or non-enemies still burn webs for fire
                    // spells, then do nothing more.
                    if (t == null || !SpellAim.IsEnemyOf(c.P, t)) { if (c.S.DamageType == DndDamage.Fire) SpellZones.BurnWebs(pt, 2f); return; }
                    SpellEngine.Land(c);
                    // Called without dealt, so ignite falls back to a fresh damage roll.
                    TypeEffects(c, t);
                    onCreature?.Invoke(t, pt);
                }
                catch (Exception e) { TWLog.Debug("[Spells] projectile callback failed: " + e.Message); }
            };
        }
        /// <summary>
        /// Fires one bolt per target: the crosshair target first, then up to the hook's extra count
        /// of other enemies ordered by distance from the aim point. With no target, one bolt flies
        /// along the aim direction. Each bolt rolls its own damage.
        /// </summary>
        private static bool SingleBolt(CastCtx c, string prefab, float scale)
        {
            AimInfo aim = SpellAim.Compute(c.P, c.Range, true);
            List<Character> targets = new List<Character>();
            if (aim.Target != null) targets.Add(aim.Target);
            int extra = Extra(c);
            if (extra > 0)
            {
                int before = targets.Count;
                targets.AddRange(SpellAim.EnemiesInSphere(c.P, c.P.transform.position, c.Range).Where(e => e != aim.Target)
                    .OrderBy(e => Vector3.Distance(e.transform.position, aim.Point)).Take(extra));
                if (targets.Count == before) ExtraNotFound(c);
            }
            Action<Character, Vector3> onHit = null;
            // Guiding Bolt marks each enemy it hits as Guided, with a hit count of 1 or the unlock
            // count when two_hits is present.
            if (c.S.Id == "guiding_bolt") onHit = (t, pt) => SpellStatus.Apply(t, SpellStatus.H_Guided, c.Duration, 0, U(c, "two_hits") ? SpellTuning.Count("GuidingBoltUnlockHits") : 1);
            int made = Math.Max(1, targets.Count);
            for (int i = 0; i < made; i++)
            {
                Vector3 dir = targets.Count > i ? (targets[i].GetCenterPoint() - aim.Muzzle).normalized : aim.Dir;
                float dmg = SpellMath.Damage(c, 0f);
                // A failed launch returns false at once, even though earlier bolts are already in
                // flight.
                if (!Launch(c, prefab, aim.Muzzle, dir, dmg, 0f, HitCallback(c, onHit))) return false;
            }
            return true;
        }
        // Magic Missile: three darts, staggered by 0.12s, cycling over the picked targets
        // and homing on a living one; a dart without a target flies along the aim direction.
        private static bool MagicMissile(CastCtx c)
        {
            AimInfo aim = SpellAim.Compute(c.P, c.Range, true);
            int darts = 3;
            List<Character> targets = new List<Character>();
            if (aim.Target != null) targets.Add(aim.Target);
            else targets.AddRange(SpellAim.EnemiesInSphere(c.P, aim.Point, C("SplitRadius")).OrderBy(e => Vector3.Distance(e.transform.position, aim.Point)).Take(U(c, "spread") ? SpellTuning.Count("SplitTargets") : 1));
            if (U(c, "spread") && aim.Target != null)
                targets.AddRange(SpellAim.EnemiesInSphere(c.P, aim.Target.transform.position, C("SplitRadius")).Where(e => e != aim.Target).Take(Math.Max(0, SpellTuning.Count("SplitTargets") - 1)));
            for (int i = 0; i < darts; i++)
            {
                // Darts cycle over the targets: with two targets, darts 0, 1 and 2 go to A, B and
                // A. Picks are fixed at cast time and checked for death only when the dart fires.
                Character pick = targets.Count > 0 ? targets[i % targets.Count] : null;
                int idx = i;
                SpellRunner.Schedule(0.12f * i, () =>
                {
                    try
                    {
                        if (c.P == null || c.P.IsDead()) return;
                        // Offsets the three muzzles by -0.25, 0 and +0.25 units vertically so the
                        // darts visibly separate.
                        Vector3 muzzle = SpellAim.MuzzleOf(c.P) + Vector3.up * 0.25f * (idx - 1);
                        Vector3 dir = pick != null && !pick.IsDead() ? (pick.GetCenterPoint() - muzzle).normalized : aim.Dir;
                        // An untargeted dart gets a 2 degree spread. A targeted dart gets 18
                        // degrees and homes, so it fans out and then converges.
                        Launch(c, "staff_lightning_projectile", muzzle, dir, SpellMath.Damage(c, 0f), 0f, HitCallback(c, null), pick != null && !pick.IsDead() ? pick : null, pick == null ? 2.0f : 18.0f);
                    }
                    catch (Exception e) { TWLog.Debug("[Spells] dart failed: " + e.Message); }
                });
            }
            return true;
        }
        // Scorching Ray: three fire bolts, staggered and re-aimed per shot; with the spread
        // addition they cycle over the enemies nearest the first aim point.
        private static bool ScorchingRay(CastCtx c)
        {
            // This first aim is kept only as the spread centre. Each shot recomputes aim when it
            // fires.
            AimInfo aim = SpellAim.Compute(c.P, c.Range, true);
            int bolts = 3;
            for (int i = 0; i < bolts; i++)
            {
                int shot = i;
                SpellRunner.Schedule(0.12f * i, () =>
                {
                    try
                    {
                        if (c.P == null || c.P.IsDead()) return;
                        AimInfo now = SpellAim.Compute(c.P, c.Range, true);
                        // With spread, candidates are recomputed per shot around the original aim
                        // point. If an enemy dies the list shrinks, and shot % count cycles over
                        // what remains.
                        List<Character> candidates = U(c, "spread")
                            ? SpellAim.EnemiesInSphere(c.P, aim.Point, C("SplitRadius")).OrderBy(e => Vector3.Distance(e.transform.position, aim.Point)).Take(SpellTuning.Count("SplitTargets")).ToList()
                            : new List<Character>();
                        // Without candidates, the shot follows whatever is under the crosshair at
                        // firing time, or flies straight with no target.
                        Character target = candidates.Count > 0 ? candidates[shot % candidates.Count] : now.Target;
                        Vector3 dir = target != null ? (target.GetCenterPoint() - now.Muzzle).normalized : now.Dir;
                        Launch(c, "Imp_fireball_projectile", now.Muzzle, dir, SpellMath.Damage(c, 0f), 0f, HitCallback(c, null), null, 1.5f);
                    }
                    catch (Exception e) { TWLog.Debug("[Spells] ray failed: " + e.Message); }
                });
            }
            // Returns true once the shots are scheduled, even if a later launch fails.
            return true;
        }
        // Eldritch Blast: beam count from the caster's level, staggered and re-aimed per beam;
        // warlocks of level 2 and up push the target back.
        private static bool EldritchBlast(CastCtx c)
        {
            AimInfo aim = SpellAim.Compute(c.P, c.Range, true);
            // Only warlocks of level 2 or higher get knockback; other classes fire the same beams
            // without push.
            bool repelling = c.R.Class == ClassId.Warlock && c.R.Level >= 2;
            int beams = SpellPower.EldritchBeams(c.R.Level);
            for (int i = 0; i < beams; i++)
            {
                int shot = i;
                SpellRunner.Schedule(0.14f * i, () =>
                {
                    try
                    {
                        if (c.P == null || c.P.IsDead()) return;
                        AimInfo now = SpellAim.Compute(c.P, c.Range, true);
                        // For this spell the split addition selects multi-target cycling, in the
                        // same way spread does for Scorching Ray.
                        List<Character> candidates = U(c, c.S.Id == "eldritch_blast" ? "split" : "spread")
                            ? SpellAim.EnemiesInSphere(c.P, aim.Point, C("SplitRadius")).OrderBy(e => Vector3.Distance(e.transform.position, aim.Point)).Take(SpellTuning.Count("SplitTargets")).ToList()
                            : new List<Character>();
                        Character target = candidates.Count > 0 ? candidates[shot % candidates.Count] : now.Target;
                        Vector3 dir = target != null ? (target.GetCenterPoint() - now.Muzzle).normalized : now.Dir;
                        float dmg = SpellMath.Damage(c, 0f);
                        // Spread of 1.2 degrees applies only when more than one beam is fired, so
                        // a single beam flies exactly on aim.
                        Launch(c, "projectile_beam", now.Muzzle, dir, dmg, repelling ? SpellCfg.RepellingBlastPush.Value : 0f, HitCallback(c, null), null, beams > 1 ? 1.2f : 0f);
                    }
                    catch (Exception e) { TWLog.Debug("[Spells] beam failed: " + e.Message); }
                });
            }
            return true;
        }
        // Fireball: the projectile bursts on impact, hitting every enemy within the radius.
        private static bool Fireball(CastCtx c)
        {
            // The projectile carries zero damage. The burst in the hit handler deals it instead,
            // so saves and riders go through Hurt for each enemy.
            AimInfo aim = SpellAim.Compute(c.P, c.Range, true);
            Vector3 dir = aim.Dir;
            OnProjectileHit onHit = (col, pt, water) =>
            {
                try
                {
                    // One damage roll is shared by every enemy in the burst, and each target saves
                    // separately.
                    float dmg = SpellMath.Damage(c, 0f);
                    foreach (Character e in SpellAim.EnemiesInSphere(c.P, pt, c.Radius))
                        Hurt(c, e, dmg, e.transform.position - pt);
                    SpellZones.BurnWebs(pt, c.Radius);
                }
                catch (Exception e) { TWLog.Debug("[Spells] fireball burst failed: " + e.Message); }
            };
            // The burst fires on any collision, including terrain, because the handler does not
            // check what was hit.
            return Launch(c, "staff_fireball_projectile", aim.Muzzle, dir, 0f, 0f, onHit);
        }
        /// <summary>
        /// Instant ray with no projectile. It takes the first enemy along a 0.6-wide line, hurts
        /// it, and always slows it regardless of the save.
        /// </summary>
        private static bool RayOfFrost(CastCtx c)
        {
            AimInfo aim = SpellAim.Compute(c.P, c.Range, true);
            Vector3 muzzle = aim.Muzzle;
            Vector3 dir = aim.Target != null ? (aim.Target.GetCenterPoint() - muzzle).normalized : aim.Dir;
            float cut;
            Character hit = SpellAim.EnemiesOnLine(c.P, muzzle, dir, c.Range, 0.6f, out cut).FirstOrDefault();
            // Visuals stop at the nearer of the line cutoff and the hit enemy's centre.
            float length = hit != null ? Mathf.Min(cut, Vector3.Distance(muzzle, hit.GetCenterPoint())) : cut;
            // Ice shards every 3.5 units starting at 1.5. A length of 12 draws shards at 1.5, 5
            // and 8.5.
            for (float x = 1.5f; x < length; x += 3.5f)
                SpellFx.OneShot("fx_iceshard_hit", muzzle + dir * x, dir, 0.45f);
            if (hit != null)
            {
                Hurt(c, hit, SpellMath.Damage(c, 0f), dir);
                SpellFx.OneShot(c.S.Vfx, hit.GetCenterPoint(), dir);
                SpellEngine.Land(c);
                // Slow strength is sent as a whole percent; for example, a config value of 0.5
                // becomes 50.
                SpellStatus.Apply(hit, SpellStatus.H_Slowed, c.Duration, 0, Mathf.RoundToInt(SpellCfg.RayOfFrostSlow.Value * 100f));
                if (U(c, "freeze")) TrackFrost(c, hit);
            }
            else SpellFx.OneShot(c.S.Vfx, muzzle + dir * length, dir);
            // A miss still returns true, so the cast is spent.
            return true;
        }
        /// <summary>
        /// Melee shock on the crosshair target plus up to the hook's extra count of enemies within
        /// range plus 1.5. Each target gets its own roll, a push of 30 and the configured melee
        /// stagger.
        /// </summary>
        private static bool ShockingGrasp(CastCtx c)
        {
            AimInfo aim = SpellAim.Compute(c.P, c.Range, true);
            List<Character> targets = new List<Character>();
            if (aim.Target != null) targets.Add(aim.Target);
            int extra = Extra(c);
            if (extra > 0)
            {
                int before = targets.Count;
                targets.AddRange(SpellAim.EnemiesInSphere(c.P, c.P.transform.position, c.Range + 1.5f, false).Where(e => e != aim.Target).Take(extra));
                if (targets.Count == before) ExtraNotFound(c);
            }
            // Fails only when neither a crosshair target nor any extra was found.
            if (targets.Count == 0) return Fail("No creature within reach.");
            foreach (Character t in targets)
            {
                Vector3 dir = t.transform.position - c.P.transform.position;
                Hurt(c, t, SpellMath.Damage(c, 0f), dir, 30f, stagger: SpellCfg.MeleeStagger.Value);
                SpellFx.OneShot(c.S.Vfx, t.GetCenterPoint(), dir);
            }
            return true;
        }
        /// <summary>
        /// Drains the crosshair target and heals the caster for half of what was dealt; 18 dealt
        /// heals 9. A save without half damage, or a dead target, gives 0 and no heal.
        /// </summary>
        private static bool VampiricTouch(CastCtx c)
        {
            AimInfo aim = SpellAim.Compute(c.P, c.Range, true);
            if (aim.Target == null) return Fail("No creature within reach.");
            Character t = aim.Target;
            Hurt(c, t, SpellMath.Damage(c, 0f), t.transform.position - c.P.transform.position, out float dealt);
            SpellFx.OneShot(c.S.Vfx, t.GetCenterPoint());
            if (dealt > 0f) c.P.Heal(dealt * 0.5f);
            return true;
        }
        /// <summary>
        /// Cone from the caster's centre with a 45 argument. One damage roll is shared, and each
        /// enemy saves separately.
        /// </summary>
        private static bool ConeDamage(CastCtx c)
        {
            AimInfo aim = SpellAim.Compute(c.P, c.Range, true);
            Vector3 head = c.P.GetCenterPoint();
            Vector3 dir = aim.Dir;
            SpellFx.OneShot(c.S.Vfx, aim.Muzzle, dir);
            float dmg = SpellMath.Damage(c, 0f);
            foreach (Character e in SpellAim.EnemiesInCone(c.P, head, dir, c.Range, 45f))
                Hurt(c, e, dmg, e.transform.position - head);
            return true;
        }
        /// <summary>
        /// Cone with a 50 argument and no damage. Enemies that fail the save are Frightened, tagged
        /// with the cast nonce.
        /// </summary>
        private static bool Fear(CastCtx c)
        {
            AimInfo aim = SpellAim.Compute(c.P, c.Range, true);
            Vector3 head = c.P.GetCenterPoint();
            SpellFx.OneShot(c.S.Vfx, aim.Muzzle, aim.Dir, 1.4f);
            foreach (Character e in SpellAim.EnemiesInCone(c.P, head, aim.Dir, c.Range, 50f))
            {
                if (SpellMath.TargetSaves(c, e)) continue;
                SpellStatus.Apply(e, SpellStatus.H_Frightened, c.Duration, c.Dc, c.Nonce);
                SpellFx.OneShot("vfx_ghost_hit", e.GetCenterPoint());
            }
            return true;
        }
        /// <summary>
        /// Line of width c.Radius. Every enemy on it takes the same roll and is pushed along the
        /// bolt direction.
        /// </summary>
        private static bool LightningBolt(CastCtx c)
        {
            AimInfo aim = SpellAim.Compute(c.P, c.Range, true);
            Vector3 from = aim.Muzzle;
            Vector3 dir = aim.Dir;
            List<Character> line = SpellAim.EnemiesOnLine(c.P, from, dir, c.Range, c.Radius, out float cut);
            // Spark effects every 6 units from 2 up to the cutoff, then a final effect at the
            // cutoff.
            for (float x = 2f; x < cut; x += 6f)
                SpellFx.OneShot("fx_lightningstaffprojectile_hit", from + dir * x, dir, 0.9f);
            SpellFx.OneShot(c.S.Vfx, from + dir * cut, dir, 0.7f);
            float dmg = SpellMath.Damage(c, 0f);
            foreach (Character e in line)
                Hurt(c, e, dmg, dir);
            return true;
        }
        /// <summary>
        /// Returns the target's feet position when preferTarget is set and a target exists,
        /// otherwise the aim point.
        /// </summary>
        private static Vector3 AreaPoint(CastCtx c, AimInfo aim, bool preferTarget)
        {
            if (preferTarget && aim.Target != null) return aim.Target.transform.position;
            return aim.Point;
        }
        /// <summary>
        /// Area burst centred on the target's centre, or on the aim point. The radius is never
        /// below 0.5. All targets share one roll, and onResult sees each target's save result.
        /// </summary>
        private static bool Splash(CastCtx c, Action<Character, SaveResult> onResult)
        {
            AimInfo aim = SpellAim.Compute(c.P, c.Range, true);
            Vector3 point = aim.Target != null ? aim.Target.GetCenterPoint() : aim.Point;
            List<Character> targets = SpellAim.EnemiesInSphere(c.P, point, Mathf.Max(0.5f, c.Radius));
            // Guarantees the crosshair target is hit even when the sphere query left it out.
            if (aim.Target != null && !targets.Contains(aim.Target)) targets.Add(aim.Target);
            SpellFx.OneShot(c.S.Vfx, point);
            float dmg = SpellMath.Damage(c, 0f);
            int extra = Extra(c);
            if (extra > 0)
            {
                int before = targets.Count;
                // Extras may be any enemy within range of the caster that is not already listed,
                // not only enemies near the burst.
                targets.AddRange(SpellAim.EnemiesInSphere(c.P, c.P.transform.position, c.Range).Where(e => !targets.Contains(e)).Take(extra));
                if (targets.Count == before) ExtraNotFound(c);
            }
            foreach (Character t in targets)
            {
                SaveResult res = Hurt(c, t, dmg, t.transform.position - c.P.transform.position);
                onResult?.Invoke(t, res);
            }
            return true;
        }
        /// <summary>
        /// Sphere around the caster with one shared roll. The push direction is flattened to
        /// horizontal so enemies are shoved outward rather than up or down.
        /// </summary>
        private static bool Thunderwave(CastCtx c)
        {
            Vector3 casterPos = c.P.transform.position;
            SpellFx.OneShot(c.S.Vfx, casterPos + Vector3.up * 0.3f, Vector3.zero, 1.2f);
            float dmg = SpellMath.Damage(c, 0f);
            foreach (Character e in SpellAim.EnemiesInSphere(c.P, c.P.GetCenterPoint(), c.Radius))
            {
                Vector3 dir = e.transform.position - casterPos;
                dir.y = 0f;
                Hurt(c, e, dmg, dir);
            }
            return true;
        }
        /// <summary>
        /// Spends a hit-point pool on non-boss, non-undead enemies from weakest to strongest.
        /// Because the list is sorted, the first enemy that does not fit ends the loop. Pool 50
        /// with healths 10, 20 and 30 puts the first two to sleep, leaving 20, which is less than
        /// 30.
        /// </summary>
        private static bool Sleep(CastCtx c)
        {
            AimInfo aim = SpellAim.Compute(c.P, c.Range, true);
            Vector3 point = aim.Target != null ? aim.Target.transform.position : aim.Point;
            SpellFx.OneShot(c.S.Vfx, point, Vector3.zero, 1.5f);
            float pool = SpellPower.SleepPool(c.S, SpellCfg.SleepHpPerPoolPoint.Value, c.Tier, Scaling.Spread(Scaling.Factor(c.Skill)));
            foreach (Character e in SpellAim.EnemiesInSphere(c.P, point, c.Radius).Where(e => !e.IsBoss() && !SpellAim.IsUndead(e)).OrderBy(e => e.GetHealth()).ToList())
            {
                float hp = e.GetHealth();
                if (hp > pool) break;
                pool -= hp;
                // The ambush addition is passed as a 0/1 flag on the sleep status.
                SpellStatus.Apply(e, SpellStatus.H_Asleep, c.Duration, c.Dc, U(c, "ambush") ? 1 : 0);
                SpellFx.OneShot("vfx_ghost_hit", e.GetCenterPoint());
            }
            return true;
        }
        /// <summary>
        /// Lightning strike at the target's feet or the aim point, with one shared roll for the
        /// whole area.
        /// </summary>
        private static bool CallLightning(CastCtx c)
        {
            AimInfo aim = SpellAim.Compute(c.P, c.Range, true);
            Vector3 point = aim.Target != null ? aim.Target.transform.position : aim.Point;
            SpellFx.OneShot(c.S.Vfx, point);
            float dmg = SpellMath.Damage(c, 0f);
            // In wet weather damage is scaled by 1 plus the bonus; a bonus of 0.25 gives 1.25x.
            if (EnvMan.IsWet()) dmg *= 1f + SpellCfg.WetLightningBonus.Value;
            foreach (Character e in SpellAim.EnemiesInSphere(c.P, point, c.Radius, false))
                Hurt(c, e, dmg, e.transform.position - point);
            return true;
        }
        /// <summary>
        /// Ally-preferring aim that falls back to the caster when nothing is targeted.
        /// </summary>
        private static Character PickAlly(CastCtx c, out AimInfo aim)
        {
            aim = SpellAim.Compute(c.P, c.Range, false, true);
            return aim.Target ?? c.P;
        }
        /// <summary>
        /// Builds the buff or heal target list, always starting with one entry and adding the
        /// caster or extras as additions and the hook allow.
        /// </summary>
        private static List<Character> AllyTargets(CastCtx c)
        {
            Character first = PickAlly(c, out AimInfo _);
            if (c.S.Id == "invisibility" && U(c, "two"))
            {
                List<Character> nearby = SpellAim.AlliesInSphere(c.P, c.P.transform.position, C("InvisibilityAllyRadius")).Where(a => a != c.P).ToList();
                // Invisibility with two must pick a nearby ally other than the caster. It keeps
                // the aimed ally if it is nearby, otherwise takes the first nearby ally, and only
                // then the caster.
                first = nearby.Contains(first) ? first : nearby.FirstOrDefault() ?? c.P;
            }
            List<Character> all = new List<Character> { first };
            if ((c.S.Id == "invisibility" && U(c, "two")) || (c.S.Id == "shield_of_faith" && U(c, "self_too")))
                if (!all.Contains(c.P)) all.Add(c.P);
            int extra = Extra(c);
            if (extra > 0)
            {
                // Extras are allies near the caster, excluding the first, ordered by distance from
                // that first target.
                all.AddRange(SpellAim.AlliesInSphere(c.P, c.P.transform.position, c.Range).Where(a => a != first)
                    .OrderBy(a => Vector3.Distance(a.transform.position, first.transform.position)).Take(extra));
                // ExtraNotFound is reported only when the list still holds a single entry.
                if (all.Count == 1) ExtraNotFound(c);
            }
            return all;
        }
        /// <summary>
        /// Buffs the caster alone, with the given duration, DC and nonce.
        /// </summary>
        private static bool SelfBuff(CastCtx c, int hash, float duration)
        {
            SpellStatus.Apply(c.P, hash, duration, c.Dc, c.Nonce);
            SpellFx.OneShot(c.S.Vfx, c.P.transform.position + Vector3.up * 0.2f);
            return true;
        }
        /// <summary>
        /// Applies the same status to each ally target, with the cast duration and nonce.
        /// </summary>
        private static bool AllyBuff(CastCtx c, int hash)
        {
            foreach (Character t in AllyTargets(c))
            {
                SpellStatus.Apply(t, hash, c.Duration, c.Dc, c.Nonce);
                SpellFx.OneShot(c.S.Vfx, t.transform.position + Vector3.up * 0.2f);
            }
            return true;
        }
        /// <summary>
        /// Blesses every ally around the caster within the radius, using the spell's base Duration
        /// rather than the cast's scaled duration.
        /// </summary>
        private static bool Bless(CastCtx c)
        {
            foreach (Character e in SpellAim.AlliesInSphere(c.P, c.P.transform.position, c.Radius))
            {
                SpellStatus.Apply(e, SpellStatus.H_Bless, c.S.Duration, c.Dc, c.Nonce);
                SpellFx.OneShot(c.S.Vfx, e.transform.position + Vector3.up * 0.2f);
            }
            return true;
        }
        private static bool HellishRebuke(CastCtx c)
        {
            // Stores the context on the shared runtime so the later rebuke response can use this
            // cast's values.
            SpellRuntime.Rebuke = c;
            return SelfBuff(c, SpellStatus.H_Rebuke, U(c, "long") ? C("RebukeUnlockSeconds") : C("RebukeBaseSeconds"));
        }
        /// <summary>
        /// Crouching with the place addition drops a persistent light. Otherwise the light toggles
        /// on the caster.
        /// </summary>
        private static bool LightSpell(CastCtx c)
        {
            if (U(c, "place") && c.P.IsCrouching())
            {
                // At the cap, the oldest placed light (index 0) is stopped and forgotten before
                // the new one is added.
                if (SpellAdditions.PlacedLights.Count >= SpellTuning.Count("PlacedLightMaximum"))
                {
                    SpellFx.Stop(SpellAdditions.PlacedLights[0]);
                    SpellAdditions.ForgetLight(SpellAdditions.PlacedLights[0]);
                }
                // A fresh Guid makes every placed-light key unique, even for the same caster.
                string key = "placed_light#" + c.P.GetZDOID() + "#" + Guid.NewGuid().ToString("N");
                SpellAdditions.RememberLight(key, c.P.GetCenterPoint(), c.P);
                SpellFx.PlacedLight(key, SpellCfg.LightRange.Value, c.P.GetCenterPoint());
                return true;
            }
            string cast = SpellEngine.LightKey(c.P);
            // Casting while already lit ends the light and still counts as a successful cast.
            if (SpellStatus.Has(c.P, SpellStatus.H_Light)) { SpellStatus.Get(c.P, SpellStatus.H_Light)?.End(); return true; }
            SpellStatus.Apply(c.P, SpellStatus.H_Light, c.Duration);
            SpellFx.Light(cast, SpellCfg.LightRange.Value, c.Duration, c.P.GetZDOID(), new Color(1f, 0.96f, 0.82f));
            SpellFx.OneShot(c.S.Vfx, c.P.transform.position + Vector3.up, default(Vector3), 1f);
            return true;
        }
        /// <summary>
        /// Each target rolls its own healing, because Healing is called once per target.
        /// </summary>
        private static bool HealSingle(CastCtx c)
        {
            foreach (Character t in AllyTargets(c))
                Heal(c, t, SpellMath.Healing(c));
            return true;
        }
        /// <summary>
        /// One shared healing roll for up to 6 plus extra allies within the radius, nearest first.
        /// </summary>
        private static bool MassHealing(CastCtx c)
        {
            Character me = c.P;
            IEnumerable<Character> targets = SpellAim.AlliesInSphere(c.P, me.transform.position, c.Radius)
                .OrderBy(a => Vector3.Distance(a.transform.position, me.transform.position)).Take(6 + Extra(c));
            float heal = SpellMath.Healing(c);
            foreach (Character t in targets)
                Heal(c, t, heal);
            return true;
        }
        private static bool Goodberry(CastCtx c)
        {
            Inventory inv = c.P.GetInventory();
            int count = SpellCfg.GoodberryCount.Value;
            // A null inventory and a failed AddItem both end in the same failure message. The
            // stamina addition swaps the item created.
            if (inv?.AddItem(U(c, "stamina") ? "TW_GoodberryRestoring" : "TW_Goodberry", count, 1, 0, 0L, "", false, false) == null) return Fail("Goodberries are not available.");
            SpellFx.OneShot(c.S.Vfx, c.P.transform.position + Vector3.up * 0.5f);
            SpellEngine.Notify("Created " + count + " Goodberries.");
            return true;
        }
        /// <summary>
        /// Marks the crosshair target and records the context, target id and expiry time on the
        /// shared runtime.
        /// </summary>
        private static bool HuntersMark(CastCtx c)
        {
            Character target = SpellAim.Compute(c.P, c.Range, true).Target;
            if (target == null) return Fail("No target in sight.");
            int nonce = c.Nonce;
            // A free recast ends effects tied to the current concentration nonce, issues and
            // rebinds a new one, and writes it back into the context, so the new mark is not ended
            // with the old one.
            if (c.Free) { SpellFx.EndNonce(Concentration.Nonce, c.P.GetZDOID()); nonce = Concentration.NewNonce(); Concentration.Rebind(nonce); c.Nonce = nonce; }
            SpellRuntime.MarkCtx = c;
            SpellRuntime.MarkTarget = target.GetZDOID();
            SpellRuntime.MarkUntil = Time.time + c.Duration;
            SpellStatus.Apply(target, SpellStatus.H_Mark, c.Duration, 0, nonce);
            SpellFx.OneShot(c.S.Vfx, target.GetCenterPoint());
            return true;
        }
        /// <summary>
        /// Holds the humanoid crosshair target plus nearby humanoids within SplitRadius. Every
        /// target saves separately.
        /// </summary>
        private static bool HoldPerson(CastCtx c)
        {
            AimInfo aim = SpellAim.Compute(c.P, c.Range, true);
            if (!SpellAdditions.IsHumanoid(aim.Target)) return Fail("Hold Person needs a humanoid target.");
            int extra = Extra(c);
            // With two and a HoldUnlockTargets of 2, plus one extra, the limit is 3, which allows
            // two neighbours.
            int limit = (U(c, "two") ? SpellTuning.Count("HoldUnlockTargets") : 1) + extra;
            List<Character> targets = new List<Character> { aim.Target };
            targets.AddRange(SpellAim.EnemiesInSphere(c.P, aim.Target.transform.position, C("SplitRadius")).Where(e => e != aim.Target && SpellAdditions.IsHumanoid(e)).Take(Math.Max(0, limit - 1)));
            // Extras count as not found when the list is no longer than the base allowance plus
            // one.
            if (extra > 0) { if (targets.Count < (U(c, "two") ? SpellTuning.Count("HoldUnlockTargets") : 1) + 1) ExtraNotFound(c); }
            foreach (Character t in targets)
                if (!SpellMath.TargetSaves(c, t)) { SpellStatus.Apply(t, SpellStatus.H_Held, c.Duration, c.Dc, c.Nonce); SpellFx.OneShot(c.S.Vfx, t.GetCenterPoint()); }
            return true;
        }
        /// <summary>
        /// Silences the nearest usable enemy with no save, and triggers dispel visuals on it.
        /// </summary>
        private static bool Counterspell(CastCtx c)
        {
            Character t = PickEnemyLoose(c, c.Range);
            if (t == null) return Fail("No enemy within range.");
            SpellStatus.Apply(t, SpellStatus.H_Silenced, c.Duration);
            SpellFx.Dispel(t.GetZDOID());
            SpellFx.OneShot(c.S.Vfx, t.GetCenterPoint(), Vector3.zero, 1.2f);
            return true;
        }
        /// <summary>
        /// Aim ignores creatures, so the zone lands on the aim point. Ten effects are scattered
        /// over the radius.
        /// </summary>
        private static bool RootZone(CastCtx c, string kind, string fx)
        {
            AimInfo aim = SpellAim.Compute(c.P, c.Range, false);
            Vector3 center = aim.Point;
            SpellFx.Scatter(fx, center, c.Radius, 10);
            SpellZones.Add(kind, c, center, c.Radius, c.Duration, null, false);
            return true;
        }
        private static bool MoonbeamZone(CastCtx c)
        {
            AimInfo aim = SpellAim.Compute(c.P, c.Range, true);
            Vector3 point = aim.Target != null ? aim.Target.transform.position : aim.Point;
            // The nonce-based key ties the looping effect to the zone, so the two end together.
            string key = "mb#" + c.Nonce;
            SpellFx.Loop("fx_DvergerMage_Support_start", key, point + Vector3.up * 0.2f, 2.4f, c.Duration, c.P.GetZDOID());
            if (aim.Target == null) return Fail("Moonbeam needs a target.");
            // The zone follows its target instead of staying where it was cast.
            SpellZones.Add("moonbeam", c, point, c.Radius, c.Duration, key, false).FollowTarget = aim.Target;
            return true;
        }
        private static bool SpiritualWeapon(CastCtx c)
        {
            // Existing spiritual_weapon zones are ended first, before the new one is created.
            SpellZones.EndKind("spiritual_weapon");
            // Key is per user id, so a caster's new weapon light replaces its earlier one under
            // the same key.
            string key = "sw" + c.P.GetZDOID().UserID;
            SpellFx.Light(key, 5f, c.Duration, c.P.GetZDOID(), new Color(0.55f, 0.75f, 1f));
            SpellFx.OneShot(c.S.Vfx, c.P.transform.position + Vector3.up * 1.5f);
            // Zone centred on the caster with c.Range as its radius. The last argument is true
            // here, unlike the other zones.
            SpellZones.Add("spiritual_weapon", c, c.P.transform.position, c.Range, c.Duration, key, true);
            return true;
        }
        /// <summary>
        /// Thin wrapper; the summon helper supplies the failure reason when it returns false.
        /// </summary>
        private static bool Summon(CastCtx c, string prefab, int count, int max, string wake, out string fail)
        {
            fail = null;
            if (!SpellSummons.Summon(c, prefab, count, max, wake, c.S.Vfx, out fail)) return false;
            return true;
        }
        /// <summary>
        /// Teleports toward the aim point, up to the cast range, landing on the first standable
        /// spot searched back toward the caster.
        /// </summary>
        private static bool MistyStep(CastCtx c)
        {
            Player p = c.P;
            AimInfo aim = SpellAim.Compute(p, 60f, false);
            Vector3 head = p.transform.position + Vector3.up * 1f;
            Vector3 dir = aim.Point - head;
            // When the aim point is within 0.5 units of the head, the camera direction is used
            // instead, to avoid a near-zero direction.
            if (dir.sqrMagnitude < 0.25f) dir = aim.CamDir;
            dir.Normalize();
            float reach = c.Range;
            Vector3 dest = head + dir * reach;
            float margin = SpellCfg.TeleportWallMargin.Value;
            RaycastHit wall;
            // A wall in the path pulls the destination back by the configured margin.
            if (Physics.Raycast(head, dir, out wall, reach + margin, SpellAim.SolidMask, QueryTriggerInteraction.Ignore))
                dest = wall.point - dir * margin;
            bool found = false;
            // Tries up to 14 spots stepping 0.6 units back, up to 7.8 in total, and stops early
            // once within 1 unit of the caster.
            for (int i = 0; i < 14 && !found; i++)
            {
                Vector3 pos = dest - dir * (0.6f * i);
                if (Vector3.Distance(pos, p.transform.position) < 1f) break;
                float ground;
                if (!SpellAim.GroundNear(pos, out ground, 0.5f, 6f)) continue;
                Vector3 foot = new Vector3(pos.x, ground + 0.1f, pos.z);
                // A 0.4-radius capsule from 0.5 to 1.6 units above the foot must be clear of
                // solids.
                if (Physics.CheckCapsule(foot + Vector3.up * 0.5f, foot + Vector3.up * 1.6f, 0.4f, SpellAim.SolidMask, QueryTriggerInteraction.Ignore)) continue;
                dest = foot;
                found = true;
            }
            if (!found) return Fail("No room to appear there.");
            SpellFx.OneShot(c.S.Vfx, p.transform.position + Vector3.up * 0.2f);
            p.transform.position = dest;
            // The rigidbody is moved as well and its velocity zeroed, so physics does not pull the
            // caster back or carry momentum.
            if (p.m_body != null) { p.m_body.position = dest; p.m_body.linearVelocity = Vector3.zero; }
            // Resetting the max air altitude means any fall is measured from the arrival height.
            p.m_maxAirAltitude = dest.y;
            // SyncTransforms makes the new position visible to physics queries immediately.
            Physics.SyncTransforms();
            SpellFx.OneShot(c.S.Vfx, dest + Vector3.up * 0.2f);
            return true;
        }
        /// <summary>
        /// Records the reason for Run to pick up, and returns false so routines can write return
        /// Fail(...).
        /// </summary>
        private static bool Fail(string text) { _lastFail = text; return false; }
        private static bool U(CastCtx c, string key) { return SpellAdditions.Has(c, key); }
        private static float C(string key) { return SpellTuning.Get(key); }
        /// <summary>
        /// Requires a crosshair target within the spell's base Range rather than the cast's range.
        /// Undead or fiend targets take extra damage with vs_undead.
        /// </summary>
        private static bool SacredFlame(CastCtx c)
        {
            AimInfo aim = SpellAim.Compute(c.P, c.S.Range, true);
            if (aim.Target == null) return Fail("No creature under the crosshair.");
            Character t = aim.Target;
            float dmg = SpellMath.Damage(c, 0f);
            if (U(c, "vs_undead") && FeatureState.IsUndeadOrFiend(t)) dmg *= C("SacredUndeadMultiplier");
            SpellFx.OneShot(c.S.Vfx, t.GetCenterPoint(), Vector3.down);
            Hurt(c, t, dmg, Vector3.down);
            return true;
        }
        private static bool Shield(CastCtx c)
        {
            // Block power is scaled from tuning times tier. It is sent rounded as the status
            // strength, with a duration of 0.
            float block = SpellMath.Scale(c, C("ShieldBlockPower") * c.Tier, false);
            SpellStatus.Apply(c.P, SpellStatus.H_Shield, 0f, 0, Mathf.RoundToInt(block));
            SpellFx.OneShot(c.S.Vfx, c.P.GetCenterPoint());
            return true;
        }
        private static bool Aid(CastCtx c)
        {
            // Doubles the rounded health bonus and adds 1 for stamina, so the value is even
            // without that addition and odd with it. A scaled 7.4 becomes 14, or 15 with stamina.
            int bonus = Mathf.RoundToInt(SpellMath.Scale(c, C("AidMaximumHealth") * c.Tier, false)) * 2 + (U(c, "stamina") ? 1 : 0);
            // Only players within the spell's base Range qualify, nearest first, up to AidTargets.
            List<Character> targets = SpellAim.AlliesInSphere(c.P, c.P.transform.position, c.S.Range).Where(a => a.IsPlayer()).OrderBy(a => Vector3.Distance(a.transform.position, c.P.transform.position)).Take(SpellTuning.Count("AidTargets")).ToList();
            foreach (Character ally in targets)
                ally.GetSEMan().AddStatusEffect(SpellAdditions.AidHash, true, bonus);
            return true;
        }
        /// <summary>
        /// Adds the restore status to each ally target, passing 1 when ward is present and 0
        /// otherwise.
        /// </summary>
        private static bool Restore(CastCtx c)
        {
            foreach (Character t in AllyTargets(c))
                t.GetSEMan().AddStatusEffect(SpellAdditions.RestoreHash, true, U(c, "ward") ? 1 : 0);
            return true;
        }
    }
}
