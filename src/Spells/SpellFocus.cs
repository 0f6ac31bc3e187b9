/*
 * Registers seven craftable staffs as spell focuses, binds their settings, and decides at cast
 * time whether a spell needs a focus, which focus is held and how it scales the cast. Init binds
 * every setting and hooks Register and VerifyShields to Jotunn events; Register builds each staff
 * from the StaffShield prefab and records its recipe and requirement objects in FocusRecipes and
 * FocusMaterials. The two Harmony prefixes at the end read those sets to change upgrade cost and
 * station level for focus recipes only. Failure and TierScale both go through Required and
 * EquippedTop, which look for a staff in the right hand first and then, for listed classes, a
 * tiered left-hand shield.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.Spells
{
    internal static class SpellFocus
    {
        /// <summary>
        /// Every staff is cloned from this prefab; Register stops with an exception for a tier if
        /// the clone carries a secondary attack animation.
        /// </summary>
        internal const string CloneBasePrefab = "StaffShield";
        internal static ConfigEntry<FocusRequirement> RequireFor;
        internal static ConfigEntry<string> ShieldClasses, ShieldTiers;
        internal static ConfigEntry<float> QualityBonus, UpgradeMaterialFraction;
        internal static ConfigEntry<int> MaxQuality;
        /// <summary>
        /// Holds the requirement objects of each registered focus recipe, so
        /// Patch_Focus_UpgradeAmount can tell focus materials apart from every other recipe's
        /// requirements.
        /// </summary>
        internal static readonly HashSet<Piece.Requirement> FocusMaterials = new HashSet<Piece.Requirement>();
        /// <summary>
        /// Filled by Register and read by Patch_Focus_UpgradeStation; recipes outside this set keep
        /// the game's own station level.
        /// </summary>
        internal static readonly HashSet<Recipe> FocusRecipes = new HashSet<Recipe>();

        /// <summary>
        /// Settings for one staff tier; a shield of tier n borrows the top level of Tiers[n - 1],
        /// so list position is the tier.
        /// </summary>
        internal sealed class TierConfig
        {
            public string Prefab, Name;
            public ConfigEntry<int> TopLevel, StationLevel;
            public ConfigEntry<float> BlockArmor, FitScale;
            public ConfigEntry<Vector3> FitOffset, FitRotation;
            public ConfigEntry<string> Materials, Station, Tint;
        }
        /// <summary>
        /// Filled in wood-to-ashwood order; EquippedTop indexes it by shield tier and Failure
        /// suggests the first matching entry, so the order must not change.
        /// </summary>
        internal static readonly List<TierConfig> Tiers = new List<TierConfig>();

        internal static void Init()
        {
            RequireFor = TWConfig.Bind("Focus", "RequireFor", FocusRequirement.Offensive,
                "Spells requiring a focus: Offensive, All or None.", true);
            ShieldClasses = TWConfig.Bind("Focus", "HolySymbolShieldClasses", "Cleric,Paladin",
                "Classes that can channel through a held shield.", true);
            ShieldTiers = TWConfig.Bind("Focus", "ShieldTiers", FocusRules.DefaultShieldTiers, "Shield prefab:tier pairs.", true);
            QualityBonus = TWConfig.Bind("Focus", "QualityBonus", 0.1f, "Spell power per focus quality above one.", true);
            MaxQuality = TWConfig.Bind("Focus", "MaxQuality", 4, "Highest focus upgrade quality.",
                new AcceptableValueRange<int>(1, 10), true);
            UpgradeMaterialFraction = TWConfig.Bind("Focus", "UpgradeMaterialFraction", 0.5f,
                "Fraction of base materials used for each upgrade, independent of quality.", true);

            // These arrays are read in parallel by index i, as is DefaultTopLevels, so each needs
            // at least as many entries as names.
            string[] names = { "Wood", "Finewood", "Barkwood", "Silver", "Blackmetal", "Yggdrasil", "Ashwood" };
            string[] materials =
            {
                "Wood:10,Resin:4,LeatherScraps:2", "FineWood:8,Bronze:2,SurtlingCore:1",
                "ElderBark:8,Iron:2,Guck:4", "FineWood:8,Silver:4,Crystal:2,FreezeGland:2",
                "FineWood:8,BlackMetal:4,LinenThread:4,Needle:4", "YggdrasilWood:10,Eitr:4,Sap:2",
                "Blackwood:10,FlametalNew:4,CharredBone:4"
            };
            int[] station = { 1, 2, 2, 3, 4, 1, 3 };
            float[] armor = { 8, 14, 20, 28, 36, 48, 56 };
            string[] tints = { "#C59B6D", "#E8D3A0", "#809A65", "#B6D8F2", "#677E82", "#9FE5C4", "#E96C48" };
            // The station default depends on position: indexes 0–1 use the workbench, 2–4 the
            // forge and 5–6 the mage table, so index 3 (Silver) defaults to forge.
            for (int i = 0; i < names.Length; i++)
            {
                string section = "Focus." + names[i];
                Tiers.Add(new TierConfig { Prefab = "TW_Staff" + names[i], Name = names[i] + " Staff",
                    TopLevel = TWConfig.Bind(section, "TopLevel", FocusRules.DefaultTopLevels[i], "Highest character level this focus channels.",
                        new AcceptableValueRange<int>(1, 20), true),
                    StationLevel = TWConfig.Bind(section, "StationLevel", station[i], "Minimum station level for crafting and upgrades.", true),
                    Station = TWConfig.Bind(section, "Station", i < 2 ? "piece_workbench" : i < 5 ? "forge" : "piece_magetable",
                        "Crafting and repair station prefab.", true),
                    Materials = TWConfig.Bind(section, "Materials", materials[i], "Base recipe prefab:amount pairs.", true),
                    BlockArmor = TWConfig.Bind(section, "BlockArmor", armor[i], "Block armor at quality one.", true),
                    FitOffset = TWConfig.Bind(section, "FitOffset", Vector3.zero,
                        "Offset in metres on top of automatic hand fitting.", false),
                    FitRotation = TWConfig.Bind(section, "FitRotation", Vector3.zero,
                        "Degrees applied after automatic fitting, in attach axes.", false),
                    FitScale = TWConfig.Bind(section, "FitScale", 1f, "Positive uniform multiplier on the metre-sized model.", false),
                    Tint = TWConfig.Bind(section, "Tint", tints[i], "Unused since CHANGE-5 for models; retained for placeholder fallback." ,true) });
            }
            StaffVisuals.Init();
            // Migrates the Finewood recipe once; the revision is raised to 3 and the file saved,
            // so later loads skip this block.
            if (SpellCfg.ConfigRevision.Value < 3)
            {
                TierConfig finewood = Tiers.First(t => t.Prefab == "TW_StaffFinewood");
                finewood.Materials.Value = StaffModelRules.MigrateRecipe(SpellCfg.ConfigRevision.Value, finewood.Materials.Value);
                SpellCfg.ConfigRevision.Value = 3;
                TWConfig.File.Save();
            }
            // Item registration waits for vanilla prefabs, because the staffs are clones of a
            // vanilla item; shield and material checks wait until items are registered.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            ItemManager.OnItemsRegistered += VerifyShields;
        }

        internal static bool IsStaff(ItemDrop.ItemData item) => StaffTier(item) != null;
        /// <summary>
        /// Matches by drop prefab name; a null item or one without a drop prefab gives a null name,
        /// matches no tier and returns null.
        /// </summary>
        private static TierConfig StaffTier(ItemDrop.ItemData item) =>
            Tiers.FirstOrDefault(t => t.Prefab == (item?.m_dropPrefab)?.name);

        /// <summary>
        /// A racial free cast counts only while its feature still has a use left; in that case no
        /// focus is required.
        /// </summary>
        internal static bool Required(CharacterRecord r, SpellDef s)
        {
            bool racialFree = SpellEngine.RacialFreeCast(r, s, out string feature) && CharacterApi.FeatureUsesLeft(feature, 1) > 0;
            return r != null &&
                FocusRules.Required(r.Class, s, RequireFor?.Value ?? FocusRequirement.Offensive, racialFree);
        }

        /// <summary>Top level of the equipped focus, 0 when none qualifies.</summary>
        internal static int EquippedTop(Player p, CharacterRecord r, out int quality, out string name)
        {
            // Quality 1 and a null name are what every no-focus path reports.
            quality = 1; name = null;
            if (p == null) return 0;
            ItemDrop.ItemData right = p.m_rightItem;
            TierConfig staff = StaffTier(right);
            // A staff in the right hand wins even when a shield is also held, and reports its own
            // quality and configured top level.
            if (staff != null) { quality = right.m_quality; name = staff.Name; return staff.TopLevel.Value; }
            // The shield path is open only to classes in the comma list, compared by enum name
            // after trimming, so "Cleric, Paladin" also matches.
            if (r == null || !(ShieldClasses?.Value ?? "Cleric,Paladin").Split(',').Any(c => c.Trim() == r.Class.ToString()))
                return 0;
            ItemDrop.ItemData left = p.m_leftItem;
            if (left == null || left.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return 0;
            // For example, ShieldIronTower has tier 3 in the default table, so it borrows
            // Tiers[2], the Barkwood staff, and its default top level of 6.
            int tier = FocusRules.ShieldTier((left.m_dropPrefab)?.name, ShieldTiers?.Value ?? FocusRules.DefaultShieldTiers);
            // Rejects tiers with no matching staff entry.
            if (tier <= 0 || tier > Tiers.Count) return 0;
            quality = left.m_quality; name = Localization.instance.Localize(left.m_shared.m_name);
            return Tiers[tier - 1].TopLevel.Value;
        }

        /// <summary>
        /// Returns null when the cast may go ahead, otherwise the message to show the player.
        /// </summary>
        internal static string Failure(Player p, CharacterRecord r, SpellDef s)
        {
            if (!Required(r, s)) return null;
            int top = EquippedTop(p, r, out _, out string name);
            if (top <= 0) return "You need a focus in hand to cast " + s.Name + ".";
            if (FocusRules.Allows(s.Level, top)) return null;
            // Suggests the first staff in list order whose top level allows the spell; if none
            // does, the message has no suggestion.
            TierConfig next = Tiers.FirstOrDefault(t => FocusRules.Allows(s.Level, t.TopLevel.Value));
            return "Your " + name + " can't channel " + SpellPoints.Ordinal(s.Level) + "-level spells." +
                (next != null ? " Craft a " + next.Name + "." : "");
        }

        /// <summary>Cast scaling with focus quality and, when required, focus level.</summary>
        internal static float TierScale(Player p, CharacterRecord r, SpellDef s, int level)
        {
            // Stays 1 when no focus is required, so those casts get no quality multiplier.
            int quality = 1;
            if (Required(r, s))
            {
                int top = EquippedTop(p, r, out quality, out _);
                // The character level is capped at the focus top: level 10 with a top of 6 scales
                // as 6, and quality 3 with bonus 0.1 multiplies the result by 1 + 0.1 × 2 = 1.2.
                level = FocusRules.CappedLevel(level, top);
                return SpellMath.TierScale(s, level) * FocusRules.QualityMultiplier(quality, QualityBonus?.Value ?? 0.1f);
            }
            return SpellMath.TierScale(s, level);
        }

        private static void Register()
        {
            // Unsubscribes first so the staffs are added only once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            foreach (TierConfig t in Tiers)
            {
                // Each tier is built in its own try, so a bad setting only drops that staff and is
                // logged.
                try
                {
                    List<RequirementConfig> requirements = new List<RequirementConfig>();
                    foreach (string pair in t.Materials.Value.Split(','))
                    {
                        string[] split = pair.Split(':');
                        // An entry such as "Wood:10" with fraction 0.5 gives 10 for crafting and
                        // ceil(5.0) = 5 per upgrade; "Resin:3" gives ceil(1.5) = 2. A malformed
                        // pair or an amount below one throws and skips the tier.
                        if (split.Length != 2 || !int.TryParse(split[1], out int amount) || amount < 1)
                            throw new ArgumentException("Invalid materials: " + pair);
                        requirements.Add(new RequirementConfig(split[0].Trim(), amount,
                            FocusRules.UpgradeAmount(amount, UpgradeMaterialFraction.Value), true));
                    }
                    // For TW_StaffWood the key is "tw_item_tw_staffwood", used for both the name
                    // and the "_desc" token.
                    string key = "tw_item_" + t.Prefab.ToLowerInvariant();
                    CustomItem item = new CustomItem(t.Prefab, CloneBasePrefab, new ItemConfig
                    {
                        Name = "$" + key, Description = "$" + key + "_desc",
                        CraftingStation = t.Station.Value, RepairStation = t.Station.Value,
                        MinStationLevel = t.StationLevel.Value, Requirements = requirements.ToArray()
                    });
                    ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
                    // The clone becomes a damage-free two-handed item whose block power and
                    // maximum quality come from settings.
                    shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
                    shared.m_damages = shared.m_damagesPerLevel = default;
                    shared.m_blockPower = t.BlockArmor.Value;
                    shared.m_maxQuality = MaxQuality.Value;
                    // The attack is copied before its spawns, projectile and costs are cleared, so
                    // the changes land on the staff's copy and not on the attack object it was
                    // cloned with.
                    shared.m_attack = shared.m_attack.Clone();
                    shared.m_attack.m_spawnOnTrigger = null; shared.m_attack.m_spawnOnHit = null;
                    shared.m_attack.m_attackProjectile = null; shared.m_attack.m_attackEitr = 0;
                    shared.m_attack.m_attackStamina = 0;
                    if (!string.IsNullOrEmpty(shared.m_secondaryAttack?.m_attackAnimation))
                        throw new InvalidOperationException("StaffShield has a secondary attack; owner review required.");
                    // The colour tint runs only when the setting parses as an HTML colour;
                    // StaffVisuals is applied afterwards.
                    if (ColorUtility.TryParseHtmlString(t.Tint.Value, out Color tint)) Tint(item.ItemPrefab, tint);
                    StaffVisuals.TryApply(item.ItemPrefab, t);
                    Dictionary<string, string> names = new Dictionary<string, string>
                    {
                        { key, t.Name },
                        { key + "_desc", "Arcane focus. Channels spells up to level " +
                            HighestSpellLevel(t.TopLevel.Value) + " for Bard, Cleric, Druid, Sorcerer, Warlock and Wizard." }
                    };
                    TWLoc.Add(names);
                    // The recipe and its requirement objects are recorded before the item is
                    // added, so both patches recognise them.
                    FocusRecipes.Add(item.Recipe.Recipe);
                    foreach (Piece.Requirement req in item.Recipe.Recipe.m_resources) FocusMaterials.Add(req);
                    ItemManager.Instance.AddItem(item);
                }
                catch (Exception ex) { TWLog.Error("[Focus] " + t.Prefab + ": " + ex); }
            }
        }

        /// <summary>
        /// Tries spell levels 1 to 9 and keeps the highest one Allows accepts; the result is 0 when
        /// none pass, for example when top is 0 or below.
        /// </summary>
        internal static int HighestSpellLevel(int top)
        {
            int best = 0;
            for (int level = 1; level <= 9; level++)
                if (FocusRules.Allows(level, top)) best = level;
            return best;
        }

        private static void Tint(GameObject prefab, Color color)
        {
            // Skipped when there is no graphics device, since neither materials nor textures can
            // be tinted there.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                foreach (Material material in renderer.materials)
                    if (material.HasProperty("_Color")) material.color *= color;
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            if (shared.m_icons == null || shared.m_icons.Length == 0 || shared.m_icons[0] == null) return;
            Sprite old = shared.m_icons[0]; Texture2D source = old.texture;
            // The icon is drawn into a temporary render texture and read back from it, so its
            // pixels can be read even when the source texture itself is not readable.
            RenderTexture blit = RenderTexture.GetTemporary(source.width, source.height, 0),
                previous = RenderTexture.active;
            // The finally restores the previously active render texture and releases the temporary
            // one, even if reading the pixels fails.
            try
            {
                Graphics.Blit(source, blit); RenderTexture.active = blit;
                Texture2D tinted = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
                tinted.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
                Color[] pixels = tinted.GetPixels();
                for (int i = 0; i < pixels.Length; i++) pixels[i] *= color;
                tinted.SetPixels(pixels); tinted.Apply();
                // The icon array is copied before slot 0 is replaced, keeping the tinted sprite on
                // this staff's array only.
                shared.m_icons = (Sprite[])shared.m_icons.Clone();
                shared.m_icons[0] = Sprite.Create(tinted, old.rect, new Vector2(.5f, .5f), old.pixelsPerUnit);
            }
            finally { RenderTexture.active = previous; RenderTexture.ReleaseTemporary(blit); }
        }

        private static void VerifyShields()
        {
            // Without an ObjectDB nothing is checked; a missing prefab is only logged and changes
            // nothing.
            if (!ObjectDB.instance) return;
            foreach (string entry in ShieldTiers.Value.Split(','))
            {
                string name = entry.Split(':')[0].Trim();
                if (!ObjectDB.instance.GetItemPrefab(name)) TWLog.Error("[Focus] ObjectDB missing shield prefab: " + name);
            }
            foreach (TierConfig t in Tiers) foreach (string pair in t.Materials.Value.Split(','))
                {
                    string material = pair.Split(':')[0].Trim();
                    if (!ObjectDB.instance.GetItemPrefab(material)) TWLog.Error("[Focus] ObjectDB missing material prefab: " + material);
                }
        }
    }

    /// <summary>Focus upgrades above quality one cost the per-level amount only.</summary>
    [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
    internal static class Patch_Focus_UpgradeAmount
    {
        /// <summary>
        /// Crafting at quality one keeps the game's own amount; each later upgrade costs the flat
        /// m_amountPerLevel no matter which quality is being made.
        /// </summary>
        private static bool Prefix(Piece.Requirement __instance, int qualityLevel, ref int __result)
        {
            if (qualityLevel <= 1 || !SpellFocus.FocusMaterials.Contains(__instance)) return true;
            __result = __instance.m_amountPerLevel; return false;
        }
    }

    [HarmonyPatch(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel))]
    internal static class Patch_Focus_UpgradeStation
    {
        /// <summary>
        /// Focus recipes ask for their minimum station level, at least 1, at every quality, instead
        /// of a level that rises with upgrades.
        /// </summary>
        private static bool Prefix(Recipe __instance, ref int __result)
        {
            if (!SpellFocus.FocusRecipes.Contains(__instance)) return true;
            __result = Math.Max(1, __instance.m_minStationLevel); return false;
        }
    }
}
