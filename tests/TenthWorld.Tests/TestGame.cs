using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using TenthWorld.Example;

namespace TenthWorld.Tests
{
    /// <summary>The one started game the tests share, driven as the example drives it.</summary>
    internal static class TestGame
    {
        static TestGame() => Host.Start();

        /// <summary>Runs input lines (console commands or player actions); returns what the console and messages showed.</summary>
        public static List<string> Do(params string[] lines)
        {
            Host.NewOutput();
            foreach (string line in lines) Host.Do(line);
            return Host.NewOutput();
        }

        public static string Text(params string[] lines) => string.Join("\n", Do(lines));

        /// <summary>What the console and messages showed while act ran (plus one frame).</summary>
        public static string Capture(Action act)
        {
            Host.NewOutput();
            act();
            Host.Frames(1);
            return string.Join("\n", Host.NewOutput());
        }

        /// <summary>Runs act with the setting at that value, then puts the old value back.</summary>
        public static void WithSetting<T>(ConfigEntry<T> entry, T value, Action act)
        {
            T before = entry.Value;
            entry.Value = value;
            try { act(); }
            finally { entry.Value = before; }
        }

        /// <summary>A new confirmed character of this race and class, with cheats on.</summary>
        public static string NewCharacter(string race, string cls)
        {
            global::Terminal.m_cheat = true;
            return Text("tw_reset confirm", "tw_setrace " + race, "tw_setclass " + cls);
        }

        public static global::Player Player => global::Player.m_localPlayer;
    }

    internal static class TestFolder
    {
        // Before any test (some start the host themselves): a BepInEx folder of the tests' own, empty, so a settings
        // file a user left changes nothing here.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Set()
        {
            BepInEx.Paths.BepInExRootPath = Path.Combine(AppContext.BaseDirectory, "BepInEx");
            if (Directory.Exists(BepInEx.Paths.BepInExRootPath)) Directory.Delete(BepInEx.Paths.BepInExRootPath, true);
        }
    }
}
