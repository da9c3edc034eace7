using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Jotunn;
using Jotunn.Managers;

namespace Innangard
{
    using Localization = global::Localization;

    /// <summary>
    /// Every player-facing string of the mod, from json files in the lang
    /// directory beside the DLL, with English as the ground layer.
    /// </summary>
    internal static class InnangardLocalization
    {
        internal const string FallbackLanguage = "English";
        /// <summary>
        /// Matched ordinally against Language, so each entry must be spelled exactly as the game or
        /// the config enum names the language.
        /// </summary>
        private static readonly HashSet<string> NonLatinLanguages = new HashSet<string>(StringComparer.Ordinal)
        {
            "Russian", "Ukrainian", "Bulgarian", "Macedonian", "Serbian",
            "Chinese", "Chinese_Trad", "Japanese", "Korean", "Greek",
            "Georgian", "Hindi", "Thai",
        };

        // <Language>.json found in the lang directory, keyed by language name.
        // English.json is both the base layer and the fallback.
        private static readonly Dictionary<string, string> LanguageFiles =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Null when the selected language has no usable file, and the game then gets English
        /// alone. It is the same reference as _fallback when English is active.
        /// </summary>
        private static Dictionary<string, string> _active;
        private static Dictionary<string, string> _fallback;
        /// <summary>
        /// Null forces the next EnsureLanguage to reload, because no selected language compares
        /// equal to it.
        /// </summary>
        private static string _activeLanguage;
        private static bool _hooked;
        /// <summary>
        /// Written into the game's own dictionary beside the texts. If it is gone or names another
        /// language, the dictionary was replaced and the texts are written again.
        /// </summary>
        private const string ActiveMarkerKey = "inn_active_language";
        private static readonly HashSet<string> PublishedToJotunn = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Key and value of one written text that differs from what the game would show otherwise.
        /// Null when no such key was found, and then the marker alone is checked.
        /// </summary>
        private static string _probeKey;
        private static string _probeValue;

        /// <summary>
        /// Changes exactly when the texts were taken from another language, so a
        /// label caching localized text against an earlier revision knows to take
        /// it again.
        /// </summary>
        internal static int Revision { get; private set; }

        internal static string Language
        {
            // Before the first EnsureLanguage this reports English, and that also decides
            // NeedsNonLatinFont.
            get { return _activeLanguage ?? FallbackLanguage; }
        }

        /// <summary>
        /// True when the active language is written in an alphabet other than
        /// the Latin one.
        /// </summary>
        internal static bool NeedsNonLatinFont
        {
            get { return NonLatinLanguages.Contains(Language); }
        }

        /// <summary>
        /// Runs once in Awake.
        /// </summary>
        internal static void Register()
        {
            // Files must be discovered before English can be read. English must exist before
            // EnsureLanguage can fall back on it or reuse it. Hooking last keeps a change event
            // from running on half-loaded state.
            DiscoverLanguages();
            LoadFallback();
            EnsureLanguage();
            Hook();
        }

        internal static void EnsureCurrent() { EnsureLanguage(); }

        /// <summary>
        /// Finds every {Language}.json in the lang directory beside the mod DLL,
        /// so adding a file is the whole job of adding a language.  The name is
        /// the language as the game names it, and it is matched against
        /// Localization's selected language.
        /// </summary>
        private static void DiscoverLanguages()
        {
            var dir = LangDirectory();
            // With no lang directory nothing is discovered, and only the embedded English can
            // serve.
            var files = dir != null ? Directory.GetFiles(dir, "*.json") : Array.Empty<string>();
            if (dir != null && !File.Exists(Path.Combine(dir, FallbackLanguage + ".json")))
            {
                Logger.LogWarning("Innangard[lang]: missing language file " + Path.Combine(dir, FallbackLanguage + ".json"));
            }
            foreach (var file in files)
            {
                var name = Path.GetFileNameWithoutExtension(file);
                if (!string.IsNullOrEmpty(name))
                {
                    // Names are compared ordinally, so "english.json" counts as a language of its
                    // own and does not replace English. A later file with an equal name wins.
                    LanguageFiles[name] = file;
                }
            }
            Logger.LogInfo($"Innangard[lang]: {LanguageFiles.Count} language file(s) discovered.");
        }

        /// <summary>
        /// The keys of one language file, or null if the file is absent, empty
        /// or unreadable.  Reads the file on every call.
        /// </summary>
        private static Dictionary<string, string> ReadLanguageFile(string language)
        {
            string file;
            if (string.IsNullOrEmpty(language) || !LanguageFiles.TryGetValue(language, out file))
            {
                return null;
            }
            try
            {
                // A syntax error throws from the parser and lands in the catch below. One broken
                // file leaves its whole language untranslated rather than half read.
                var dict = ParseFlatJson(File.ReadAllText(file, Utf8));
                // A file holding only '_' metadata keys parses to nothing, so it also counts as
                // absent.
                if (dict.Count == 0)
                {
                    Logger.LogWarning("Innangard[lang]: empty language file " + file);
                    return null;
                }
                return dict;
            }
            catch (Exception e)
            {
                Logger.LogError($"Innangard[lang]: {language} could not be read: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// The ground layer, always English, so a translation only has to hold
        /// the keys it changes.  Keys missing from lang/English.json are filled
        /// from the copy embedded in the assembly.
        /// </summary>
        private static void LoadFallback()
        {
            _fallback = ReadLanguageFile(FallbackLanguage);
            // Runs even when the file loaded, to fill the keys the file lacks. Keys present in the
            // file keep the file's value.
            LoadEmbeddedEnglish();
            if (_fallback != null)
            {
                // Published after the merge so Jotunn receives the completed set. If both sources
                // failed, _fallback stays null and nothing is published.
                PublishToJotunn(FallbackLanguage, _fallback);
            }
        }

        /// <summary>
        /// Completes the fallback from the English embedded in the assembly, or
        /// uses the embedded copy whole when lang/English.json could not be loaded.
        /// </summary>
        private static void LoadEmbeddedEnglish()
        {
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Innangard.English.json"))
                {
                    if (stream == null)
                    {
                        Logger.LogError("Innangard[lang]: no language file and no embedded English; the interface will show raw keys.");
                        return;
                    }
                    using (var reader = new StreamReader(stream, Utf8))
                    {
                        var embedded = ParseFlatJson(reader.ReadToEnd());
                        if (embedded.Count > 0 && _fallback != null)
                        {
                            var filled = 0;
                            foreach (var pair in embedded)
                            {
                                if (!_fallback.ContainsKey(pair.Key)) { _fallback.Add(pair.Key, pair.Value); filled++; }
                            }
                            if (filled > 0)
                            {
                                Logger.LogWarning($"Innangard[lang]: filled {filled} missing English keys from the embedded dictionary.");
                            }
                        }
                        else if (embedded.Count > 0)
                        {
                            _fallback = embedded;
                            Logger.LogWarning("Innangard[lang]: lang/English.json was not found or could not be loaded; using the copy embedded in the assembly.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError($"Innangard[lang]: embedded English could not be read: {e.Message}");
            }
        }

        /// <summary>
        /// Hands a language's texts to Jotunn's LocalizationManager, once per
        /// language.
        /// </summary>
        private static void PublishToJotunn(string language, Dictionary<string, string> texts)
        {
            // The name is recorded before the call. A language whose registration throws is not
            // tried again, and a file changed later is not registered again this session.
            if (string.IsNullOrEmpty(language) || texts == null || !PublishedToJotunn.Add(language))
            {
                return;
            }
            try
            {
                LocalizationManager.Instance.GetLocalization().AddTranslation(ref language, texts);
            }
            catch (Exception e)
            {
                Logger.LogError($"Innangard[lang]: {language} could not be registered: {e.Message}");
            }
        }

        /// <summary>
        /// Takes the texts again when the configured language or the game's
        /// language changes.
        /// </summary>
        private static void Hook()
        {
            // Prevents a second subscription, which would run Invalidate twice per change.
            if (_hooked)
            {
                return;
            }
            _hooked = true;
            if (InnConfig.Language != null)
            {
                InnConfig.Language.SettingChanged += (a, b) => Invalidate();
            }

            try
            {
                // If this fails, the periodic EnsureCurrent still notices a changed game language,
                // only later.
                Localization.OnLanguageChange += Invalidate;
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Innangard[lang]: language change event not hooked: {e.Message}");
            }
        }

        /// <summary>
        /// Switches to the selected language when it changed, and writes the
        /// texts into the game again when its dictionary no longer carries the
        /// marker and probe written last time.
        /// </summary>
        private static void EnsureLanguage()
        {
            var language = SelectedLanguage();
            // Ordinal comparison. A null _activeLanguage never matches, which is how Invalidate
            // forces a reload.
            if (!string.Equals(language, _activeLanguage, StringComparison.Ordinal))
            {
                _activeLanguage = language;
                // English reuses the fallback dictionary itself. PublishActiveToValheim relies on
                // that reference to avoid writing English twice.
                _active = string.Equals(language, FallbackLanguage, StringComparison.Ordinal)
                    ? _fallback
                    : ReadLanguageFile(language);
                if (_active != null)
                {
                    PublishToJotunn(language, _active);
                }
                // Raised even when the new language has no file, because the shown texts still
                // change.
                Revision++;
                Logger.LogInfo("Innangard[lang]: active language " + language + (_active != null ? string.Empty : " (not translated, English is used)"));
                PublishActiveToValheim();
            }
            else if (!MarkerIntact())
            {
                PublishActiveToValheim();
            }
        }

        /// <summary>
        /// The language forced in the mod's configuration when set, otherwise
        /// the game's selected language, otherwise English.
        /// </summary>
        private static string SelectedLanguage()
        {
            // While the config is not bound, the setting counts as Auto.
            var forced = InnConfig.Language == null ? InnangardLanguage.Auto : InnConfig.Language.Value;
            if (forced != InnangardLanguage.Auto)
            {
                // The enum member's name is the language name, so it must match a file name and
                // the game's spelling.
                return forced.ToString();
            }
            try
            {
                var game = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : null;
                return string.IsNullOrEmpty(game) ? FallbackLanguage : game;
            }
            catch
            {
                return FallbackLanguage;
            }
        }

        private static void PublishActiveToValheim()
        {
            var texts = _active ?? _fallback;
            if (texts == null)
            {
                return;
            }
            var instance = SafeLocalization();
            if (instance == null)
            {
                return;
            }
            try
            {
                // English goes in first and the active language after it, so keys missing from a
                // translation keep their English text.
                if (_fallback != null && !ReferenceEquals(texts, _fallback))
                {
                    foreach (var pair in _fallback)
                    {
                        instance.AddWord(pair.Key, pair.Value);
                    }
                }
                foreach (var pair in texts)
                {
                    instance.AddWord(pair.Key, pair.Value);
                }
                // Marker and probe are set only after all texts are in. A failure before this
                // point makes the next marker check fail, and the write is tried again.
                instance.AddWord(ActiveMarkerKey, Language);
                ChooseProbe(texts);

                // Texts already resolved through the cache would otherwise keep showing the old
                // language.
                instance.m_cache?.EvictAll();
                Logger.LogInfo($"Innangard[lang]: texts rewritten into Valheim as {Language} ({texts.Count} keys).");
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Innangard[lang]: texts not rewritten into Valheim: {e.Message}");
            }
        }

        private static Localization SafeLocalization()
        {
            try { return Localization.instance; } catch { return null; }
        }

        /// <summary>
        /// False when the game's dictionary lacks the active-language marker or
        /// no longer holds the probe value, i.e. it was replaced since the texts
        /// were written into it.
        /// </summary>
        private static bool MarkerIntact()
        {
            try
            {
                var localization = Localization.instance;
                // With no dictionary this reports false. PublishActiveToValheim then returns early
                // if the instance is missing.
                if (localization?.m_translations == null)
                {
                    return false;
                }
                var dict = localization.m_translations;
                string marker;
                if (!dict.TryGetValue(ActiveMarkerKey, out marker) || !string.Equals(marker, Language, StringComparison.Ordinal))
                {
                    return false;
                }
                return _probeKey == null
                    || (dict.TryGetValue(_probeKey, out var probe) && string.Equals(probe, _probeValue, StringComparison.Ordinal));
            }
            catch
            {
                // On an unexpected failure the dictionary is assumed intact, so the texts are not
                // rewritten on every check.
                return true;
            }
        }

        /// <summary>
        /// Picks a key whose value differs from what the game would otherwise
        /// show, so a replaced dictionary is detected.
        /// </summary>
        private static void ChooseProbe(Dictionary<string, string> texts)
        {
            // Cleared first so that a search finding nothing leaves only the marker check.
            _probeKey = null;
            _probeValue = null;
            string selected = null;
            try { selected = Localization.instance?.GetSelectedLanguage(); } catch { }
            // The texts the mod would supply for the game's own language, or null when that is
            // English. Where a key is missing there, TryProbe compares with English.
            Dictionary<string, string> theirs = null;
            if (!string.IsNullOrEmpty(selected) && !string.Equals(selected, FallbackLanguage, StringComparison.Ordinal))
            {
                // Reuses the loaded dictionary, because ReadLanguageFile reads from disk on every
                // call.
                theirs = string.Equals(selected, _activeLanguage, StringComparison.Ordinal)
                    ? _active : ReadLanguageFile(selected);
            }
            if (TryProbe(texts, theirs))
            {
                return;
            }
            // Second pass over English keys the translation does not override; skip avoids
            // retesting keys the first pass compared. With English active and the game in English
            // every key equals itself, so no probe is found.
            if (_fallback != null && !ReferenceEquals(texts, _fallback))
            {
                TryProbe(_fallback, theirs, skip: texts);
            }
        }

        private static bool TryProbe(Dictionary<string, string> ours, Dictionary<string, string> theirs,
            Dictionary<string, string> skip = null)
        {
            foreach (var pair in ours)
            {
                if (skip != null && skip.ContainsKey(pair.Key))
                {
                    continue;
                }
                string game = null;
                if (theirs == null || !theirs.TryGetValue(pair.Key, out game))
                {
                    _fallback?.TryGetValue(pair.Key, out game);
                }
                // A null counterpart differs from any text, so a key with no counterpart is taken
                // at once.
                if (!string.Equals(game, pair.Value, StringComparison.Ordinal))
                {
                    _probeKey = pair.Key;
                    _probeValue = pair.Value;
                    return true;
                }
            }
            return false;
        }

        private static void Invalidate()
        {
            // Cleared so the next step reloads even when the language name is unchanged, which
            // also rereads the file.
            _activeLanguage = null;
            EnsureLanguage();
        }

        /// <summary>
        /// The lang directory next to the DLL, or null when it is missing or
        /// cannot be resolved.
        /// </summary>
        private static string LangDirectory()
        {
            try
            {
                var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(dir))
                {
                    return null;
                }
                var lang = Path.Combine(dir, "lang");
                if (Directory.Exists(lang))
                {
                    return lang;
                }
                Logger.LogWarning("Innangard[lang]: language directory missing: " + lang);
                return null;
            }
            catch (Exception e)
            {
                Logger.LogError($"Innangard[lang]: language directory not resolved: {e.Message}");
                return null;
            }
        }

        // ---------------------------------------------------------------
        // Reading.  A minimal reader for flat JSON objects of string values.
        // ---------------------------------------------------------------

        private static UTF8Encoding Utf8
        {
            // A new instance on each use. The false only concerns writing a BOM; reading still
            // recognises one.
            get { return new UTF8Encoding(false); }
        }

        /// <summary>
        /// A flat JSON object of string values; keys starting with '_' are
        /// metadata and skipped.
        /// </summary>
        private static Dictionary<string, string> ParseFlatJson(string text)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            // Empty input yields an empty dictionary, which ReadLanguageFile treats as an absent
            // file.
            if (string.IsNullOrEmpty(text))
            {
                return result;
            }
            var at = 0;
            SkipWhitespace(text, ref at);
            if (at >= text.Length || text[at] != '{')
            {
                throw new FormatException("the file must start with an opening brace");
            }
            at++;
            while (true)
            {
                SkipWhitespace(text, ref at);
                if (at >= text.Length)
                {
                    throw new FormatException("the closing brace is missing");
                }
                if (text[at] == '}')
                {
                    return result;
                }
                // Commas are skipped wherever they appear, so trailing, doubled or missing
                // separators between pairs are all accepted.
                if (text[at] == ',')
                {
                    at++;
                    continue;
                }
                if (text[at] != '"')
                {
                    throw new FormatException(string.Format("expected a quoted key at character {0}", at));
                }
                var key = ReadString(text, ref at);
                SkipWhitespace(text, ref at);
                if (at >= text.Length || text[at] != ':')
                {
                    throw new FormatException("missing colon after the key '" + key + "'");
                }
                at++;
                SkipWhitespace(text, ref at);
                // Numbers, booleans, null, arrays and nested objects throw, which rejects the
                // whole file.
                if (at >= text.Length || text[at] != '"')
                {
                    throw new FormatException("the value of '" + key + "' must be a string");
                }
                var value = ReadString(text, ref at);
                // Empty keys and '_' keys are dropped. A repeated key keeps its last value.
                if (key.Length > 0 && key[0] != '_')
                {
                    result[key] = value;
                }
            }
        }

        private static void SkipWhitespace(string text, ref int at)
        {
            while (at < text.Length && char.IsWhiteSpace(text[at]))
            {
                at++;
            }
        }

        /// <summary>
        /// Reads the quoted string starting at the given position, resolving
        /// the JSON escapes including \uXXXX.
        /// </summary>
        private static string ReadString(string text, ref int at)
        {
            // The caller has checked that text[at] is the opening quote.
            at++; // opening quote
            var sb = new StringBuilder();
            while (at < text.Length)
            {
                var c = text[at++];
                if (c == '"')
                {
                    return sb.ToString();
                }
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                if (at >= text.Length)
                {
                    // A backslash as the last character leaves the loop and reaches the
                    // missing-quote error below.
                    break;
                }
                var escape = text[at++];
                switch (escape)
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
                        if (at + 4 > text.Length)
                        {
                            throw new FormatException("truncated unicode escape");
                        }
                        sb.Append((char)Convert.ToInt32(text.Substring(at, 4), 16));
                        at += 4;
                        break;
                    default:
                        throw new FormatException(string.Format("unknown escape: {0}", escape));
                }
            }
            throw new FormatException("string without a closing quote");
        }
    }
}
