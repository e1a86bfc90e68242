/* Stand-in for the game's Localization: the words of the selected language ("English"): the game's own words that the
   mod names itself (below) and those added by AddWord (Jotunn's, the stand-in content's). Localize replaces each $word
   token by its word ("[word]" when there is none, as in the game), a $KEY_<button> token by the key bound to that
   button, and fills $1, $2... with the given words. */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public partial class Localization
{
    public static Localization instance => s_instance ?? (s_instance = new Localization());
    static Localization s_instance;

    static readonly Regex Word = new Regex(@"\$([A-Za-z_][A-Za-z0-9_]*)");

    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    string m_language = "English";

    /// <summary>The game's English words for the tokens the mod uses by name.</summary>
    static readonly string[] s_gameWords =
    {
        "item_quality", "Quality", "hud_rename", "Rename",
        "inventory_blunt", "Blunt", "inventory_slash", "Slash", "inventory_pierce", "Pierce", "inventory_chop", "Chop",
        "inventory_pickaxe", "Pickaxe", "inventory_fire", "Fire", "inventory_frost", "Frost",
        "inventory_lightning", "Lightning", "inventory_poison", "Poison", "inventory_spirit", "Spirit",
    };

    public Localization()
    {
        for (int i = 0; i + 1 < s_gameWords.Length; i += 2) m_translations[s_gameWords[i]] = s_gameWords[i + 1];
    }

    public string GetSelectedLanguage() => m_language;

    /// <summary>Adds (or replaces) a word; the key is without '$'.</summary>
    public void AddWord(string key, string value) => m_translations[key] = value;

    public string Translate(string word)
    {
        if (m_translations.TryGetValue(word, out string text)) return text;
        string key = word.StartsWith("KEY_") ? ZInput.GetBoundKeyString(word.Substring(4)) : "";
        if (key.Length > 0) return key;
        return "[" + word + "]";
    }

    /// <summary>Every $word token replaced by its word.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text ?? "";
        return Word.Replace(text, m => Translate(m.Groups[1].Value));
    }

    /// <summary>The text localized, then $1, $2... replaced by the words in order.</summary>
    public string Localize(string text, params string[] words) => InsertWords(Localize(text), words);

    public static string InsertWords(string text, string[] words)
    {
        if (words == null) return text;
        for (int i = words.Length - 1; i >= 0; i--) text = text.Replace("$" + (i + 1), words[i] ?? "");
        return text;
    }

    internal static void ResetStatics() => s_instance = null;
}
