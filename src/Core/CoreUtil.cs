/*
 * HpPerLevelText reads CoreConfig.HpPerLevelScale.Value directly rather than a value pushed to the
 * rules, and falls back to the 0.5 default while the entry is unbound. Msg sends text to the local
 * player, swallows failures and does nothing when there is no local player.
 */
using System.Globalization;

namespace TenthWorld.Core
{
    /// <summary>
    /// Small shared helpers: credits text, the per-level HP line for the UI and
    /// player messages. Nothing here hooks the game.
    /// </summary>
    internal static class CoreUtil
    {
        /// <summary>
        /// Attribution text for the reference material the rules adapt. CreditsFooter is its
        /// one-line short form.
        /// </summary>
        internal const string CreditsText =
            "TenthWorld - credits & legal\n" +
            "This work includes material taken from the System Reference Document 5.1 " +
            "(\"SRD 5.1\") by Wizards of the Coast LLC and available at " +
            "https://dnd.wizards.com/resources/systems-reference-document. The SRD 5.1 is " +
            "licensed under the Creative Commons Attribution 4.0 International License " +
            "available at https://creativecommons.org/licenses/by/4.0/legalcode.\n" +
            "This work includes material from the System Reference Document 5.2.1 " +
            "(\"SRD 5.2.1\") by Wizards of the Coast LLC, available at " +
            "https://www.dndbeyond.com/srd. The SRD 5.2.1 is licensed under the Creative " +
            "Commons Attribution 4.0 International License, available at " +
            "https://creativecommons.org/licenses/by/4.0/legalcode.\n" +
            "SRD material has been adapted for a real-time video game: rules, numbers and text " +
            "were changed (no dice, skill-based scaling, merged ability scores, simplified " +
            "classes). Unofficial fan content; not affiliated with or endorsed by Wizards of " +
            "the Coast or Iron Gate.";

        /// <summary>
        /// The "Hit Points" line of the class / level-up UI: the common per-level
        /// line, plus the CON modifier note when detailed.
        /// </summary>
        internal static string HpPerLevelText(ClassDef cd, bool withCon)
        {
            // A null class gives an empty string instead of a line.
            if (cd == null) return "";
            // HpPerLevelScale stays null until CoreConfig.Init binds it, and 0.5 matches its bound
            // default.
            float scale = CoreConfig.HpPerLevelScale != null ? CoreConfig.HpPerLevelScale.Value : 0.5f;
            // The CON modifier is not added here. With withCon the scale is shown as the per-point
            // CON rate instead. Example: hit die 10 at scale 0.5 gives (5 + 1) x 0.5 = 3, shown as
            // '+3', and hit die 8 gives '+2.5'.
            float v = (cd.HitDie / 2f + 1f) * scale;
            // Invariant culture with '0.#' keeps a dot as decimal separator and at most one
            // decimal: 3 prints as '3' and 2.5 as '2.5' on every locale.
            string line = "+" + v.ToString("0.#", CultureInfo.InvariantCulture);
            return withCon
                ? line + " (and " + scale.ToString("0.#", CultureInfo.InvariantCulture) + " per CON modifier point)"
                : line;
        }

        internal const string CreditsFooter = "Credits: tw_credits  |  SRD 5.1 / 5.2.1  CC-BY-4.0";

        /// <summary>
        /// Nothing is shown while Player.m_localPlayer is null. Any exception from sending is
        /// logged at debug level and not rethrown.
        /// </summary>
        internal static void Msg(MessageHud.MessageType type, string text)
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p != null) p.Message(type, text);
            }
            catch (System.Exception e) { TWLog.Debug("[Core] message failed: " + e.Message); }
        }
    }
}
