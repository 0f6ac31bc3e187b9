/*
 * Spawns summoned creatures in a half ring in front of the caster, tames them, commands them to
 * follow, and records each one's ZDOID with the cast nonce and prefab name. UnsummonNonce and
 * UnsummonKind use that list to unsummon by cast or by prefab. Tick and Summon prune records whose
 * creature has died or whose ZDO is gone. Clear empties the list and makes the next Tick prune at
 * once.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TenthWorld.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TenthWorld.Spells
{
    /// <summary>
    ///     Summoned creatures are tamed and commanded to follow the summoner, and every spawn is
    ///     recorded with the cast nonce so it can be unsummoned by cast or by kind.
    /// </summary>
    internal static class SpellSummons
    {
        private sealed class Rec { public ZDOID Id; public int Nonce; public string Prefab; }
        private static readonly List<Rec> Spawned = new List<Rec>();

        /// <summary>
        /// Resetting _nextPrune to 0 means the next Tick that finds records prunes immediately.
        /// </summary>
        public static void Clear() { Spawned.Clear(); _nextPrune = 0f; }

        private const float PruneInterval = 10f;
        private static float _nextPrune;

        /// <summary>Drop records of dead or vanished summons every few seconds.</summary>
        internal static void Tick()
        {
            // Pruning runs at most once per PruneInterval seconds, and not at all when nothing is
            // recorded.
            if (Spawned.Count == 0 || Time.time < _nextPrune) return;
            Prune();
        }

        private static void Prune()
        {
            // The next prune time is set before the walk, so Summon's direct call also pushes back
            // the timed prune.
            _nextPrune = Time.time + PruneInterval;
            for (int i = Spawned.Count - 1; i >= 0; i--)
                if (IsGone(Spawned[i].Id)) Spawned.RemoveAt(i);
        }

        private static bool IsGone(ZDOID id)
        {
            try
            {
                // A missing ZDO means the creature no longer exists, so its record is dropped.
                if (ZDOMan.instance != null && ZDOMan.instance.GetZDO(id) == null) return true;
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                // A ZDO without a loaded instance here is kept, because its health can't be
                // checked on this machine.
                if (go == null) return false;
                Character c = go.GetComponent<Character>();
                return c == null || c.IsDead() || c.GetHealth() <= 0f;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Spawn `count` of a prefab around the caster, tame each and record it for UnsummonNonce.</summary>
        public static bool Summon(CastCtx c, string prefabName, int count, int maxInstances, string wakeAnim, string spawnFx, out string fail)
        {
            fail = null;
            Player p = c.P;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null) { fail = "The summoning fails."; TWLog.Warn("[Spells] summon prefab '" + prefabName + "' missing"); return false; }
            // Stale records are pruned before new ones are added.
            Prune();

            int spawned = 0;
            for (int i = 0; i < count; i++)
            {
                // half ring in front of the caster; snap to nearby ground
                Vector3 outward = Quaternion.AngleAxis((i + 0.5f) / count * 180f - 90f, Vector3.up) * p.transform.forward;
                // Angles spread evenly over 180°. For count 2, i=0 gives 0.5/2×180−90 = −45° and
                // i=1 gives 45°; count 1 gives 0°, straight ahead. Each spot is 2.2 units from the
                // caster.
                Vector3 pos = p.transform.position + outward * 2.2f;
                float ground;
                // Ground is searched from one unit above the spot. Without a hit, the caster's
                // height is used.
                if (SpellAim.GroundNear(pos + Vector3.up * 1f, out ground, 2f, 6f))
                    pos.y = ground + 0.1f;
                else
                    pos.y = p.transform.position.y;
                // If the spot ends up more than 4 units above or below the caster, it is abandoned
                // and the creature spawns at the caster's own position.
                if (Mathf.Abs(pos.y - p.transform.position.y) > 4f)
                    pos = p.transform.position + Vector3.up * 0.1f;

                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f));
                ZNetView znv = go.GetComponent<ZNetView>();
                if (znv != null && znv.IsValid())
                {
                    // Caster skill raises the spawned creature's skill factor linearly. With Skill
                    // 20 and SummonSkillFactor 0.05, mult is 1 + 20 × 0.05 = 2.
                    float mult = 1f + c.Skill * SpellCfg.SummonSkillFactor.Value;
                    znv.GetZDO().Set(ZDOVars.s_randomSkillFactor, mult);
                    // A maxInstances of 0 or less leaves the ZDO value unset.
                    if (maxInstances > 0) znv.GetZDO().Set(ZDOVars.s_maxInstances, maxInstances);
                    // Only creatures with a valid ZNetView are recorded, so any others can't be
                    // unsummoned by nonce or kind.
                    Spawned.Add(new Rec { Id = znv.GetZDO().m_uid, Nonce = c.Nonce, Prefab = prefabName });
                }
                // spirit guardians get their own setup
                if (prefabName == "TW_SpiritGuardian")
                    GuardianSummons.Configure(go, c);

                Tameable tame = go.GetComponent<Tameable>();
                // Commanding the tame with the caster makes the summon follow them.
                if (tame != null) tame.Command(p, false);
                if (!string.IsNullOrEmpty(wakeAnim))
                    go.GetComponent<ZSyncAnimation>()?.SetBool(wakeAnim, true);
                if (!string.IsNullOrEmpty(spawnFx)) SpellFx.OneShot(spawnFx, pos, Vector3.zero, 1f);
                spawned++;
            }
            if (spawned == 0) { fail = "There is no room to summon."; return false; }
            return true;
        }

        /// <summary>Unsummon every creature recorded for this cast.</summary>
        public static void UnsummonNonce(int nonce)
        {
            // A zero nonce unsummons nothing.
            if (nonce == 0) return;
            // The backward loop lets RemoveAt drop matches without skipping the next record.
            for (int i = Spawned.Count - 1; i >= 0; i--)
            {
                if (Spawned[i].Nonce != nonce) continue;
                Unsummon(Spawned[i].Id);
                Spawned.RemoveAt(i);
            }
        }

        /// <summary>Unsummon every recorded creature of this prefab, regardless of its nonce.</summary>
        public static void UnsummonKind(string prefab)
        {
            // Matches by prefab name only, so every recorded summon of that kind is removed,
            // whichever cast made it.
            for (int i = Spawned.Count - 1; i >= 0; i--)
            {
                if (Spawned[i].Prefab != prefab) continue;
                Unsummon(Spawned[i].Id);
                Spawned.RemoveAt(i);
            }
        }

        private static void Unsummon(ZDOID id)
        {
            try
            {
                // Only an instance loaded here that has a Tameable is unsummoned. The callers drop
                // the record either way.
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                Tameable tame = go != null ? go.GetComponent<Tameable>() : null;
                if (tame != null) tame.UnSummon();
            }
            catch (Exception ex) { TWLog.Debug("[Spells] unsummon failed: " + ex.Message); }
        }
    }

    /// <summary>
    /// Data record with four public fields: a spell id, an integer spell level, a key and a text.
    /// It has no behavior of its own.
    /// </summary>
    public sealed class SpellUnlock
    {
        public string SpellId;
        public int AtSpellLevel;
        public string Key;
        public string Text;
    }
}
