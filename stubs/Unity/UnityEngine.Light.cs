// Stand-in for Unity engine (UnityEngine core): UnityEngine.Light, with only the members the mod uses.

namespace UnityEngine
{
    // Lights nothing; keeps its settings. The m_ fields are public so that Instantiate copies them.
    public class Light : Behaviour
    {
        public LightType m_Type = LightType.Point;
        public Color m_Color = Color.white;
        public float m_Intensity = 1f;
        public float m_Range = 10f;
        public LightShadows m_Shadows = LightShadows.None;
        public LightRenderMode m_RenderMode;

        public LightType type { get => m_Type; set => m_Type = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        public float intensity { get => m_Intensity; set => m_Intensity = value; }
        public float range { get => m_Range; set => m_Range = value; }
        public LightShadows shadows { get => m_Shadows; set => m_Shadows = value; }
        public LightRenderMode renderMode { get => m_RenderMode; set => m_RenderMode = value; }
    }
}
