using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using TenthWorld.Core;
using TenthWorld.Spells;
using UnityEngine;

namespace TenthWorld.Bestiary.Mimic
{
    /// <summary>
    /// Assembles the Mimic: the catalogue's base creature (a Neck: its body, bite and AI) wearing
    /// the body of a forest-crypt treasure chest. Its bite roots the target (sticky).
    /// </summary>
    internal static class MimicBuilder
    {
        /// <summary>The chest the mimic passes itself off as; its meshes become the mimic's body.</summary>
        private const string ChestPrefab = "TreasureChest_forestcrypt";

        public static CustomCreature Build(CreatureDef def)
        {
            // A clone of the base creature like any other, with coins for loot; its catalogue entry
            // has no spawn rules: it appears in play when a forest-crypt chest turns (MimicChest).
            CustomCreature custom = CreatureBuilder.BuildClone(def);
            if (custom == null)
                return null;
            GameObject prefab = custom.Prefab;
            // Sticky bite: each damaging hit roots its target for MimicRootSeconds.
            Variants.Hit(prefab, TWHitKind.MimicRoot);
            DressAsChest(prefab);

            return custom;
        }

        /// <summary>
        /// Hides the base creature's body and puts copies of the chest's meshes (its first level of
        /// detail only) in its place. The creature keeps its own collider, animator and bite.
        /// </summary>
        private static void DressAsChest(GameObject prefab)
        {
            GameObject chest = PrefabManager.Instance.GetPrefab(ChestPrefab);
            var pieces = new List<MeshRenderer>();
            if (chest != null)
            {
                // Renderers of the lower levels of detail would draw on top of the first one.
                Renderer[][][] groups = chest.GetComponentsInChildren<LODGroup>(true)
                    .Select(g => g.GetLODs().Select(l => l.renderers).ToArray()).ToArray();
                var lowerLods = new HashSet<Renderer>(StaffModelRules.LowerLodOnly(groups));
                foreach (MeshRenderer r in chest.GetComponentsInChildren<MeshRenderer>(true))
                {
                    MeshFilter filter = r.GetComponent<MeshFilter>();
                    if (filter != null && filter.sharedMesh != null && !lowerLods.Contains(r))
                        pieces.Add(r);
                }
            }
            if (pieces.Count == 0)
            {   // better the base body than an invisible monster
                TWLog.Warn("[Bestiary] chest '" + ChestPrefab + "' not found or has no meshes - the Mimic keeps its base body");
                return;
            }

            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                if (r is SkinnedMeshRenderer || r is MeshRenderer) r.enabled = false;

            var body = new GameObject("TW_MimicChest");
            body.transform.SetParent(prefab.transform, false);
            Transform chestRoot = chest.transform;
            Quaternion toChest = Quaternion.Inverse(chestRoot.rotation);
            foreach (MeshRenderer source in pieces)
            {
                // Only mesh and materials are copied: no collider, container or network object.
                var piece = new GameObject(source.name, typeof(MeshFilter), typeof(MeshRenderer));
                piece.transform.SetParent(body.transform, false);
                piece.transform.localPosition = chestRoot.InverseTransformPoint(source.transform.position);
                piece.transform.localRotation = toChest * source.transform.rotation;
                piece.transform.localScale = source.transform.lossyScale;
                piece.GetComponent<MeshFilter>().sharedMesh = source.GetComponent<MeshFilter>().sharedMesh;
                piece.GetComponent<MeshRenderer>().sharedMaterials = source.sharedMaterials;
            }
        }
    }
}
