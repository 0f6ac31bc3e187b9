/*
 * Adds two cheat console commands that give the local player either a spell scroll or Potions of
 * Healing built by LootTables. Both commands answer with a message when no player is spawned or
 * the item cannot be created, and both hand the item over through Give, which drops it on the
 * ground when the inventory cannot take it.
 */
using System;
using System.Linq;
using Jotunn.Managers;
using TenthWorld.Core;

namespace TenthWorld.Bestiary
{
    internal static class LootCommands
    {
        public static void Register()
        {
            // The last argument lists the spell ids from the loot pool as choices for the
            // command's argument.
            CommandManager.Instance.AddConsoleCommand(new TwCommand("tw_scroll",
                "tw_scroll [spell_id]: give yourself a spell scroll (random when no id is given).",
                true, Scroll, () => LootTables.Pool().Select(kv => kv.Key).ToList()));
            CommandManager.Instance.AddConsoleCommand(new TwCommand("tw_potion",
                "tw_potion [amount]: give yourself Potions of Healing.",
                true, Potion, null));
        }

        private static string Scroll(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
                return "Spawn into a world first.";

            // With no argument a random spell id is picked; a given id is trimmed and lowercased
            // before it is checked.
            string id = args != null && args.Length > 0
                ? args[0].Trim().ToLowerInvariant()
                : LootTables.RandomSpellId();
            if (!LootTables.IsKnownSpellId(id))
                return "Unknown spell id '" + id + "'. Try: " + string.Join(", ", LootTables.Pool().Select(kv => kv.Key).ToArray());

            var item = LootTables.NewScroll(id);
            if (item == null)
                return "The scroll item is not registered.";
            return Give(p, item) + " " + ScrollItem.DisplayName(item) + " (level " + LootTables.LevelOf(id) + ")";
        }

        private static string Potion(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
                return "Spawn into a world first.";

            int amount = 1;
            // A failed parse sets amount to 0, which the clamp below raises to 1; so "abc" gives 1
            // and "50" gives 10.
            if (args != null && args.Length > 0)
                int.TryParse(args[0], out amount);

            var item = LootTables.NewPotion(UnityEngine.Mathf.Clamp(amount, 1, 10));
            if (item == null)
                return "The potion item is not registered.";
            // Read before Give: adding to the inventory tops up stacks already there and leaves only the rest in item.
            int stack = item.m_stack;
            return Give(p, item) + " Potion of Healing x" + stack;
        }

        private static string Give(Player p, ItemDrop.ItemData data)
        {
            // When AddItem returns false, the same item data is dropped 1.2 m in front of the
            // player and 1 m up.
            if (p.GetInventory().AddItem(data))
                return "Added:";
            ItemDrop.DropItem(data, 0, p.transform.position + p.transform.forward * 1.2f + UnityEngine.Vector3.up, UnityEngine.Quaternion.identity);
            return "Inventory full, dropped:";
        }
    }
}
