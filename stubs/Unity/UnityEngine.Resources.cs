// Stand-in for Unity engine (UnityEngine core): UnityEngine.Resources, with only the members the mod uses.

using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        // Every live object of the type, inactive ones and prefabs included.
        public static T[] FindObjectsOfTypeAll<T>() where T : UnityEngine.Object => Object.Live.OfType<T>().ToArray();

        // No built-in resources ship with the stand-ins.
        public static T GetBuiltinResource<T>(string path) where T : UnityEngine.Object => null;
    }
}
