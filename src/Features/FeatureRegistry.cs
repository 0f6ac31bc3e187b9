// The registry every "what can this character do?" question is asked of.
//
//   ActiveFor(r)  — the abilities they can press, ≤1 per key.
//   AllFor(r)     — every feature they've been given, in level order, with a one-line
//                   description; actives are marked with their key.
//   Describe(id)  — one feature's name + description + key, for anything that wants to say what
//                   an id means.
//
// ActiveFor is cached on (record, level, class, race).

using System.Collections.Generic;
using TenthWorld.Core;

namespace TenthWorld.Features {
    public static class FeatureRegistry {
        // the actives that do something when pressed
        static readonly ActiveBase[] Actives = {
            new RageFeature(), new SongFeature(), new TurnUndeadFeature(), new WildGrowthFeature(),
            new SecondWindFeature(), new LayOnHandsFeature(), new CompanionFeature(),
            new MetamagicFeature(), new FamiliarFeature(), new ArcaneRecoveryFeature(),
            new RecklessFeature(), new SongModeFeature(), new ActionSurgeFeature(),
            new DivineSmiteFeature(), new BreathFeature(), new StoneEnduranceTile()
        };

        /// <summary>
        /// Holds the list from the last ActiveFor call. The same list instance is handed back while
        /// the cache key matches. It starts empty.
        /// </summary>
        static List<IActiveFeature> _cached = new List<IActiveFeature>(0);
        /// <summary>
        /// The record is matched by reference, not by value. Changes to fields other than Level,
        /// Class and Race, such as newly granted features, leave the cached list in place.
        /// </summary>
        static CharacterRecord _cachedFor; static int _cachedLevel; static ClassId _cachedClass; static RaceId _cachedRace;

        // ------ ActiveFor ------
        // One per KEY, in registry order.
        public static IEnumerable<IActiveFeature> ActiveFor(CharacterRecord r) {
            // A null record gets a new empty array, and the cache is neither read nor changed.
            if (r == null) return new IActiveFeature[0];
            // If the same record instance still has the same level, class and race, the earlier
            // list is returned without rescanning the registry.
            if (ReferenceEquals(r, _cachedFor) && r.Level == _cachedLevel && r.Class == _cachedClass
                && r.Race == _cachedRace) return _cached;

            // The capacity of 3 matches the three keys that can be filled.
            List<IActiveFeature> now = new List<IActiveFeature>(3);
            // The first owned entry in Actives order claims a key, and later owned entries for
            // that key are skipped. For example, if two owned features both use Feature1, only the
            // one listed earlier in Actives is returned.
            bool haveSlot1 = false, haveSlot2 = false, haveRacial = false;
            foreach (var a in Actives) {
                if (!CharacterApi.HasFeature(r, a.FeatureId)) continue;
                switch (a.Key) {
                    case FeatureKey.Racial:   if (haveRacial)  continue; haveRacial  = true; break;
                    case FeatureKey.Feature1:  if (haveSlot1)   continue; haveSlot1   = true; break;
                    case FeatureKey.Feature2:   if (haveSlot2)  continue; haveSlot2   = true; break;
                    // Keys other than Racial, Feature1 and Feature2 are never returned.
                    default: continue;
                }
                now.Add(a);
            }
            // The cache holds only one entry. Alternating calls for two different records
            // therefore rescan every time.
            _cached = now; _cachedFor = r; _cachedLevel = r.Level; _cachedClass = r.Class; _cachedRace = r.Race;
            return _cached;
        }

        // ------ AllFor → feature log (rule text) ------
        public static IEnumerable<FeatureInfo> AllFor(CharacterRecord r) {
            // A new list is built on every call and nothing is cached. A null record yields an
            // empty list.
            var list = new List<FeatureInfo>();
            if (r == null) return list;
            // A class with no definition contributes nothing, and racial traits are still added.
            var cd = ClassData.Get(r.Class);
            if (cd != null) {
                // Levels are copied and sorted so features come out in ascending level order,
                // whatever order the dictionary keys are in. Within one level, the array order is
                // kept. For example, keys {3,1,2} for a level-2 character give the level 1
                // entries, then the level 2 entries, and level 3 is skipped.
                var levels = new List<int>(cd.FeaturesByLevel.Keys);
                levels.Sort();
                foreach (int lv in levels)
                    if (lv <= r.Level)
                        foreach (var fid in cd.FeaturesByLevel[lv])
                            list.Add(Info(fid, lv));
            }
            // Racial traits come after all class features. They are marked Level 0 and are not
            // filtered by character level.
            var rc = RaceData.Get(r.Race);
            if (rc != null)
                foreach (var tid in rc.TraitIds)
                    list.Add(Info(tid, 0));   // racial: no level gate
            return list;
        }

        public static FeatureInfo Describe(string featureId) {
            // Empty ids and ids unknown to FeatureText give null rather than a placeholder entry.
            if (string.IsNullOrEmpty(featureId) || !FeatureText.Known(featureId)) return null;
            // The level reported is the lowest one at which any class grants the id, or 0 if none
            // does.
            return Info(featureId, FirstLevel(featureId));
        }

        /// <summary>
        /// The name falls back to the id and the description to an empty string. Active and Key
        /// come from the first Actives entry with a matching FeatureId; otherwise they keep their
        /// defaults.
        /// </summary>
        static FeatureInfo Info(string id, int level) {
            var fi = new FeatureInfo {
                Id = id, Name = FeatureText.NameOf(id) ?? id, Description = FeatureText.TextOf(id) ?? "", Level = level
            };
            foreach (var a in Actives)
                if (a.FeatureId == id) { fi.Active = true; fi.Key = a.Key; break; }
            return fi;
        }

        /// <summary>
        /// Scans every class definition. The value 0 means "not found yet", so 0 is also the result
        /// for ids that no class grants. For example, an id granted at level 5 by one class and
        /// level 3 by another returns 3.
        /// </summary>
        static int FirstLevel(string id) {
            int min = 0;
            foreach (var cd in ClassData.Defs.Values)
                foreach (var kv in cd.FeaturesByLevel)
                    if (System.Array.IndexOf(kv.Value, id) >= 0 && (min == 0 || kv.Key < min)) min = kv.Key;
            return min;
        }
    }
}

// ==================================================================
// Runner + lifecycle — one self-updating GameObject (survives scene loads)
// ==================================================================
namespace TenthWorld.Features {
    using UnityEngine;

    /// <summary>
    /// A single persistent instance runs the local player's feature upkeep. Darkvision light is
    /// updated every frame, and the rest runs on a one-second tick. Each step has its own
    /// try/catch, so one failing subsystem does not stop the steps after it.
    /// </summary>
    internal sealed class FeatureRunner : MonoBehaviour {
        static FeatureRunner _inst;
        /// <summary>
        /// This is the local player seen on the previous frame. Any change, including to or from
        /// null, triggers OnNewPlayer.
        /// </summary>
        Player _last;
        float _acc = 0f;
        /// <summary>
        /// Divine Sense stays silent until game time reaches this value. It is reset when the
        /// player changes.
        /// </summary>
        float _senseNotifyAt = 0f;

        internal static void Create() {
            // The static guard stops repeated calls from creating a second runner.
            // DontDestroyOnLoad keeps the object alive across scene loads.
            if (_inst != null) return;
            var go = new GameObject("TWF_Runner");
            Object.DontDestroyOnLoad(go);
            _inst = go.AddComponent<FeatureRunner>();
        }

        float _errorLogAt = 0f;
        /// <summary>
        /// Error logging is throttled to one message per 10 unscaled seconds, shared by all steps.
        /// Errors inside that window are dropped, not queued. Unscaled time keeps the throttle
        /// working while the time scale is 0.
        /// </summary>
        void Fail(string what, System.Exception e) {
            if (Time.unscaledTime < _errorLogAt) return;
            _errorLogAt = Time.unscaledTime + 10f;
            TWLog.Error("[Features] " + what + " failed: " + e);
        }

        void Update() {
            var p = (Player)Player.m_localPlayer;
            // This check runs before the null test, so feature state is also cleared when the
            // local player goes away.
            if (p != _last) { _last = p; OnNewPlayer(); }
            if (p == null) return;
            try { Darkvision.UpdateLight(p); } catch (System.Exception e) { Fail("darkvision light", e); }
            _acc += Time.deltaTime;
            // The accumulator is set back to zero rather than reduced by one, so any extra time is
            // discarded. For example, a single 2.5 s frame still produces one tick.
            if (_acc < 1f) return;
            _acc = 0f;
            // For a dead player, the ore glow is cleared and the rest of the tick is skipped.
            if (p.IsDead()) { OreGlow.Clear(); return; }
            try { OreGlow.Tick(p); } catch (System.Exception e) { Fail("ore glow", e); }
            // EnsurePassive runs before the R check below, so the passive effect is removed even
            // when there is no confirmed character.
            try { EnsurePassive(p); } catch (System.Exception e) { Fail("passive effect", e); }
            try { HealingSupport.SyncPoison(p); } catch (System.Exception e) { Fail("poison sync", e); }
            // Reading R recomputes FeatureState if it is dirty. With no confirmed character, the
            // aura, Divine Sense and companion steps are skipped.
            if (FeatureState.R == null) return;
            try { AuraPulse(p); } catch (System.Exception e) { Fail("aura", e); }
            try { SensePulse(p); } catch (System.Exception e) { Fail("divine sense", e); }
            try { Companion.Tick(p); } catch (System.Exception e) { Fail("companion", e); }
        }

        void OnNewPlayer() {
            FeatureRuntime.Reset();
            Companion.ForgetCurrent();
            Familiar.Forget();
            Darkvision.Reset();
            OreGlow.Clear();
            _senseNotifyAt = 0f;
            FeatureState.MarkDirty();
        }

        static void EnsurePassive(Player p) {
            var sem = p.GetSEMan(); if (sem == null) return;
            bool has = sem.HaveStatusEffect(FeatureStatus.H_Passive);
            // The passive status is kept present exactly while a confirmed record exists. Checking
            // first avoids adding it again on every tick.
            if (FeatureState.R != null) { if (!has) sem.AddStatusEffect(FeatureStatus.H_Passive); }
            else if (has) sem.RemoveStatusEffect(FeatureStatus.H_Passive, true);
        }

        static void AuraPulse(Player p) {
            if (!FeatureState.Aura) return;
            int mod = FeatureState.MagMod;
            if (mod <= 0) return;   // no MagMod, no aura
            // For example, an AuraPerMag of 1.5 with a MagMod of 3 gives 4.5, which
            // Mathf.RoundToInt rounds to 4, the nearest even number.
            int amt = Mathf.RoundToInt(FeatureCfg.AuraPerMag.Value * Mathf.Max(0, mod));
            if (amt <= 0) return;
            var near = Targeting.Around(p.transform.position, FeatureCfg.AuraRange.Value);
            for (int i = 0; i < near.Count; i++) {
                // Only living players are affected. The caster always qualifies, and other players
                // must be allies. The effect is reapplied on every one-second pulse.
                var c = near[i]; if (c == null || c.IsDead() || !c.IsPlayer()) continue;
                if (c == p || Targeting.IsAlly(p, c))
                    FeatureStatus.Apply(c, FeatureStatus.H_Aura, 2.5f, amt);
            }
        }

        void SensePulse(Player p) {
            if (!FeatureState.Sense) return;
            // The cooldown is set only after a detection. With nothing nearby, the check repeats
            // every tick.
            if (Time.time < _senseNotifyAt) return;
            float sc = Scaling.Factor(p, Faith.Skill);
            // The configured range is multiplied by a factor derived from the player's Faith
            // skill.
            float range = FeatureCfg.SenseRange.Value * sc;
            var near = Targeting.Around(p.transform.position, range);
            int count = 0; float nearest = float.MaxValue;
            // Divine Sense reports hostile undead and fiends; tamed ones are skipped.
            for (int i = 0; i < near.Count; i++) {
                var c = near[i];
                if (c == null || c == p || c.IsDead() || c.IsTamed()) continue;
                if (!FeatureState.IsUndeadOrFiend(c) || !Targeting.IsEnemy(p, c)) continue;
                // Distance is checked again against the same range, and the closest hit is kept
                // for the message.
                float d = Vector3.Distance(p.transform.position, c.transform.position); if (d > range) continue;
                count++; if (d < nearest) nearest = d;
            }
            // With nothing found, there is no cooldown, no skill training and no notice.
            if (count == 0) return;
            _senseNotifyAt = Time.time + FeatureCfg.SenseInterval.Value;
            Scaling.Train(p, Faith.Skill, 1f);
            // For example, two targets, the nearest at 12.2 m, give "Divine Sense: 2 undead or
            // fiends within 13 m".
            FeatureUi.Notify("Divine Sense: " + count + (count == 1 ? " undead or fiend" : " undead or fiends")
                + " within " + Mathf.CeilToInt(nearest) + " m");
        }

        /// <summary>
        /// FeaturesModule subscribes this method to CharacterApi.OnShortRest. If the heal works out
        /// below 1, nothing happens at all, not even the rested bonus.
        /// </summary>
        internal static void OnShortRest() {
            var p = (Player)Player.m_localPlayer; if (p == null) return;
            if (FeatureState.R == null || !FeatureState.SongOfRest) return;
            float heal = Scaling.Value(FeatureCfg.SongOfRestPower.Value * FeatureState.Tier(2), p, Skills.SkillType.BloodMagic);
            if (heal < 1f) return;
            int n = 0;
            var near = Targeting.Around(p.transform.position, FeatureCfg.SongOfRestRange.Value);
            for (int i = 0; i < near.Count; i++) {
                var c = near[i]; if (c == null || c.IsDead() || !c.IsPlayer()) continue;
                if (!Targeting.IsAlly(p, c)) continue;
                // the rested bonus lands whether or not they're hurt
                FeatureStatus.Apply(c, FeatureStatus.H_RestBonus, 1f, Mathf.RoundToInt(AbilityRules.RestedBonus.Value));
                // Players within half a point of full health get no heal and are not counted. For
                // example, 99.6 of 100 is skipped.
                if (c.GetHealth() >= c.GetMaxHealth() - 0.5f) continue;
                c.Heal(heal, true); n++;
            }
            // Skill training and the notice happen only when at least one ally was healed.
            if (n > 0) { Scaling.Train(p, Skills.SkillType.BloodMagic, 1f); FeatureUi.Notify("Song of Rest: " + n + (n == 1 ? " ally" : " allies") + " healed"); }
        }
    }
}

namespace TenthWorld.Features {
    using UnityEngine;
    using HarmonyLib;

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Patch_Game_Start_Features {
        /// <summary>
        /// Runs after Game.Start and registers the companion and Faith RPCs. A failure is logged,
        /// and startup continues.
        /// </summary>
        static void Postfix() {
            try { Companion.RegisterRpc(); FaithTraining.RegisterRpc(); TWLog.Debug("[Features] registered routed RPC TWF_CompLost"); }
            catch (System.Exception e) { TWLog.Error("[Features] RPC registration failed: " + e); }
        }
    }
}
