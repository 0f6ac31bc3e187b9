// Stand-in for BepInEx (plugin loader and configuration): BepInEx.BepInDependency, with only the members the mod uses.

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { }
    }
}
