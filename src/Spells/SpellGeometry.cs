/*
 * Works out a spell's effective range and radius for a character by checking that character's
 * per-spell unlocks and using tuning values in their place. Only misty_step has a range unlock.
 * Radius unlocks replace, add to or multiply the base, depending on the spell id.
 */
using TenthWorld.Core;

namespace TenthWorld.Spells
{
    // Spell distances with the per-spell unlocks applied.
    internal static class SpellGeometry
    {
        internal static float Range(SpellDef spell, CharacterRecord rec)
        {
            if (spell.Id != "misty_step" || !SpellUnlocks.Has(rec, spell.Id, "far"))
            {
                return spell.Range;
            }

            // Only the "far" unlock on misty_step reaches here; every other spell keeps its
            // definition range.
            return SpellTuning.Get("MistyStepUnlockRange");
        }

        // Radius unlocks either replace the base radius or add to it.
        internal static float Radius(SpellDef spell, CharacterRecord rec)
        {
            if (!SpellUnlocks.Has(rec, spell.Id, "radius"))
            {
                return spell.Radius;
            }

            // A base radius of 5 with a bonus of 2 gives 7 for thunderwave, while entangle
            // multiplies instead. An unlock on a spell missing from this list keeps the base
            // radius.
            switch (spell.Id)
            {
                case "acid_splash": return SpellTuning.Get("AcidUnlockRadius");
                case "thunderwave": return spell.Radius + SpellTuning.Get("ThunderwaveRadiusBonus");
                case "sleep": return spell.Radius + SpellTuning.Get("SleepRadiusBonus");
                case "bless": return SpellTuning.Get("BlessUnlockRadius");
                case "entangle": return spell.Radius * SpellTuning.Get("EntangleRadiusMultiplier");
                case "moonbeam": return spell.Radius + SpellTuning.Get("MoonbeamRadiusBonus");
            }

            return spell.Radius;
        }
    }
}
