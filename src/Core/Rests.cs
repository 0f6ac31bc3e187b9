/*
 * Handles rest recovery for the local character and the skill- and level-based power scaling.
 * Rests.Tick is given elapsed seconds and builds short-rest progress only while the player sits or
 * is attached to something that is not a ship, bed or mount, has the rested status and is near a
 * burning fireplace. Reaching the configured seconds runs DoShortRest, and any failed condition
 * resets the progress. A Harmony patch on SetSleeping runs DoLongRest when the local player wakes.
 * Scaling binds synced config entries lazily on first read and turns base power into applied
 * values through a skill factor and a level tier curve.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using BepInEx.Configuration;

namespace TenthWorld.Core
{
    /// Rests — 5e long rest restores slots/HP/per-rest abilities.
    /// Short rest: sit or stay attached near a burning fire while rested.
    /// Leaving the fire or the fire going out interrupts the rest.
    internal static class Rests
    {
        internal static readonly string[] BaseShortRestIds = {
            "second_wind", "action_surge", "turn_undead",
            "breath_weapon", "stone_endurance", "bardic_song",
            "pact_familiar"
        };

        /// <summary>
        /// Seconds accumulated in the current short rest. Reset sets it back to zero whenever a
        /// resting condition fails.
        /// </summary>
        static float _progress;
        /// <summary>
        /// Time.time of the last progress message, used to space updates 15 seconds apart.
        /// </summary>
        static float _lastMsg;
        /// <summary>
        /// Set once the start message for the current rest has been shown. It also gates the
        /// "interrupted" message, so that message appears only for a rest that was announced.
        /// </summary>
        static bool _announced;
        /// <summary>
        /// Reused overlap buffer, so each fire scan examines at most 256 colliders and ignores any
        /// further hits.
        /// </summary>
        static readonly Collider[] Buffer = new Collider[256];
        /// <summary>
        /// The fire scan runs at most once per 0.9 seconds, and _fireNear holds its cached result
        /// in between.
        /// </summary>
        static float _nextFireCheck;
        static bool _fireNear;

        /// <summary>
        /// The result is a fraction from 0 to 1, with the needed time falling back to 60 seconds
        /// when the entry is unbound. For example, 30 s of 60 gives 0.5, and a needed time of zero
        /// gives 0.
        /// </summary>
        internal static float ShortRestProgress01
        {
            get
            {
                float needed = CoreConfig.ShortRestSeconds != null ? CoreConfig.ShortRestSeconds.Value : 60f;
                return needed > 0f ? Mathf.Clamp01(_progress / needed) : 0f;
            }
        }

        /// <summary>
        /// Clears _fireNear but not _nextFireCheck, so BurningFireNear reports no fire until its
        /// next scan is due.
        /// </summary>
        internal static void Reset()
        {
            _progress = 0f;
            _announced = false;
            _fireNear = false;
        }

        /// <summary>
        /// Does nothing without both a local record and a player. If healing throws, the failure is
        /// only logged, and the slot, feature and counter resets still stand.
        /// </summary>
        internal static void DoLongRest()
        {
            CharacterRecord rec = CharacterStore.Local;
            Player p = Player.m_localPlayer;
            if (rec == null || p == null) return;
            // Slot usage is kept as ten entries. A missing array or one of another length is
            // replaced before clearing.
            if (rec.SlotsUsed == null || rec.SlotsUsed.Length != 10) rec.SlotsUsed = new int[10];
            Array.Clear(rec.SlotsUsed, 0, rec.SlotsUsed.Length);
            SpellPoints.Refill(rec);
            rec.FeatureUses.Clear();
            rec.Counters.Clear();
            try { p.SetHealth(p.GetMaxHealth()); } catch (Exception e) { TWLog.Warn("[Rest] heal failed: " + e.Message); }
            Reset();
            CharacterStore.MarkDirty();
            CharacterApi.RaiseLongRest();
        }

        /// <summary>
        /// Refreshes short-rest features, then clears pact slots and refills the spell pool for
        /// pact casters. It then applies Arcane Recovery, stores the current day and resets the
        /// rest timer.
        /// </summary>
        internal static void DoShortRest()
        {
            CharacterRecord rec = CharacterStore.Local;
            if (rec == null) return;
            // Per-class short-rest features: refresh the appropriate FeatureUses entries.
            foreach (string fid in CharacterApi.ShortRestFeatureIds)
            {
                // Font of Inspiration: Bardic Song refreshes on short rest instead
                // of long rest.
                if (fid == "bardic_song" && !CharacterApi.HasFeature(rec, "font_of_inspiration"))
                    continue;
                // Removing the entry drops that feature's recorded uses. Bardic Song is skipped
                // here unless the character has Font of Inspiration.
                rec.FeatureUses.Remove(fid);
            }
            ClassDef cd = ClassData.Get(rec.Class);
            if (cd != null && cd.Caster == CasterType.Pact && rec.SlotsUsed != null)
                Array.Clear(rec.SlotsUsed, 0, rec.SlotsUsed.Length);
            // Pact casters regain their spell pool on a short rest
            if (cd != null && cd.Caster == CasterType.Pact)
                SpellPoints.Refill(rec);
            // Wizard Arcane Recovery.
            int arBonus = SpellPoints.ArcaneRecovery(rec, (int)Math.Floor(CurrentDay()));
            // ArcaneRecovery receives the floored day, so day 12.7 becomes 12. A positive bonus is
            // shown as a message, and any failure to show it is ignored.
            if (arBonus > 0)
            {
                try { Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                              "Arcane Recovery: +" + arBonus + " spell points", 0, null); }
                catch { }
            }
            // Stores the unfloored day, which ShortRestAvailableToday compares against.
            rec.LastShortRestDay = CurrentDay();
            Reset();
            CharacterStore.MarkDirty();
            CharacterApi.RaiseShortRest();
        }

        /// <summary>
        /// Returns 0 when either the environment or the network manager is missing, or when GetDay
        /// throws.
        /// </summary>
        internal static double CurrentDay()
        {
            try { return EnvMan.instance != null && ZNet.instance != null ? EnvMan.instance.GetDay() : 0; }
            catch { return 0; }
        }

        /// <summary>
        /// With the once-per-day option off, a rest is always available. Otherwise the current day
        /// must differ from the last rest day by more than 0.5. For example, last 12 and now 12
        /// blocks the rest, while now 13 allows it. An unbound option is treated as on.
        /// </summary>
        internal static bool ShortRestAvailableToday()
        {
            CharacterRecord rec = CharacterStore.Local;
            if (rec == null) return false;
            if (CoreConfig.ShortRestOncePerDay != null && !CoreConfig.ShortRestOncePerDay.Value) return true;
            return Math.Abs(rec.LastShortRestDay - CurrentDay()) > 0.5;
        }

        /// <summary>
        /// Checks run in order: player, confirmed record and alive status first, then daily
        /// availability and resting form. Only after both pass does time accumulate.
        /// </summary>
        internal static void Tick(float dt)
        {
            Player p = Player.m_localPlayer;
            CharacterRecord rec = CharacterStore.Local;
            if (p == null || rec == null || !rec.Confirmed || p.IsDead())
            {
                Reset();
                return;
            }
            if (!ShortRestAvailableToday() || !IsResting(p))
            {
                // The message appears only when progress existed and the rest had been announced,
                // so standing near a fire without resting stays silent.
                if (_progress > 0f && p != null && rec != null && rec.Confirmed && !p.IsDead() && _announced)
                    p.Message(MessageHud.MessageType.TopLeft, "Short rest interrupted", 0, null);
                Reset();
                return;
            }
            float needed = CoreConfig.ShortRestSeconds.Value;
            if (!_announced)
            {
                _announced = true;
                p.Message(MessageHud.MessageType.TopLeft, "Resting by the fire... (" + needed.ToString("0") + "s)", 0, null);
                _lastMsg = Time.time;
            }
            _progress += dt;
            // With 60 s needed, the tick that pushes progress to 60 or beyond completes the rest.
            // DoShortRest then resets progress and the announcement.
            if (_progress >= needed)
            {
                p.Message(MessageHud.MessageType.Center, "Short rest complete", 0, null);
                DoShortRest();
            }
            else if (Time.time - _lastMsg >= 15f)
            {
                // Progress updates appear every 15 seconds, so 15 s of 60 reads "Short rest 25%".
                _lastMsg = Time.time;
                p.Message(MessageHud.MessageType.TopLeft, "Short rest " + Mathf.RoundToInt(ShortRestProgress01 * 100f) + "%", 0, null);
            }
        }

        /// <summary>
        /// Sleeping and bed attachment are excluded here, because waking from sleep is handled as a
        /// long rest instead.
        /// </summary>
        static bool IsResting(Player p)
        {
            bool restingForm = p.IsSitting() || (p.IsAttached() && !p.IsAttachedToShip() && !p.InBed() && !p.IsRiding() && !p.IsSleeping());
            if (!restingForm) return false;
            if (!p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectRested)) return false;
            return BurningFireNear(p.transform.position, CoreConfig.ShortRestRadius.Value);
        }

        // The rested status alone is not enough, so we additionally require
        // a burning Fireplace within radius.
        static bool BurningFireNear(Vector3 pos, float radius)
        {
            // Between scans the cached result is returned, so a fire lit or extinguished shows up
            // within about 0.9 seconds.
            if (Time.time < _nextFireCheck) return _fireNear;
            _nextFireCheck = Time.time + 0.9f;
            _fireNear = false;
            // All layers are queried, and trigger colliders are included.
            int n = Physics.OverlapSphereNonAlloc(pos, radius, Buffer, ~0, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                Collider c = Buffer[i];
                if (c == null) continue;
                // Searching parents lets a collider on a child object of a fireplace count.
                Fireplace fp = c.GetComponentInParent<Fireplace>();
                if (fp == null || !fp.IsBurning()) continue;
                // The fireplace's own position must be within the radius plus 0.5. For example,
                // with radius 5 a fire origin at 5.4 counts, but one at 5.6 does not, even if one
                // of its colliders touched the sphere.
                if (Vector3.Distance(fp.transform.position, pos) <= radius + 0.5f)
                {
                    _fireNear = true;
                    break;
                }
            }
            // Clears the used slots so the buffer holds no collider references between scans.
            Array.Clear(Buffer, 0, n);
            return _fireNear;
        }
    }

    /// Waking up from sleep grants a long rest.
    [HarmonyPatch(typeof(Player), "SetSleeping")]
    static class Patch_Player_SetSleeping
    {
        /// <summary>
        /// Records whether the player was asleep before the call, for the postfix to compare
        /// against.
        /// </summary>
        static void Prefix(Player __instance, out bool __state)
        {
            __state = __instance != null && __instance.IsSleeping();
        }
        /// <summary>
        /// A long rest fires only on the change from asleep to awake, for the local player with a
        /// confirmed character.
        /// </summary>
        static void Postfix(Player __instance, bool sleep, bool __state)
        {
            try
            {
                if (!__state || sleep || __instance != Player.m_localPlayer) return;
                CharacterRecord rec = CharacterStore.Local;
                if (rec == null || !rec.Confirmed) return;
                Rests.DoLongRest();
                __instance.Message(MessageHud.MessageType.Center, "Long rest: HP, spell points and abilities restored", 0, null);
            }
            catch (Exception e) { TWLog.Error("[Rest] SetSleeping postfix failed: " + e); }
        }
    }

    /// Scaling — the framework's one knob: ability power scales from
    /// 40% of full at skill 0 to 100% at skill 100 (vanilla weapon floor).
    public static class Scaling
    {
        /// <summary>
        /// These stay null until EnsureBound succeeds, and every getter falls back to its default
        /// in the meantime.
        /// </summary>
        static ConfigEntry<float> _floor, _variance, _trainPerUse;
        static ConfigEntry<float> _cantripPower;
        static ConfigEntry<bool> _cantripTrainOnlyOnHit;
        static ConfigEntry<float> _shillelaghTrainingInterval;

        /// <summary>
        /// _floor serves as the marker. All six entries are bound in one pass, once TWConfig.File
        /// exists.
        /// </summary>
        static void EnsureBound()
        {
            if (_floor != null || TWConfig.File == null) return;
            _cantripPower = TWConfig.Bind("Scaling", "CantripPowerPerDicePoint", 2.5f,
                "Power per dice point for cantrips.", new AcceptableValueRange<float>(0f, 20f), synced: true);
            _cantripTrainOnlyOnHit = TWConfig.Bind("Scaling", "CantripTrainOnlyOnHit", true,
                "Cantrips train on creature hits; Light never trains and Shillelagh is rate limited.", synced: true);
            _shillelaghTrainingInterval = TWConfig.Bind("Scaling", "ShillelaghTrainingInterval", 60f,
                "Minimum seconds between Shillelagh skill gains.", new AcceptableValueRange<float>(0f, 3600f), synced: true);
            _floor = TWConfig.Bind("Scaling", "SkillFloor", 0.4f,
                "Fraction of an ability's full power at skill 0 (vanilla weapons use 0.4). Power grows linearly to 100% at skill 100.",
                new AcceptableValueRange<float>(0.05f, 1f), synced: true);
            _variance = TWConfig.Bind("Scaling", "Variance", 0f,
                "Random spread around the scaled value (0 = deterministic; vanilla weapons use 0.15).",
                new AcceptableValueRange<float>(0f, 0.5f), synced: true);
            _trainPerUse = TWConfig.Bind("Scaling", "SkillGainPerUse", 1f,
                "Skill experience granted to the governing skill each time a spell or class ability is used.",
                new AcceptableValueRange<float>(0f, 10f), synced: true);
        }

        public static float CantripPowerPerDicePoint { get { EnsureBound(); return _cantripPower?.Value ?? 2.5f; } }
        public static bool CantripTrainOnlyOnHit { get { EnsureBound(); return _cantripTrainOnlyOnHit?.Value ?? true; } }
        public static float ShillelaghTrainingInterval { get { EnsureBound(); return _shillelaghTrainingInterval?.Value ?? 60f; } }
        /// <summary>
        /// Level 0 (cantrips) uses the cantrip rate, 2.5 by default. Every other level uses
        /// PowerPerDicePoint, 4 by default.
        /// </summary>
        public static float PowerPerPoint(int spellLevel)
        {
            if (spellLevel == 0) return CantripPowerPerDicePoint;
            return PowerPerDicePoint;
        }

        public static float Floor { get { EnsureBound(); return _floor == null ? 0.4f : _floor.Value; } }
        public static float Variance { get { EnsureBound(); return _variance == null ? 0f : _variance.Value; } }
        public static float TrainPerUse { get { EnsureBound(); return _trainPerUse == null ? 1f : _trainPerUse.Value; } }

        /// Multiplier floor–1.0 from skill level 0–100
        public static float Factor(float skillLevel) =>
            Mathf.Lerp(Floor, 1f, Mathf.Clamp01(skillLevel / 100f));

        /// Multiplier for a character's current skill in `skill`
        public static float Factor(Character c, Skills.SkillType skill)
        {
            // A null character or SkillType.None gives the skill-0 factor. A failed skill lookup
            // also counts as skill 0, so with a 0.4 floor skill 50 gives 0.7.
            if (c == null || skill == Skills.SkillType.None) return Floor;
            float lvl = 0f;
            try { lvl = c.GetSkillLevel(skill); } catch { }
            return Factor(lvl);
        }

        /// Apply per-use variance around the scaled factor — never changes the ability KIND
        public static float Spread(float factor)
        {
            // Adds a random offset within plus or minus Variance, clamped to 0.05–1. A factor of
            // 0.7 with variance 0.15 lands between 0.55 and 0.85.
            float v = Variance;
            if (v <= 0f) return factor;
            return Mathf.Clamp(factor + UnityEngine.Random.Range(-v, v), 0.05f, 1f);
        }

        /// Full-pipeline convenience: base power → applied value for caster `c` + `skill`
        public static float Value(float power, Character c, Skills.SkillType skill) =>
            power * Spread(Factor(c, skill));

        /// Preview value at an explicit skill level (tooltips — no variance)
        public static float ValueAt(float power, float skillLevel) => power * Factor(skillLevel);

        /// "floor–full" range display: 40-point attack, floor 0.4 → "16–40"
        public static string Range(float power)
        {
            // hi never drops below lo, and equal bounds print a single number. Power 1 with floor
            // 0.4 prints "0–1", and power 0 prints "0".
            int lo = Mathf.Max(0, Mathf.RoundToInt(power * Floor));
            int hi = Mathf.Max(lo, Mathf.RoundToInt(power));
            return lo == hi ? hi.ToString() : lo + "–" + hi;
        }

        /// Current value vs range for the local player's preview
        public static string Describe(float power, Skills.SkillType skill)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return Range(power);
            // The leading value goes through Value, so it includes random spread when Variance is
            // above zero.
            return Mathf.RoundToInt(Value(power, p, skill)) + " (" + Range(power) + ")";
        }

        // ===============================================================
        // LEVEL TIER CURVE — proportional, NOT a clamp.
        //
        // Power is scaled by a multiplier for the character's level against
        // the multiplier at the spell's HOME tier (1 for cantrips and level 1
        // spells, 2L-1 for higher spell levels).
        // ===============================================================
        static ConfigEntry<float> _powerPerPoint;
        /// <summary>
        /// A comma-separated list of level:multiplier anchors, parsed by BuildTier.
        /// </summary>
        static ConfigEntry<string> _tierCurve;
        static void EnsureTierBound()
        {
            // Bound separately from EnsureBound, with _tierCurve as the marker.
            if (_tierCurve != null || TWConfig.File == null) return;
            _tierCurve = TWConfig.Bind("Scaling", "TierCurve",
                "1:1.0,3:1.45,5:1.9,7:2.35,10:2.6,13:3.4,16:3.95,19:4.8",
                "Character level : power multiplier anchors (linear in between). Calibrated on vanilla weapon damage per biome.",
                synced: true);
            _powerPerPoint = TWConfig.Bind("Scaling", "PowerPerDicePoint", 4f,
                "Converts the SRD dice maximum into Valheim power at the spell's home tier (a Fire Bolt ~ a same-biome bow shot).",
                new AcceptableValueRange<float>(0.5f, 20f), synced: true);
        }
        public static float PowerPerDicePoint { get { EnsureTierBound(); return _powerPerPoint == null ? 4f : _powerPerPoint.Value; } }

        static float[] _tierCache;   // cached interpolated table for levels 0-20
        /// <summary>
        /// The config string the cache was built from. A changed string triggers a rebuild on the
        /// next TierAt call.
        /// </summary>
        static string _tierCacheSrc;
        /// Multiplier for a character level (1-20) — piecewise linear, clamped to anchors
        public static float TierAt(int level)
        {
            // Levels are clamped to 1–20, so level 0 reads the level-1 value and level 25 reads
            // the level-20 value.
            EnsureTierBound();
            string src = _tierCurve != null ? _tierCurve.Value : "1:1.0,3:1.45,5:1.9,7:2.35,10:2.6,13:3.4,16:3.95,19:4.8";
            if (_tierCache == null || _tierCacheSrc != src) { _tierCache = BuildTier(src); _tierCacheSrc = src; }
            return _tierCache[Mathf.Clamp(level, 1, 20)];
        }

        /// Scale factor for a character level on a spell with a given home tier
        public static float TierScale(int level, int homeLevel = 1) => TierAt(level) / Mathf.Max(0.01f, TierAt(homeLevel));

        /// Home tier for a spell level
        public static int HomeLevelForSpellLevel(int spellLevel) => spellLevel <= 1 ? 1 : 2 * spellLevel - 1;

        /// <summary>
        /// Pairs that do not split into exactly two parts or do not parse are skipped. Levels are
        /// clamped to 1–20, multipliers are kept at 0.01 or more, and a repeated level keeps its
        /// last value. Level 1 defaults to 1.0 when absent, which keeps it the lowest key. Levels
        /// past the last anchor take that anchor's value. With the default curve, level 8 gives
        /// 2.35 + (2.6 − 2.35) × 1/3 ≈ 2.43.
        /// </summary>
        static float[] BuildTier(string src)
        {
            var anchors = new System.Collections.Generic.SortedDictionary<int, float>();
            try
            {
                foreach (string pair in src.Split(','))
                {
                    string[] kv = pair.Split(':');
                    if (kv.Length != 2) continue;
                    if (int.TryParse(kv[0].Trim(), out int lv) &&
                        float.TryParse(kv[1].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float m))
                        anchors[Mathf.Clamp(lv, 1, 20)] = Mathf.Max(0.01f, m);
                }
            }
            catch { }
            if (!anchors.ContainsKey(1)) anchors[1] = 1f;
            var keys = new System.Collections.Generic.List<int>(anchors.Keys);
            var vals = new float[21];
            for (int lv = 1; lv <= 20; lv++)
            {
                int lo = keys[0], hi = keys[keys.Count - 1];
                // Finds the largest anchor at or below the level and the smallest at or above it.
                // On an exact anchor both are equal and its value is used directly.
                foreach (int k in keys) { if (k <= lv) lo = k; if (k >= lv) { hi = k; break; } }
                if (lv >= keys[keys.Count - 1]) vals[lv] = anchors[keys[keys.Count - 1]];
                else vals[lv] = hi == lo ? anchors[lo] : Mathf.Lerp(anchors[lo], anchors[hi], (float)(lv - lo) / (hi - lo));
            }
            // Index 0 mirrors level 1, so the table has 21 valid entries.
            vals[0] = vals[1];
            return vals;
        }

        /// Skill training for the local player only. Safe no-op otherwise.
        public static void Train(Player p, Skills.SkillType skill, float multiplier = 1f)
        {
            // Only the local player trains. The gain is TrainPerUse times the multiplier, a gain
            // of zero or less is skipped, and exceptions are logged at debug level.
            try
            {
                if (p == null || p != Player.m_localPlayer || skill == Skills.SkillType.None) return;
                float gain = TrainPerUse * multiplier;
                if (gain > 0f) p.RaiseSkill(skill, gain);
            }
            catch (Exception e) { TWLog.Debug("[Scaling] Train failed: " + e.Message); }
        }
    }
}
