// The host's part: what BepInEx, Jotunn and the game do around the mod, in the game's order,
// driven by lines a player types or does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;

namespace TenthWorld.Example
{
    public static class Host
    {
        public const float FrameSeconds = 0.05f;
        public static TenthWorldPlugin Plugin { get; private set; }
        private static int _printedOutput, _printedMessages;

        /// <summary>Boots the stand-in game with the plugin loaded; safe to call more than once.</summary>
        public static void Start()
        {
            if (Plugin != null) return;
            // BepInEx: the plugin is a component on its manager object; Awake runs as it is added.
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            Plugin = manager.AddComponent<TenthWorldPlugin>();

            // Menu start: the game's prefabs exist, then Jotunn raises its events in order.
            GameHost.CreatePrefabs();
            PrefabManager.OnVanillaPrefabsAvailable?.Invoke();
            CreatureManager.OnVanillaCreaturesAvailable?.Invoke();
            ItemManager.OnItemsRegistered?.Invoke();
            GUIManager.OnCustomGUIAvailable?.Invoke();

            // World: the game's singletons and Game.Start, then the local player.
            GameHost.StartWorld();
            GameHost.SpawnLocalPlayer();
            Frames(1);
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) GameHost.Frame(FrameSeconds);
        }

        public static void Wait(float seconds) => Frames(Mathf.Max(1, Mathf.CeilToInt(seconds / FrameSeconds)));

        /// <summary>One input line: a player action, or else a line typed into the game's console.</summary>
        public static void Do(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return;
            string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(parts[0].Length).Trim();
            switch (parts[0].ToLowerInvariant())
            {
                case "wait": Wait(float.Parse(rest, CultureInfo.InvariantCulture)); return;
                case "press": ZInput.HostPress(Key(rest)); Frames(1); ZInput.HostRelease(Key(rest)); Frames(1); return;
                case "hold": ZInput.HostPress(Key(rest)); Frames(1); return;
                case "release": ZInput.HostRelease(Key(rest)); Frames(1); return;
                case "click": Ui(rest, UiHost.Click); return;
                case "hover": Ui(rest, UiHost.Hover); return;
                case "screen": foreach (string l in UiHost.Dump()) System.Console.WriteLine("  | " + l); return;
                default: global::Console.instance.TryRunCommand(line); Frames(1); return;
            }
        }

        private static void Ui(string what, Action<GameObject> act)
        {
            GameObject go = UiHost.Find(what);
            if (go == null) System.Console.WriteLine($"(nothing on screen called '{what}')");
            else { act(go); Frames(1); }
        }

        private static KeyCode Key(string name)
        {
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Alpha" + name;
            return (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
        }

        /// <summary>What the console and the centre/corner messages showed since the last call.</summary>
        public static List<string> NewOutput()
        {
            var lines = new List<string>();
            lines.AddRange(Terminal.Output.Skip(_printedOutput));
            _printedOutput = Terminal.Output.Count;
            lines.AddRange(MessageHud.Shown.Skip(_printedMessages).Select(m => "[message] " + m));
            _printedMessages = MessageHud.Shown.Count;
            return lines;
        }
    }
}
