/*
 * Writes a plain-text numeric report of how a staff model sits in the local player's right hand,
 * and passes a leading fit argument on elsewhere. Command checks its arguments, finds the hand
 * socket and the skeleton bone above it, and loads the base staff prefab and its attach transform.
 * It then collects an axis-aligned box per mesh in attach space through Box and
 * FocusReferenceNumbers.TransformBox. Each numeric row goes through FocusReferenceNumbers.Line so
 * the file reads the same under any locale, and the report overwrites staff_ref.txt under the
 * BepInEx root.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Jotunn.Managers;
using UnityEngine;

namespace TenthWorld.Spells
{
    internal static class FocusReferenceNumbers
    {
        /// <summary>
        /// Returns {minX, minY, minZ, maxX, maxY, maxZ} of a box after applying a 4x4 matrix given
        /// as 16 column-major floats, the layout Box copies out of Matrix4x4; center (0,0,0), size
        /// (2,4,6) and the identity matrix give [-1, -2, -3, 1, 2, 3].
        /// </summary>
        internal static float[] TransformBox(float[] center, float[] size, float[] matrix)
        {
            var result = new[] { float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity,
                float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity };
            // Bits 0, 1 and 2 of mask choose the low or high face on X, Y and Z, so the eight
            // values visit each corner once.
            for (int mask = 0; mask < 8; mask++)
            {
                var local = new[] { center[0] + ((mask & 1) == 0 ? -.5f : .5f) * size[0],
                    center[1] + ((mask & 2) == 0 ? -.5f : .5f) * size[1], center[2] + ((mask & 4) == 0 ? -.5f : .5f) * size[2] };
                for (int axis = 0; axis < 3; axis++)
                {
                    // Row axis of the matrix times (x, y, z, 1): in column-major storage that row
                    // sits at offsets axis, axis+4, axis+8 and axis+12, the last being
                    // translation.
                    float value = matrix[axis] * local[0] + matrix[axis + 4] * local[1] + matrix[axis + 8] * local[2] + matrix[axis + 12];
                    result[axis] = Math.Min(result[axis], value);
                    result[axis + 3] = Math.Max(result[axis + 3], value);
                }
            }
            return result;
        }

        /// <summary>
        /// The round-trip "R" format with invariant culture keeps full precision and a period as
        /// decimal separator; Line("a", 1.5f, -2f) gives "a = 1.5 -2".
        /// </summary>
        internal static string Line(string key, params float[] values)
        {
            var parts = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
                parts[i] = values[i].ToString("R", CultureInfo.InvariantCulture);
            return key + " = " + string.Join(" ", parts);
        }
    }

    internal static class FocusReference
    {
        internal static string Command(string[] args)
        {
            // A leading "fit" in any casing hands the remaining arguments to StaffVisuals.Fit and
            // returns its text.
            if (args != null && args.Length > 0 && args[0].Equals("fit", StringComparison.OrdinalIgnoreCase))
                return StaffVisuals.Fit(args.Skip(1).ToArray());
            // Export needs exactly one argument; null, extra arguments or any other word return
            // the usage line and write nothing.
            if (args == null || args.Length != 1 || !string.Equals(args[0], "exportref", StringComparison.OrdinalIgnoreCase))
                return "usage: tw_focus exportref | fit <Name> <dx> <dy> <dz> <rx> <ry> <rz> [scale]";
            var player = Player.m_localPlayer;
            var equipment = player != null ? player.GetComponentInChildren<VisEquipment>(true) : null;
            if (equipment == null || equipment.m_rightHand == null || equipment.m_bodyModel == null)
                return "Enter a world with a local player before exporting the staff reference.";
            // Climbs from the right-hand socket through its parents to the first transform that is
            // one of the body mesh's skinning bones; that bone is the frame for the socket rows.
            var bones = new HashSet<Transform>(equipment.m_bodyModel.bones);
            Transform bone = equipment.m_rightHand;
            while (bone != null && !bones.Contains(bone)) bone = bone.parent;
            if (bone == null) return "Right-hand socket has no matching player skeleton bone; reference export stopped.";

            // The item database is tried first and Jotunn's prefab registry second; the export
            // stops only if both miss.
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("StaffShield") : null;
            if (prefab == null) prefab = PrefabManager.Instance.GetPrefab("StaffShield");
            if (prefab == null) return "Clone base staff is not loaded: StaffShield";
            var attach = prefab.transform.Find("attach");
            if (attach == null) return "Clone base staff has no rigid attach transform; reference export stopped.";

            var meshBounds = new List<float[]>();
            // Mesh bounds are local to the mesh; mesh local-to-world followed by attach
            // world-to-local puts them in attach's frame, and anything above attach cancels out of
            // the product. Skinned meshes are handled the same way.
            foreach (var filter in attach.GetComponentsInChildren<MeshFilter>(true))
                if (filter.sharedMesh != null)
                    meshBounds.Add(Box(filter.sharedMesh.bounds, attach.worldToLocalMatrix * filter.transform.localToWorldMatrix));
            foreach (var renderer in attach.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (renderer.sharedMesh != null)
                    meshBounds.Add(Box(renderer.sharedMesh.bounds, attach.worldToLocalMatrix * renderer.transform.localToWorldMatrix));
            // Later code clones meshBounds[0], so an empty list has to end the export here.
            if (meshBounds.Count == 0) return "Clone base staff contains no mesh bounds; reference export stopped.";

            var report = new StringBuilder();
            report.AppendLine("# Staff reference: numeric bounds/transforms only; Unity metres, left-handed XYZ; quaternions XYZW.");
            report.AppendLine("# Bounds are unposed mesh AABBs transformed into the attach coordinate frame; no geometry is exported.");
            report.AppendLine("source_prefab = StaffShield");
            report.AppendLine("hand_bone = " + bone.name);
            report.AppendLine("hand_socket = " + equipment.m_rightHand.name);
            // Socket position, rotation (inverse bone rotation times socket rotation) and scale
            // are all relative to the found bone.
            report.AppendLine(FocusReferenceNumbers.Line("hand_socket.position_in_bone", V(bone.InverseTransformPoint(equipment.m_rightHand.position))));
            report.AppendLine(FocusReferenceNumbers.Line("hand_socket.rotation_in_bone_xyzw", Q(Quaternion.Inverse(bone.rotation) * equipment.m_rightHand.rotation)));
            report.AppendLine(FocusReferenceNumbers.Line("hand_socket.scale_in_bone", V((bone.worldToLocalMatrix * equipment.m_rightHand.localToWorldMatrix).lossyScale)));
            report.AppendLine(FocusReferenceNumbers.Line("prefab_attach.position_in_prefab", V(attach.localPosition)));
            report.AppendLine(FocusReferenceNumbers.Line("prefab_attach.rotation_in_prefab_xyzw", Q(attach.localRotation)));
            report.AppendLine(FocusReferenceNumbers.Line("prefab_attach.scale", V(attach.localScale)));
            var equipOffset = prefab.transform.Find("equipoffset");
            report.AppendLine(FocusReferenceNumbers.Line("equipped_attach.position_in_hand_socket", V(equipOffset != null ? equipOffset.position : Vector3.zero)));
            report.AppendLine(FocusReferenceNumbers.Line("equipped_attach.rotation_in_hand_socket_xyzw", Q(equipOffset != null ? equipOffset.rotation : Quaternion.identity)));
            report.AppendLine("mesh_count = " + meshBounds.Count.ToString(CultureInfo.InvariantCulture));
            // The combined box starts as a copy of the first box, so revisiting index 0 changes
            // nothing and each later box can only widen it.
            var combined = (float[])meshBounds[0].Clone();
            for (int index = 0; index < meshBounds.Count; index++)
            {
                report.AppendLine(FocusReferenceNumbers.Line("mesh_" + index + ".bounds_min_max_in_attach", meshBounds[index]));
                for (int axis = 0; axis < 3; axis++)
                {
                    combined[axis] = Math.Min(combined[axis], meshBounds[index][axis]);
                    combined[axis + 3] = Math.Max(combined[axis + 3], meshBounds[index][axis + 3]);
                }
            }
            report.AppendLine(FocusReferenceNumbers.Line("combined.bounds_min_max_in_attach", combined));
            // CreateDirectory does nothing when the folder already exists; WriteAllText replaces
            // any earlier report, and UTF8Encoding(false) writes no byte-order mark.
            var directory = Path.Combine(BepInEx.Paths.BepInExRootPath, "TenthWorld-dump");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "staff_ref.txt");
            File.WriteAllText(path, report.ToString(), new UTF8Encoding(false));
            return "Staff bounds and attachment reference written to " + path;
        }

        /// <summary>
        /// The single-index Matrix4x4 indexer reads column-major, matching what TransformBox
        /// expects.
        /// </summary>
        private static float[] Box(Bounds bounds, Matrix4x4 matrix)
        {
            var values = new float[16];
            for (int i = 0; i < values.Length; i++) values[i] = matrix[i];
            return FocusReferenceNumbers.TransformBox(V(bounds.center), V(bounds.size), values);
        }
        private static float[] V(Vector3 v) => new[] { v.x, v.y, v.z };
        private static float[] Q(Quaternion q) => new[] { q.x, q.y, q.z, q.w };
    }
}
