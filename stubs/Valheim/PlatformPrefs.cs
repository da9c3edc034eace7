// Stand-in for PlatformPrefs, a type of the game: stored preferences (kept for the session).
using System.Collections.Generic;

public static class PlatformPrefs
{
    private static readonly Dictionary<string, string> s_strings = new Dictionary<string, string>();

    public static void SetString(string key, string value) => s_strings[key] = value;
}
