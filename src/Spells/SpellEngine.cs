using System;
using System.Collections.Generic;
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.Spells
{
    /// <summary>
    /// The spell runtime: which spells a character knows and may cast,
    /// level-up picks, tooltips and descriptions, the cast itself (spell
    /// points, stamina, cooldowns, delayed casts, refunds on failure,
    /// listener hooks) and the session reset.
    /// </summary>
    public static class SpellEngine
    {
        // ----- listener hooks -----
        //
        // A listener that throws is logged and skipped instead of
        // aborting the cast.

        /// <summary>Extra targets a targeted spell gets this cast (hook).</summary>
        public static Func<SpellDef, int> ExtraTargets;
        /// <summary>Reserved hook.</summary>
        public static Action<SpellDef> ExtraTargetsUnused;
        /// <summary>True: this cast skips the cast-time window (hook).</summary>
        public static Func<SpellDef, bool> InstantCast;
        /// <summary>Multiplies healing for this cast; 1 when unsure (hook).</summary>
        public static Func<SpellDef, float> HealMultiplier;
        /// <summary>Called after a successful cast with the spell and its slot level.</summary>
        public static Action<SpellDef, int> OnCast;

        /// <summary>
        /// Built on the first Get and reused after that.
        /// </summary>
        static Dictionary<string, SpellDef> _byId;
        static readonly Dictionary<string, float> CooldownUntil = new Dictionary<string, float>();
        static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();

        // GCD end time; cantrips that share recovery use _cantripUntil,
        // and each spell's own cooldown is kept in CooldownUntil.
        static float _gcdUntil;
        static float _cantripUntil;
        /// <summary>
        /// Time.time until which a delayed cast is in progress. A value of 0 means none.
        /// </summary>
        static float _castingUntil;
        /// <summary>
        /// Negative infinity means the first Shillelagh cast of a session is never held back by the
        /// training interval.
        /// </summary>
        static float _lastShillelaghTrain = float.NegativeInfinity;

        /// <summary>All defined spells (whether or not your class grants them).</summary>
        public static IReadOnlyList<SpellDef> All => SpellData.All;

        /// <summary>By id; null when unknown.</summary>
        public static SpellDef Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (_byId == null)
            {
                // A duplicate id in the data must not abort the lookup.
                var d = new Dictionary<string, SpellDef>(StringComparer.Ordinal);
                foreach (var s in SpellData.All)
                    d[s.Id] = s;
                _byId = d;
            }
            return _byId.TryGetValue(id, out var s2) ? s2 : null;
        }

        /// <summary>Spells the character knows and whose level it can cast now.</summary>
        public static IEnumerable<SpellDef> AvailableTo(CharacterRecord r)
        {
            var list = new List<SpellDef>();
            try
            {
                // Both list builders return an empty list, never null, for a missing or
                // unconfirmed record or on an error.
                if (r == null || !r.Confirmed) return list;
                foreach (var s in SpellData.All)
                    if (IsAvailable(r, s)) list.Add(s);
            }
            catch (Exception e) { TWLog.Error("[Spells] AvailableTo failed: " + e); }
            return list;
        }

        /// <summary>Spells the character knows at all: free ones, the Tiefling's racial spell, and learned picks.</summary>
        public static IEnumerable<SpellDef> KnownTo(CharacterRecord r)
        {
            var list = new List<SpellDef>();
            try
            {
                if (r == null || !r.Confirmed) return list;
                foreach (var s in SpellData.All)
                    if (IsKnown(r, s)) list.Add(s);
            }
            catch (Exception e) { TWLog.Error("[Spells] KnownTo failed: " + e); }
            return list;
        }

        /// <summary>Granted free (class roster, never picked).</summary>
        internal static bool IsFreeSpell(CharacterRecord r, SpellDef s)
        {
            if (r == null || s == null) return false;
            var granted = SpellRoster.Granted(r.Class, r.Level);
            return Array.IndexOf(granted, s.Id) >= 0;
        }

        internal static bool IsKnown(CharacterRecord r, SpellDef s)
        {
            if (r == null || s == null) return false;
            return IsFreeSpell(r, s)
                || RacialFreeCast(r, s, out _)
                || (r.KnownSpells != null && r.KnownSpells.Contains(s.Id));
        }

        internal static bool IsAvailable(CharacterRecord r, SpellDef s)
        {
            if (!IsKnown(r, s)) return false;
            // Roster and racial spells skip the slot-level check. Learned cantrips are always
            // castable, and a learned leveled spell needs the character's highest slot level to
            // reach it.
            if (IsFreeSpell(r, s) || RacialFreeCast(r, s, out _)) return true;
            return s.Level == 0 || s.Level <= CharacterApi.HighestSlotLevel(r);
        }

        /// <summary>
        /// Tiefling racial: Hellish Rebuke through the Infernal Legacy
        /// feature, whose use is spent instead of spell points.
        /// </summary>
        internal static bool RacialFreeCast(CharacterRecord r, SpellDef s, out string featureId)
        {
            featureId = null;
            if (r == null || s == null || r.Race != RaceId.Tiefling
                || !CharacterApi.HasFeature(r, "infernal_legacy")) return false;
            if (s.Id == "hellish_rebuke")
            {
                featureId = "infernal_legacy";
                return true;
            }
            return false;
        }

        // ----- picking spells on level-up -----

        /// <summary>
        /// The spells the character could learn with one of the given
        /// picks: on the class list, not known, and a leveled spell needs
        /// a slot level reached (cantrips never do).
        /// </summary>
        public static IEnumerable<SpellDef> PickableFor(CharacterRecord r, bool cantrip)
        {
            var list = new List<SpellDef>();
            try
            {
                // This does not check Confirmed. SpendablePicks and TryPick do.
                if (r == null || r.Class == ClassId.None) return list;
                int slot = CharacterApi.HighestSlotLevel(r);
                foreach (var s in SpellData.All)
                {
                    if (s.Classes == null) continue;
                    if (!SpellRoster.OnPickList(r, s)) continue;
                    // The cantrip flag selects exactly the level-0 spells. Leveled spells must
                    // also fit the highest slot level.
                    if (cantrip != (s.Level == 0)) continue;
                    if (!cantrip && s.Level > slot) continue;
                    if (IsFreeSpell(r, s)) continue; // already roster
                    if (r.KnownSpells != null && r.KnownSpells.Contains(s.Id)) continue;
                    list.Add(s);
                }
                // Sorted by level, then by name in ordinal order. For example, a level-1 spell
                // comes before every level-2 spell whatever their names.
                list.Sort((a, b) => a.Level != b.Level
                    ? a.Level.CompareTo(b.Level)
                    : string.CompareOrdinal(a.Name, b.Name));
            }
            catch (Exception e) { TWLog.Error("[Spells] PickableFor failed: " + e); }
            return list;
        }

        /// <summary>How many of the stored cantrip and leveled picks can be spent now.</summary>
        public static void SpendablePicks(CharacterRecord r, out int cantrips, out int spells)
        {
            cantrips = 0;
            spells = 0;
            if (r == null || !r.Confirmed) return;
            // Stored picks are capped by how many spells are actually pickable. For example, 3
            // stored cantrip picks with 2 candidates give 2.
            if (r.PendingCantripPicks > 0)
                cantrips = Math.Min(r.PendingCantripPicks,
                    System.Linq.Enumerable.Count(PickableFor(r, true)));
            if (r.PendingSpellPicks > 0)
                spells = Math.Min(r.PendingSpellPicks,
                    System.Linq.Enumerable.Count(PickableFor(r, false)));
        }

        /// <summary>Spend a pick on a spell; on success the new spell goes into the first free spell bar slot.</summary>
        public static bool TryPick(string spellId, out string message)
        {
            message = null;
            try
            {
                var r = CharacterApi.Local;
                if (r == null || !r.Confirmed) { message = "You have no character yet."; return false; }
                var s = Get(spellId);
                if (s == null) { message = "Unknown spell."; return false; }
                bool cantrip = s.Level == 0;
                int left = cantrip ? r.PendingCantripPicks : r.PendingSpellPicks;
                if (left <= 0)
                {
                    message = cantrip
                        ? "You have no cantrip picks left."
                        : "You have no spell picks left.";
                    return false;
                }
                // These checks mirror PickableFor's filter, so the UI list and the pick agree.
                if (s.Classes == null || !SpellRoster.OnPickList(r, s))
                { message = s.Name + " is not on your class spell list."; return false; }
                if (IsFreeSpell(r, s) || (r.KnownSpells != null && r.KnownSpells.Contains(s.Id)))
                { message = "You already know " + s.Name + "."; return false; }
                int slot = CharacterApi.HighestSlotLevel(r);
                if (!cantrip && s.Level > slot)
                {
                    message = s.Name + " needs " + SpellPoints.Ordinal(s.Level)
                        + "-level spells" + (slot > 0 ? " (you can cast up to " + SpellPoints.Ordinal(slot) + ")." : ".");
                    return false;
                }
                if (r.KnownSpells == null) r.KnownSpells = new List<string>();
                r.KnownSpells.Add(s.Id);
                if (cantrip) r.PendingCantripPicks--; else r.PendingSpellPicks--;
                // Drop it into the first free slot of the 8-slot spell bar.
                if (r.SpellBar == null || r.SpellBar.Length != 8)
                    System.Array.Resize(ref r.SpellBar, 8);
                if (System.Array.IndexOf(r.SpellBar, s.Id) < 0)
                {
                    int slot2 = System.Array.FindIndex(r.SpellBar, x => string.IsNullOrEmpty(x));
                    // When all 8 slots are taken, the spell is still learned but not placed on the
                    // bar.
                    if (slot2 >= 0) r.SpellBar[slot2] = s.Id;
                }
                CharacterApi.MarkDirty();
                message = "Learned " + s.Name + ".";
                return true;
            }
            catch (Exception e)
            {
                TWLog.Error("[Spells] TryPick('" + spellId + "') failed: " + e);
                message = "Could not learn that spell.";
                return false;
            }
        }

        // ----- helpers for the UI -----

        /// <summary>The Valheim skill for a spell.</summary>
        public static Skills.SkillType SkillTypeOf(SpellDef s)
        {
            return s != null ? SkillTypeOf(s.Skill) : Skills.SkillType.ElementalMagic;
        }

        /// <summary>The Valheim skill for a spell skill family.</summary>
        public static Skills.SkillType SkillTypeOf(SpellSkill s)
        {
            switch (s)
            {
                case SpellSkill.Faith: return Faith.Skill;
                case SpellSkill.Blood: return Skills.SkillType.BloodMagic;
                default: return Skills.SkillType.ElementalMagic;
            }
        }

        /// <summary>
        /// The save DC for a player: the local player uses its character
        /// record; another player uses its level with no casting modifier.
        /// </summary>
        public static int SpellDcFor(Player p, Skills.SkillType skill)
        {
            try
            {
                p = p ?? Player.m_localPlayer;
                float s = 0f;
                // A failed skill read counts as skill 0.
                if (p != null) { try { s = p.GetSkillLevel(skill); } catch { s = 0f; } }
                if (p == null || p == Player.m_localPlayer)
                    return SpellDcFor(CharacterApi.Local, s);
                // For another player, the level comes from the player object and the MAG modifier
                // is taken as 0.
                return SpellPower.SaveDc(CharacterApi.ProficiencyBonus(CharacterApi.LevelOf(p)), 0, s);
            }
            catch (Exception e) { TWLog.Debug("[Spells] SpellDcFor failed: " + e.Message); return 8; }
        }

        /// <summary>The save DC for a caster; without a record, 8 plus the skill bonus.</summary>
        public static int SpellDcFor(CharacterRecord r, float skillLevel)
        {
            // Without a record there is no proficiency or MAG modifier, only the skill bonus.
            if (r == null) return 8 + SpellPower.DcSkillBonus(skillLevel);
            return SpellPower.SaveDc(CharacterApi.ProficiencyBonus(r.Level),
                CharacterApi.Mod(r, Stat.MAG), skillLevel);
        }

        /// <summary>The healing multiplier listeners report for a spell (1 on any failure).</summary>
        internal static float HealBonus(SpellDef s)
        {
            try
            {
                // A negative multiplier is clamped to 0. A missing hook means 1.
                return HealMultiplier != null ? Math.Max(0f, HealMultiplier(s)) : 1f;
            }
            catch (Exception e) { TWLog.Debug("[Spells] HealMultiplier hook failed: " + e.Message); return 1f; }
        }

        /// <summary>
        /// Substitution values for the neutral spell prose: the scaling
        /// constants, the focus tier, and the caster's modifier and
        /// damage or healing bonus. One builder so every text reads the
        /// same numbers.
        /// </summary>
        internal static SpellTextNumbers TextNumbers(SpellDef s, CharacterRecord r, int level)
        {
            var n = SpellTextNumbers.Home;
            n.Floor = Scaling.Floor;
            n.PerPoint = Scaling.PowerPerDicePoint;
            n.CantripPerPoint = Scaling.CantripPowerPerDicePoint;
            n.SleepHpPerPoint = SpellCfg.SleepHpPerPoolPoint.Value;
            n.RootSeconds = SpellCfg.RootSeconds.Value;
            n.Tier = SpellFocus.TierScale(Player.m_localPlayer, r, s, level);
            // Without a record, the caster fields keep the defaults from SpellTextNumbers.Home.
            if (r != null)
            {
                int mag = CharacterApi.Mod(r, Stat.MAG);
                n.MagMod = mag;
                float magFactor = SpellMath.MagFactor(mag);
                // Healing reads the listener multiplier instead of the
                // class damage bonus; other damage types read the class bonus.
                n.Bonus = magFactor * (s.DamageType == DndDamage.Healing
                    ? HealBonus(s)
                    : SpellMath.ClassDamageBonus(r, mag, s.DamageType));
            }
            return n;
        }

        /// <summary>
        /// Compact tooltip: what the spell does, the resulting value for
        /// this character at its skill, save facts, geometry, cost, and
        /// the unlocks gained with spell levels.
        /// </summary>
        public static string Tooltip(SpellDef s, CharacterRecord r)
        {
            if (s == null) return "";
            try
            {
                var sb = new System.Text.StringBuilder();
                bool has = r != null && r.Confirmed;
                // Without a record, level 1 is used for the preview math.
                int level = r != null ? r.Level : 1;

                sb.Append(s.Name).Append('\n');
                sb.Append(s.Level <= 0 ? "Cantrip" : "Level " + s.Level + " spell")
                  .Append("  |  ").Append(SpellText.SkillName(s.Skill));
                if (s.Concentration) sb.Append("  |  Concentration");
                sb.Append('\n');
                sb.Append(Describe(s, r)).Append('\n');

                float skill = SkillFor(s, r);
                // Sleep is left out of the "Now:" line, and so is any spell without dice.
                if (has && s.DiceCount > 0 && s.DiceSides > 0 && s.Id != "sleep")
                {
                    var preview = SpellMath.ValueFor(s, r, level, skill, 0f, s.DamageType != DndDamage.Healing, false);
                    // Healing previews include the listener multiplier so they match the described
                    // value.
                    if (s.DamageType == DndDamage.Healing) preview *= HealBonus(s);
                    sb.Append("Now: ").Append(Mathf.RoundToInt(preview))
                      .Append(s.DamageType == DndDamage.Healing ? " HP" : " " + s.DamageType.ToString().ToLowerInvariant())
                      .Append(" at ").Append(SpellText.SkillName(s.Skill)).Append(' ')
                      .Append(Mathf.FloorToInt(skill)).Append('\n');
                }
                if (s.Save != SaveType.None)
                {
                    sb.Append("Save: ")
                      .Append(s.Save == SaveType.Physical ? "STR / DEX / CON" : "MAG")
                      .Append(", DC ").Append(SpellDcFor(has ? r : null, skill)).Append('\n');
                }
                var geo = new List<string>();
                if (s.Range > 0.5f) geo.Add("Range " + SpellText.Metres(SpellGeometry.Range(s, r)));
                if (s.Radius > 0.05f) geo.Add("Radius " + SpellText.Metres(SpellGeometry.Radius(s, r)));
                // Only cantrips show a cooldown. Leveled spells show their point cost instead.
                if (s.Level <= 0 && s.Cooldown > 0.05f) geo.Add("Cooldown " + s.Cooldown.ToString("0.#") + " s");
                if (s.Level > 0)
                    geo.Add("Costs " + SpellPoints.Cost(s.Level) + " spell points"
                        + (s.Level >= 6 ? ", once per long rest" : ""));
                if (geo.Count > 0) sb.Append(string.Join("  |  ", geo)).Append('\n');
                if (has && s.Level > CharacterApi.HighestSlotLevel(r)
                        && !IsFreeSpell(r, s) && !RacialFreeCast(r, s, out _))
                    sb.Append("Not castable yet: needs ").Append(SpellPoints.Ordinal(s.Level)).Append("-level spells.").Append('\n');

                var unlocks = SpellUnlocks.TooltipLines(has ? r : null, s.Id);
                if (unlocks.Count > 0)
                    sb.Append("Unlocks (as you gain spell levels):\n")
                      .Append(string.Join("\n", unlocks)).Append('\n');

                if (s.Classes != null && s.Classes.Length > 0)
                    sb.Append("Classes: ").Append(string.Join(", ",
                        System.Linq.Enumerable.Select(s.Classes, c => c.ToString())));
                return sb.ToString().TrimEnd();
            }
            catch (Exception e) { TWLog.Debug("[Spells] Tooltip failed: " + e.Message); return s.Name; }
        }

        public static string Tooltip(SpellDef s) => Tooltip(s, CharacterApi.Local);

        /// <summary>The spell's rules text with this character's numbers.</summary>
        public static string Describe(SpellDef s, CharacterRecord r)
        {
            if (s == null) return "";
            try
            {
                // Unconfirmed or missing records get the plain description text without numbers.
                if (r == null || !r.Confirmed) return s.Description ?? "";

                if (s.Id == "mage_armor")
                {
                    float minimum = MageArmor.Minimum(r, SkillFor(s, r));
                    // Worn armor is read only for the active record with a live player. Other
                    // records are described as if their armor fits.
                    float worn = r == CharacterApi.Local && Player.m_localPlayer != null
                        ? Player.m_localPlayer.GetBodyArmor()
                        : 0f;
                    bool fits = r != CharacterApi.Local || Player.m_localPlayer == null
                        || MageArmor.ArmorAllows(Player.m_localPlayer);
                    return MageArmor.Description(minimum, worn, fits)
                        + " " + MageArmor.DurationText();
                }

                return SpellText.Compose(s, SpellText.Prose(s.Id), TextNumbers(s, r, r.Level));
            }
            catch (Exception e) { TWLog.Debug("[Spells] Describe failed: " + e.Message); return s.Description ?? ""; }
        }

        /// <summary>The spell's skill level, for display: the local player's level, else the starting level.</summary>
        internal static float SkillFor(SpellDef s, CharacterRecord r)
        {
            if (s == null || r == null) return 0f;
            var type = SkillTypeOf(s);
            try
            {
                var p = Player.m_localPlayer;
                if (p != null && r == CharacterApi.Local) return p.GetSkillLevel(type);
                // For a record that is not the active one, this is the starting skill for its race
                // and class, or 0 when none is listed.
                int start;
                return SkillData.StartingLevels(r.Race, r.Class).TryGetValue(type, out start) ? start : 0f;
            }
            catch { return 0f; }
        }

        /// <summary>Seconds until the spell can be cast again; 0 when ready.</summary>
        public static float CooldownLeft(string spellId)
        {
            try
            {
                float now = Time.time;
                // The result is the longest of the global, shared cantrip and own cooldowns. For
                // example, 0.4 s global and 2.1 s own gives 2.1.
                float left = Mathf.Max(0f, _gcdUntil - now);
                if (CantripRules.SharesRecovery(spellId))
                    left = Mathf.Max(left, _cantripUntil - now);
                if (spellId != null && CooldownUntil.TryGetValue(spellId, out var t))
                    left = Mathf.Max(left, t - now);
                return left;
            }
            catch { return 0f; }
        }

        #region Concentration

        /// <summary>The id of the concentrated spell.</summary>
        public static string Concentrating => Concentration.SpellId;

        /// <summary>Ends the running concentration.</summary>
        public static void EndConcentration() => Concentration.End("You stop concentrating.");
        #endregion

        #region Icons

        /// <summary>
        /// A spell's icon, found by name: an item prefab's icon, else a
        /// status effect's icon. Failed lookups retry; resolved sprites
        /// are cached per spell.
        /// </summary>
        public static Sprite Icon(string spellId)
        {
            try
            {
                if (string.IsNullOrEmpty(spellId)) return null;
                if (Icons.TryGetValue(spellId, out var sprite) && sprite != null) return sprite;
                var s = Get(spellId);
                if (s == null) return null;
                sprite = IconByName(s.IconFrom);
                // Only found sprites are cached, so a lookup made before ObjectDB is ready is
                // retried on the next call.
                if (sprite != null) Icons[spellId] = sprite;
                return sprite;
            }
            catch (Exception e) { TWLog.Debug("[Spells] Icon failed: " + e.Message); return null; }
        }

        internal static Sprite IconByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var odb = ObjectDB.instance;
            if (odb == null) return null;
            try
            {
                var prefab = odb.GetItemPrefab(name);
                if (prefab != null)
                {
                    var drop = prefab.GetComponent<ItemDrop>();
                    var icons = drop != null ? drop.m_itemData.m_shared.m_icons : null;
                    if (icons != null && icons.Length > 0 && icons[0] != null)
                        return icons[0];
                }
                // Status effects are looked up by Valheim's stable string hash of the name.
                var se = odb.GetStatusEffect(name.GetStableHashCode());
                if (se != null && se.m_icon != null)
                    return se.m_icon;
            }
            catch (Exception e) { TWLog.Debug("[Spells] IconByName(" + name + ") failed: " + e.Message); }
            return null;
        }
        #endregion

        #region Light

        /// <summary>One light status effect id per player.</summary>
        internal static string LightKey(Character c) =>
            "light" + (c != null ? c.GetZDOID().UserID : 0L);
        #endregion

        #region Learning and casting

        public static bool LearnSpell(string spellId, out string message)
            => SpellBook.Learn(spellId, false, out message);

        /// <summary>
        /// Cast the spell by id as the local player. On failure sets failReason.
        /// </summary>
        public static bool TryCast(string spellId, out string failReason)
        {
            failReason = null;
            // Any exception reports a fizzle and a failed cast. Nothing is refunded on this path.
            try { return TryCastInner(spellId, out failReason); }
            catch (Exception e)
            {
                TWLog.Error("[Spells] cast of '" + spellId + "' failed: " + e);
                failReason = "The spell fizzles.";
                return false;
            }
        }

        static bool TryCastInner(string spellId, out string fail)
        {
            fail = null;
            Player p = Player.m_localPlayer;
            CharacterRecord r = CharacterApi.Local;
            if (p == null || r == null || !r.Confirmed)
            {
                fail = "You have no character yet.";
                return false;
            }
            // Identity and state checks come first, so an unknown or unavailable spell never
            // reaches the cooldown messages.
            if (p.IsDead())
            {
                fail = "You are dead.";
                return false;
            }
            var s = Get(spellId);
            if (s == null)
            {
                fail = "Unknown spell.";
                return false;
            }
            if (!IsAvailable(r, s))
            {
                fail = "You do not know " + s.Name + ".";
                return false;
            }
            if (p.IsTeleporting() || p.InCutscene())
            {
                fail = "You cannot cast now.";
                return false;
            }
            if (p.IsSleeping())
            {
                fail = "You are asleep.";
                return false;
            }
            float now = Time.time;
            // The order of these checks decides which message is shown: casting lock, then shared
            // cantrip recovery, then the global cooldown, then the spell's own cooldown.
            if (now < _castingUntil)
            {
                fail = "You are already casting.";
                return false;
            }
            bool sharedRecovery = CantripRules.SharesRecovery(s.Id);
            if (sharedRecovery && now < _cantripUntil)
            {
                fail = "Cantrips are recovering.";
                return false;
            }
            if (now < _gcdUntil)
            {
                fail = "Not ready yet.";
                return false;
            }
            if (CooldownUntil.TryGetValue(s.Id, out float until) && now < until)
            {
                fail = s.Name + " is not ready (" + (until - now).ToString("0.0") + " s).";
                return false;
            }

            // A free re-cast is a repeat of the spell already being concentrated on. It pays no
            // points and reuses the running nonce (see BuildContext).
            bool free = Concentration.SpellId == s.Id && SpellCasts.IsFreeRecast(s.Id);

            // A downed player cannot cast.
            if (TenthWorld.Core.Downed.IsDowned(p))
            {
                fail = "You are downed.";
                return false;
            }

            // Focus requirement.
            fail = SpellFocus.Failure(p, r, s);
            if (fail != null) return false;

            // Stamina is linear in spell level. For example, a base of 10 and 5 per level gives 25
            // for a 3rd-level spell, and cantrips pay only the base. The amount is checked here
            // but spent only after payment succeeds.
            float stamina = SpellCfg.StaminaBase.Value + SpellCfg.StaminaPerLevel.Value * s.Level;
            if (stamina > 0f && !p.HaveStamina(stamina))
            {
                fail = "Not enough stamina.";
                return false;
            }

            var ctx = BuildContext(p, r, s, free);
            // Precheck runs before charging, so its failures cost nothing.
            if (!SpellCasts.Precheck(ctx, out var precheckFail))
            {
                fail = precheckFail;
                return false;
            }

            // Charge: a racial feature use when there is one, else spell points.
            string usedFeature = null;
            // Charging comes after every check that can fail for free, so a rejected cast never
            // spends anything. If the racial feature has no uses left, the cast falls through to
            // spell points.
            if (!free && s.Level > 0)
            {
                if (RacialFreeCast(r, s, out string racial)
                    && CharacterApi.FeatureUsesLeft(racial, 1) > 0
                    && CharacterApi.TrySpendFeature(racial, 1))
                {
                    usedFeature = racial;
                }
                else if (SpellPoints.TryPay(r, s.Level, s.Name, out fail))
                {
                    CharacterApi.MarkDirty();
                }
                else return false;
            }

            ctx.Slot = s.Level;
            ctx.Free = free;
            if (stamina > 0f) p.UseStamina(stamina);
            // Cooldowns start at the moment of payment, not when the cast lands, so they cover the
            // cast-time window. Refund clears the spell's own cooldown and the global one, but it
            // does not clear the shared cantrip recovery.
            _gcdUntil = now + SpellCfg.GlobalCooldown.Value;
            if (sharedRecovery) _cantripUntil = now + SpellCfg.CantripSharedCooldown.Value;
            CooldownUntil[s.Id] = now + Mathf.Max(0f, s.Cooldown) * SpellCfg.CooldownScale.Value;

            // Cast time: the listener hook can waive the wait.
            float castTime = s.CastTime * SpellCfg.CastTimeScale.Value;
            // A throwing hook is ignored and the normal cast time is kept.
            try { if (InstantCast != null && InstantCast(s)) castTime = 0f; }
            catch (Exception e) { TWLog.Debug("[Spells] InstantCast hook failed: " + e.Message); }

            SpellCasts.PlayCastAnimation(p, s);
            // A cast time of 0.01 s or less resolves at once, with no casting lock.
            if (castTime <= 0.01f) return Finish(ctx, stamina, usedFeature, out fail);

            // The lock runs 0.2 s past the scheduled cast time so no second cast can start before
            // the callback fires. With a 1.5 s cast time and scale 1 it lasts until now + 1.7.
            // Both callbacks below reset it to 0.
            _castingUntil = now + castTime + 0.2f;
            // Points, stamina and cooldowns are already charged at this point. The first callback
            // refunds if the local player changed or died during the wait, and the second callback
            // refunds whenever it runs.
            SpellRunner.Schedule(castTime, () =>
            {
                _castingUntil = 0f;
                if (Player.m_localPlayer != p || p.IsDead())
                {
                    Refund(ctx, stamina, usedFeature);
                    return;
                }
                if (!Finish(ctx, stamina, usedFeature, out var lateFail) && !string.IsNullOrEmpty(lateFail))
                    Notify(lateFail);
            }, () => { _castingUntil = 0f; Refund(ctx, stamina, usedFeature); });
            return true;
        }

        static CastCtx BuildContext(Player p, CharacterRecord r, SpellDef s, bool free)
        {
            var ctx = new CastCtx
            {
                P = p, R = r, S = s, Free = free,
                MagMod = CharacterApi.Mod(r, Stat.MAG),
                ConMod = CharacterApi.Mod(r, Stat.CON),
                Prof = CharacterApi.ProficiencyBonus(r.Level),
            };
            ctx.FocusScale = SpellFocus.TierScale(p, r, s, r.Level);
            ctx.Skill = p.GetSkillLevel(ctx.SkillType);
            ctx.Dc = SpellDcFor(r, ctx.Skill);
            // A free re-cast keeps the running concentration's nonce. A fresh concentration or
            // timed spell gets a new nonce. Instant spells keep the default.
            if (free && Concentration.Ctx != null) ctx.Nonce = Concentration.Nonce;
            else if (s.Concentration || s.Duration > 0f) ctx.Nonce = Concentration.NewNonce();
            return ctx;
        }

        static bool Finish(CastCtx ctx, float stamina, string usedFeature, out string fail)
        {
            fail = null;
            Player p = ctx.P;
            SpellDef s = ctx.S;

            bool ok;
            string why = null;
            try { ok = SpellCasts.Run(ctx, out why); }
            catch (Exception e)
            {
                TWLog.Error("[Spells] executing '" + s.Id + "' failed: " + e);
                ok = false;
                why = "The spell fizzles.";
            }
            // Any failure inside Run, thrown or reported, refunds the full cost before the reason
            // is returned.
            if (!ok)
            {
                Refund(ctx, stamina, usedFeature);
                fail = why ?? "The spell fizzles.";
                return false;
            }

            // Errors after a successful Run are only logged, because the cast has already counted
            // and must not be refunded.
            try
            {
                // A new concentration spell begins concentration; free
                // re-casts keep the running one.
                if (s.Concentration && !ctx.Free) Concentration.Begin(ctx);

                // Any spell other than Invisibility breaks an active invisibility.
                if (s.Id != "invisibility")
                    SpellStatus.Get(p, SpellStatus.H_Invisible)?.End();

                // Finished is set before training. A Land that arrives later in the cast can then
                // still train through TryTrain, and the Trained flag keeps training to once per
                // cast.
                ctx.Finished = true;
                TryTrain(ctx);
                if (SpellCfg.LogCasts.Value)
                    TWLog.Info(string.Format("[Spells] {0} slot {1} dc {2} free {3} skill {4:0} level {5} tier x{6:0.00}",
                        s.Name, ctx.Slot, ctx.Dc, ctx.Free, ctx.Skill, ctx.R.Level, ctx.Tier));
            }
            catch (Exception e) { TWLog.Debug("[Spells] post-cast failed: " + e.Message); }

            try { OnCast?.Invoke(s, ctx.Slot); }
            catch (Exception e) { TWLog.Debug("[Spells] OnCast hook failed: " + e.Message); }
            return true;
        }

        /// <summary>A cast landed something: marks it and trains the skill if the cast has finished.</summary>
        internal static void Land(CastCtx ctx)
        {
            ctx.Landed = true;
            if (ctx.Finished) TryTrain(ctx);
        }

        /// <summary>Train the spell's own skill once per cast when the cantrip rules allow it.</summary>
        static void TryTrain(CastCtx ctx)
        {
            // Only casts by the active record train. A cast whose character was swapped out trains
            // nothing.
            if (ctx.Trained || ctx.R != CharacterApi.Local) return;
            if (!CantripRules.ShouldTrain(ctx.S.Level, ctx.S.Id,
                    Scaling.CantripTrainOnlyOnHit, ctx.Landed,
                    Time.time, _lastShillelaghTrain, Scaling.ShillelaghTrainingInterval)) return;
            ctx.Trained = true;
            // The Shillelagh timestamp is what CantripRules checks against
            // ShillelaghTrainingInterval.
            if (ctx.S.Id == "shillelagh")
                _lastShillelaghTrain = Time.time;
            Scaling.Train(ctx.P, ctx.SkillType, 1f);
        }

        /// <summary>
        /// Cast failed after paying: restore the spell points (or the used
        /// feature use) and the stamina, and clear the spell's cooldown and
        /// the global cooldown. When another character is active, it is
        /// restored onto that one only if it has the same class and race.
        /// </summary>
        static void Refund(CastCtx ctx, float stamina, string usedFeature)
        {
            try
            {
                // A refund can arrive after a character swap. Here, the refund goes onto the live
                // record only when it is confirmed and has the same class and race as the casting
                // record. Otherwise nothing at all is restored, not even stamina.
                var r = ctx.R;
                var live = CharacterApi.Local;
                // With no active record, only the cooldowns are cleared. The points are not
                // returned anywhere.
                if (live == null) { CooldownUntil.Remove(ctx.S.Id); _gcdUntil = 0f; return; }
                if (live != r)
                {
                    if (!live.Confirmed || live.Class != r.Class || live.Race != r.Race)
                    {
                        TWLog.Debug("[Spells] refund skipped: the character changed");
                        return;
                    }
                    r = live;
                }
                if (!ctx.Free && ctx.S.Level > 0)
                {
                    if (usedFeature != null)
                    {
                        // Give back the feature use it drew.
                        if (r.FeatureUses.TryGetValue(usedFeature, out int used) && used > 0)
                            r.FeatureUses[usedFeature] = used - 1;
                    }
                    else
                    {
                        SpellPoints.Refund(r, ctx.S.Level);
                    }
                    CharacterApi.MarkDirty();
                }
                if (stamina > 0f && ctx.P != null) ctx.P.AddStamina(stamina);
                CooldownUntil.Remove(ctx.S.Id);
                _gcdUntil = 0f;
            }
            catch (Exception e) { TWLog.Debug("[Spells] refund failed: " + e.Message); }
        }

        /// <summary>
        /// UI readiness check without casting (no points spent), so the
        /// action bar can tell before the button is pressed. Null means
        /// castable now.
        /// </summary>
        internal static string PreviewFailure(Player p, CharacterRecord r, SpellDef s)
        {
            // This mirrors TryCastInner's checks without spending anything. The Mage Armor armor
            // check is made here only.
            if (r == null || s == null || !IsAvailable(r, s)) return "Spell is not available.";
            string focus = SpellFocus.Failure(p, r, s);
            if (focus != null) return focus;
            if (s.Id == "mage_armor" && p != null && !MageArmor.ArmorAllows(p))
                return "Mage Armor needs robes, leather or no armor.";
            if (s.Level > 0)
            {
                bool free = Concentration.SpellId == s.Id && SpellCasts.IsFreeRecast(s.Id);
                // A free re-cast, or a racial feature with a use left, skips the spell point
                // check, matching the charging order in TryCastInner.
                if (!free
                    && !(RacialFreeCast(r, s, out string racial)
                         && CharacterApi.FeatureUsesLeft(racial, 1) > 0))
                {
                    string noPay = SpellPoints.CannotPay(r, s.Level, s.Name);
                    if (noPay != null) return noPay;
                }
            }
            if (CooldownLeft(s.Id) > 0f) return "Spell is recovering.";
            if (p != null && !p.HaveStamina(SpellCfg.StaminaBase.Value + SpellCfg.StaminaPerLevel.Value * s.Level))
                return "Not enough stamina.";
            return null;
        }

        /// <summary>Show a message to the local player; a no-op when the UI is not ready.</summary>
        internal static void Notify(string text)
        {
            // Any UI error is swallowed, so notifications can never fail a cast.
            try { TenthWorld.UI.UiApi.Notify(text); } catch { }
        }
        #endregion

        /// <summary>Forget per-run cast tracking on a fresh world join.</summary>
        internal static void ResetSession()
        {
            SpellCasts.ResetRiders();
            // End the running concentration before its runners are cleared.
            try { Concentration.End(null); }
            catch { }
            // All cooldowns and locks go back to ready, so a fresh world join starts with nothing
            // recovering.
            CooldownUntil.Clear();
            _cantripUntil = 0f;
            _lastShillelaghTrain = float.NegativeInfinity;
            _gcdUntil = 0f;
            _castingUntil = 0f;
            Concentration.Clear();
            SpellZones.Clear();
            SpellSummons.Clear();
            SpellRuntime.Reset();
            SpellFx.ClearAll();
            SpellAdditions.OnSpawn(Player.m_localPlayer);
        }
    }
}
