// Stand-in for TextMeshPro: TMPro.TextMeshProUGUI, with only the members the mod uses.

namespace TMPro
{
    // TextMeshPro text on a UI canvas.
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
