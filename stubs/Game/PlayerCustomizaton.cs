// Stand-in for the game's own classes: PlayerCustomizaton, with only the members the mod uses.

using System.Linq;

// The look controls of the new-character screen, acting on the menu's preview player (FejdStartup): gender toggles,
// skin slider, hair and beard pickers (arrow buttons wired to OnHairLeft/OnHairRight/OnBeardLeft/OnBeardRight), hair
// colour sliders. The beard panel is shown for men only.
public class PlayerCustomizaton : MonoBehaviour
{
    public RectTransform m_beardPanel;
    public Toggle m_maleToggle;
    public Toggle m_femaleToggle;
    public Slider m_skinHue;
    public Slider m_hairTone;
    public Slider m_hairLevel;
    public ItemDrop m_noHair;
    public ItemDrop m_noBeard;
    public TMP_Text m_selectedHair;
    public TMP_Text m_selectedBeard;
    private bool m_male = true;

    // Each time the screen opens: a man with the first hair and beard.
    private void OnEnable()
    {
        Player player = Preview();
        if (player == null) return;
        m_male = true;
        m_maleToggle.isOn = true;
        m_femaleToggle.isOn = false;
        player.GetComponent<VisEquipment>().SetModel(0);
        m_beardPanel.gameObject.SetActive(true);
        player.SetHair(Options("Hair", m_noHair).FirstOrDefault(h => m_noHair == null || h != m_noHair.name) ?? "");
        player.SetBeard(Options("Beard", m_noBeard).FirstOrDefault(b => m_noBeard == null || b != m_noBeard.name) ?? "");
        ShowNames(player);
    }

    // Every frame: the gender the toggles show (the one just switched on wins), then the skin and hair colours from
    // the sliders.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Player player = Preview();
        if (player == null) return;
        VisEquipment vis = player.GetComponent<VisEquipment>();
        bool male = m_maleToggle.isOn && m_femaleToggle.isOn ? !m_male : m_maleToggle.isOn || (!m_femaleToggle.isOn && m_male);
        m_maleToggle.isOn = male;
        m_femaleToggle.isOn = !male;
        if (male != m_male)
        {
            m_male = male;
            vis.SetModel(male ? 0 : 1);
            m_beardPanel.gameObject.SetActive(male);
            if (!male) player.SetBeard(m_noBeard != null ? m_noBeard.name : "");
            ShowNames(player);
        }
        // Skin from fair to dark; hair from blond to brown, darker at a lower level.
        float skin = m_skinHue.value, tone = m_hairTone.value, level = 0.2f + 0.8f * m_hairLevel.value;
        player.SetSkinColor(new Vector3(1f - 0.7f * skin, 1f - 0.8f * skin, 1f - 0.85f * skin));
        vis.SetHairColor(new Vector3((1f - 0.5f * tone) * level, (0.9f - 0.6f * tone) * level, (0.6f - 0.45f * tone) * level));
    }

    public void OnHairLeft() => StepHair(-1);
    public void OnHairRight() => StepHair(1);
    public void OnBeardLeft() => StepBeard(-1);
    public void OnBeardRight() => StepBeard(1);

    private static Player Preview() => FejdStartup.instance != null ? FejdStartup.instance.GetPreviewPlayer() : null;

    private void StepHair(int dir)
    {
        Player player = Preview();
        if (player == null) return;
        player.SetHair(Step(Options("Hair", m_noHair), player.GetHair(), dir));
        ShowNames(player);
    }

    private void StepBeard(int dir)
    {
        Player player = Preview();
        if (player == null) return;
        player.SetBeard(Step(Options("Beard", m_noBeard), player.GetBeard(), dir));
        ShowNames(player);
    }

    private static string Step(List<string> options, string current, int dir)
        => options.Count == 0 ? "" : options[((options.IndexOf(current) + dir) % options.Count + options.Count) % options.Count];

    // The "none" item first, then the game's customization items named prefix..., by name.
    private static List<string> Options(string prefix, ItemDrop none)
    {
        var options = new List<string>();
        if (none != null) options.Add(none.name);
        foreach (GameObject item in ObjectDB.instance.m_items.OrderBy(i => i.name))
        {
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Customization
                && item.name.StartsWith(prefix, StringComparison.Ordinal) && !options.Contains(item.name))
                options.Add(item.name);
        }
        return options;
    }

    private void ShowNames(Player player)
    {
        m_selectedHair.text = string.IsNullOrEmpty(player.GetHair()) ? "No hair" : player.GetHair();
        m_selectedBeard.text = string.IsNullOrEmpty(player.GetBeard()) ? "No beard" : player.GetBeard();
    }
}
