// Stand-in for Unity engine (UnityEngine core): UnityEngine.ParticleSystemRenderer, with only the members the mod uses.

namespace UnityEngine
{
    public class ParticleSystemRenderer : Renderer
    {
    }
}
