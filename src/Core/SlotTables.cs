using System;
using TenthWorld.Rules;

namespace TenthWorld.Core
{
    /// <summary>
    /// D&D 5e spell slots by caster type and class level. A slot array has 10 entries indexed by
    /// spell level (index 0, cantrips, is unused). SpellPoints turns the slots into the point pool.
    /// </summary>
    public static class SlotTables
    {
        // Rows are class levels 1-20, columns spell levels 1-9.
        private static readonly int[][] Full =
        {
            new[] { 2 },
            new[] { 3 },
            new[] { 4, 2 },
            new[] { 4, 3 },
            new[] { 4, 3, 2 },
            new[] { 4, 3, 3 },
            new[] { 4, 3, 3, 1 },
            new[] { 4, 3, 3, 2 },
            new[] { 4, 3, 3, 3, 1 },
            new[] { 4, 3, 3, 3, 2 },
            new[] { 4, 3, 3, 3, 2, 1 },
            new[] { 4, 3, 3, 3, 2, 1 },
            new[] { 4, 3, 3, 3, 2, 1, 1 },
            new[] { 4, 3, 3, 3, 2, 1, 1 },
            new[] { 4, 3, 3, 3, 2, 1, 1, 1 },
            new[] { 4, 3, 3, 3, 2, 1, 1, 1 },
            new[] { 4, 3, 3, 3, 2, 1, 1, 1, 1 },
            new[] { 4, 3, 3, 3, 3, 1, 1, 1, 1 },
            new[] { 4, 3, 3, 3, 3, 2, 1, 1, 1 },
            new[] { 4, 3, 3, 3, 3, 2, 2, 1, 1 },
        };

        // Half casters get their first slots at level 2.
        private static readonly int[][] Half =
        {
            new int[0],
            new[] { 2 },
            new[] { 3 },
            new[] { 3 },
            new[] { 4, 2 },
            new[] { 4, 2 },
            new[] { 4, 3 },
            new[] { 4, 3 },
            new[] { 4, 3, 2 },
            new[] { 4, 3, 2 },
            new[] { 4, 3, 3 },
            new[] { 4, 3, 3 },
            new[] { 4, 3, 3, 1 },
            new[] { 4, 3, 3, 1 },
            new[] { 4, 3, 3, 2 },
            new[] { 4, 3, 3, 2 },
            new[] { 4, 3, 3, 3, 1 },
            new[] { 4, 3, 3, 3, 1 },
            new[] { 4, 3, 3, 3, 2 },
            new[] { 4, 3, 3, 3, 2 },
        };

        // Pact magic: a few slots, all of the highest slot level the warlock has.
        private static readonly int[] PactCount = { 1, 2, 2, 2, 2, 2, 2, 2, 2, 2, 3, 3, 3, 3, 3, 3, 4, 4, 4, 4 };
        private static readonly int[] PactLevel = { 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5 };

        /// <summary>
        /// Slots per spell level for a class at a level: a new array of 10 entries, all zero for
        /// non-casters and levels below 1. Levels above 20 read as 20. The Wizard gets
        /// <see cref="RulesParams.WizardExtraSlots"/> more slots at every spell level it has.
        /// </summary>
        public static int[] Slots(ClassId cls, int level)
        {
            var slots = new int[10];
            if (level < 1) return slots;
            int row = Math.Min(level, 20) - 1;
            ClassDef cd = ClassData.Get(cls);
            switch (cd != null ? cd.Caster : CasterType.None)
            {
                case CasterType.Full: Full[row].CopyTo(slots, 1); break;
                case CasterType.Half: Half[row].CopyTo(slots, 1); break;
                case CasterType.Pact: slots[PactLevel[row]] = PactCount[row]; break;
            }
            if (cls == ClassId.Wizard)
                for (int n = 1; n <= 9; n++)
                    if (slots[n] > 0) slots[n] += RulesParams.WizardExtraSlots;
            return slots;
        }

        /// <summary>The highest spell level with a slot (0 when there is none).</summary>
        public static int HighestSlotLevel(ClassId cls, int level)
        {
            int[] slots = Slots(cls, level);
            for (int n = 9; n >= 1; n--)
                if (slots[n] > 0) return n;
            return 0;
        }
    }
}
