// Stand-in for BepInEx (plugin loader and configuration): BepInEx.Configuration.ConfigFile, with only the members the mod uses.

namespace BepInEx.Configuration
{
    // The plugin's settings, bound in code. Save writes them as "[Section]" blocks of "Key = value" lines.
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> m_entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly List<ConfigEntryBase> m_order = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public int Count => m_order.Count;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>The entry for section and key; binding the same pair again returns the same entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (m_entries.TryGetValue((section, key), out ConfigEntryBase known)) return (ConfigEntry<T>)known;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            m_entries[(section, key)] = entry;
            m_order.Add(entry);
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
