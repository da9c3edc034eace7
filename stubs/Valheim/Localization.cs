// Stand-in for Localization, a type of the game: holds words by token and replaces $tokens in text with them.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

public partial class Localization
{
    private static Localization m_instance;
    private static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+", RegexOptions.Compiled);

    public static event Action OnLanguageChange;

    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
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
        OnLanguageChange?.Invoke();
    }

    // Tokens are kept without their leading '$'.
    public void AddWord(string key, string value) => m_translations[key.TrimStart('$')] = value;

    // Each known $token is replaced by its word; an unknown one shows as [token], which the mod reads as untranslated.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
            return text;
        return s_token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out string word) ? word : "[" + m.Value.Substring(1) + "]");
    }
}
