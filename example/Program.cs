// The start: boots the stand-in game with TenthWorld loaded, then reads stdin lines
// (console commands, or what a player does: press/hold/release <key>, click/hover <ui>, wait <s>, screen).
using System;

namespace TenthWorld.Example
{
    public static class Program
    {
        public static void Main()
        {
            Host.Start();
            Print();
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#")) System.Console.WriteLine("> " + line.Trim());
                Host.Do(line);
                Print();
            }
        }

        private static void Print()
        {
            foreach (string l in Host.NewOutput()) System.Console.WriteLine(l);
        }
    }
}
