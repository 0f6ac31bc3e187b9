/*
 * Decides which armor category a worn item falls in, whether a player's gear suits their class,
 * and how that scales caster spell power. ArmorClassifier reads the override and metal-keyword
 * config text on each entry point and reparses it only when the text changes. It caches per-prefab
 * categories until the overrides change. Proficiency combines the heaviest chest or legs category,
 * the Shields bit of the class's armor flags and, for no-metal classes, a metal check on every
 * worn piece. ArmorFit binds the related config, and its spell multiplier asks the character API
 * whether the wearer is proficient.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TenthWorld.Core;
using TenthWorld.Rules;
using UnityEngine;

namespace TenthWorld.Effects {
    /// <summary>Cached armor classification, table dump and class proficiency checks.</summary>
    internal static class ArmorClassifier {
        /// <summary>
        /// Categories keyed by prefab name, compared case-insensitively, and cleared whenever the
        /// combined override text changes. Because the key is the name alone, the first item seen
        /// with a given name fixes its category.
        /// </summary>
        private static readonly Dictionary<string, ArmorCategory> Cache = new Dictionary<string, ArmorCategory>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, ArmorCategory> _overrides = new Dictionary<string, ArmorCategory>(StringComparer.OrdinalIgnoreCase);
        private static string _overridesRaw = "";
        private static string[] _metalKeywords = new string[0];
        /// <summary>
        /// Starts null, and the keyword text is never null after the ?? chain, so the first
        /// RefreshConfig always parses the keyword list.
        /// </summary>
        private static string _metalRaw = null;
        private static bool _logged;

        /// <summary>
        /// Runs at the start of every classification, metal and dump entry point, so config edits
        /// take effect at runtime. The string comparisons keep the cost low when nothing changed.
        /// </summary>
        private static void RefreshConfig() {
            // The Core overrides and the ArmorFit categories are joined with ';' into one string
            // for ParseOverrides, so both lists feed a single override table. When the Core entry
            // is unbound, the ArmorFit list is not read either.
            string raw = CoreConfig.ArmorOverrides != null ? CoreConfig.ArmorOverrides.Value + ";" + ArmorFit.Categories?.Value : "";
            if (raw != _overridesRaw) { _overridesRaw = raw; _overrides = ArmorRules.ParseOverrides(raw); Cache.Clear(); }
            // The ArmorFit keyword entry wins, then the Core Druid keyword entry, then an empty
            // list.
            string km = ArmorFit.MetalKeywords?.Value ?? CoreConfig.DruidMetalKeywords?.Value ?? "";
            if (km != _metalRaw) { _metalRaw = km; _metalKeywords = CoreConfig.ParseStringList(km); }
        }

        /// <summary>Unity instance name of an item's drop prefab, falling back to the shared-data name. Null when undeterminable.</summary>
        internal static string PrefabName(ItemDrop.ItemData item) {
            if (item == null) return null;
            if (item.m_dropPrefab != null) return item.m_dropPrefab.name;
            return item.m_shared == null ? null : item.m_shared.m_name;
        }

        /// <summary>
        /// Returns None for a missing item, missing shared data or an unresolved prefab name. A
        /// cache hit skips ArmorRules.Classify, which otherwise gets the item's armor, movement and
        /// eitr regen stats plus the parsed overrides.
        /// </summary>
        internal static ArmorCategory Classify(ItemDrop.ItemData item) {
            if (item == null || item.m_shared == null) return ArmorCategory.None;
            RefreshConfig();
            string prefab = PrefabName(item);
            if (string.IsNullOrEmpty(prefab)) return ArmorCategory.None;
            ArmorCategory cat;
            if (!Cache.TryGetValue(prefab, out cat)) {
                cat = ArmorRules.Classify(prefab, item.m_shared.m_armor, item.m_shared.m_movementModifier, item.m_shared.m_eitrRegenModifier, _overrides);
                Cache[prefab] = cat;
            }
            return cat;
        }

        /// <summary>
        /// Not cached; the keyword match reruns on every call.
        /// </summary>
        internal static bool IsMetal(ItemDrop.ItemData item) {
            if (item == null) return false;
            RefreshConfig();
            return ArmorRules.IsMetal(PrefabName(item), _metalKeywords);
        }

        /// <summary>The heaviest category among the worn chest and legs. Helmets only feed the Druid metal check.</summary>
        internal static ArmorCategory Worn(Player p) {
            if (p == null) return ArmorCategory.None;
            // Because helmets are left out, a heavy helmet worn with light chest and legs still
            // counts as Light here.
            return ArmorRules.Heaviest(Classify(p.m_chestItem), Classify(p.m_legItem));
        }

        private static bool HasShield(Player p) {
            var left = p.m_leftItem;
            return left != null && left.m_shared != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
        }

        /// <summary>
        /// Checks run in order: the chest and legs category, then whether a left-hand shield is
        /// allowed by the Shields bit, then for no-metal classes any metal chest, legs, helmet or
        /// shield. The first failing check returns false.
        /// </summary>
        internal static bool IsProficient(Player p, ClassDef def) {
            if (p == null || def == null) return true;                       // unknown state never penalises
            if (!ArmorRules.IsProficient(def.Armor, Worn(p))) return false;
            if (HasShield(p) && (def.Armor & ArmorProf.Shields) == 0) return false;
            if (def.NoMetalArmor) {
                if (IsMetal(p.m_chestItem) || IsMetal(p.m_legItem) || IsMetal(p.m_helmetItem)) return false;
                if (HasShield(p) && IsMetal(p.m_leftItem)) return false;
            }
            return true;
        }

        /// <summary>Cached no-alloc proficiency check for hot paths such as the consumption prefix. Defaults to true without a record.</summary>
        private static int _cVersion = -1;
        private static bool _cResult = true;
        /// <summary>
        /// With the version starting at -1, the first call always misses the cache.
        /// </summary>
        private static float _cTime = -10f;
        private static ItemDrop.ItemData _cChest, _cLegs, _cHelm, _cLeft;

        /// <summary>
        /// Reuses the last result while three things hold: the store version matches, the same four
        /// equipped objects are worn (compared by reference), and the result is under 0.25 seconds
        /// old. For example, a result computed at time 5.0 is reused at 5.2 with the same gear and
        /// recomputed at 5.3. p must be non-null once a confirmed record exists.
        /// </summary>
        internal static bool IsLocalProficientCached(Player p) {
            var rec = CharacterStore.Local;
            if (rec == null || !rec.Confirmed) return true;
            float now = Time.time;
            if (_cVersion == CharacterStore.Version && ReferenceEquals(_cChest, p.m_chestItem) && ReferenceEquals(_cLegs, p.m_legItem)
                && ReferenceEquals(_cHelm, p.m_helmetItem) && ReferenceEquals(_cLeft, p.m_leftItem) && now - _cTime < 0.25f) {
                return _cResult;
            }
            _cVersion = CharacterStore.Version;
            _cChest = p.m_chestItem; _cLegs = p.m_legItem; _cHelm = p.m_helmetItem; _cLeft = p.m_leftItem;
            _cTime = now;
            _cResult = IsProficient(p, ClassData.Get(rec.Class));
            return _cResult;
        }

        internal static void LogTableOnce() {
            // A missing LogArmorTable entry counts as enabled; only an explicit false stops the
            // dump.
            if (_logged || (CoreConfig.LogArmorTable != null && !CoreConfig.LogArmorTable.Value)) return;
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null || ObjectDB.instance.m_items.Count == 0) return;   // skip until item data exists
            // Set before dumping, so a failed dump is warned about once and never retried.
            _logged = true;
            try { TWLog.Info(DumpTable()); }
            catch (Exception e) { TWLog.Warn("[Armor] table dump failed: " + e.Message); }
        }

        /// <summary>Sorted dump of every armor, shield and helmet with the computed class, armor value, movement, eitr and metal flag. Diffable after patches.</summary>
        internal static string DumpTable() {
            // Needs ObjectDB.instance with its item list, which LogTableOnce checks first.
            // Classification here bypasses the cache and uses the scene object name rather than
            // PrefabName.
            RefreshConfig();
            var lines = new List<string>();
            foreach (var o in ObjectDB.instance.m_items) {
                if (o == null) continue;
                ItemDrop drop = o.GetComponent<ItemDrop>();
                if (drop == null) continue;
                var s = drop.m_itemData.m_shared;
                var t = s.m_itemType;
                if (t != ItemDrop.ItemData.ItemType.Helmet && t != ItemDrop.ItemData.ItemType.Chest && t != ItemDrop.ItemData.ItemType.Legs
                    && t != ItemDrop.ItemData.ItemType.Shield) continue;
                string prefab = o.name;
                // Only chest and legs get a computed category; shields print Shield and helmets a
                // dash, matching how Worn ignores helmets.
                string cat = (t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Chest)
                    ? ArmorRules.Classify(prefab, s.m_armor, s.m_movementModifier, s.m_eitrRegenModifier, _overrides).ToString()
                    : (t == ItemDrop.ItemData.ItemType.Shield ? "Shield" : "-");
                bool metal = ArmorRules.IsMetal(prefab, _metalKeywords);
                // Columns are padded for alignment. Movement prints as a percentage, so a modifier
                // of -0.05 shows as -5%.
                lines.Add($"  {t,-7} {prefab,-34} {cat,-7} armor={s.m_armor,5:0.#} move={s.m_movementModifier * 100f,4:0}% eitr={s.m_eitrRegenModifier,4:0.##}{(metal ? " metal" : "")}");
            }
            // The ordinal sort makes the output independent of ObjectDB order and culture. Since
            // each line starts with the item type, pieces group by type.
            lines.Sort(StringComparer.Ordinal);
            var sb = new StringBuilder();
            sb.AppendLine($"[Armor] classification table ({lines.Count} pieces; override with Core/ArmorOverrides):");
            foreach (var l in lines) sb.AppendLine(l);
            return sb.ToString();
        }
    }

    /// <summary>
    /// These fields stay null until Init runs, which is why readers use ?. with fallbacks equal to
    /// the bound defaults.
    /// </summary>
    public static class ArmorFit {
        internal static BepInEx.Configuration.ConfigEntry<string> Categories;
        internal static BepInEx.Configuration.ConfigEntry<string> MetalKeywords;
        internal static BepInEx.Configuration.ConfigEntry<float> ProficientBonus;
        internal static BepInEx.Configuration.ConfigEntry<float> NonProficientPenalty;
        internal static BepInEx.Configuration.ConfigEntry<float> StaminaPenalty;

        internal static void Init() {                                  // after CoreConfig is bound
            Categories = TWConfig.Bind("ArmorFit", "Categories", "", "Prefab=Robes/Light/Medium/Heavy overrides. Applied after existing Core ArmorOverrides.", true);
            // The defaults here and for the stamina penalty are read from CoreConfig, which must
            // already be bound.
            MetalKeywords = TWConfig.Bind("ArmorFit", "DruidMetalKeywords", CoreConfig.DruidMetalKeywords.Value, "Metal prefab fragments; Druids treat these pieces and shields as non-proficient.", true);
            ProficientBonus = TWConfig.Bind("ArmorFit", "ProficientSpellBonus", 0.1f, "Spell power bonus in proficient armor.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 2f), true);
            NonProficientPenalty = TWConfig.Bind("ArmorFit", "NonProficientSpellPenalty", 0.30f, "Spell power penalty in non-proficient armor.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f), true);
            StaminaPenalty = TWConfig.Bind("ArmorFit", "NonProficientStaminaPenalty", CoreConfig.NonProfArmorStamina.Value, "Extra attack/dodge stamina cost in non-proficient armor.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 2f), true);
        }

        /// <summary>Spell power multiplier for casters, raised in proficient armor and lowered in non-proficient armor.</summary>
        public static float PowerMultiplier(bool caster, bool proficient, float bonus = 0.1f, float penalty = 0.3f) {
            // Non-casters are unaffected. Without proficiency, a penalty of 0.3 gives 0.7, and a
            // penalty above 1 clamps to 0. With proficiency, a bonus of 0.1 gives 1.1, and a
            // negative bonus counts as 0.
            if (!caster) return 1f;
            if (!proficient) return Math.Max(0f, 1f - penalty);
            return 1f + Math.Max(0f, bonus);
        }

        /// <summary>Power multiplier scaled so the default proficient bonus yields unchanged spell power.</summary>
        public static float CalibratedMultiplier(bool caster, bool proficient, float bonus = 0.1f, float penalty = 0.3f) {
            // Divides by a fixed 1.1: proficient at defaults gives 1.1/1.1 = 1.0, non-proficient
            // gives 0.7/1.1 ≈ 0.636, and a bonus of 0.2 gives 1.2/1.1 ≈ 1.09.
            return caster ? PowerMultiplier(true, proficient, bonus, penalty) / 1.1f : 1f;
        }

        public static float SpellMultiplier(Player player) {
            if (player == null) return 1f;
            var def = ClassData.Get(CharacterApi.ClassOf(player));
            // A class counts as a caster when its definition exists and its Caster type is not
            // None. Unbound config falls back to 0.10 and 0.30.
            return CalibratedMultiplier(def != null && def.Caster != CasterType.None, CharacterApi.IsArmorProficient(player), ProficientBonus?.Value ?? 0.10f, NonProficientPenalty?.Value ?? 0.30f);
        }

        internal static float PreviewMultiplier(CharacterRecord record) {
            if (record == null) return 1f;
            // Only the local record with a spawned player is judged by the gear actually worn; any
            // other record is previewed as proficient.
            if (ReferenceEquals(record, CharacterApi.Local) && Player.m_localPlayer != null) return SpellMultiplier(Player.m_localPlayer);
            var def = ClassData.Get(record.Class);
            return CalibratedMultiplier(def != null && def.Caster != CasterType.None, true, ProficientBonus?.Value ?? 0.10f, NonProficientPenalty?.Value ?? 0.30f);
        }
    }
}
