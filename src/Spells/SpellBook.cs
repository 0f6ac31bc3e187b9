using System;
using TenthWorld.Core;
using TenthWorld.Bestiary;

namespace TenthWorld.Spells
{
    /// <summary>
    /// Keeps the character's list of known spells and lets a spell be learned,
    /// either from a scroll read by a wizard or through the admin cheat.
    /// </summary>
    internal static class SpellBook
    {
        internal static void Init()
        {
            Loot.OnScrollRead += OnScrollRead;
            CharacterApi.OnLongRest += OnLongRest;
        }

        private static bool OnClassList(SpellDef s, ClassId cls) => s != null && System.Array.IndexOf(s.Classes, cls) >= 0;

        private static void OnScrollRead(string spellId)
        {
            try
            {
                bool ok = Learn(spellId, false, out string msg);
                // The message is shown whether or not learning succeeded.
                SpellEngine.Notify(msg);
                if (!ok) TWLog.Debug("[Spells] scroll not learned: " + msg);
            }
            catch (Exception e) { TWLog.Error("[Spells] scroll handler failed: " + e); }
        }

        /// <summary>On a long rest the local player's light spell ends and friendly skeletons are dismissed.</summary>
        private static void OnLongRest()
        {
            try
            {
                Player lp = Player.m_localPlayer;
                if (lp != null)
                    SpellStatus.Get(lp, SpellStatus.H_Light)?.End();   // any light goes out
                // Runs even with no local player, since it sits outside the null check.
                SpellSummons.UnsummonKind("Skeleton_Friendly");        // the companion type slips away too
            }
            catch (Exception e) { TWLog.Debug("[Spells] long rest cleanup failed: " + e.Message); }
        }

        /// <summary>Add a spell to the known list. cheat=true bypasses class/level checks and lets anyone learn it.</summary>
        internal static bool Learn(string spellId, bool cheat, out string message)
        {
            var c = CharacterApi.Local;
            var def = SpellEngine.Get(spellId);
            if (c == null || !c.Confirmed) { message = "You have no character yet."; return false; }
            if (def == null) { message = "Unknown spell '" + spellId + "'."; return false; }
            // The cheat skips only this check and the list and level checks below, not the
            // character or unknown-spell checks.
            if (!cheat && c.Class != ClassId.Wizard) { message = "Only wizards can learn a spell from a scroll."; return false; }

            // Created here so Contains and Add below never see null.
            if (c.KnownSpells == null) c.KnownSpells = new System.Collections.Generic.List<string>();
            // Checked before the cheat branch, so even the cheat cannot add a duplicate entry.
            // Spells the engine counts as free are treated as already known.
            if (c.KnownSpells.Contains(def.Id) || SpellEngine.IsFreeSpell(c, def)) { message = "You already know " + def.Name + "."; return false; }

            if (!cheat)
            {
                if (!OnClassList(def, ClassId.Wizard)) { message = def.Name + " is not on the wizard spell list."; return false; }
                if (def.Level > CharacterApi.HighestSlotLevel(c)) { message = def.Name + " is beyond your power (level " + def.Level + " spell)."; return false; }
            }

            c.KnownSpells.Add(def.Id);
            CharacterApi.MarkDirty();
            message = "Learned " + def.Name + ".";
            return true;
        }
    }

    /// <summary>
    /// Counts hits that fall within a sliding time window.
    /// </summary>
    internal sealed class FrostSequence
    {
        private readonly System.Collections.Generic.Queue<float> Hits = new System.Collections.Generic.Queue<float>();

        /// <summary>Register a hit. True when the needed number of hits has occurred inside the window.</summary>
        internal bool Hit(float time, int needed, float window)
        {
            while (Hits.Count > 0 && time - Hits.Peek() > window) Hits.Dequeue();
            // Stale hits are pruned before this. A hit exactly window seconds old is kept, since
            // the test is strictly greater.
            Hits.Enqueue(time);
            // A needed of 1 or less makes every hit succeed.
            if (Hits.Count < needed) return false;
            // Clearing means the next success needs a full fresh set of hits. Example: needed 3,
            // window 2, hits at 0, 1, 1.5 return true on the third, and a hit at 2 starts counting
            // from one.
            Hits.Clear();
            return true;
        }
    }
}
