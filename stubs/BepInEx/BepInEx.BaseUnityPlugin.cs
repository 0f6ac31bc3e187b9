// Stand-in for BepInEx (plugin loader and configuration): BepInEx.BaseUnityPlugin, with only the members the mod uses.

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        // As BepInEx does when it loads a plugin: the log source and the config file come from the plugin's
        // [BepInPlugin] (its Name and GUID), ready before Awake runs.
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }
    }
}
