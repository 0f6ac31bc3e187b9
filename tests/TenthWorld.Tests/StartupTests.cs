/*
 * Starts the plugin host and checks what startup leaves behind: log lines, configuration bindings,
 * registered prefabs and RPCs. Every test calls Host.Start() first. Tests run one at a time
 * because they share static state such as ManualLogSource.Lines, CoreConfig entries and
 * TWConfig.File.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using TenthWorld.Bestiary;
using TenthWorld.Core;
using TenthWorld.Rules;
using TenthWorld.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TenthWorld.Tests
{
    public class StartupTests
    {
        [Fact]
        public void PluginStartsEveryModuleAndAppliesAllPatches()
        {
            Host.Start();
            var log = ManualLogSource.Lines;
            foreach (string module in new[] { "Faith", "Core", "Spells", "Features", "UI", "Bestiary" })
                Assert.Contains(log, l => l.Contains($"[{module}] initialised"));
            string summary = log.Single(l => l.Contains("[Harmony] patch classes:"));
            // The pattern needs a count starting with 1 to 9, so at least one patch class applied,
            // and exactly zero failures at the end of the line.
            Assert.Matches(@"patch classes: [1-9]\d* ok / 0 failed$", summary);
            Assert.Contains(log, l => l.EndsWith("TenthWorld Awake complete"));
        }

        [Fact]
        public void ConfigurationIsAdminOnlyAndPushedToTheRulesOnChange()
        {
            Host.Start();
            var tags = CoreConfig.MaxLevel.Description.Tags;
            // Single throws unless exactly one ConfigurationManagerAttributes tag exists, so a
            // missing or duplicated tag also fails the test.
            Assert.True(tags.OfType<ConfigurationManagerAttributes>().Single().IsAdminOnly);
            int before = CoreConfig.MaxLevel.Value;
            try
            {
                // Setting the value is what pushes it into RulesParams and the tw_info text, so
                // both reflect the new value without another startup.
                CoreConfig.MaxLevel.Value = before + 2;
                Assert.Equal(before + 2, RulesParams.MaxLevel);
                Assert.Contains($"MaxLevel {before + 2}", TestGame.Text("tw_info"));
            }
            finally { CoreConfig.MaxLevel.Value = before; }
        }

        [Fact]
        public void TheSettingsFileWrittenAtStartGivesItsEditedValuesToTheNextStart()
        {
            Host.Start();
            // The plugin's file as a user edits it (a word where a number goes is left unread), bound by the plugin again.
            string edited = TWConfig.File.ConfigFilePath + ".edited";
            // The edit goes to a copy, so the file written at startup stays unchanged. Replace
            // only matches the exact key and value text, so a different written default would
            // leave 0.5 unset and fail the assertion.
            File.WriteAllText(edited, File.ReadAllText(TWConfig.File.ConfigFilePath)
                .Replace("GoblinDashChance = 0.3", "GoblinDashChance = 0.5").Replace("MimicChance = 0.1", "MimicChance = often"));
            ConfigFile started = TWConfig.File;
            // The finally block rebinds to the startup file, so later tests read the original Cfg
            // values.
            try
            {
                TWConfig.File = new ConfigFile(edited, false);
                Cfg.Bind();
                Assert.Equal(0.5f, Cfg.GoblinDashChance.Value);
                Assert.Equal(0.1f, Cfg.MimicChance.Value);
            }
            finally { TWConfig.File = started; Cfg.Bind(); }
        }

        [Fact]
        public void MenuStartRegistersTheModsContentAndWorldStartItsRpcs()
        {
            Host.Start();
            var scene = ZNetScene.instance;
            foreach (string prefab in new[] { "TW_Goodberry", "TW_GoodberryRestoring", "TW_StaffWood", "TW_StaffAshwood", "TW_SpiritGuardian",
                "TW_PactHound", "TW_SpellScroll", "TW_PotionHealing", "TW_BanditBow", "TW_NecroStaff", "TW_Mimic" })
                Assert.NotNull(scene.GetPrefab(prefab));
            var log = ManualLogSource.Lines;
            // Expects all 30 creatures registered, with none skipped.
            Assert.Contains(log, l => l.Contains("[Bestiary] registered 30/30 creatures"));
            Assert.Contains(log, l => l.Contains("registered routed RPC TW_XpAward"));
            Assert.Contains(log, l => l.Contains("registered routed RPCs TW_SpellFx, TW_SpellEnd, TW_Dispel"));
        }
    }
}
