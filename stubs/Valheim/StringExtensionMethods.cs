// Stand-in for StringExtensionMethods, a helper of the game: the stable string hash its keys and prefab ids use.
public static class StringExtensionMethods
{
    // Same value on every run and platform (unlike string.GetHashCode).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381;
            int hash2 = hash1;
            for (int i = 0; i < str.Length; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1)
                    break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}
