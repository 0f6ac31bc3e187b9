using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Configs;
using UnityEngine;
using TenthWorld.Effects;

namespace TenthWorld.Core
{
    /// <summary>
    /// CharacterCore - the character backbone: config, stat effects, progression, commands,
    /// self-test and the rest ticker host.
    /// </summary>
    public static class CoreModule
    {
        private static bool _initialised;

        // Runs once; later calls are ignored.
        public static void Init()
        {
            if (_initialised) return;
            // The flag is set before the registrations run, so a nested call to Init during them
            // returns at once.
            _initialised = true;

            CoreConfig.Init();                // core live-tune settings
            StatEffects.Register();           // stat consequences off the local record
            DamagePipeline.OnCharacterDied += Progression.OnCharacterDied;  // XP feed
            Progression.RegisterCredit();
            Commands.Register();              // chat commands
            SelfTest.Register();
            CoreRunner.Create();              // host for the rest ticker
        }
    }

    /// <summary>
    /// Public API surface for integrations - reads the LOCAL player's character.
    /// </summary>
    public static class CharacterApi
    {
        public static CharacterRecord Local { get { return CharacterStore.Local; } }

        /// Fires after the local record is mutated.
        public static event Action OnChanged;

        /// Fires with (oldLevel, newLevel) on a level-up.
        public static event Action<int, int> OnLevelUp;

        /// <summary>Fires after a COMPLETED Long Rest.</summary>
        public static event Action OnLongRest;

        /// <summary>Fires after a COMPLETED Short Rest. Same consumer contract as OnLongRest.</summary>
        public static event Action OnShortRest;

        /// <summary>0-1 live short-rest hold fill (0 when idle).</summary>
        public static float ShortRestProgress { get { return Rests.ShortRestProgress01; } }

        // ---- guarded subscriber dispatch ----------------------------------------------------
        // Subscriber exceptions must never propagate into the engine/host tick, so every
        // dispatch point below is guarded.
        private static void Raise(Action handlers, string name)
        {
            // A null delegate means there are no subscribers.
            if (handlers == null) return;
            // Each subscriber is invoked on its own, so one that throws does not stop the rest. A
            // plain multicast call would stop at the first exception.
            foreach (Action d in handlers.GetInvocationList())
            {
                try { d(); }
                catch (Exception e) { TWLog.Error(string.Format("[Core] {0} subscriber threw: {1}", name, e)); }
            }
        }

        internal static void RaiseChanged() { Raise(OnChanged, "OnChanged"); }
        internal static void RaiseLongRest() { Raise(OnLongRest, "OnLongRest"); }
        internal static void RaiseShortRest() { Raise(OnShortRest, "OnShortRest"); }

        internal static void RaiseLevelUp(int oldLevel, int newLevel)
        {
            Action<int, int> handlers = OnLevelUp;
            if (handlers == null) return;
            // Same per-subscriber guard as Raise, for the two-argument level-up event.
            foreach (Action<int, int> d in handlers.GetInvocationList())
            {
                try { d(oldLevel, newLevel); }
                catch (Exception e) { TWLog.Error("[Core] OnLevelUp subscriber threw: " + e); }
            }
        }

        /// <summary>Marks the local record dirty.</summary>
        public static void MarkDirty() { CharacterStore.MarkDirty(); }

        public static ClassDef GetClassDef(ClassId id)   { return ClassData.Get(id); }
        public static RaceDef GetRaceDef(RaceId id)      { return RaceData.Get(id); }
        /// <summary>
        /// These expose the definition tables' live value collections, not copies.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<ClassDef> AllClasses { get { return ClassData.Defs.Values; } }
        public static System.Collections.Generic.IEnumerable<RaceDef> AllRaces    { get { return RaceData.Defs.Values; } }

        /// <summary>The choice-option table (choice key -> valid options).</summary>
        public static System.Collections.Generic.IReadOnlyDictionary<string, string[]> ChoiceOptions
            { get { return ClassData.ChoiceOptions; } }

        /// <summary>
        /// The ordered, de-duplicated choice keys a build presents - races first, then classes.
        /// <paramref name="includeOptional"/> false hides class keys that
        /// <see cref="ClassData.IsChoiceOptional"/> flags.
        /// </summary>
        public static System.Collections.Generic.List<string> ChoiceKeysFor(ClassId cls, RaceId race,
            bool includeOptional = true)
        {
            var keys = new System.Collections.Generic.List<string>();
            var r = RaceData.Get(race);
            var c = ClassData.Get(cls);
            // Race keys are added without the optional check. A key listed by both the race and
            // the class keeps its race position and is never hidden by includeOptional.
            if (r != null) foreach (string k in r.ChoiceKeys)
            { if (!keys.Contains(k)) keys.Add(k); }
            if (c != null) foreach (string k in c.ChoiceKeys)
            {
                if (keys.Contains(k)) continue;
                if (!includeOptional && ClassData.IsChoiceOptional(cls, k)) continue;
                keys.Add(k);
            }
            return keys;
        }

        /// <summary>
        /// Base score + ASI bonus + the race bonus (confirmed characters only), clamped.
        /// </summary>
        public static int Score(CharacterRecord r, Stat s)
        {
            // With no record the score is 10, which gives a mod of 0.
            if (r == null) return 10;
            int i = (int)s;
            // A missing or short base array counts as 8, and a missing or short ASI array as 0.
            int score = (r.BaseStats != null && i < r.BaseStats.Length ? r.BaseStats[i] : 8)
                      + (r.AsiBonus != null && i < r.AsiBonus.Length ? r.AsiBonus[i] : 0);
            RaceDef rd = RaceData.Get(RulesRace(r));          // unconfirmed -> no race
            // StatBonus must have an entry for every Stat value. The bonus is read live, so a
            // change to race data applies without re-saving the record.
            if (rd != null) score += rd.StatBonus[i];         // live read, never stored
            // The clamp comes after the race bonus, so the bonus cannot push a score past the cap.
            return Rules.DndMath.ClampScore(score);
        }

        /// <summary>floor((score - 10) / 2).</summary>
        public static int Mod(CharacterRecord r, Stat s) { return Rules.DndMath.Mod(Score(r, s)); }

        public static int ProficiencyBonus(int level) { return Rules.DndMath.ProficiencyBonus(level); }

        /// <summary>Spell save DC from level and MAG mod; 8 without a character.</summary>
        public static int SpellSaveDC(CharacterRecord r)
        {
            return r == null ? 8 : Rules.DndMath.SpellSaveDc(r.Level, Mod(r, Stat.MAG));
        }

        /// <summary>The race a RULES read may use: unconfirmed -> no race.</summary>
        internal static RaceId RulesRace(CharacterRecord r)
        {
            return r == null || !r.Confirmed ? RaceId.None : r.Race;
        }

        private static System.Collections.Generic.HashSet<string> FeatureSet(CharacterRecord r)
        {
            // Memoized on (class, race, level).
            RaceId race = RulesRace(r);
            // Example: class 3, race 2, level 5 gives (3 << 40) | (2 << 20) | 5. Keys stay
            // distinct only while race and level are below 2^20.
            long ck = ((long)(int)r.Class << 40) | ((long)(int)race << 20) | (uint)r.Level;
            System.Collections.Generic.HashSet<string> cached;
            // The cached set is shared by every caller with the same key and must not be modified.
            if (FeatureCache.TryGetValue(ck, out cached)) return cached;
            var set = new System.Collections.Generic.HashSet<string>();
            var def = ClassData.Get(r.Class);
            if (def != null)
                foreach (var gr in def.FeaturesByLevel)
                    if (gr.Key <= r.Level)
                        foreach (string id in gr.Value) set.Add(id);
            var rd = RaceData.Get(race);
            if (rd != null)
                foreach (string id in rd.TraitIds) set.Add(id);
            FeatureCache[ck] = set;
            return set;
        }

        /// <summary>Whether the character has a feature: class features up to its level plus
        /// race traits (race resolved through RulesRace).</summary>
        public static bool HasFeature(CharacterRecord r, string featureId)
        {
            if (r == null || string.IsNullOrEmpty(featureId)) return false;
            return FeatureSet(r).Contains(featureId);
        }

        /// <summary>The stored choice, or the table-defined default when the character has the
        /// feature that owns the choice; otherwise null.</summary>
        public static string GetChoice(CharacterRecord r, string key)
        {
            if (r == null || string.IsNullOrEmpty(key)) return null;
            string stored;
            // A stored non-empty choice is returned even if the character lacks the owning
            // feature.
            if (r.Choices != null && r.Choices.TryGetValue(key, out stored)
                && !string.IsNullOrEmpty(stored)) return stored;
            // Only these four keys fall back to a default; every other unstored key yields null.
            switch (key)
            {
                case "fighting_style":
                    if (!HasFeature(r, "fighting_style")) return null;
                    break;
                case "dragon_element":
                    if (!HasFeature(r, "draconic_resilience")
                        && !HasFeature(r, "draconic_ancestry")) return null;
                    break;
                case "favored_biome":
                    if (!HasFeature(r, "favored_biome")) return null;
                    break;
                case "invocations":
                    if (!HasFeature(r, "eldritch_invocations")) return null;
                    break;
                default:
                    return null;
            }
            // Each key above must be present in ChoiceDefaults, since the indexer throws for a
            // missing key.
            return ClassData.ChoiceDefaults[key];
        }

        /// <summary>Point Buy budget.</summary>
        public static int PointBuyBudget { get { return Rules.RulesParams.PointBuyBudget; } }

        /// <summary>Point Buy cost of a base score.</summary>
        public static int PointBuyCost(int score) { return Rules.DndMath.PointBuyCost(score); }

        /// <summary>Total Point Buy cost of a 6-base array (no race bonus).</summary>
        public static int PointBuySpent(int[] baseStats) { return Rules.DndMath.PointBuySpent(baseStats); }

        /// <summary>
        /// Finalizes the local record - the character window's confirm action. Validates the
        /// race, class, base array and choices, then builds a fresh level-1 record, grants the
        /// starting spells and seeds skills. FALSE (error set) if no character / no race /
        /// no class / validation fails.
        /// </summary>
        public static bool ConfirmCreation(RaceId race, ClassId cls, int[] baseStats,
            System.Collections.Generic.Dictionary<string, string> choices, out string error,
            TieflingHorns horns = TieflingHorns.Auto)
        {
            error = null;
            var cur = CharacterStore.Local;
            if (cur == null || Player.m_localPlayer == null)
            {
                error = "No character is loaded yet.";
                return false;
            }
            // This check runs before any validation, so a failed load can never be replaced by a
            // new record.
            if (CharacterStore.LoadFailed)             // never let first-use overwrite
            {                                          // a failed load
                error = CharacterStore.LoadFailMessage;
                CharacterStore.BlockedWrite();
                return false;
            }

            var r = RaceData.Get(race);
            var c = ClassData.Get(cls);
            if (r == null) { error = "Pick a race."; return false; }
            // Once a race is stored it is locked here. Only a record still at RaceId.None may pick
            // one.
            if (cur.Race != RaceId.None && race != cur.Race)
            {
                error = "Your race was chosen in the character creator.";
                return false;
            }
            if (c == null) { error = "Pick a class."; return false; }

            // live caps pushed from the loaded settings before validation/creation
            CoreConfig.PushToRules();
            error = Rules.DndMath.ValidatePointBuy(baseStats);
            if (error != null) return false;

            var resolved = new System.Collections.Generic.Dictionary<string, string>();
            // Optional keys stay in the list, so a given optional value is still validated.
            // Whitespace-only counts as missing. Keys the build does not list are dropped from the
            // stored choices.
            foreach (string key in ChoiceKeysFor(cls, race))
            {
                string val;
                if (choices == null || !choices.TryGetValue(key, out val)
                    || string.IsNullOrWhiteSpace(val))
                {
                    if (ClassData.IsChoiceOptional(cls, key)) continue;
                    error = "Missing choice: " + key.Replace('_', ' ') + ".";
                    return false;
                }
                error = ClassData.ValidateChoice(key, val);
                if (error != null) return false;
                resolved[key] = val.Trim();
            }

            // Only discovered biomes, the skin flag and the horn style come from the old record.
            // Level, XP, ASI and choices start fresh. BaseStats is cloned, so later edits to the
            // caller's array do not reach the record.
            var rec = new CharacterRecord
            {
                Confirmed = true,
                Race = race,
                Class = cls,
                Level = 1,
                Xp = 0,
                BaseStats = (int[])baseStats.Clone(),
                Choices = resolved,
                DiscoveredBiomes = cur.DiscoveredBiomes ?? new System.Collections.Generic.List<string>(),
                // a re-confirm as the SAME race keeps the skin
                RaceSkinSet = cur.RaceSkinSet && cur.Race == race,
                HornStyle = HornsAtCreation(race, cur, horns)
            };
            CharacterStore.Normalize(rec);
            // The record is normalized before it becomes Local, and it is Local before the steps
            // below, which read or change it.
            CharacterStore.Local = rec;

            Progression.RecomputePendingAsi(rec);

            // Spells are granted by level from the class schedule.
            var startGrant = SpellPickData.GrantUpTo(rec, 1);

            SkillSeeding.Seed(Player.m_localPlayer, rec);
            CharacterStore.MarkDirty();

            Progression.InvalidateCap();
            // Failures here are logged only. The record is already stored and creation still
            // reports success.
            try { Progression.AwardKnownBiomes(Player.m_localPlayer); }
            catch (Exception e) { TWLog.Warn("[XP] known-biome award failed: " + e.Message); }
            TWLog.Info(string.Format("[Core] character created: {0} {1} base [{2}] choices [{3}] picks [{4}] skillsSeeded={5}",
                race, cls,
                string.Join(",", System.Linq.Enumerable.Select(rec.BaseStats, x => x.ToString())),
                string.Join(",", resolved),
                startGrant, rec.SkillsSeeded));
            return true;
        }

        /// <summary>Spends one pending stat point. Returns false if there is no point left to
        /// spend or the score is already at the cap.</summary>
        public static bool SpendAsiPoint(Stat s)
        {
            CharacterRecord r = CharacterStore.Local;
            // Points can be spent only on a confirmed character with at least one pending point.
            if (r == null || !r.Confirmed || r.PendingAsi <= 0) return false;
            CoreConfig.PushToRules();
            // The cap test uses the full score including the race bonus. Settings are pushed first
            // so the cap matches the loaded config.
            if (Score(r, s) >= Rules.RulesParams.ScoreCap) return false;
            r.AsiBonus[(int)s]++;
            r.PendingAsi--;
            CharacterStore.MarkDirty();
            return true;
        }

        /// <summary>The creation-time horn assignment: a Tiefling gets the creator pick if any,
        /// else keeps a prior assignment as the same race, else the pointed default; every other
        /// race resets to Auto.</summary>
        internal static TieflingHorns HornsAtCreation(RaceId race, CharacterRecord cur,
            TieflingHorns picked)
        {
            // Every race other than Tiefling gets Auto, whatever was picked.
            if (race != RaceId.Tiefling) return TieflingHorns.Auto;
            if (picked != TieflingHorns.Auto) return picked;
            if (cur != null && cur.Race == race && cur.HornStyle != TieflingHorns.Auto)
                return cur.HornStyle;
            return TieflingHorns.Pointed;
        }

        /// <summary>Resets to the blank "new character" state, keeping discovered biomes. On a
        /// failed load it only blocks the write.</summary>
        public static void ResetLocal()
        {
            if (CharacterStore.LoadFailed)
            { CharacterStore.BlockedWrite(); return; }       // confirming overwrite lives in
            ResetLocalCore();                                 // the first-use prompt flow
        }

        /// <summary>The CONFIRMED reset (first-use prompt "Overwrite").</summary>
        internal static void ResetLocalConfirmed()
        {
            // The latch is cleared before the reset so the core path's write is not blocked.
            CharacterStore.ClearLatch();
            ResetLocalCore();
        }

        private static void ResetLocalCore()
        {
            var cur = CharacterStore.Local;
            if (cur == null || Player.m_localPlayer == null) return;
            var fresh = CharacterStore.NewRecord();
            // Discovered biomes carry over to the new record. Everything else comes from
            // NewRecord, and rest state is reset with it.
            fresh.DiscoveredBiomes = cur.DiscoveredBiomes ?? new System.Collections.Generic.List<string>();
            CharacterStore.Local = fresh;
            Rests.Reset();
            CharacterStore.MarkDirty();
        }

        // ---- integration reads --------------------------------------------------------------

        /// <summary>Feature ids that recover on a short rest.</summary>
        public static readonly System.Collections.Generic.HashSet<string> ShortRestFeatureIds =
            new System.Collections.Generic.HashSet<string>(Rests.BaseShortRestIds);

        public static int XpForLevel(int level) { return Rules.DndMath.XpForLevel(level); }
        public static int LevelCap() { return Progression.LevelCap(); }
        public static void AddXp(int amount, string reason) { Progression.AddXp(amount, reason); }

        /// <summary>Max slots of a spell level from the character's class at its level. Safe on
        /// null characters (returns 0).</summary>
        public static int MaxSlots(CharacterRecord r, int spellLevel)
        {
            // Levels outside 1-9 give 0. The table is indexed directly by spell level.
            if (r == null || spellLevel < 1 || spellLevel > 9) return 0;
            return SlotTables.Slots(r.Class, r.Level)[spellLevel];
        }

        /// <summary>Read-only slot count derived from the spell-point pool.</summary>
        public static int SlotsLeft(CharacterRecord r, int spellLevel)
        {
            if (r == null || spellLevel < 1 || spellLevel > SpellPoints.HighestSpellLevel(r)) return 0;
            if (SpellPoints.LockedUntilLongRest(r, spellLevel)) return 0;
            // Integer division, so leftover points do not count. Example: 10 points at a cost of 3
            // gives 3 slots.
            return SpellPoints.Current(r) / SpellPoints.Cost(spellLevel);
        }

        /// <summary>Highest affordable spell level.</summary>
        public static int HighestSlotLevel(CharacterRecord r)
        {
            return SpellPoints.HighestSpellLevel(r);
        }

        /// <summary>Spends a slot at exactly max(1, minLevel).</summary>
        public static bool TrySpendSlot(int minLevel, out int usedLevel)
        {
            usedLevel = 0;
            // A minLevel of 0 or below spends level 1. No higher level is tried if this one cannot
            // be paid.
            int from = Math.Max(1, minLevel);
            if (!TrySpendSlotExact(from)) return false;
            usedLevel = from;
            return true;
        }

        /// <summary>Exact-level point spend.</summary>
        public static bool TrySpendSlotExact(int level)
        {
            var cur = CharacterStore.Local;
            if (cur == null || level < 1 || level > 9) return false;
            string why;
            if (!SpellPoints.TryPay(cur, level, null, out why)) return false;
            CharacterStore.MarkDirty();
            return true;
        }

        /// <summary>Restores totalLevels slot equivalents back into the pool.</summary>
        public static void RestoreSlots(int totalLevels)
        {
            var cur = CharacterStore.Local;
            if (cur == null || totalLevels <= 0) return;
            // Levels are converted to points at the level-1 cost, e.g. 3 × Cost(1). The record is
            // marked dirty only when Restore reports a change.
            if (SpellPoints.Restore(cur, totalLevels * SpellPoints.Cost(1)))
                CharacterStore.MarkDirty();
        }

        /// <summary>Per-feature ability uses: returns remaining uses of `id` (max - spent).</summary>
        public static int FeatureUsesLeft(string id, int max)
        {
            var cur = CharacterStore.Local;
            if (cur == null || string.IsNullOrEmpty(id)) return 0;
            int spent;
            // A missing id counts as 0 spent. When spent is at or above max, 0 uses remain.
            cur.FeatureUses.TryGetValue(id, out spent);
            return Math.Max(0, max - spent);
        }

        /// <summary>Spends one use of `id`; false if exhausted or no character.</summary>
        public static bool TrySpendFeature(string id, int max)
        {
            var cur = CharacterStore.Local;
            if (cur == null || string.IsNullOrEmpty(id)) return false;
            int spent;
            cur.FeatureUses.TryGetValue(id, out spent);
            // A max of 0 or below never allows a spend.
            if (spent >= max) return false;
            cur.FeatureUses[id] = spent + 1;
            CharacterStore.MarkDirty();
            return true;
        }

        /// <summary>Refunds one use of `id`; no over-refund past 0.</summary>
        public static void RefundFeature(string id)
        {
            var cur = CharacterStore.Local;
            if (cur == null || string.IsNullOrEmpty(id)) return;
            int spent;
            if (cur.FeatureUses.TryGetValue(id, out spent) && spent > 0)
            {
                // The entry is removed at 1 rather than stored as 0, matching the read side's
                // default of 0 for an absent id.
                if (spent == 1) cur.FeatureUses.Remove(id);
                else cur.FeatureUses[id] = spent - 1;
                CharacterStore.MarkDirty();
            }
        }

        /// <summary>Per-character counter read (0 when absent).</summary>
        public static int GetCounter(string key)
        {
            var cur = CharacterStore.Local;
            if (cur == null || string.IsNullOrEmpty(key)) return 0;
            int v;
            cur.Counters.TryGetValue(key, out v);
            return v;
        }

        /// <summary>Per-character counter write; value 0 removes the key.</summary>
        public static void SetCounter(string key, int value)
        {
            var cur = CharacterStore.Local;
            if (cur == null || string.IsNullOrEmpty(key)) return;
            // Zero is stored as absence, which the read side returns as 0.
            if (value == 0) cur.Counters.Remove(key);
            else cur.Counters[key] = value;
            CharacterStore.MarkDirty();
        }

        // ---- rests --------------------------------------------------------------------------

        /// <summary>Takes a long rest.</summary>
        public static void DoLongRest() { Rests.DoLongRest(); }

        /// <summary>Takes a short rest.</summary>
        public static void DoShortRest() { Rests.DoShortRest(); }

        /// <summary>Whether the daily short rest would be GRANTED now (status display).</summary>
        public static bool ShortRestAvailableToday() { return Rests.ShortRestAvailableToday(); }

        // ---- equipment reads ----------------------------------------------------------------

        /// <summary>Worn armor category of the player.</summary>
        public static ArmorCategory WornArmorCategory(Player p)
        {
            return ArmorClassifier.Worn(p);
        }

        /// <summary>Whether the player's worn armor suits its class; true on null or on
        /// failure.</summary>
        public static bool IsArmorProficient(Player p)
        {
            // A null player or any exception counts as proficient, so an unknown state never
            // penalizes.
            if (p == null) return true;
            try
            {
                // The local player uses the cached check; other players are judged by the class
                // read from their ZDO.
                if (p == Player.m_localPlayer)
                    return ArmorClassifier.IsLocalProficientCached(p);
                return ArmorClassifier.IsProficient(p, ClassData.Get(ClassOf(p)));
            }
            catch (Exception e) { TWLog.Debug("[Core] IsArmorProficient failed: " + e.Message); return true; }
        }

        /// <summary>True iff the weapon's skill type is in the class's weapon skills (or not a
        /// weapon skill at all).</summary>
        public static bool IsWeaponProficient(Player p, ItemDrop.ItemData weapon)
        {
            if (p == null || weapon == null || weapon.m_shared == null) return true;
            return Effects.StatEffects.IsSkillProficient(ClassData.Get(ClassOf(p)),
                weapon.m_shared.m_skillType);
        }

        /// <summary>The race for ANY player: the local record for the local player, the
        /// player's ZDO otherwise.</summary>
        public static RaceId RaceOf(Player p)
        {
            if (p == null) return RaceId.None;
            // The ZDO is also used for the local player while its record is still null.
            if (p == Player.m_localPlayer && CharacterStore.Local != null)
                return CharacterStore.Local.Race;
            return (RaceId)CharacterStore.ZdoInt(p, "TW_race", 0);
        }

        /// <summary>The tiefling horn assignment for ANY player (local record or ZDO).</summary>
        public static TieflingHorns HornsOf(Player p)
        {
            if (p == null) return TieflingHorns.Auto;
            if (p == Player.m_localPlayer && CharacterStore.Local != null)
                return CharacterStore.Local.HornStyle;
            return (TieflingHorns)CharacterStore.ZdoInt(p, "TW_horns", 0);
        }

        /// <summary>The race for RULES reads: a non-local player exposes a race only while its
        /// confirmed flag is set on the ZDO.</summary>
        public static RaceId RulesRaceOf(Player p)
        {
            if (p == null) return RaceId.None;
            if (p == Player.m_localPlayer && CharacterStore.Local != null)
                return RulesRace(CharacterStore.Local);        // unconfirmed local -> no race
            // The flag must be exactly 1. Any other value, including a missing one, hides the
            // race.
            if (CharacterStore.ZdoInt(p, "TW_ok", 0) != 1)
                return RaceId.None;
            return RaceOf(p);
        }

        /// <summary>The class for ANY player (local record or ZDO).</summary>
        public static ClassId ClassOf(Player p)
        {
            if (p == null) return ClassId.None;
            if (p == Player.m_localPlayer && CharacterStore.Local != null)
                return CharacterStore.Local.Class;
            return (ClassId)CharacterStore.ZdoInt(p, "TW_class", 0);
        }

        /// <summary>The level for ANY player (local record or ZDO), never below 1.</summary>
        public static int LevelOf(Player p)
        {
            if (p == null) return 1;
            if (p == Player.m_localPlayer && CharacterStore.Local != null)
                return CharacterStore.Local.Level;
            // Only the ZDO value is floored at 1; the local level is returned as stored.
            return Math.Max(1, CharacterStore.ZdoInt(p, "TW_level", 1));
        }

        /// <summary>
        /// Entries are never removed. A key covers only class, race and level, so definition
        /// changes at runtime are not seen for keys already cached.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<long,
            System.Collections.Generic.HashSet<string>> FeatureCache =
            new System.Collections.Generic.Dictionary<long, System.Collections.Generic.HashSet<string>>();
    }
}
