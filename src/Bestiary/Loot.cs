using System;
using TenthWorld.Core;
using TenthWorld.Spells;

namespace TenthWorld.Bestiary
{
    // Loot events.
    public static class Loot
    {
        // Fired when a scroll is read, with the spell's id.
        public static event Action<string> OnScrollRead;

        /// <summary>
        /// With no subscriber this does nothing. Handlers run on the caller, and their exceptions
        /// reach it.
        /// </summary>
        internal static void RaiseScrollRead(string spellId) { if (OnScrollRead != null) OnScrollRead(spellId); }
    }
}
