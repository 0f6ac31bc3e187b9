// Stand-in for Unity UI, EventSystems and Events: UnityEngine.UI.Slider, with only the members the mod uses.

namespace UnityEngine.UI
{
    // A slider over 0..1, the default range.
    public class Slider : Selectable
    {
        private float m_Value;

        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }

        public float value
        {
            get => m_Value;
            set => m_Value = Mathf.Clamp01(value);
        }
    }
}
