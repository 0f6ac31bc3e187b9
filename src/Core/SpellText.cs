using System;
using System.Collections.Generic;
using System.Globalization;
using TenthWorld.Spells;

namespace TenthWorld.Core
{
    // Spell tooltips: the prose each spell ships with, with its numbers filled in
    // for a caster. Placeholders: {pow} and {heal} the damage or healing range,
    // {pool} the sleep pool, {dur} the duration, {root} the root duration,
    // {rad} the radius and {rng} the range. Every tooltip ends with the spell's skill.
    public struct SpellTextNumbers
    {
        public float Floor;
        public float CantripPerPoint;
        public float PerPoint;
        public float Tier;
        public float Bonus;
        public int MagMod;
        public float SleepHpPerPoint;   // HP a caster's level and mod put to sleep with it
        public float RootSeconds;       // how long a target stays down, so the tooltip says so

        // The default build.
        public static SpellTextNumbers Home
        {
            // Refresh starts from these values, so Tier, Bonus and MagMod keep them there too.
            get { return new SpellTextNumbers { CantripPerPoint = 2.5f, Floor = 0.4f, PerPoint = 4f, Tier = 1f, Bonus = 1f, MagMod = 0, SleepHpPerPoint = 3f, RootSeconds = 12f }; }
        }
    }

    public static class SpellText
    {
        const string Dash = "–";

        // The prose each spell ships with, so a refresh composes from it rather
        // than from an earlier tooltip.
        static readonly Dictionary<string, string> ProseById = new Dictionary<string, string>(StringComparer.Ordinal);

        // Stores each spell's prose and writes its tooltip for the default build.
        public static void Init(IEnumerable<SpellDef> defs)
        {
            foreach (var d in defs)
            {
                // The prose is stored before composing, so its placeholders survive for later
                // refreshes.
                ProseById[d.Id] = d.Description ?? "";
                d.Description = Compose(d, d.Description, SpellTextNumbers.Home);
            }
        }

        // Rewrites every spell's tooltip for new balance numbers.
        public static void Refresh(float floor, float perPoint, float sleepHpPerPoint, float rootSeconds,
            float cantripPerPoint = 2.5f)
        {
            var n = SpellTextNumbers.Home;
            n.CantripPerPoint = cantripPerPoint;
            n.Floor = floor; n.PerPoint = perPoint; n.SleepHpPerPoint = sleepHpPerPoint; n.RootSeconds = rootSeconds;
            // A spell Init never saw is composed from empty prose. It shows only its skill, plus
            // the range if it rolls dice.
            foreach (var d in SpellData.All) d.Description = Compose(d, Prose(d.Id), n);
        }

        public static string Prose(string id) { string p; return id != null && ProseById.TryGetValue(id, out p) ? p : ""; }

        public static string SkillName(SpellSkill s)
        {
            switch (s) { case SpellSkill.Faith: return "Faith"; case SpellSkill.Elemental: return "Elemental Magic"; default: return "Blood Magic"; }
        }

        public static string DamageName(DndDamage d) { return d == DndDamage.Healing ? "HP" : d.ToString().ToLowerInvariant(); }

        // The full tooltip for one spell and one set of numbers. {pow} names the
        // effect as well as the range: "12 to 41 fire damage", "12 to 53 HP".
        public static string Compose(SpellDef s, string prose, SpellTextNumbers n)
        {
            if (s == null) return prose ?? "";
            string t = prose ?? "";
            bool dice = s.DiceCount > 0 && s.DiceSides > 0;
            // {heal} takes the same range and effect as {pow}.
            bool hasPower = t.Contains("{pow}") || t.Contains("{heal}");
            // Cantrips scale with CantripPerPoint and levelled spells with PerPoint.
            float power = SpellPower.Power(s, 0f, n.MagMod, s.Level == 0 ? n.CantripPerPoint : n.PerPoint, n.Tier) * n.Bonus;
            string effect = " " + DamageName(s.DamageType);
            string p = Range(power, n.Floor) + effect;
            t = t.Replace("{pow}", p).Replace("{heal}", p);
            t = t.Replace("{pool}", Range(SpellPower.SleepPool(s, n.SleepHpPerPoint, n.Tier, 1f), n.Floor));
            t = t.Replace("{dur}", DurationText(s.Duration));
            t = t.Replace("{root}", DurationText(n.RootSeconds));
            t = t.Replace("{rad}", Metres(s.Radius));
            t = t.Replace("{rng}", Metres(s.Range));
            // A spell that rolls its damage but never says so gets the range appended.
            // Sleep is left bare: its {pool} already is the whole statement.
            if (dice && !hasPower && s.Id != "sleep") t += " " + p;
            return t.Trim() + " (" + SkillName(s.Skill) + ")";
        }

        public static string Range(float power, float floor) { return SpellPower.Range(power, floor); }

        // How long a spell's effect holds, as a range from 60% of its base up to
        // the base, in seconds, minutes or hours. An instant says it is an instant
        // rather than showing a range from zero.
        public static string DurationText(float baseSeconds)
        {
            if (baseSeconds <= 0f) return "an instant";
            float lo = baseSeconds * 0.6f;
            float hi = baseSeconds;
            // Under 90 s the span is shown in seconds, and under 90 min in minutes. Examples: 60 s
            // gives "36–60 s", 300 s gives "3–5 min" and 7200 s gives "1.2–2 h".
            if (hi < 90f) return Span(lo, hi, 1f) + " s";
            if (hi < 5400f) return Span(lo, hi, 60f) + " min";
            return Span(lo, hi, 3600f) + " h";
        }

        static string Span(float lo, float hi, float unit)
        {
            // Invariant culture keeps a decimal point on every locale. At most one decimal is
            // shown.
            string a = (lo / unit).ToString("0.#", CultureInfo.InvariantCulture);
            string b = (hi / unit).ToString("0.#", CultureInfo.InvariantCulture);
            // When both ends round the same, one number is shown: 0.1 s gives "0.1 s".
            return a == b ? b : a + Dash + b;
        }

        // Up to two decimals.
        public static string Metres(float m) { return m.ToString("0.##", CultureInfo.InvariantCulture) + " m"; }
    }
}
