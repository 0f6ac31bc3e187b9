/*
 * Builds Valheim StatusEffect objects for the mod's spell effects from a fixed definition table,
 * registers them with Jotunn along with their English strings, and later fills in icons from the
 * spell list. RegisterAll must run before AssignIcons, because icons are only set on instances
 * that registration stored in Created. The other helpers apply, query, remove and dispel these
 * effects by name hash through each character's SEMan, and end them by cast nonce. PassLegendary
 * keeps a daily resistance counter on a boss's ZDO.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TenthWorld.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TenthWorld.Spells
{
    /// <summary>
    ///     Spell effects as Valheim StatusEffects: one StatusEffect per spell effect, with English
    ///     names and tooltips and icons from the spell list.
    /// </summary>
    internal static class SpellStatus
    {
        // status effect hashes
        public static readonly int H_Bless = "SE_TW_Bless".GetStableHashCode();
        /// <summary>
        /// Each string equals the Name of its Def, so the hash matches the registered effect.
        /// SEMan's add and lookup calls below go by this hash, so renaming only one side breaks
        /// them.
        /// </summary>
        public static readonly int H_ShieldOfFaith = "SE_TW_ShieldOfFaith".GetStableHashCode();
        public static readonly int H_Barkskin = "SE_TW_Barkskin".GetStableHashCode();
        public static readonly int H_Shield = "SE_TW_Shield".GetStableHashCode();
        public static readonly int H_Light = "SE_TW_Light".GetStableHashCode();
        public static readonly int H_Shillelagh = "SE_TW_Shillelagh".GetStableHashCode();
        public static readonly int H_Rebuke = "SE_TW_HellishRebuke".GetStableHashCode();
        public static readonly int H_MageArmor = "SE_TW_MageArmor".GetStableHashCode();
        public static readonly int H_Haste = "SE_TW_Haste".GetStableHashCode();
        public static readonly int H_Lethargy = "SE_TW_Lethargy".GetStableHashCode();
        public static readonly int H_Invisible = "SE_TW_Invisibility".GetStableHashCode();
        public static readonly int H_FaerieFire = "SE_TW_FaerieFire".GetStableHashCode();
        public static readonly int H_Guided = "SE_TW_Guided".GetStableHashCode();
        public static readonly int H_Corroded = "SE_TW_Corroded".GetStableHashCode();
        public static readonly int H_Mocked = "SE_TW_Mocked".GetStableHashCode();
        public static readonly int H_Mark = "SE_TW_HuntersMark".GetStableHashCode();
        public static readonly int H_Silenced = "SE_TW_Silenced".GetStableHashCode();
        public static readonly int H_NoHeal = "SE_TW_NoHeal".GetStableHashCode();
        public static readonly int H_Slowed = "SE_TW_Slowed".GetStableHashCode();
        /// <summary>
        /// H_Rooted hashes the Restrained effect's name, not a name based on the field.
        /// </summary>
        public static readonly int H_Rooted = "SE_TW_Restrained".GetStableHashCode();
        public static readonly int H_Frightened = "SE_TW_Frightened".GetStableHashCode();
        public static readonly int H_Held = "SE_TW_Held".GetStableHashCode();
        public static readonly int H_Asleep = "SE_TW_Asleep".GetStableHashCode();
        public static readonly int H_Incap = "SE_TW_Incapacitated".GetStableHashCode();
        public static readonly int H_Goodberry = "SE_TW_Goodberry".GetStableHashCode();

        /// <summary>
        /// One row of the effect table. Name becomes the ScriptableObject name and so its hash. Loc
        /// is the localization key for the name, with "_tip" appended for the tooltip. Ttl is the
        /// default duration in seconds. IconSpell is tried first as a spell id and then as an icon
        /// name.
        /// </summary>
        private sealed class Def
        {
            public string Name;
            public Type Type;
            public string Loc;
            public string English, Tip;
            public float Ttl;
            public string IconSpell;
            public bool Hidden;
        }

        /// <summary>
        /// This order is the order of registration and of icon assignment. A Def whose Type fails
        /// to build is logged and skipped without stopping the rest.
        /// </summary>
        private static readonly List<Def> Defs = new List<Def>
        {
            new Def { Name = "SE_TW_Bless", Type = typeof(SE_TW_Bless), Loc = "tw_se_bless", English = "Bless",
                Tip = "Deal more damage.", Ttl = 60f, IconSpell = "bless" },
            new Def { Name = "SE_TW_ShieldOfFaith", Type = typeof(SE_TW_ShieldOfFaith), Loc = "tw_se_shield_of_faith",
                English = "Shield of Faith", Tip = "Take 20% less damage.", Ttl = 60f, IconSpell = "shield_of_faith" },
            new Def { Name = "SE_TW_Barkskin", Type = typeof(SE_TW_Barkskin), Loc = "tw_se_barkskin",
                English = "Barkskin", Tip = "Take 25% less damage.", Ttl = 600f, IconSpell = "barkskin" },
            new Def { Name = "SE_TW_Shield", Type = typeof(SE_TW_Shield), Loc = "tw_se_shield",
                English = "Shield", Tip = "Take 50% less damage.", Ttl = 6f, IconSpell = "shield" },
            new Def { Name = "SE_TW_Light", Type = typeof(SE_TW_Light), Loc = "tw_se_light",
                English = "Light", Tip = "A glowing orb follows you.", Ttl = 3600f, IconSpell = "light" },
            new Def { Name = "SE_TW_Shillelagh", Type = typeof(SE_TW_Shillelagh), Loc = "tw_se_shillelagh",
                English = "Shillelagh", Tip = "Your Club hits harder and uses MAG.", Ttl = 60f, IconSpell = "shillelagh" },
            new Def { Name = "SE_TW_HellishRebuke", Type = typeof(SE_TW_HellishRebuke), Loc = "tw_se_hellish_rebuke",
                English = "Hellish Rebuke", Tip = "The next creature that hits you burns.", Ttl = 10f, IconSpell = "hellish_rebuke" },
            new Def { Name = "SE_TW_MageArmor", Type = typeof(SE_TW_MageArmor), Loc = "tw_se_mage_armor",
                English = "Mage Armor", Tip = "Your armor counts as at least the magical minimum for your progression.", Ttl = 28800f, IconSpell = "mage_armor" },
            new Def { Name = "SE_TW_Haste", Type = typeof(SE_TW_Haste), Loc = "tw_se_haste",
                English = "Haste", Tip = "Faster movement, attacks and stamina regeneration.", Ttl = 60f, IconSpell = "haste" },
            new Def { Name = "SE_TW_Lethargy", Type = typeof(SE_TW_Lethargy), Loc = "tw_se_lethargy",
                English = "Lethargy", Tip = "Slowed after the haste ran out.", Ttl = 3f, IconSpell = "Encumbered" },
            new Def { Name = "SE_TW_Invisibility", Type = typeof(SE_TW_Invisibility), Loc = "tw_se_invisibility",
                English = "Invisible", Tip = "Monsters cannot see you until you attack or cast.", Ttl = 60f, IconSpell = "invisibility" },
            new Def { Name = "SE_TW_Guided", Type = typeof(SE_TW_Guided), Loc = "tw_se_guided",
                English = "Guided", Tip = "The next hit deals extra damage.", Ttl = 6f, IconSpell = "guiding_bolt" },
            new Def { Name = "SE_TW_Corroded", Type = typeof(SE_TW_Corroded), Loc = "tw_se_corroded",
                English = "Corroded", Tip = "Armor eaten away: takes more physical damage.", Ttl = 6f, IconSpell = "acid_splash" },
            new Def { Name = "SE_TW_Mocked", Type = typeof(SE_TW_Mocked), Loc = "tw_se_mocked",
                English = "Mocked", Tip = "Deals less damage.", Ttl = 4f, IconSpell = "vicious_mockery" },
            new Def { Name = "SE_TW_HuntersMark", Type = typeof(SE_TW_HuntersMark), Loc = "tw_se_hunters_mark",
                English = "Hunter's Mark", Tip = "Marked prey.", Ttl = 60f, IconSpell = "hunters_mark" },
            new Def { Name = "SE_TW_Silenced", Type = typeof(SE_TW_Silenced), Loc = "tw_se_silenced",
                English = "Silenced", Tip = "Cannot cast spells.", Ttl = 6f, IconSpell = "counterspell" },
            new Def { Name = "SE_TW_NoHeal", Type = typeof(SE_TW_NoHeal), Loc = "tw_se_noheal",
                English = "Withered", Tip = "Cannot regain health.", Ttl = 4f, IconSpell = "Bloodbag" },
            new Def { Name = "SE_TW_Slowed", Type = typeof(SE_TW_Slowed), Loc = "tw_se_slowed",
                English = "Slowed", Tip = "Moves slower.", Ttl = 2f, IconSpell = "Frost" },
            new Def { Name = "SE_TW_Restrained", Type = typeof(SE_TW_Restrained), Loc = "tw_se_restrained",
                English = "Restrained", Tip = "Cannot move.", Ttl = 12f, IconSpell = "entangle" },
            new Def { Name = "SE_TW_Frightened", Type = typeof(SE_TW_Frightened), Loc = "tw_se_frightened",
                English = "Frightened", Tip = "Flees in terror.", Ttl = 10f, IconSpell = "fear" },
            new Def { Name = "SE_TW_Held", Type = typeof(SE_TW_Held), Loc = "tw_se_held",
                English = "Held", Tip = "Paralysed.", Ttl = 10f, IconSpell = "hold_person" },
            new Def { Name = "SE_TW_Asleep", Type = typeof(SE_TW_Asleep), Loc = "tw_se_asleep",
                English = "Asleep", Tip = "Sleeping until hurt.", Ttl = 20f, IconSpell = "sleep" },
            new Def { Name = "SE_TW_Goodberry", Type = typeof(SE_TW_Goodberry), Loc = "tw_se_goodberry",
                English = "Goodberry", Tip = "Healing over time.", Ttl = 6f, IconSpell = "goodberry" },
        };

        /// <summary>
        /// Filled by RegisterAll and keyed by Def.Name. An entry is stored before Jotunn is asked,
        /// so it stays even when Jotunn refuses the effect, and AssignIcons still gives it an icon.
        /// </summary>
        private static readonly Dictionary<string, StatusEffect> Created = new Dictionary<string, StatusEffect>();

        /// <summary>True while the character is held, asleep, incapacitated or frightened.</summary>
        public static bool IsDisabled(Character c)
        {
            if (c == null) return false;
            SEMan sm = c.GetSEMan();
            // An empty status list means none of the four effects can be present, so the hash
            // lookups are skipped.
            if (sm == null || sm.GetStatusEffects().Count == 0) return false;
            return sm.HaveStatusEffect(H_Held) || sm.HaveStatusEffect(H_Asleep)
                || sm.HaveStatusEffect(H_Incap) || sm.HaveStatusEffect(H_Frightened);
        }

        // the registered Goodberry effect, or null
        public static StatusEffect GoodberryEffect => Created.TryGetValue("SE_TW_Goodberry", out var se) ? se : null;

        /// <summary>Build the status effects, push the English locs and register them with Jotunn.</summary>
        internal static void RegisterAll()
        {
            // Collects every name and tooltip string so they are pushed in one TWLoc.Add call
            // after the loop.
            var loc = new Dictionary<string, string>();
            int ok = 0;
            foreach (var d in Defs)
            {
                // Each effect is built in its own try, so an exception from one type only logs an
                // error and the loop moves on to the next.
                try
                {
                    var se = (StatusEffect)ScriptableObject.CreateInstance(d.Type);
                    se.name = d.Name;
                    // The "$" prefix marks the name and tooltip as localization tokens that
                    // resolve to the strings added to loc below.
                    se.m_name = "$" + d.Loc;
                    se.m_tooltip = "$" + d.Loc + "_tip";
                    se.m_ttl = d.Ttl;
                    // Empty start and stop messages mean no text is shown when the effect begins
                    // or ends.
                    se.m_startMessage = string.Empty;
                    se.m_stopMessage = string.Empty;
                    loc[d.Loc] = d.English;
                    loc[d.Loc + "_tip"] = d.Tip;
                    // Goodberry needs extra setup after its TTL is set, and Configure runs before
                    // the effect is handed to Jotunn.
                    if (se is SE_TW_Goodberry g) g.Configure();
                    Created[d.Name] = se;
                    // ok counts only effects Jotunn accepted. The closing log reports it against
                    // the table size, e.g. "registered 23/23" when every row succeeds.
                    if (Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false)))
                        ok++;
                    else TWLog.Warn("[Spells] ItemManager.AddStatusEffect(" + d.Name + ") returned false");
                }
                catch (Exception ex) { TWLog.Error("[Spells] creating status effect " + d.Name + " failed: " + ex); }
            }
            TWLoc.Add(loc);
            TWLog.Info($"[Spells] registered {ok}/{Defs.Count} status effects");
        }

        /// <summary>Icons for effects that don't have one yet.</summary>
        internal static void AssignIcons()
        {
            int done = 0, missing = 0;
            foreach (var d in Defs)
            {
                // Rows that failed to build have no entry and are skipped. Effects that already
                // have an icon keep it, so calling this again only fills gaps.
                if (!Created.TryGetValue(d.Name, out var se) || se == null) continue;
                if (se.m_icon != null) continue;
                Sprite icon = null;
                var sd = SpellEngine.Get(d.IconSpell);
                // IconSpell is first looked up as a spell id. When no spell has that id, as with
                // "Encumbered", "Frost" or "Bloodbag", the name is passed to IconByName instead.
                icon = sd != null ? SpellEngine.Icon(sd.Id) : SpellEngine.IconByName(d.IconSpell);
                if (icon != null) { se.m_icon = icon; done++; } else { missing++; TWLog.Debug("[Spells] no icon for " + d.Name + " (" + d.IconSpell + ")"); }
            }
            TWLog.Info($"[Spells] status effect icons: {done} assigned, {missing} missing");
        }

        // ---------------------------------------------------------- targeting helpers

        public static void Apply(Character target, int hash, float duration, int dc = 0, int itemLevel = 0)
        {
            // Null or dead targets get nothing.
            if (target == null || target.IsDead()) return;
            try
            {
                // resetTime: true asks SEMan to restart the timer when the effect is already
                // active. Any exception is only logged at debug level, so the caller never learns
                // that the apply failed.
                var sm = target.GetSEMan();
                if (sm == null) return;
                // duration and DC travel packed in the skill level
                sm.AddStatusEffect(hash, resetTime: true, itemLevel: itemLevel, skillLevel: SpellMath.Pack(duration, dc));
            }
            catch (Exception ex) { TWLog.Debug("[Spells] applying effect failed: " + ex.Message); }
        }

        public static bool Has(Character c, int hash)
        {
            if (c == null) return false;
            var sm = c.GetSEMan();
            return sm != null && sm.HaveStatusEffect(hash);
        }

        /// <summary>
        /// Returns null when the character lacks the effect, or when the active effect with this
        /// hash is not an SE_TW.
        /// </summary>
        public static SE_TW Get(Character c, int hash)
        {
            if (c == null) return null;
            var sm = c.GetSEMan();
            return sm?.GetStatusEffect(hash) as SE_TW;
        }

        public static void RemoveLocal(Character c, int hash)
        {
            // Removal is quiet. A null character or SEMan is a no-op through the null-conditional
            // chain.
            try { c?.GetSEMan()?.RemoveStatusEffect(hash, quiet: true); }
            catch (Exception ex) { TWLog.Debug("[Spells] remove effect failed: " + ex.Message); }
        }

        /// <summary>End every effect carrying this cast's nonce on the characters owned here.</summary>
        internal static void RemoveByNonce(int nonce)
        {
            // Zero means the cast carried no nonce. Returning early keeps this from ending every
            // effect whose Nonce is also zero.
            if (nonce == 0) return;
            var all = Character.GetAllCharacters();
            for (int ci = 0; ci < all.Count; ci++)
            {
                Character c = all[ci];
                // Only characters whose ZNetView is valid and owned by this machine are touched,
                // since their status effects are changed on the owner.
                if (c == null || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) continue;
                var sm = c.GetSEMan();
                if (sm == null) continue;
                var effects = sm.GetStatusEffects();
                // Matching is by Nonce alone, so one cast's effects end on every owned character
                // at once. How each effect ends is left to its own End.
                for (int k = 0; k < effects.Count; k++)
                    if (effects[k] is SE_TW e && e.Nonce == nonce) e.End();
            }
        }

        /// <summary>Dispel Magic on the owner's machine. Allies lose their harmful effects; everyone
        /// else loses buffs and shields.</summary>
        internal static void DispelLocal(ZDOID id, bool buffsOnly = false)
        {
            // The character is found through its ZDOID. If it is not loaded here or not owned
            // here, nothing happens.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            Character c = go != null ? go.GetComponent<Character>() : null;
            if (c == null || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) return;
            SEMan sm = c.GetSEMan();
            if (sm == null) return;
            // Players and tamed creatures count as allies unless buffsOnly is set. With buffsOnly,
            // every target is treated as a non-ally and loses only buffs and shields.
            bool ally = !buffsOnly && (c.IsPlayer() || c.IsTamed());
            var list = sm.GetStatusEffects();
            // Walks backwards so that entries removed by End or RemoveStatusEffect don't shift
            // unvisited ones. Example: a tamed wolf with Bless and Slowed loses Slowed and keeps
            // Bless; with buffsOnly it loses Bless and keeps Slowed.
            for (int k = list.Count - 1; k >= 0; k--)
            {
                if (list[k] is SE_TW se)
                {
                    if (ally ? !se.IsBuff : se.IsBuff) { se.End(); continue; }
                }
                // Non-allies also lose any SE_Shield, which is not an SE_TW and so needs its own
                // check.
                if (!ally && list[k] is SE_Shield sh) sm.RemoveStatusEffect(sh, quiet: true);
            }
        }

        /// <summary>
        /// Returns true when the effect should land and false when a boss spends one legendary
        /// resistance to shrug it off. Non-bosses, bosses not owned here and any exception all
        /// pass.
        /// </summary>
        internal static bool PassLegendary(Character c)
        {
            try
            {
                if (c == null || !c.IsBoss()) return true;
                ZNetView nv = c.m_nview;
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return true;
                ZDO zdo = nv.GetZDO();
                // Day falls back to 0 if EnvMan or ZNet is missing.
                int day = EnvMan.instance != null && ZNet.instance != null ? EnvMan.instance.GetDay() : 0;
                // The counter lives on the boss's ZDO and resets whenever the stored day differs
                // from the current one, so resistances refill each game day. With
                // LegendaryResistances at 3, the first three calls on a day return false and the
                // fourth returns true.
                if (zdo.GetInt("TW_lrDay", -1) != day) { zdo.Set("TW_lrDay", day); zdo.Set("TW_lrUsed", 0); }
                int used = zdo.GetInt("TW_lrUsed", 0);
                if (used >= SpellCfg.LegendaryResistances.Value) return true;
                zdo.Set("TW_lrUsed", used + 1);
                return false;
            }
            catch { return true; }
        }
    }
}
