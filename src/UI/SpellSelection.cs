/*
 * Pure helpers for choosing and cycling spell-bar slots, where a slot counts as filled when its
 * string is not null or empty.
 */
namespace TenthWorld.UI
{
    public static class SpellSelection
    {
        public static int Resolve(string[] bar, int selected)
        {
            if (bar == null || bar.Length == 0) return -1;
            if (selected >= 0 && selected < bar.Length && !string.IsNullOrEmpty(bar[selected])) return selected;
            for (int i = 0; i < bar.Length; i++) if (!string.IsNullOrEmpty(bar[i])) return i;
            return -1;
        }

        public static int Cycle(string[] bar, int selected, bool reverse)
        {
            int first = Resolve(bar, selected);
            if (first < 0) return -1;
            // Steps wrap around the bar. With length 4, first 0 and reverse set, n=1 gives
            // (0-1+4)%4 = 3. If no other slot is filled, the loop ends and first is returned.
            for (int n = 1; n <= bar.Length; n++)
            {
                int slot = (first + (reverse ? -n : n) + bar.Length) % bar.Length;
                if (!string.IsNullOrEmpty(bar[slot])) return slot;
            }
            return first;
        }

        public static bool CanAttempt(int spellLevel, bool consumed, float cooldownLeft = 0f)
        {
            // A level-0 spell may still be attempted after being consumed once its cooldown
            // reaches zero; spells of other levels need consumed to be false.
            return spellLevel == 0 ? !consumed || cooldownLeft <= 0f : !consumed;
        }

        internal static bool SuppressPrimary(bool suppressed, bool menuBlocking, bool physicalHeld, bool attack, bool hold)
        {
            return (menuBlocking || suppressed) && (physicalHeld || attack || hold);
        }
    }
}
