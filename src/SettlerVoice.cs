namespace Innangard
{
    /// <summary>
    /// What a settler has recently said aloud or been told: the last few
    /// line keys, kept in a small ring.
    /// </summary>
    internal sealed class SettlerVoice
    {
        private readonly string[] _recent = new string[SettlerLines.RecentLines];
        private int _next;

        internal bool Said(string key)
        {
            for (int i = 0; i < _recent.Length; i++) if (_recent[i] == key) return true;
            return false;
        }

        internal void Note(string key)
        {
            // A repeat keeps its old slot and is not moved to newest, so it drops out eight new
            // keys after it was first noted.
            if (string.IsNullOrEmpty(key) || Said(key)) return;
            _recent[_next] = key;
            _next = (_next + 1) % _recent.Length;
        }
    }
}
