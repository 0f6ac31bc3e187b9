using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TenthWorld.Core;

namespace TenthWorld.Features
{
    /// <summary>
    /// Keeps the local player's race cosmetics in step with the current gear: builds them once
    /// against the real head skeleton, and every frame checks whether Valheim just rebuilt the
    /// visuals (which recreates its bone list) or the race changed. The anchor mirrors the head
    /// bone's rotation relative to the animated visual, so the extra geometry follows the head.
    /// </summary>
    internal sealed class RaceLooksDriver : MonoBehaviour
    {
        private Player _player;
        private VisEquipment _vis;

        // Renderers of the ears, tusks, horns and part models.
        private readonly List<Renderer> _parts = new List<Renderer>();
        private readonly List<Renderer> _skinParts = new List<Renderer>();

        // Renderers of the dragon head, and the subset that makes up its crown.
        private readonly List<Renderer> _dragonRenderers = new List<Renderer>();
        private readonly HashSet<Renderer> _dragonCrown = new HashSet<Renderer>();
        private bool _dragonIsModel;

        // (renderer, material slot) pairs that take the race's skin tone.
        private readonly List<KeyValuePair<Renderer, int>> _modelSkinSlots =
            new List<KeyValuePair<Renderer, int>>();

        // The model index the current build was made for.
        private int _modelIndex = -1;

        // The mesh each part was built against, so an equip change can be caught.
        private Mesh _bodyMesh;
        private Material _bodyMaterial;

        // Objects created for the build, destroyed with it.
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        private readonly List<Renderer> _hiddenHair = new List<Renderer>();

        // A fully transparent texture: the stand-in for the scope textures of the body material.
        private static Texture2D _clear;

        // -1 forces a build on the first update.
        private int _version = -1;
        private string _note = "";
        private MaterialPropertyBlock _block;
        private RaceId _race = RaceId.None;
        private TieflingHorns _horns = TieflingHorns.None;
        private Transform _head;
        private Transform _visual;
        private Transform _anchor;
        private Vector3 _baseHeadScale;
        private Vector3 _baseHelmetScale;
        private Transform _helmetJoint;
        private bool _haveBase;

        // Renderers we turned off while a helmet is hidden, so they can come back.
        private readonly List<Renderer> _helmetRenderers = new List<Renderer>();
        private readonly List<ParticleSystem> _helmetParticles = new List<ParticleSystem>();

        // Points of the head mesh in the anchor's frame, used to seat the ears and horns on
        // the head's surface. Read once per build.
        private List<Vector3> _headPts;

        // One texel of head skin, so the procedural parts take the body's own skin colour.
        private Vector2 _skinUv;
        private GameObject _hiddenHelmet;
        private bool _lodDirty;

        private void Awake()
        {
            // Both are read from the same GameObject. If either is missing, Tick does nothing.
            _player = GetComponent<Player>();
            _vis = GetComponent<VisEquipment>();
        }

        private void LateUpdate()
        {
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                TWLog.Debug("[Races] race looks failed: " + e.Message);
                _note += "failed: " + e.Message + ". ";
                Teardown();
                // Marks the current settings as built, so a build that throws is not retried every
                // frame. Only a change of head, race, model, body mesh or settings version
                // triggers the next try.
                _version = RaceLooks.Version;
            }
        }

        private void Tick()
        {
            if (_player == null || _vis == null)
            {
                return;
            }

            // Put the body parts back on the original meshes before anything reads them.
            RaceBuild.Restore(_vis);

            Transform head = _vis.m_helmet != null ? _vis.m_helmet.parent : null;
            Transform visual = _player.m_visual != null ? _player.m_visual.transform : null;
            if (head == null || visual == null)
            {
                return;
            }

            RaceId race = RaceLooks.Enabled.Value ? RaceLooks.VisualRaceOf(_player) : RaceId.None;
            TieflingHorns horns =
                race == RaceId.Tiefling ? RaceLooks.HornsShownOf(_player) : TieflingHorns.None;

            // The game can swap the head bone under us (rebuild for equips, login); the model
            // index and body mesh/material are checked too.
            if (head != _head || visual != _visual || race != _race || horns != _horns ||
                _version != RaceLooks.Version ||
                _modelIndex != _vis.m_modelIndex ||
                _bodyMesh != (_vis.m_bodyModel != null ? _vis.m_bodyModel.sharedMesh : null) ||
                _bodyMaterial != (_vis.m_bodyModel != null ? _vis.m_bodyModel.sharedMaterial : null))
            {
                Teardown();
                _head = head;
                _visual = visual;
                _race = race;
                _horns = horns;
                _version = RaceLooks.Version;
                _modelIndex = _vis.m_modelIndex;
                _bodyMesh = _vis.m_bodyModel != null ? _vis.m_bodyModel.sharedMesh : null;
                _bodyMaterial = _vis.m_bodyModel != null ? _vis.m_bodyModel.sharedMaterial : null;
                // The base scales are read only after Teardown has put the old head and helmet
                // joint back to rest. Reading them first would bake the race scale into the base.
                _baseHeadScale = head.localScale;
                _haveBase = true;
                _helmetJoint = _vis.m_helmet;
                // _helmetJoint cannot be null here: head was taken from its parent and is
                // non-null.
                _baseHelmetScale = _helmetJoint.localScale;
                _note = "";
                Build();
                _lodDirty = true;
            }

            // Whether a helmet counts as covering the head, checked every frame.
            bool helmet = RaceLooks.HelmetCounts(_vis.m_currentHelmetItemHash != 0, SyncHelmet(race));
            bool coveringHead = RaceLooks.HideUnderHelmet.Value && helmet;
            foreach (Renderer part in _parts)
            {
                if (part != null)
                {
                    part.enabled = !coveringHead;
                }
            }

            // Each dragon head renderer is shown or hidden depending on the helmet and whether
            // it is part of the crown; any shown non-crown part means the head is replaced.
            bool headReplaced = false;
            foreach (Renderer renderer in _dragonRenderers)
            {
                if (renderer == null)
                {
                    continue;
                }

                bool crown = _dragonCrown.Contains(renderer);
                renderer.enabled = RaceLooks.DragonPartShown(
                    crown, _dragonIsModel, helmet,
                    RaceLooks.HideUnderHelmet.Value,
                    RaceLooks.DragonCrownUnderHelmet.Value);
                if (renderer.enabled && !crown)
                {
                    headReplaced = true;
                }
            }

            // The race head scale, and the human head size while the dragon head replaces it;
            // the helmet joint is scaled back so helmets keep their size.
            float headScale = RaceLooks.HeadScaleFor(race,
                RaceLooks.DwarfHeadScale.Value, RaceLooks.GnomeHeadScale.Value);
            float humanHead = headReplaced ? RaceLooks.HumanHeadSize.Value : 1f;
            if (_haveBase)
            {
                // Always computed from the base scale, never from the current one, so scaling does
                // not compound across frames. With a race scale of 1.1 and a human head size of
                // 0.8, the head is 0.88 of base and the helmet joint 1.25 of base, so a helmet
                // still ends up at 1.1.
                head.localScale = _baseHeadScale * headScale * humanHead;
                if (_helmetJoint != null)
                {
                    _helmetJoint.localScale = _baseHelmetScale / humanHead;
                }
            }

            // The anchor cancels the head bone's scale and keeps only the race head scale.
            if (_anchor != null)
            {
                // Only x is read, so the bone's scale is taken to be uniform. A bone scale of zero
                // would divide by zero, so the anchor keeps its last scale then.
                float boneScale = head.lossyScale.x;
                if (Mathf.Abs(boneScale) > 0.000001f)
                {
                    // Example: visual scale 1, race scale 1.1, bone at 0.88 after the human head
                    // shrink, giving an anchor at 1.1 / 0.88 = 1.25. The parts stay at 1.1 and are
                    // not shrunk along with the head.
                    _anchor.localScale = Vector3.one * (visual.lossyScale.x * headScale / boneScale);
                }
            }

            SetHairHidden(headReplaced);

            // A re-equip can reset the body's skin colour; put it back on our pieces and on any
            // skin slot of the models.
            if (_skinParts.Count > 0 || _modelSkinSlots.Count > 0)
            {
                SkinnedMeshRenderer body = _vis.m_bodyModel;
                if (body != null)
                {
                    // _block is reused only to read the body's block. The blocks written to our
                    // renderers are separate objects.
                    MaterialPropertyBlock mirror = _block ?? (_block = new MaterialPropertyBlock());
                    body.GetPropertyBlock(mirror, 0);
                    // Fallback order: the body's property block, then its shared material, then
                    // white.
                    Color skin = mirror.HasColor("_SkinColor")
                        ? mirror.GetColor("_SkinColor")
                        : body.sharedMaterial != null && body.sharedMaterial.HasProperty("_SkinColor")
                            ? body.sharedMaterial.GetColor("_SkinColor")
                            : Color.white;

                    if (_skinParts.Count > 0)
                    {
                        MaterialPropertyBlock fix = new MaterialPropertyBlock();
                        fix.SetColor("_SkinColor", skin);
                        foreach (Renderer renderer in _skinParts)
                        {
                            if (renderer != null)
                            {
                                renderer.SetPropertyBlock(fix);
                            }
                        }
                    }

                    foreach (KeyValuePair<Renderer, int> rule in _modelSkinSlots)
                    {
                        if (rule.Key != null)
                        {
                            MaterialPropertyBlock fix = new MaterialPropertyBlock();
                            fix.SetColor("_SkinColor", skin);
                            // Set per material slot, so slots of the same renderer that are not
                            // skin keep their own colour.
                            rule.Key.SetPropertyBlock(fix, rule.Value);
                        }
                    }
                }
            }

            // Runs after the head scale for this frame is set, so the LOD group sees the new size.
            if (_lodDirty)
            {
                _lodDirty = false;

                // The head scale changes the bounds the LOD group was set up with.
                _player.UpdateLodgroup();
            }

            // The race's body changes, applied after everything above.
            RaceBuild.Apply(_vis, _player, race);
        }

        private void OnDestroy()
        {
            Teardown();
        }

        private void Build()
        {
            LookParts look = RaceLooks.PartsFor(_race);
            if (look == LookParts.None)
            {
                return;
            }

            SkinnedMeshRenderer body = _vis.m_bodyModel;

            // A child of the head whose rotation undoes the head bone's bind rotation, so every
            // part below is built once, in the visual's frame, and follows the head from there.
            _anchor = new GameObject("tw_racelook").transform;
            _anchor.SetParent(_head, false);
            _anchor.localRotation = AnchorRotation(body);
            _owned.Add(_anchor.gameObject);

            _headPts = HeadPoints(body);
            _skinUv = SkinUv(body);

            // When a part model is used, it stands in for the procedural ears, tusks and horns.
            bool useModels = RacePartRules.UseModels(RaceLooks.RacePartsSource.Value) &&
                             BuildPartModel(body);

            if ((look & LookParts.Ears) != 0 && !useModels)
            {
                float length = RaceLooks.EarLength.Value *
                               (_race == RaceId.Gnome ? RaceLooks.GnomeEarScale.Value : 1f);

                // Seated on the head surface in the ear's direction, inset a little.
                const float inset = 0.018f;
                Pair(RaceMeshes.Ear(length),
                    Place(RaceLooks.EarDir, inset, new Vector3(0.065f, 0.09f, 0f)) + RaceLooks.EarNudge.Value,
                    RaceLooks.EarTilt.Value, body, null);
            }

            if ((look & LookParts.Tusks) != 0 && !useModels)
            {
                // With no head points, a fixed corner in the anchor's frame stands in.
                Vector3 corner = _headPts != null && _headPts.Count > 0
                    ? RaceLooks.MouthCorner(_headPts)
                    : new Vector3(0.022f, 0f, 0.09f);
                Pair(RaceMeshes.Tusk(RaceLooks.TuskLength.Value), corner + RaceLooks.TuskNudge.Value,
                    Vector3.zero, body, RaceLooks.TuskColor.Value);
            }

            if ((look & LookParts.Horns) != 0 && !useModels)
            {
                // Falls back to a stable hash of the name when the ID is 0, so the same player
                // always rolls the same horn style.
                long roller = _player.GetPlayerID() != 0L
                    ? _player.GetPlayerID()
                    : _player.GetPlayerName().GetStableHashCode();
                HornStyle horns = RaceLooks.HornStyleFor(_horns, RaceLooks.HornStyleSetting.Value, roller);
                _note += "horns: " + horns + ". ";

                // Seated on the head surface in the horn's direction, inset by 1 cm.
                Pair(RaceMeshes.Horn(horns, RaceLooks.HornLength.Value),
                    Place(RaceLooks.HornDir, 0.01f, new Vector3(0.04f, 0.17f, 0.06f)) + RaceLooks.HornNudge.Value,
                    RaceLooks.HornTilt.Value, body, RaceLooks.HornColor.Value);
            }

            if ((look & LookParts.DragonHead) != 0 && RaceLooks.DragonHead.Value)
            {
                if (!RaceLooks.UseModel(RaceLooks.DragonHeadSource.Value) || !BuildDragonModel())
                {
                    BuildDragonCut();
                }
            }
        }

        /// <summary>
        /// The race's part model instance, parented under the anchor. Returns false when there
        /// is no part prefab for the race, the model can't be loaded, or the body has no
        /// material, in which case the caller's procedural meshes stand in.
        /// </summary>
        private bool BuildPartModel(SkinnedMeshRenderer body)
        {
            string prefab = RacePartRules.Prefab(_race, _vis.m_modelIndex, _horns);
            if (prefab == null)
            {
                return false;
            }

            GameObject model = RaceLooks.PartModel(prefab);
            if (model == null || body == null || body.sharedMaterial == null)
            {
                return false;
            }

            GameObject instance = UnityEngine.Object.Instantiate(model, _anchor, false);
            _owned.Add(instance);

            // The same nudge and tilt settings the procedural parts use.
            Vector3 pos = RacePartRules.Skin(_race) ? RaceLooks.EarNudge.Value
                : _race == RaceId.HalfOrc ? RaceLooks.TuskNudge.Value : RaceLooks.HornNudge.Value;
            Vector3 tilt = RacePartRules.Skin(_race) ? RaceLooks.EarTilt.Value
                : _race == RaceId.HalfOrc ? Vector3.zero : RaceLooks.HornTilt.Value;
            instance.transform.localPosition = pos;
            instance.transform.localRotation = Quaternion.Euler(tilt);
            instance.transform.localScale = Vector3.one;
            // Includes inactive children. Everything takes the head's layer, so it renders and
            // culls with the head.
            foreach (Transform t in instance.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = _head.gameObject.layer;
            }

            // Skin-coloured parts use the body's own material; the others get a copy with the
            // race detail texture and a white skin colour.
            bool skin = RacePartRules.Skin(_race);
            // Skin parts share the body's own material, which is not added to _owned, so Teardown
            // never destroys it. The detail material is a copy and is owned.
            Material material = skin
                ? body.sharedMaterial
                : HeadMaterial(body.sharedMaterial,
                    RaceLooks.RaceTexture("RaceParts_Detail"), "race_detail");
            if (!skin && material.HasProperty("_SkinColor"))
            {
                material.SetColor("_SkinColor", Color.white);
            }

            foreach (Renderer renderer in instance.GetComponentsInChildren<Renderer>(true))
            {
                // every material slot gets the part's material
                int slots = Math.Max(1, renderer.sharedMaterials.Length);
                renderer.sharedMaterials = Enumerable.Repeat(material, slots).ToArray();
                _parts.Add(renderer);
                if (skin)
                {
                    for (int slot = 0; slot < slots; slot++)
                    {
                        _modelSkinSlots.Add(new KeyValuePair<Renderer, int>(renderer, slot));
                    }
                }
            }

            _note += "model part: " + prefab + ". ";
            return true;
        }

        /// <summary>
        /// The point on the head mesh in the given direction, moved inward by the inset.
        /// Without head points the fallback position stands in.
        /// </summary>
        private Vector3 Place(Vector3 dir, float inset, Vector3 fallback)
        {
            if (_headPts == null || _headPts.Count == 0)
            {
                return fallback;
            }

            // Pulled back along the direction, so the base of the part sinks into the head rather
            // than floating on it.
            return RaceLooks.SurfacePoint(_headPts, dir) - dir.normalized * inset;
        }

        /// <summary>
        /// The rotation the anchor needs so it is aligned with the visual: the inverse of the
        /// head bone's bind rotation, or, without a bind pose, of the head's current rotation
        /// relative to the visual.
        /// </summary>
        private Quaternion AnchorRotation(SkinnedMeshRenderer body)
        {
            Matrix4x4? bind = HeadBindInVisual(body);
            if (bind.HasValue)
            {
                // binds[bone].inverse is the bone's rest transform. Inverting its rotation lines
                // the anchor's axes up with the visual's at rest.
                return Quaternion.Inverse(bind.Value.rotation);
            }

            _note += "no bind pose for the head bone, anchor follows the current pose. ";
            // Without a bind pose, whatever pose the head has at build time is treated as rest.
            // Parts stay offset by that pose afterwards.
            return Quaternion.Inverse(_head.rotation) * _visual.rotation;
        }

        /// <summary>The head bone's rest pose expressed in visual space.</summary>
        private Matrix4x4? HeadBindInVisual(SkinnedMeshRenderer body)
        {
            if (body == null)
            {
                return null;
            }

            // bones and bindposes share the same index, so the position in body.bones picks the
            // bind pose.
            int bone = Array.IndexOf(body.bones, _head);
            Matrix4x4[] binds = body.sharedMesh != null ? body.sharedMesh.bindposes : null;
            if (bone < 0 || binds == null || bone >= binds.Length)
            {
                return null;
            }

            // Mesh space goes to world, then to visual space. The result is the head bone's rest
            // transform in the visual's frame.
            return _visual.worldToLocalMatrix * body.transform.localToWorldMatrix * binds[bone].inverse;
        }

        /// <summary>
        /// The head's vertices relative to the head bone's rest position, in visual space.
        /// A mesh we can't read gives null, and the parts keep their fallback positions.
        /// </summary>
        private List<Vector3> HeadPoints(SkinnedMeshRenderer body)
        {
            try
            {
                Mesh mesh = body != null ? body.sharedMesh : null;
                int bone = body != null ? Array.IndexOf(body.bones, _head) : -1;
                Matrix4x4? inVisual = HeadBindInVisual(body);
                if (mesh == null || !mesh.isReadable || bone < 0 || !inVisual.HasValue)
                {
                    _note += "head mesh not readable: parts use fallback positions. ";
                    return null;
                }

                Vector3[] verts = mesh.vertices;
                BoneWeight[] weights = mesh.boneWeights;
                Matrix4x4 skinXform = _visual.worldToLocalMatrix * body.transform.localToWorldMatrix;
                // The bone's rest position. Points are stored relative to it, so they are already
                // in the anchor's frame, apart from scale.
                Vector3 origin = inVisual.Value.GetColumn(3);
                var points = new List<Vector3>();
                for (int i = 0; i < verts.Length && i < weights.Length; i++)
                {
                    // Keeps vertices that are at least half bound to the head bone. SkinUv uses a
                    // stricter 0.95 to stay clear of the neck blend.
                    if (WeightOn(weights[i], bone) < 0.5f)
                    {
                        continue;
                    }

                    points.Add(skinXform.MultiplyPoint3x4(verts[i]) - origin);
                }

                _note += "head: " + points.Count + " vertices. ";
                return points;
            }
            catch (Exception e)
            {
                _note += "head points failed: " + e.Message + ". ";
                return null;
            }
        }

        /// <summary>
        /// Sums the up to four influences that name the bone: 0 means unbound and 1 means fully
        /// bound.
        /// </summary>
        private static float WeightOn(BoneWeight w, int bone)
        {
            return (w.boneIndex0 == bone ? w.weight0 : 0f) +
                   (w.boneIndex1 == bone ? w.weight1 : 0f) +
                   (w.boneIndex2 == bone ? w.weight2 : 0f) +
                   (w.boneIndex3 == bone ? w.weight3 : 0f);
        }

        private static float WeightOn(BoneWeight w, HashSet<int> bones)
        {
            return (bones.Contains(w.boneIndex0) ? w.weight0 : 0f) +
                   (bones.Contains(w.boneIndex1) ? w.weight1 : 0f) +
                   (bones.Contains(w.boneIndex2) ? w.weight2 : 0f) +
                   (bones.Contains(w.boneIndex3) ? w.weight3 : 0f);
        }

        /// <summary>
        /// The skin texel the procedural parts sample, so our meshes take the body's tone.
        /// Unless pinned by the SkinUv setting, it is the UV of the head vertex farthest to
        /// the side; without a readable mesh a default texel stands in.
        /// </summary>
        private Vector2 SkinUv(SkinnedMeshRenderer body)
        {
            Vector2 pinned = RaceLooks.SkinUv.Value;
            // A negative component means no texel is pinned, and the mesh is searched instead.
            if (pinned.x >= 0f && pinned.y >= 0f)
            {
                return pinned;
            }

            try
            {
                Mesh mesh = body != null ? body.sharedMesh : null;
                int bone = body != null ? Array.IndexOf(body.bones, _head) : -1;
                if (mesh != null && mesh.isReadable && bone >= 0)
                {
                    Vector3[] verts = mesh.vertices;
                    Vector2[] uvs = mesh.uv;
                    BoneWeight[] weights = mesh.boneWeights;
                    Matrix4x4 skinXform = _visual.worldToLocalMatrix * body.transform.localToWorldMatrix;
                    int best = -1;
                    float bestU = -1f;
                    for (int i = 0; i < verts.Length && i < weights.Length && i < uvs.Length; i++)
                    {
                        if (WeightOn(weights[i], bone) < 0.95f)
                        {
                            continue;
                        }

                        // Distance from the midline (x = 0) in visual space, so a vertex on either
                        // side counts.
                        float u = Mathf.Abs(skinXform.MultiplyPoint3x4(verts[i]).x);
                        if (u > bestU)
                        {
                            bestU = u;
                            best = i;
                        }
                    }

                    if (best >= 0)
                    {
                        return uvs[best];
                    }
                }
            }
            catch (Exception e)
            {
                _note += "skin uv failed: " + e.Message + ". ";
            }

            return new Vector2(0.46f, 0.84f);
        }

        private void Pair(ShapeData right, Vector3 pos, Vector3 tilt, SkinnedMeshRenderer body, Color? color)
        {
            // The left part is the right one mirrored across x.
            Part("R", right, pos, Quaternion.Euler(tilt), body, color);
            // Mirroring across x flips the turns about y and z: a tilt of (10, 20, 30) becomes
            // (10, -20, -30) on the left.
            Part("L", RaceMeshes.Mirror(right), new Vector3(-pos.x, pos.y, pos.z),
                Quaternion.Euler(tilt.x, -tilt.y, -tilt.z), body, color);
        }

        private void Part(string side, ShapeData shape, Vector3 pos, Quaternion rot,
            SkinnedMeshRenderer body, Color? color)
        {
            Mesh mesh = new Mesh { name = "tw_racelook_" + side };
            mesh.vertices = shape.Vertices;
            mesh.triangles = shape.Triangles;
            // Every vertex gets the same texel, so the whole part shows one flat skin colour.
            var uv = new Vector2[shape.Vertices.Length];
            for (int i = 0; i < uv.Length; i++)
            {
                uv[i] = _skinUv;
            }
            mesh.uv = uv;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            _owned.Add(mesh);

            GameObject go = new GameObject("tw_racelook_" + side,
                typeof(MeshFilter), typeof(MeshRenderer));
            go.layer = _head.gameObject.layer;
            go.transform.SetParent(_anchor, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.GetComponent<MeshFilter>().sharedMesh = mesh;

            MeshRenderer renderer = go.GetComponent<MeshRenderer>();
            // The body's material is shared, not copied. The per-renderer property block carries
            // the colour, so the body's material itself is never changed.
            renderer.sharedMaterial = body != null ? body.sharedMaterial : null;
            _parts.Add(renderer);

            // A null colour marks a skin part. Its _SkinColor is copied from the body every frame
            // instead of being set once here.
            if (color == null)
            {
                // Skin-coloured: the body renderer's _SkinColor is copied onto it every frame.
                _skinParts.Add(renderer);
                return;
            }

            MaterialPropertyBlock block = new MaterialPropertyBlock();
            block.SetColor("_SkinColor", color.Value);
            renderer.SetPropertyBlock(block);
        }

        /// <summary>
        /// Builds the dragon head from its model, under the anchor. Returns false when the
        /// model or the body material isn't available, leaving the procedural cut to build
        /// instead.
        /// </summary>
        private bool BuildDragonModel()
        {
            GameObject head = RaceLooks.DragonModel(out string why);
            if (head == null)
            {
                _note += why + ": using the vanilla cut. ";
                return false;
            }

            SkinnedMeshRenderer body = _vis.m_bodyModel;
            Material bodyMat = body != null && body.sharedMaterials.Length > 0
                ? body.sharedMaterials[0] : null;
            if (bodyMat == null)
            {
                _note += "no body material for the dragon head. ";
                return false;
            }

            // Skin slots use the body's own material and take the skin tone; the other slots
            // get a copy with the race's dragon head detail texture and a white skin colour.
            Material sourceMat = bodyMat;
            // skinMat holds the detail copy. Slots that SlotIsSkin marks as skin get the body's
            // material instead.
            Material skinMat = HeadMaterial(bodyMat,
                RaceLooks.RaceTexture("DragonbornHead_Detail"), "detail");
            if (skinMat.HasProperty("_SkinColor"))
            {
                skinMat.SetColor("_SkinColor", Color.white);
            }

            GameObject instance = UnityEngine.Object.Instantiate(head, _anchor, false);
            instance.name = "tw_dragonhead";
            _owned.Add(instance);

            instance.transform.localPosition = RaceLooks.DragonHeadNudge.Value;
            instance.transform.localRotation = Quaternion.Euler(RaceLooks.DragonHeadRotation.Value);
            instance.transform.localScale = Vector3.one * RaceLooks.DragonHeadSize.Value;
            foreach (Transform t in instance.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = _head.gameObject.layer;
            }

            // Renderers whose name holds "Crown" make up the crown.
            int triangles = 0;
            foreach (Renderer renderer in instance.GetComponentsInChildren<Renderer>(true))
            {
                // Matched case-insensitively, so "crown" or "CROWN" counts too.
                bool isCrown = renderer.name.IndexOf("Crown", StringComparison.OrdinalIgnoreCase) >= 0;
                int slots = Math.Max(1, renderer.sharedMaterials.Length);
                var mats = new Material[slots];
                for (int i = 0; i < slots; i++)
                {
                    bool skin = RaceLooks.SlotIsSkin(isCrown, i);
                    mats[i] = skin ? sourceMat : skinMat;
                    if (skin)
                    {
                        _modelSkinSlots.Add(new KeyValuePair<Renderer, int>(renderer, i));
                    }
                }
                renderer.sharedMaterials = mats;

                _dragonRenderers.Add(renderer);
                if (isCrown)
                {
                    _dragonCrown.Add(renderer);
                }

                var filter = renderer.GetComponent<MeshFilter>();
                if (filter != null && filter.sharedMesh != null)
                {
                    for (int s = 0; s < filter.sharedMesh.subMeshCount; s++)
                    {
                        // Index count divided by three gives triangles, so this count is for the
                        // log only.
                        triangles += (int)filter.sharedMesh.GetIndexCount(s) / 3;
                    }
                }
            }

            // Tells DragonPartShown that the crown and head come from the model rather than from
            // the cut.
            _dragonIsModel = true;
            _note += "dragon head: model, " + _dragonRenderers.Count + " renderers (" +
                     _dragonCrown.Count + " crown), " + triangles + " triangles, size " +
                     RaceLooks.DragonHeadSize.Value.ToString("0.00") + ". ";
            return true;
        }

        /// <summary>
        /// A copy of the given material with its main texture replaced, the chest and legs
        /// textures cleared to transparent and the bump and metal maps removed.
        /// </summary>
        private Material HeadMaterial(Material bodyMat, Texture tex, string what)
        {
            var material = new Material(bodyMat) { name = "tw_dragonhead_" + what };
            _owned.Add(material);
            if (tex != null)
            {
                material.mainTexture = tex;
            }
            else
            {
                _note += "no " + what + " texture in the race bundle. ";
            }

            // Created once and shared by every driver and build. HideAndDontSave and staying out
            // of _owned keep it alive through teardowns and scene loads.
            if (_clear == null)
            {
                _clear = new Texture2D(1, 1, TextureFormat.RGBA32, false)
                {
                    hideFlags = HideFlags.HideAndDontSave,
                    name = "tw_clear",
                };
                _clear.SetPixel(0, 0, Color.clear);
                _clear.Apply();
            }

            foreach (string scope in new[] { "_ChestTex", "_LegsTex" })
            {
                if (material.HasProperty(scope))
                {
                    material.SetTexture(scope, _clear);
                }
            }

            foreach (string bump in new[]
            {
                "_ChestBumpMap", "_LegsBumpMap", "_ChestMetal", "_LegsMetal", "_SkinBumpMap", "_BumpMap"
            })
            {
                if (material.HasProperty(bump))
                {
                    // Setting null removes the map from the copy. The body's own material is left
                    // alone.
                    material.SetTexture(bump, null);
                }
            }

            return material;
        }

        private void BuildDragonCut()
        {
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(RaceLooks.DragonPrefab.Value)
                : null;
            if (prefab == null)
            {
                _note += "dragon prefab '" + RaceLooks.DragonPrefab.Value + "' not found. ";
                return;
            }

            // Pick the first SkinnedMeshRenderer whose skeleton carries a head bone.
            SkinnedMeshRenderer best = null;
            int bestBone = -1;
            foreach (SkinnedMeshRenderer smr in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.sharedMesh == null)
                {
                    continue;
                }

                Transform[] smrBones = smr.bones;
                // Bones that are null go in as empty names. Depth is measured from the prefab
                // root.
                int bone = RaceLooks.PickHeadBone(smrBones.Select(b => b != null ? b.name : "").ToList(),
                    smrBones.Select(b => RaceLooks.Depth(b, prefab.transform)).ToList(), RaceLooks.DragonHeadBone.Value);
                if (bone >= 0)
                {
                    best = smr;
                    bestBone = bone;
                    // The first renderer with a head bone wins. Later renderers are not checked.
                    break;
                }
            }

            if (best == null)
            {
                _note += "no dragon mesh with a head bone (set DragonHeadBone; tw_racelook dump lists the bones). ";
                return;
            }

            Mesh mesh = best.sharedMesh;
            if (!mesh.isReadable)
            {
                // Without readable vertices there is nothing to cut the head from.
                _note += "the dragon mesh can't be read at runtime, so no Dragonborn head " +
                    "(it needs a modelled head). ";
                return;
            }

            Transform[] bones = best.bones;
            Matrix4x4[] binds = mesh.bindposes;
            Transform headBone = bones[bestBone];

            // Bones to cut: the head bone and its descendants; those named "jaw" are the jaw.
            var taken = new HashSet<int>();
            var jawSet = new HashSet<int>();
            Transform jawBone = null;
            for (int b = 0; b < bones.Length; b++)
            {
                Transform t = bones[b];
                if (t == null)
                {
                    continue;
                }

                if (t == headBone || t.IsChildOf(headBone))
                {
                    taken.Add(b);
                    // The first bone found with "jaw" in its name, in bone-array order, becomes
                    // the jaw bone.
                    if (t.name.ToLowerInvariant().Contains("jaw"))
                    {
                        jawSet.Add(b);
                        if (jawBone == null)
                        {
                            jawBone = t;
                        }
                    }
                }
            }

            // A jaw's own subtree counts as jaw too.
            foreach (int b in taken.ToList())
            {
                if (jawBone != null && bones[b] != jawBone && bones[b].IsChildOf(jawBone))
                {
                    jawSet.Add(b);
                }
            }

            // Mesh space -> prefab space (with the renderer's own scale and rotation).
            Matrix4x4 toHead = prefab.transform.worldToLocalMatrix * best.transform.localToWorldMatrix;
            Vector3[] src = mesh.vertices;
            var local = new Vector3[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                local[i] = toHead.MultiplyPoint3x4(src[i]);
            }

            BoneWeight[] weights = mesh.boneWeights;
            var inHead = new float[src.Length];
            var inJaw = new float[src.Length];
            // Vertices past the end of the weights array keep 0 and count as neither head nor jaw.
            for (int i = 0; i < src.Length && i < weights.Length; i++)
            {
                inHead[i] = WeightOn(weights[i], taken);
                inJaw[i] = WeightOn(weights[i], jawSet);
            }

            Vector3 headOrigin = (toHead * binds[bestBone].inverse).GetColumn(3);
            int jawIndex = jawBone != null ? Array.IndexOf(bones, jawBone) : -1;
            // The jaw bone's rest position marks the mouth. Without a jaw, the head origin stands
            // in.
            Vector3 mouth = jawIndex >= 0
                ? (Vector3)(toHead * binds[jawIndex].inverse).GetColumn(3)
                : headOrigin;

            var subIndices = new List<int[]>();
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                subIndices.Add(mesh.GetTriangles(s));
            }

            HeadMeshData data = RaceLooks.CutHead(local, mesh.uv, subIndices, inHead, inJaw,
                headOrigin, mouth, 0.3f, RaceLooks.DragonSpikeTrim.Value,
                RaceLooks.DragonJawClose.Value);
            if (data.Vertices.Length == 0)
            {
                _note += "no dragon head vertices on " + headBone.name + ". ";
                return;
            }

            bool skinHead = RaceLooks.DragonHeadSkin.Value;
            var headMesh = new Mesh { name = "tw_dragonhead" };
            // Beyond 65535 vertices a 16-bit index cannot address them all. The format must be set
            // before the vertices and triangles are assigned.
            if (data.Vertices.Length > 65000)
            {
                headMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }

            headMesh.vertices = data.Vertices;
            // A skin head samples one texel everywhere and needs one submesh, because it takes a
            // single material.
            headMesh.uv = skinHead
                ? Enumerable.Repeat(_skinUv, data.Vertices.Length).ToArray()
                : data.Uv;
            if (skinHead)
            {
                // One submesh for the body-skin material.
                headMesh.triangles = data.SubTriangles.SelectMany(t => t).ToArray();
            }
            else
            {
                headMesh.subMeshCount = data.SubTriangles.Count;
                for (int s = 0; s < data.SubTriangles.Count; s++)
                {
                    headMesh.SetTriangles(data.SubTriangles[s], s);
                }
            }

            headMesh.RecalculateNormals();
            headMesh.RecalculateBounds();
            _owned.Add(headMesh);

            // Scaled to the configured head length and seated on the neck.
            float fit = RaceLooks.FitScale(data.Length, RaceLooks.DragonHeadLength.Value) * RaceLooks.DragonHeadSize.Value;
            var go = new GameObject("tw_dragonhead", typeof(MeshFilter), typeof(MeshRenderer));
            go.layer = _head.gameObject.layer;
            go.transform.SetParent(_anchor, false);
            go.transform.localPosition = RaceLooks.SeatOnNeck(data.Vertices, fit, 0.07f, 0.035f) +
                                         RaceLooks.DragonHeadNudge.Value;
            go.transform.localRotation = Quaternion.Euler(RaceLooks.DragonHeadRotation.Value);
            go.transform.localScale = Vector3.one * fit;
            go.GetComponent<MeshFilter>().sharedMesh = headMesh;

            var renderer = go.GetComponent<MeshRenderer>();
            Material[] mats = best.sharedMaterials;
            if (skinHead)
            {
                renderer.sharedMaterial = _vis.m_bodyModel != null ? _vis.m_bodyModel.sharedMaterial : null;
                _skinParts.Add(renderer);
            }
            else
            {
                // One material per submesh. Extra submeshes reuse the prefab's last material, and
                // a prefab with none gives null.
                renderer.sharedMaterials = Enumerable.Range(0, headMesh.subMeshCount)
                    .Select(s => mats.Length > 0 ? mats[Math.Min(s, mats.Length - 1)] : null)
                    .ToArray();
            }

            // Only a tint other than white is set, so the default leaves the prefab material's own
            // _Color in effect.
            if (!skinHead && RaceLooks.DragonHeadTint.Value != Color.white)
            {
                var tint = new MaterialPropertyBlock();
                tint.SetColor("_Color", RaceLooks.DragonHeadTint.Value);
                renderer.SetPropertyBlock(tint);
            }

            _dragonRenderers.Add(renderer);
            int total = data.SubTriangles.Sum(t => t.Length) / 3;
            _note += "dragon head: " + data.Vertices.Length + " verts, " + total +
                     " triangles from " + headBone.name +
                     (jawBone != null ? "+" + jawBone.name : "") + ", length " +
                     data.Length.ToString("0.00") + " m -> scale " + fit.ToString("0.000") + ". ";
        }

        /// <summary>
        /// Turns the hair and beard renderers off while the dragon head is on. The renderers
        /// are toggled rather than destroyed, so the game's own bookkeeping stays intact and
        /// the hair comes back unchanged.
        /// </summary>
        private void SetHairHidden(bool hidden)
        {
            if (hidden)
            {
                // Runs every frame while hidden. Only enabled renderers are collected, so hair the
                // game re-creates or re-enables is hidden again and later restored.
                GameObject[] instances = { _vis.m_hairItemInstance, _vis.m_beardItemInstance };
                foreach (GameObject go in instances)
                {
                    if (go == null)
                    {
                        continue;
                    }

                    foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>())
                    {
                        if (renderer.enabled)
                        {
                            renderer.enabled = false;
                            _hiddenHair.Add(renderer);
                        }
                    }
                }
            }
            else if (_hiddenHair.Count > 0)
            {
                foreach (Renderer renderer in _hiddenHair)
                {
                    if (renderer != null)
                    {
                        renderer.enabled = true;
                    }
                }

                _hiddenHair.Clear();
            }
        }

        /// <summary>
        /// Hides the equipped helmet when the race calls for it, or puts it back when it no
        /// longer does. Returns whether a helmet is hidden this frame.
        /// </summary>
        internal bool SyncHelmet(RaceId race)
        {
            // The config entry may be null, and then null is passed on.
            GameObject helmet = _vis != null && RaceLooks.HidesHelmet(race, RaceLooks.DragonbornHelmetVisual?.Value)
                ? _vis.m_helmetItemInstance
                : null;
            // Acts only when the target changes. The old helmet is restored before a new one is
            // hidden.
            if (helmet != _hiddenHelmet)
            {
                RestoreHelmet();
                if (helmet != null)
                {
                    HideHelmet(helmet);
                }
            }

            // True only while the equipped helmet is actually hidden.
            return helmet != null && _hiddenHelmet != null;
        }

        /// <summary>
        /// Runs the helmet swap for the player's current equipment, right now.
        /// </summary>
        internal void SyncHelmetNow()
        {
            if (_player == null || _vis == null)
            {
                return;
            }

            SyncHelmet(RaceLooks.Enabled.Value ? RaceLooks.VisualRaceOf(_player) : RaceId.None);
        }

        private void HideHelmet(GameObject instance)
        {
            _hiddenHelmet = instance;
            foreach (Renderer renderer in instance.GetComponentsInChildren<Renderer>(true))
            {
                // Only renderers that were on are recorded, so restoring never turns on ones the
                // helmet had off.
                if (renderer.enabled)
                {
                    renderer.enabled = false;
                    _helmetRenderers.Add(renderer);
                }
            }

            // Particle emitters on the helmet would keep showing on their own.
            foreach (ParticleSystem ps in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                var emission = ps.emission;
                if (emission.enabled)
                {
                    emission.enabled = false;
                    _helmetParticles.Add(ps);
                }
            }
        }

        private void RestoreHelmet()
        {
            // Renderers are turned back on only if the same instance is still equipped. Otherwise
            // the lists are just cleared.
            if (_hiddenHelmet != null && _vis != null && _hiddenHelmet == _vis.m_helmetItemInstance)
            {
                foreach (Renderer renderer in _helmetRenderers)
                {
                    if (renderer != null)
                    {
                        renderer.enabled = true;
                    }
                }

                foreach (ParticleSystem ps in _helmetParticles)
                {
                    if (ps != null)
                    {
                        var emission = ps.emission;
                        emission.enabled = true;
                    }
                }
            }

            _hiddenHelmet = null;
            _helmetRenderers.Clear();
            _helmetParticles.Clear();
        }

        /// <summary>Whether the head bone is currently scaled away from its rest size.</summary>
        internal bool ScalesHead => _haveBase && _head != null &&
                                     (_head.localScale - _baseHeadScale).sqrMagnitude > 0.00000001f;

        internal string Describe()
        {
            return "race " + _race + ", parts " + RaceLooks.PartsFor(_race) +
                   ", head bone " + (_head != null ? _head.name : "?") +
                   ", helmet " + (_vis != null && _vis.m_currentHelmetItemHash != 0) +
                   (_hiddenHelmet != null ? " (hidden, " + _helmetRenderers.Count + " renderers off)" : "") +
                   ". " + _note;
        }

        /// <summary>
        /// Undoes everything the build changed: body meshes, hidden helmet, hidden hair, head and
        /// helmet scales. Created objects are destroyed last. _head, _race and the other compared
        /// fields are kept, so the next tick's change check still works.
        /// </summary>
        private void Teardown()
        {
            // The body meshes go back first; the next pass rebuilds everything from the originals.
            RaceBuild.Restore(_vis);
            RestoreHelmet();
            SetHairHidden(false);
            if (_head != null && _haveBase)
            {
                _head.localScale = _baseHeadScale;
            }

            if (_helmetJoint != null && _haveBase)
            {
                _helmetJoint.localScale = _baseHelmetScale;
            }

            _haveBase = false;
            _helmetJoint = null;

            foreach (UnityEngine.Object owned in _owned)
            {
                if (owned != null)
                {
                    // DestroyImmediate rather than Destroy, so the old anchor and parts are gone
                    // before Build makes new ones in the same tick.
                    UnityEngine.Object.DestroyImmediate(owned);
                }
            }

            // The LOD refresh is queued only when something had been built, so tearing down an
            // empty build does not refresh it.
            bool hadParts = _owned.Count > 0;
            _owned.Clear();
            _parts.Clear();
            _skinParts.Clear();
            _dragonRenderers.Clear();
            _dragonCrown.Clear();
            _dragonIsModel = false;
            _modelSkinSlots.Clear();
            // The anchor was destroyed with _owned. Clearing it stops the tick from scaling a
            // destroyed transform.
            _anchor = null;
            _headPts = null;

            // The head scale was reset, so the LOD group's bounds are refreshed on the next tick.
            if (hadParts)
            {
                _lodDirty = true;
            }
        }
    }
}
