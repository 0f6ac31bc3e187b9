using System.Collections.Generic;
using UnityEngine;
using TenthWorld.Core;
using TenthWorld.Spells;

namespace TenthWorld.UI;

/// Loads the game's own item sprites by prefab name, with a vanilla item as
/// the placeholder for art the mod does not ship.
internal static class IconLibrary
{
    public const string PlaceholderPrefab = "Flint";
    static readonly Dictionary<string, Sprite> ItemCache = new();
    static readonly Dictionary<string, Sprite> SpellCache = new();
    static readonly Dictionary<ClassId, string> ClassItems = new()
    {
        [ClassId.Barbarian] = "Battleaxe", [ClassId.Bard] = "MeadHealthMinor",
        [ClassId.Cleric] = "MaceBronze", [ClassId.Druid] = "StaffGreenRoots",
        [ClassId.Fighter] = "SwordBronze", [ClassId.Monk] = "FistFenrirClaw",
        [ClassId.Paladin] = "ShieldBronzeBuckler", [ClassId.Ranger] = "Bow", [ClassId.Rogue] = "KnifeCopper",
        [ClassId.Sorcerer] = "StaffFireball", [ClassId.Warlock] = "StaffSkeleton",
        [ClassId.Wizard] = "StaffLightning",
    };

    /// Sprite of a vanilla item prefab; null when the game does not know it.
    /// Misses are not cached, so prefabs that only appear once modded items
    /// have registered are still found on a later call.
    public static Sprite Item(string prefab)
    {
        if (string.IsNullOrEmpty(prefab)) return null;
        // Unity compares a destroyed sprite to null, so a stale entry is fetched again.
        if (ItemCache.TryGetValue(prefab, out Sprite cached) && cached != null) return cached;
        try
        {
            // Before ObjectDB exists, the result is a miss that is not cached.
            ObjectDB db = ObjectDB.instance; if (db == null) return null;
            GameObject go = db.GetItemPrefab(prefab);
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            Sprite[] icons = drop != null ? drop.m_itemData?.m_shared?.m_icons : null;
            // Only the first icon is used, and only a non-null one is cached.
            if (icons is { Length: > 0 } && icons[0] != null) { ItemCache[prefab] = icons[0]; return icons[0]; }
        }
        catch (System.Exception e) { TWLog.Debug($"[UI] item icon lookup failed for {prefab}: {e.Message}"); }
        return null;
    }

    /// Stand-in sprite: a real item for art the mod does not ship.
    public static Sprite Placeholder => Item(PlaceholderPrefab);

    public static Sprite ForClass(ClassId id)
        => ClassItems.TryGetValue(id, out string prefab) ? Item(prefab) : null;

    /// The spell's sprite from SpellEngine. A miss is retried at most once a
    /// second per spell, and a lookup that throws is logged and read as a miss.
    static readonly Dictionary<string, float> SpellRetry = new();
    public static Sprite Spell(string spellId)
    {
        if (string.IsNullOrEmpty(spellId)) return null;
        if (SpellCache.TryGetValue(spellId, out Sprite cached) && cached != null) return cached;
        // Unscaled time keeps retries running while the time scale is zero.
        float now = UnityEngine.Time.unscaledTime;
        if (SpellRetry.TryGetValue(spellId, out float retryAt) && now < retryAt) return null;
        // The retry time is set before the lookup, so a lookup that throws also waits a second.
        SpellRetry[spellId] = now + 1f;
        try
        {
            Sprite s = SpellEngine.Icon(spellId);
            if (s != null) SpellCache[spellId] = s;
            return s;
        }
        catch (System.Exception e)
        {
            TWLog.Debug($"[UI] SpellEngine.Icon failed for {spellId}: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Counts as a lookup, so it is subject to the same one-second retry window.
    /// </summary>
    public static bool SpellHasIcon(string spellId) => Spell(spellId) != null;

    /// Up to two initials, for a class with no better art of its own.
    public static string Initials(string name)
    {
        if (string.IsNullOrEmpty(name)) return "?";
        // "Dark_Elf" gives "DE", "Wizard" gives "Wi", and "x" gives "X".
        string[] parts = name.Split([' ', '_'], System.StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2) return char.ToUpperInvariant(parts[0][0]) + "" + char.ToUpperInvariant(parts[1][0]);
        return name.Length < 2 ? name.ToUpperInvariant() : char.ToUpperInvariant(name[0]) + "" + char.ToLowerInvariant(name[1]);
    }

    /// Drops all cached sprites and retry timers.
    public static void Clear() { ItemCache.Clear(); SpellCache.Clear(); SpellRetry.Clear(); }
}
