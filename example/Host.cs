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
        /// <summary>Tooltips and hover texts read off the screen since the last NewOutput.</summary>
        private static readonly List<string> s_read = new List<string>();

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
                // Player actions, through the game's own calls on the local player.
                case "biome":
                    Heightmap.HostBiome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), rest, true);
                    Player.m_localPlayer.AddKnownBiome(new BiomeSector(Heightmap.HostBiome)); Frames(1); return;
                case "sleep":
                    Player.m_localPlayer.AttachStart(Player.m_localPlayer.transform, null, true, true, false, "attach_bed", Vector3.zero);
                    Player.m_localPlayer.SetSleeping(true); Frames(1); return;
                case "wake": Player.m_localPlayer.SetSleeping(false); Player.m_localPlayer.AttachStop(); Frames(1); return;
                case "sit": Player.m_localPlayer.StartEmote("sit"); Frames(1); return;
                case "use": Use(parts[1]); Frames(1); return;
                case "craft": Craft(parts[1], parts.Length > 2 ? int.Parse(parts[2]) : 1); Frames(1); return;
                case "tooltip": Tooltip(parts[1]); return;
                case "look": Look(parts[1]); return;
                case "aim": Aim(parts[1]); Frames(1); return;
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

        /// <summary>Uses an item of that prefab from the inventory, as its "use" does (eats, drinks, reads; equips or unequips what
        /// is worn or held), taking one from ObjectDB if none is there.</summary>
        private static void Use(string prefab)
        {
            Player player = Player.m_localPlayer;
            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData item = Carried(prefab) ?? inventory.AddItem(prefab, 1, 1, 0, 0L, "");
            if (item == null) System.Console.WriteLine($"(no item called '{prefab}')");
            else player.UseItem(inventory, item, true);
        }

        /// <summary>The first inventory item made from that prefab (at that quality, if given), however it got there.</summary>
        private static ItemDrop.ItemData Carried(string prefab, int quality = -1) => Player.m_localPlayer.GetInventory().GetAllItems()
            .FirstOrDefault(i => i.m_dropPrefab != null && Utils.GetPrefabName(i.m_dropPrefab) == prefab && (quality < 0 || i.m_quality == quality));

        /// <summary>Crafts the item from its recipe, or upgrades one carried at the quality below, as the crafting window's button does.</summary>
        private static void Craft(string prefab, int quality)
        {
            InventoryGui gui = InventoryGui.instance;
            gui.m_craftRecipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.name == prefab);
            gui.m_craftUpgradeItem = quality > 1 ? Carried(prefab, quality - 1) : null;
            if (gui.m_craftRecipe == null) System.Console.WriteLine($"(no recipe for '{prefab}')");
            else if (quality > 1 && gui.m_craftUpgradeItem == null) System.Console.WriteLine($"(no '{prefab}' of quality {quality - 1} to upgrade)");
            else gui.DoCrafting(Player.m_localPlayer);
        }

        /// <summary>Prints the tooltip of that inventory item as the inventory shows it on hover: title, then text.</summary>
        private static void Tooltip(string prefab)
        {
            ItemDrop.ItemData item = Carried(prefab);
            if (item == null) { System.Console.WriteLine($"(no '{prefab}' in the inventory)"); return; }
            var tooltip = new GameObject("tooltip").AddComponent<UITooltip>();
            var grid = new GameObject("grid").AddComponent<InventoryGrid>();
            grid.CreateItemTooltip(item, tooltip);
            s_read.Add(Localization.instance.Localize(tooltip.m_topic + "\n" + tooltip.m_text));
            UnityEngine.Object.Destroy(tooltip.gameObject);
            UnityEngine.Object.Destroy(grid.gameObject);
        }

        /// <summary>Prints the hover text of the nearest instance of that prefab, as the HUD shows it under the crosshair.</summary>
        private static void Look(string prefab)
        {
            Hoverable hoverable = Nearest(prefab)?.GetComponentInParent<Hoverable>();
            if (hoverable == null) System.Console.WriteLine($"(no '{prefab}' with a hover text nearby)");
            else s_read.Add(hoverable.GetHoverText());
        }

        /// <summary>Turns the player (and so the camera) to the nearest instance of that prefab, as the mouse does: the body
        /// to face it, the view up or down onto it (a creature's middle, anything else where it stands).</summary>
        private static void Aim(string prefab)
        {
            Player player = Player.m_localPlayer;
            GameObject go = Nearest(prefab);
            if (go == null) { System.Console.WriteLine($"(no '{prefab}' nearby)"); return; }
            Character character = go.GetComponent<Character>();
            Vector3 dir = (character != null ? character.GetCenterPoint() : go.transform.position) - player.GetEyePoint();
            player.transform.rotation = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.z));
            player.m_lookPitch = -Mathf.Atan2(dir.y, new Vector2(dir.x, dir.z).magnitude) * Mathf.Rad2Deg;
        }

        /// <summary>Interacts with the nearest (or n-th nearest) instance of that prefab (other than the player).</summary>
        private static void Interact(string prefab, bool hold, int nth)
        {
            GameObject go = Nearest(prefab, nth);
            if (go == null) System.Console.WriteLine($"(no '{prefab}' nearby)");
            else Player.m_localPlayer.Interact(go, hold, false);
        }

        /// <summary>The nearest (or n-th nearest) networked instance of that prefab, other than the local player.</summary>
        private static GameObject Nearest(string prefab, int nth = 1)
        {
            Player player = Player.m_localPlayer;
            return ZNetScene.instance.m_instances.Values
                .Where(v => v != null && v.gameObject != player.gameObject && Utils.GetPrefabName(v.gameObject) == prefab)
                .OrderBy(v => Vector3.Distance(v.transform.position, player.transform.position))
                .Select(v => v.gameObject).Skip(nth - 1).FirstOrDefault();
        }

        private static KeyCode Key(string name)
        {
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Alpha" + name;
            return (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
        }

        /// <summary>What the console, the centre/corner messages and the texts read off the screen showed since the last call.</summary>
        public static List<string> NewOutput()
        {
            var lines = new List<string>();
            lines.AddRange(Terminal.Output.Skip(_printedOutput));
            _printedOutput = Terminal.Output.Count;
            lines.AddRange(MessageHud.Shown.Skip(_printedMessages).Select(m => "[message] " + m));
            _printedMessages = MessageHud.Shown.Count;
            lines.AddRange(s_read);
            s_read.Clear();
            return lines;
        }
    }
}
