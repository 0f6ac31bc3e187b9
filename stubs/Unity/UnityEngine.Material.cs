// Stand-in for Unity engine (UnityEngine core): UnityEngine.Material, with only the members the mod uses.

namespace UnityEngine
{
    // A material is its shader plus named colour and texture properties. Every material has
    // "_Color" (white at first) and "_MainTex"; other properties exist once set.
    public class Material : UnityEngine.Object
    {
        private readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();

        public Material(Shader shader)
        {
            name = "";
            this.shader = shader;
            m_Colors["_Color"] = Color.white;
            m_Textures["_MainTex"] = null;
        }

        // A copy with the same name, shader, properties and render queue.
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            foreach (var kv in source.m_Colors) m_Colors[kv.Key] = kv.Value;
            foreach (var kv in source.m_Textures) m_Textures[kv.Key] = kv.Value;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Shader shader { get; set; }
        public Texture mainTexture { get => m_Textures.TryGetValue("_MainTex", out Texture t) ? t : null; set => SetTexture("_MainTex", value); }

        // 2000 is Unity's queue for opaque geometry.
        public int renderQueue { get; set; } = 2000;

        public bool HasProperty(string name) => m_Colors.ContainsKey(name) || m_Textures.ContainsKey(name);

        // A colour that was never set reads as transparent black (Unity logs an error).
        public Color GetColor(string name) => m_Colors.TryGetValue(name, out Color c) ? c : new Color(0f, 0f, 0f, 0f);

        public void SetColor(string name, Color value)
        {
            m_Colors[name] = value;
        }

        public void SetTexture(string name, Texture value)
        {
            m_Textures[name] = value;
        }

        // Shader keywords pick shader variants; nothing is drawn here, so they change nothing.
        public void EnableKeyword(string keyword) { }

        public void DisableKeyword(string keyword) { }
    }
}
