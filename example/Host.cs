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
                case "rightclick": Ui(rest, UiHost.RightClick); return;
                case "settings": new GameObject("Settings").AddComponent<Valheim.SettingsGui.Settings>(); Frames(1); return;
                case "screen": foreach (string l in UiHost.Dump()) System.Console.WriteLine("  | " + l); return;
                // Player actions (HOST.md §1.6), through the game's own calls on the local player.
                case "biome":
                    Heightmap.HostBiome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), rest, true);
                    Player.m_localPlayer.AddKnownBiome(new BiomeSector(Heightmap.HostBiome)); Frames(1); return;
                case "sleep":
                    Player.m_localPlayer.AttachStart(Player.m_localPlayer.transform, null, true, true, false, "attach_bed", Vector3.zero);
                    Player.m_localPlayer.SetSleeping(true); Frames(1); return;
                case "wake": Player.m_localPlayer.SetSleeping(false); Player.m_localPlayer.AttachStop(); Frames(1); return;
                case "sit": Player.m_localPlayer.StartEmote("sit"); Frames(1); return;
                case "use": Use(parts[1]); Frames(1); return;
                case "give": Player.m_localPlayer.GetInventory().AddItem(parts[1], parts.Length > 2 ? int.Parse(parts[2]) : 1, 1, 0, 0L, ""); Frames(1); return;
                case "attack": ZInput.HostPress(KeyCode.Mouse0); Frames(1); ZInput.HostRelease(KeyCode.Mouse0); Frames(1); return;
                case "interact": case "interact-hold": Interact(parts[1], parts[0].EndsWith("hold"), parts.Length > 2 ? int.Parse(parts[2]) : 1); Frames(1); return;
                case "power": Player.m_localPlayer.StartGuardianPower(); Frames(1); return;
                case "relog": case "enterworld": GameHost.SpawnLocalPlayer(); Frames(1); return;
                case "newcharacter": GameHost.OpenCharacterCreator(); Frames(1); return;
                default: global::Console.instance.TryRunCommand(line); Frames(1); return;
            }
        }

        private static void Ui(string what, Action<GameObject> act)
        {
            GameObject go = UiHost.Find(what);
            if (go == null) System.Console.WriteLine($"(nothing on screen called '{what}')");
            else { act(go); Frames(1); }
        }

        /// <summary>Uses (eats, drinks) an item of that prefab from the inventory, taking one from ObjectDB if none is there.</summary>
        private static void Use(string prefab)
        {
            Player player = Player.m_localPlayer;
            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData item = inventory.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && Utils.GetPrefabName(i.m_dropPrefab) == prefab)
                ?? inventory.AddItem(prefab, 1, 1, 0, 0L, "");
            if (item == null) System.Console.WriteLine($"(no item called '{prefab}')");
            else player.ConsumeItem(inventory, item);
        }

        /// <summary>Interacts with the nearest (or n-th nearest) instance of that prefab (other than the player).</summary>
        private static void Interact(string prefab, bool hold, int nth)
        {
            Player player = Player.m_localPlayer;
            GameObject go = ZNetScene.instance.m_instances.Values
                .Where(v => v != null && v.gameObject != player.gameObject && Utils.GetPrefabName(v.gameObject) == prefab)
                .OrderBy(v => Vector3.Distance(v.transform.position, player.transform.position))
                .Select(v => v.gameObject).Skip(nth - 1).FirstOrDefault();
            if (go == null) System.Console.WriteLine($"(no '{prefab}' nearby)");
            else player.Interact(go, hold, false);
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
