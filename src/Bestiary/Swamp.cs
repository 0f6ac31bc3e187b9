/*
 * Holds the configurable tuning for swamp and crypt enemies and the behaviours that read it:
 * undead fortitude, life drain, and raising and dismissing minions. SwampCfg.Bind fills the config
 * entries; the fortitude and drain behaviours fall back to built-in values while an entry is still
 * null, but TWRaiser reads its entries directly inside a try block. TWRaiser spawns minions
 * through SwampUtil.SpawnNear and writes its own ZDOID and an XP scale of 0 into each new minion's
 * ZDO. TWMinion reads that master link back once a second and despawns itself once the master's
 * ZDO has been missing on two checks in a row.
 */
using System;
using System.Collections;
using BepInEx.Configuration;
using TenthWorld.Core;
using TenthWorld.Spells;
using UnityEngine;

namespace TenthWorld.Bestiary
{
    // =====================================================================
    // Bestiary.Swamp - swamp & crypt enemies.
    //
    // Shared rules of this file:
    //  - Raised undead (Wight zombies, Necromancer skeletons) give no XP (XpScale 0)
    //    and drop nothing.
    //  - Minions that crumble with their master vanish once the master's ZDO is gone.
    // =====================================================================
    internal static class SwampCfg
    {
        /// <summary>
        /// Config section name passed as the first argument to every TWConfig.Bind call below.
        /// </summary>
        private const string S = "Bestiary";

        // undead & hit effects
        public static ConfigEntry<float> ZombieFortitudeChance, GhoulParalyzeChance, GhoulParalyzeSeconds, ParalyzeImmunitySeconds;
        public static ConfigEntry<float> WightDrainHealFraction, WightRaiseInterval;
        public static ConfigEntry<int> WightMaxZombies;
        // black pudding
        public static ConfigEntry<float> PuddingSplitMinHealth, PuddingChildScale;
        public static ConfigEntry<int> PuddingMaxGenerations;
        // cube / mound / leech / magmin / hag
        public static ConfigEntry<float> CubeEngulfSeconds, CubeEngulfPerSecond, CubeEngulfBreakFraction;
        public static ConfigEntry<float> MoundGrappleSeconds, LeechBleedSeconds, LeechBleedPerSecond;
        public static ConfigEntry<float> MagminBurstDamage, MagminBurstRadius;
        public static ConfigEntry<float> HagDecoyInterval, HagDecoySeconds;
        public static ConfigEntry<int> HagDecoyCount;
        // cultists
        public static ConfigEntry<int> CultistGroupExtraMin, CultistGroupExtraMax;
        public static ConfigEntry<float> NecromancerGroupChance, NecroRaiseInterval, NecroKeepDistance;
        public static ConfigEntry<int> NecroMaxSkeletons;
        // loot chances (crypt chests & enemy drops)
        public static ConfigEntry<float> ScrollChestChance, PotionChestChance;
        public static ConfigEntry<float> ScrollWeightLevel1, ScrollWeightLevel2, ScrollWeightLevel3;
        public static ConfigEntry<float> CaptainScrollChance, CaptainPotionChance;
        public static ConfigEntry<float> CultistScrollChance, CultistPotionChance;
        public static ConfigEntry<float> NecromancerScrollChance, NecromancerPotionChance;
        public static ConfigEntry<float> HagPotionChance;
        public static ConfigEntry<float> PotionHealingMultiplier;

        /// <summary>
        /// Each entry is bound with a key, default, description and accepted range; every field
        /// stays null until this has run, which is why readers such as TWUndeadFortitude test for
        /// null first.
        /// </summary>
        public static void Bind()
        {
            ZombieFortitudeChance = TWConfig.Bind(S, "ZombieFortitudeChance", 0.5f,
                "Undead Fortitude: chance (0-1) that a Zombie drops to 1 HP instead of dying, unless the killing blow had fire or spirit damage.",
                new AcceptableValueRange<float>(0f, 1f));
            GhoulParalyzeChance = TWConfig.Bind(S, "GhoulParalyzeChance", 0.6f,
                "Chance (0-1) that a Ghoul hit paralyses its target. Elves and half-elves are immune.",
                new AcceptableValueRange<float>(0f, 1f));
            GhoulParalyzeSeconds = TWConfig.Bind(S, "GhoulParalyzeSeconds", 1f,
                "Seconds a Ghoul paralysis lasts (no movement, attacks or item use). A running paralysis is not extended.",
                new AcceptableValueRange<float>(0f, 10f));
            ParalyzeImmunitySeconds = TWConfig.Bind(S, "ParalyzeImmunitySeconds", 3f,
                "After a paralysis ends the player cannot be paralysed again for this long (prevents chain-paralysis by a group).",
                new AcceptableValueRange<float>(0f, 30f));
            WightDrainHealFraction = TWConfig.Bind(S, "WightDrainHealFraction", 0.5f,
                "Life Drain: a Wight heals this fraction of the damage its hits deal.",
                new AcceptableValueRange<float>(0f, 2f));
            WightRaiseInterval = TWConfig.Bind(S, "WightRaiseInterval", 20f,
                "Seconds between two Wight attempts to raise a Zombie (only while it has a target).",
                new AcceptableValueRange<float>(2f, 300f));
            WightMaxZombies = TWConfig.Bind(S, "WightMaxZombies", 2,
                "Maximum raised Zombies alive per Wight. Raised zombies give no XP and drop nothing.",
                new AcceptableValueRange<int>(0, 8));

            PuddingSplitMinHealth = TWConfig.Bind(S, "PuddingSplitMinHealth", 20f,
                "A Black Pudding hit by slashing or lightning damage splits only while it has more than this many HP left.",
                new AcceptableValueRange<float>(1f, 500f));
            PuddingMaxGenerations = TWConfig.Bind(S, "PuddingMaxGenerations", 2,
                "How many times a pudding line can split (2 = one pudding can become at most four).",
                new AcceptableValueRange<int>(0, 4));
            PuddingChildScale = TWConfig.Bind(S, "PuddingChildScale", 0.85f,
                "Size of each half relative to the pudding it split from.",
                new AcceptableValueRange<float>(0.4f, 1f));

            CubeEngulfSeconds = TWConfig.Bind(S, "CubeEngulfSeconds", 4f,
                "Maximum seconds a Gelatinous Cube holds an engulfed player (rooted, taking acid damage).",
                new AcceptableValueRange<float>(0f, 20f));
            CubeEngulfPerSecond = TWConfig.Bind(S, "CubeEngulfPerSecond", 4f,
                "Acid damage per second while engulfed (typeless: ignores armor).",
                new AcceptableValueRange<float>(0f, 100f));
            CubeEngulfBreakFraction = TWConfig.Bind(S, "CubeEngulfBreakFraction", 0.2f,
                "The engulfed player is released when the cube loses this fraction of its max HP while holding them.",
                new AcceptableValueRange<float>(0.01f, 1f));
            MoundGrappleSeconds = TWConfig.Bind(S, "MoundGrappleSeconds", 1.5f,
                "Seconds a Shambling Mound hit roots its target (grapple).",
                new AcceptableValueRange<float>(0f, 10f));
            LeechBleedSeconds = TWConfig.Bind(S, "LeechBleedSeconds", 6f,
                "Duration of the bleed a Giant Leech hit applies (latch).",
                new AcceptableValueRange<float>(0f, 30f));
            LeechBleedPerSecond = TWConfig.Bind(S, "LeechBleedPerSecond", 2f,
                "Damage per second of the Giant Leech bleed (ignores armor).",
                new AcceptableValueRange<float>(0f, 50f));
            MagminBurstDamage = TWConfig.Bind(S, "MagminBurstDamage", 14f,
                "Fire damage of a dying Magmin's burst to every player within MagminBurstRadius.",
                new AcceptableValueRange<float>(0f, 200f));
            MagminBurstRadius = TWConfig.Bind(S, "MagminBurstRadius", 3f,
                "Radius (m) of the Magmin death burst.",
                new AcceptableValueRange<float>(0.5f, 15f));
            HagDecoyInterval = TWConfig.Bind(S, "HagDecoyInterval", 15f,
                "Seconds between two Green Hag decoy casts (only while she has a target).",
                new AcceptableValueRange<float>(2f, 300f));
            HagDecoyCount = TWConfig.Bind(S, "HagDecoyCount", 2,
                "Illusory decoys created per cast.",
                new AcceptableValueRange<int>(0, 6));
            HagDecoySeconds = TWConfig.Bind(S, "HagDecoySeconds", 10f,
                "Seconds a decoy lasts (it also vanishes when hit).",
                new AcceptableValueRange<float>(1f, 60f));

            // Bound separately from CultistGroupExtraMax, with the same 0-8 range.
            CultistGroupExtraMin = TWConfig.Bind(S, "CultistGroupExtraMin", 1,
                "A natural cultist spawn brings this many (min) extra cultists.",
                new AcceptableValueRange<int>(0, 8));
            CultistGroupExtraMax = TWConfig.Bind(S, "CultistGroupExtraMax", 3,
                "... and at most this many.",
                new AcceptableValueRange<int>(0, 8));
            NecromancerGroupChance = TWConfig.Bind(S, "NecromancerGroupChance", 0.25f,
                "Chance that a cultist group is led by a Necromancer (replaces one extra cultist). Scaled by NecromancerSpawnMultiplier.",
                new AcceptableValueRange<float>(0f, 1f));
            NecroRaiseInterval = TWConfig.Bind(S, "NecroRaiseInterval", 12f,
                "Seconds between two Necromancer attempts to raise a skeleton (only while he has a target).",
                new AcceptableValueRange<float>(2f, 300f));
            NecroMaxSkeletons = TWConfig.Bind(S, "NecroMaxSkeletons", 3,
                "Maximum raised skeletons per Necromancer. They crumble when he dies and give no XP.",
                new AcceptableValueRange<int>(0, 8));
            NecroKeepDistance = TWConfig.Bind(S, "NecroKeepDistance", 6f,
                "The Necromancer backs away from enemies closer than this (m).",
                new AcceptableValueRange<float>(0f, 30f));

            ScrollChestChance = TWConfig.Bind(S, "ScrollChestChance", 0.35f,
                "Chance that a crypt chest (burial chamber / sunken crypt) holds a spell scroll when it is filled.",
                new AcceptableValueRange<float>(0f, 1f));
            PotionChestChance = TWConfig.Bind(S, "PotionChestChance", 0.30f,
                "Chance that a crypt chest holds a Potion of Healing.",
                new AcceptableValueRange<float>(0f, 1f));
            ScrollWeightLevel1 = TWConfig.Bind(S, "ScrollWeightLevel1", 4f,
                "Relative weight of level-1 spells when a random scroll is rolled.",
                new AcceptableValueRange<float>(0f, 100f));
            ScrollWeightLevel2 = TWConfig.Bind(S, "ScrollWeightLevel2", 3f,
                "Relative weight of level-2 spells.",
                new AcceptableValueRange<float>(0f, 100f));
            ScrollWeightLevel3 = TWConfig.Bind(S, "ScrollWeightLevel3", 2f,
                "Relative weight of level-3 spells.",
                new AcceptableValueRange<float>(0f, 100f));
            CaptainScrollChance = TWConfig.Bind(S, "BanditCaptainScrollChance", 0.12f,
                "Chance that a slain Bandit Captain drops a spell scroll.",
                new AcceptableValueRange<float>(0f, 1f));
            CaptainPotionChance = TWConfig.Bind(S, "BanditCaptainPotionChance", 0.25f,
                "Chance that a slain Bandit Captain drops a Potion of Healing.",
                new AcceptableValueRange<float>(0f, 1f));
            CultistScrollChance = TWConfig.Bind(S, "CultistScrollChance", 0.05f,
                "Chance that a slain Cultist drops a spell scroll.",
                new AcceptableValueRange<float>(0f, 1f));
            CultistPotionChance = TWConfig.Bind(S, "CultistPotionChance", 0.08f,
                "Chance that a slain Cultist drops a Potion of Healing.",
                new AcceptableValueRange<float>(0f, 1f));
            NecromancerScrollChance = TWConfig.Bind(S, "NecromancerScrollChance", 0.30f,
                "Chance that a slain Necromancer drops a spell scroll.",
                new AcceptableValueRange<float>(0f, 1f));
            NecromancerPotionChance = TWConfig.Bind(S, "NecromancerPotionChance", 0.30f,
                "Chance that a slain Necromancer drops a Potion of Healing.",
                new AcceptableValueRange<float>(0f, 1f));
            HagPotionChance = TWConfig.Bind(S, "GreenHagPotionChance", 0.40f,
                "Chance that a slain Green Hag drops a Potion of Healing.",
                new AcceptableValueRange<float>(0f, 1f));
            PotionHealingMultiplier = TWConfig.Bind(S, "PotionHealingMultiplier", 3f,
                "Potion of Healing restores between 4 and 10 times this many hit points at once (more likely near the middle). 3 = 12-30 HP, average 21.",
                new AcceptableValueRange<float>(0f, 20f));
        }
    }

    internal static class SwampUtil
    {
        /// <summary>
        /// Keys are hashed once, when the type is initialised, with the stable hash so every peer
        /// computes the same int for the same ZDO field.
        /// </summary>
        public static readonly int XpKey = "TW_xpScale".GetStableHashCode();
        public static readonly int GenKey = "TW_gen".GetStableHashCode();
        /// <summary>
        /// Kept as a string because it is passed straight to the ZDOID getter and setter, which
        /// take the name.
        /// </summary>
        public const string MasterKey = "TW_master";

        /// <summary>
        /// Returns null for a null component, a missing ZNetView or an invalid view, so callers
        /// need only test the result.
        /// </summary>
        public static ZDO Zdo(Component c)
        {
            ZNetView v = c != null ? c.GetComponent<ZNetView>() : null;
            return (v != null && v.IsValid()) ? v.GetZDO() : null;
        }

        public static float GetXpScale(Character c)
        {
            ZDO z = Zdo(c);
            // Default 1 means full XP for any creature that was never marked; raised minions get 0
            // written by TWRaiser.Raise.
            return z != null ? z.GetFloat(XpKey, 1f) : 1f;
        }

        public static void SetXpScale(GameObject go, float scale)
        {
            ZDO z = Zdo(go.transform);
            // Only the owner writes the value; on any other peer the call does nothing.
            if (z != null && z.IsOwner())
                z.Set(XpKey, scale);
        }

        public static ZDOID MasterOf(Component c)
        {
            ZDO z = Zdo(c);
            // ZDOID.None when there is no ZDO or no link; TWMinion treats None as having no master
            // and never crumbles.
            return z != null ? z.GetZDOID(MasterKey) : ZDOID.None;
        }

        // ---------------- spawning ----------------

        public static GameObject SpawnNear(string prefabName, Transform around, float minR, float maxR)
        {
            // Returns null without spawning when the scene is not ready, so callers must handle a
            // null result.
            if (ZNetScene.instance == null)
                return null;
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                TWLog.Warn("[Bestiary] prefab '" + prefabName + "' is not registered - cannot spawn it");
                return null;
            }
            // The normalised unit-circle point gives a random horizontal direction and the range
            // gives the distance; with minR 2 and maxR 4 the spot lies 2-4 m away.
            Vector2 ring = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(minR, maxR);
            Vector3 pos = around.position + new Vector3(ring.x, 0f, ring.y);
            float gh;
            // Snaps to the ground only if a solid height is found within 4 m of the anchor's
            // height; e.g. anchor at y 30 and ground at 31.5 gives y 31.7, while ground at 40
            // keeps y 30.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out gh, 1000)
                && Mathf.Abs(gh - around.position.y) < 4f)
                pos.y = gh + 0.2f;
            else
                pos.y = around.position.y;
            // Random yaw between 0 and 360 degrees, upright.
            return UnityEngine.Object.Instantiate<GameObject>(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        }

        public static void Fx(string prefabName, Vector3 pos)
        {
            // Exceptions are logged and swallowed so a failed cosmetic effect never aborts the
            // caller, such as Raise or Crumble; an unknown prefab is skipped without a warning,
            // unlike in SpawnNear.
            try
            {
                if (ZNetScene.instance == null)
                    return;
                GameObject fx = ZNetScene.instance.GetPrefab(prefabName);
                if (fx != null)
                    UnityEngine.Object.Instantiate<GameObject>(fx, pos, Quaternion.identity);
            }
            catch (Exception e)
            {
                Safe.Log("SwampUtil.Fx " + prefabName, e);
            }
        }

        public static void Vanish(GameObject go)
        {
            try
            {
                ZNetView v = go.GetComponent<ZNetView>();
                // Only the owner of a valid view destroys the object; on any other peer the call
                // does nothing.
                if (v != null && v.IsValid() && v.IsOwner() && ZNetScene.instance != null)
                    ZNetScene.instance.Destroy(go);
            }
            catch (Exception e)
            {
                Safe.Log("SwampUtil.Vanish", e);
            }
        }

        // ---------------- materials ----------------

        // a tinted transparent material from the first shader that is found
        public static Material GlassMaterial(Color color)
        {
            // Shader names are tried in this order and the first one found is used; null is
            // returned if none exists.
            string[] names = { "Sprites/Default", "Unlit/Lighting", "Custom/Tar" };
            foreach (string n in names)
            {
                Shader sh = Shader.Find(n);
                if (sh == null)
                    continue;
                Material m = new Material(sh);
                m.name = "TW_CubeGlass";
                // Only shaders that expose _Color receive the tint; the others keep their own
                // colour.
                if (m.HasProperty("_Color"))
                    m.SetColor("_Color", color);
                // 3000 is Unity's Transparent render queue, so the material draws after opaque
                // geometry.
                m.renderQueue = 3000;
                return m;
            }
            return null;
        }
    }

    // =====================================================================
    // UNDEAD: Fortitude (Zombie).
    //  - killing blow (drops hp to <= 0) rolls; CHANCE -> Character.SetHealth(1f)
    //  - ZERO if the killing blow had fire or spirit damage
    // =====================================================================
    public sealed class TWUndeadFortitude : MonoBehaviour, ITWDamageObserver
    {
        private Character _ch;
        /// <summary>
        /// Time.frameCount of the last fire or spirit hit seen; -1 never equals a real frame count,
        /// so no hit is marked until one arrives.
        /// </summary>
        private int _holyFrame = -1;

        private void Awake()
        {
            _ch = GetComponent<Character>();
        }

        private static bool Holy(HitData hit)
        {
            return hit.m_damage.m_fire > 0f || hit.m_damage.m_spirit > 0f;
        }

        /// <summary>
        /// Recorded at both incoming and before-apply stages, so the mark is set if either stage
        /// still carries fire or spirit damage.
        /// </summary>
        void ITWDamageObserver.OnIncoming(HitData hit)
        {
            if (Holy(hit))
                _holyFrame = Time.frameCount;
        }

        void ITWDamageObserver.OnBeforeApply(HitData hit)
        {
            if (Holy(hit))
                _holyFrame = Time.frameCount;
        }

        void ITWDamageObserver.OnAfterApply(HitData hit, float healthBefore)
        {
            // Health already at zero or below before this hit means there is nothing left to save.
            if (_ch == null || healthBefore <= 0f)
                return;
            // Acts only when this hit brought health to zero or below and the character is not yet
            // flagged dead.
            if (_ch.IsDead() || _ch.GetHealth() > 0f)
                return;
            // Any fire or spirit hit recorded in this same frame, not just the killing one,
            // prevents the save.
            if (_holyFrame == Time.frameCount)
                return;
            float chance = SwampCfg.ZombieFortitudeChance != null ? SwampCfg.ZombieFortitudeChance.Value : 0.5f;
            // Random.value lies in 0-1 inclusive: with chance 0.5 about half of killing blows are
            // survived, chance 0 never saves, and chance 1 fails only when the value is exactly 1.
            if (UnityEngine.Random.value >= chance)
                return;
            // Nothing here limits how often this triggers; every later killing blow rolls again.
            _ch.SetHealth(1f);
            TWLog.Debug("[Bestiary] Undead Fortitude: zombie stays on 1 HP");
        }
    }

    // =====================================================================
    // UNDEAD: Life Drain (Wight) - heals a fraction of the damage its hits deal.
    // =====================================================================
    public sealed class TWLifeDrain : MonoBehaviour, ITWHitLanded
    {
        private Character _ch;

        private void Awake()
        {
            _ch = GetComponent<Character>();
        }

        void ITWHitLanded.OnHitLanded(Character target, HitData hit)
        {
            // Only the owning peer heals, so the heal is applied once.
            if (_ch == null || target == null || hit == null || _ch.IsDead() || !_ch.IsOwner())
                return;
            // Uses the total damage of the hit as passed in: 20 damage with fraction 0.5 heals 10,
            // and with the maximum fraction 2 it heals 40.
            float dealt = hit.GetTotalDamage();
            float frac = SwampCfg.WightDrainHealFraction != null ? SwampCfg.WightDrainHealFraction.Value : 0.5f;
            if (dealt <= 0f || frac <= 0f)
                return;
            _ch.Heal(dealt * frac, true);
        }
    }

    // =====================================================================
    // Undead master/minion link.
    // =====================================================================

    // periodically raises minions while it has a target; master can be disabled by a spell
    public sealed class TWRaiser : MonoBehaviour
    {
        /// <summary>
        /// None disables raising, WightZombie raises zombies at once, and any other value takes the
        /// skeleton path with a delayed spawn.
        /// </summary>
        public TWRaiseKind Kind;

        private Character _ch;
        private ZNetView _nview;
        private BaseAI _ai;
        private ZSyncAnimation _zanim;
        /// <summary>
        /// Countdown to the next attempt; the random 4-9 s start staggers the first attempts of
        /// several raisers.
        /// </summary>
        private float _timer;

        private void Awake()
        {
            _ch = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
            _ai = GetComponent<BaseAI>();
            _zanim = GetComponent<ZSyncAnimation>();
            _timer = UnityEngine.Random.Range(4f, 9f);
        }

        private void Update()
        {
            // Only the owning peer runs the timer, so minions are spawned on one peer only.
            if (Kind == TWRaiseKind.None || _nview == null || !_nview.IsValid() || !_nview.IsOwner()
                || _ch == null || _ch.IsDead())
                return;
            // Returning before the countdown freezes the timer while the master is disabled.
            if (SpellStatus.IsDisabled(_ch)) // a disabling spell stops the raising
                return;
            _timer -= Time.deltaTime;
            if (_timer > 0f)
                return;

            // Without a target, the check is retried after 1.5 s instead of a full interval.
            if (_ai == null || _ai.GetTargetCreature() == null)
            {
                _timer = 1.5f;
                return;
            }
            try
            {
                if (Kind == TWRaiseKind.WightZombie)
                {
                    // The interval is reset before raising, so an attempt that spawns nothing
                    // still waits the full interval; the 2 s floor matches the config minimum.
                    _timer = Mathf.Max(2f, SwampCfg.WightRaiseInterval.Value);
                    Raise("TW_Zombie", SwampCfg.WightMaxZombies.Value);
                }
                else
                {
                    _timer = Mathf.Max(2f, SwampCfg.NecroRaiseInterval.Value);
                    // Checked before the animation so a full necromancer does not play it; Raise
                    // checks again after the delay because minions may have been raised or died
                    // meanwhile.
                    if (CountMinions() < SwampCfg.NecroMaxSkeletons.Value)
                    {
                        if (_zanim != null)
                            _zanim.SetTrigger("staff_summon");
                        // The skeleton spawns 0.8 s after the summon trigger.
                        StartCoroutine(RaiseDelayed("TW_RaisedSkeleton", SwampCfg.NecroMaxSkeletons.Value, 0.8f));
                    }
                }
            }
            catch (Exception e)
            {
                Safe.Log("TWRaiser.Update", e);
            }
        }

        private System.Collections.IEnumerator RaiseDelayed(string prefab, int max, float delay)
        {
            yield return new WaitForSeconds(delay);
            // The master may have died, lost ownership or become invalid during the wait, so this
            // is checked again before spawning.
            if (_ch == null || _ch.IsDead() || _nview == null || !_nview.IsValid() || !_nview.IsOwner())
                yield break;
            if (SpellStatus.IsDisabled(_ch)) // disabled during the delay
                yield break;
            try
            {
                Raise(prefab, max);
            }
            catch (Exception e)
            {
                Safe.Log("TWRaiser.RaiseDelayed", e);
            }
        }

        /// <summary>
        /// Scans every character and counts living ones with a TWMinion component whose stored
        /// master equals this character's ZDOID, whatever kind of minion they are.
        /// </summary>
        private int CountMinions()
        {
            ZDOID me = _ch.GetZDOID();
            int n = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c == _ch)
                    continue;
                if (c.GetComponent<TWMinion>() == null)
                    continue;
                if (SwampUtil.MasterOf(c) == me)
                    n++;
            }
            return n;
        }

        private void Raise(string prefabName, int max)
        {
            // A max of 0 disables raising; e.g. with WightMaxZombies 2 and two linked zombies
            // alive nothing spawns.
            if (max <= 0 || CountMinions() >= max)
                return;
            // The minion appears 2-4 m from the master.
            GameObject go = SwampUtil.SpawnNear(prefabName, transform, 2f, 4f);
            if (go == null)
                return;
            ZDO z = SwampUtil.Zdo(go.transform);
            if (z != null)
            {
                z.Set(SwampUtil.MasterKey, _ch.GetZDOID());
                // GetXpScale reads this 0 back as the minion's XP multiplier.
                z.Set(SwampUtil.XpKey, 0f); // raised minion: no XP
            }
            CharacterDrop drops = go.GetComponent<CharacterDrop>();
            if (drops != null && drops.m_drops != null)
                drops.m_drops.Clear(); // raised undead drop nothing

            SwampUtil.Fx("fx_summon_skeleton_spawn", go.transform.position);
            TWLog.Debug("[Bestiary] " + gameObject.name + " raised " + prefabName);
        }
    }

    // a minion tied to its master; disposable minions can crumble when the master dies
    public sealed class TWMinion : MonoBehaviour
    {
        /// <summary>
        /// When false, Update returns at once and the minion never checks on its master.
        /// </summary>
        public bool CrumbleWithMaster;

        private ZNetView _nview;
        /// <summary>
        /// The first check comes after a random 0.5-1.5 s so minions spread their checks; after
        /// that they run every second.
        /// </summary>
        private float _timer;
        /// <summary>
        /// Counts consecutive checks in which the master's ZDO was not found.
        /// </summary>
        private int _missing;

        /// <summary>
        /// Read fresh from the ZDO on each access rather than cached.
        /// </summary>
        internal ZDOID Master { get { return SwampUtil.MasterOf(this); } }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _timer = UnityEngine.Random.Range(0.5f, 1.5f);
        }

        private void Update()
        {
            if (!CrumbleWithMaster || _nview == null || !_nview.IsValid() || !_nview.IsOwner())
                return;
            _timer -= Time.deltaTime;
            if (_timer > 0f)
                return;
            _timer = 1f;
            try
            {
                ZDOID master = Master;
                // Without a stored master link the minion is never crumbled.
                if (master == ZDOID.None)
                    return;
                bool gone = ZDOMan.instance == null || ZDOMan.instance.GetZDO(master) == null;
                // A single successful lookup resets the count; at one check per second the minion
                // crumbles about 1-2 s after the master's ZDO disappears, and a missing ZDOMan
                // counts as a miss.
                _missing = gone ? _missing + 1 : 0;
                if (_missing >= 2) // master ZDO missing on two checks in a row: crumble
                    Crumble();
            }
            catch (Exception e)
            {
                Safe.Log("TWMinion.Update", e);
            }
        }

        /// <summary>
        /// Plays the spawn effect half a metre above the minion, then despawns it through Vanish,
        /// which only acts on the owner.
        /// </summary>
        internal void Crumble()
        {
            SwampUtil.Fx("fx_summon_skeleton_spawn", transform.position + Vector3.up * 0.5f);
            SwampUtil.Vanish(gameObject);
        }
    }
}
