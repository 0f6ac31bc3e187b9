// Stand-in for Unity engine (UnityEngine core): UnityEngine.AssetBundle, with only the members the mod uses.

namespace UnityEngine
{
    public class AssetBundle : UnityEngine.Object
    {
        // Unity returns null for a file that is missing or can't be read as a bundle. Bundles are
        // Unity's own binary format, which the stand-in can't read, so every file gives null.
        public static AssetBundle LoadFromFile(string path) => null;

        // No asset of that name and type: null, as in Unity.
        public T LoadAsset<T>(string name) where T : UnityEngine.Object => null;
    }
}
