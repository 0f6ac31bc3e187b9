/*
 * Boots the spell feature once, then runs each later setup step inside a wrapper that logs a
 * failure and moves on, so one broken step does not stop the rest. It hooks Jotunn events so the
 * Goodberry item is built when vanilla prefabs appear and icons are assigned after items register.
 * The console commands turn typed names into a spell by normalizing them against spell ids and
 * display names, pass the work to SpellEngine or SpellBook, and hand a text reply to SpellCommand,
 * which prints it. The status effects all derive from SE_TW, which takes Param from the item level
 * and unpacks a duration and save DC from the skill-level float; subclasses hook level-set, start
 * and end, and change speed, damage, armor or stamina.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TenthWorld.Core;
using TenthWorld.Effects;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Managers;

namespace TenthWorld.Spells {

    /// <summary>Spells module: sets up the spell config, status effects, damage handlers, the spellbook,
    /// the console commands (tw_focus, tw_cast, tw_learn, tw_pick, tw_power), the Goodberry item
    /// and the runner.</summary>
    public static class SpellsModule {
        public const string GoodberryPrefab = "TW_Goodberry";
        /// <summary>
        /// Guard flag: it is set before any work, so a second Init call returns at once and does
        /// not subscribe the events or add the commands twice.
        /// </summary>
        private static bool _inited;

        public static void Init() {
            if (_inited) return;
            _inited = true;
            // These three calls run outside Step, so an exception here leaves Init. Because
            // _inited is already true, a later call will not retry them.
            SpellCfg.Init();
            SpellTuning.Init();
            SpellFocus.Init();
            Step("approved additions", SpellAdditions.Init);
            Step("status effects", SpellStatus.RegisterAll);
            Step("damage handlers", SpellHandlers.Register);
            Step("spellbook", SpellBook.Init);
            Step("commands", RegisterCommands);
            // Goodberry is built later, when the vanilla prefabs exist; RegisterGoodberry removes
            // its own handler, so it runs only once.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterGoodberry;
            ItemManager.OnItemsRegistered += OnItemsRegistered;
            Step("runner", SpellRunner.Create);
            TWLog.Info($"[Spells] {SpellData.All.Length} spells loaded");
        }

        /// <summary>
        /// Runs one setup action and logs any exception under its label, so the remaining steps
        /// still run.
        /// </summary>
        static void Step(string what, Action a) {
            try { a(); }
            catch (Exception e) { TWLog.Error($"[Spells] {what} failed: {e}"); }
        }

        /// <summary>
        /// Icons are assigned only after Jotunn reports that items are registered, and the work is
        /// wrapped in Step like the other setup steps.
        /// </summary>
        static void OnItemsRegistered() => Step("icons", SpellStatus.AssignIcons);

        static void RegisterGoodberry() {
            // The handler is removed before anything can throw, so a failed registration is not
            // attempted again on a later event.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterGoodberry;
            try {
                var cfg = new ItemConfig {
                    Name = "$tw_item_goodberry",
                    Description = "$tw_item_goodberry_desc",
                    Enabled = false
                };
                // Clones the vanilla Blueberries prefab under the TW_Goodberry name, so the new
                // item starts with the berry's model and components.
                var ci = new Jotunn.Entities.CustomItem(GoodberryPrefab, "Blueberries", cfg);
                var drop = ci.ItemDrop;
                // Without an ItemDrop there is no shared item data to edit, so registration stops
                // here with a warning.
                if (drop == null) { TWLog.Warn("[Spells] Goodberry: no ItemDrop on the cloned prefab"); return; }
                var shared = drop.m_itemData.m_shared;
                shared.m_name = "$tw_item_goodberry";
                shared.m_description = "$tw_item_goodberry_desc";
                shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                // All food values are zeroed, so eating the berry heals only through the consume
                // status effect set below.
                shared.m_food = 0f;
                shared.m_foodStamina = 0f;
                shared.m_foodEitr = 0f;
                shared.m_foodBurnTime = 0f;
                shared.m_foodRegen = 0f;
                shared.m_consumeStatusEffect = SpellStatus.GoodberryEffect;
                shared.m_weight = 0.1f;
                ItemManager.Instance.AddItem(ci);
                TWLog.Info("[Spells] item TW_Goodberry registered");
                // Keys are given without the leading $, matching the $tw_item_goodberry tokens
                // assigned above.
                TWLoc.Add(new Dictionary<string, string> {
                    { "tw_item_goodberry", "Goodberry" },
                    { "tw_item_goodberry_desc", "A berry bursting with magic. Eaten, it heals over a few seconds and does not fill the food slots." }
                });
            } catch (Exception e) { TWLog.Error($"[Spells] Goodberry registration failed: {e}"); }
        }

        static void RegisterCommands() {
            var cm = CommandManager.Instance;
            // tw_focus is the only command that passes a fixed option list; the rest complete from
            // SpellIds or PickIds. tw_focus and tw_power are not cheats, while tw_cast, tw_learn
            // and tw_pick are.
            cm.AddConsoleCommand(new SpellCommand("tw_focus",
                "tw_focus exportref: numeric clone-base reference. "
                + "tw_focus fit <Name> <dx> <dy> <dz> <rx> <ry> <rz> [scale]: tune the held staff and save config.",
                cheat: false, FocusReference.Command,
                options: () => new List<string> { "exportref", "fit" }));
            cm.AddConsoleCommand(new SpellCommand("tw_cast",
                "tw_cast <spell>: cast a spell (same rules as the bar; debug).", cheat: true,
                args => CastCmd(args), SpellIds));
            cm.AddConsoleCommand(new SpellCommand("tw_learn",
                "tw_learn <spell>: add a spell to your known spells (cheat: ignores class, spell level and picks).", cheat: true,
                args => LearnCmd(args), SpellIds));
            cm.AddConsoleCommand(new SpellCommand("tw_pick",
                "tw_pick <spell>: spend a cantrip / spell pick on a spell of your class list (the character sheet does the same; debug).", cheat: true,
                args => PickCmd(args), PickIds));
            cm.AddConsoleCommand(new SpellCommand("tw_power",
                "tw_power <spell> [level]: the spell's value at skill 0 / 50 / 100 for your character (or at that character level), to balance by.",
                cheat: false, args => PowerCmd(args), SpellIds));
        }

        /// <summary>
        /// Tab-completion source: every spell id in SpellData.All, in that order.
        /// </summary>
        static List<string> SpellIds() => SpellData.All.Select(s => s.Id).ToList();

        // Pickable ids for this character. Falls back to the full list when there's no character
        // (so `tw_pick <Tab>` still completes).
        static List<string> PickIds() {
            var c = CharacterApi.Local;
            if (c == null) return SpellIds();
            // Joins the results of both PickableFor calls, the true variant first, and returns
            // their ids.
            return SpellEngine.PickableFor(c, true).Concat(SpellEngine.PickableFor(c, false)).Select(x => x.Id).ToList();
        }

        /// <summary>
        /// Keeps only letters and digits and lowercases them, so "Fire Bolt" and "fire_bolt" both
        /// become "firebolt". A null string becomes empty.
        /// </summary>
        static string Norm(string s) => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

        static SpellDef Find(string[] args) {
            if (args == null || args.Length == 0) return null;
            // The arguments are joined with no separator, so "tw_cast fire bolt" gives "firebolt"
            // and matches either the id or the name. If several spells normalize alike, the first
            // one in SpellData.All wins.
            var key = Norm(string.Join("", args));
            return SpellData.All.FirstOrDefault(s => Norm(s.Id) == key || Norm(s.Name) == key);
        }

        static string CastCmd(string[] args) {
            var spell = Find(args);
            if (spell == null) return "usage: tw_cast <spell>   (e.g. tw_cast fire_bolt)";
            return SpellEngine.TryCast(spell.Id, out var err) ? $"Casting {spell.Name}." : err;
        }

        static string PickCmd(string[] args) {
            var spell = Find(args);
            // With no recognised spell, the reply shows the pick counts and the pickable list
            // instead. The list needs a confirmed character.
            if (spell == null) {
                var pc = CharacterApi.Local;
                if (pc == null || !pc.Confirmed) return "usage: tw_pick <spell>   (create your character first)";
                SpellEngine.SpendablePicks(pc, out int ci, out int si);
                return $"usage: tw_pick <spell>   picks left: {pc.PendingCantripPicks} cantrip(s), {pc.PendingSpellPicks} spell(s) " +
                       $"({ci}+{si} can be spent now). Pickable: " + string.Join(", ", PickIds());
            }
            // The out text is the reply whatever TryPick returns; if it is empty, SpellCommand
            // prints nothing.
            SpellEngine.TryPick(spell.Id, out var err);
            return err;
        }

        // Spell value at skill 0 / 50 / 100 for a character - a balancing aid. These notes say
        // what the shown value counts.
        static readonly Dictionary<string, string> HitNotes = new Dictionary<string, string> {
            { "magic_missile", "x3 darts" }, { "scorching_ray", "x3 rays" }, { "eldritch_blast", "per beam" },
            { "moonbeam", "per tick (2 s)" }, { "flaming_sphere", "per tick (2 s)" }, { "spirit_guardians", "per tick (2 s)" },
            { "spike_growth", "per tick (2 s) while moving" }, { "spiritual_weapon", "per strike (2 s)" },
            { "mass_healing_word", "per ally (up to 6)" }, { "sleep", "HP of creatures put to sleep" },
            { "hunters_mark", "extra per hit on the marked creature" }, { "shillelagh", "extra per Club hit" },
        };

        /// <summary>
        /// Replies with a multi-line balance report: one header line, then the spell's value, and
        /// save DC if it has one, at skill 0, 50 and 100.
        /// </summary>
        static string PowerCmd(string[] args) {
            int charLevel = 0;
            var rest = args ?? Array.Empty<string>();
            // A trailing number counts as the level only when at least two arguments are given, so
            // a lone argument is always read as the spell. The level is clamped to 1..20:
            // "fireball 25" becomes 20, and "fireball 0" becomes 1.
            if (rest.Length > 1 && int.TryParse(rest[rest.Length - 1], out var lv)) {
                charLevel = Mathf.Clamp(lv, 1, 20);
                rest = rest.Take(rest.Length - 1).ToArray();
            }
            var spell = Find(rest);
            if (spell == null) return "usage: tw_power <spell> [level]   (e.g. tw_power fireball 9)";
            var c = CharacterApi.Local;
            bool haveChar = c != null && c.Confirmed;
            if (!haveChar) c = new CharacterRecord { Confirmed = true, Level = charLevel > 0 ? charLevel : 1, BaseStats = new[] { 10, 10, 10, 10 } };
            // charLevel is still 0 only when no level was typed, so the character's own level is
            // used.
            if (charLevel <= 0) charLevel = c.Level;
            int home = Scaling.HomeLevelForSpellLevel(spell.Level);

            bool heals = spell.DamageType == DndDamage.Healing;
            // Only spells with both a dice count and dice sides have a number to show; the others
            // take the duration branch.
            bool hasValue = spell.DiceCount > 0 && spell.DiceSides > 0;
            int mag = CharacterApi.Mod(c, Stat.MAG);
            var sb = new System.Text.StringBuilder();
            sb.Append(spell.Name).Append(": ").Append(spell.Level == 0 ? "cantrip" : $"level {spell.Level} spell")
              .Append(", ").Append(SpellText.SkillName(spell.Skill))
              .Append(" | character level ").Append(charLevel)
              .Append(" (tier x").Append(SpellFocus.TierScale(Player.m_localPlayer, c, spell, charLevel).ToString("0.00"))
              .Append(", home level ").Append(home).Append(")")
              .Append(" | MAG ").Append(mag >= 0 ? "+" : "").Append(mag)
              .Append(haveChar ? " | your class bonuses included" : " | no character: MAG 10, no class bonuses");
            if (charLevel < home) sb.Append(" | not available at this level yet");
            sb.AppendLine();

            if (hasValue) {
                string unit = heals ? "HP" : spell.DamageType.ToString().ToLowerInvariant();
                string hitNote = HitNotes.TryGetValue(spell.Id, out var note) ? "  (" + note + ")" : "";
                foreach (float skill in new[] { 0f, 50f, 100f }) {
                    // Heals are then multiplied by HealBonus. Damage spells keep the value that
                    // ValueFor returns.
                    float v = SpellMath.ValueFor(spell, c, charLevel, skill, 0f, !heals, false);
                    if (heals) v *= SpellEngine.HealBonus(spell);
                    // Sleep shows a pool size rather than dice damage. It is built from the config
                    // HP per pool point, the same tier scale as the header and the skill factor.
                    if (spell.Id == "sleep")
                        // pool-sized value
                        v = SpellPower.SleepPool(spell, SpellCfg.SleepHpPerPoolPoint.Value,
                            SpellFocus.TierScale(Player.m_localPlayer, c, spell, charLevel), Scaling.Factor(skill));
                    sb.Append("  skill ").Append(((int)skill).ToString().PadLeft(3)).Append(": ").Append(Mathf.RoundToInt(v)).Append(' ').Append(unit);
                    if (spell.Save != SaveType.None)
                        sb.Append("   save DC ").Append(SpellEngine.SpellDcFor(haveChar ? c : null, skill));
                    // The hit note is appended only after the skill 100 value, so it appears once
                    // per report.
                    sb.AppendLine(skill >= 100f ? hitNote : "");
                }
                if (spell.Id == "eldritch_blast")
                    sb.AppendLine("  beams at this level: " + SpellPower.EldritchBeams(charLevel));
            } else {
                // Spells with no value report how duration scales: the factor at skill 0, against
                // the fixed x1.0 at skill 100.
                sb.Append("  no damage / healing value; duration x").Append(SpellPower.DurationFactor(0f).ToString("0.0"))
                  .Append(" at skill 0, x1.0 at skill 100");
                if (spell.Save != SaveType.None)
                    sb.Append("; save DC ").Append(SpellEngine.SpellDcFor(haveChar ? c : null, 0f)).Append(" / ")
                      .Append(SpellEngine.SpellDcFor(haveChar ? c : null, 50f)).Append(" / ")
                      .Append(SpellEngine.SpellDcFor(haveChar ? c : null, 100f)).Append(" at skill 0 / 50 / 100");
                sb.AppendLine();
            }
            // TrimEnd drops the final line break left by AppendLine.
            return sb.ToString().TrimEnd();
        }

        static string LearnCmd(string[] args) {
            var spell = Find(args);
            if (spell == null) return "usage: tw_learn <spell>";
            // Passes true and returns Learn's note as the reply, whether or not the spell was
            // added.
            SpellBook.Learn(spell.Id, true, out var note);
            return note;
        }
    }

    /// <summary>Jotunn console command with autocomplete options.</summary>
    internal sealed class SpellCommand : Jotunn.Entities.ConsoleCommand {
        private readonly string _name;
        private readonly string _help;
        private readonly bool _cheat;
        private readonly Func<string[], string> _run;
        private readonly Func<List<string>> _options;

        /// <summary>
        /// Wraps a delegate as a Jotunn console command; options may be null, and then no
        /// completion list is offered.
        /// </summary>
        public SpellCommand(string name, string help, bool cheat, Func<string[], string> run, Func<List<string>> options = null) {
            _name = name; _help = help; _cheat = cheat; _run = run; _options = options;
        }

        public override string Name => _name;
        public override string Help => _help;
        public override bool IsCheat => _cheat;

        /// <summary>
        /// An exception from the command becomes an "error:" reply and is logged in full. An empty
        /// reply prints nothing. Output goes to the calling terminal if there is one, and otherwise
        /// to the global console.
        /// </summary>
        public override void Run(string[] args, Terminal context) {
            string msg;
            try { msg = _run(args); }
            catch (Exception e) { msg = "error: " + e.Message; TWLog.Error($"[Spells] {_name} failed: {e}"); }
            if (string.IsNullOrEmpty(msg)) return;
            if (context != null) context.AddString(msg);
            else if (global::Console.instance != null) global::Console.instance.Print(msg);
        }

        public override List<string> CommandOptionList() => _options?.Invoke();
    }

    /// <summary>Base: holds Param and Dc (save DC) from the spell instance, and lets a
    /// spell end itself early. Duration packing is SpellMath.</summary>
    public class SE_TW : StatusEffect {
        /// <summary>
        /// Nonce and Param both receive the item level in SetLevel.
        /// </summary>
        public int Nonce;
        public int Param;
        public int Dc;
        protected bool _dead;

        /// <summary>
        /// The skill-level float carries both a duration and a save DC, packed by SpellMath. A
        /// duration of zero or less leaves the prefab's m_ttl unchanged. OnLevelSet runs last, so a
        /// subclass can override m_ttl, as Shield and MageArmor do.
        /// </summary>
        public override void SetLevel(int itemLevel, float skillLevel) {
            Nonce = itemLevel;
            Param = itemLevel;
            SpellMath.Unpack(skillLevel, out float seconds, out int dc);
            Dc = dc;
            if (seconds > 0f) m_ttl = seconds;
            try { OnLevelSet(); } catch (Exception e) { TWLog.Debug($"[Spells] {name}.OnLevelSet: {e.Message}"); }
        }

        public virtual bool IsBuff => false;
        protected virtual void OnLevelSet() { }
        protected virtual void OnStart() { }
        protected virtual void OnEnd() { }

        /// <summary>
        /// OnStart runs after base.Setup, so m_character is set. Hook exceptions are logged at
        /// debug level and then swallowed.
        /// </summary>
        public override void Setup(Character character) {
            base.Setup(character);
            try { OnStart(); } catch (Exception e) { TWLog.Debug($"[Spells] {name}.OnStart: {e.Message}"); }
        }

        public override void Stop() {
            // OnEnd runs before base.Stop, while the effect still holds its character.
            try { OnEnd(); } catch (Exception e) { TWLog.Debug($"[Spells] {name}.OnEnd: {e.Message}"); }
            base.Stop();
        }

        /// <summary>
        /// End only sets a flag; the effect stops at the next IsDone check.
        /// </summary>
        public override bool IsDone() => _dead || base.IsDone();
        public void End() => _dead = true;

        public override string GetTooltipString() => m_tooltip;
    }

    // ----- beneficial -----
    public class SE_TW_Bless : SE_TW {
        public override bool IsBuff => true;
        /// <summary>
        /// Every outgoing hit's damage is multiplied by the BlessDamage config value.
        /// </summary>
        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
            => hitData.m_damage.Modify(SpellCfg.BlessDamage.Value);
    }

    public class SE_TW_ShieldOfFaith : SE_TW { public override bool IsBuff => true; }

    public class SE_TW_Barkskin : SE_TW { public override bool IsBuff => true; }

    public class SE_TW_Shield : SE_TW {
        public override bool IsBuff => true;
        /// <summary>
        /// Sets m_ttl to 0 after the packed duration was applied. The base IsDone then never times
        /// it out, so it lasts until End() or removal.
        /// </summary>
        protected override void OnLevelSet() => m_ttl = 0f;
    }

    public class SE_TW_Light : SE_TW {
        public override bool IsBuff => true;
        protected override void OnEnd() {
            // Stops the light effect stored under this character's key.
            if (m_character != null) SpellFx.Stop(SpellEngine.LightKey(m_character));
        }
    }

    public class SE_TW_Shillelagh : SE_TW { public override bool IsBuff => true; }
    public class SE_TW_HellishRebuke : SE_TW { public override bool IsBuff => true; }

    public class SE_TW_MageArmor : SE_TW {
        /// <summary>
        /// NaN means no world time was available; then only the normal m_ttl countdown applies.
        /// </summary>
        public double ExpiresAt = double.NaN;

        public override string GetTooltipString() {
            var pl = m_character as Player;
            if (pl == null) return m_tooltip;
            return MageArmor.Description(MageArmor.Minimum(pl), pl.GetBodyArmor(), MageArmor.ArmorAllows(pl)) + " " + MageArmor.DurationText();
        }

        public override bool IsBuff => true;
        protected override void OnLevelSet() {
            // The duration comes from MageArmor, and m_time is reset. When the world clock can be
            // read, an absolute expiry is stored as well.
            m_ttl = MageArmor.DurationSeconds();
            m_time = 0f;
            ExpiresAt = MageArmor.TryWorldNow(out double now)
                ? MageArmorRules.ExpiryAt(now, MageArmor.Hours, MageArmor.DayLengthSec)
                : double.NaN;
        }
        public override void UpdateStatusEffect(float dt) {
            base.UpdateStatusEffect(dt);
            // Each update overwrites m_time from world time, so elapsed time follows the world
            // clock rather than summed frame deltas.
            if (!double.IsNaN(ExpiresAt) && MageArmor.TryWorldNow(out double now))
                m_time = MageArmorRules.Elapsed(m_ttl, now, ExpiresAt);
        }
        // Nimble unlock: with light enough body armor, dodging costs the local player less stamina.
        public override void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse) {
            var pl = m_character as Player;
            if (pl == null || pl != Player.m_localPlayer) return;
            // Only chest armor classed at or below Light qualifies; this relies on the order of
            // the ArmorCategory values.
            if (ArmorClassifier.Classify(pl.m_chestItem) > ArmorCategory.Light) return;
            if (!SpellUnlocks.Has(CharacterApi.Local, "mage_armor", "nimble")) return;
            // For example, a base cost of 10 and a tuning of 0.25 take 2.5 off the stamina used.
            staminaUse -= baseStaminaUse * SpellTuning.Get("MageArmorDodgeReduction");
        }
        public override void ModifyArmorMods(ref float armor) {
            var pl = m_character as Player;
            if (pl == null) return;
            // MageArmorRules combines the current armor with the minimum for this player and with
            // whether their body armor allows the spell.
            armor = MageArmorRules.Armor(armor, MageArmor.Minimum(pl), MageArmor.ArmorAllows(pl));
        }
    }

    public class SE_TW_Haste : SE_TW {
        public override bool IsBuff => true;
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
            => speed += baseSpeed * SpellCfg.HasteMove.Value;
        public override void ModifyStaminaRegen(ref float staminaRegen)
            => staminaRegen *= 1f + SpellCfg.HasteStaminaRegen.Value;
        protected override void OnEnd() {
            // When Haste stops on a living character and LethargySeconds is positive, Lethargy is
            // applied for that many seconds with DC 0.
            if (m_character == null || m_character.IsDead() || SpellCfg.LethargySeconds.Value <= 0f) return;
            m_character.GetSEMan().AddStatusEffect(SpellStatus.H_Lethargy, true, 0,
                SpellMath.Pack(SpellCfg.LethargySeconds.Value, 0));
        }
    }

    public class SE_TW_Lethargy : SE_TW { // Haste's exhaustion
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) {
            // Speed is floored at 0, so a slow above 100% does not reverse movement.
            speed -= baseSpeed * SpellCfg.LethargySlow.Value;
            if (speed < 0f) speed = 0f;
        }
    }

    public class SE_TW_Invisibility : SE_TW {
        public override bool IsBuff => true;
        public const string ZdoKey = "TW_invis";
        protected override void OnStart() => SetZdo(1);
        protected override void OnEnd() => SetZdo(0);
        private void SetZdo(int v) {
            var nview = m_character != null ? m_character.m_nview : null;
            // Only the owner of the network object writes the flag: 1 on start and 0 on end.
            if (nview != null && nview.IsValid() && nview.IsOwner()) nview.GetZDO().Set(ZdoKey, v);
        }
    }

    public class SE_TW_FaerieFire : SE_TW { }

    /// <summary>Guiding Bolt mark: each consumed hit counts down; it ends after Param hits
    /// (at least one).</summary>
    public class SE_TW_Guided : SE_TW {
        /// <summary>
        /// The hit count is Param with a minimum of 1. With Param 3, the third Consume calls End.
        /// </summary>
        protected override void OnLevelSet() => _hits = Math.Max(1, Param);
        internal void Consume() { if (--_hits <= 0) End(); }
        private int _hits = 1;
    }

    public class SE_TW_Corroded : SE_TW { }
    public class SE_TW_Mocked : SE_TW { }

    public class SE_TW_HuntersMark : SE_TW { }

    public class SE_TW_Silenced : SE_TW { }

    public class SE_TW_NoHeal : SE_TW { }

    public class SE_TW_Slowed : SE_TW {
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) {
            // Param is read as a percentage clamped to 0..1: Param 40 slows by 40%, and Param 150
            // slows by 100%.
            speed -= baseSpeed * Mathf.Clamp01(Param / 100f);
            if (speed < 0f) speed = 0f;
        }
    }

    public class SE_TW_Restrained : SE_TW {
        /// <summary>
        /// Whether the effect may be applied is decided by PassLegendary; once applied, it sets
        /// speed to zero.
        /// </summary>
        public override bool CanAdd(Character character) => SpellStatus.PassLegendary(character);
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) => speed = 0f;
    }

    public class SE_TW_Frightened : SE_TW {
        public override bool CanAdd(Character character) => SpellStatus.PassLegendary(character);
    }

    public class SE_TW_Held : SE_TW {
        /// <summary>
        /// Can be applied only to characters that IsHumanoid accepts.
        /// </summary>
        public override bool CanAdd(Character character) => SpellAdditions.IsHumanoid(character);
        public override void OnDamaged(HitData hit, Character attacker) { // save again on each hit
            // Each hit gives the target another save against the stored DC; a success ends the
            // hold. With a DC of 0 or less, no save is rolled.
            if (_dead || m_character == null || Dc <= 0) return;
            if (SpellMath.TargetSaves(Dc, m_character)) _dead = true; // freed
        }
    }

    public class SE_TW_Asleep : SE_TW {
        /// <summary>
        /// Bosses can never be put to sleep.
        /// </summary>
        public override bool CanAdd(Character character) => character != null && !character.IsBoss();
        protected override void OnStart() {
            var ai = m_character != null ? m_character.GetComponent<MonsterAI>() : null;
            // Sleeps the monster AI on start and wakes it on end, each only when it is not already
            // in that state.
            if (ai != null && !ai.IsSleeping()) ai.Sleep();
        }
        protected override void OnEnd() {
            var ai = m_character != null ? m_character.GetComponent<MonsterAI>() : null;
            if (ai != null && ai.IsSleeping()) ai.Wakeup();
        }
        public override void OnDamaged(HitData hit, Character attacker) {
            // Any hit with positive total damage ends the effect; zero-damage hits leave it
            // running.
            if (hit.GetTotalDamage() > 0f) _dead = true; // rules: waking from damage
        }
    }

    public class SE_TW_Incapacitated : SE_TW {
        public override bool CanAdd(Character character) => character != null && !character.IsBoss();
        public override void OnDamaged(HitData hit, Character attacker) {
            // As with sleep, any damaging hit ends the effect.
            if (hit.GetTotalDamage() > 0f) _dead = true;
        }
    }

    public class SE_TW_Goodberry : SE_Stats {
        /// <summary>
        /// The heal and its duration are read from config each time the effect is applied, with a
        /// tick every second. The lifetime is 0.5 s longer than the heal, so 5 s of healing gives
        /// m_ttl 5.5.
        /// </summary>
        public void Configure() {
            m_healthOverTime = SpellCfg.GoodberryHeal.Value;
            m_healthOverTimeDuration = SpellCfg.GoodberrySeconds.Value;
            m_healthOverTimeInterval = 1f;
            m_ttl = SpellCfg.GoodberrySeconds.Value + 0.5f;
        }
        /// <summary>
        /// Configure runs before base.Setup, so the base setup sees the configured values.
        /// </summary>
        public override void Setup(Character character) { Configure(); base.Setup(character); }
    }
}
