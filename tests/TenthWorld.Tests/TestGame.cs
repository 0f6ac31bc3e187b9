using System.Collections.Generic;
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

        /// <summary>A new confirmed character of this race and class, with cheats on.</summary>
        public static string NewCharacter(string race, string cls)
        {
            global::Terminal.m_cheat = true;
            return Text("tw_reset confirm", "tw_setrace " + race, "tw_setclass " + cls);
        }

        public static global::Player Player => global::Player.m_localPlayer;
    }
}
