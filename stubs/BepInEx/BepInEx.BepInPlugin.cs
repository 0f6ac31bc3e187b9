// Stand-in for BepInEx (plugin loader and configuration): BepInEx.BepInPlugin, with only the members the mod uses.

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }
}
