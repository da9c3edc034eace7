namespace Innangard
{
    // Where a settler came from. The value indexes SettlerQuirks.OriginIds, so the order must
    // match that array.
    internal enum SettlerOrigin
    {
        Fisher,
        Burnt,
        Thrall,
        Wreck,
        Shepherd,
        Smith,
        Hunter,
        Farm,
        Swamp,
        Raider,
        Mountain,
        Ferry,
        Wanderer,
        Outlaw,
    }

    // How a settler likes to pass his free time.
    internal enum PastimeLean
    {
        None,
        Fire,
        Walk,
        Watch,
    }
}
