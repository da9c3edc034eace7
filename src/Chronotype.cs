namespace Innangard
{
    // When in the day a person keeps their night: early to bed, at the
    // ordinary hour, or late.

    internal enum Chronotype
    {
        /// <summary>
        /// Numbered explicitly, with Ordinary sitting between the two extremes.
        /// </summary>
        Early = 0,
        Ordinary = 1,
        Late = 2,
    }
}
