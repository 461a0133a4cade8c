// Stand-in for the game's Localization class: "$token" words replaced by their display text
// from a small table filled with the prefab data; an unknown token becomes its own words.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    static Localization s_instance;
    public static Localization instance { get { return s_instance ?? (s_instance = new Localization()); } }

    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Regex.Replace(text, @"\$[A-Za-z0-9_.]+", m =>
        {
            string key = m.Value.Substring(1);
            if (m_translations.TryGetValue(key, out string word)) return word;
            string plain = Regex.Replace(key, "^(piece|item)_", "").Replace('_', ' ');
            return plain.Length > 0 ? char.ToUpperInvariant(plain[0]) + plain.Substring(1) : plain;
        });
    }
}
