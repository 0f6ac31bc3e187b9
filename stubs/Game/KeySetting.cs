// Stand-in for the game's own classes: Valheim.SettingsGui.KeySetting, with only the members the mod uses.

namespace Valheim.SettingsGui
{
    // One row of the Controls page: the ZInput action it binds and the row's rect (a label and a key button).
    [Serializable]
    public class KeySetting
    {
        public string m_keyName;
        public RectTransform m_keyTransform;
        public List<string> m_blockedButtons;
    }
}
