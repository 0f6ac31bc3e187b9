// Stand-in for Unity engine (UnityEngine core): UnityEngine.Font, with only the members the mod uses.

namespace UnityEngine
{
    // A font is only its name here: nothing is drawn.
    public class Font : UnityEngine.Object
    {
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }
}
