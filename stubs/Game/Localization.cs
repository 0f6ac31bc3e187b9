// Stand-in for the game's own classes: Localization, which replaces "$token" words with their translation.

public class Localization
{
    public static Localization instance = new Localization();
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string value) => m_words[key.TrimStart('$')] = value;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        return System.Text.RegularExpressions.Regex.Replace(text, @"\$([\w.]+)",
            m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }
}
