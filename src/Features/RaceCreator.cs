using BepInEx.Configuration;
using TenthWorld.Core;
using UnityEngine;
using static TenthWorld.Features.RaceCreatorRules;

namespace TenthWorld.Features;

/// <summary>
/// Creating a NEW character (before you name it): your race lives in VALHEIM'S OWN skin-tone
/// slider. We drive the very bar it built - its value and its graduated markers - re-drawing
/// the gradient between its endpoints for the chosen race's palette, and put a row on top with
/// the race's name and a one-line bonus summary that updates as the slider moves. Tiefling
/// also picks its pointed/curled-horn pair. With this off, the race is picked on the in-game sheet.
/// </summary>
internal static class RaceCreator
{
    internal static RaceId Race = RaceId.Human;
    internal static TieflingHorns Horns = TieflingHorns.Pointed;
    internal static ConfigEntry<bool> Enabled;

    // Independent of Race: the panel exists only after the customization root has been enabled,
    // which is a couple of frames after OnCharacterNew - picking dragonborn before then must not
    // lose the restore-hair step.
    private static CreatorPanel _panel;
    private static string _savedHair, _savedBeard;   // preview-player hair save/restore (dragonborn)
    private static RaceId _shownRace = RaceId.None;
    private static TieflingHorns _shownHorns = TieflingHorns.Auto;
    private static RaceId _appliedRace = RaceId.None;
    private static Player _cachedPlayer;
    private static RaceId _cachedRace;
    private static TieflingHorns _cachedHorns;

    internal static void Init()
    {
        Enabled = TWConfig.Bind("Races", "RaceInCharacterCreator", true,
            "Pick the race (and a Tiefling's horns) in Valheim's character creator, in a Race row on top of the panel. Off = race is picked on the in-game sheet.",
            false);
    }

    /// <summary>
    /// Null whenever a local player exists, so every menu-preview query answers null or false in
    /// the world and only acts on the start menu.
    /// </summary>
    private static FejdStartup Menu => Player.m_localPlayer != null ? null : FejdStartup.instance;
    internal static bool IsCreating
        => Menu is { } fs && fs.m_newCharacterPanel is { } p
           && p.activeInHierarchy;   // true only while a new character is being configured, not when renaming / viewing

    /// <summary>The menu preview's own race: the pick while creating, else the saved record
    /// (through a per-player cache). Null for any other preview player.</summary>
    internal static RaceId? MenuRaceOf(Player p)
    {
        if (!IsMenuPreview(p)) return null;
        // With the feature off, a character being created previews as Human whatever Race holds.
        if (IsCreating) return Enabled.Value ? Race : RaceId.Human;
        CacheSaved(p);
        return _cachedRace;
    }

    internal static TieflingHorns? MenuHornsOf(Player p)
    {
        if (!IsMenuPreview(p)) return null;
        if (IsCreating) return Horns;
        CacheSaved(p);
        return _cachedHorns;
    }

    private static bool IsMenuPreview(Player p)
        => p != null && Menu is { } fs && fs.GetPreviewPlayer() == p;

    private static void CacheSaved(Player p)
    {
        // Cached per player object: the saved record is parsed once, and is read again only when a
        // different preview player is asked about.
        if (_cachedPlayer == p) return;
        _cachedRace = SavedRace(p.m_customData);
        _cachedHorns = SavedHorns(p.m_customData);
        _cachedPlayer = p;
    }

    internal static void OnCharacterNew(FejdStartup fs)
    {
        RestoreHair(fs.GetPreviewPlayer());   // in case you picked dragonborn, renamed, then came back and renamed again
        Race = RaceId.Human;
        Horns = TieflingHorns.Pointed;
        _appliedRace = _shownRace = RaceId.Human;
        // Auto is never a pickable horn style, so the name and horns row is rewritten on the next
        // Tick.
        _shownHorns = TieflingHorns.Auto;
        if (_panel is { Alive: true })
        {
            _panel.Restore();
            _panel.SetVisible(Enabled.Value);   // reuse the already-built panel for the next new character
        }
    }

    private static void ChangeRace(int dir) => Race = Step(Race, dir);
    private static void ChangeHorns(int dir) => Horns = StepHorns(Horns);   // two options, either direction flips

    /// <summary>Called from PlayerCustomizaton.Update; only acts while the new-character panel is open and
    /// the customizer being updated belongs to it (the menu has more than one - the renamer in BetterMenus
    /// uses its own - and animation previews play in the side bar too).</summary>
    internal static void Tick(PlayerCustomizaton cust)
    {
        if (!Enabled.Value || !IsCreating || cust == null) return;
        var fs = Menu;
        if (!cust.transform.IsChildOf(fs.m_newCharacterPanel.transform)) return;
        var player = fs.GetPreviewPlayer();
        if (player == null) return;

        if (_panel is not { Alive: true } || _panel.Cust != cust)   // built again after each fresh startup
        {
            _panel?.Destroy();
            _panel = CreatorPanel.Build(cust, ChangeRace, ChangeHorns);
            // Treating the new panel as showing Human means a non-Human pick is re-applied to it
            // on this same Tick.
            _appliedRace = _shownRace = RaceId.Human;
            _shownHorns = TieflingHorns.Auto;
        }

        var ramp = RaceSkin.For(Race);
        if (_appliedRace != Race)
        {
            // The slider is moved to the race's tint only when the race changes. After that, the
            // player's own slider moves are kept.
            if (ramp != null && cust.m_skinHue != null && RaceAppearance.TryTint(Race, out var tint))
                cust.m_skinHue.value = RaceSkin.ValueFor(ramp, tint);
            if (Race == RaceId.Dragonborn) SaveHair(player);   // before GetHair below repaints the cached mesh bald
            else RestoreHair(player);
            _panel.ApplyRace(Race);   // markers: the race's labels, the curve-marker pair for Tiefling, none for the rest
            _appliedRace = Race;
        }

        // Re-applied every frame from the slider's current position through the race's ramp, so
        // dragging the slider recolours the preview live.
        if (ramp != null && cust.m_skinHue != null)
            player.SetSkinColor(Utils.ColorToVec3(RaceSkin.At(ramp, cust.m_skinHue.value)));

        if (Race == RaceId.Dragonborn)   // no hair/beard options to pick - keep the preview bald
        {
            // Compared by name first, so the hair is set only when it differs rather than on every
            // frame.
            if (cust.m_noHair != null && player.GetHair() != cust.m_noHair.gameObject.name)
                player.SetHair(cust.m_noHair.gameObject.name);
            if (cust.m_noBeard != null && player.GetBeard() != cust.m_noBeard.gameObject.name)
                player.SetBeard(cust.m_noBeard.gameObject.name);
        }

        if (_shownRace != Race || _shownHorns != Horns)
        {
            _panel.SetRace(RaceName(Race), RaceData.Get(Race)?.Summary ?? "");
            _panel.SetHorns(Horns == TieflingHorns.Curled ? "Curled" : "Pointed");
            _shownRace = Race;
            _shownHorns = Horns;
        }

        // Who you are now speaks: under the slider's "Skin color" title, the current race's
        // fantasy name and off the current slot of the ramp ("Skin color – A deep scarlet").
        var shadeName = ramp != null && cust.m_skinHue != null ? RaceSkin.NameAt(ramp, cust.m_skinHue.value) : null;
        // Without a ramp no race name is passed, so only the shade part, if any, is shown.
        _panel.SetSkinSuffix(SkinLabelSuffix(ramp != null ? RaceName(Race) : null, shadeName));
    }

    private static string RaceName(RaceId r) => RaceData.Get(r)?.Name ?? r.ToString();

    private static void SaveHair(Player player)
    {
        // Keeps only the first capture, so a repeat save before a restore cannot overwrite the
        // real hair with the bald preview.
        if (_savedHair == null)
        {
            _savedHair = player.GetHair();
            _savedBeard = player.GetBeard();
        }
    }

    private static void RestoreHair(Player player)
    {
        if (_savedHair != null && player != null)
        {
            player.SetHair(_savedHair);
            player.SetBeard(_savedBeard);
        }
        // Cleared even when no player is passed, so a later restore never re-applies hair from an
        // earlier character.
        _savedBeard = _savedHair = null;
    }

    internal static void BeforeDone(FejdStartup fs)
    {
        if (!Enabled.Value) return;
        var player = fs.GetPreviewPlayer();
        if (player == null || player.m_customData == null) return;
        // The record also notes whether this race has its own skin ramp.
        player.m_customData["TW_Record"] = RecordJson(Race, RaceSkin.For(Race) != null, Horns);
        TWLog.Info("[Races] new character: " + Race + (Race == RaceId.Tiefling ? " (" + Horns + " horns)" : "") + " (chosen in the character creator)");
        // Restored after the record is written, so the saved values come from the creator's state.
        _panel?.Restore();
    }

    internal static void OnCancel(FejdStartup fs)
    {
        RestoreHair(fs.GetPreviewPlayer());
        _panel?.Restore();
    }
}
