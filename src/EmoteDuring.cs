using System;

namespace Innangard
{
    // The situations an emote may be running through.

    [Flags]
    internal enum EmoteDuring
    {
        /// <summary>
        /// Zero means the emote runs through no listed situation.
        /// </summary>
        None = 0,
        Fight = 1 << 0,
        Alarm = 1 << 1,
    }
}
