// Stand-in for Jotunn (mod library): Jotunn.Entities.CustomLocalization, with only the members the mod uses.

namespace Jotunn.Entities
{
    // A mod's translations. The game runs in English, so English words go straight into the game's Localization.
    public class CustomLocalization
    {
        public void AddTranslation(ref string language, Dictionary<string, string> translations)
        {
            if (language != "English") return;
            foreach (KeyValuePair<string, string> pair in translations)
                Localization.instance.AddWord(pair.Key, pair.Value);
        }
    }
}
