using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.Features;

/// <summary>Race proportions and skin colors on the player model.</summary>
internal static class RaceAppearance
{
    static ConfigEntry<bool> Heights, Tints, BodyHeights;
    static ConfigEntry<float> DwarfHeight, SmallHeight, GoliathHeight, DwarfWidth;
    static ConfigEntry<float> ElfHeight, HalfElfHeight;
    static ConfigEntry<Color> OrcTint, TieflingTint, GoliathTint, DragonTint;

    /// <summary>
    /// Per-player neutral values, captured on first sight. Every pass scales from these, never from
    /// the current values, so repeated visual updates do not compound.
    /// </summary>
    sealed class VisualState
    {
        public Transform Root;
        public Vector3 BaseScale;
        public bool HadTint;
        public MaterialPropertyBlock Block;
        public bool HaveBody;
        public float BaseColliderHeight, BaseSwimDepth;
        public Vector3 BaseColliderCenter, BaseEye;
    }
    /// <summary>
    /// Keyed weakly by player, so an entry goes away with its player and needs no cleanup.
    /// </summary>
    static ConditionalWeakTable<Player, VisualState> States;

    /// <summary>Config only. Visuals follow each character's own race; eye
    /// level and swim depth are their own toggle.</summary>
    internal static void Init()
    {
        RaceBuild.Init();
        ElfHeight = TWConfig.Bind("Races", "ElfHeight", 1.03f,
            "Elf height through the existing race height path.", new AcceptableValueRange<float>(0.5f, 1.5f));
        HalfElfHeight = TWConfig.Bind("Races", "HalfElfHeight", 1.01f,
            "Half-Elf height through the existing race height path.", new AcceptableValueRange<float>(0.5f, 1.5f));
        Heights = TWConfig.Bind("Races", "EnableHeights", true,
            "Apply race heights to the player model.");
        BodyHeights = TWConfig.Bind("Races", "HeightsAffectBody", true,
            "Race height also changes the hitbox, the eye level (camera, reach, building) and how deep water gets before swimming.");
        DwarfWidth = TWConfig.Bind("Races", "DwarfWidth", 1.12f,
            "Dwarves are stocky like the Dvergr: extra width on top of their height (armor follows).",
            new AcceptableValueRange<float>(0.8f, 1.5f));
        Tints = TWConfig.Bind("Races", "EnableSkinTints", true,
            "Race skin colors: the character creator's skin slider uses each race's own range, and a character that got its race in game gets the race's default color (the *SkinTint keys) once. The color is the vanilla skin color, so it is saved and synced like vanilla.");
        DwarfHeight = TWConfig.Bind("Races", "DwarfHeight", 0.85f,
            "Dwarf visual height multiplier.", new AcceptableValueRange<float>(0.5f, 1.5f));
        SmallHeight = TWConfig.Bind("Races", "HalflingGnomeHeight", 0.75f,
            "Halfling and Gnome visual height multiplier.", new AcceptableValueRange<float>(0.5f, 1.5f));
        GoliathHeight = TWConfig.Bind("Races", "GoliathHeight", 1.15f,
            "Goliath visual height multiplier.", new AcceptableValueRange<float>(0.5f, 1.5f));
        OrcTint = TWConfig.Bind("Races", "HalfOrcSkinTint", new Color(0.45f, 0.56f, 0.35f),
            "Half-Orc skin color.");
        TieflingTint = TWConfig.Bind("Races", "TieflingSkinTint", new Color(0.62f, 0.25f, 0.25f),
            "Tiefling skin color.");
        GoliathTint = TWConfig.Bind("Races", "GoliathSkinTint", new Color(0.55f, 0.6f, 0.65f),
            "Goliath skin color.");
        DragonTint = TWConfig.Bind("Races", "DragonbornSkinTint", new Color(0.65f, 0.43f, 0.2f),
            "Dragonborn skin color.");
    }

    internal static float HeightFor(RaceId race)
    {
        // A null entry (Init not run) reads as enabled. The fallbacks repeat the bound defaults
        // and must change with them.
        if (Heights?.Value == false) return 1f;
        switch (race)
        {
            case RaceId.Elf: return ElfHeight?.Value ?? 1.03f;
            case RaceId.HalfElf: return HalfElfHeight?.Value ?? 1.01f;
            case RaceId.Dwarf: return DwarfHeight?.Value ?? 0.85f;
            case RaceId.Halfling:
            case RaceId.Gnome: return SmallHeight?.Value ?? 0.75f;
            case RaceId.Goliath: return GoliathHeight?.Value ?? 1.15f;
            default: return 1f; // Human has no change.
        }
    }

    /// <summary>Body-only width: how wide before it is tall (the Dwarf). The
    /// wider Goliath and Dragonborn need more than a scale - shoulder width is
    /// a blendshape, not a bone - so they wait for the skeleton pass.</summary>
    internal static float WidthFor(RaceId race)
        => Heights?.Value == false ? 1f : race == RaceId.Dwarf ? DwarfWidth?.Value ?? 1.12f : 1f;

    /// <summary>Derive the capsule from its build-time size (scale 1 is
    /// exactly the vanilla capsule, races nest safely).</summary>
    internal static void ScaleCapsule(float baseHeight, Vector3 baseCenter, float radius, float scale,
        out float height, out Vector3 center)
    {
        // The capsule's floor: a tiny mortal must never get the zero-height
        // capsule.
        height = Mathf.Max(baseHeight * scale, radius * 2f);
        // The center scales even when the height floor applies. Example: base height 2, radius 0.4
        // and scale 0.3 give 0.6, which is floored to 0.8.
        center = baseCenter * scale;
    }

    /// <summary>
    /// Null before Init reads as enabled.
    /// </summary>
    internal static bool SkinTintsEnabled => Tints?.Value ?? true;

    internal static bool TryTint(RaceId race, out Color color)
    {
        color = Color.white;
        // When tints are off, the color stays white.
        if (Tints?.Value == false) return false;
        switch (race)
        {
            case RaceId.HalfOrc:
                color = OrcTint?.Value ?? new Color(0.45f, 0.56f, 0.35f);
                return true;
            case RaceId.Tiefling:
                color = TieflingTint?.Value ?? new Color(0.62f, 0.25f, 0.25f);
                return true;
            case RaceId.Goliath:
                color = GoliathTint?.Value ?? new Color(0.55f, 0.6f, 0.65f);
                return true;
            case RaceId.Dragonborn:
                color = DragonTint?.Value ?? new Color(0.65f, 0.43f, 0.2f);
                return true;
            default:
                return false; // no tint content needed for human races
        }
    }

    /// <summary>Scale the stock collider and the first-person anchor with the
    /// player's visual height: the tall are exposed above walls, the small
    /// wade where the big ones swim. Everything is built from the values the
    /// player was created with, so no feedback loop and every race nests.</summary>
    static void ApplyBody(Player player, VisualState state, float scale)
    {
        var collider = player.m_collider;
        if (collider == null || player.m_eye == null) return;
        // Captured once, after the null checks, from whatever the collider, eye and swim depth
        // hold on the first call.
        if (!state.HaveBody)
        {
            state.HaveBody = true;
            state.BaseColliderHeight = collider.height;
            state.BaseColliderCenter = collider.center;
            state.BaseEye = player.m_eye.localPosition;
            state.BaseSwimDepth = player.m_swimDepth;
        }
        ScaleCapsule(state.BaseColliderHeight, state.BaseColliderCenter, collider.radius, scale,
            out float height, out Vector3 center);
        // Writes are skipped when the value is already within tolerance, since this runs on every
        // visual update.
        if (Mathf.Abs(collider.height - height) > 0.0001f) collider.height = height;
        if ((collider.center - center).sqrMagnitude > 1e-8f) collider.center = center;
        // Only the eye height scales. An eye at 1.6 with scale 0.75 sits at 1.2, with x and z
        // unchanged.
        var eye = new Vector3(state.BaseEye.x, state.BaseEye.y * scale, state.BaseEye.z);
        if ((player.m_eye.localPosition - eye).sqrMagnitude > 1e-8f) player.m_eye.localPosition = eye;
        player.m_swimDepth = state.BaseSwimDepth * scale;
    }

    internal static void Apply(VisEquipment equipment)
    {
        // Armor stands and non-player equipment keep stock proportions.
        if (!equipment.m_isPlayer || equipment.m_isArmorStand) return;
        var player = equipment.GetComponentInParent<Player>();
        // When the visual is the player's own transform, scaling it would scale the whole player,
        // so nothing is applied.
        if (player == null || player.m_visual == null || player.m_visual.transform == player.transform) return;
        // The LOOK race, so fake test players keep their configured looks.
        var race = RaceLooks.VisualRaceOf(player);
        States ??= new ConditionalWeakTable<Player, VisualState>();
        var state = States.GetValue(player, _ => new VisualState());
        var root = player.m_visual.transform;
        // A new visual root means a rebuilt model, so its current scale becomes the new neutral.
        if (state.Root != root)
        {
            state.Root = root;
            state.BaseScale = root.localScale;
        }
        float height = HeightFor(race), width = WidthFor(race);
        // Width goes on x and z only. Example: a Dwarf at 0.85 high and 1.12 wide gets (0.952,
        // 0.85, 0.952) times the base scale.
        root.localScale = Vector3.Scale(state.BaseScale, new Vector3(height * width, height, height * width));
        // The capsule maths have a floor for tiny mortals; the eye level goes
        // down with the body instead, so a halfling's first-person still
        // matches where that halfling stands.
        ApplyBody(player, state, BodyHeights?.Value != false ? height : 1f);
        // Apply only on an actual tint context: an empty block would revert
        // the stock recolor, so never set one without a tint.
        if (equipment.m_bodyModel == null) return;
        // No restore branch: the stock recalc already replaces the whole block
        // (every race writes its own _SkinColor) and owns clearing.
        var color = Color.white;
        // A tint is only written for the local player while a race preview is set.
        bool tinted = RaceLooks.Preview.HasValue && player == Player.m_localPlayer && TryTint(race, out color);
        // Never tinted and not tinted now, so the stock block is left alone.
        if (!tinted && !state.HadTint)
            return;
        var block = state.Block ?? (state.Block = new MaterialPropertyBlock());
        // The current block is read first, so only _SkinColor changes and the stock properties
        // stay.
        equipment.m_bodyModel.GetPropertyBlock(block, 0);
        // Tinted before but not now: write back the material's own skin color to undo the tint.
        if (!tinted)
        {
            // This character's own skin: man or woman, and its creator color
            // (the stock recalc runs first in the same pass)
            var materials = equipment.m_bodyModel.sharedMaterials;
            // With no first material there is nothing to restore from, so the block is left as it
            // is.
            if (materials.Length == 0 || materials[0] == null) return;
            color = materials[0].GetColor("_SkinColor");
        }
        block.SetColor("_SkinColor", color);
        equipment.m_bodyModel.SetPropertyBlock(block, 0);
        // HadTint never clears, so once a player has been tinted, every later pass rewrites
        // _SkinColor.
        state.HadTint |= tinted;
    }
}

[HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
internal static class Patch_RaceAppearance_Visuals
{
    static void Postfix(VisEquipment __instance)
    {
        // A failure is logged at debug level and swallowed, so the stock UpdateVisuals still
        // completes.
        try { RaceAppearance.Apply(__instance); }
        catch (Exception e) { TWLog.Debug("[Races] visual update failed: " + e.Message); }
    }
}
