/*
 * Handles the tw_bestiary console command, which prints either a table of every catalog creature
 * or one creature's details. Run sends the first argument to Detail, or calls List when there is
 * none. Both read Catalog.All, which BestiaryModule.Init fills through Catalog.Define. Any
 * exception is turned into an error line and logged. The text goes to the calling terminal when
 * there is one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jotunn.Entities;

namespace TenthWorld.Bestiary
{
    // tw_bestiary: list/inspect TenthWorld creatures straight from the Catalog,
    // including whether each is enabled and registered, so the live creature set
    // can be audited in game without reading config files.
    internal sealed class BestiaryCommand : ConsoleCommand
    {
        public override string Name { get { return "tw_bestiary"; } }
        public override string Help
        {
            get { return "tw_bestiary: list the TenthWorld creatures (TW_ prefabs) and whether they are enabled. 'tw_bestiary <name>' shows details. Spawn with: spawn TW_<Name> (devcommands)."; }
        }
        public override bool IsCheat { get { return false; } }

        public override void Run(string[] args, Terminal context)
        {
            string text;
            try
            {
                // Only args[0] is read, so "tw_bestiary a b" looks up "a" and drops "b".
                text = (args != null && args.Length > 0) ? Detail(args[0]) : List();
            }
            catch (Exception ex)
            {
                // The player sees only the message, while the log gets the whole exception with
                // its stack trace.
                text = "error: " + ex.Message;
                Core.TWLog.Error(string.Format("[Bestiary] tw_bestiary failed: {0}", ex));
            }

            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // The calling terminal comes first and Console.instance is the fallback. When both are
            // null the text is dropped without a trace.
            if (context != null)
            {
                context.AddString(text);
                return;
            }
            if (Console.instance != null)
            {
                Console.instance.Print(text);
            }
        }

        public override List<string> CommandOptionList()
        {
            // Completions are bare Ids without the TW_ prefix. Detail accepts both forms, so
            // either one works.
            return Catalog.All.Select(d => d.Id).ToList();
        }

        // --- output -------------------------------------------------------

        private static string List()
        {
            StringBuilder sb = new StringBuilder();
            // The count in the header comes from Catalog.All, but the rows come from
            // CreatureBuilder.Describe, and each row is indented by two spaces.
            sb.AppendLine("TenthWorld bestiary (" + Catalog.All.Count + " creatures) - prefab, CR, max HP, damage multiplier, status");
            foreach (string line in CreatureBuilder.Describe())
            {
                sb.AppendLine("  " + line);
            }
            sb.Append("Details: tw_bestiary <name>.  Spawn: spawn TW_<Name> (devcommands).  Loot: tw_scroll [spell_id], tw_potion [amount] (devcommands).");
            return sb.ToString();
        }

        private static string Detail(string arg)
        {
            // The prefix check ignores case and so does the match. "tw_Foo" becomes "Foo" and
            // would match an Id "foo".
            string key = arg.StartsWith("TW_", StringComparison.OrdinalIgnoreCase) ? arg.Substring(3) : arg;
            CreatureDef def = Catalog.All.FirstOrDefault(d => string.Equals(d.Id, key, StringComparison.OrdinalIgnoreCase));
            if (def == null)
            {
                return "Unknown creature '" + arg + "'. Try: " + string.Join(", ", Catalog.All.Select(d => d.Id).ToArray());
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(def.Prefab + " - " + def.DisplayName + " (CR " + CreatureBuilder.FormatCr(def.Cr) + ", built from " + (def.Base ?? "-") + ")");
            // A null Enabled entry shows as false, and a null SpawnMultiplier shows "?" in place
            // of a number.
            sb.AppendLine("  registered: " + def.Registered + ", natural spawns enabled: " + (def.Enabled != null && def.Enabled.Value) + ", spawn multiplier " + (def.SpawnMultiplier != null ? def.SpawnMultiplier.Value.ToString("0.##") : "?"));
            // Bound config values win over the catalog's def.Health and def.DamageScale, so this
            // shows the live numbers.
            sb.AppendLine("  HP " + (def.HealthCfg != null ? def.HealthCfg.Value : def.Health).ToString("0") + ", damage x" + (def.DamageCfg != null ? def.DamageCfg.Value : def.DamageScale).ToString("0.##") + ", scale " + def.Scale.ToString("0.##"));
            sb.AppendLine("  vanilla: " + def.VanillaNote);
            sb.AppendLine("  mechanic: " + def.Mechanic);
            if (def.Spawns.Length == 0)
            {
                sb.AppendLine("  spawns: none of its own (group member / console only)");
            }
            else
            {
                foreach (SpawnRule r in def.Spawns)
                {
                    sb.AppendLine("  spawn: " + r.Describe());
                }
            }
            // These names are the config keys built from the Id, all under the Bestiary section.
            sb.Append("  config: Bestiary/" + def.Id + "Enabled, " + def.Id + "SpawnMultiplier, " + def.Id + "Health, " + def.Id + "DamageMultiplier");
            return sb.ToString();
        }
    }
}
