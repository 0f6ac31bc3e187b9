/*
 * Standalone, stateless helpers for staff item models. They map item names to prefab names and
 * submesh counts, gate model use, and migrate one old recipe string. They also compute the long
 * axis and scale compensation of an attached model, build a box mesh, find items used only in
 * lower LODs, recognise purely visual component types, and parse fit arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace TenthWorld.Spells
{
    // Rules for placing and fitting the staff models.
    internal static class StaffModelRules
    {
        /// <summary>
        /// A null or unlisted item name gives a null prefab.
        /// </summary>
        internal static string Prefab(string item) => item == null ? null : item switch
        {
            "TW_StaffWood" => "Staff_Wood",
            "TW_StaffFinewood" => "Staff_Finewood",
            "TW_StaffBarkwood" => "Staff_Barkwood",
            "TW_StaffSilver" => "Staff_Silver",
            "TW_StaffBlackmetal" => "Staff_Blackmetal",
            "TW_StaffYggdrasil" => "Staff_Yggdrasil",
            "TW_StaffAshwood" => "Staff_Ashwood",
            _ => null,
        };
        /// <summary>
        /// Any other name, null included, is treated as having two submeshes.
        /// </summary>
        internal static int Submeshes(string prefab) =>
            prefab == "Staff_Wood" || prefab == "Staff_Finewood" ? 1 : 2;
        /// <summary>
        /// The model is used only when all three are present.
        /// </summary>
        internal static bool UseModel(bool bundle, bool prefab, bool palette) =>
            bundle && prefab && palette;
        internal const string OldFinewoodRecipe =
            "FineWood:8,Bronze:2,GreydwarfEye:4";
        internal const string FinewoodRecipe =
            "FineWood:8,Bronze:2,SurtlingCore:1";
        /// <summary>
        /// Only a revision below 3 that still holds the exact old string is replaced; any other
        /// value passes through unchanged.
        /// </summary>
        internal static string MigrateRecipe(int revision, string value) =>
             revision < 3 && value == OldFinewoodRecipe ? FinewoodRecipe : value;
        internal static Vector3 LongAxis(Vector3 min, Vector3 max, Vector3 attachScale)
        {
            // Box size is scaled by the absolute attach scale, so mirrored axes still count by
            // length.
            var size = Vector3.Scale(max - min,
                 new Vector3(Math.Abs(attachScale.x), Math.Abs(attachScale.y), Math.Abs(attachScale.z)));
            // Ties prefer x, then y: a size of (0.2, 3, 0.2) picks y.
            int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            var v = Vector3.zero;
             // The sign points toward the farther end: min y −1 and max y 2 gives (0, 1, 0).
             v[axis] = Math.Abs(max[axis]) >= Math.Abs(min[axis]) ? 1f : -1f;
            return v;
        }
        /// <summary>
        /// Divides the wanted scale by each world axis length: scale 1 with an x axis of length 2
        /// gives 0.5; a zero-length axis yields infinity.
        /// </summary>
        internal static Vector3 Compensation(Vector3 worldX, Vector3 worldY,
            Vector3 worldZ, float scale) =>
             new Vector3(scale / worldX.magnitude, scale / worldY.magnitude,
                scale / worldZ.magnitude);
        /// <summary>
        /// Rejects NaN or infinite values and any scale that is not positive.
        /// </summary>
        internal static bool ValidFit(Vector3 offset, Vector3 rotation, float scale) =>
            Finite(scale) && scale > 0f && Finite(offset.x) && Finite(offset.y) &&
            Finite(offset.z) && Finite(rotation.x) && Finite(rotation.y) &&
            Finite(rotation.z);
        private static bool Finite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);
        internal static Vector3[] BoxVertices(Vector3 center, Vector3 size)
        {
            var v = new Vector3[8];
            // Bit 0 of i picks the x side, bit 1 y and bit 2 z, so index 0 is the minimum corner
            // and 7 the maximum.
            for (int i = 0; i < 8; i++)
                v[i] = center + Vector3.Scale(size, new Vector3((i & 1) == 0 ? -.5f : .5f,
                    (i & 2) == 0 ? -.5f : .5f, (i & 4) == 0 ? -.5f : .5f));
            return v;
        }
        // Twelve triangles, two for each face of the box.
        internal static readonly int[] BoxTriangles = { 0,2,3, 0,3,1, 4,5,7, 4,7,6,
            0,1,5, 0,5,4, 2,6,7, 2,7,3, 0,4,6, 0,6,2, 1,3,7, 1,7,5 };
        // Items that appear in a group's lower LODs but in no group's highest LOD.
        internal static T[] LowerLodOnly<T>(T[][][] groups)
        {
            // Groups are indexed as group, LOD level, item; the highest LOD is entry 0 of each
            // non-empty group.
            var highest = new HashSet<T>(groups
                .Where(g => g.Length != 0).SelectMany(g => g[0]));
            // Gathers items from LOD 1 onward that are absent from every highest LOD, without
            // duplicates.
            return groups.SelectMany(g => g.Skip(1)).SelectMany(r => r)
                .Where(r => !highest.Contains(r)).Distinct().ToArray();
        }

        // Component type names that are purely visual.
        internal static bool VisualComponent(string type) => type switch
        {
            "UnityEngine.Transform" or "UnityEngine.RectTransform" or "UnityEngine.TrailRenderer" or
                 "UnityEngine.MeshFilter" or "UnityEngine.MeshRenderer" or "UnityEngine.LineRenderer" or
                 "UnityEngine.SkinnedMeshRenderer" or "UnityEngine.ParticleSystem" or
                 "UnityEngine.SpriteRenderer" or "UnityEngine.ParticleSystemRenderer" or
                 "UnityEngine.Light" => true,
            _ => false,
        };
        // Parses a name, an offset, a rotation and an optional positive scale (seven or eight tokens).
        internal static bool TryFit(string[] args, out string name,
            out Vector3 offset, out Vector3 rotation, out float? scale)
        {
             name = null;
             offset = rotation = Vector3.zero;
             scale = null;
             // Exactly seven or eight tokens: a name plus six or seven numbers.
             if(args==null||args.Length<7||args.Length>8)return false;
             float[] values=new float[args.Length-1];
             // Parsing uses the invariant culture, so a decimal point parses the same under any
             // locale; NaN or infinity fails the parse.
             for(int i=0;i<values.Length;i++)if(!float.TryParse(args[i+1],
                 NumberStyles.Float,CultureInfo.InvariantCulture,out values[i])||
                 float.IsNaN(values[i])||float.IsInfinity(values[i]))return false;
             // A scale token must be positive.
             if(values.Length==7&&values[6]<=0f)return false;
             name=args[0];offset=new Vector3(values[0],values[1],values[2]);
             rotation=new Vector3(values[3],values[4],values[5]);
             // Without the eighth token, scale stays null.
             if(values.Length==7)scale=values[6];
             return true;
        }
    }
}
