// Stand-in for BepInEx (plugin loader and configuration): BepInEx.Configuration.ConfigDescription, with only the members the mod uses.

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }
}
