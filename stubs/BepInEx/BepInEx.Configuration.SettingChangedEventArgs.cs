// Stand-in for BepInEx (plugin loader and configuration): BepInEx.Configuration.SettingChangedEventArgs, with only the members the mod uses.

namespace BepInEx.Configuration
{
    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }
}
