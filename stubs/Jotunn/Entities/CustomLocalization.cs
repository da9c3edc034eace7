// Stand-in for Jotunn.Entities.CustomLocalization: keeps a mod's translations, one table per language.
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _translations =
            new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(ref string language, Dictionary<string, string> localization)
        {
            if (!_translations.TryGetValue(language, out Dictionary<string, string> table))
            {
                _translations[language] = table = new Dictionary<string, string>();
            }
            foreach (KeyValuePair<string, string> pair in localization)
            {
                table[pair.Key] = pair.Value;
            }
        }

        public IReadOnlyDictionary<string, string> GetTranslations(string language) =>
            _translations.TryGetValue(language, out Dictionary<string, string> table) ? table : new Dictionary<string, string>();
    }
}
