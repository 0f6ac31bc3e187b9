/*
 * Builds the low-poly procedural race parts (ears, tusks and horns) and exports the player's body
 * models as OBJ files with a landmark text file. Ear, Tusk and Horn each scale a fixed path and
 * radius list by the requested length over a reference length, then Tube sweeps rings along that
 * path and caps both ends. Mirror flips a shape to the other side. Export bakes each body model by
 * briefly swapping it into the body renderer, maps the baked vertices into the head joint's frame
 * with x mirrored, and writes them through ObjExport. The renderer's original mesh is restored in
 * a finally block, even if a write throws.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.Features
{
    /// <summary>
    /// A mesh without normals or UVs: positions, and triangle indices three per triangle into them.
    /// </summary>
    internal sealed class ShapeData
    {
        internal Vector3[] Vertices;
        internal int[] Triangles;
    }

    internal static class RaceMeshes
    {
        // Lo-poly: each ring of the tube is this many vertices.
        internal const int Segments = 8;

        // The tube of a part: a closed cross-section (segments vertices per ring) at each path point, in that point's frame. radii[i] maps to path[i]
        // (a zero tip closes the end cap). flatten squashes each ring along thinAxis: 1 is round.
        internal static ShapeData Tube(IList<Vector3> path, IList<float> radii, int segments,
            Vector3 thinAxis = default(Vector3), float flatten = 1f)
        {
            // Each path point needs its own radius, and at least two points are needed to form a
            // span.
            if (path == null || radii == null || path.Count < 2 || radii.Count != path.Count)
            {
                throw new ArgumentException("path and radii need 2+ matching points");
            }
            if (segments < 3)
            {
                throw new ArgumentException("segments must be 3 or more");
            }
            int n = path.Count;
            // A tip radius of zero or less ends the tube in a point at the last path point instead
            // of a last ring. For 4 points with 8 segments, that gives 3 rings, 24 ring vertices,
            // plus the apex and the base centre: 26 vertices.
            bool tipClosed = radii[n - 1] <= 0f;
            int rings = tipClosed ? n - 1 : n;
            // The default thinAxis is zero, which turns flattening off whatever flatten is.
            Vector3 z = thinAxis.sqrMagnitude > 0f ? thinAxis.normalized : Vector3.zero;
            // Parallel transport: each ring's frame is its neighbour's projected onto the next tangent's plane, so the cross sections don't twist along
            // the path's bends.
            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            Vector3 nrm = Vector3.zero;
            for (int i = 0; i < rings; i++)
            {
                // At the ends, Tangent has only one neighbour to look at, so the first and last
                // rings face along the end spans.
                Vector3 t = Tangent(path, i);
                if (i == 0)
                {
                    // A tangent within about 26 degrees of vertical would give a near-zero cross
                    // product with up, so right seeds the first normal instead.
                    Vector3 seed = Mathf.Abs(Vector3.Dot(t, Vector3.up)) > 0.9f ? Vector3.right : Vector3.up;
                    nrm = Vector3.Cross(t, seed).normalized;
                }
                else
                {
                    // Removing the part of the previous normal that lies along the new tangent
                    // keeps the rings from twisting between frames.
                    nrm = (nrm - Vector3.Dot(nrm, t) * t).normalized;
                }
                // t and nrm are perpendicular unit vectors, so b is a unit vector and the ring
                // stays circular before flattening.
                Vector3 b = Vector3.Cross(t, nrm);
                for (int s = 0; s < segments; s++)
                {
                    // Full turn divided evenly: with 8 segments the ring vertices sit 45 degrees
                    // apart.
                    float a = 6.2831855f * s / segments;
                    Vector3 off = (Mathf.Cos(a) * nrm + Mathf.Sin(a) * b) * radii[i];
                    if (z != Vector3.zero)
                    {
                        // Keeps only the flatten fraction of the offset along the thin axis. For
                        // example, 0.02 along it with flatten 0.3 becomes 0.006, while the offsets
                        // across the axis stay whole.
                        off -= (1f - flatten) * Vector3.Dot(off, z) * z;
                    }
                    verts.Add(path[i] + off);
                }
            }
            for (int i = 0; i < rings - 1; i++)
            {
                for (int s = 0; s < segments; s++)
                {
                    // Each segment of two neighbouring rings becomes a quad of two triangles. The
                    // modulo wraps the last segment back to vertex 0 of the ring.
                    int a = i * segments + s, an = i * segments + (s + 1) % segments;
                    int b = (i + 1) * segments + s, bn = (i + 1) * segments + (s + 1) % segments;
                    tris.Add(a); tris.Add(an); tris.Add(b);
                    tris.Add(an); tris.Add(bn); tris.Add(b);
                }
            }
            // The tip cap, or a flat cap on an open end
            int last = (rings - 1) * segments;
            // last is the first vertex of the final ring. A closed tip fans that ring to an apex;
            // an open end fans it to a centre vertex with the opposite winding.
            if (tipClosed)
            {
                int apex = verts.Count;
                verts.Add(path[n - 1]);
                for (int s = 0; s < segments; s++)
                {
                    tris.Add(last + s); tris.Add(last + (s + 1) % segments); tris.Add(apex);
                }
            }
            else
            {
                int faceC = verts.Count;
                verts.Add(path[n - 1]);
                for (int s = 0; s < segments; s++)
                {
                    tris.Add(faceC); tris.Add(last + s); tris.Add(last + (s + 1) % segments);
                }
            }
            // The base cap
            int baseC = verts.Count;
            // The base centre sits at the first path point. Its fan is wound opposite to the
            // open-end cap so it faces back along the path.
            verts.Add(path[0]);
            for (int s = 0; s < segments; s++)
            {
                tris.Add(baseC); tris.Add((s + 1) % segments); tris.Add(s);
            }
            return new ShapeData { Vertices = verts.ToArray(), Triangles = tris.ToArray() };
        }

        // The tangent at a ring: along the path; a degenerate span falls back to up
        private static Vector3 Tangent(IList<Vector3> path, int i)
        {
            // Indices are clamped, so the end rings use a one-sided difference.
            Vector3 prev = path[Math.Max(0, i - 1)], next = path[Math.Min(path.Count - 1, i + 1)];
            Vector3 t = next - prev;
            // Coincident neighbours have no direction, so up is used rather than normalizing a
            // zero vector.
            return t.sqrMagnitude > 1e-12f ? t.normalized : Vector3.up;
        }

        // x negated, each triangle's winding reversed so the faces still point outwards after the reflection
        internal static ShapeData Mirror(ShapeData s)
        {
            // Writes new arrays; the source shape is left as it was.
            Vector3[] v = new Vector3[s.Vertices.Length];
            for (int i = 0; i < v.Length; i++)
            {
                v[i] = new Vector3(-s.Vertices[i].x, s.Vertices[i].y, s.Vertices[i].z);
            }
            int[] t = new int[s.Triangles.Length];
            for (int i = 0; i < t.Length; i += 3)
            {
                // Swapping a triangle's second and third indices reverses its winding.
                t[i] = s.Triangles[i];
                t[i + 1] = s.Triangles[i + 2];
                t[i + 2] = s.Triangles[i + 1];
            }
            return new ShapeData { Vertices = v, Triangles = t };
        }

        /// <summary>
        /// Reference length 0.095 matches the EarLength default, so the default gives factor 1. A
        /// length of 0.19 doubles everything, giving a base radius of 0.044. The ear rises, leans
        /// out and sweeps back, and is pressed to 30% thickness across x.
        /// </summary>
        internal static ShapeData Ear(float length)
        {
            return Tube(Scale(new[] {
                new Vector3(0f, 0f, 0f),
                new Vector3(0.012f, 0.028f, -0.010f),
                new Vector3(0.022f, 0.060f, -0.024f),
                new Vector3(0.030f, 0.095f, -0.040f),
            }, length / 0.095f), Scale(new[] { 0.022f, 0.019f, 0.011f, 0f }, length / 0.095f), 8, thinAxis: Vector3.right, flatten: 0.3f);
        }

        /// <summary>
        /// Reference length 0.040, with 6 segments per ring. The tusk curves up and slightly
        /// forward, then hooks back.
        /// </summary>
        internal static ShapeData Tusk(float length)
        {
            return Tube(Scale(new[] {
                new Vector3(0f, 0f, 0f),
                new Vector3(0.003f, 0.014f, 0.007f),
                new Vector3(0.006f, 0.028f, 0.008f),
                new Vector3(0.008f, 0.040f, 0.003f),
            }, length / 0.040f), Scale(new[] { 0.007f, 0.006f, 0.0045f, 0f }, length / 0.040f), 6);
        }

        /// <summary>
        /// All styles share the 0.12 reference length, which is the HornLength default. Every style
        /// other than Ram and Straight takes the swept-back default shape.
        /// </summary>
        internal static ShapeData Horn(HornStyle style, float length)
        {
            switch (style)
            {
                case HornStyle.Ram:
                    {
                        UnityEngine.Vector3[] p = new UnityEngine.Vector3[9];
                        float[] r = new float[9];
                        for (int i = 0; i < 9; i++)
                        {
                            // A spiral of 9 points over 1.6 pi (288 degrees), whose curl radius
                            // shrinks from 0.05 to 0.028. For i = 4: t = 0.5, a = 0.8 pi, rad =
                            // 0.039, giving a point at about (0.0235, 0.0229, -0.0635).
                            float t = i / (float)(9 - 1);
                            float a = t * 1.6f * 3.1415927f;
                            float rad = UnityEngine.Mathf.Lerp(0.05f, 0.028f, t);
                            p[i] = new UnityEngine.Vector3(0.006f + 0.035f * t, rad * UnityEngine.Mathf.Sin(a), -rad * (1f - UnityEngine.Mathf.Cos(a)) * 0.9f);
                            r[i] = UnityEngine.Mathf.Lerp(0.018f, 0.004f, t);
                        }
                        // Zero at the last point closes the tip.
                        r[8] = 0f;
                        return Tube(Scale(p, length / 0.12f), Scale(r, length / 0.12f), 8);
                    }
                case HornStyle.Straight:
                    return Tube(Scale(new[] {
                        new Vector3(0f, 0f, 0f),
                        new Vector3(0.008f, 0.045f, 0.008f),
                        new Vector3(0.016f, 0.090f, 0.012f),
                        new Vector3(0.020f, 0.120f, 0.010f),
                    }, length / 0.12f), Scale(new[] { 0.016f, 0.012f, 0.007f, 0f }, length / 0.12f), 8);
                default:
                    return Tube(Scale(new[] {
                        new Vector3(0f, 0f, 0f),
                        new Vector3(0.008f, 0.035f, -0.012f),
                        new Vector3(0.016f, 0.062f, -0.042f),
                        new Vector3(0.021f, 0.078f, -0.080f),
                        new Vector3(0.024f, 0.082f, -0.120f),
                    }, length / 0.12f), Scale(new[] { 0.017f, 0.015f, 0.011f, 0.007f, 0f }, length / 0.12f), 8);
            }
        }

        /// <summary>
        /// Scales in place and returns the same array. The callers pass arrays created fresh on
        /// each call, so nothing is shared between calls.
        /// </summary>
        private static Vector3[] Scale(Vector3[] v, float s)
        {
            for (int i = 0; i < v.Length; i++)
            {
                v[i] *= s;
            }
            return v;
        }

        private static float[] Scale(float[] v, float s)
        {
            for (int i = 0; i < v.Length; i++)
            {
                v[i] *= s;
            }
            return v;
        }
    }

    // Writes the current player's body models as .obj files in the head joint's frame (x mirrored like the race-part meshes) plus a landmark file,
    // into BepInEx\TenthWorld-dump, for local reference only.
    internal static class RaceMeshExport
    {
        /// <summary>
        /// Needs a loaded character in the world. It refuses bodies whose race reshapes the head or
        /// body, so the exported geometry is the unmodified model.
        /// </summary>
        internal static string Export()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return "Load a character first.";
            }
            VisEquipment vis = player.GetComponent<VisEquipment>();
            SkinnedMeshRenderer body = vis != null ? vis.m_bodyModel : null;
            // The head joint is taken as the helmet attach point's parent, as in the dump.
            Transform head = vis != null && vis.m_helmet != null ? vis.m_helmet.parent : null;
            Transform visual = player.m_visual != null ? player.m_visual.transform : null;
            if (body == null || head == null || visual == null || vis.m_models == null || vis.m_models.Length == 0)
            {
                return "No player body found.";
            }
            RaceLooksDriver driver = player.GetComponent<RaceLooksDriver>();
            Vector3 scale = visual.lossyScale;
            // toAnchor uses only scale.x as a uniform scale, so a non-uniform visual scale is
            // rejected. For example, (1, 1.05, 1) differs by more than 0.001 and is refused.
            if ((driver != null && driver.ScalesHead) || Mathf.Abs(scale.x - scale.y) > 0.001f || Mathf.Abs(scale.x - scale.z) > 0.001f)
            {
                return "Your race changes the head or body shape (" + RaceLooks.VisualRaceOf(player) + "). Run 'tw_racelook preview Human' first, then exportmesh again.";
            }
            // headIndex is used below to index both the bind poses and the bone weights.
            int headIndex = Array.IndexOf(body.bones, head);
            if (headIndex < 0)
            {
                return "The head bone is not one of the body's bones.";
            }
            string dir = Path.Combine(Paths.BepInExRootPath, "TenthWorld-dump");
            Directory.CreateDirectory(dir);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# TenthWorld player landmarks, written by tw_racelook exportmesh " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            sb.AppendLine("# Frame: the race-part anchor. Origin = Head joint (" + head.name + "), +Y up, +Z forward, metres.");
            sb.AppendLine("# x is mirrored like the OBJ files: +X = the character's LEFT.");
            sb.AppendLine("# Pose: the current animation pose (stand still, no helmet, third person).");

            List<string> written = new List<string>();
            // Kept so the renderer gets its own mesh back after each swap and in the finally
            // block.
            Mesh original = body.sharedMesh;
            try
            {
                for (int q = 0; q < vis.m_models.Length; q++)
                {
                    Mesh mesh = vis.m_models[q].m_mesh;
                    if (mesh == null)
                    {
                        continue;
                    }
                    // Index 1 is labelled female, matching the body model numbering the part
                    // prefabs use.
                    string label = q == 0 ? "male" : q == 1 ? "female" : "model" + q;
                    Matrix4x4[] bindposes = mesh.bindposes;
                    if (bindposes == null || headIndex >= bindposes.Length)
                    {
                        sb.AppendLine("\n== " + label + ": no bind pose for the head bone, skipped");
                        continue;
                    }
                    // The head bone's bind transform in the visual's space. Removing its rotation
                    // from the live head rotation gives a frame that follows the pose without the
                    // bone's own bind orientation.
                    Matrix4x4 bindHead = visual.worldToLocalMatrix * body.transform.localToWorldMatrix * bindposes[headIndex].inverse;
                    Quaternion frameRotation = head.rotation * Quaternion.Inverse(bindHead.rotation);
                    // Inverted, so it maps world points into the head-joint frame and divides out
                    // the uniform scale.
                    Matrix4x4 toAnchor = Matrix4x4.TRS(head.position, frameRotation, Vector3.one * scale.x).inverse;

                    // BakeMesh bakes whatever mesh the renderer holds, so each model is swapped in
                    // for the bake and swapped straight back.
                    body.sharedMesh = mesh;
                    Mesh baked = new Mesh();
                    // With useScale false the baked vertices ignore the renderer's scale, so
                    // toFrame applies only the body's position and rotation.
                    body.BakeMesh(baked, false);
                    body.sharedMesh = original;

                    Matrix4x4 toFrame = toAnchor * Matrix4x4.TRS(body.transform.position, body.transform.rotation, Vector3.one);
                    // Mirroring x makes +X the character's left. Normals are mirrored the same
                    // way.
                    Vector3[] verts = baked.vertices.Select(v => ObjExport.Mirror(toFrame.MultiplyPoint3x4(v))).ToArray();
                    Vector3[] normals = baked.normals.Select(nv => ObjExport.Mirror(toFrame.MultiplyVector(nv).normalized)).ToArray();
                    // An unreadable mesh gives no UVs, and Obj then leaves out the vt lines
                    // because the counts no longer match.
                    Vector2[] uvs = mesh.isReadable ? mesh.uv : new Vector2[0];
                    List<int[]> subs = new List<int[]>();
                    for (int sub = 0; sub < baked.subMeshCount; sub++)
                    {
                        subs.Add(baked.GetTriangles(sub));
                    }
                    string file = "player_" + label + ".obj";
                    File.WriteAllText(Path.Combine(dir, file), ObjExport.Obj("player_" + label, verts, normals, uvs, subs));
                    // The baked mesh is temporary and is destroyed once its file is written.
                    UnityEngine.Object.Destroy(baked);
                    written.Add(file);

                    sb.AppendLine();
                    sb.AppendLine("== " + label + " (" + file + ", " + verts.Length + " vertices)");
                    sb.AppendLine("head joint (" + head.name + "): " + ObjExport.V(Vector3.zero));
                    if (head.parent != null)
                    {
                        sb.AppendLine("neck joint (" + head.parent.name + "): " + ObjExport.V(ObjExport.Mirror(toAnchor.MultiplyPoint3x4(head.parent.position))));
                    }
                    sb.AppendLine("helmet attach (" + vis.m_helmet.name + "): " + ObjExport.V(ObjExport.Mirror(toAnchor.MultiplyPoint3x4(vis.m_helmet.position)))
                        + ", forward " + ObjExport.V(ObjExport.Mirror(toAnchor.MultiplyVector(vis.m_helmet.forward).normalized)));
                    foreach (Transform eye in visual.GetComponentsInChildren<Transform>(true).Where(t => t.name.IndexOf("eye", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        sb.AppendLine("eye bone (" + eye.name + "): " + ObjExport.V(ObjExport.Mirror(toAnchor.MultiplyPoint3x4(eye.position))));
                    }
                    if (player.m_eye != null)
                    {
                        sb.AppendLine("camera eye (" + player.m_eye.name + "): " + ObjExport.V(ObjExport.Mirror(toAnchor.MultiplyPoint3x4(player.m_eye.position))));
                    }
                    if (mesh.isReadable)
                    {
                        BoneWeight[] weights = mesh.boneWeights;
                        // The head vertices are those with at least half their weight on the head
                        // bone. Min guards against a weight array shorter than the baked vertex
                        // array.
                        List<Vector3> headVerts = Enumerable.Range(0, Math.Min(verts.Length, weights.Length))
                            .Where(v => HeadWeight(weights[v], headIndex) >= 0.5f)
                            .Select(v => verts[v])
                            .ToList();
                        sb.AppendLine(ObjExport.BoxLine("head mesh bounds (weight >= 0.5 on the head bone, " + headVerts.Count + " vertices)", headVerts));
                    }
                    else
                    {
                        sb.AppendLine("head mesh bounds: mesh not readable");
                    }
                    // Vertices within 2 cm of the joint's height and within 25 cm of its vertical
                    // axis.
                    sb.AppendLine(ObjExport.NeckRingLine(verts, 0.02f, 0.25f));
                }
            }
            finally
            {
                body.sharedMesh = original;
            }

            // The landmark file is written even when no model was exported, so it holds the skip
            // reasons.
            File.WriteAllText(Path.Combine(dir, "player_landmarks.txt"), sb.ToString());
            TWLog.Info("[Races] exportmesh: " + string.Join(", ", written) + " -> " + dir);
            if (written.Count != 0)
            {
                return "Wrote " + string.Join(", ", written) + " and player_landmarks.txt to " + dir + ". Local reference only, don't share or commit them.";
            }
            return "Nothing exported (see " + dir + "\\player_landmarks.txt).";
        }

        // The vertex's total weight on the given bone
        private static float HeadWeight(BoneWeight w, int bone)
        {
            // Adds up each of the four influences that names the bone. A vertex fully bound to it
            // gives 1.
            return (w.boneIndex0 == bone ? w.weight0 : 0f)
                + (w.boneIndex1 == bone ? w.weight1 : 0f)
                + (w.boneIndex2 == bone ? w.weight2 : 0f)
                + (w.boneIndex3 == bone ? w.weight3 : 0f);
        }
    }

    internal static class ObjExport
    {
        internal static Vector3 Mirror(Vector3 v)
        {
            return new Vector3(-v.x, v.y, v.z);
        }

        internal static string F(float f)
        {
            // Up to five decimals with a dot on every locale: 0.1234567 gives "0.12346", and 2
            // gives "2".
            return f.ToString("0.#####", CultureInfo.InvariantCulture);
        }

        internal static string V(Vector3 v)
        {
            return "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";
        }

        // Faces are written with their winding reversed to match the mirrored x
        internal static string Obj(string name, Vector3[] verts, Vector3[] normals, Vector2[] uvs, IList<int[]> subs)
        {
            // UVs and normals are written only when there is one per vertex, because each face
            // corner reuses the vertex index for them.
            bool hasUv = uvs != null && uvs.Length == verts.Length;
            bool hasNormals = normals != null && normals.Length == verts.Length;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# " + name + ": +Y up, +Z forward, +X = the character's left, metres, origin at the Head joint");
            sb.AppendLine("o " + name);
            foreach (Vector3 v in verts)
            {
                sb.Append("v ").Append(F(v.x)).Append(' ').Append(F(v.y)).Append(' ').Append(F(v.z)).Append('\n');
            }
            if (hasUv)
            {
                foreach (Vector2 uv in uvs)
                {
                    sb.Append("vt ").Append(F(uv.x)).Append(' ').Append(F(uv.y)).Append('\n');
                }
            }
            if (hasNormals)
            {
                foreach (Vector3 nv in normals)
                {
                    sb.Append("vn ").Append(F(nv.x)).Append(' ').Append(F(nv.y)).Append(' ').Append(F(nv.z)).Append('\n');
                }
            }
            for (int k = 0; k < subs.Count; k++)
            {
                sb.Append("g submesh").Append(k).Append('\n');
                int[] tris = subs[k];
                for (int m = 0; m + 2 < tris.Length; m += 3)
                {
                    // Corners are written as first, third, second, which reverses the winding to
                    // match the mirrored x.
                    sb.Append("f ").Append(Corner(tris[m], hasUv, hasNormals)).Append(' ')
                        .Append(Corner(tris[m + 2], hasUv, hasNormals)).Append(' ')
                        .Append(Corner(tris[m + 1], hasUv, hasNormals)).Append('\n');
                }
            }
            return sb.ToString();
        }

        private static string Corner(int i, bool uv, bool n)
        {
            // OBJ indices start at 1.
            string index = (i + 1).ToString(CultureInfo.InvariantCulture);
            if (uv && n)
            {
                // The vertex, UV and normal arrays are parallel, so one index serves all three.
                return index + "/" + index + "/" + index;
            }
            if (uv)
            {
                return index + "/" + index;
            }
            if (n)
            {
                return index + "//" + index;
            }
            return index;
        }

        internal static string BoxLine(string label, IList<Vector3> pts)
        {
            if (pts == null || pts.Count == 0)
            {
                return label + ": none";
            }
            // Vector3.Min and Max work per component, so the box can combine coordinates from
            // different points.
            Vector3 min = pts.Aggregate(Vector3.Min);
            Vector3 max = pts.Aggregate(Vector3.Max);
            return label + ": min " + V(min) + " max " + V(max) + " size " + V(max - min);
        }

        internal static string NeckRingLine(IList<Vector3> verts, float halfBand, float maxRadius)
        {
            // The band is measured about the joint's height (y = 0) and the radius about its
            // vertical axis.
            List<Vector3> ring = verts.Where(v => Mathf.Abs(v.y) <= halfBand && new Vector2(v.x, v.z).magnitude <= maxRadius).ToList();
            if (ring.Count == 0)
            {
                return "neck ring at the head joint: no vertices";
            }
            float minX = ring.Min(v => v.x);
            float maxX = ring.Max(v => v.x);
            float minZ = ring.Min(v => v.z);
            float maxZ = ring.Max(v => v.z);
            return "neck ring at the head joint (y within ±" + F(halfBand) + ", " + ring.Count + " vertices): width (x) " + F(maxX - minX)
                + ", depth (z) " + F(maxZ - minZ) + ", x " + F(minX) + ".." + F(maxX) + ", z " + F(minZ) + ".." + F(maxZ);
        }
    }
}
