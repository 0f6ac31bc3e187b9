using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TenthWorld.Bestiary.Mimic
{
    /// <summary>
    /// Chest conversion: opening a forest-crypt treasure chest that is a mimic replaces it with a
    /// Mimic, which carries the chest's items and drops them when it dies.
    /// </summary>
    internal static class MimicChest
    {
        internal const string ChestPrefab = "TreasureChest_forestcrypt";
        private const string MimicPrefab = "TW_Mimic";
        /// <summary>On the mimic's ZDO: how many chest items it carries, and each one's prefab.</summary>
        private const string CountKey = "TW_mimicItems";
        private const string ItemKey = "TW_mimicItem_";

        /// <summary>
        /// MimicChance × MimicSpawnMultiplier, only while the Mimic may appear on its own. The roll
        /// comes from the chest's ZDO id, so every peer decides the same for the same chest.
        /// </summary>
        internal static bool IsMimic(ZDOID chest)
        {
            CreatureDef def = Catalog.ById("Mimic");
            if (def == null || !def.SpawnsAllowed) return false;
            // The id's counter (not its peer part) through Knuth's multiplicative hash: consecutive
            // ids spread over 0..1, and 24 bits keep the roll below 1.
            float roll = (unchecked(chest.ID * 2654435761u) >> 8) / 16777216f;
            return roll < Mathf.Clamp01(Cfg.MimicChance.Value * def.SpawnMultiplier.Value);
        }

        /// <summary>
        /// The chest bares its teeth: a Mimic takes its place, holding its items, and the chest is
        /// destroyed. False (the chest opens) when the Mimic is not registered.
        /// </summary>
        internal static bool Reveal(Container chest, Humanoid opener)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(MimicPrefab);
            if (prefab == null) return false;
            opener.Message(MessageHud.MessageType.Center, "$tw_mimic_reveal");
            GameObject mimic = UnityEngine.Object.Instantiate(prefab, chest.transform.position, chest.transform.rotation);
            ZDO zdo = mimic.GetComponent<ZNetView>().GetZDO();
            List<ItemDrop.ItemData> items = chest.GetInventory().GetAllItems();
            zdo.Set(CountKey, items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                zdo.Set(ItemKey + i, items[i].m_dropPrefab.name);
                ItemDrop.SaveToZDO(items[i], zdo, i);
            }
            // The opener takes the chest over so its destroy removes it for everybody.
            ZNetView nview = chest.GetComponent<ZNetView>();
            nview.ClaimOwnership();
            ZNetScene.instance.Destroy(chest.gameObject);
            return true;
        }

        /// <summary>A dying Mimic drops the items of the chest it was, beside its own coins.</summary>
        internal static void OnDied(Character c, HitData lastHit)
        {
            try
            {
                if (c == null || Utils.GetPrefabName(c.gameObject) != MimicPrefab) return;
                ZDO zdo = c.m_nview.GetZDO();
                int count = zdo.GetInt(CountKey);
                for (int i = 0; i < count; i++)
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(zdo.GetString(ItemKey + i));
                    if (prefab == null) continue;
                    ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    data.m_dropPrefab = prefab;
                    ItemDrop.LoadFromZDO(data, zdo, i);
                    LootTables.Drop(data, c);
                }
            }
            catch (Exception e) { Safe.Log("MimicChest.OnDied", e); }
        }
    }

    /// <summary>Opening a forest-crypt chest that is a mimic converts it instead.</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    internal static class Patch_Container_Interact_Mimic
    {
        [HarmonyPrefix]
        private static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result)
        {
            try
            {
                // Holding interact opens nothing; other chests and chests that are no mimic open
                // as before.
                if (hold || Utils.GetPrefabName(__instance.gameObject) != MimicChest.ChestPrefab) return true;
                ZNetView nview = __instance.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid() || !MimicChest.IsMimic(nview.GetZDO().m_uid)) return true;
                if (!MimicChest.Reveal(__instance, character)) return true;
                __result = true;
                return false;
            }
            catch (Exception ex) { Safe.Log("Container.Interact prefix (mimic)", ex); }
            return true;
        }
    }
}
