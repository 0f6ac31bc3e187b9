/*
 * Turns the measured rects of the character creator's controls into per-race layout offsets.
 * LabelsFollowControls gives unflagged label rects the flags of the nearest flagged control at a
 * lower centre y. Classify then puts each rect in a band, by its flags or else by its centre y,
 * and reports whether the bands are consistent. Plan measures the hair, beard and below bands, and
 * ShiftFor and GrowFor turn that plan into row offsets and a panel size change for the race.
 * RaceCreatorRules holds the race cycling, horn style, skin label and saved-record helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using TenthWorld.Core;

namespace TenthWorld.Features
{
    internal static class CreatorLayoutRules
    {
        internal const int HasHair = 1, HasBeard = 2, HasTop = 4, HasBelow = 8;

        /// <summary>
        /// Walks b through 1, 2, 4 and 8 and counts the set bits, so flags 5 (hair and top) give 2
        /// and count as mixed, while 8 alone does not.
        /// </summary>
        internal static bool Mixed(int flags)
        {
            int count = 0;
            for (int b = 1; b <= HasBelow; b <<= 1) count += (flags & b) != 0 ? 1 : 0;
            return count > 1;
        }

        internal static void LabelsFollowControls(IList<Rect> rects, IList<int> flags)
        {
            // Sources are read from this snapshot, so a label that has just taken flags cannot
            // pass them on to another label; only controls flagged on entry act as sources.
            var before = flags.ToArray();
            for (int i = 0; i < rects.Count; i++)
            {
                if (before[i] != 0) continue;
                float best = float.MaxValue;
                for (int j = 0; j < rects.Count; j++)
                {
                    if (before[j] == 0) continue;
                    float d = rects[i].center.y - rects[j].center.y;
                    // Only controls with a lower centre y qualify, and the smallest gap wins: a
                    // label at y 200 over controls at 180 and 120 takes the flags of the one at
                    // 180.
                    if (d > 0f && d < best) { best = d; flags[i] = before[j]; }
                }
            }
        }

        internal static CreatorBand[] Classify(IList<Rect> rects, IList<int> flags,
            float skinBottom, float hairBottom, float beardBottom, float panelHeight, out bool clean)
        {
            clean = true;
            var bands = new CreatorBand[rects.Count];
            for (int i = 0; i < rects.Count; i++)
            {
                int f = flags[i];
                // Rects taller than 60% of the panel get no band, and if such a rect carries hair
                // or beard flags the layout is marked unclean.
                if (rects[i].height > 0.6f * panelHeight)
                {
                    bands[i] = CreatorBand.Ignore;
                    if ((f & (HasHair | HasBeard)) != 0) clean = false; // a band spanning the frame
                    continue;
                }
                if (Mixed(f)) clean = false;
                float y = rects[i].center.y;
                // Flags take priority over position in the order top, hair, beard, below.
                // Unflagged rects fall back to y, so with thresholds 300, 200 and 100 a centre at
                // 250 is Hair and one at 50 is Below.
                bands[i] = (f & HasTop) != 0 ? CreatorBand.Ignore
                    : (f & HasHair) != 0 ? CreatorBand.Hair
                    : (f & HasBeard) != 0 ? CreatorBand.Beard
                    : (f & HasBelow) != 0 ? CreatorBand.Below
                    : y >= skinBottom ? CreatorBand.Ignore
                    : y >= hairBottom ? CreatorBand.Hair
                    : y >= beardBottom ? CreatorBand.Beard
                    : CreatorBand.Below;
            }
            if (!bands.Contains(CreatorBand.Hair) || !bands.Contains(CreatorBand.Beard)) clean = false;
            return bands;
        }

        internal static CreatorLayoutPlan Plan(IList<Rect> rects, CreatorBand[] bands)
        {
            var plan = new CreatorLayoutPlan();
            var hair = rects.Where((_, i) => bands[i] == CreatorBand.Hair).ToList();
            var beard = rects.Where((_, i) => bands[i] == CreatorBand.Beard).ToList();
            var below = rects.Where((_, i) => bands[i] == CreatorBand.Below).ToList();
            if (hair.Count == 0) return plan;
            plan.HairTop = hair.Max(r => r.yMax);
            plan.HairBottom = hair.Min(r => r.yMin);
            float beardBottom = beard.Count > 0 ? beard.Max(r => r.yMax) : plan.HairBottom;
            float lowest = beard.Count > 0 ? beard.Min(r => r.yMin) : plan.HairBottom;
            // Hair span plus any gap down to the beard's top edge: hair from 100 to 180 over a
            // beard topping out at 80 gives 80 + 20 = 100.
            plan.HornsHeight = plan.HairTop - plan.HairBottom + Mathf.Max(0f, plan.HairBottom - beardBottom);
            // Measured from the hair top down to the highest below rect's top, or else to the
            // lowest beard edge, which is the hair bottom when there is no beard; clamped at zero.
            plan.Collapse = below.Count > 0 ? plan.HairTop - below.Max(r => r.yMax) : plan.HairTop - lowest;
            if (plan.Collapse < 0f) plan.Collapse = 0f;
            return plan;
        }

        internal static float ShiftFor(CreatorBand band, RaceId race, CreatorLayoutPlan plan)
        {
            // Tieflings move the hair, beard and below rows by minus HornsHeight. Dragonborn move
            // only the below rows, by Collapse. Other races get no shift.
            if (race == RaceId.Tiefling)
                return (band == CreatorBand.Hair || band == CreatorBand.Beard || band == CreatorBand.Below) ? -plan.HornsHeight : 0f;
            if (race == RaceId.Dragonborn)
                return band != CreatorBand.Below ? 0f : plan.Collapse;
            return 0f;
        }

        /// <summary>
        /// The panel grows by HornsHeight for Tieflings and shrinks by Collapse for Dragonborn.
        /// </summary>
        internal static float GrowFor(RaceId race, CreatorLayoutPlan plan) =>
            race == RaceId.Dragonborn ? -plan.Collapse :
            race == RaceId.Tiefling ? plan.HornsHeight : 0f;
    }

    internal static class RaceCreatorRules
    {
        static readonly RaceId[] Order = Enum.GetValues(typeof(RaceId)).Cast<RaceId>().Where(r => r != RaceId.None).ToArray();

        internal static RaceId Step(RaceId current, int dir)
        {
            int i = Array.IndexOf(Order, current);
            if (i < 0) return Order[0];
            int n = Order.Length;
            // Adding n after the first modulo keeps a negative step in range: with 4 races, index
            // 0 and dir -1 give 3. A race not in Order, such as None, returns the first race.
            return Order[(((i + dir) % n) + n) % n];
        }

        internal static TieflingHorns StepHorns(TieflingHorns h) =>
            h == TieflingHorns.Curled ? TieflingHorns.Pointed : TieflingHorns.Curled;

        internal static string SkinLabelSuffix(string paletteRace, string colourName) =>
            colourName != null ? ": " + colourName : paletteRace != null ? " (" + paletteRace + ")" : "";

        internal static string RecordJson(RaceId race, bool skinSet, TieflingHorns horns = TieflingHorns.Auto)
        {
            var r = CharacterStore.NewRecord();
            r.Race = race; r.RaceSkinSet = skinSet;
            // Only Tieflings keep a horn style, with Auto resolved to Curled; every other race
            // stores Auto.
            r.HornStyle = race == RaceId.Tiefling
                ? (horns == TieflingHorns.Auto ? TieflingHorns.Curled : horns) : TieflingHorns.Auto;
            return CharacterStore.Serialize(r);
        }

        internal static RaceId SavedRace(Dictionary<string, string> customData) =>
            Saved(customData)?.Race ?? RaceId.None;

        internal static TieflingHorns SavedHorns(Dictionary<string, string> customData) =>
            Saved(customData)?.HornStyle ?? TieflingHorns.Auto;

        /// <summary>
        /// A null map, a missing TW_Record key or a parse exception all give null, which SavedRace
        /// turns into None and SavedHorns into Auto.
        /// </summary>
        static CharacterRecord Saved(Dictionary<string, string> customData)
        {
            try
            {
                if (customData != null && customData.TryGetValue("TW_Record", out string json))
                    return CharacterStore.Parse(json);
            }
            catch { }
            return null;
        }
    }
}
