// Stand-in for Unity engine (UnityEngine core): UnityEngine.YieldInstruction, with only the members the mod uses.

namespace UnityEngine
{
    public class YieldInstruction
    {
    }
}
