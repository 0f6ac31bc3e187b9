using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.Features
{
    /// <summary>
    /// Race looks on player bodies: the settings the driver reads, the rules it asks (which race a
    /// body shows, which parts it gets, how helmets and the dragon head get along), the head
    /// geometry, the race bundle's models and textures, and the tw_racelook command.
    /// </summary>
    internal static class RaceLooks
    {
        private const string Section = "Races";

        // The optional race bundle, next to the plugin: part models, the Dragonborn head model and
        // their detail textures.
        internal const string BundleName = "tenthworld_races";
        internal const string DragonAsset = "DragonbornHead";

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> HideUnderHelmet;
        internal static ConfigEntry<bool> DragonCrownUnderHelmet;
        internal static ConfigEntry<bool> DragonHead;
        internal static ConfigEntry<bool> DragonHeadSkin;
        internal static ConfigEntry<bool> DragonbornHelmetVisual;
        internal static ConfigEntry<float> DwarfHeadScale;
        internal static ConfigEntry<float> GnomeHeadScale;
        internal static ConfigEntry<float> HumanHeadSize;
        internal static ConfigEntry<float> EarLength;
        internal static ConfigEntry<float> GnomeEarScale;
        internal static ConfigEntry<float> TuskLength;
        internal static ConfigEntry<float> HornLength;
        internal static ConfigEntry<float> DragonHeadSize;
        internal static ConfigEntry<float> DragonSpikeTrim;
        internal static ConfigEntry<float> DragonJawClose;
        internal static ConfigEntry<float> DragonHeadLength;
        internal static ConfigEntry<string> RacePartsSource;
        internal static ConfigEntry<string> HornStyleSetting;
        internal static ConfigEntry<string> DragonHeadSource;
        internal static ConfigEntry<string> DragonPrefab;
        internal static ConfigEntry<string> DragonHeadBone;
        internal static ConfigEntry<Vector3> EarNudge;
        internal static ConfigEntry<Vector3> EarTilt;
        internal static ConfigEntry<Vector3> TuskNudge;
        internal static ConfigEntry<Vector3> HornNudge;
        internal static ConfigEntry<Vector3> HornTilt;
        internal static ConfigEntry<Vector3> DragonHeadNudge;
        internal static ConfigEntry<Vector3> DragonHeadRotation;
        internal static ConfigEntry<Color> TuskColor;
        internal static ConfigEntry<Color> HornColor;
        internal static ConfigEntry<Color> DragonHeadTint;
        internal static ConfigEntry<Vector2> SkinUv;

        // Bumped whenever one of the settings above changes (and by the previews), so every
        // driver tears down and rebuilds on its next update.
        internal static int Version;

        // The race the local player is shown as while a preview runs (tw_racelook preview, the
        // build preview); null shows the character's own race. Never saved.
        internal static RaceId? Preview;

        // Directions from the head joint, in the anchor's frame (+x the character's right, +y up,
        // +z forward), along which the right ear and horn are seated on the head's surface. They
        // point at the fallback seats the driver uses without head points.
        internal static readonly Vector3 EarDir = new Vector3(0.065f, 0.09f, 0f).normalized;
        internal static readonly Vector3 HornDir = new Vector3(0.04f, 0.17f, 0.06f).normalized;

        // The right mouth corner's direction from the head joint, towards the driver's fallback
        // corner.
        private static readonly Vector3 MouthDir = new Vector3(0.022f, 0f, 0.09f).normalized;

        // How far from the ray a head point may lie and still count as where the ray leaves the
        // head, in metres.
        private const float RayRadius = 0.025f;

        private static readonly List<ConfigEntryBase> Entries = new List<ConfigEntryBase>();
        private static AssetBundle _bundle;
        private static bool _bundleTried;
        private static readonly Dictionary<string, UnityEngine.Object> Assets =
            new Dictionary<string, UnityEngine.Object>();

        private const string Usage =
            "usage: tw_racelook [preview <Race>|preview off|build <Elf|HalfElf> <shoulders> <torso> <arms> <legs> <neck>|build off|dump|exportmesh]";

        internal static void Init()
        {
            Enabled = Bind("EnableRaceLooks", true,
                "Race looks on player bodies: Elf, Half-Elf and Gnome ears, Half-Orc tusks, Tiefling horns, the Dragonborn head and the Dwarf and Gnome head sizes.");
            HideUnderHelmet = Bind("HideUnderHelmet", true,
                "Hide ears, tusks, horns and the Dragonborn crown while a helmet covers the head.");
            DragonCrownUnderHelmet = Bind("DragonCrownUnderHelmet", false,
                "Keep the Dragonborn crown (and a head cut from the dragon, which carries its own spikes) visible under a helmet.");
            DragonHead = Bind("DragonHead", true,
                "Give Dragonborn a dragon head in place of the human one.");
            DragonHeadSkin = Bind("DragonHeadSkin", false,
                "Paint a head cut from the dragon in the body's skin colour instead of the dragon's own materials.");
            DragonbornHelmetVisual = Bind("DragonbornHelmetVisual", true,
                "Show helmets on Dragonborn. Off hides the helmet model (it still counts as worn) so the dragon head stays in view.");
            DwarfHeadScale = Bind("DwarfHeadScale", 1.08f,
                "Dwarf head size, on top of the race height.", new AcceptableValueRange<float>(0.5f, 2f));
            GnomeHeadScale = Bind("GnomeHeadScale", 1.15f,
                "Gnome head size, on top of the race height.", new AcceptableValueRange<float>(0.5f, 2f));
            HumanHeadSize = Bind("HumanHeadSize", 0.8f,
                "Size of the human head left under the Dragonborn head, so it does not show through. Helmets keep their size.",
                new AcceptableValueRange<float>(0.1f, 1f));
            EarLength = Bind("EarLength", 0.095f,
                "Length of the pointed ears, metres.", new AcceptableValueRange<float>(0.02f, 0.3f));
            GnomeEarScale = Bind("GnomeEarScale", 0.8f,
                "Gnome ears relative to EarLength.", new AcceptableValueRange<float>(0.2f, 2f));
            TuskLength = Bind("TuskLength", 0.04f,
                "Length of the Half-Orc tusks, metres.", new AcceptableValueRange<float>(0.01f, 0.15f));
            HornLength = Bind("HornLength", 0.12f,
                "Length of the Tiefling horns, metres.", new AcceptableValueRange<float>(0.03f, 0.4f));
            DragonHeadSize = Bind("DragonHeadSize", 1f,
                "Size of the Dragonborn head (model or cut).", new AcceptableValueRange<float>(0.2f, 3f));
            DragonSpikeTrim = Bind("DragonSpikeTrim", 0.3f,
                "How much of the spikes behind a head cut from the dragon is trimmed away: 0 keeps them whole.",
                new AcceptableValueRange<float>(0f, 0.9f));
            DragonJawClose = Bind("DragonJawClose", 10f,
                "Degrees the jaw of a head cut from the dragon is turned shut about its hinge.",
                new AcceptableValueRange<float>(0f, 60f));
            DragonHeadLength = Bind("DragonHeadLength", 0.34f,
                "Length of a head cut from the dragon, front to back, metres (before DragonHeadSize).",
                new AcceptableValueRange<float>(0.1f, 1f));
            RacePartsSource = Bind("RacePartsSource", "Models",
                "Models: the race bundle's ear, tusk and horn models where it has them. Code: always the procedural parts.",
                new AcceptableValueList<string>("Models", "Code"));
            HornStyleSetting = Bind("HornStyle", "Auto",
                "Tiefling horn shape. Auto follows each character's horn pick (Curled gives ram horns, Pointed rolls a pointed shape per player); a style name forces it on every Tiefling.",
                new AcceptableValueList<string>(new[] { "Auto" }.Concat(Enum.GetNames(typeof(HornStyle))).ToArray()));
            DragonHeadSource = Bind("DragonHeadSource", "Model",
                "Model: the race bundle's Dragonborn head, falling back to the cut when it is missing. Cut: always the head cut from the DragonPrefab.",
                new AcceptableValueList<string>("Model", "Cut"));
            DragonPrefab = Bind("DragonPrefab", "Dragon",
                "Game prefab the Dragonborn head is cut from.");
            DragonHeadBone = Bind("DragonHeadBone", "",
                "Head bone of the DragonPrefab to cut at. Empty picks the shallowest bone named 'head' ('tw_racelook dump' lists the bones).");
            EarNudge = Bind("EarNudge", Vector3.zero, "Offset of the right ear (the left one mirrors it), metres.");
            EarTilt = Bind("EarTilt", Vector3.zero, "Turn of the right ear (the left one mirrors it), degrees.");
            TuskNudge = Bind("TuskNudge", Vector3.zero, "Offset of the right tusk (the left one mirrors it), metres.");
            HornNudge = Bind("HornNudge", Vector3.zero, "Offset of the right horn (the left one mirrors it), metres.");
            HornTilt = Bind("HornTilt", Vector3.zero, "Turn of the right horn (the left one mirrors it), degrees.");
            DragonHeadNudge = Bind("DragonHeadNudge", Vector3.zero, "Offset of the Dragonborn head, metres.");
            DragonHeadRotation = Bind("DragonHeadRotation", Vector3.zero, "Turn of the Dragonborn head, degrees.");
            TuskColor = Bind("TuskColor", new Color(0.92f, 0.88f, 0.76f), "Colour of the Half-Orc tusks.");
            HornColor = Bind("HornColor", new Color(0.22f, 0.16f, 0.14f), "Colour of the procedural Tiefling horns.");
            DragonHeadTint = Bind("DragonHeadTint", Color.white,
                "Tint of a head cut from the dragon (white keeps the dragon's own colour).");
            SkinUv = Bind("SkinUv", new Vector2(-1f, -1f),
                "Body texture point the procedural parts take their skin colour from. Negative: the head's outermost point.");

            // Any change to one of these entries makes every driver rebuild.
            TWConfig.File.SettingChanged += (_, e) =>
            {
                if (Entries.Contains(e.ChangedSetting))
                {
                    Version++;
                }
            };

            CommandManager.Instance.AddConsoleCommand(new TwCommand("tw_racelook",
                "tw_racelook: what the race looks built on your character. 'preview <Race>' shows you as another race (local only, 'preview off' ends it), " +
                "'build <Elf|HalfElf> <shoulders> <torso> <arms> <legs> <neck>' previews an Elf build ('build off'), 'dump' also lists the body and dragon bones, " +
                "'exportmesh' writes the body models as .obj files.",
                false, Command, () => new List<string> { "preview", "build", "dump", "exportmesh" }));
        }

        private static ConfigEntry<T> Bind<T>(string key, T value, string description,
            AcceptableValueBase range = null)
        {
            // Looks are each player's own view, so the entries are not synced from the server.
            ConfigEntry<T> entry = TWConfig.Bind(Section, key, value, description, range, false);
            Entries.Add(entry);
            return entry;
        }

        // ---------------- rules ----------------

        /// <summary>
        /// The race a body is shown as: the local player's preview, the creator's pick for the
        /// menu's preview player, otherwise the character's race (the record for the local
        /// player, the ZDO for others).
        /// </summary>
        internal static RaceId VisualRaceOf(Player player)
        {
            if (player != null && player == Player.m_localPlayer && Preview.HasValue)
            {
                return Preview.Value;
            }

            RaceId? menu = RaceCreator.MenuRaceOf(player);
            return menu ?? CharacterApi.RaceOf(player);
        }

        /// <summary>The horns a Tiefling body shows: the creator's pick in the menu, else the
        /// character's own.</summary>
        internal static TieflingHorns HornsShownOf(Player player)
        {
            TieflingHorns? menu = RaceCreator.MenuHornsOf(player);
            return menu ?? CharacterApi.HornsOf(player);
        }

        /// <summary>
        /// Whether a worn helmet covers the head: a helmet that the race hides (synced) does not.
        /// </summary>
        internal static bool HelmetCounts(bool wearingHelmet, bool synced)
        {
            return wearingHelmet && !synced;
        }

        /// <summary>
        /// Whether one dragon head renderer shows. Without a covering helmet, or when parts stay
        /// under helmets, everything shows. Under a helmet the crown goes unless it is kept; a
        /// model's head stays. A head cut from the dragon is one piece with its spikes, so it
        /// goes as the crown does.
        /// </summary>
        internal static bool DragonPartShown(bool crown, bool isModel, bool helmet, bool hideUnderHelmet,
            bool crownUnderHelmet)
        {
            if (!helmet || !hideUnderHelmet)
            {
                return true;
            }

            if (crown || !isModel)
            {
                return crownUnderHelmet;
            }

            return true;
        }

        /// <summary>The race's head scale: the Dwarf and Gnome settings, 1 for every other race.</summary>
        internal static float HeadScaleFor(RaceId race, float dwarfScale, float gnomeScale)
        {
            switch (race)
            {
                case RaceId.Dwarf:
                    return dwarfScale;
                case RaceId.Gnome:
                    return gnomeScale;
                default:
                    return 1f;
            }
        }

        /// <summary>The parts a race gets on its head.</summary>
        internal static LookParts PartsFor(RaceId race)
        {
            switch (race)
            {
                case RaceId.Elf:
                case RaceId.HalfElf:
                case RaceId.Gnome:
                    return LookParts.Ears;
                case RaceId.HalfOrc:
                    return LookParts.Tusks;
                case RaceId.Tiefling:
                    return LookParts.Horns;
                case RaceId.Dragonborn:
                    return LookParts.DragonHead;
                default:
                    return LookParts.None;
            }
        }

        /// <summary>
        /// The procedural horn shape. A style named in the setting is forced on every Tiefling.
        /// Otherwise Curled horns are ram horns, Pointed horns roll among the other shapes, and
        /// horns never picked roll among all of them; the roll comes from the roller, so a player
        /// always gets the same shape.
        /// </summary>
        internal static HornStyle HornStyleFor(TieflingHorns horns, string setting, long roller)
        {
            if (Enum.TryParse(setting, true, out HornStyle forced))
            {
                return forced;
            }

            if (horns == TieflingHorns.Curled)
            {
                return HornStyle.Ram;
            }

            HornStyle[] styles = ((HornStyle[])Enum.GetValues(typeof(HornStyle)))
                .Where(s => horns != TieflingHorns.Pointed || s != HornStyle.Ram)
                .ToArray();
            // The remainder is below the count in size, so Abs cannot overflow.
            return styles[(int)Math.Abs(roller % styles.Length)];
        }

        /// <summary>Any dragon head source other than "Cut" uses the bundled model.</summary>
        internal static bool UseModel(string source)
        {
            return !string.Equals(source, "Cut", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Which material slots of a dragon head model take the skin tone: the first
        /// slot of the head; the crown keeps its detail texture.</summary>
        internal static bool SlotIsSkin(bool isCrown, int slot)
        {
            return !isCrown && slot == 0;
        }

        /// <summary>
        /// Whether the race hides the helmet model: only Dragonborn, and only when the helmet
        /// visual is turned off. An unbound setting (null) keeps helmets.
        /// </summary>
        internal static bool HidesHelmet(RaceId race, bool? dragonbornHelmetVisual)
        {
            return race == RaceId.Dragonborn && dragonbornHelmetVisual == false;
        }

        /// <summary>The scale that brings a length to the target length; 1 for no length.</summary>
        internal static float FitScale(float length, float targetLength)
        {
            return length > 0.0001f ? targetLength / length : 1f;
        }

        /// <summary>
        /// The head bone among a skeleton's bones: the one named as preferred (any case), or,
        /// with no preference, the shallowest bone whose name holds "head". Bones outside the
        /// prefab (depth -1) are skipped. -1 when there is none.
        /// </summary>
        internal static int PickHeadBone(List<string> boneNames, List<int> depths, string preferred)
        {
            if (!string.IsNullOrEmpty(preferred))
            {
                return boneNames.FindIndex(n => string.Equals(n, preferred, StringComparison.OrdinalIgnoreCase));
            }

            int best = -1;
            for (int i = 0; i < boneNames.Count; i++)
            {
                if (depths[i] < 0 || boneNames[i].IndexOf("head", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                // The first of equally deep bones is kept.
                if (best < 0 || depths[i] < depths[best])
                {
                    best = i;
                }
            }

            return best;
        }

        /// <summary>Parent steps from the bone up to the root: 0 for the root itself, -1 for a
        /// null bone or one outside the root.</summary>
        internal static int Depth(Transform bone, Transform root)
        {
            int depth = 0;
            for (Transform t = bone; t != null; t = t.parent)
            {
                if (t == root)
                {
                    return depth;
                }

                depth++;
            }

            return -1;
        }

        // ---------------- geometry ----------------

        /// <summary>The right mouth corner on the head's surface, where a tusk is seated.</summary>
        internal static Vector3 MouthCorner(List<Vector3> headPoints)
        {
            return SurfacePoint(headPoints, MouthDir);
        }

        /// <summary>
        /// Where a ray from the head joint in the given direction leaves the head: the farthest
        /// head point along the ray among those within a few centimetres of it, projected onto
        /// the ray. With no point near the ray, the head's farthest extent in that direction.
        /// </summary>
        internal static Vector3 SurfacePoint(List<Vector3> headPoints, Vector3 dir)
        {
            Vector3 d = dir.normalized;
            float surface = -1f;
            float extent = 0f;
            foreach (Vector3 p in headPoints)
            {
                float along = Vector3.Dot(p, d);
                extent = Mathf.Max(extent, along);
                if (along <= 0f || along <= surface)
                {
                    continue;
                }

                if ((p - d * along).sqrMagnitude <= RayRadius * RayRadius)
                {
                    surface = along;
                }
            }

            return d * (surface > 0f ? surface : extent);
        }

        /// <summary>
        /// Cuts the head out of a skinned mesh (vertices already in the prefab's space). The
        /// jaw's vertices are turned shut about the mouth (the jaw hinge) by jawClose degrees,
        /// weighted by how much they follow the jaw; the triangles whose three corners are at
        /// least threshold on the head bones are kept, submesh by submesh; the kept points behind
        /// the head joint that reach farther than (1 - spikeTrim) of the farthest one are pulled
        /// back to that reach. The vertices come out relative to the head joint; Length is the
        /// head's front-to-back size.
        /// </summary>
        internal static HeadMeshData CutHead(Vector3[] local, Vector2[] uv, List<int[]> subIndices, float[] inHead,
            float[] inJaw, Vector3 headOrigin, Vector3 mouth, float threshold, float spikeTrim, float jawClose)
        {
            var map = new int[local.Length];
            for (int i = 0; i < map.Length; i++)
            {
                map[i] = -1;
            }

            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var subTriangles = new List<int[]>();
            foreach (int[] indices in subIndices)
            {
                var kept = new List<int>();
                for (int t = 0; t + 2 < indices.Length; t += 3)
                {
                    if (inHead[indices[t]] < threshold || inHead[indices[t + 1]] < threshold ||
                        inHead[indices[t + 2]] < threshold)
                    {
                        continue;
                    }

                    for (int c = 0; c < 3; c++)
                    {
                        int v = indices[t + c];
                        if (map[v] < 0)
                        {
                            map[v] = vertices.Count;
                            vertices.Add(CloseJaw(local[v], mouth, jawClose * inJaw[v]));
                            // A mesh without UVs gives every vertex the texture's corner.
                            uvs.Add(v < uv.Length ? uv[v] : Vector2.zero);
                        }

                        kept.Add(map[v]);
                    }
                }

                // Every submesh stays, empty or not, so the submesh index still picks the prefab's
                // material for it.
                subTriangles.Add(kept.ToArray());
            }

            // Spike trim: only points behind the head joint, so the snout keeps its length.
            float reach = 0f;
            foreach (Vector3 v in vertices)
            {
                if (v.z < headOrigin.z)
                {
                    reach = Mathf.Max(reach, (v - headOrigin).magnitude);
                }
            }

            float limit = reach * (1f - spikeTrim);
            float minZ = float.MaxValue, maxZ = float.MinValue;
            for (int i = 0; i < vertices.Count; i++)
            {
                Vector3 offset = vertices[i] - headOrigin;
                if (vertices[i].z < headOrigin.z && offset.magnitude > limit)
                {
                    offset = offset.normalized * limit;
                }

                vertices[i] = offset;
                minZ = Mathf.Min(minZ, offset.z);
                maxZ = Mathf.Max(maxZ, offset.z);
            }

            return new HeadMeshData
            {
                Vertices = vertices.ToArray(),
                Uv = uvs.ToArray(),
                SubTriangles = subTriangles,
                Length = vertices.Count > 0 ? maxZ - minZ : 0f,
            };
        }

        // Turns a point about the lateral axis through the hinge, lifting what lies in front of
        // it (the prefab faces +z).
        private static Vector3 CloseJaw(Vector3 point, Vector3 hinge, float degrees)
        {
            if (degrees == 0f)
            {
                return point;
            }

            return hinge + Quaternion.AngleAxis(-degrees, Vector3.right) * (point - hinge);
        }

        /// <summary>
        /// Where a cut head goes under the anchor so that, at the given scale, the middle of its
        /// bounds sits up (a) above the head joint and forward (b) of it, centred left to right,
        /// where a human head's middle is: the rest of the head then rises from the neck.
        /// </summary>
        internal static Vector3 SeatOnNeck(Vector3[] vertices, float scale, float up, float forward)
        {
            Vector3 min = vertices[0], max = vertices[0];
            foreach (Vector3 v in vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }

            Vector3 middle = (min + max) * 0.5f;
            return new Vector3(0f, up, forward) - middle * scale;
        }

        // ---------------- models and textures ----------------

        /// <summary>A race part model (for example "Ears_Elf_F") from the race bundle, or null
        /// when the bundle or the model is missing.</summary>
        internal static GameObject PartModel(string prefab)
        {
            return Asset<GameObject>(prefab);
        }

        /// <summary>A texture from the race bundle, or null when it is missing.</summary>
        internal static Texture2D RaceTexture(string name)
        {
            return Asset<Texture2D>(name);
        }

        /// <summary>
        /// The Dragonborn head model from the race bundle. Null when the bundle or the model is
        /// missing; why then says which, and is empty when the model loaded.
        /// </summary>
        internal static GameObject DragonModel(out string why)
        {
            if (Bundle() == null)
            {
                why = "no race bundle '" + BundleName + "'";
                return null;
            }

            GameObject model = Asset<GameObject>(DragonAsset);
            why = model != null ? "" : "no " + DragonAsset + " in the race bundle";
            return model;
        }

        private static AssetBundle Bundle()
        {
            // Tried once: a missing or broken bundle stays null and is not looked for again.
            if (!_bundleTried)
            {
                _bundleTried = true;
                string path = Path.Combine(Path.GetDirectoryName(typeof(RaceLooks).Assembly.Location) ?? "", BundleName);
                try
                {
                    if (File.Exists(path))
                    {
                        _bundle = AssetBundle.LoadFromFile(path);
                    }
                }
                catch (Exception e)
                {
                    TWLog.Warn("[Races] race bundle: " + e.Message);
                }

                if (_bundle == null)
                {
                    TWLog.Info("[Races] race bundle '" + BundleName + "' not available; procedural parts and the dragon cut stand in.");
                }
            }

            return _bundle;
        }

        private static T Asset<T>(string name) where T : UnityEngine.Object
        {
            AssetBundle bundle = Bundle();
            if (bundle == null)
            {
                return null;
            }

            // A missing asset is remembered too, so it is looked up once.
            if (!Assets.TryGetValue(name, out UnityEngine.Object asset))
            {
                asset = bundle.LoadAsset<T>(name);
                Assets[name] = asset;
            }

            return asset as T;
        }

        // ---------------- tw_racelook ----------------

        private static string Command(string[] args)
        {
            string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            string[] rest = args.Skip(1).ToArray();
            switch (sub)
            {
                case "":
                    return Describe(false);
                case "dump":
                    return Describe(true);
                case "preview":
                    return PreviewCommand(rest);
                case "build":
                    return RaceBuild.Command(rest);
                case "exportmesh":
                    return RaceMeshExport.Export();
                default:
                    return Usage;
            }
        }

        private static string PreviewCommand(string[] args)
        {
            if (args.Length == 1 && args[0].Equals("off", StringComparison.OrdinalIgnoreCase))
            {
                Preview = null;
                Version++;
                return "Race preview off; your own race is shown again.";
            }

            if (args.Length != 1 || !Enum.TryParse(args[0], true, out RaceId race) ||
                !Enum.IsDefined(typeof(RaceId), race) || race == RaceId.None)
            {
                return "usage: tw_racelook preview <" +
                       string.Join("|", Enum.GetNames(typeof(RaceId)).Skip(1)) + "> (or preview off)";
            }

            Preview = race;
            Version++;
            return "Previewing " + race + " looks locally; nothing saved. tw_racelook preview off restores your own race.";
        }

        // The body the command speaks of: the local player in the world, the creator's preview
        // player in the menu.
        private static Player Target()
        {
            if (Player.m_localPlayer != null)
            {
                return Player.m_localPlayer;
            }

            return FejdStartup.instance != null ? FejdStartup.instance.GetPreviewPlayer() : null;
        }

        private static string Describe(bool dump)
        {
            Player player = Target();
            if (player == null)
            {
                return "No player body found.";
            }

            var sb = new StringBuilder();
            sb.Append("Race looks " + (Enabled.Value ? "on" : "off") + ": shown as " + VisualRaceOf(player));
            if (Preview.HasValue && player == Player.m_localPlayer)
            {
                sb.Append(" (preview)");
            }

            RaceId? menuRace = RaceCreator.MenuRaceOf(player);
            if (menuRace.HasValue)
            {
                sb.Append(", creator pick " + menuRace.Value + " with " + RaceCreator.MenuHornsOf(player) + " horns");
            }

            sb.AppendLine(".");
            RaceLooksDriver driver = player.GetComponent<RaceLooksDriver>();
            sb.AppendLine(driver != null ? driver.Describe() : "No race looks on this body yet.");
            VisEquipment vis = player.GetComponent<VisEquipment>();
            sb.Append(RaceBuild.Describe(vis));
            if (dump)
            {
                DumpBody(sb, player, vis);
                DumpDragon(sb);
            }

            return sb.ToString();
        }

        private static void DumpBody(StringBuilder sb, Player player, VisEquipment vis)
        {
            SkinnedMeshRenderer body = vis != null ? vis.m_bodyModel : null;
            if (body == null)
            {
                sb.Append("\nbody: no body model");
                return;
            }

            Transform head = vis.m_helmet != null ? vis.m_helmet.parent : null;
            Transform root = player.m_visual != null ? player.m_visual.transform : player.transform;
            Mesh mesh = body.sharedMesh;
            sb.Append("\nbody: " + (mesh != null ? mesh.name : "no mesh") +
                      (mesh != null && mesh.isReadable ? ", " + mesh.vertices.Length + " vertices" : ", not readable"));
            Transform[] bones = body.bones;
            for (int b = 0; b < bones.Length; b++)
            {
                Transform bone = bones[b];
                sb.Append("\n  [" + b + "] " + (bone != null ? bone.name : "(none)") + " depth " + Depth(bone, root) +
                          (bone != null && bone == head ? " <- head" : "") +
                          (bone != null && RaceBuildRules.IsBuildBone(bone.name) ? " (build)" : ""));
            }
        }

        private static void DumpDragon(StringBuilder sb)
        {
            GameObject model = DragonModel(out string why);
            sb.Append("\ndragon head model: " + (model != null ? model.name : why));
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(DragonPrefab.Value) : null;
            if (prefab == null)
            {
                sb.Append("\ndragon prefab '" + DragonPrefab.Value + "' not found.");
                return;
            }

            foreach (SkinnedMeshRenderer smr in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh mesh = smr.sharedMesh;
                Transform[] bones = smr.bones;
                List<string> names = bones.Select(b => b != null ? b.name : "").ToList();
                List<int> depths = bones.Select(b => Depth(b, prefab.transform)).ToList();
                int pick = PickHeadBone(names, depths, DragonHeadBone.Value);
                sb.Append("\ndragon renderer " + smr.name + ": " +
                          (mesh == null ? "no mesh" : mesh.isReadable ? mesh.vertices.Length + " vertices" : "not readable") +
                          ", head bone " + (pick >= 0 ? names[pick] : "none"));
                for (int b = 0; b < bones.Length; b++)
                {
                    sb.Append("\n  [" + b + "] " + (names[b].Length > 0 ? names[b] : "(none)") + " depth " + depths[b] +
                              (b == pick ? " <- head" : ""));
                }
            }
        }
    }

    // Puts the race-looks driver on a player's body the first time its visuals update.
    [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
    internal static class Patch_RaceLooks_Attach
    {
        private static void Postfix(VisEquipment __instance)
        {
            try
            {
                // Only live player bodies get parts. Armour stands and batch-mode (headless)
                // processes are skipped.
                if (!__instance.m_isPlayer || __instance.m_isArmorStand || Application.isBatchMode)
                {
                    return;
                }
                // UpdateVisuals runs again and again, so this check keeps it to one driver per
                // body.
                if (__instance.GetComponent<RaceLooksDriver>() != null)
                {
                    return;
                }
                if (__instance.GetComponent<Player>() == null)
                {
                    return;
                }
                // Syncing straight away makes the new parts match the helmet state already shown.
                __instance.gameObject.AddComponent<RaceLooksDriver>().SyncHelmetNow();
            }
            catch (Exception e)
            {
                TWLog.Debug("[Races] race looks attach failed: " + e.Message);
            }
        }
    }

    // Re-syncs the race parts whenever the helmet visual actually changed.
    [HarmonyPatch(typeof(VisEquipment), "SetHelmetEquipped")]
    internal static class Patch_RaceLooks_HelmetHidden
    {
        private static void Postfix(VisEquipment __instance, bool __result)
        {
            // A false result means the helmet visual did not change, so there is nothing to
            // re-sync.
            if (!__result)
            {
                return;
            }
            try
            {
                RaceLooksDriver driver = __instance.GetComponent<RaceLooksDriver>();
                if (driver != null)
                {
                    driver.SyncHelmetNow();
                }
            }
            catch (Exception e)
            {
                TWLog.Debug("[Races] helmet visual sync failed: " + e.Message);
            }
        }
    }

    internal static class RacePartRules
    {
        // Any source other than "Code" uses the bundled models.
        internal static bool UseModels(string source)
        {
            // A null or empty source is not "Code", so it also selects the models.
            return !string.Equals(source, "Code", StringComparison.OrdinalIgnoreCase);
        }

        // The part prefab for a race and body model (1 = female), or null when the race has no parts.
        internal static string Prefab(RaceId race, int model, TieflingHorns horns)
        {
            string name;
            switch (race)
            {
                case RaceId.Elf:
                    name = "Ears_Elf";
                    break;
                case RaceId.HalfElf:
                    name = "Ears_HalfElf";
                    break;
                case RaceId.Gnome:
                    name = "Ears_Gnome";
                    break;
                case RaceId.HalfOrc:
                    name = "Tusks_HalfOrc";
                    break;
                case RaceId.Tiefling:
                    // Any horn value other than Curled gives the pointed horns.
                    name = horns == TieflingHorns.Curled ? "Horns_Curled" : "Horns_Pointed";
                    break;
                default:
                    return null;
            }
            // Only model 1 gets "_F" and every other value gets "_M", so a Gnome with model 0
            // gives "Ears_Gnome_M".
            return name + (model == 1 ? "_F" : "_M");
        }

        // Races whose parts take the skin colour.
        internal static bool Skin(RaceId race)
        {
            return race == RaceId.Elf || race == RaceId.HalfElf || race == RaceId.Gnome;
        }
    }

    internal sealed class SkinPalette
    {
        internal Color[] Stops;
        internal string[] Names;

        internal bool Discrete
        {
            get { return Names != null; }
        }
    }
}
