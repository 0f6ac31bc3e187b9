using System.Linq;
using BepInEx.Logging;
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
    }
}
