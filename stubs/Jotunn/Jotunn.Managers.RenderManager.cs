// Stand-in for Jotunn (mod library): Jotunn.Managers.RenderManager, with only the members the mod uses.

namespace Jotunn.Managers
{
    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        /// <summary>Nothing is drawn here, so there is no icon: always null.</summary>
        public Sprite Render(RenderManager.RenderRequest renderRequest) => null;

        public class RenderRequest
        {
            public RenderRequest(GameObject target) { }
            public bool UseCache { get; set; }
        }
    }
}
