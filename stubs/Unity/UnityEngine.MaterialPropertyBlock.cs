// Stand-in for Unity engine (UnityEngine core): UnityEngine.MaterialPropertyBlock, with only the members the mod uses.

namespace UnityEngine
{
    // Per-renderer colour overrides. Renderers keep their own copy of a block's values.
    public class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();

        public bool HasColor(string name) => m_Colors.ContainsKey(name);

        // A colour that was never set reads as transparent black.
        public Color GetColor(string name) => m_Colors.TryGetValue(name, out Color c) ? c : new Color(0f, 0f, 0f, 0f);

        public void SetColor(string name, Color value)
        {
            m_Colors[name] = value;
        }

        // Replaces this block's values with source's (none when source is null).
        internal void CopyFrom(MaterialPropertyBlock source)
        {
            m_Colors.Clear();
            if (source == null) return;
            foreach (var kv in source.m_Colors) m_Colors[kv.Key] = kv.Value;
        }
    }
}
