using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.UI
{
    /// <summary>
    /// The mod's key settings and the questions the UI asks about input. Keys are read through
    /// ZInput from their config values, so a change on the Controls page applies at once.
    /// </summary>
    internal static class UiInput
    {
        /// <summary>One rebindable control: the ZInput action name, the row label on the game's
        /// Controls page and the config entry that stores the key.</summary>
        internal sealed class Binding
        {
            public string Name;
            public string Label;
            public ConfigEntry<KeyCode> Key;
        }

        /// <summary>
        /// Every mod control in Controls-page order. Empty until Register runs.
        /// </summary>
        internal static readonly List<Binding> Bindings = new List<Binding>();

        private const string K = "Controls";
        private static ConfigEntry<KeyCode> _sheet, _feature1, _feature2, _racial, _modifier;

        /// <summary>
        /// Binds the key settings and lists them as bindings. Runs after UiConfig.Init, whose two
        /// spell keys are listed too.
        /// </summary>
        internal static void Register()
        {
            // Guarded so a second call cannot list every control twice.
            if (Bindings.Count > 0) return;
            _sheet = TWConfig.Bind(K, "CharacterSheet", KeyCode.K,
                "Opens and closes the character sheet.", false);
            _feature1 = TWConfig.Bind(K, "Feature1", KeyCode.Z,
                "Uses your first class feature (e.g. Rage, Bardic Song, Second Wind).", false);
            _feature2 = TWConfig.Bind(K, "Feature2", KeyCode.V,
                "Uses your second class feature (e.g. Reckless Attack, Action Surge, Divine Smite).", false);
            _racial = TWConfig.Bind(K, "Racial", KeyCode.G,
                "Uses your racial ability (e.g. Breath Weapon, Stone's Endurance).", false);
            _modifier = TWConfig.Bind(K, "SpellBarModifier", KeyCode.LeftAlt,
                "Hold this key and press 1-8 to cast that spell-bar slot instead of using the hotbar item.", false);

            Add("TW_CharacterSheet", "Character sheet", _sheet);
            Add("TW_Feature1", "Class feature 1", _feature1);
            Add("TW_Feature2", "Class feature 2", _feature2);
            Add("TW_Racial", "Racial ability", _racial);
            Add("TW_SpellRadial", "Spell radial", UiConfig.SpellRadial);
            Add("TW_SpellCastClick", "Cast-click modifier", UiConfig.SpellCastClickModifier);
            Add("TW_SpellBarModifier", "Spell bar modifier", _modifier);
        }

        private static void Add(string name, string label, ConfigEntry<KeyCode> key)
        {
            Bindings.Add(new Binding { Name = name, Label = label, Key = key });
        }

        // ------------------------------------------------------------------ labels

        /// <summary>
        /// A key as players read it: "K", "5", "Left Alt", "Middle Mouse". None reads "Unbound".
        /// </summary>
        internal static string Label(KeyCode key)
        {
            if (key == KeyCode.None) return "Unbound";
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) return ((int)(key - KeyCode.Alpha0)).ToString();
            if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9) return "Num " + (int)(key - KeyCode.Keypad0);
            switch (key)
            {
                case KeyCode.Mouse0: return "Left Mouse";
                case KeyCode.Mouse1: return "Right Mouse";
                case KeyCode.Mouse2: return "Middle Mouse";
            }
            // Mouse3 and up are the side buttons, counted from 1 as mice label them.
            if (key >= KeyCode.Mouse3 && key <= KeyCode.Mouse6) return "Mouse " + (int)(key - KeyCode.Mouse0 + 1);
            // Splits the enum name at its capitals, so "LeftAlt" reads "Left Alt" and "F5" stays
            // "F5".
            string name = key.ToString();
            var sb = new StringBuilder(name.Length + 4);
            for (int i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1])) sb.Append(' ');
                sb.Append(name[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The key bound to a feature slot. FeatureKey.None, or any key asked for before Register
        /// (e.g. feature text on a headless server), gives "".
        /// </summary>
        internal static string KeyLabel(FeatureKey key) => LabelOf(KeyFor(key));

        internal static string SheetKeyLabel() => LabelOf(_sheet);

        internal static string ModifierLabel() => LabelOf(_modifier);

        private static string LabelOf(ConfigEntry<KeyCode> entry) => entry == null ? "" : Label(entry.Value);

        private static ConfigEntry<KeyCode> KeyFor(FeatureKey key)
        {
            switch (key)
            {
                case FeatureKey.Feature1: return _feature1;
                case FeatureKey.Feature2: return _feature2;
                case FeatureKey.Racial: return _racial;
                default: return null;
            }
        }

        // ------------------------------------------------------------------ key state

        /// <summary>
        /// An unbound key (None) is never down or held.
        /// </summary>
        private static bool Down(ConfigEntry<KeyCode> entry) => entry != null && entry.Value != KeyCode.None && ZInput.GetKeyDown(entry.Value);
        private static bool Held(ConfigEntry<KeyCode> entry) => entry != null && entry.Value != KeyCode.None && ZInput.GetKey(entry.Value);

        /// <summary>The spell bar modifier: held with 1-8 it casts that slot, and the HUD shows
        /// the spell bar meanwhile.</summary>
        internal static bool ModifierHeld() => Held(_modifier);

        internal static bool SheetPressed() => Down(_sheet);

        internal static bool FeaturePressed(FeatureKey key) => Down(KeyFor(key));

        internal static bool RadialPressed() => Down(UiConfig.SpellRadial);

        internal static bool RadialHeld() => Held(UiConfig.SpellRadial);

        // ------------------------------------------------------------------ game state

        /// <summary>
        /// True while the player is typing into the console. Keys pressed then are text, not controls.
        /// </summary>
        internal static bool TextUiOpen()
        {
            return Console.IsVisible();
        }

        /// <summary>
        /// True when the player's own controls reach the game: the local player, and the game's
        /// TakeInput, which is false while dead, in menus, inventory, map or text input, and
        /// while downed or paralysed (both patch it).
        /// </summary>
        internal static bool GameAcceptsInput(Player player)
        {
            return player != null && player == Player.m_localPlayer && player.TakeInput();
        }
    }
}
