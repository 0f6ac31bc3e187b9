/*
 * Replaces placeholder staff item visuals with models from an asset bundle beside the mod
 * assembly, recoloured with a palette texture. Model loads the bundle once and caches each asset
 * lookup. TryApply clones the model twice inside an inactive staging object: a hand copy under
 * "attach" and a ground copy under a new root that mirrors attach. It renders an icon from the
 * hand copy, strips the old visuals, and gives each copy a StaffModelFit. Init must run before
 * TryApply, because Material and BuildModel read its config entries. Fit writes per-tier fit
 * settings and pushes them to live StaffModelFit components, which also re-apply them every
 * LateUpdate.
 */
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using TenthWorld.Core;

namespace TenthWorld.Spells
{
    internal static class StaffVisuals
    {
        /// <summary>
        /// File name looked up in the same directory as the loaded assembly.
        /// </summary>
        internal const string BundleName = "galrito_items";
        private static AssetBundle _bundle;
        /// <summary>
        /// Set before the load attempt, so a missing or broken bundle is tried and warned about
        /// only once per session.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// Null results are cached too, so a missing asset logs its warning once instead of on
        /// every lookup.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Models = new Dictionary<string, GameObject>();
        private static Texture2D _palette;
        internal static ConfigEntry<float> GlowIntensity, CoreSize;
        internal static ConfigEntry<bool> VanillaCore, CoreLight;
        internal static ConfigEntry<string> CorePrefab;
        /// <summary>
        /// Incremented on every change to a setting whose key starts with "Fit", in any section of
        /// the config file.
        /// </summary>
        internal static int FitVersion;
        /// <summary>
        /// First tier whose Prefab matches exactly, or null when none does.
        /// </summary>
        internal static SpellFocus.TierConfig Tier(string prefab) => SpellFocus.Tiers.FirstOrDefault(t => t.Prefab == prefab);
        internal static void Init()
        {
            GlowIntensity = TWConfig.Bind("Focus", "GlowIntensity", 1.5f, "Emission intensity for staff glow submeshes.");
            VanillaCore = TWConfig.Bind("Focus.Finewood", "VanillaCore", true, "Add the real vanilla core visual under CoreSocket.");
            CorePrefab = TWConfig.Bind("Focus.Finewood", "CorePrefab", "SurtlingCore", "Runtime-only core visual prefab.");
            CoreSize = TWConfig.Bind("Focus.Finewood", "CoreSize", 0.07f, "Largest core mesh bounds dimension, metres; must be positive.");
            CoreLight = TWConfig.Bind("Focus.Finewood", "CoreLight", true, "Keep the vanilla core light, without shadows.");
            // The handler sits on the whole config file, so the ordinal "Fit" prefix test is what
            // filters the keys.
            TWConfig.File.SettingChanged += (_, e) => { if (e.ChangedSetting.Definition.Key.StartsWith("Fit", StringComparison.Ordinal)) FitVersion++; };
        }
        internal static GameObject Model(string prefab)
        {
            // A null asset name means this prefab has no bundle model, and the caller keeps its
            // placeholder.
            string asset = StaffModelRules.Prefab(prefab);
            if (asset == null) return null;
            if (!_loaded)
            {
                _loaded = true;
                // If the assembly directory is null, the path falls back to the bare file name.
                string path = Path.Combine(Path.GetDirectoryName(typeof(StaffVisuals).Assembly.Location) ?? "", BundleName);
                try { if (File.Exists(path)) _bundle = AssetBundle.LoadFromFile(path); } catch (Exception e) { TWLog.Warn("[Focus] Item bundle: " + e.Message); }
                if (_bundle != null) _palette = _bundle.LoadAsset<Texture2D>("Staves_Palette");
                // Point filtering samples the nearest texel, so neighbouring palette colours do
                // not blend at UV edges.
                if (_palette != null) _palette.filterMode = FilterMode.Point;
                if (_bundle == null || _palette == null) TWLog.Warn("[Focus] Item bundle/palette unavailable; keeping tinted placeholders.");
            }
            if (!Models.TryGetValue(asset, out GameObject model))
            {
                model = _bundle != null ? _bundle.LoadAsset<GameObject>(asset) : null;
                Models[asset] = model;
                if (model == null) TWLog.Warn("[Focus] Missing " + asset + "; keeping tinted placeholder.");
            }
            // A cached model is returned only when UseModel accepts the bundle, model and palette
            // availability flags; otherwise the result is null.
            return StaffModelRules.UseModel(_bundle != null, model != null, _palette != null) ? model : null;
        }
        /// <summary>
        /// Looks in ObjectDB first, then falls back to Jotunn's PrefabManager when ObjectDB is
        /// absent or has no item of that name.
        /// </summary>
        internal static GameObject Vanilla(string name) => ObjectDB.instance?.GetItemPrefab(name) ?? PrefabManager.Instance.GetPrefab(name);
        /// <summary>
        /// Returns true only after the item's visuals, icon and fit components are all replaced;
        /// any false return means the item was not converted.
        /// </summary>
        internal static bool TryApply(GameObject item, SpellFocus.TierConfig tier)
        {
            GameObject model = Model(tier.Prefab);
            if (model == null) return false;
            // Transform.Find with a bare name searches direct children only.
            Transform attach = item.transform.Find("attach");
            if (attach == null) { TWLog.Warn("[Focus] No rigid attach on " + tier.Prefab + "; keeping placeholder."); return false; }
            GameObject stage = null;
            var created = new List<Material>();
            try
            {
                // Bounds are measured in attach's own frame, so the long axis found below is
                // expressed in attach local space, where the hand copy is parented.
                if (!BoundsIn(attach, attach, out Bounds originalBounds)) throw new InvalidOperationException("Clone base has no staff mesh bounds");
                var autoAxis = StaffModelRules.LongAxis(originalBounds.min, originalBounds.max, attach.lossyScale);
                // The largest mesh, by squared bounds diagonal, supplies the shader to copy. For
                // example, sizes (0.1,1.5,0.1) and (0.3,0.3,0.3) give 2.27 against 0.27, so the
                // first mesh's material is used.
                Material source = attach.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.GetComponent<MeshFilter>()?.sharedMesh != null && r.sharedMaterial != null).OrderByDescending(r => r.GetComponent<MeshFilter>().sharedMesh.bounds.size.sqrMagnitude).Select(r => r.sharedMaterial).FirstOrDefault() ?? throw new InvalidOperationException("Clone base has no body material");
                Material body = Material(source, false); created.Add(body);
                Material glow = null;
                // Only two-submesh models get a glow material. Its base is the body material when
                // that already supports emission; otherwise a vanilla glowing material is used.
                if (StaffModelRules.Submeshes(model.name) == 2) { glow = Material(EmissionSource(source), true); created.Add(glow); }
                var data = item.GetComponent<ItemDrop>().m_itemData.m_shared;
                // Clones instantiated under this inactive parent stay inactive in the hierarchy
                // until they are reparented. Whatever is still under the stage is destroyed in
                // finally.
                stage = new GameObject("tw_staff_stage"); stage.SetActive(false);
                var hand = BuildModel(model, stage.transform, body, glow, tier);
                var ground = BuildModel(model, stage.transform, body, glow, tier);
                Sprite icon = null;
                // With a Null graphics device nothing can render, so the icon step is skipped and
                // the existing icons are kept.
                if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
                    try { icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(hand) { UseCache = false }); }
                    catch (Exception e) { TWLog.Warn("[Focus] Icon fallback for " + tier.Prefab + ": " + e.Message); }
                Sprite[] icons = data.m_icons;
                // The array is cloned rather than edited in place, so the shared data only changes
                // at the later assignment. Only slot 0 is replaced; an empty or null array becomes
                // a one-element array.
                if (icon != null) { icons = icons != null && icons.Length > 0 ? (Sprite[])icons.Clone() : new Sprite[1]; icons[0] = icon; }
                // The original visuals are removed only after the materials, clones and icon are
                // ready, so failures before this point leave them untouched.
                RemoveVanillaVisuals(item, attach);
                hand.transform.SetParent(attach, false); hand.name = "tw_staff_hand";
                hand.AddComponent<StaffModelFit>().Init(tier.Prefab, autoAxis);
                var dropRoot = new GameObject("tw_staff_drop").transform; dropRoot.SetParent(item.transform, false);
                // Copying attach's local transform puts the ground copy in the same pose the hand
                // copy has relative to the item root.
                dropRoot.localPosition = attach.localPosition; dropRoot.localRotation = attach.localRotation; dropRoot.localScale = attach.localScale;
                ground.transform.SetParent(dropRoot, false); ground.name = "tw_staff_ground";
                ground.AddComponent<StaffModelFit>().Init(tier.Prefab, autoAxis);
                item.AddComponent<StaffDroppedVisual>().Init(ground, attach.gameObject);
                // The icon change is committed last, after every step that can throw.
                data.m_icons = icons;
                TWLog.Info("[Focus] Model " + tier.Prefab + " -> " + model.name + ", auto axis " + autoAxis);
                return true;
            }
            catch (Exception e)
            {
                TWLog.Warn("[Focus] Keeping placeholder for " + tier.Prefab + ": " + e);
                // On failure, the materials made for this attempt are destroyed; the staging
                // object is removed by finally.
                foreach (var m in created) if (m != null) UnityEngine.Object.DestroyImmediate(m);
                return false;
            }
            finally { if (stage != null) UnityEngine.Object.DestroyImmediate(stage); }
        }
        /// <summary>
        /// Clones the model at identity pose under the stage and assigns palette materials. It
        /// throws when any mesh's submesh count differs from the rules' expected count, which
        /// aborts TryApply.
        /// </summary>
        private static GameObject BuildModel(GameObject source, Transform stage, Material body, Material glow, SpellFocus.TierConfig tier)
        {
            var model = UnityEngine.Object.Instantiate(source, stage, false);
            model.transform.localPosition = Vector3.zero; model.transform.localRotation = Quaternion.identity; model.transform.localScale = Vector3.one;
            KeepLodZero(model);
            foreach (var f in model.GetComponentsInChildren<MeshFilter>(true))
            {
                // A filter with no mesh counts as zero submeshes, which never matches and so
                // throws.
                int count = f.sharedMesh != null ? f.sharedMesh.subMeshCount : 0;
                if (count != StaffModelRules.Submeshes(source.name))
                    throw new InvalidOperationException("Unexpected submesh count on " + source.name);
                // The second slot receives the glow material, which TryApply creates whenever the
                // rules report two submeshes.
                f.GetComponent<MeshRenderer>().sharedMaterials = count == 1 ? new[] { body } : new[] { body, glow };
            }
            // Only the Finewood staff gets a core, and Find looks for CoreSocket among the model
            // root's direct children.
            if (tier.Prefab == "TW_StaffFinewood" && VanillaCore.Value)
                AddCore(model.transform.Find("CoreSocket"));
            return model;
        }
        /// <summary>
        /// Requires an emission colour plus either emission texture property name.
        /// </summary>
        private static bool Emission(Material m) => m != null && m.HasProperty("_EmissionColor") && (m.HasProperty("_EmissionMap") || m.HasProperty("_EmissionTex"));
        /// <summary>
        /// Prefers the body material itself. It then scans the listed vanilla prefabs in order and
        /// returns the first emissive material on any renderer, and throws if none is found.
        /// </summary>
        private static Material EmissionSource(Material body)
        {
            if (Emission(body)) return body;
            foreach (string name in new[] { "SurtlingCore", "Crystal", "StaffFireball" }) {
                var glow = Vanilla(name);
                if (glow == null) continue;
                foreach (var child in glow.GetComponentsInChildren<Renderer>(true))
                    foreach (var material in child.sharedMaterials)
                        if (Emission(material)) {
                            TWLog.Info("[Focus] Glow shader: " + material.shader.name + " from " + name); return material;
                        }
            }
            throw new InvalidOperationException("No vanilla glowing-item shader supports palette emission");
        }
        /// <summary>
        /// Copies the source shader and properties, sets tint colours to white so palette texels
        /// show unchanged, and gives body materials black emission with the keyword off. With
        /// GlowIntensity 1.5, the glow emission RGB becomes (1.5,1.5,1.5).
        /// </summary>
        private static Material Material(Material source, bool glow)
        {
            var material = new Material(source) { name = glow ? "tw_staff_glow" : "tw_staff_body" };
            material.mainTexture = _palette;
            foreach (string color in new[] { "_Color", "_BaseColor" }) if (material.HasProperty(color)) material.SetColor(color, Color.white);
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", glow ? Color.white * GlowIntensity.Value : Color.black);
            if (glow)
            {
                foreach (string map in new[] { "_EmissionMap", "_EmissionTex" }) if (material.HasProperty(map)) material.SetTexture(map, _palette);
                material.EnableKeyword("_EMISSION");
            }
            else material.DisableKeyword("_EMISSION");
            return material;
        }
        /// <summary>
        /// Scales the core so its largest bounds dimension equals CoreSize and centres it on the
        /// socket. Any failure leaves the socket empty rather than failing the staff.
        /// </summary>
        private static void AddCore(Transform socket)
        {
            if (socket == null) { TWLog.Warn("[Focus] Finewood CoreSocket missing; leaving core empty."); return; }
            GameObject template = Vanilla(CorePrefab.Value);
            if (template == null) { TWLog.Warn("[Focus] Core prefab missing: " + CorePrefab.Value); return; }
            GameObject core = null;
            try
            {
                core = UnityEngine.Object.Instantiate(template, socket, false);
                core.name = "tw_surtling_visual";
                // Discarded LOD meshes and stripped components are removed before measuring, so
                // they cannot widen the bounds.
                KeepLodZero(core);
                StripGameplay(core);
                core.transform.localPosition = Vector3.zero;
                core.transform.localRotation = Quaternion.identity;
                core.transform.localScale = Vector3.one;
                if (!BoundsIn(core.transform, core.transform, out Bounds bounds)) throw new InvalidOperationException("Core has no mesh bounds");
                float largest = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
                if (largest <= 0.000001f) throw new InvalidOperationException("Core bounds have zero size");
                // Zero vectors are passed so only CoreSize is checked here.
                if (!StaffModelRules.ValidFit(Vector3.zero, Vector3.zero, CoreSize.Value)) throw new InvalidOperationException("CoreSize must be finite and positive");
                float scale = CoreSize.Value / largest;
                core.transform.localScale = Vector3.one * scale;
                // Worked example: bounds size (0.2,0.35,0.2) with centre (0,0.1,0) and CoreSize
                // 0.07 give scale 0.2 and a local position of (0,-0.02,0), which puts the mesh
                // centre on the socket.
                core.transform.localPosition = -bounds.center * scale;
                foreach (var particle in core.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Particle collision and trigger modules are turned off, so the core's
                    // particles do not interact with the world.
                    var collision = particle.collision; collision.enabled = false;
                    var trigger = particle.trigger; trigger.enabled = false;
                }
                // Lights are either destroyed or kept without shadows, depending on CoreLight.
                foreach (var light in core.GetComponentsInChildren<Light>(true))
                    if (!CoreLight.Value) UnityEngine.Object.DestroyImmediate(light);
                    else light.shadows = LightShadows.None;
            }
            catch (Exception e) { if (core != null) UnityEngine.Object.DestroyImmediate(core); TWLog.Warn("[Focus] Leaving core socket empty: " + e.Message); }
        }
        /// <summary>
        /// Gathers renderer arrays per group and per LOD, destroys the renderers that LowerLodOnly
        /// returns, removes every LODGroup, and then force-enables the LOD 0 renderers because no
        /// group controls them any more.
        /// </summary>
        private static void KeepLodZero(GameObject root)
        {
            var lodGroups = root.GetComponentsInChildren<LODGroup>(true);
            var rendererGroups = new Renderer[lodGroups.Length][][];
            for (int g = 0; g < lodGroups.Length; g++)
            {
                var lods = lodGroups[g].GetLODs();
                rendererGroups[g] = new Renderer[lods.Length][];
                for (int l = 0; l < lods.Length; l++) rendererGroups[g][l] = lods[l].renderers;
            }
            foreach (var renderer in StaffModelRules.LowerLodOnly(rendererGroups))
            {
                if (renderer == null) continue;
                var filter = renderer.GetComponent<MeshFilter>();
                // A ParticleSystem requires its ParticleSystemRenderer, so the system is destroyed
                // first or Unity refuses to remove the renderer.
                var particle = renderer is ParticleSystemRenderer ? renderer.GetComponent<ParticleSystem>() : null;
                if (particle != null) UnityEngine.Object.DestroyImmediate(particle);
                if (renderer != null) UnityEngine.Object.DestroyImmediate(renderer);
                // The mesh filter is kept while another renderer on the same object may still use
                // it.
                if (filter != null && filter.GetComponent<Renderer>() == null) UnityEngine.Object.DestroyImmediate(filter);
            }
            foreach (var lod in lodGroups) UnityEngine.Object.DestroyImmediate(lod);
            // Groups with no LODs are skipped, so g[0] is never out of range.
            foreach (var renderer in rendererGroups.Where(g => g.Length > 0).SelectMany(g => g[0]).Distinct())
                if (renderer != null) renderer.enabled = true;
        }
        /// <summary>
        /// True when dependent, on the same GameObject, carries a RequireComponent attribute
        /// (inherited ones included) naming required's type or one of its base types.
        /// </summary>
        private static bool Requires(Component dependent, Component required)
        {
            if (dependent.gameObject != required.gameObject) return false;
            foreach (RequireComponent require in dependent.GetType().GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type type in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                    if (type != null && type.IsAssignableFrom(required.GetType())) return true;
            return false;
        }
        private static void StripGameplay(GameObject core)
        {
            // Every component that VisualComponent rejects is queued, across the whole hierarchy.
            var remove = core.GetComponentsInChildren<Component>(true).Where(c => c != null && !StaffModelRules.VisualComponent(c.GetType().FullName)).ToList();
            while (remove.Count > 0)
            {
                // Picks a component that no other queued component requires, so Unity allows its
                // removal. If every remaining component is required by another one, this throws.
                var dependency = remove.FirstOrDefault(c => !remove.Any(other => other != c && Requires(other, c))) ?? throw new InvalidOperationException("Cyclic core gameplay component dependencies");
                remove.Remove(dependency);
                UnityEngine.Object.DestroyImmediate(dependency);
            }
        }
        /// <summary>
        /// Removes renderers, filters, particles, lights, LOD groups and any MonoBehaviour below
        /// the root, in dependency order. It then deletes the transforms they occupied once those
        /// transforms are empty. The item root and attach are never deleted.
        /// </summary>
        private static void RemoveVanillaVisuals(GameObject item, Transform attach)
        {
            var remove = item.GetComponentsInChildren<Component>(true)
                .Where(c => c != null && (c is Renderer || c is MeshFilter || c is ParticleSystem || c is Light || c is LODGroup || (c is MonoBehaviour && c.transform != item.transform))).ToList();
            var ownedRoots = new HashSet<Transform>();
            // Each path from a removed component up to, but not including, attach or the root is
            // marked as removable.
            foreach (var original in remove) for (Transform t = original.transform; t != null && t != item.transform && t != attach; t = t.parent) ownedRoots.Add(t);
            var ordered = new List<Component>();
            while (remove.Count > 0)
            {
                var dependency = remove.FirstOrDefault(c => !remove.Any(other => other != c && Requires(other, c))) ?? throw new InvalidOperationException("Cyclic placeholder visual component dependencies");
                remove.Remove(dependency);
                ordered.Add(dependency);
            }
            foreach (var component in ordered) UnityEngine.Object.DestroyImmediate(component);
            // Reversing the parents-first order visits children before their parents, so a parent
            // emptied by deleting its children is removed in the same pass. A transform counts as
            // empty when Transform is its only component and it has no children.
            foreach (var t in item.GetComponentsInChildren<Transform>(true).Reverse())
                if (t != null && ownedRoots.Contains(t) && t.childCount == 0 && t.GetComponents<Component>().Length == 1) UnityEngine.Object.DestroyImmediate(t.gameObject);
        }
        /// <summary>
        /// Combines every mesh's bounds, transformed into frame's space, into one box. It returns
        /// false when no mesh is found.
        /// </summary>
        internal static bool BoundsIn(Transform root, Transform frame, out Bounds bounds)
        {
            bounds = default(Bounds);
            bool found = false;
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;
                Matrix4x4 matrix = frame.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                float[] values = new float[16];
                // The matrix is flattened in Unity's column-major index order.
                for (int i = 0; i < values.Length; i++) values[i] = matrix[i];
                Bounds source = filter.sharedMesh.bounds;
                float[] box = FocusReferenceNumbers.TransformBox(
                    new[] { source.center.x, source.center.y, source.center.z },
                    new[] { source.size.x, source.size.y, source.size.z }, values);
                // TransformBox's six values are read as min xyz followed by max xyz.
                var transformed = new Bounds(); transformed.SetMinMax(new Vector3(box[0], box[1], box[2]), new Vector3(box[3], box[4], box[5]));
                if (!found) bounds = transformed; else bounds.Encapsulate(transformed);
                found = true;
            }
            return found;
        }
        /// <summary>
        /// Example: "tw_focus fit Finewood 0 0.1 0 0 0 90" matches TW_StaffFinewood
        /// case-insensitively. When the scale argument is omitted, the current FitScale is kept.
        /// </summary>
        internal static string Fit(string[] args)
        {
            if (!StaffModelRules.TryFit(args, out string name, out Vector3 offset, out Vector3 rotation, out float? scale)) return "usage: tw_focus fit <Name> <dx> <dy> <dz> <rx> <ry> <rz> [positive scale]";
            var tier = SpellFocus.Tiers.FirstOrDefault(t => t.Prefab.Equals("TW_Staff" + name, StringComparison.OrdinalIgnoreCase));
            if (tier == null) return "Unknown staff name: " + name;
            var player = Player.m_localPlayer;
            // Tuning requires the local player to hold that staff in the right hand.
            if (player == null || player.m_rightItem?.m_dropPrefab?.name != tier.Prefab) return "Hold the " + tier.Name + " to tune its fit.";
            tier.FitOffset.Value = offset; tier.FitRotation.Value = rotation;
            if (scale.HasValue) tier.FitScale.Value = scale.Value;
            TWConfig.File.Save();
            // FindObjectsOfTypeAll also returns inactive instances, so hidden copies are updated
            // too.
            foreach (var fit in Resources.FindObjectsOfTypeAll<StaffModelFit>()) if (fit.Staff == tier.Prefab) fit.ApplyNow();
            foreach (var dropped in Resources.FindObjectsOfTypeAll<StaffDroppedVisual>()) dropped.Refresh();
            return tier.Name + " fit updated and saved.";
        }
    }

    /// <summary>
    /// Poses a staff clone under its parent. It aligns the model's up axis with the recorded long
    /// axis, applies the tier's fit rotation, compensates scale, and converts the fit offset into
    /// world units. The fields are serialized, so Instantiate carries them into item copies.
    /// </summary>
    internal sealed class StaffModelFit : MonoBehaviour
    {
        [SerializeField] private string _staff;
        [SerializeField] private Vector3 _axis;
        internal string Staff => _staff;
        internal void Init(string staff, Vector3 axis) { _staff = staff; _axis = axis; ApplyNow(); }
        private void LateUpdate() => ApplyNow();
        internal void ApplyNow()
        {
            var tier = StaffVisuals.Tier(_staff);
            var parent = transform.parent;
            // An axis shorter than about 0.7 counts as unset, including the zero default, so
            // nothing is applied.
            if (tier == null || parent == null || _axis.sqrMagnitude < 0.5f) return;
            if (!StaffModelRules.ValidFit(tier.FitOffset.Value, tier.FitRotation.Value, tier.FitScale.Value)) return;
            // FromToRotation turns model up onto the long axis first, then the configured Euler
            // rotation is applied on top in parent space.
            var rotation = Quaternion.Euler(tier.FitRotation.Value) * Quaternion.FromToRotation(Vector3.up, _axis);
            var world = parent.localToWorldMatrix;
            var x = world.MultiplyVector(rotation * Vector3.right);
            var y = world.MultiplyVector(rotation * Vector3.up);
            var z = world.MultiplyVector(rotation * Vector3.forward);
            var scale = new Vector3(world.MultiplyVector(Vector3.right).magnitude, world.MultiplyVector(Vector3.up).magnitude, world.MultiplyVector(Vector3.forward).magnitude);
            // A near-zero parent scale would make the divisions and compensation below blow up, so
            // the pose is left unchanged.
            if (Mathf.Min(x.magnitude, y.magnitude, z.magnitude, scale.x, scale.y, scale.z) < 0.000001f) return;
            transform.localRotation = rotation;
            transform.localScale = StaffModelRules.Compensation(x, y, z, tier.FitScale.Value);
            var offset = tier.FitOffset.Value;
            // Dividing by the parent's per-axis world scale keeps the offset in world metres. For
            // example, a parent scale of 2 with offset (0,0.1,0) gives a local position of
            // (0,0.05,0).
            transform.localPosition = new Vector3(offset.x / scale.x, offset.y / scale.y, offset.z / scale.z);
        }
    }
}
