// Stand-in for Unity engine (UnityEngine core): UnityEngine.Shader, with only the members the mod uses.

namespace UnityEngine
{
    public class Shader : UnityEngine.Object
    {
        // Every shader name resolves: the stand-in draws nothing, so any shader will do.
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> PropertyIds = new Dictionary<string, int>();

        // The same Shader object for the same name; no name gives null.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!Shaders.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader { name = name };
                Shaders[name] = shader;
            }
            return shader;
        }

        // A stable id per property name, handed out in order of first use.
        public static int PropertyToID(string name)
        {
            if (!PropertyIds.TryGetValue(name, out int id))
            {
                id = PropertyIds.Count + 1;
                PropertyIds[name] = id;
            }
            return id;
        }

        // No shader draws here, so a global colour has nothing to reach.
        public static void SetGlobalColor(int nameID, Color value) { }
    }
}
