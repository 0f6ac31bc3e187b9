/*
 * Defines swamp creature behaviours, the status effects they inflict and the Harmony patches that
 * connect them to the game's damage, input, AI and kill-XP code. Damage reaches the observer
 * behaviours (pudding, mound) in two ways: a handler registered with the damage pipeline, and a
 * patch around Character.ApplyDamage. Both forward a hit only when the creature's TWCreature
 * reports observers. Per-instance data such as split generation and XP factor lives in the
 * creature's ZDO, so it travels with the networked object. Most state changes run only on the
 * object's owner. Each patch and callback catches its own exceptions and logs them through
 * Safe.Log.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using TenthWorld.Core;
using TenthWorld.Rules;
using TenthWorld.Spells;

namespace TenthWorld.Bestiary
{
    // ------------------------------------------------------------------
    // Behaviours
    // ------------------------------------------------------------------

    /// <summary>Pudding: a slashing or lightning hit while it is healthy enough
    /// splits it into two smaller halves.</summary>
    public sealed class TWPudding : MonoBehaviour, ITWDamageObserver
    {
        private Character _ch;
        private ZNetView _nview;
        /// <summary>
        /// Set by OnAfterApply and consumed by Update, so the split runs outside the damage call;
        /// it also stops a second qualifying hit from queuing another split.
        /// </summary>
        private bool _pending;

        private void Awake()
        {
            _ch = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
        }

        /// <summary>
        /// Records the frame of any hit that carries slash or lightning damage; OnAfterApply only
        /// acts when it runs in that same frame, which ties the after-apply check to a qualifying
        /// hit.
        /// </summary>
        void ITWDamageObserver.OnIncoming(HitData hit)
        {
            if (hit.m_damage.m_slash > 0f || hit.m_damage.m_lightning > 0f)
            {
                _splitFrame = Time.frameCount;
            }
        }

        void ITWDamageObserver.OnBeforeApply(HitData hit) { }

        /// <summary>
        /// Runs after health has been reduced, so every health test below uses the post-hit value.
        /// Only the owner queues a split, and only when the creature has more than
        /// PuddingSplitMinHealth left and its generation is still below PuddingMaxGenerations.
        /// </summary>
        void ITWDamageObserver.OnAfterApply(HitData hit, float healthBefore)
        {
            if (_splitFrame != Time.frameCount || _pending || _ch == null || _ch.IsDead())
            {
                return;
            }
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }
            if (_ch.GetHealth() <= SwampCfg.PuddingSplitMinHealth.Value)
            {
                return;
            }
            // The generation is stored in the ZDO and incremented per child. If the max is 2, a
            // gen 0 pudding makes gen 1 halves, those make gen 2 halves, and gen 2 puddings no
            // longer split.
            if (_nview.GetZDO().GetInt(SwampUtil.GenKey, 0) >= SwampCfg.PuddingMaxGenerations.Value)
            {
                return;
            }
            _pending = true;
        }

        /// <summary>
        /// Clears the flag before calling Split, so a split that throws is not retried every frame.
        /// </summary>
        private void Update()
        {
            if (!_pending)
            {
                return;
            }
            _pending = false;
            try
            {
                Split();
            }
            catch (Exception ex)
            {
                Safe.Log("TWPudding.Split", ex);
            }
        }

        /// <summary>
        /// Conditions are checked again because the creature may have died, changed owner or lost
        /// health between the hit and this Update.
        /// </summary>
        private void Split()
        {
            if (_ch == null || _ch.IsDead() || _nview == null || !_nview.IsValid()
                || !_nview.IsOwner() || ZNetScene.instance == null)
            {
                return;
            }
            float hp = _ch.GetHealth();
            if (hp <= SwampCfg.PuddingSplitMinHealth.Value)
            {
                return;
            }
            ZDO z = _nview.GetZDO();
            int gen = z.GetInt(SwampUtil.GenKey, 0);
            // The child XP factor halves the parent's, which defaults to 1 when unset. A root
            // pudding gives 0.5 per child, and their children get 0.25.
            float childXp = z.GetFloat(SwampUtil.XpKey, 1f) * 0.5f;
            float childHp = hp * 0.5f;
            // Worked example: a pudding at 100 HP with local scale 1, and PuddingChildScale at
            // 0.7, gives two children of 50 max and current HP at scale 0.7.
            float scale = transform.localScale.x * SwampCfg.PuddingChildScale.Value;

            GameObject prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject));
            if (prefab == null)
            {
                return;
            }
            // Children are placed to the left and right of the parent along its right vector, at
            // least 0.6 units out. With scale 0.7 each child sits 0.7 units to one side and 0.2
            // units up.
            Vector3 side = transform.right * Mathf.Max(0.6f, scale);
            for (int i = 0; i < 2; i++)
            {
                Vector3 p = transform.position + (i == 0 ? side : -side) + Vector3.up * 0.2f;
                GameObject child = UnityEngine.Object.Instantiate(prefab, p, transform.rotation);
                Character cc = child.GetComponent<Character>();
                ZNetView cnv = child.GetComponent<ZNetView>();
                // A child missing Character or a valid ZNetView is skipped, so its generation, XP,
                // health and scale are not written.
                if (cc == null || cnv == null || !cnv.IsValid())
                {
                    continue;
                }
                // Generation and XP factor go into the child's ZDO so the split limit and the
                // kill-XP scaling follow the child across the network.
                cnv.GetZDO().Set(SwampUtil.GenKey, gen + 1, false);
                cnv.GetZDO().Set(SwampUtil.XpKey, childXp);
                cc.SetMaxHealth(childHp);
                cc.SetHealth(childHp);
                cnv.SetLocalScale(Vector3.one * scale);
            }

            SwampUtil.Fx("fx_blobLava_explosion", transform.position);
            TWLog.Debug($"[Bestiary] pudding (gen {gen}, {hp:0} HP) split into two of {childHp:0} HP");
            // The parent is removed after both children are made, so its health does not carry
            // over beyond the halves.
            SwampUtil.Vanish(gameObject);
        }

        /// <summary>
        /// Starts at -1 so no frame matches before the first qualifying hit.
        /// </summary>
        private int _splitFrame = -1;
    }

    /// <summary>Mound: heals from lightning damage instead of taking it.</summary>
    public sealed class TWMound : MonoBehaviour, ITWDamageObserver
    {
        private Character _ch;

        private void Awake()
        {
            _ch = GetComponent<Character>();
        }

        /// <summary>
        /// Absorb is called at both stages. The first call zeroes the lightning, so the second sees
        /// none, and the creature heals only once per hit.
        /// </summary>
        void ITWDamageObserver.OnIncoming(HitData hit) { Absorb(hit); }
        void ITWDamageObserver.OnBeforeApply(HitData hit) { Absorb(hit); }
        void ITWDamageObserver.OnAfterApply(HitData hit, float healthBefore) { }

        /// <summary>
        /// Moves the lightning portion of the hit into healing. The other damage types in the hit
        /// stay as they are.
        /// </summary>
        private void Absorb(HitData hit)
        {
            float bolt = hit.m_damage.m_lightning;
            if (bolt <= 0f || _ch == null || _ch.IsDead())
            {
                return;
            }
            hit.m_damage.m_lightning = 0f;
            _ch.Heal(bolt, true);
        }
    }

    /// <summary>Fire magmin: detonates when it dies.</summary>
    public sealed class TWMagminBurst : MonoBehaviour
    {
        private Character _ch;

        /// <summary>
        /// Subscribes to the death event here and unsubscribes in OnDestroy, so the delegate does
        /// not outlive the component.
        /// </summary>
        private void Awake()
        {
            _ch = GetComponent<Character>();
            if (_ch != null)
            {
                _ch.m_onDeath += Burst;
            }
        }

        private void OnDestroy()
        {
            if (_ch != null)
            {
                _ch.m_onDeath -= Burst;
            }
        }

        /// <summary>
        /// Deals MagminBurstDamage fire damage to every living player within MagminBurstRadius of
        /// the creature's center. The distance test compares squared lengths: with a radius of 5, a
        /// player 4 units away (16 ≤ 25) is hit, and one 6 units away (36 &gt; 25) is not.
        /// </summary>
        private void Burst()
        {
            try
            {
                float dmg = SwampCfg.MagminBurstDamage.Value;
                float r = SwampCfg.MagminBurstRadius.Value;
                Vector3 at = _ch.GetCenterPoint();
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p == null || p.IsDead())
                    {
                        continue;
                    }
                    Vector3 d = p.transform.position - at;
                    if (d.sqrMagnitude > r * r)
                    {
                        continue;
                    }
                    HitData hit = new HitData();
                    hit.m_damage.m_fire = dmg;
                    hit.m_point = p.GetCenterPoint();
                    // The push direction points from the blast to the player. When the player is
                    // within 0.1 units of the center (squared length 0.01), it falls back to
                    // straight up so normalizing a near-zero vector is avoided.
                    hit.m_dir = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.up;
                    hit.m_pushForce = 20f;
                    hit.m_hitType = HitData.HitType.EnemyHit;
                    p.Damage(hit);
                }
                SwampUtil.Fx("fx_fireball_staff_explosion", at);
            }
            catch (Exception ex)
            {
                Safe.Log("TWMagminBurst", ex);
            }
        }
    }

    /// <summary>Swamp hag: while it has a target, summons decoys that share its
    /// look.</summary>
    public sealed class TWHagDecoys : MonoBehaviour
    {
        private Character _ch;
        private ZNetView _nview;
        private BaseAI _ai;
        private float _timer;

        /// <summary>
        /// The first cast is delayed by a random 3 to 6 seconds, so hags that spawn together do not
        /// all cast at once.
        /// </summary>
        private void Awake()
        {
            _ch = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
            _ai = GetComponent<BaseAI>();
            _timer = UnityEngine.Random.Range(3f, 6f);
        }

        /// <summary>
        /// Only the owner counts down and casts, and not while SpellStatus reports the hag
        /// disabled. Without a target it checks again every 1.5 seconds. After a cast it waits
        /// HagDecoyInterval, never less than 2 seconds.
        /// </summary>
        private void Update()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || _ch == null || _ch.IsDead())
            {
                return;
            }
            if (SpellStatus.IsDisabled(_ch))
            {
                return;
            }
            _timer -= Time.deltaTime;
            if (_timer > 0f)
            {
                return;
            }
            if (_ai == null || _ai.GetTargetCreature() == null)
            {
                _timer = 1.5f;
                return;
            }
            _timer = Mathf.Max(2f, SwampCfg.HagDecoyInterval.Value);
            try
            {
                Cast();
            }
            catch (Exception ex)
            {
                Safe.Log("TWHagDecoys.Cast", ex);
            }
        }

        /// <summary>
        /// Spawns HagDecoyCount decoys one at a time and stops at the first spawn that fails. Each
        /// decoy copies the hag's model, skin, hair and beard values from its ZDO, so it looks like
        /// the hag.
        /// </summary>
        private void Cast()
        {
            ZDO z = _nview.GetZDO();
            for (int i = 0; i < SwampCfg.HagDecoyCount.Value; i++)
            {
                GameObject d = SwampUtil.SpawnNear("TW_HagDecoy", transform, 1.5f, 3.5f);
                if (d == null)
                {
                    return;
                }
                ZDO dz = SwampUtil.Zdo(d.transform);
                if (dz != null)
                {
                    dz.Set(ZDOVars.s_modelIndex, z.GetInt(ZDOVars.s_modelIndex, 1), false);
                    dz.Set(ZDOVars.s_skinColor, z.GetVec3(ZDOVars.s_skinColor, Vector3.one));
                    dz.Set(ZDOVars.s_hairColor, z.GetVec3(ZDOVars.s_hairColor, Vector3.one));
                    dz.Set(ZDOVars.s_hairItem, z.GetInt(ZDOVars.s_hairItem, 0), false);
                    dz.Set(ZDOVars.s_beardItem, z.GetInt(ZDOVars.s_beardItem, 0), false);
                    // Marks the decoy's look as set and records the hag as its master.
                    dz.Set("TW_LookDone", 1);
                    dz.Set("TW_master", _ch.GetZDOID());
                    // A zero XP factor means the KillXp postfix scales the kill reward by
                    // GetXpScale for this decoy.
                    dz.Set(SwampUtil.XpKey, 0f);
                    SwampUtil.Fx("fx_ArtisanPress_Poof", d.transform.position + Vector3.up);
                }
            }
        }
    }

    /// <summary>Swamp hag decoy: vanishes when it is hit, when it dies or after
    /// a set time.</summary>
    public sealed class TWDecoy : MonoBehaviour
    {
        private Character _ch;
        private ZNetView _nview;
        private float _age;
        private bool _hit;

        /// <summary>
        /// Watches the damage event so a single hit of any size makes the decoy vanish.
        /// </summary>
        private void Awake()
        {
            _ch = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
            if (_ch != null)
            {
                _ch.m_onDamaged += OnDamaged;
            }
        }

        private void OnDestroy()
        {
            if (_ch != null)
            {
                _ch.m_onDamaged -= OnDamaged;
            }
        }

        private void OnDamaged(float damage, Character attacker)
        {
            _hit = true;
        }

        /// <summary>
        /// Only the owner ages the decoy and removes it. The _hit flag set by the damage event is
        /// acted on here, on the owner's next Update.
        /// </summary>
        private void Update()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }
            _age += Time.deltaTime;
            if (_hit || _age >= SwampCfg.HagDecoySeconds.Value || (_ch != null && _ch.IsDead()))
            {
                SwampUtil.Fx("fx_ArtisanPress_Poof", transform.position + Vector3.up);
                SwampUtil.Vanish(gameObject);
            }
        }
    }

    /// <summary>Backs away from its target when the target comes too close, then
    /// stays calm for a while.</summary>
    public sealed class TWKeepDistance : MonoBehaviour
    {
        /// <summary>
        /// Maps each MonsterAI to its keep-distance component so the UpdateAI prefix can find it
        /// without a component lookup every frame. Entries are added in Awake and removed in
        /// OnDestroy.
        /// </summary>
        internal static readonly Dictionary<MonsterAI, TWKeepDistance> ByAi =
            new Dictionary<MonsterAI, TWKeepDistance>();

        private MonsterAI _monsterAi;
        private Character _me;
        private float _fleeUntil;
        private float _calmUntil;

        private void Awake()
        {
            _monsterAi = GetComponent<MonsterAI>();
            _me = GetComponent<Character>();
            if (_monsterAi != null)
            {
                ByAi[_monsterAi] = this;
            }
        }

        private void OnDestroy()
        {
            if (_monsterAi != null)
            {
                ByAi.Remove(_monsterAi);
            }
        }

        /// <summary>True if the owner should skip the normal update.</summary>
        internal bool Run(MonsterAI ai, float dt)
        {
            // Returns true only while the creature is fleeing, which tells the prefix to skip the
            // normal AI update. It needs a target, a living owned character, and no SpellStatus
            // disable.
            if (ai == null)
            {
                return false;
            }
            Character ch = _me != null ? _me : ai.m_character;
            if (ch == null || ch.IsDead() || !ch.IsOwner())
            {
                return false;
            }
            if (SpellStatus.IsDisabled(ch))
            {
                return false;
            }
            Character target = ai.GetTargetCreature();
            if (target == null)
            {
                return false;
            }
            // Falls back to 6 units when the config entry does not exist. A value of zero or less
            // turns the behaviour off.
            float keep = SwampCfg.NecroKeepDistance != null ? SwampCfg.NecroKeepDistance.Value : 6f;
            float now = Time.time;
            // During an active flee window it keeps fleeing, even if the target has already fallen
            // behind.
            if (now < _fleeUntil)
            {
                return ai.Flee(dt, target.transform.position);
            }
            // After a flee there is a calm window in which normal AI runs however close the target
            // is. This keeps the creature from fleeing without pause.
            if (now < _calmUntil || keep <= 0f)
            {
                return false;
            }
            if ((target.transform.position - transform.position).sqrMagnitude >= keep * keep)
            {
                return false;
            }
            // Worked example: with keep 6 and the target 5 units away (25 < 36), the creature
            // flees from now to now + 1.5 seconds and stays calm until now + 4.5 seconds. After
            // that it may flee again.
            _fleeUntil = now + 1.5f;
            _calmUntil = _fleeUntil + 3f;
            return ai.Flee(dt, target.transform.position);
        }
    }

    /// <summary>Applies a creature's tint again a few times after it spawns.</summary>
    public sealed class TWTintLater : MonoBehaviour
    {
        /// <summary>
        /// Runs as a coroutine. It waits one frame before reading the tint, then reapplies it after
        /// each wait.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            TWCreature tw = GetComponent<TWCreature>();
            yield return null;
            Color? tint = tw != null && tw.Def != null ? tw.Def.Tint : (Color?)null;
            if (tint == null)
            {
                yield break;
            }
            // The waits run back to back, so the tint is applied about 0.5, 2 and 5 seconds after
            // the first frame. The first exception ends the sequence.
            foreach (float wait in new[] { 0.5f, 1.5f, 3f })
            {
                yield return new WaitForSeconds(wait);
                try
                {
                    TWTint.ApplyNew(gameObject, tint.Value);
                }
                catch (Exception ex)
                {
                    Safe.Log("TWTintLater", ex);
                    yield break;
                }
            }
        }
    }

    // ------------------------------------------------------------------
    // Hooks and combat delegates
    // ------------------------------------------------------------------

    internal static class SwampHooks
    {
        /// <summary>
        /// Guards Register so the pipeline handler is added only once, however often Register is
        /// called.
        /// </summary>
        private static bool _done;

        public static void Register()
        {
            if (_done)
            {
                return;
            }
            _done = true;

            // Forwards incoming hits to the creature's TWCreature only when it has observers. For
            // pudding and mound, this is where OnIncoming is reached.
            DamagePipeline.AddIncoming(310, "Bestiary.swamp",
                delegate (Character target, HitData hit)
                {
                    TWCreature tw;
                    if (target != null && hit != null
                        && target.TryGetComponent<TWCreature>(out tw) && tw.HasObservers)
                    {
                        tw.Incoming(hit);
                    }
                });
        }
    }

    /// <summary>Observer hooks around applied damage. Runs for every creature;
    /// does nothing unless the creature has observers.</summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class Patch_Character_ApplyDamage_Swamp
    {
        /// <summary>
        /// Runs BeforeApply before the game applies the damage, so observers can still change the
        /// hit, as the mound does with lightning. The postfix calls AfterApply once damage is
        /// applied.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                TWCreature tw;
                if (hit == null || !__instance.TryGetComponent<TWCreature>(out tw) || !tw.HasObservers)
                {
                    return;
                }
                tw.BeforeApply(hit);
            }
            catch (Exception ex)
            {
                Safe.Log("Character.ApplyDamage prefix", ex);
            }
        }

        [HarmonyPostfix]
        private static void Postfix(Character __instance, HitData hit)
        {
            try
            {
                TWCreature tw;
                if (hit == null || !__instance.TryGetComponent<TWCreature>(out tw) || !tw.HasObservers)
                {
                    return;
                }
                tw.AfterApply(hit);
            }
            catch (Exception ex)
            {
                Safe.Log("Character.ApplyDamage postfix", ex);
            }
        }
    }

    /// <summary>Scales kill XP by a creature's per-instance XP factor.</summary>
    [HarmonyPatch(typeof(ChallengeRatings), "KillXp")]
    internal static class Patch_KillXp_Scale
    {
        /// <summary>
        /// Only scales down. A factor at or above 0.999 leaves the reward unchanged. For example,
        /// 40 XP with a factor of 0.25 (a second-generation pudding) becomes 10.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Character c, ref int __result)
        {
            try
            {
                if (__result <= 0 || c == null)
                {
                    return;
                }
                float s = SwampUtil.GetXpScale(c);
                if (s < 0.999f)
                {
                    __result = Mathf.Max(0, Mathf.RoundToInt(__result * s));
                }
            }
            catch (Exception ex)
            {
                Safe.Log("ChallengeRatings.KillXp postfix", ex);
            }
        }
    }

    /// <summary>While paralyzed, the local player takes no input except looking
    /// around.</summary>
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class Patch_PlayerController_TakeInput_Paralysis
    {
        /// <summary>
        /// Blocks input only for calls with look set to false, so looking around still works while
        /// paralyzed.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(bool look, ref bool __result)
        {
            try
            {
                if (!look && __result && SwampStatus.LocalParalyzed())
                {
                    __result = false;
                }
            }
            catch (Exception ex)
            {
                Safe.Log("PlayerController.TakeInput postfix", ex);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class Patch_Player_TakeInput_Paralysis
    {
        /// <summary>
        /// Checks the player instance against the local player, so other players' input results are
        /// not touched.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Player __instance, ref bool __result)
        {
            try
            {
                if (__result && __instance == Player.m_localPlayer && SwampStatus.LocalParalyzed())
                {
                    __result = false;
                }
            }
            catch (Exception ex)
            {
                Safe.Log("Player.TakeInput postfix", ex);
            }
        }
    }

    /// <summary>Keep-distance creatures back away from their target while that
    /// target is close. Returns true to skip the creature's normal update.</summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class Patch_MonsterAI_UpdateAI_KeepDistance
    {
        /// <summary>
        /// Returning true lets the original UpdateAI run. Returning false skips it and reports true
        /// as its result. The empty-map check avoids a lookup when no keep-distance creature
        /// exists.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            try
            {
                TWKeepDistance kd;
                if (TWKeepDistance.ByAi.Count == 0 || !TWKeepDistance.ByAi.TryGetValue(__instance, out kd))
                {
                    return true;
                }
                if (!kd.Run(__instance, dt))
                {
                    return true;
                }
                __result = true;
                return false;
            }
            catch (Exception ex)
            {
                Safe.Log("MonsterAI.UpdateAI prefix", ex);
                return true;
            }
        }
    }

    // ------------------------------------------------------------------
    // Status effects
    // ------------------------------------------------------------------

    internal static class SwampStatus
    {
        /// <summary>
        /// The names are repeated as literals in the hash fields below. Renaming one means changing
        /// both, or lookups by hash stop matching.
        /// </summary>
        public const string ParalyzedName = "SE_TW_Paralyzed";
        public const string EngulfedName = "SE_TW_Engulfed";
        public const string BleedName = "SE_TW_Bleed";
        public const string HealingName = "SE_TW_Healing";

        public static readonly int ParalyzedHash = "SE_TW_Paralyzed".GetStableHashCode();
        public static readonly int EngulfedHash = "SE_TW_Engulfed".GetStableHashCode();
        public static readonly int BleedHash = "SE_TW_Bleed".GetStableHashCode();
        public static readonly int HealingHash = "SE_TW_Healing".GetStableHashCode();

        /// <summary>
        /// Holds the healing effect instance once RegisterAll has built it. It is null before
        /// registration or if building it failed.
        /// </summary>
        public static SE_TW_Healing Healing;

        private static bool _registered;

        /// <summary>
        /// These keys are what the $-prefixed strings passed to TWStatus.Make in RegisterAll refer
        /// to.
        /// </summary>
        public static void AddLocalization()
        {
            TWLoc.Add(new Dictionary<string, string>
            {
                { "tw_se_paralyzed", "Paralyzed" },
                { "tw_se_paralyzed_tt", "Your muscles lock up. You cannot move, attack or use items." },
                { "tw_se_paralyzed_msg", "You are paralyzed!" },
                { "tw_se_engulfed", "Engulfed" },
                { "tw_se_engulfed_tt", "A gelatinous cube holds you fast and dissolves you. Hurt the cube badly enough to break free." },
                { "tw_se_engulfed_msg", "You are engulfed!" },
                { "tw_se_engulfed_free", "You tear free of the cube!" },
                { "tw_se_bleed", "Bleeding" },
                { "tw_se_bleed_tt", "A leech has latched on. You lose blood over time." },
                { "tw_se_bleed_msg", "A giant leech latches on!" },
                { "tw_se_healing", "Healing potion" },
                { "tw_se_healing_tt", "Recently drank a Potion of Healing." },
            });
        }

        /// <summary>
        /// Runs once, guarded by _registered. Each effect is built and added inside its own Reg
        /// call, so one failure does not stop the others from registering.
        /// </summary>
        public static void RegisterAll()
        {
            if (_registered)
            {
                return;
            }
            _registered = true;
            Reg(delegate
            {
                TWStatus.Add(TWStatus.Make<SE_TW_Paralyzed>(ParalyzedName, "$tw_se_paralyzed",
                    "$tw_se_paralyzed_tt", "$tw_se_paralyzed_msg", "Guck", 1f));
            });
            Reg(delegate
            {
                TWStatus.Add(TWStatus.Make<SE_TW_Engulfed>(EngulfedName, "$tw_se_engulfed",
                    "$tw_se_engulfed_tt", "$tw_se_engulfed_msg", "Ooze", 4f));
            });
            Reg(delegate
            {
                TWStatus.Add(TWStatus.Make<SE_TW_Bleed>(BleedName, "$tw_se_bleed",
                    "$tw_se_bleed_tt", "$tw_se_bleed_msg", "Bloodbag", 6f));
            });
            Reg(delegate
            {
                Healing = TWStatus.Make<SE_TW_Healing>(HealingName, "$tw_se_healing",
                    "$tw_se_healing_tt", "", "MeadHealthMinor", 2f);
                TWStatus.Add(Healing);
            });
            TWLog.Info("[Bestiary] swamp status effects registered: "
                + "Paralyzed, Engulfed, Bleed, Healing");
        }

        /// <summary>
        /// Runs the action and logs any exception as an error instead of passing it on.
        /// </summary>
        private static void Reg(Action a)
        {
            try
            {
                a();
            }
            catch (Exception ex)
            {
                TWLog.Error($"[Bestiary] swamp status effect failed: {ex}");
            }
        }

        /// <summary>True while the local player is paralyzed.</summary>
        public static bool LocalParalyzed()
        {
            // Returns false when there is no local player or status manager, so the input patches
            // block nothing in that state.
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return false;
            }
            SEMan sem = p.GetSEMan();
            return sem != null && sem.HaveStatusEffect(ParalyzedHash);
        }
    }

    /// <summary>Frozen until it wears off, and safe from another paralysis for a
    /// short while afterwards. Players only; elves and half-elves are immune.</summary>
    public sealed class SE_TW_Paralyzed : StatusEffect
    {
        /// <summary>
        /// Maps character instance IDs to the time their immunity ends. Entries are written in Stop
        /// and read in CanAdd.
        /// </summary>
        private static readonly Dictionary<int, float> ImmuneUntil =
            new Dictionary<int, float>();

        /// <summary>
        /// Refuses non-players, players whose rules race is Elf or HalfElf, and players still
        /// inside their post-paralysis immunity window.
        /// </summary>
        public override bool CanAdd(Character character)
        {
            Player p = character as Player;
            if (p == null)
            {
                return false;
            }
            RaceId r = CharacterApi.RulesRaceOf(p);
            if (r == RaceId.Elf || r == RaceId.HalfElf)
            {
                return false;
            }
            float until;
            if (ImmuneUntil.TryGetValue(p.GetInstanceID(), out until) && Time.time < until)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A positive skill level is used as the duration in seconds. Zero or less keeps the
        /// existing m_ttl.
        /// </summary>
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            if (skillLevel > 0f)
            {
                m_ttl = skillLevel;
            }
        }

        /// <summary>
        /// While the effect is still running, a reapplication does not restart the clock, so
        /// repeated hits cannot extend a paralysis. Once it has expired, the base reset applies.
        /// </summary>
        public override void ResetTime()
        {
            if (m_ttl > 0f && m_time < m_ttl)
            {
                return;
            }
            base.ResetTime();
        }

        public override void ModifySpeed(float baseSpeed, ref float speed,
            Character character, Vector3 dir)
        {
            speed = 0f;
        }

        public override void ModifyJump(Vector3 baseJump, ref Vector3 jump)
        {
            jump = Vector3.zero;
        }

        /// <summary>
        /// Grants immunity starting when the paralysis ends, using ParalyzeImmunitySeconds or 3
        /// seconds by default. The table is cleared completely once it holds more than 64 entries,
        /// which keeps its size bounded.
        /// </summary>
        public override void Stop()
        {
            try
            {
                if (m_character != null)
                {
                    if (ImmuneUntil.Count > 64)
                    {
                        ImmuneUntil.Clear();
                    }
                    float immunity = SwampCfg.ParalyzeImmunitySeconds != null
                        ? SwampCfg.ParalyzeImmunitySeconds.Value : 3f;
                    ImmuneUntil[m_character.GetInstanceID()] = Time.time + immunity;
                }
            }
            catch (Exception ex)
            {
                Safe.Log("SE_TW_Paralyzed.Stop", ex);
            }
            base.Stop();
        }
    }

    /// <summary>Swallowed by a gelatinous cube: takes damage over time and
    /// cannot move. Hitting the cube hard enough makes it let go.</summary>
    public sealed class SE_TW_Engulfed : StatusEffect
    {
        /// <summary>
        /// The cube's ID, its max health and its health when the player was engulfed. They are used
        /// to measure how much damage the cube has taken since then.
        /// </summary>
        private ZDOID _cube = ZDOID.None;
        private float _cubeMax = 1f;
        private float _cubeStart;
        private float _tick = 1f;
        /// <summary>
        /// Set when the player breaks free. IsDone reports it, and it also lets ResetTime restart
        /// the effect.
        /// </summary>
        private bool _ended;

        public override bool CanAdd(Character character)
        {
            return character is Player;
        }

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            if (skillLevel > 0f)
            {
                m_ttl = skillLevel;
            }
        }

        /// <summary>
        /// Same no-extension rule as paralysis, except that a finished engulf can be reset.
        /// </summary>
        public override void ResetTime()
        {
            if (!_ended && m_ttl > 0f && m_time < m_ttl)
            {
                return;
            }
            base.ResetTime();
        }

        /// <summary>
        /// Finds the nearest living character with a TWCubeMarker within 6 units (36 squared) of
        /// the player. If none is found, no cube is tracked and the duration alone ends the effect.
        /// </summary>
        public override void Setup(Character character)
        {
            base.Setup(character);
            _ended = false;
            _tick = 1f;
            try
            {
                Character cube = null;
                float best = 36f;
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsDead()
                        || c.GetComponent<TWCubeMarker>() == null)
                    {
                        continue;
                    }
                    float d = (c.transform.position - character.transform.position).sqrMagnitude;
                    if (d < best)
                    {
                        best = d;
                        cube = c;
                    }
                }
                if (cube != null)
                {
                    _cube = cube.GetZDOID();
                    _cubeMax = Mathf.Max(1f, cube.GetMaxHealth());
                    _cubeStart = cube.GetHealth();
                }
            }
            catch (Exception ex)
            {
                Safe.Log("SE_TW_Engulfed.Setup", ex);
            }
        }

        /// <summary>
        /// Ends the effect early once the player has broken free, without waiting for the duration.
        /// </summary>
        public override bool IsDone()
        {
            return _ended || base.IsDone();
        }

        public override void ModifySpeed(float baseSpeed, ref float speed,
            Character character, Vector3 dir)
        {
            speed = 0f;
        }

        public override void ModifyJump(Vector3 baseJump, ref Vector3 jump)
        {
            jump = Vector3.zero;
        }

        /// <summary>
        /// First checks for escape, then deals damage once per second. The escape test reads the
        /// cube's health from its ZDO, so it works even if the cube is owned elsewhere.
        /// </summary>
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (_ended || m_character == null || m_character.IsDead())
            {
                return;
            }
            try
            {
                if (_cube != ZDOID.None && ZDOMan.instance != null)
                {
                    ZDO z = ZDOMan.instance.GetZDO(_cube);
                    float hp = z != null ? z.GetFloat(ZDOVars.s_health, _cubeMax) : 0f;
                    float need = SwampCfg.CubeEngulfBreakFraction != null
                        ? SwampCfg.CubeEngulfBreakFraction.Value : 0.2f;
                    // Ends when the cube's ZDO is gone, its health is at or below zero, or it has
                    // lost at least the break fraction of its max health since the engulf.
                    // Example: max 200, start 180, fraction 0.2 needs 40 damage, so the player is
                    // freed once the cube's health is at or below 140.
                    if (z == null || hp <= 0f || (_cubeStart - hp) >= need * _cubeMax)
                    {
                        _ended = true;
                        m_character.Message(MessageHud.MessageType.Center,
                            "$tw_se_engulfed_free");
                        return;
                    }
                }
                _tick -= dt;
                if (_tick > 0f)
                {
                    return;
                }
                // Adding 1 instead of setting 1 keeps any overshoot, so a long frame does not push
                // the next tick later.
                _tick += 1f;
                float dmg = SwampCfg.CubeEngulfPerSecond != null
                    ? SwampCfg.CubeEngulfPerSecond.Value : 4f;
                if (dmg <= 0f)
                {
                    return;
                }
                HitData hit = new HitData();
                hit.m_point = m_character.GetCenterPoint();
                hit.m_damage.m_damage = dmg;
                hit.m_hitType = HitData.HitType.Undefined;
                m_character.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
            }
            catch (Exception ex)
            {
                Safe.Log("SE_TW_Engulfed.Update", ex);
            }
        }
    }

    /// <summary>Leech bleed: damage every second.</summary>
    public sealed class SE_TW_Bleed : StatusEffect
    {
        private float _timer = 1f;

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            if (skillLevel > 0f)
            {
                m_ttl = skillLevel;
            }
        }

        /// <summary>
        /// Ticks once per second. The timer keeps counting even when the configured damage is zero
        /// or less, in which case nothing is dealt.
        /// </summary>
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            _timer -= dt;
            if (_timer > 0f)
            {
                return;
            }
            _timer += 1f;
            float dmg = SwampCfg.LeechBleedPerSecond != null
                ? SwampCfg.LeechBleedPerSecond.Value : 2f;
            if (dmg <= 0f || m_character == null || m_character.IsDead())
            {
                return;
            }
            HitData hit = new HitData();
            hit.m_point = m_character.GetCenterPoint();
            hit.m_damage.m_damage = dmg;
            hit.m_hitType = HitData.HitType.Undefined;
            m_character.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
        }
    }

    /// <summary>Potion of Healing: on setup it restores a rolled, scaled amount
    /// of health.</summary>
    public sealed class SE_TW_Healing : StatusEffect
    {
        /// <summary>
        /// The minimum and maximum of the 2d4+2 roll in RollHeal, before the multiplier. MinHeal
        /// and MaxHeal scale them the same way.
        /// </summary>
        internal const int BaseMin = 4;
        internal const int BaseMax = 10;

        public override void Setup(Character character)
        {
            base.Setup(character);
            try
            {
                int heal = RollHeal();
                if (heal > 0 && character != null)
                {
                    character.Heal(heal, true);
                }
            }
            catch (Exception ex)
            {
                Safe.Log("SE_TW_Healing.Setup", ex);
            }
        }

        /// <summary>
        /// Falls back to 3 when the config entry does not exist.
        /// </summary>
        internal static float Mult()
        {
            return SwampCfg.PotionHealingMultiplier != null
                ? SwampCfg.PotionHealingMultiplier.Value : 3f;
        }

        internal static int MinHeal()
        {
            return Mathf.Max(0, Mathf.RoundToInt(BaseMin * Mult()));
        }

        internal static int MaxHeal()
        {
            return Mathf.Max(0, Mathf.RoundToInt(BaseMax * Mult()));
        }

        internal static int RollHeal()
        {
            // Random.Range with ints excludes the upper bound, so each die is 1 to 4 and the total
            // is 4 to 10. Example: rolls of 3 and 2 give 7, which becomes 21 with the default
            // multiplier.
            int dice = UnityEngine.Random.Range(1, 5) + UnityEngine.Random.Range(1, 5) + 2;
            return Mathf.Max(0, Mathf.RoundToInt(dice * Mult()));
        }
    }

    /// <summary>Marks a gelatinous cube so a swallowed player can find it.</summary>
    public sealed class TWCubeMarker : MonoBehaviour
    {
    }
}
