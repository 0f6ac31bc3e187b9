using System.IO;
using System.Linq;
using TenthWorld.Example;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace TenthWorld.Tests
{
    public class UiTests
    {
        [Fact]
        public void Scratch()
        {
            Host.Start();
            TestGame.NewCharacter("Human", "Wizard");
            var w = new StringWriter();
            new GameObject("Settings").AddComponent<Valheim.SettingsGui.Settings>();
            Host.Frames(1);
            foreach (string l in UiHost.Dump()) w.WriteLine(l);
            Host.Do("click Character sheet/Key");
            w.WriteLine(string.Join(",", UiHost.Find("TW_Control_0").name));
            UiHost.Click(UiHost.Find("TW_Control_0/Key"));
            Host.Frames(1);
            Host.Do("press K"); w.WriteLine("sheet open: " + TenthWorld.UI.CharacterSheet.IsOpen);
            foreach (string l in UiHost.Dump()) w.WriteLine(l);
            Host.Do("click Apply");
            w.WriteLine("after apply " + TenthWorld.UI.UiInput.SheetKeyLabel());
            foreach (string l in UiHost.Dump()) w.WriteLine(l);
            File.WriteAllText("/tmp/ui/dump.txt", w.ToString());
        }
    }
}
