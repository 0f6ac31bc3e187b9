/*
 * Holds race skin tints, a forwarding layer to the spell system, target selection and an area
 * growth ability. RaceSkin maps slider values to palette colours and back, and on character
 * changes gives a confirmed local character its race default skin once. Targeting reuses one
 * static character list for range queries, which UnderCrosshair scans to pick the character
 * nearest the aim line with clear sight. Wild scans network instances around the caster and spends
 * spell points only once something can grow. It then grows healthy plants and resets picked
 * bushes, showing effects through SpellBridge.
 */
using System;
using System.Collections.Generic;
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.Features {
    internal static class RaceSkin {
        private static readonly SkinPalette HalfOrc = new SkinPalette { Stops = new[] {          // grey -> sickly green -> dark green
            new Color(0.50f, 0.52f, 0.48f),
            new Color(0.44f, 0.52f, 0.40f),
            new Color(0.45f, 0.56f, 0.35f),
            new Color(0.30f, 0.44f, 0.24f) } };
        private static readonly SkinPalette Tiefling = new SkinPalette { Stops = new[] {        // dark red -> crimson -> magenta -> violet -> indigo
            new Color(0.78f, 0.32f, 0.28f),
            new Color(0.62f, 0.25f, 0.25f),
            new Color(0.52f, 0.20f, 0.36f),
            new Color(0.42f, 0.22f, 0.52f),
            new Color(0.30f, 0.17f, 0.40f) } };
        private static readonly SkinPalette Goliath = new SkinPalette { Stops = new[] {        // pale stone -> cool slate -> grey -> dark stone
            new Color(0.72f, 0.72f, 0.70f),
            new Color(0.55f, 0.60f, 0.65f),
            new Color(0.46f, 0.47f, 0.48f),
            new Color(0.34f, 0.35f, 0.37f) } };
        private static readonly SkinPalette Dragonborn = new SkinPalette {
            Names = new[] { "Red", "Gold", "Bronze", "Brass", "Copper", "White", "Blue", "Black", "Green" },
            Stops = new[] {
            new Color(0.62f, 0.16f, 0.12f),     // red
            new Color(0.85f, 0.66f, 0.22f),     // gold
            new Color(0.65f, 0.43f, 0.20f),     // bronze
            new Color(0.75f, 0.60f, 0.30f),     // brass
            new Color(0.72f, 0.38f, 0.22f),     // copper
            new Color(0.88f, 0.88f, 0.90f),     // white
            new Color(0.20f, 0.36f, 0.70f),     // blue
            new Color(0.12f, 0.12f, 0.14f),     // black
            new Color(0.22f, 0.48f, 0.24f) } }; // green

        internal static SkinPalette For(RaceId race) {
            if (!RaceAppearance.SkinTintsEnabled) return null;       // opt-out: vanilla skin colours
            switch (race) {
                case RaceId.HalfOrc: return HalfOrc;
                case RaceId.Tiefling: return Tiefling;
                case RaceId.Goliath: return Goliath;
                case RaceId.Dragonborn: return Dragonborn;
                default: return null;
            }
        }

        /// <summary>Sample the palette at t in [0,1]; discrete palettes return the named shade's flat colour.</summary>
        internal static Color At(SkinPalette p, float t) {
            // Continuous palettes spread t over n-1 segments. With 4 stops, t=0.5 gives x=1.5 and
            // i=1, an even blend of stops 1 and 2. At t=1, x=3 and i is capped at 2, so the lerp
            // factor of 1 lands exactly on the last stop. This path needs at least two stops.
            var n = p.Stops.Length; t = Mathf.Clamp01(t);
            if (p.Discrete) return p.Stops[Slice(n, t)];
            float x = t * (n - 1);
            int i = Mathf.Min((int)x, n - 2);
            return Color.Lerp(p.Stops[i], p.Stops[i + 1], x - i);
        }

        /// <summary>The shade name at t, or null for a continuous palette.</summary>
        internal static string NameAt(SkinPalette p, float t) {
            if (p == null || !p.Discrete) return null;
            return p.Names[Slice(p.Names.Length, Mathf.Clamp01(t))];
        }

        /// <summary>
        /// Splits [0,1] into n equal slices, and the cap keeps t=1 on index n-1 instead of n. With
        /// 9 names, t=0.5 gives index 4 and t=1 gives 8.
        /// </summary>
        private static int Slice(int n, float t) { return Mathf.Min((int)(t * n), n - 1); }

        /// <summary>Nearest stop to a colour, as a 0..1 value along the palette (editor initial position for a loaded record).</summary>
        internal static float ValueFor(SkinPalette p, Color c) {
            float best = 0f, bestD = float.MaxValue;
            // Discrete palettes are probed at each slice centre, (i+0.5)/n, so At maps every probe
            // back to slice i; the last pass is clamped and repeats the final slice. Continuous
            // palettes are probed at 101 even points from 0 to 1. Distance is the sum of absolute
            // RGB differences, and the strict comparison keeps the earliest of equally close
            // probes.
            int res = p.Discrete ? p.Stops.Length : 100;
            for (int i = 0; i <= res; i++) {
                float t = p.Discrete ? (Mathf.Min(i, res - 1) + 0.5f) / res : i / (float)res;
                var a = At(p, t);
                float d = Mathf.Abs(a.r - c.r) + Mathf.Abs(a.g - c.g) + Mathf.Abs(a.b - c.b);
                if (d < bestD) { bestD = d; best = t; }
            }
            return best;
        }

        /// <summary>Race colour not applied yet (pure sync with no SkinColor record). Only the unpicked state qualifies, so a deliberate pick is never overwritten.</summary>
        internal static bool NeedsDefaultSkin(CharacterRecord r) {
            // For returns null when tints are disabled or the race has no palette, so in either
            // case the skin is left alone.
            return r != null && r.Confirmed && !r.RaceSkinSet && For(r.Race) != null;
        }

        /// <summary>
        /// EnsureLocal runs on every character change, and RaceSkinSet keeps the default from being
        /// applied more than once.
        /// </summary>
        internal static void Init() { CharacterApi.OnChanged += EnsureLocal; }

        /// <summary>One-time race default for the local character, taken from RaceAppearance.Skin.</summary>
        private static void EnsureLocal() {
            try {
                var p = Player.m_localPlayer; var r = CharacterStore.Local;
                // Skipped while the store failed to load, so a record that did not load is neither
                // changed nor marked dirty.
                if (p == null || CharacterStore.LoadFailed || !NeedsDefaultSkin(r)) return;
                if (!RaceAppearance.TryTint(r.Race, out var c)) return;
                p.SetSkinColor(Utils.ColorToVec3(c));
                r.RaceSkinSet = true;                        // sticks from here; the picker can change it later
                TWLog.Info($"[Races] {r.Race} skin colour set to the race default {c}");
                // Marks the store for saving so the RaceSkinSet flag persists.
                CharacterStore.MarkDirty();
            } catch (Exception e) { TWLog.Warn("[Races] race skin colour failed: " + e.Message); }
        }
    }


    /// <summary>
    /// Thin pass-throughs that let feature code reach the spell engine, math, status and effects
    /// calls.
    /// </summary>
    internal static class SpellBridge {
        public static Sprite IconByName(string name) { return Spells.SpellEngine.IconByName(name); }
        public static bool TargetSaves(int dc, Character target) { return Spells.SpellMath.TargetSaves(dc, target); }
        public static float SaveChance(int dc, Character target) { return Spells.SpellMath.SaveChance(dc, target); }
        public static int FeatureDc(Player p, Skills.SkillType skill) { return Spells.SpellEngine.SpellDcFor(p, skill); }
        public static void Frighten(Character target, float seconds, int dc) { Spells.SpellStatus.Apply(target, Spells.SpellStatus.H_Frightened, seconds, dc, 0); }
        public static void FxOneShot(string prefab, Vector3 pos, Vector3 dir = default(Vector3), float scale = 1f) { Spells.SpellFx.OneShot(prefab, pos, dir, scale); }
        public static void FxFollow(string prefab, string key, float scale, float seconds, Character on, float height = 1f) {
            if (on == null) return;
            // Passes the character's network id so the effect follows it; a null target does
            // nothing.
            Spells.SpellFx.Follow(prefab, key, scale, seconds, on.GetZDOID(), height);
        }
        public static void FxStop(string key) { Spells.SpellFx.Stop(key); }
        public static bool InMagicalDarkness(Vector3 pos) { return Spells.SpellFx.InDarkness(pos); }
        public static void SetRadiant(ref HitData.DamageTypes d, float amount) {
            // SetDamage requires a running-total argument, so this passes a local starting at zero
            // and drops it after the call.
            float existing = 0f;
            Spells.SpellMath.SetDamage(ref d, DndDamage.Radiant, amount, ref existing);
        }
        public static void SetDamage(ref HitData.DamageTypes d, DndDamage type, float amount) {
            float existing = 0f;
            Spells.SpellMath.SetDamage(ref d, type, amount, ref existing);
        }
        public static SpellDef Spell(string id) { return Spells.SpellEngine.Get(id); }
        /// <summary>
        /// Copied once, at type initialisation, from the spell status handles.
        /// </summary>
        public static readonly int HAsleep = Spells.SpellStatus.H_Asleep;
        public static readonly int HIncapacitated = Spells.SpellStatus.H_Incap;
        public static readonly int HFrightened = Spells.SpellStatus.H_Frightened;
        /// <summary>
        /// Spell ids treated as single-target; lookups use the default case-sensitive string match.
        /// </summary>
        public static readonly HashSet<string> SingleTarget = new HashSet<string> {
            "fire_bolt","produce_flame","chill_touch","guiding_bolt","shocking_grasp","acid_splash","sacred_flame","vicious_mockery","cure_wounds","healing_word","shield_of_faith","invisibility","barkskin","haste","hold_person"
        };
    }

    internal static class Targeting {
        /// <summary>
        /// Zero means not yet computed; the getter fills it on first use and caches any nonzero
        /// mask.
        /// </summary>
        private static int _solidMask;
        /// <summary>
        /// Shared buffer returned by Around. Every call clears and refills this same list, so a
        /// caller must finish with the result before Around runs again. That includes any accept
        /// callback passed to UnderCrosshair.
        /// </summary>
        private static readonly List<Character> Scratch = new List<Character>(64);
        public static int SolidMask {
            get { if (_solidMask == 0) _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle"); return _solidMask; }
        }
        public static bool IsEnemy(Player p, Character c) {
            // Rules out the caster and the dead before asking BaseAI.
            return c != null && c != p && !c.IsDead() && BaseAI.IsEnemy(p, c);
        }
        /// <summary>Allies include the caster's own tames and any player who is not currently a PvP target.</summary>
        public static bool IsAlly(Player p, Character c) {
            if (c == null || c.IsDead()) return false;
            // The caster is always its own ally. Untamed creatures never are, while players and
            // tames count unless BaseAI reports them hostile.
            if (c == p) return true;
            if (!c.IsPlayer() && !c.IsTamed()) return false;
            return !BaseAI.IsEnemy(p, c);
        }
        public static List<Character> Around(Vector3 center, float radius) {
            Scratch.Clear();
            Character.GetCharactersInRange(center, radius, Scratch);   // one call, not one per creature
            return Scratch;
        }
        public static float Flat(Vector3 a, Vector3 b) {
            // Horizontal distance that ignores height: from (0,5,0) to (3,0,4) it is 5.
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
        /// <summary>No wall, rock or structure between the points. Used by every spell so it cannot reach through terrain.</summary>
        public static bool HasLineOfSight(Vector3 from, Vector3 to) {
            // Trigger colliders are ignored, so only solid geometry on the mask blocks the line.
            return !Physics.Linecast(from, to, SolidMask, QueryTriggerInteraction.Ignore);
        }
        /// <summary>Character the caster is aiming at: nearest to the crosshair within range, inside a small cone, with clear line of sight.</summary>
        public static Character UnderCrosshair(Player p, float range, Func<Character, bool> accept, float maxAngle = 7f) {
            if (p == null) return null;
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            // Aim starts at the camera when there is one, otherwise at the player's eye and look
            // direction.
            Vector3 origin = cam != null ? cam.position : p.GetEyePoint();
            Vector3 dir = cam != null ? cam.forward : p.GetLookDir();
            Character best = null;
            float bestAngle = maxAngle;
            // Candidates come from range+3 around the player and are then filtered exactly against
            // range plus each body's radius.
            var around = Around(p.transform.position, range + 3f);
            for (int i = 0; i < around.Count; i++) {
                var c = around[i];
                if (c == null || c == p || c.IsDead()) continue;
                if (accept != null && !accept(c)) continue;
                if (Vector3.Distance(p.transform.position, c.transform.position) > range + c.GetRadius()) continue;
                var to = c.GetCenterPoint() - origin;
                float dist = Mathf.Max(0.1f, to.magnitude);
                float bodyAngle = Mathf.Atan2(c.GetRadius(), dist) * Mathf.Rad2Deg;   // wider cone up close
                // Subtracts the body's angular radius from the aim angle. A radius of 0.5 at
                // distance 2 spans atan2(0.5, 2) ≈ 14.0°, so a target 18° off the aim line scores
                // about 4.0° and beats the 7° default. Equal scores keep the earlier candidate.
                float angle = Vector3.Angle(dir, to) - bodyAngle;
                if (angle >= bestAngle) continue;
                // Sight runs from the player's eye, not the camera. It is only tested for
                // candidates that already beat the best angle, which limits raycasts.
                if (!HasLineOfSight(p.GetEyePoint(), c.GetCenterPoint())) continue;
                best = c; bestAngle = angle;
            }
            return best;
        }
        /// <summary>Direction the caster is aiming.</summary>
        public static Vector3 AimDirection(Player p) {
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            // Uses the same camera-first rule as UnderCrosshair, falling back to the player's look
            // direction.
            return cam != null ? cam.forward : p.GetLookDir();
        }
    }

    internal static class Wild {
        private const Skills.SkillType WildGrowthSkill = (Skills.SkillType)106;
        /// <summary>
        /// Static buffers reused on every Cast to avoid allocation; Cast clears them before and
        /// after use.
        /// </summary>
        private static readonly List<Plant> Plants = new List<Plant>(64);
        private static readonly List<Pickable> Bushes = new List<Pickable>(64);
        private static readonly List<ZNetView> Views = new List<ZNetView>(512);

        /// <summary>Area of effect: a base radius that grows with the Druid's Wild Growth skill and the slot level.</summary>
        public static float RadiusFor(Player p, int slotLevel) {
            float skill = p.GetSkillLevel(WildGrowthSkill);                                        // 0-100
            // The multiplier runs from GrowthMinFactor at skill 0 up to 1 at skill 100. For
            // example, min factor 0.5, skill 50, base 5, per-slot 2 and slot 3 give (5 + 6) × 0.75
            // = 8.25.
            float mult = Mathf.Lerp(FeatureCfg.GrowthMinFactor.Value, 1f, Mathf.Clamp01(skill / 100f));
            return (FeatureCfg.GrowthBaseRadius.Value + FeatureCfg.GrowthPerSlot.Value * slotLevel) * mult;
        }

        /// <summary>
        /// Returns false with a message in fail when nothing is done, and true after acting. Spell
        /// points are only spent once at least one target has been found.
        /// </summary>
        public static bool Cast(Player p, out string fail) {
            fail = null;
            var rec = FeatureState.Rec;
            // A read-only check, so a caster short on points fails before the scan; the real spend
            // comes later.
            if (SpellPoints.Current(p) < AbilityRules.GrowthCost.Value) { fail = $"Wild Growth needs {AbilityRules.GrowthCost.Value} spell points."; return false; }
            if (ZNetScene.instance == null) { fail = ""; return false; }

            float radius = RadiusFor(p, CharacterApi.HighestSlotLevel(rec));
            Vector3 center = p.transform.position;
            // Comparing squared distances avoids a square root per instance.
            float r2 = radius * radius;

            Plants.Clear(); Bushes.Clear(); Views.Clear();
            foreach (var view in ZNetScene.instance.m_instances.Values) {
                if (view == null) continue;
                if ((view.transform.position - center).sqrMagnitude > r2) continue;   // only instances near the Druid
                Views.Add(view);
            }

            // The budget caps only healthy-plant collection. Plants past it are skipped without
            // counting as not ready, and bushes have no cap.
            int notReady = 0, budget = FeatureCfg.GrowthMaxPlants.Value;
            for (int i = 0; i < Views.Count; i++) {
                var view = Views[i];
                if (view == null || !view.IsValid()) continue;
                var plant = view.GetComponent<Plant>();
                if (plant != null) {
                    if (Plants.Count >= budget) continue;
                    plant.UpdateHealth(1e9);                 // refresh days-since-planting so the monotonic check counts day/night and weather
                    if (plant.m_status == Plant.Status.Healthy) Plants.Add(plant); else notReady++;
                    continue;
                }
                var bush = view.GetComponent<Pickable>();
                // Only bushes that regrow on a timer and are currently picked qualify.
                if (bush != null && bush.m_respawnTimeMinutes > 0f && bush.GetPicked()) Bushes.Add(bush);
            }
            Views.Clear();
            if (Plants.Count == 0 && Bushes.Count == 0) {
                fail = notReady > 0
                    ? $"Nothing nearby can grow here ({notReady} plant(s) lack sun, space or the right ground)."
                    : "Nothing nearby to grow.";
                return false;
            }
            // Spending happens only here, so a cast with nothing to grow costs nothing.
            if (!SpellPoints.TrySpend(p, AbilityRules.GrowthCost.Value)) { fail = $"Wild Growth needs {AbilityRules.GrowthCost.Value} spell points."; return false; }

            int grown = 0, ripened = 0, fx = 0;
            for (int i = 0; i < Plants.Count; i++) {
                var plant = Plants[i];
                if (plant == null) continue;
                var zv = plant.GetComponent<ZNetView>();
                if (zv == null || !zv.IsValid()) continue;
                var pos = plant.transform.position;
                try {
                    zv.ClaimOwnership();                     // Grow() calls ZNetScene.Instantiate and must run where the object will spawn
                    // A non-null result counts as grown. If one plant throws, the error is logged,
                    // the loop moves on and points already spent stay spent.
                    if (plant.Grow() != null) {
                        grown++;
                        // Plants and bushes share one effect counter, so at most ten per-target
                        // effects play per cast.
                        if (fx++ < 10) SpellBridge.FxOneShot("fx_greenroots_projectile_hit", pos, Vector3.up, 0.8f);
                    }
                } catch (Exception e) { TWLog.Debug("[Features] growing a plant failed: " + e.Message); }
            }
            for (int i = 0; i < Bushes.Count; i++) {
                var bush = Bushes[i];
                if (bush == null) continue;
                var zv = bush.GetComponent<ZNetView>();
                if (zv == null || !zv.IsValid()) continue;
                try {
                    zv.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", false);   // same RPC the respawn timer uses on its own
                    // Counted as ripe as soon as the RPC is sent, without waiting for any reply.
                    ripened++;
                    if (fx++ < 10) SpellBridge.FxOneShot("fx_greenroots_projectile_hit", bush.transform.position, Vector3.up, 0.6f);
                } catch (Exception e) { TWLog.Debug("[Features] ripening a bush failed: " + e.Message); }
            }
            Plants.Clear(); Bushes.Clear();

            // Effect scale follows the radius: a radius of 8 gives 1, and 24 or more is capped at
            // 3.
            SpellBridge.FxOneShot("fx_gdking_rootspawn", center, Vector3.up, Mathf.Clamp(radius / 8f, 0.6f, 3f));
            // Each successful cast trains the skill that RadiusFor reads, so later casts reach
            // further.
            Scaling.Train(p, WildGrowthSkill, 1f);
            string summary = grown > 0 && ripened > 0 ? $"{grown} plants grown, {ripened} bushes ripe"
                           : grown > 0 ? $"{grown} plants grown" : $"{ripened} bushes ripe";
            FeatureUi.Toast("Wild Growth: " + summary);
            return true;
        }
    }
}
