/*
 * Handles character advancement. Kill XP is announced by the server and picked up by nearby
 * clients. Biome discovery also grants XP. A level cap based on defeated bosses limits how far
 * levels can rise. A damage-pipeline hook records recent player hits on creatures, so kills with
 * no direct attacker, such as burning or poison, can still be credited. Boss XP waits in a queue
 * until the cap rises or a deadline passes; Tick flushes that queue and grants any levels the cap
 * now allows.
 */
using System;
using System.Collections.Generic;
using TenthWorld.Rules;
using UnityEngine;

namespace TenthWorld.Core
{
    /// <summary>Earned advancement: mastery XP and level-ups.</summary>
    internal static class Progression
    {
        // ---------- level cap ----------

        internal const string RpcXpAward = "TW_XpAward";
        const float CapTtl = 5f;
        /// <summary>
        /// Cache for LevelCap: the time it was computed, the result, a dirty flag, and the
        /// key-count signature it was built from.
        /// </summary>
        static float _capAt = -9999f;
        static int _capValue;
        static bool _capDirty = true;
        static int _capSig;

        internal static int BossesDefeated()
        {
            // A BossKeyMode of "Player" checks only personal unique keys, "World" checks only
            // global keys, and any other value checks both.
            bool useG = CoreConfig.BossKeyMode.Value != "Player";
            bool useP = CoreConfig.BossKeyMode.Value != "World";
            string[] keys = CoreConfig.ParseStringList(CoreConfig.BossKeys.Value);
            int n = 0;
            var zs = ZoneSystem.instance;
            var p = Player.m_localPlayer;
            foreach (string k in keys)
            {
                bool hit = false;
                try
                {
                    if (useG && zs != null && zs.GetGlobalKey(k)) hit = true;
                    if (!hit && useP && p != null && p.HaveUniqueKey(k)) hit = true;
                }
                catch { }
                if (hit) n++;
            }
            return n;
        }

        internal static void InvalidateCap() { _capDirty = true; }

        static int CapSignature()
        {
            int gk = -1, uq = -1;
            try
            {
                var zs = ZoneSystem.instance;
                if (zs != null && zs.m_globalKeys != null) gk = zs.m_globalKeys.Count;
                var p = Player.m_localPlayer;
                if (p != null && p.m_uniques != null) uq = p.m_uniques.Count;
            }
            catch { }
            // Keys and uniques are append-only, so counts are a faithful change signature.
            return gk * 100003 + uq;
        }

        internal static int LevelCap()
        {
            float now = Time.unscaledTime;
            int sig = CapSignature();
            // The cached cap is reused for up to 5 s. It is recomputed when marked dirty, when the
            // key counts change, or when unscaled time reads earlier than the cache time.
            if (!_capDirty && sig == _capSig && now - _capAt < CapTtl && now >= _capAt) return _capValue;
            CoreConfig.PushToRules();
            _capValue = DndMath.LevelCap(BossesDefeated(), CoreConfig.MaxLevel.Value,
                RulesParams.BossLevelCaps);
            _capSig = sig;
            _capAt = now;
            _capDirty = false;
            return _capValue;
        }

        /// <summary>
        /// Negative amounts are raised to zero, but the call still runs so that levels can be
        /// granted and the record marked dirty.
        /// </summary>
        internal static void AddXp(int amount, string reason)
        {
            var r = CharacterStore.Local;
            if (r == null || !r.Confirmed) return;
            if (amount < 0) amount = 0;
            int cap = LevelCap();
            int before = r.Level;
            int stored = r.Xp;
            int newLevel;
            r.Xp = DndMath.ApplyXp(r.Xp, r.Level, amount, cap, out newLevel);
            if (amount > 0 && CoreConfig.ShowXpMessages.Value)
            {
                string why = string.IsNullOrEmpty(reason) ? "" : " (" + reason + ")";
                // The "banked" wording is chosen when ApplyXp changed stored XP by less than the
                // amount awarded.
                string msg = (r.Xp - stored) >= amount
                    ? string.Format("+{0} XP{1}", amount, why)
                    : string.Format("+{0} XP{1} (banked at level cap {2})", amount, why, cap);
                CoreUtil.Msg(MessageHud.MessageType.TopLeft, msg);
            }
            GrantLevels(r, before, newLevel);
            CharacterStore.MarkDirty();
        }

        /// <summary>
        /// Each level in (oldLevel, newLevel] that counts as an ASI level adds 2 pending points;
        /// for example, one such level in a two-level jump adds 2.
        /// </summary>
        internal static void GrantLevels(CharacterRecord r, int oldLevel, int newLevel)
        {
            if (newLevel <= oldLevel) return;
            for (int lv = oldLevel + 1; lv <= newLevel; lv++)
                if (DndMath.IsAsiLevel(lv)) r.PendingAsi += 2;
            r.Level = newLevel;
            PickCount granted = SpellPickData.GrantUpTo(r, newLevel);
            CoreUtil.Msg(MessageHud.MessageType.Center, string.Format("Level {0}!", newLevel));
            TWLog.Info(string.Format("[Core] level up {0} -> {1} (xp {2}, pending ASI {3}, new spell picks {4}, banked {5}c+{6}s)",
                oldLevel, newLevel, r.Xp, r.PendingAsi, granted, r.PendingCantripPicks, r.PendingSpellPicks));
            CharacterApi.RaiseLevelUp(oldLevel, newLevel);
        }

        /// <summary>
        /// Runs every frame: it releases boss XP that was held back, then grants any level the
        /// stored XP already earns but a lower cap had blocked.
        /// </summary>
        internal static void Tick()
        {
            var r = CharacterStore.Local;
            // With no confirmed character or no world loaded, queued boss XP is discarded rather
            // than applied later.
            if (r == null || !r.Confirmed || ZoneSystem.instance == null) { Pending.Clear(); return; }
            FlushPending();
            int cap = System.Math.Min(LevelCap(), DndMath.LevelFromXp(r.Xp));
            if (cap > r.Level) { int before = r.Level; GrantLevels(r, before, cap); CharacterStore.MarkDirty(); }
        }

        internal static void RecomputePendingAsi(CharacterRecord r)
        {
            int granted = 0;
            foreach (int g in r.AsiBonus) granted += g;
            // Each ASI level is worth 2 points, minus the points already spent. Example: 2 ASI
            // levels give 4 points; with 3 spent, 1 remains pending. The result never goes below
            // zero.
            r.PendingAsi = Math.Max(0, DndMath.AsiCount(r.Level) * 2 - granted);
        }

        // ---------- XP routing ----------

        static readonly Queue<ZDOID> RecentKills = new Queue<ZDOID>();

        /// <summary>Server side: any hostile non-player death broadcasts XP to nearby players.</summary>
        internal static void OnCharacterDied(Character c, HitData lastHit)
        {
            try
            {
                if (c == null || c.IsPlayer() || ZRoutedRpc.instance == null) return;
                ZDOID id = c.GetZDOID();
                if (RecentKills.Contains(id)) return;
                RecentKills.Enqueue(id);
                if (RecentKills.Count > 32) RecentKills.Dequeue();
                string prefab = Utils.GetPrefabName(c.gameObject);
                if (CrData.NoXp.Contains(prefab)) return;
                var faction = c.GetFaction();
                // Tamed and player-faction creatures never pay XP.
                if (c.IsTamed() || faction == Character.Faction.Players ||
                    faction == Character.Faction.PlayerSpawned) return;
                if (!CreditsKill(c, lastHit)) { TWLog.Debug("[XP] " + prefab + " died without a player-side killer: no XP"); return; }
                int xp = ChallengeRatings.KillXp(c);
                if (xp <= 0) return;
                TWLog.Debug(string.Format("[XP] {0} died at {1}: {2} XP broadcast", prefab, c.transform.position, xp));
                // Sent to every peer with the death position; each client then checks its own
                // distance in RPC_XpAward.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcXpAward,
                    c.transform.position, xp, c.m_name ?? prefab, c.IsBoss());
            }
            catch (Exception ex) { TWLog.Error("[XP] kill handler failed: " + ex); }
        }

        /// <summary>
        /// Time of the last player-side hit on each creature, used by CreditsKill when the killing
        /// hit has no attacker.
        /// </summary>
        static readonly Dictionary<ZDOID, float> LastCredit = new Dictionary<ZDOID, float>();
        const float CreditWindow = 60f;
        static float _nextCreditPrune;

        internal static void RegisterCredit()
        {
            // Hooks RecordCredit into the damage pipeline under the order value 900 and a fixed
            // ID.
            DamagePipeline.AddFinal(900, "tw.core.killcredit", RecordCredit);
        }

        static bool PlayerSide(Character a)
        {
            if (a == null) return false;
            // Tamed creatures count as player-side, so kills by pets are credited.
            if (a.IsPlayer() || a.IsTamed()) return true;
            var f = a.GetFaction();
            return f == Character.Faction.Players || f == Character.Faction.PlayerSpawned;
        }

        // Environmental damage (lava, spikes, hazards) has no attacker: exclude it,
        // otherwise a player falling into its own damage-over-time kill would be
        // credited and hand out XP.
        static void RecordCredit(Character target, HitData hit, ref float totalDamage)
        {
            if (target == null || hit == null || target.IsPlayer()) return;
            if (!PlayerSide(hit.GetAttacker())) return;
            float now = Time.time;
            LastCredit[target.GetZDOID()] = now;
            // Every 30 s, entries older than the 60 s window are removed. They are gathered into a
            // list first because a Dictionary cannot be changed while it is being enumerated.
            if (now >= _nextCreditPrune)
            {
                _nextCreditPrune = now + 30f;
                var stale = new List<ZDOID>();
                foreach (System.Collections.Generic.KeyValuePair<ZDOID, float> kv in LastCredit)
                    if (now - kv.Value > CreditWindow) stale.Add(kv.Key);
                for (int i = 0; i < stale.Count; i++) LastCredit.Remove(stale[i]);
            }
        }

        // Status damage preserves the last player hit. Classifying these types as
        // explicitly environmental must not steal recent player credit.
        static bool IsDotHit(HitData.HitType t)
        {
            switch (t)
            {
                case HitData.HitType.Burning:
                case HitData.HitType.Poisoned:
                case HitData.HitType.Freezing:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Server-side credit decision for a creature death.</summary>
        internal static bool CreditsKill(Character victim, HitData lastHit)
        {
            Character attacker = null;
            try { attacker = lastHit?.GetAttacker(); }
            catch { attacker = null; }
            return CreditsKill(victim, lastHit, attacker);
        }

        /// <summary>
        /// Whether a creature death credits a player: a player-side attacker, a
        /// player-attributed damage-over-time kill, or a recent player hit.
        /// Environmental kills — lava, spikes, falls — are
        /// never the credited damage source, so they grant no XP.
        /// </summary>
        internal static bool CreditsKill(Character victim, HitData lastHit, Character attacker)
        {
            if (lastHit == null) return false;
            // A known attacker settles the question on its own: a creature attacker gives no
            // credit even if a player hit recently.
            if (attacker != null) return PlayerSide(attacker);
            // Hits with no attacker that are not damage-over-time, and whose HitData reports no
            // attacker, are refused. Everything else falls back to checking for a player hit
            // within the last 60 s.
            if (!IsDotHit(lastHit.m_hitType) && !lastHit.HaveAttacker()) return false;
            if (victim == null) return false;
            float when;
            return LastCredit.TryGetValue(victim.GetZDOID(), out when)
                && Time.time - when <= CreditWindow;
        }

        /// <summary>Client side: award to the local player if close enough.</summary>
        internal static void RPC_XpAward(long sender, Vector3 pos, int xp, string name, bool boss)
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || p.IsDead() || xp <= 0) return;
                // Clients beyond XpShareRange of the death position get nothing; every client
                // within range gets the full amount, not a share.
                if (Vector3.Distance(p.transform.position, pos) > CoreConfig.XpShareRange.Value) return;
                string label = name;
                try { label = Localization.instance != null ? Localization.instance.Localize(name) : name; }
                catch { }
                // Boss XP is held until the cap rises above the cap seen at award time, or until 8
                // s of unscaled time pass, whichever comes first.
                if (boss)
                {
                    Pending.Add(new PendingXp { Xp = xp, Label = label, Cap = LevelCap(),
                        Deadline = Time.unscaledTime + BossXpWait });
                    return;
                }
                AddXp(xp, label);
            }
            catch (Exception ex) { TWLog.Error("[XP] award handler failed: " + ex); }
        }

        sealed class PendingXp { public int Xp; public string Label; public int Cap; public float Deadline; }
        static readonly List<PendingXp> Pending = new List<PendingXp>();
        const float BossXpWait = 8f;

        static void FlushPending()
        {
            if (Pending.Count == 0) return;
            int cap = LevelCap();
            // Walks the list backwards so RemoveAt does not skip the next entry.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                PendingXp pend = Pending[i];
                if (cap > pend.Cap || Time.unscaledTime >= pend.Deadline)
                {
                    Pending.RemoveAt(i);
                    AddXp(pend.Xp, pend.Label);
                }
            }
        }

        // ---------- biome discovery ----------

        // Low to high: Meadows, BlackForest, Swamp, Mountain, Plains tiers.
        static readonly Heightmap.Biome[] XpBiomes = {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
            Heightmap.Biome.Mountain, Heightmap.Biome.Plains,
            Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
        };

        /// <summary>
        /// The tier multiplies BiomeXpPerIndex. Example: at 100 per index Swamp pays 200 and
        /// Meadows pays 0. Ocean's tier is set in config, and unknown biomes pay 0.
        /// </summary>
        internal static int BiomeIndex(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return 0;
                case Heightmap.Biome.BlackForest: return 1;
                case Heightmap.Biome.Swamp: return 2;
                case Heightmap.Biome.Mountain: return 3;
                case Heightmap.Biome.Plains: return 4;
                case Heightmap.Biome.Mistlands: return 5;
                case Heightmap.Biome.AshLands: return 6;
                case Heightmap.Biome.DeepNorth: return 7;
                case Heightmap.Biome.Ocean: return CoreConfig.OceanBiomeTier.Value;
                default: return 0;
            }
        }

        /// <summary>New character: biomes already known at creation pay the same XP as discoveries.</summary>
        internal static int AwardKnownBiomes(Player p)
        {
            var r = CharacterStore.Local;
            if (r == null || !r.Confirmed || p == null) return 0;
            var known = p.m_knownBiome;
            if (known == null || known.Count == 0) return 0;
            int gained = 0, awarded = 0;
            for (int i = 0; i < XpBiomes.Length; i++)
            {
                Heightmap.Biome b = XpBiomes[i];
                if (!known.Contains(BiomeSector.GetBiomeName(b))) continue;
                string key = b.ToString();
                if (r.DiscoveredBiomes.Contains(key)) continue;
                r.DiscoveredBiomes.Add(key);
                gained += CoreConfig.BiomeXpPerIndex.Value * BiomeIndex(b);
                awarded++;
            }
            if (awarded == 0) return 0;
            TWLog.Info(string.Format("[XP] {0} biome(s) already known at character creation: {1} XP", awarded, gained));
            if (gained > 0) AddXp(gained, "biomes already discovered");
            else CharacterStore.MarkDirty();
            return awarded;
        }

        internal static void OnBiomeDiscovered(Heightmap.Biome biome)
        {
            var r = CharacterStore.Local;
            if (r == null || !r.Confirmed) return;
            // Ocean and None are never recorded or paid here.
            if (biome == Heightmap.Biome.None || biome == Heightmap.Biome.Ocean) return;
            string key = biome.ToString();
            if (r.DiscoveredBiomes.Contains(key)) return;
            r.DiscoveredBiomes.Add(key);
            int xp = CoreConfig.BiomeXpPerIndex.Value * BiomeIndex(biome);
            if (xp > 0) AddXp(xp, "discovered " + key);
            else CharacterStore.MarkDirty();
        }
    }
}
