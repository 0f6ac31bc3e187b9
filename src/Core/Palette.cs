using System.Globalization;
using UnityEngine;

namespace TenthWorld.Core
{
    /// <summary>The UI palette: warm text colours on dark brown panels, plus rich-text colouring.</summary>
    public static class P
    {
        /// <summary>Secondary text: hints, meta lines, disabled entries.</summary>
        public static readonly Color Gray = new Color(0.62f, 0.60f, 0.56f, 1f);
        /// <summary>Body text.</summary>
        public static readonly Color Beige = new Color(0.93f, 0.87f, 0.74f, 1f);
        /// <summary>Attention: points left to spend, the active tab.</summary>
        public static readonly Color Yellow = new Color(1f, 0.86f, 0.35f, 1f);
        /// <summary>Titles and headers.</summary>
        public static readonly Color Orange = new Color(1f, 0.62f, 0.22f, 1f);
        public static readonly Color Green = new Color(0.52f, 0.85f, 0.42f, 1f);
        public static readonly Color Red = new Color(0.95f, 0.36f, 0.30f, 1f);
        /// <summary>Numbers, key labels and the selection accent.</summary>
        public static readonly Color Gold = new Color(0.93f, 0.66f, 0.16f, 1f);
        /// <summary>Concentration tags and the starting-skills and picks lines.</summary>
        public static readonly Color Blue = new Color(0.45f, 0.72f, 1f, 1f);

        /// <summary>List row backgrounds: normal, under the pointer, selected.</summary>
        public static readonly Color Entry = new Color(0.11f, 0.075f, 0.045f, 0.75f);
        public static readonly Color EntryHover = new Color(0.22f, 0.15f, 0.07f, 0.85f);
        public static readonly Color EntrySelected = new Color(0.35f, 0.24f, 0.10f, 0.95f);

        /// <summary>Black at 60% opacity.</summary>
        public static readonly Color Black60 = new Color(0f, 0f, 0f, 0.6f);
        /// <summary>The sunken background behind a scrolling list.</summary>
        public static readonly Color Inset = new Color(0.04f, 0.03f, 0.02f, 0.55f);

        /// <summary>
        /// Wraps text in a rich-text colour tag. Alpha is left out, so Rich("Chosen", Green) gives
        /// "&lt;color=#85D96B&gt;Chosen&lt;/color&gt;".
        /// </summary>
        public static string Rich(string text, Color color)
            => "<color=#" + Hex(color.r) + Hex(color.g) + Hex(color.b) + ">" + text + "</color>";

        private static string Hex(float channel)
            => Mathf.RoundToInt(Mathf.Clamp01(channel) * 255f).ToString("X2", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Number text for the HUD, which redraws counters often: small values come from a table
    /// built once instead of a new string each time.
    /// </summary>
    public static class NumStr
    {
        private static readonly string[] Ints = Table(101, i => i.ToString(CultureInfo.InvariantCulture));
        private static readonly string[] Tenths = Table(100, i => (i / 10) + "." + (i % 10));

        /// <summary>The value as plain digits: Of(7) gives "7".</summary>
        public static string Of(int value)
            => value >= 0 && value < Ints.Length ? Ints[value] : value.ToString(CultureInfo.InvariantCulture);

        /// <summary>A count of tenths as a decimal with one place: Tenth(15) gives "1.5", Tenth(3) "0.3".</summary>
        public static string Tenth(int tenths)
        {
            if (tenths >= 0 && tenths < Tenths.Length) return Tenths[tenths];
            return (tenths / 10f).ToString("0.0", CultureInfo.InvariantCulture);
        }

        private static string[] Table(int count, System.Func<int, string> make)
        {
            var t = new string[count];
            for (int i = 0; i < count; i++) t[i] = make(i);
            return t;
        }
    }
}
