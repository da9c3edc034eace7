// Stand-in for Localization, a type of the game: holds words by token and replaces $tokens in text with them;
// $KEY_<button> gives the name of the key bound to that button in ZInput.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public partial class Localization
{
    private static Localization m_instance;
    private static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+", RegexOptions.Compiled);

    public static event Action OnLanguageChange;

    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    // Texts already localized. Adding a word does not clear it; a language change does.
    public readonly TextCache m_cache = new TextCache();
    public string m_language = "English";

    public static Localization instance
    {
        get
        {
            if (m_instance == null)
                Initialize();
            return m_instance;
        }
    }

    public static void Initialize() => m_instance = new Localization();

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language)
    {
        m_language = language;
        m_cache.EvictAll();
        OnLanguageChange?.Invoke();
    }

    // Tokens are kept without their leading '$'.
    public void AddWord(string key, string value) => m_translations[key.TrimStart('$')] = value;

    // Each known $token is replaced by its word, $KEY_<button> by its bound key (E for Use); an unknown one shows as
    // [token], which the mod reads as untranslated.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
            return text;
        if (m_cache.m_texts.TryGetValue(text, out string done))
            return done;
        done = s_token.Replace(text, m => Word(m.Value.Substring(1)));
        m_cache.m_texts[text] = done;
        return done;
    }

    private string Word(string token)
    {
        if (m_translations.TryGetValue(token, out string word))
            return word;
        if (token.StartsWith("KEY_", StringComparison.Ordinal)
            && ZInput.instance.m_buttons.TryGetValue(token.Substring(4), out ZInput.ButtonDef button) && button.Key != KeyCode.None)
            return button.Key.ToString();
        return "[" + token + "]";
    }

    public class TextCache
    {
        public readonly Dictionary<string, string> m_texts = new Dictionary<string, string>();

        public void EvictAll() => m_texts.Clear();
    }
}
