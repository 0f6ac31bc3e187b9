using BepInEx.Configuration;
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.UI
{
    /// <summary>
    /// Client-side UI settings: the spell keys, the HUD switches, its scale and offsets. None of
    /// them is synced from the server, since each player lays out their own screen.
    /// </summary>
    internal static class UiConfig
    {
        private const string S = "UI";
        private const string K = "Controls";

        public static ConfigEntry<KeyCode> SpellCastClickModifier;
        public static ConfigEntry<KeyCode> SpellRadial;

        public static ConfigEntry<bool> HudEnabled;
        public static ConfigEntry<bool> ShowXpBar;
        public static ConfigEntry<bool> ShowSpellBarOverlay;
        public static ConfigEntry<float> HudScale;
        public static ConfigEntry<float> ClusterOffsetX, ClusterOffsetY;
        public static ConfigEntry<float> XpBarOffsetX, XpBarOffsetY;
        public static ConfigEntry<float> SpellSelectionVisibleSeconds;

        private static bool _bound;

        public static void Init()
        {
            // Guarded so a second call cannot bind twice.
            if (_bound) return;
            _bound = true;

            // The two keys are also rows on the game's Controls page (UiInput.Bindings), which
            // writes them back here on Apply.
            SpellCastClickModifier = TWConfig.Bind(K, "SpellCastClickModifier", KeyCode.LeftAlt,
                "Hold this key and left click to cast the selected spell with any item in hand (a staff casts on a plain click). None turns it off.", false);
            SpellRadial = TWConfig.Bind(K, "SpellRadial", KeyCode.T,
                "Hold to open the spell radial, point at a spell and release to select it.", false);

            HudEnabled = TWConfig.Bind(S, "HudEnabled", true,
                "Show the TenthWorld HUD (XP bar, feature tiles, spell points, rest and concentration).", false);
            ShowXpBar = TWConfig.Bind(S, "ShowXpBar", true,
                "Show the XP bar next to the hotbar.", false);
            ShowSpellBarOverlay = TWConfig.Bind(S, "ShowSpellBarOverlay", true,
                "Show the spell bar above the hotbar while the spell bar modifier is held.", false);
            HudScale = TWConfig.Bind(S, "HudScale", 1f,
                "Scale of the TenthWorld HUD.",
                new AcceptableValueRange<float>(0.5f, 2f), false);
            // Offsets are in canvas units and are added after the HUD places itself.
            ClusterOffsetX = TWConfig.Bind(S, "ClusterOffsetX", 0f,
                "Horizontal offset of the feature tiles and readouts.",
                new AcceptableValueRange<float>(-2000f, 2000f), false);
            ClusterOffsetY = TWConfig.Bind(S, "ClusterOffsetY", 0f,
                "Vertical offset of the feature tiles and readouts.",
                new AcceptableValueRange<float>(-2000f, 2000f), false);
            XpBarOffsetX = TWConfig.Bind(S, "XpBarOffsetX", 0f,
                "Horizontal offset of the XP bar.",
                new AcceptableValueRange<float>(-2000f, 2000f), false);
            XpBarOffsetY = TWConfig.Bind(S, "XpBarOffsetY", 0f,
                "Vertical offset of the XP bar.",
                new AcceptableValueRange<float>(-2000f, 2000f), false);
            SpellSelectionVisibleSeconds = TWConfig.Bind(S, "SpellSelectionVisibleSeconds", 3f,
                "Seconds the selected-spell panel stays up after a selection when no staff is held.",
                new AcceptableValueRange<float>(0f, 30f), false);
        }
    }
}
