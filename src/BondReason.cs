namespace Innangard
{
    // Why a bond between two characters was made.
    internal enum BondReason
    {
        /// <summary>
        /// Numbered explicitly, so reordering members leaves each value unchanged.
        /// </summary>
        Talked = 0,
        Ate = 1,
        Fireside = 2,
        Raid = 3,
        Roof = 4,
        Set = 5,
    }
}
