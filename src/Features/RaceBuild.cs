/*
 * Reshapes the skeleton of Elf and Half-Elf player bodies. RaceBuildRules turns a bone name and
 * its length axis into a per-axis scale: shoulders change along their length, while spine, arm,
 * leg and neck bones change only across it. RaceBuild.Apply chooses a profile from the local
 * preview, the config or the defaults. For each matched bone it finds the length direction from
 * its best child bone, scales the bone, and counter-scales that bone's direct children. Every
 * transform it touches keeps its first-seen scale per VisEquipment, so Restore can put it back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.Features;

/// <summary>Pure skin modifiers derived from the race's existing visual height.</summary>
internal struct RaceBuildProfile
{
    internal float Shoulders, Torso, Arms, Legs, Neck;

    internal RaceBuildProfile(float shoulders, float torso, float arms, float legs, float neck)
    {
        Shoulders = shoulders; Torso = torso; Arms = arms; Legs = legs; Neck = neck;
    }
}

/// <summary>Human-reviewable skeleton rules. Shorter does not mean asymmetric.</summary>
internal static class RaceBuildRules
{
    /// <summary>
    /// Any race other than Elf or Half-Elf gets all factors of 1, so Scale returns Vector3.one and
    /// Apply changes nothing.
    /// </summary>
    internal static RaceBuildProfile Defaults(RaceId race) => race switch
    {
        // Somewhat closer to human than the shorter Elf values.
        RaceId.HalfElf => new RaceBuildProfile(0.94f, 0.95f, 0.93f, 0.94f, 0.95f),
        RaceId.Elf => new RaceBuildProfile(0.88f, 0.9f, 0.86f, 0.88f, 0.9f),
        _ => new RaceBuildProfile(1f, 1f, 1f, 1f, 1f)
    };

    /// <summary>Small in-house humanoids and common Mixamo names share one contract.</summary>
    internal static string BoneName(string name) => (name ?? "").ToLowerInvariant()
        .Replace("mixamorig:", "").Replace("mixamorig", "").Replace("_", "");

    /// <summary>
    /// Returns the index of the largest absolute component, with ties going to x and then to y. For
    /// example, (0.1, -0.9, 0.3) gives 1.
    /// </summary>
    internal static int LengthAxis(Vector3 direction)
    {
        float x = Math.Abs(direction.x), y = Math.Abs(direction.y), z = Math.Abs(direction.z);
        if (x >= y && x >= z) return 0;
        return y >= z ? 1 : 2;
    }

    /// <summary>
    /// Elf defaults are used because every Elf factor differs from 1, so each name that Scale
    /// recognizes yields a non-identity scale.
    /// </summary>
    internal static bool IsBuildBone(string name) => Scale(name, 1, Defaults(RaceId.Elf)) != Vector3.one;

    internal static Vector3 Scale(string name, int lengthAxis, RaceBuildProfile profile)
    {
        // "mixamorig:LeftArm" and "Left_Arm" both normalize to "leftarm".
        string n = BoneName(name);
        if (n == "leftshoulder" || n == "rightshoulder")
        {
            // Shoulder bones lie across the body, so scaling along their length widens or narrows
            // the shoulders.
            var result = Vector3.one; result[lengthAxis] = profile.Shoulders; return result;
        }
        // A factor of 0 marks an unrecognized name, since real factors are limited to 0.5–1.5. For
        // "leftarm" on axis 1 with Arms 0.86, the result is (0.86, 1, 0.86): the limb gets thinner
        // but keeps its length.
        float factor =
            n.StartsWith("spine") ? profile.Torso :
            n == "leftarm" || n == "rightarm" || n == "leftforearm" || n == "rightforearm" ? profile.Arms :
            n == "leftupleg" || n == "rightupleg" || n == "leftleg" || n == "rightleg" ? profile.Legs :
            n.StartsWith("neck") ? profile.Neck : 0f;
        if (factor == 0f) return Vector3.one;
        var scale = Vector3.one * factor; scale[lengthAxis] = 1f; return scale;
    }

    /// <summary>Children remain named bones; this neutralizes the parent scale.</summary>
    internal static Vector3 ChildCompensation(Vector3 parent, Vector3 x, Vector3 y, Vector3 z) => new(
        1f / Vector3.Scale(parent, x).magnitude,
        1f / Vector3.Scale(parent, y).magnitude,
        1f / Vector3.Scale(parent, z).magnitude);

    /// <summary>
    /// Returns 1 for the child that continues the bone's chain and 0 for anything else, which lets
    /// Apply prefer the real limb direction over side branches.
    /// </summary>
    internal static int LengthChildPriority(string parent, string child)
    {
        string p = BoneName(parent), c = BoneName(child);
        if (p.StartsWith("spine"))
            return c.StartsWith("spine") || c.StartsWith("neck") ? 1 : 0;
        if (p.StartsWith("neck"))
            return c.StartsWith("neck") || c == "head" ? 1 : 0;
        // "leftshoulder" becomes "leftarm". The checks below override this for limb bones. Forearm
        // is tested before arm, and upleg before leg, because "leftforearm" also ends in "arm" and
        // "leftupleg" also ends in "leg". So "leftarm" maps to "leftforearm", and "leftupleg" maps
        // to "leftleg".
        string nextArmSegment = p.Replace("shoulder", "arm");
        if (p.EndsWith("forearm")) nextArmSegment = p.Replace("forearm", "hand");
        else if (p.EndsWith("arm")) nextArmSegment = p.Replace("arm", "forearm");
        else if (p.EndsWith("upleg")) nextArmSegment = p.Replace("upleg", "leg");
        else if (p.EndsWith("leg")) nextArmSegment = p.Replace("leg", "foot");
        return c == nextArmSegment ? 1 : 0;
    }

    internal static bool TryPreview(string[] args, out RaceId race, out RaceBuildProfile profile, out string error)
    {
        race = RaceId.None; profile = default;
        // The usage text stays the error for any failure except a bad factor.
        error = "usage: tw_racelook build <Elf|HalfElf> <shoulders> <torso> <arms> <legs> <neck> (or build off)";
        if (args == null || args.Length != 6 ||
            !Enum.TryParse(args[0], true, out race) || race != RaceId.Elf && race != RaceId.HalfElf) return false;
        var values = new float[5];
        for (int i = 0; i < values.Length; i++)
        {
            // Parsing uses the invariant culture, so "0.9" is read the same under any system
            // locale.
            if (!float.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]) ||
                float.IsNaN(values[i]) || float.IsInfinity(values[i]) || values[i] < 0.5f || values[i] > 1.5f)
            { error = "Build factors must be finite values between 0.5 and 1.5."; return false; }
        }
        profile = new RaceBuildProfile(values[0], values[1], values[2], values[3], values[4]); error = null; return true;
    }
}

internal static class RaceBuild
{
    /// <summary>
    /// Five entries per race, in profile order: shoulders, torso, arms, legs, neck. Apply reads
    /// them by index.
    /// </summary>
    static readonly Dictionary<RaceId, ConfigEntry<float>[]> Settings = new();
    static readonly ConditionalWeakTable<VisEquipment, State> States = new();
    static RaceId _previewRace;
    static RaceBuildProfile? _preview;

    sealed class State { internal bool WarnedMissingBones; internal int Matched; internal readonly Dictionary<Transform, Vector3> Scales = new(); }

    internal static void Init()
    {
        // Keys join the race and the label, e.g. "ElfShoulderWidth" with a default of 0.88.
        foreach (var race in new[] { RaceId.Elf, RaceId.HalfElf })
        {
            var d = RaceBuildRules.Defaults(race);
            var v = new[] { d.Shoulders, d.Torso, d.Arms, d.Legs, d.Neck };
            var labels = new[] { "ShoulderWidth", "TorsoThickness", "ArmThickness", "LegThickness", "NeckThickness" };
            var bound = new ConfigEntry<float>[5];
            for (int i = 0; i < 5; i++)
                bound[i] = TWConfig.Bind("Races", race + labels[i], v[i],
                    race + " visual skeleton " + labels[i] + " multiplier; children are compensated.",
                    new AcceptableValueRange<float>(0.5f, 1.5f));
            Settings[race] = bound;
        }
    }

    internal static void ClearPreview()
    {
        _preview = null; _previewRace = RaceId.None;
    }

    internal static string Command(string[] args)
    {
        // Only a single "off" argument clears the preview. Anything else goes through TryPreview.
        if (args.Length == 1 && args[0].Equals("off", StringComparison.OrdinalIgnoreCase))
        {
            ClearPreview(); RaceLooks.Preview = null; RaceLooks.Version++;
            return "Build preview off; configured race proportions restored.";
        }
        if (!RaceBuildRules.TryPreview(args, out var race, out var profile, out var error)) return error;
        _previewRace = race;
        _preview = profile;
        RaceLooks.Preview = race; RaceLooks.Version++;
        return "Previewing " + race + " build locally; nothing saved. tw_racelook build off restores it.";
    }

    /// <summary>Return one modified VisEquipment to its remembered neutral locals.</summary>
    internal static void Restore(VisEquipment vis)
    {
        // Writes back the remembered scales and then empties the record, so the next Apply
        // remembers fresh starting values.
        if (vis == null || !States.TryGetValue(vis, out var state)) return;
        foreach (var kv in state.Scales) if (kv.Key != null) kv.Key.localScale = kv.Value;
        state.Scales.Clear(); state.Matched = 0;
    }

    internal static void Apply(VisEquipment vis, Player player, RaceId race)
    {
        if (race != RaceId.Elf && race != RaceId.HalfElf || vis.m_bodyModel == null || vis.m_bodyModel.sharedMesh == null) return;
        RaceBuildProfile profile;
        // The preview only reaches the local player, and only when the previewed race matches this
        // body's race. Otherwise the configured values apply.
        if (player == Player.m_localPlayer && _preview.HasValue && _previewRace == race) profile = _preview.Value;
        else if (Settings.TryGetValue(race, out var bound)) profile = new RaceBuildProfile(bound[0].Value, bound[1].Value, bound[2].Value, bound[3].Value, bound[4].Value);
        else profile = RaceBuildRules.Defaults(race);

        var state = States.GetValue(vis, _ => new State());
        var renderer = vis.m_bodyModel;
        var bones = renderer.bones;
        Matrix4x4[] bindPoses = renderer.sharedMesh != null ? renderer.sharedMesh.bindposes : null;
        HashSet<Transform> boneSet = new(bones);
        int matched = 0;
        for (int b = 0; b < bones.Length; b++)
        {
            var bone = bones[b];
            if (bone == null || !RaceBuildRules.IsBuildBone(bone.name)) continue;
            matched++;
            // With no child bone the direction stays up. A priority of -1 lets the first bone
            // child win. After that, higher priority wins, and ties go to the longer offset.
            Vector3 direction = Vector3.up; int bestPriority = -1; float bestDistance = -1f;
            foreach (Transform child in bone)
            {
                if (!boneSet.Contains(child)) continue;
                int childIndex = Array.IndexOf(bones, child);
                // bindPoses[b] times the inverse of the child's bind pose gives the child's rest
                // transform in this bone's space, and column 3 is its position. The current
                // localPosition is the fallback when the bind poses don't cover both indices.
                Vector3 localOffset = bindPoses != null && b < bindPoses.Length && childIndex < bindPoses.Length
                    ? (Vector3)(bindPoses[b] * bindPoses[childIndex].inverse).GetColumn(3)
                    : child.localPosition;
                int priority = RaceBuildRules.LengthChildPriority(bone.name, child.name);
                if (priority < bestPriority || (priority == bestPriority && localOffset.sqrMagnitude <= bestDistance)) continue;
                direction = localOffset; bestPriority = priority; bestDistance = localOffset.sqrMagnitude;
            }
            var scale = RaceBuildRules.Scale(bone.name, RaceBuildRules.LengthAxis(direction), profile);
            if (scale == Vector3.one) continue;
            // The scale is recorded before it is changed, so Restore returns the bone to its
            // earlier value.
            Remember(state, bone); bone.localScale = Vector3.Scale(bone.localScale, scale);
            // Each direct child, bone or not, is shrunk or grown by the reciprocal of how much the
            // parent scale stretches its local axes. With parent (0.86, 1, 0.86) and an unrotated
            // child, the child's x becomes 1/0.86 ≈ 1.163 times its old value.
            foreach (Transform child in bone)
            {
                Remember(state, child);
                var rotation = child.localRotation;
                var compensation = RaceBuildRules.ChildCompensation(scale,
                    rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward);
                child.localScale = Vector3.Scale(child.localScale, compensation);
            }
        }
        state.Matched = matched;
        // Warns only once per VisEquipment, even though Apply runs again on later updates.
        if (matched == 0 && !state.WarnedMissingBones)
        {
            state.WarnedMissingBones = true;
            TWLog.Warn("[Races] No build bones matched the player skeleton; inspect tw_racelook dump before tuning.");
        }
    }

    internal static string Describe(VisEquipment vis)
        => vis != null && States.TryGetValue(vis, out var state) && state.Matched > 0
            ? "build bones: " + state.Matched : "build not active";

    /// <summary>
    /// Only the first value is kept, so later calls never overwrite the neutral scale with an
    /// already modified one.
    /// </summary>
    static void Remember(State state, Transform bone)
    {
        if (!state.Scales.ContainsKey(bone)) state.Scales[bone] = bone.localScale;
    }
}
