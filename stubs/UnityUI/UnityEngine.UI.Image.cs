// Stand-in for Unity UI, EventSystems and Events: UnityEngine.UI.Image, with only the members the mod uses.

namespace UnityEngine.UI
{
    /// <summary>
    /// Holds sprite and fill settings only; unlike Unity's Image, nothing is drawn from them here.
    /// </summary>
    public class Image : MaskableGraphic
    {
        private float m_FillAmount = 1f;

        public Sprite sprite { get; set; }
        public Image.Type type { get; set; }
        public Image.FillMethod fillMethod { get; set; } = Image.FillMethod.Radial360;

        // The filled share, 0..1.
        public float fillAmount
        {
            get => m_FillAmount;
            set => m_FillAmount = Mathf.Clamp01(value);
        }

        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum Origin360 { Bottom, Right, Top, Left }
        public enum Type { Simple, Sliced, Tiled, Filled }
    }
}
