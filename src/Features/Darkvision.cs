/*
 * Each environment update eases a shared darkvision strength toward a target, lifts the scene's
 * ambient light toward a fixed floor by that strength, and drives a point light parented to the
 * player. The Harmony postfix on EnvMan.SetEnv feeds OnEnv, which alone moves Strength;
 * UpdateLight, called with the player, reads the same Strength to set the light's intensity and
 * rebuilds the light when the player's transform changes. Reset zeroes the strength and destroys
 * the light.
 */
using HarmonyLib;
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.Features
{
    /// <summary>
    /// Darkvision: a raised global ambient floor and a soft point light on the player,
    /// both scaled by how dark it currently is.
    /// </summary>
    internal static class Darkvision
    {
        /// <summary>
        /// Shared between OnEnv and UpdateLight; it stays within 0 to 1 because it only moves
        /// toward a clamped target.
        /// </summary>
        public static float Strength;
        private static readonly int AmbientId = Shader.PropertyToID("_AmbientColor");
        private static readonly Color AmbientTarget = new Color(0.36f, 0.42f, 0.58f, 1f);
        private static readonly Color LightColor = new Color(0.72f, 0.82f, 1f, 1f);

        private static Light _light;
        private static Transform _lightOn;

        // nightInt runs 0 at day, 1 at night; interiors and magical darkness count as full night
        internal static void OnEnv(float nightInt, float dt)
        {
            Player p = Player.m_localPlayer;
            float want = 0f;
            if (p != null && FeatureState.R != null && FeatureState.Darkvision && FeatureCfg.DarkEnabled.Value)
            {
                want = Mathf.Clamp01(nightInt);
                // Interiors and magical darkness force the full target regardless of the time of
                // day.
                if (p.InInterior() || SpellBridge.InMagicalDarkness(p.transform.position))
                {
                    want = 1f;
                }
            }
            // Eases rather than snaps: with dt 0.02 each call moves at most 0.03, so a full swing
            // from 0 to 1 takes about two thirds of a second.
            Strength = Mathf.MoveTowards(Strength, want, dt * 1.5f);
            float amb = Strength * FeatureCfg.DarkAmbient.Value;
            // When the effect is negligible the ambient light is left exactly as the game set it.
            if (amb <= 0.001f)
            {
                return;
            }
            Color cur = RenderSettings.ambientLight;
            // Per-channel maximum, so the floor can only brighten: a red of 0.1 becomes 0.36, and
            // at amb 0.5 the lerp gives 0.23.
            Color floor = new Color(Mathf.Max(cur.r, AmbientTarget.r), Mathf.Max(cur.g, AmbientTarget.g),
                                    Mathf.Max(cur.b, AmbientTarget.b), cur.a);
            RenderSettings.ambientLight = Color.Lerp(cur, floor, amb);
            // Writes the lifted colour into the global shader property too, so shaders reading it
            // match RenderSettings.
            Shader.SetGlobalColor(AmbientId, RenderSettings.ambientLight);
        }

        internal static void UpdateLight(Player p)
        {
            float intensity = Strength * FeatureCfg.DarkIntensity.Value;
            if (p == null || intensity <= 0.002f)
            {
                if (_light != null && _light.enabled)
                {
                    _light.enabled = false;
                }
                return;
            }
            // A missing light or a different player transform triggers a rebuild on the current
            // player.
            if (_light == null || _lightOn != p.transform)
            {
                Create(p);
            }
            if (_light == null)
            {
                return;
            }
            if (!_light.enabled)
            {
                _light.enabled = true;
            }
            _light.intensity = intensity;
            _light.range = FeatureCfg.DarkRange.Value;
        }

        private static void Create(Player p)
        {
            if (_light != null)
            {
                Object.Destroy(_light.gameObject);
            }
            GameObject go = new GameObject("TWF_Darkvision");
            go.transform.SetParent(p.transform, false);
            go.transform.localPosition = new Vector3(0f, 1.7f, 0f);
            Light lt = go.AddComponent<Light>();
            lt.type = LightType.Point;
            lt.shadows = LightShadows.None;
            lt.color = LightColor;
            // Forces per-pixel lighting rather than letting Unity fall back to vertex lighting.
            lt.renderMode = LightRenderMode.ForcePixel;
            // Starts dark; UpdateLight sets the real intensity right after creation.
            lt.intensity = 0f;
            lt.range = FeatureCfg.DarkRange.Value;
            _light = lt;
            _lightOn = p.transform;
        }

        internal static void Reset()
        {
            Strength = 0f;
            if (_light != null)
            {
                Object.Destroy(_light.gameObject);
            }
            _light = null;
            _lightOn = null;
        }
    }

    /// <summary>Once per frame after the game recalculates the environment.</summary>
    [HarmonyPatch(typeof(EnvMan), "SetEnv")]
    internal static class Patch_EnvMan_SetEnv_Darkvision
    {
        /// <summary>
        /// Returning false tells Harmony to skip this patch, so a missing SetEnv leaves darkvision
        /// off instead of failing to load.
        /// </summary>
        [HarmonyPrepare]
        private static bool Prepare()
        {
            if (AccessTools.Method(typeof(EnvMan), "SetEnv") != null)
            {
                return true;
            }
            TWLog.Warn("[Features] EnvMan.SetEnv not found: darkvision is disabled");
            return false;
        }

        /// <summary>
        /// Harmony binds these parameters by name to SetEnv's own; exceptions are caught so the
        /// game's environment update continues.
        /// </summary>
        private static void Postfix(float nightInt, float dt)
        {
            try
            {
                Darkvision.OnEnv(nightInt, dt);
            }
            catch (System.Exception e)
            {
                TWLog.Debug("[Features] darkvision failed: " + e.Message);
            }
        }
    }
}
