using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Innangard
{
    /// <summary>The interface's own language source.
    ///
    /// The files under lang/ (one flat {key: value} object per language,
    /// "_"-prefixed keys are translator comments, English.json is the base) are
    /// loaded here. Every language is published to Jotunn, and the active
    /// language's strings are written into Valheim's own string table as $key.
    /// English is also embedded in the assembly, so a release can never show raw
    /// keys.</summary>
    internal static class InnangardLocalization
    {
        /// <summary>
        /// The fallback name is also a file name: lang/English.json and the embedded resource
        /// English.json.
        /// </summary>
        internal const string FallbackLanguage = "English";
        /// <summary>
        /// This key is written last into the game's string table. If its value no longer matches
        /// Language, the table was reloaded and our texts have to be written again.
        /// </summary>
        private const string ActiveMarkerKey = "inn_active_language";
        private static System.Collections.Generic.Dictionary<string, string> _active;
        private static System.Collections.Generic.Dictionary<string, string> _fallback;
        private static string _activeLanguage;
        private static bool _hooked;

        /// <summary>
        /// This goes up by one each time the active language changes, so callers can compare it to
        /// a stored value and rebuild their texts.
        /// </summary>
        internal static int Revision { get; private set; }
        internal static string Language { get { return _activeLanguage ?? FallbackLanguage; } }

        /// <summary>Languages that use scripts the game font's glyph ranges do not
        /// carry; for these the interface font must be substituted.</summary>
        internal static bool NeedsNonLatinFont { get { return NonLatinLanguages.Contains(Language); } }

        private static readonly System.Collections.Generic.HashSet<string> NonLatinLanguages = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            "Russian", "Ukrainian", "Bulgarian", "Macedonian", "Serbian",
            "Chinese", "Chinese_Trad", "Japanese", "Korean", "Greek", "Georgian",
            "Hindi", "Thai",
        };

        /// <summary>
        /// Language names are file names without extension, compared ordinally, so they must match
        /// the game's language names exactly, including case.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Loaded = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        private static UTF8Encoding Utf8 { get { return new UTF8Encoding(false); } }

        /// <summary>Called from Awake after the configuration is bound.</summary>
        internal static void Register()
        {
            LoadAll();
            PublishToJotunn();
            Hook();
        }

        /// <summary>Every few seconds from the update loop: re-resolves the language
        /// and republishes when it changed.</summary>
        internal static void EnsureCurrent()
        {
            EnsureLanguage();
        }

        /// <summary>Parses every file. English is the base table; any other file's
        /// missing keys fall back to it per string. The embedded English copy fills
        /// in keys missing from the shipped file.</summary>
        private static void LoadAll()
        {
            string dir = LangDirectory();
            // A missing lang directory leaves only the embedded English to load.
            string[] files = dir != null ? Directory.GetFiles(dir, "*.json") : new string[0];
            if (dir != null && !File.Exists(Path.Combine(dir, FallbackLanguage + ".json")))
                Jotunn.Logger.LogWarning("Innangard[lang]: missing language file " + Path.Combine(dir, FallbackLanguage + ".json"));
            foreach (string path in files)
            {
                string name = Path.GetFileNameWithoutExtension(path);
                if (string.IsNullOrEmpty(name)) continue;
                try
                {
                    Dictionary<string, string> table = ParseFlatJson(File.ReadAllText(path, Utf8));
                    // An empty table is never stored. That language then counts as untranslated,
                    // and English is shown instead.
                    if (table.Count == 0)
                        Jotunn.Logger.LogWarning("Innangard[lang]: empty language file " + path);
                    else
                        Loaded[name] = table;
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogError("Innangard[lang]: " + name + " could not be read: " + e.Message);
                }
            }
            // This must run after the file loop, so that the shipped English table exists to be
            // filled. It must also run before _fallback is taken, so that an embedded-only English
            // becomes the fallback.
            LoadEmbeddedEnglish();
            Loaded.TryGetValue(FallbackLanguage, out _fallback);
            Jotunn.Logger.LogInfo(string.Format("Innangard[lang]: {0} languages loaded.", Loaded.Count));
        }

        /// <summary>The assembly's own English table. Keys missing from the shipped
        /// file are added from it; without a shipped English table the embedded copy
        /// becomes the fallback.</summary>
        private static void LoadEmbeddedEnglish()
        {
            try
            {
                // The resource name is scoped by InnangardPlugin's namespace, so the embedded file
                // has to sit under that name, with no folder added.
                using (Stream raw = Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(InnangardPlugin), FallbackLanguage + ".json"))
                {
                    if (raw == null)
                    {
                        Jotunn.Logger.LogError("Innangard[lang]: no language file and no embedded English; the interface will show raw keys.");
                        return;
                    }
                    using (StreamReader reader = new StreamReader(raw, Utf8))
                    {
                        Dictionary<string, string> embedded = ParseFlatJson(reader.ReadToEnd());
                        Dictionary<string, string> shipped;
                        // Shipped entries always win, and the embedded copy only adds keys the
                        // file lacks.
                        if (embedded.Count > 0 && Loaded.TryGetValue(FallbackLanguage, out shipped))
                        {
                            int added = 0;
                            foreach (KeyValuePair<string, string> entry in embedded)
                                if (!shipped.ContainsKey(entry.Key))
                                {
                                    shipped.Add(entry.Key, entry.Value);
                                    added++;
                                }
                            if (added > 0)
                                Jotunn.Logger.LogWarning(string.Format("Innangard[lang]: filled {0} missing English keys from the embedded dictionary.", added));
                        }
                        else if (embedded.Count > 0)
                        {
                            Loaded[FallbackLanguage] = embedded;
                            Jotunn.Logger.LogWarning("Innangard[lang]: lang/" + FallbackLanguage + ".json was not found or could not be loaded; using the copy embedded in the assembly.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("Innangard[lang]: embedded English could not be read: " + e.Message);
            }
        }

        /// <summary>Registers every loaded language with Jotunn's localization.</summary>
        private static void PublishToJotunn()
        {
            CustomLocalization loc;
            try { loc = LocalizationManager.Instance.GetLocalization(); }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("Innangard[lang]: Jotunn localization unavailable: " + e.Message);
                return;
            }
            foreach (KeyValuePair<string, Dictionary<string, string>> kv in Loaded)
            {
                // Each language is registered on its own, so one failing language does not stop
                // the others.
                try { loc.AddTranslation(kv.Key, kv.Value); }
                catch (Exception e) { Jotunn.Logger.LogError("Innangard[lang]: " + kv.Key + " could not be registered: " + e.Message); }
            }
        }

        private static void Hook()
        {
            // Registration can run more than once, and this guard keeps the event handlers from
            // being added twice.
            if (_hooked) return;
            _hooked = true;
            if (InnConfig.Language != null)
                InnConfig.Language.SettingChanged += delegate { Invalidate(); };
            // Fires when the game's language changes.
            try { Localization.OnLanguageChange += Invalidate; }
            catch (Exception e) { Jotunn.Logger.LogWarning("Innangard[lang]: language change event not hooked: " + e.Message); }
        }

        private static void EnsureLanguage()
        {
            string wanted = SelectedLanguage();
            // When the language has not changed, nothing is republished unless the marker check
            // fails.
            if (!string.Equals(wanted, _activeLanguage, StringComparison.Ordinal))
            {
                _activeLanguage = wanted;
                // If the active table is null, PublishActiveToValheim writes English only.
                Loaded.TryGetValue(wanted, out _active); // null = not translated, fall back to English
                Revision++;
                Jotunn.Logger.LogInfo("Innangard[lang]: active language " + Language + (_active == null ? " (not translated, English is used)" : string.Empty));
                PublishActiveToValheim();
                return;
            }
            if (!MarkerIntact())
                PublishActiveToValheim();
        }

        /// <summary>The player's own choice if they set one, else the game's.</summary>
        private static string SelectedLanguage()
        {
            InnangardLanguage own = InnConfig.Language != null
                ? (InnangardLanguage)InnConfig.Language.Value : InnangardLanguage.FollowGame;
            // Any explicit choice is turned into text with ToString, so the enum member names must
            // equal the language file names.
            if (own != InnangardLanguage.FollowGame) return own.ToString();
            try
            {
                string game = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : null;
                return string.IsNullOrEmpty(game) ? FallbackLanguage : game;
            }
            catch { return FallbackLanguage; }
        }

        /// <summary>Writes every message as $key into the game's own string table,
        /// English first and the active language over it, then clears the game's
        /// translation cache.</summary>
        private static void PublishActiveToValheim()
        {
            Dictionary<string, string> active = _active ?? _fallback;
            if (active == null) return;
            Localization loc = SafeLocalization();
            if (loc == null) return;
            try
            {
                // English is written first and the active language over it, so any key the
                // translation lacks still shows English instead of a raw $key.
                if (_fallback != null && !ReferenceEquals(active, _fallback))
                    foreach (KeyValuePair<string, string> kv in _fallback) loc.AddWord("$" + kv.Key, kv.Value);
                foreach (KeyValuePair<string, string> kv in active) loc.AddWord("$" + kv.Key, kv.Value);
                // The marker is written after all the texts, so it only appears once they are in
                // place.
                loc.AddWord("$" + ActiveMarkerKey, Language);
                // Without evicting the cache, strings the game has already translated would keep
                // their old text.
                loc.m_cache?.EvictAll();
                Jotunn.Logger.LogInfo("Innangard[lang]: texts rewritten into Valheim as " + Language + string.Format(" ({0} keys).", active.Count));
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Innangard[lang]: texts not rewritten into Valheim: " + e.Message); }
        }

        private static Localization SafeLocalization()
        {
            try { return Localization.instance; }
            catch { return null; }
        }

        /// <summary>False once the game's string table no longer holds the marker
        /// for the active language.</summary>
        private static bool MarkerIntact()
        {
            try
            {
                Localization loc = Localization.instance;
                if (loc == null || loc.m_translations == null) return false;
                string marker;
                return loc.m_translations.TryGetValue("$" + ActiveMarkerKey, out marker) && string.Equals(marker, Language, StringComparison.Ordinal);
            }
            catch { return true; }
        }

        private static void Invalidate()
        {
            // Clearing the active language makes the next comparison unequal, which forces a
            // rewrite even when the same language is chosen again.
            _activeLanguage = null; // EnsureLanguage re-resolves and republishes
            EnsureLanguage();
        }

        /// <summary>The lang directory beside the assembly, or null when it is
        /// missing.</summary>
        private static string LangDirectory()
        {
            try
            {
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(dir)) return null;
                string lang = Path.Combine(dir, "lang");
                if (Directory.Exists(lang)) return lang;
                Jotunn.Logger.LogWarning("Innangard[lang]: language directory missing: " + lang);
                return null;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("Innangard[lang]: language directory not resolved: " + e.Message);
                return null;
            }
        }

        /// <summary>Reads a flat {"key": "value"} object. "_"-prefixed keys are the
        /// translators' notes beside a value and never become entries. Throws
        /// FormatException with the position on malformed input - a translation file
        /// must never be misread into a half-applied table silently.</summary>
        private static Dictionary<string, string> ParseFlatJson(string text)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
            // Empty text gives an empty map rather than an error, and LoadAll then reports it as
            // an empty file.
            if (string.IsNullOrEmpty(text)) return map;
            int i = 0;
            SkipWhitespace(text, ref i);
            if (i >= text.Length || text[i] != '{') throw new FormatException("the file must start with an opening brace");
            i++;
            while (true)
            {
                SkipWhitespace(text, ref i);
                if (i >= text.Length) throw new FormatException("the closing brace is missing");
                if (text[i] == '}') return map;
                // Commas are skipped wherever a key could start, so extra or trailing commas are
                // accepted. A repeated key keeps its last value.
                if (text[i] == ',') { i++; continue; }
                if (text[i] != '"') throw new FormatException(string.Format("expected a quoted key at character {0}", i));
                string key = ReadString(text, ref i);
                SkipWhitespace(text, ref i);
                if (i >= text.Length || text[i] != ':') throw new FormatException("missing colon after the key '" + key + "'");
                i++;
                SkipWhitespace(text, ref i);
                if (i >= text.Length || text[i] != '"') throw new FormatException("the value of '" + key + "' must be a string");
                string value = ReadString(text, ref i);
                // An empty key is dropped just like a "_" note.
                if (key.Length > 0 && key[0] != '_') map[key] = value;
            }
        }

        private static void SkipWhitespace(string text, ref int at)
        {
            while (at < text.Length && char.IsWhiteSpace(text[at])) at++;
        }

        private static string ReadString(string text, ref int at)
        {
            at++; // opening quote
            StringBuilder sb = new StringBuilder();
            while (at < text.Length)
            {
                char c = text[at++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash at the end of the text breaks out of the loop and ends in the
                // missing-quote error.
                if (at >= text.Length) break;
                char e = text[at++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case '/': sb.Append('/'); break;
                    case '\\': sb.Append('\\'); break;
                    case '"': sb.Append('"'); break;
                    case 'u':
                        if (at + 4 > text.Length) throw new FormatException("truncated unicode escape");
                        sb.Append((char)Convert.ToInt32(text.Substring(at, 4), 16));
                        at += 4;
                        break;
                    default: throw new FormatException(string.Format("unknown escape: {0}", e));
                }
            }
            throw new FormatException("string without a closing quote");
        }
    }
}
