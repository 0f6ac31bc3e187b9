/*
 * Starts the bestiary module once at load. It binds config, registers localization strings,
 * defines the creature catalog, hooks the creature builder and adds the console and loot commands.
 * It then subscribes loot and mimic drops to character deaths and Drained clearing to long rests.
 * Each subscription failure is logged as a warning and does not stop Init.
 */
using TenthWorld.Core;

namespace TenthWorld.Bestiary
{
    // Entry point for the bestiary module: binds config, adds localization,
    // defines the catalog and hooks the creature builder, commands and events.
    public static class BestiaryModule
    {
        public static void Init()
        {
            Cfg.Bind();
            SwampCfg.Bind();
            TWStatus.AddLocalization();
            SwampStatus.AddLocalization();
            ScrollItem.AddLocalization();
            PotionItem.AddLocalization();
            Npcs.Cultists.AddLocalization();
            // Catalog.Define comes before CreatureBuilder.Hook and before the command is added, so
            // both find a filled catalog.
            Catalog.Define();
            Npcs.Bandits.AddLocalization();
            CreatureBuilder.Hook();
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new BestiaryCommand());
            LootCommands.Register();
            SwampHooks.Register();
            // Both death handlers share one try, so if the first subscription throws, the mimic
            // handler is not attached either.
            try
            {
                Core.DamagePipeline.OnCharacterDied += LootTables.OnDied;
                Core.DamagePipeline.OnCharacterDied += Mimic.MimicChest.OnDied;
            }
            catch (System.Exception ex)
            {
                Core.TWLog.Warn("[Bestiary] could not hook DamagePipeline.OnCharacterDied (no creature scroll/potion drops, no mimic chest items): " + ex.Message);
            }
            // This has its own try, so a failed rest hook does not affect the death hooks above.
            try
            {
                Core.CharacterApi.OnLongRest += TWDrain.OnLongRest;
            }
            catch (System.Exception ex)
            {
                Core.TWLog.Warn("[Bestiary] could not hook CharacterApi.OnLongRest (Drained will not clear on rest): " + ex.Message);
            }
            Core.TWLog.Info(string.Format("[Bestiary] {0} creatures defined; registration happens at the first menu start", Catalog.All.Count));
        }
    }
}
