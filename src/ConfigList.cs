using BepInEx.Configuration;
using System;
using System.Collections.Generic;

namespace Innangard
{
    /// <summary>
    /// A BepInEx string entry read as a case-insensitive set of prefab names.
    /// </summary>
    internal sealed class ConfigList
    {
        /// <summary>
        /// The entry is fetched on every read, so one bound later is picked up. A null entry or
        /// value reads as an empty set.
        /// </summary>
        private readonly Func<ConfigEntry<string>> _entry;
        /// <summary>
        /// This starts null, so the first read parses even an empty string.
        /// </summary>
        private string _readFrom;
        private readonly HashSet<string> _names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal ConfigList(Func<ConfigEntry<string>> entry)
        {
            _entry = entry;
        }

        // The same names whichever of , or ; separates them.
        internal bool Any => Names.Count > 0;

        internal bool Contains(string prefab)
        {
            return !string.IsNullOrEmpty(prefab) && Names.Contains(prefab);
        }

        // Re-read only when the entry's text has changed, so every check stays a lookup.
        private HashSet<string> Names
        {
            get
            {
                string text = _entry()?.Value ?? string.Empty;
                if (!string.Equals(text, _readFrom, StringComparison.Ordinal))
                {
                    _readFrom = text;
                    _names.Clear();
                    // " a, ;B ,b" gives {"a","B"}: blanks are dropped and names differing only in
                    // case collapse.
                    foreach (string part in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string name = part.Trim();
                        if (name.Length > 0)
                        {
                            _names.Add(name);
                        }
                    }
                }
                return _names;
            }
        }
    }
}
