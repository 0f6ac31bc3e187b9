// Stand-in for BepInEx (plugin loader and configuration): BepInEx.Configuration.ConfigEntry, with only the members the mod uses.

namespace BepInEx.Configuration
{
    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        public ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, defaultValue, description)
        {
            m_value = Clamp(configFile.FileValue(definition, defaultValue));
        }

        // A new value is first brought into the acceptable values; a real change is announced through the file's
        // SettingChanged.
        public T Value
        {
            get => m_value;
            set
            {
                value = Clamp(value);
                if (Equals(m_value, value)) return;
                m_value = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue => m_value;

        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }
}
