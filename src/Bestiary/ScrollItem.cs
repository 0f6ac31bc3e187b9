/*
 * Defines a spell scroll item whose spell id lives in each instance's m_customData under
 * "tw_spell", while all instances share one name token, and patches the game so each instance
 * shows and acts as its own spell. RegisterItem clones Thistle as a single-stack consumable with a
 * generated icon and a procedural parchment model. LootTables.NewScroll and the Awake postfix
 * write the spell id. Using a scroll is rerouted to Read, which teaches the spell to the local
 * confirmed wizard and removes the scroll only when learning succeeds. The tooltip, grid and hover
 * postfixes build the shown name from the spell id through DisplayName.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using TenthWorld.Core;
using TenthWorld.Spells;
using UnityEngine;

namespace TenthWorld.Bestiary
{
    /// <summary>TW_SpellScroll: Consumable, stacks 1, 150 gold, spell id in m_customData["tw_spell"]. Display name "Scroll of X"; reading it as a confirmed wizard learns the spell (SpellEngine.LearnSpell), consuming the scroll. Reading refuses for anyone but a wizard.</summary>
    internal static class ScrollItem
    {
        /// <summary>
        /// LootTables.NewScroll looks this name up in the ObjectDB.
        /// </summary>
        public const string Prefab = "TW_SpellScroll";
        /// <summary>
        /// IsScroll identifies scrolls by this token alone, so every patch here depends on
        /// RegisterItem setting it.
        /// </summary>
        public const string NameToken = "$tw_spellscroll_name";
        /// <summary>
        /// Written by LootTables.NewScroll and the Awake postfix, read by SpellIdOf.
        /// </summary>
        public const string DataKey = "tw_spell";

        public static void AddLocalization()
        {
            // Keys match the "$" tokens used in shared data and in Read's messages, without the
            // "$".
            TWLoc.Add(new Dictionary<string, string>
            {
                { "tw_spellscroll_name", "Spell scroll" },
                { "tw_spellscroll_desc", "A wizard can copy the spell on this scroll into a spellbook. Reading it uses it up." },
                { "tw_scroll_blank", "The scroll is blank." },
                { "tw_scroll_wizards_only", "Only wizards can learn from scrolls" },
            });
        }

        public static void RegisterItem()
        {
            CustomItem ci = new CustomItem(Prefab, "Thistle");
            ItemDrop drop = ci.ItemDrop;
            if (drop == null) { TWLog.Error("[Bestiary] could not clone Thistle for the spell scroll"); return; }
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = NameToken;
            shared.m_description = "$tw_spellscroll_desc";
            // As a Consumable, using it goes through Player.ConsumeItem, which the prefix below
            // intercepts.
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            // Stack size 1 keeps each scroll a separate item with its own spell id in
            // m_customData.
            shared.m_maxStackSize = 1;
            shared.m_weight = 0.2f;
            shared.m_value = 150;
            // Food values and the consume effect are cleared so nothing from the Thistle base
            // carries over.
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = 0f;
            shared.m_consumeStatusEffect = null;
            // The icon is generated once here and shared by every scroll.
            shared.m_icons = new[] { MakeIcon() };
            // A model failure is only logged; the item is still registered.
            try { ReplaceModel(drop.gameObject); }
            catch (Exception ex) { TWLog.Warn("[Bestiary] scroll model: " + ex.Message); }
            ItemManager.Instance.AddItem(ci);
            TWLog.Info("[Bestiary] item TW_SpellScroll registered (Consumable, spell id in m_customData[\"tw_spell\"])");
        }

        /// <summary>The cloned Thistle model is hidden and a small parchment roll drawn in its place (a cylinder lying down), with a red wax seal.</summary>
        private static void ReplaceModel(GameObject prefab)
        {
            // The first material found is copied below, so the new parts use the same shader as
            // the game's item.
            Material baseMat = null;
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (r is MeshRenderer || r is SkinnedMeshRenderer)
                {
                    if (baseMat == null && r.sharedMaterial != null) baseMat = r.sharedMaterial;
                    // Passing true reaches inactive children too, so every mesh of the Thistle
                    // model is hidden.
                    r.enabled = false;
                }
            }
            // With no material, the Thistle meshes stay hidden and nothing is drawn in their
            // place.
            if (baseMat == null) return;
            Material paper = new Material(baseMat) { name = "TW_ScrollPaper" };   // plain colour, no texture
            // The texture is cleared so _Color alone sets the look; HasProperty skips shaders
            // without _Color.
            paper.mainTexture = null;
            if (paper.HasProperty("_Color")) paper.SetColor("_Color", new Color(0.93f, 0.86f, 0.66f, 1f));
            // Built from paper, so it is already texture-free and only needs the red.
            Material wax = new Material(paper) { name = "TW_ScrollWax" };
            if (wax.HasProperty("_Color")) wax.SetColor("_Color", new Color(0.62f, 0.10f, 0.10f, 1f));
            AddCylinder(prefab.transform, "TW_ScrollRoll", new Vector3(0f, 0.04f, 0f), new Vector3(0.05f, 0.12f, 0.05f), paper);
            // Same centre as the roll but slightly wider (0.056 against 0.05) and much shorter
            // (0.02 against 0.12), so it shows as a band around the middle.
            AddCylinder(prefab.transform, "TW_ScrollSeal", new Vector3(0f, 0.04f, 0f), new Vector3(0.056f, 0.02f, 0.056f), wax);
        }

        private static void AddCylinder(Transform parent, string name, Vector3 pos, Vector3 scale, Material mat)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            go.name = name;
            // The collider is removed at once, before the prefab is registered, so the parts add
            // no physics.
            UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
            // worldPositionStays false makes pos and scale relative to the prefab root.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = UnityEngine.Quaternion.Euler(0f, 0f, 90f);   // lying along X (the scroll's long axis)
            go.transform.localScale = scale;
            Renderer r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>64×64 parchment roll on a transparent background: glyph strokes on parchment, darker rolled ends, and a red wax seal in the middle.</summary>
        private static Sprite MakeIcon()
        {
            const int S = 64;
            Texture2D tex = new Texture2D(S, S, TextureFormat.RGBA32, false) { name = "TW_ScrollIcon" };
            tex.filterMode = FilterMode.Bilinear;
            Color32 clear = new Color32(0, 0, 0, 0);
            Color32 parchment = new Color32(238, 220, 168, 255);
            Color32 edge = new Color32(176, 146, 92, 255);
            Color32 ink = new Color32(96, 70, 40, 255);
            Color32 seal = new Color32(160, 26, 26, 255);
            Color32[] px = new Color32[S * S];
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    Color32 c = clear;
                    // Offsetting by 31.5 centres the 64 pixels so the drawing is symmetric.
                    float ux = x - 31.5f, uy = y - 31.5f;
                    // a runs along the scroll and b across it (0.819 and 0.574 are cos and sin of
                    // about 35°), giving a 50 by 18 body.
                    float a = ux * 0.819f + uy * 0.574f;              // scroll axis ~35°
                    float b = -ux * 0.574f + uy * 0.819f;
                    if (Mathf.Abs(a) < 25f && Mathf.Abs(b) < 9f)       // parchment body
                    {
                        // The outer two units of width on each side form the border.
                        c = Mathf.Abs(b) > 7f ? edge : parchment;
                        if (Mathf.Abs(a) > 21f) c = edge;              // darker ends = the two rolls
                        // Adding 40 keeps the value positive, since |a| is below 17, so the int
                        // cast truncates evenly and a one-unit stroke falls every 6 units; a = -16
                        // gives 24, which is ink.
                        if (Mathf.Abs(b) < 5f && Mathf.Abs(a) < 17f && ((int)(a + 40f) % 6) == 0) c = ink;   // glyph strokes
                    }
                    else if (Mathf.Abs(a) < 28f && Mathf.Abs(b) < 11f && Mathf.Abs(a) > 23f) c = edge;     // the two rolls show at the ends
                    // A disc of radius about 5.5 pixels, drawn last so it covers ink and edge.
                    if (a * a + b * b < 30f) c = seal;                  // red wax seal over the middle
                    // Rows are stored from y = 0 upward, the order SetPixels32 expects.
                    px[y * S + x] = c;
                }
            }
            tex.SetPixels32(px);
            // No mipmaps, and the texture stays readable.
            tex.Apply(false, false);
            // Pivot at the centre, 100 pixels per unit.
            return Sprite.Create(tex, new Rect(0f, 0f, S, S), new Vector2(0.5f, 0.5f), 100f);
        }

        public static bool IsScroll(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_name == NameToken;
        }

        public static string SpellIdOf(ItemDrop.ItemData item)
        {
            string id;
            // Returns null when there is no custom data or no key; an empty stored id comes back
            // as empty.
            if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(DataKey, out id)) return null;
            return id;
        }

        public static string DisplayName(ItemDrop.ItemData item)
        {
            string id = SpellIdOf(item);
            // A bank name is used when the bank has the spell, otherwise the prettified id, so
            // "fireball" missing from the bank gives "Scroll of Fireball".
            return string.IsNullOrEmpty(id) ? "Blank scroll" : "Scroll of " + LootTables.SpellName(id);
        }

        /// <summary>Learn the spell and consume this one item, on the local player.</summary>
        public static bool Read(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            // For any other player, Read returns false, so the prefix reports the scroll as not
            // consumed.
            if (player == null || player != Player.m_localPlayer) return false;
            string spellId = SpellIdOf(item);
            // A blank scroll is kept.
            if (string.IsNullOrEmpty(spellId)) { player.Message(MessageHud.MessageType.Center, "$tw_scroll_blank"); return false; }
            CharacterRecord rec = CharacterApi.Local;
            // The class check uses the local character record and requires it to be confirmed.
            if (rec == null || !rec.Confirmed || rec.Class != ClassId.Wizard) { player.Message(MessageHud.MessageType.Center, "$tw_scroll_wizards_only"); return false; }
            string message;                                         // the engine's verdict, shown to the player
            bool learned = SpellEngine.LearnSpell(spellId, out message);
            // The engine's message is shown whether learning succeeded or not.
            if (!string.IsNullOrEmpty(message)) player.Message(MessageHud.MessageType.Center, message);
            if (!learned) return false;                             // not learned: the scroll stays
            // Exactly one item is removed; since scrolls stack to 1, that is this scroll.
            inventory.RemoveOneItem(item);                          // reading consumes it
            TWLog.Info("[Bestiary] scroll read: learned " + spellId);
            return true;
        }
    }

    /// <summary>Inventory "Use": a scroll is read instead of the default item consumption.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
    internal static class Patch_Player_ConsumeItem_Scroll
    {
        [HarmonyPrefix]
        private static bool Prefix(Player __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __result)
        {
            // Returning true lets the original ConsumeItem run for every non-scroll item.
            if (!ScrollItem.IsScroll(item)) return true;
            try { __result = ScrollItem.Read(__instance, inventory, item); }
            catch (Exception ex) { Safe.Log("Player.ConsumeItem prefix (scroll)", ex); __result = false; }
            // Returning false skips the original, so the default consumption never runs for
            // scrolls and callers see Read's result.
            return false;
        }
    }

    /// <summary>Item tooltip: the scroll's name, its spell level and the spell's description go before the default text.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class Patch_ItemData_GetTooltip_Scroll
    {
        [HarmonyPostfix]
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            try
            {
                if (!ScrollItem.IsScroll(item)) return;
                string spellId = ScrollItem.SpellIdOf(item);
                StringBuilder sb = new StringBuilder();
                sb.Append("<color=orange>").Append(ScrollItem.DisplayName(item)).Append("</color>");
                if (!string.IsNullOrEmpty(spellId))
                {
                    // LevelOf returns 0 for an unknown id, and then the level text is left out.
                    int lvl = LootTables.LevelOf(spellId);
                    if (lvl > 0) sb.Append("  (level ").Append(lvl).Append(" wizard spell)");
                    SpellDef def = null;
                    try { def = SpellEngine.Get(spellId); } catch { }
                    if (def != null)
                    {
                        string line = null;
                        try { line = SpellEngine.Describe(def, CharacterApi.Local); } catch { }
                        // Falls back to the plain description when Describe throws or returns
                        // nothing.
                        if (string.IsNullOrEmpty(line)) line = def.Description;
                        if (!string.IsNullOrEmpty(line)) sb.Append("\n").Append(line);
                    }
                }
                // The default tooltip follows after a blank line, so the spell header comes first.
                sb.Append("\n\n").Append(__result);
                __result = sb.ToString();
            }
            catch (Exception ex) { Safe.Log("ItemData.GetTooltip postfix (scroll)", ex); }
        }
    }

    /// <summary>Inventory-grid tooltip: scrolls get their own title (the shared "Spell scroll" name would repeat for every spell).</summary>
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.CreateItemTooltip))]
    internal static class Patch_InventoryGrid_CreateItemTooltip_Scroll
    {
        [HarmonyPostfix]
        private static void Postfix(ItemDrop.ItemData item, UITooltip tooltip)
        {
            // Replaces the title, which would otherwise be the shared "Spell scroll" for every
            // spell.
            try { if (tooltip != null && ScrollItem.IsScroll(item)) tooltip.m_topic = ScrollItem.DisplayName(item); }
            catch (Exception ex) { Safe.Log("InventoryGrid.CreateItemTooltip postfix (scroll)", ex); }
        }
    }

    /// <summary>Hover prompt ("[E] Pick up ..."): replace the scroll's localized name in the prompt with its custom name.</summary>
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverText))]
    internal static class Patch_ItemDrop_GetHoverText_Scroll
    {
        [HarmonyPostfix]
        private static void Postfix(ItemDrop __instance, ref string __result)
        {
            try
            {
                if (__instance == null || !ScrollItem.IsScroll(__instance.m_itemData) || string.IsNullOrEmpty(__result)) return;
                // The hover text holds the already localized name, so the localized string is what
                // gets replaced, turning "Spell scroll" into "Scroll of Fireball".
                string token = Localization.instance.Localize(ScrollItem.NameToken);
                __result = __result.Replace(token, ScrollItem.DisplayName(__instance.m_itemData));
            }
            catch (Exception ex) { Safe.Log("ItemDrop.GetHoverText postfix (scroll)", ex); }
        }
    }

    /// <summary>Scroll instances without a spell id get a random spell from the pool on Awake, written by the owner and saved to the ZDO.</summary>
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
    internal static class Patch_ItemDrop_Awake_Scroll
    {
        [HarmonyPostfix]
        private static void Postfix(ItemDrop __instance)
        {
            try
            {
                ItemDrop.ItemData data = __instance.m_itemData;
                // Only scroll instances that wake with no spell id get one.
                if (!ScrollItem.IsScroll(data) || !string.IsNullOrEmpty(ScrollItem.SpellIdOf(data))) return;
                ZNetView nview = __instance.GetComponent<ZNetView>();
                // Only the owner picks the random spell; the others read it from the ZDO.
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;   // only the owner writes it
                if (data.m_customData == null) data.m_customData = new Dictionary<string, string>();
                data.m_customData[ScrollItem.DataKey] = LootTables.RandomSpellId();
                // Saving to the ZDO stores the chosen id with the instance.
                ItemDrop.SaveToZDO(data, nview.GetZDO(), -1);
            }
            catch (Exception ex) { Safe.Log("ItemDrop.Awake postfix (scroll)", ex); }
        }
    }
}
