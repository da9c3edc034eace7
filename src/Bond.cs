namespace Innangard
{
    // One bond — D37's "how do you like this person". A score, two tiers worth naming, and an
    // occasional chance of a clash that sets good people apart.
    internal sealed class Bond
    {
        internal string Id, Name;
        internal float Score;
        internal int SeenDeaths;
        internal int Clashes;
        /// <summary>
        /// Close needs 75, so every Close bond is also a Friend.
        /// </summary>
        internal bool Friend  => Score >= 40f;   // they eat together, drink and camp near each other
        internal bool Close   => Score >= 75f;   // they speak of each other

        /// <summary>
        /// -1 means no gain has been recorded yet.
        /// </summary>
        internal int LastGain = -1;              // day of the last gain — one pleasant talk a day (D38)
        internal int TallyDay = -1;
        /// <summary>
        /// Indexed by BondReason, so it must hold as many slots as that enum has values.
        /// </summary>
        internal readonly float[] Tally = new float[6];  // one slot per BondReason
    }
}
