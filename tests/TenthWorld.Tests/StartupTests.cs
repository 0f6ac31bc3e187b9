using System.Linq;
using BepInEx.Logging;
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
            Assert.Matches(@"patch classes: [1-9]\d* ok / 0 failed$", summary);
            Assert.Contains(log, l => l.EndsWith("TenthWorld Awake complete"));
        }

        [Fact]
        public void ConfigurationIsAdminOnlyAndPushedToTheRulesOnChange()
        {
            Host.Start();
            var tags = CoreConfig.MaxLevel.Description.Tags;
            Assert.True(tags.OfType<ConfigurationManagerAttributes>().Single().IsAdminOnly);
            int before = CoreConfig.MaxLevel.Value;
            try
            {
                CoreConfig.MaxLevel.Value = before + 2;
                Assert.Equal(before + 2, RulesParams.MaxLevel);
                Assert.Contains($"MaxLevel {before + 2}", TestGame.Text("tw_info"));
            }
            finally { CoreConfig.MaxLevel.Value = before; }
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
            Assert.Contains(log, l => l.Contains("[Bestiary] registered 30/30 creatures"));
            Assert.Contains(log, l => l.Contains("registered routed RPC TW_XpAward"));
            Assert.Contains(log, l => l.Contains("registered routed RPCs TW_SpellFx, TW_SpellEnd, TW_Dispel"));
        }
    }
}
