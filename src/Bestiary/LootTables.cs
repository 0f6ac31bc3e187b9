using System;
using System.Collections.Generic;
using TenthWorld.Core;
using TenthWorld.Spells;
using UnityEngine;

namespace TenthWorld.Bestiary
{
    /// <summary>
    /// What the Swamp Dungeons pay out: a scroll of a wizard spell from levels 1–3 and the occasional healing potion, from treasure chests and from certain monsters.
    /// </summary>
    internal static class LootTables
    {
        // All spells eligible as random-found scrolls, with their level: every level 1..3 spell from the bank that has Wizard on its class list. Cached once the bank yields any; otherwise the built-in fallback list.
        private static List<KeyValuePair<string, int>> _pool;

        /// <summary>
        /// Returns the cached list once the bank has yielded any spell. Until then it rebuilds on
        /// every call, so spells registered later are still picked up.
        /// </summary>
        public static List<KeyValuePair<string, int>> Pool()
        {
            if (_pool != null) return _pool;
            List<KeyValuePair<string, int>> list = new List<KeyValuePair<string, int>>();
            try
            {
                IReadOnlyList<SpellDef> all = SpellEngine.All;
                if (all != null)
                    for (int k = 0; k < all.Count; k++)
                    {
                        SpellDef d = all[k];
                        // Null entries, levels outside 1..3 and spells whose class list lacks
                        // Wizard are skipped. A null class list also counts as not a wizard spell.
                        if (d != null && d.Level >= 1 && d.Level <= 3 && d.Classes != null && Array.IndexOf(d.Classes, ClassId.Wizard) >= 0)
                            list.Add(new KeyValuePair<string, int>(d.Id, d.Level));
                    }
            }
            catch (Exception ex) { Safe.Log("LootTables.Pool", ex); }
            // Only a non-empty result is cached, so an empty bank or one that throws is asked
            // again next time instead of pinning the fallback for good.
            if (list.Count > 0) { _pool = list; return list; }
            // Hands out a new list built from Fallback each time, so a caller changing it leaves
            // Fallback as it was.
            return new List<KeyValuePair<string, int>>(Fallback);
        }

        /// <summary>
        /// Checks the bank first, then Fallback. Returns 0 for an unknown id, and the scroll
        /// tooltip reads 0 as "show no level".
        /// </summary>
        public static int LevelOf(string spellId)
        {
            try { SpellDef d = SpellEngine.Get(spellId); if (d != null) return d.Level; } catch { }
            foreach (KeyValuePair<string, int> kv in Fallback) if (kv.Key == spellId) return kv.Value;
            return 0;
        }

        public static bool IsKnownSpellId(string spellId)
        {
            // A null or empty id is never known. Bank errors are swallowed so the Fallback check
            // still runs.
            if (string.IsNullOrEmpty(spellId)) return false;
            try { if (SpellEngine.Get(spellId) != null) return true; } catch { }
            foreach (KeyValuePair<string, int> kv in Fallback) if (kv.Key == spellId) return true;
            return false;
        }

        /// <summary>A scroll of this spell: the bank's name when the bank has it, otherwise the prettified id.</summary>
        public static string SpellName(string spellId)
        {
            try { SpellDef d = SpellEngine.Get(spellId); if (d != null && !string.IsNullOrEmpty(d.Name)) return d.Name; } catch { }
            return Prettify(spellId);
        }

        /// <summary>"magic_missile" -> "Magic Missile".</summary>
        public static string Prettify(string id)
        {
            // Null or empty gives "?" rather than an empty name.
            if (string.IsNullOrEmpty(id)) return "?";
            // Doubled underscores leave empty parts that stay empty, so "a__b" becomes "A  B" with
            // two spaces.
            string[] parts = id.Split('_');
            for (int k = 0; k < parts.Length; k++)
                if (parts[k].Length > 0) parts[k] = char.ToUpperInvariant(parts[k][0]) + parts[k].Substring(1);
            return string.Join(" ", parts);
        }

        /// <summary>A random spell from the Pool: the scroll level is rolled by the per-level weights (ScrollWeightLevel1/2/3, a level with no spells counts zero), then a uniform random pick among that level's.</summary>
        public static string RandomSpellId()
        {
            List<KeyValuePair<string, int>> pool = Pool();
            float[] w = { 0f, SwampCfg.ScrollWeightLevel1.Value, SwampCfg.ScrollWeightLevel2.Value, SwampCfg.ScrollWeightLevel3.Value };
            float total = 0f;
            // Only levels that actually have spells count toward the total. With weights 6/3/1 and
            // all levels present, total = 10. If level 2 is empty, total = 7.
            for (int lvl = 1; lvl <= 3; lvl++) if (pool.Exists(kv => kv.Value == lvl)) total += w[lvl];
            int level = 1;                                          // degenerate config (every level with spells weighted zero): level 1
            if (total > 0f)
            {
                float roll = UnityEngine.Random.value * total;
                for (int lvl = 1; lvl <= 3; lvl++)
                {
                    if (!pool.Exists(kv => kv.Value == lvl)) continue;
                    level = lvl;                                    // there are spells at this level, so landing here is possible
                    roll -= w[lvl];
                    // A roll on a boundary goes to the lower level. With 6/3/1, roll 6 → level 1
                    // and roll 7 → level 2. Random.value can be 1, so roll can equal total; it
                    // then ends on the last level that has spells.
                    if (roll <= 0f) break;
                }
            }
            List<KeyValuePair<string, int>> inLevel = pool.FindAll(kv => kv.Value == level);
            // Covers the level-1 default when level 1 has no spells: the pick falls back to the
            // whole pool. Random.Range excludes its upper bound, so the index stays in range.
            if (inLevel.Count == 0) inLevel = pool;
            return inLevel[UnityEngine.Random.Range(0, inLevel.Count)].Key;
        }

        /// <summary>A fresh, unowned TW_SpellScroll carrying the spell (drops/containers call AddItem/DropItem).</summary>
        public static ItemDrop.ItemData NewScroll(string spellId)
        {
            // Returns null when the prefab is missing; callers skip null. The Awake patch treats a
            // scroll without this key as needing a random spell.
            ItemDrop.ItemData data = NewItem(ScrollItem.Prefab);
            if (data == null) return null;
            data.m_customData[ScrollItem.DataKey] = spellId;
            return data;
        }

        /// <summary>A fresh TW_PotionHealing, optionally a stack of them.</summary>
        public static ItemDrop.ItemData NewPotion(int stack = 1)
        {
            ItemDrop.ItemData data = NewItem(PotionItem.Prefab);
            // Clamped to 1..max stack, and Math.Max keeps the upper bound at least 1 even if the
            // max stack is 0. With max 10, stack 25 → 10 and stack 0 → 1.
            if (data != null) data.m_stack = Mathf.Clamp(stack, 1, Math.Max(1, data.m_shared.m_maxStackSize));
            return data;
        }

        private static ItemDrop.ItemData NewItem(string prefabName)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) { TWLog.Warn("[Bestiary] item '" + prefabName + "' is not in the ObjectDB - nothing to give"); return null; }
            // Works on a clone so the prefab's own ItemData is never changed. DropItem
            // instantiates from m_dropPrefab, so it must be set.
            ItemDrop.ItemData data = drop.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            // Stack and durability are reset so every new item starts as one full item, whatever
            // the template holds.
            data.m_stack = 1;
            data.m_durability = data.m_shared.m_maxDurability;
            // Custom data must exist before NewScroll writes the spell id into it.
            if (data.m_customData == null) data.m_customData = new Dictionary<string, string>();
            return data;
        }

        /// <summary>Container.AddDefaultItems postfix gate: the Swamp Dungeon treasure chests.</summary>
        internal static bool IsLootChest(string prefabName)
        {
            // The two forest crypt chests match exactly; every sunkencrypt variant matches by
            // ordinal prefix. A null name matches nothing.
            return prefabName == "TreasureChest_forestcrypt"
                || prefabName == "TreasureChest_fCrypt"
                || (prefabName != null && prefabName.StartsWith("TreasureChest_sunkencrypt", StringComparison.Ordinal));
        }

        /// <summary>Chest chances from config (scroll/potion): a wizard spell from levels 1–3 (LootTables.Pool, weighted by level), a healing potion.</summary>
        internal static void FillChest(Inventory inv)
        {
            if (inv == null) return;
            // Scroll and potion are rolled independently, so a chest can get both, one or neither.
            // A chance of 0 never adds.
            if (UnityEngine.Random.value < SwampCfg.ScrollChestChance.Value)
            {
                ItemDrop.ItemData scroll = NewScroll(RandomSpellId());
                if (scroll != null) inv.AddItem(scroll);
            }
            if (UnityEngine.Random.value < SwampCfg.PotionChestChance.Value)
            {
                ItemDrop.ItemData potion = NewPotion(1);
                if (potion != null) inv.AddItem(potion);
            }
        }

        /// <summary>Monster death loot (TW_BanditCaptain, TW_Cultist, TW_Necromancer, TW_GreenHag): a wizard-spell scroll (none for the hag) and a healing potion, each rolled against config — see SwampCfg.CultistScrollChance, SwampCfg.CultistPotionChance, SwampCfg.HagPotionChance, SwampCfg.NecromancerScrollChance, SwampCfg.NecromancerPotionChance, SwampCfg.CaptainScrollChance, SwampCfg.CaptainPotionChance.</summary>
        internal static void OnDied(Character c, HitData lastHit)
        {
            try
            {
                // Tamed creatures drop nothing, and any prefab not listed below returns before any
                // roll.
                if (c == null || c.IsTamed()) return;
                float scrollChance, potionChance;
                switch (Utils.GetPrefabName(c.gameObject))
                {
                    case "TW_BanditCaptain": scrollChance = SwampCfg.CaptainScrollChance.Value; potionChance = SwampCfg.CaptainPotionChance.Value; break;
                    case "TW_Cultist": scrollChance = SwampCfg.CultistScrollChance.Value; potionChance = SwampCfg.CultistPotionChance.Value; break;
                    case "TW_Necromancer": scrollChance = SwampCfg.NecromancerScrollChance.Value; potionChance = SwampCfg.NecromancerPotionChance.Value; break;
                    // The hag's scroll chance is fixed at 0, so it only ever drops potions.
                    case "TW_GreenHag": scrollChance = 0f; potionChance = SwampCfg.HagPotionChance.Value; break;
                    default: return;
                }
                if (UnityEngine.Random.value < scrollChance) Drop(NewScroll(RandomSpellId()), c);
                if (UnityEngine.Random.value < potionChance) Drop(NewPotion(1), c);
            }
            catch (Exception e) { Safe.Log("LootTables.OnDied", e); }
        }

        /// <summary>Drops an item near a character's center point, randomly turned.</summary>
        internal static void Drop(ItemDrop.ItemData data, Character at)
        {
            if (data == null || at == null) return;
            // Drops land up to 0.3 from the center point so the two items don't spawn inside each
            // other; the yaw is random.
            Vector3 pos = at.GetCenterPoint() + UnityEngine.Random.insideUnitSphere * 0.3f;
            ItemDrop.DropItem(data, 0, pos, UnityEngine.Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        }

        private static readonly KeyValuePair<string, int>[] Fallback =
        {
            new KeyValuePair<string, int>("magic_missile", 1), new KeyValuePair<string, int>("burning_hands", 1), new KeyValuePair<string, int>("shield", 1), new KeyValuePair<string, int>("thunderwave", 1), new KeyValuePair<string, int>("sleep", 1), new KeyValuePair<string, int>("mage_armor", 1),
            new KeyValuePair<string, int>("scorching_ray", 2), new KeyValuePair<string, int>("misty_step", 2), new KeyValuePair<string, int>("hold_person", 2), new KeyValuePair<string, int>("web", 2), new KeyValuePair<string, int>("invisibility", 2), new KeyValuePair<string, int>("darkness", 2), new KeyValuePair<string, int>("flaming_sphere", 2),
            new KeyValuePair<string, int>("fireball", 3), new KeyValuePair<string, int>("lightning_bolt", 3), new KeyValuePair<string, int>("counterspell", 3), new KeyValuePair<string, int>("haste", 3), new KeyValuePair<string, int>("hypnotic_pattern", 3), new KeyValuePair<string, int>("fear", 3), new KeyValuePair<string, int>("vampiric_touch", 3), new KeyValuePair<string, int>("animate_dead", 3), new KeyValuePair<string, int>("dispel_magic", 3),
        };
    }
}
