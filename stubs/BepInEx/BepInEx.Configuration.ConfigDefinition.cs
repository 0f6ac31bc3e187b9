// Stand-in for BepInEx (plugin loader and configuration): BepInEx.Configuration.ConfigDefinition, with only the members the mod uses.

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }
}
