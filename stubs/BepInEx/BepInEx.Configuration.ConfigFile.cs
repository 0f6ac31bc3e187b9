// Stand-in for BepInEx (plugin loader and configuration): BepInEx.Configuration.ConfigFile, with only the members the mod uses.

namespace BepInEx.Configuration
{
    // The plugin's settings, bound in code. Save writes them as "[Section]" blocks of "Key = value" lines; a new
    // ConfigFile reads that file back, and Bind gives each entry the value found there.
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> m_entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly List<ConfigEntryBase> m_order = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> m_read = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            string section = "";
            if (System.IO.File.Exists(configPath))
                foreach (string raw in System.IO.File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                    else if (eq > 0 && !line.StartsWith("#")) m_read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public int Count => m_order.Count;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>The entry for section and key, holding the file's value if it has one that reads as T, else the
        /// default; binding the same pair again returns the same entry. A new entry writes the file at once, so it
        /// holds every entry bound so far.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (m_entries.TryGetValue((section, key), out ConfigEntryBase known)) return (ConfigEntry<T>)known;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            m_entries[(section, key)] = entry;
            m_order.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new System.Text.StringBuilder();
            foreach (var section in System.Linq.Enumerable.GroupBy(m_order, e => e.Definition.Section))
            {
                text.Append('[').Append(section.Key).Append(']').Append('\n');
                foreach (ConfigEntryBase entry in section)
                    text.Append(entry.Definition.Key).Append(" = ").Append(ToText(entry)).Append('\n');
                text.Append('\n');
            }
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(ConfigFilePath)));
            System.IO.File.WriteAllText(ConfigFilePath, text.ToString());
        }

        // The value the file gave section and key, read as T (the forms ToText writes); the default when the file has
        // none or it does not read as T.
        internal T FileValue<T>(ConfigDefinition definition, T defaultValue)
        {
            if (!m_read.TryGetValue((definition.Section, definition.Key), out string text)) return defaultValue;
            var c = System.Globalization.CultureInfo.InvariantCulture;
            try
            {
                if (typeof(T) == typeof(string)) return (T)(object)text;
                if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), text, true);
                if (typeof(T) != typeof(Vector2) && typeof(T) != typeof(Vector3) && typeof(T) != typeof(Color))
                    return (T)Convert.ChangeType(text, typeof(T), c);
                float[] f = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(text.Split(','), p => float.Parse(p, c)));
                if (typeof(T) == typeof(Vector2)) return (T)(object)new Vector2(f[0], f[1]);
                if (typeof(T) == typeof(Vector3)) return (T)(object)new Vector3(f[0], f[1], f[2]);
                return (T)(object)new Color(f[0], f[1], f[2], f[3]);
            }
            catch (Exception) { return defaultValue; }
        }

        public void OnSettingChanged(ConfigEntryBase changedEntry) => SettingChanged?.Invoke(this, new SettingChangedEventArgs(changedEntry));

        // The entry's current value as text (numbers with a '.' decimal point, enums by name).
        private static string ToText(ConfigEntryBase entry)
        {
            object value = entry.BoxedValue;
            var c = System.Globalization.CultureInfo.InvariantCulture;
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case Vector2 v: return string.Format(c, "{0}, {1}", v.x, v.y);
                case Vector3 v: return string.Format(c, "{0}, {1}, {2}", v.x, v.y, v.z);
                case Color col: return string.Format(c, "{0}, {1}, {2}, {3}", col.r, col.g, col.b, col.a);
                case IFormattable f: return f.ToString(null, c);
                default: return value.ToString();
            }
        }
    }
}
