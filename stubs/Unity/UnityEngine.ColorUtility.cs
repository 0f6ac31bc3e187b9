// Stand-in for Unity engine (UnityEngine core): UnityEngine.ColorUtility, with only the members the mod uses.

namespace UnityEngine
{
    public static class ColorUtility
    {
        // The colour names Unity accepts besides hex codes.
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "red", "#FF0000" }, { "cyan", "#00FFFF" }, { "blue", "#0000FF" }, { "darkblue", "#0000A0" },
            { "lightblue", "#ADD8E6" }, { "purple", "#800080" }, { "yellow", "#FFFF00" }, { "lime", "#00FF00" },
            { "fuchsia", "#FF00FF" }, { "white", "#FFFFFF" }, { "silver", "#C0C0C0" }, { "grey", "#808080" },
            { "black", "#000000" }, { "orange", "#FFA500" }, { "brown", "#A52A2A" }, { "maroon", "#800000" },
            { "green", "#008000" }, { "olive", "#808000" }, { "navy", "#000080" }, { "teal", "#008080" },
            { "aqua", "#00FFFF" }, { "magenta", "#FF00FF" },
        };

        // Accepts #RGB, #RGBA, #RRGGBB, #RRGGBBAA and the colour names above. On failure the colour
        // is black with zero alpha.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 0f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            if (htmlString[0] != '#')
            {
                if (!Names.TryGetValue(htmlString, out htmlString)) return false;
            }
            string hex = htmlString.Substring(1);
            if (hex.Length == 3 || hex.Length == 4)
            {
                // One digit per channel stands for that digit twice: "F80" is "FF8800".
                var doubled = new System.Text.StringBuilder();
                foreach (char c in hex) doubled.Append(c).Append(c);
                hex = doubled.ToString();
            }
            if (hex.Length != 6 && hex.Length != 8) return false;
            var channels = new byte[] { 0, 0, 0, 255 };
            for (int i = 0; i < hex.Length / 2; i++)
            {
                if (!byte.TryParse(hex.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out channels[i])) return false;
            }
            color = new Color(channels[0] / 255f, channels[1] / 255f, channels[2] / 255f, channels[3] / 255f);
            return true;
        }
    }
}
