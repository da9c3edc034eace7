namespace Innangard
{
    internal enum SettlerRole
    {
        Idle,
        Lumberjack,
        Guard,
        Caretaker,
        Miner,
        Follower,
        Farmer,
        Cook,
        Forager,
        Hunter,
        Builder,
        Fisherman,
        Smith,
    }

    internal enum SettlerTrait
    {
        None,
        Hardy,
        Brave,
        Timid,
        Diligent,
        Sluggard,
        Gluttonous,
        Sociable,
        Solitary,
    }

    /// <summary>Lumberjack worker variant: cut trees or plant seeds.</summary>
    internal enum LumberjackWorkMode
    {
        CutTrees,
        PlantSeeds,
    }

    [System.Flags]
    internal enum SettlerFlags
    {
        None = 0,
        /// <summary>
        /// Each member is its own bit, so a mask can combine trees, ores, forage and game; the
        /// highest used bit is 28.
        /// </summary>
        Beech = 1 << 0,
        Fir = 1 << 1,
        Pine = 1 << 2,
        Birch = 1 << 3,
        Oak = 1 << 4,
        Swamp = 1 << 5,
        Yggdrasil = 1 << 6,
        AshTree = 1 << 7,
        Stone = 1 << 8,
        Copper = 1 << 9,
        Tin = 1 << 10,
        Silver = 1 << 11,
        Obsidian = 1 << 12,
        Iron = 1 << 13,
        Flametal = 1 << 14,
        Berries = 1 << 15,
        Mushrooms = 1 << 16,
        Herbs = 1 << 17,
        WildSeeds = 1 << 18,
        Sundries = 1 << 19,
        Boar = 1 << 20,
        Deer = 1 << 21,
        Fowl = 1 << 22,
        Neck = 1 << 23,
        Hare = 1 << 24,
        Wolf = 1 << 25,
        Lox = 1 << 26,
        Asksvin = 1 << 27,
        /// <summary>The lumberjack sets a sapling where he felled a tree.</summary>
        Replant = 1 << 28,
        /// <summary>
        /// All sets every bit, so it also covers bits past Asksvin; test a single flag with HasFlag
        /// rather than comparing to All.
        /// </summary>
        All = unchecked((int)0xFFFFFFFF),
    }

    internal enum WeaponMode
    {
        Melee,
        Ranged,
        Mixed,
        Unarmed,
    }

    internal enum IntentKind
    {
        /// <summary>
        /// None is the default value, so an unset intent reads as None rather than Idle.
        /// </summary>
        None,
        Idle,
        Work,
        Eat,
        Rest,
        Shelter,
        Fight,
        Survive,
    }

    internal enum MealKind
    {
        None,
        Dinner,
        Breakfast,
        // A feast portion at the table; stored as 3 in the meal kind (see SettlerFeast).
        Feast,
    }

    /// <summary>
    /// Explicit values fix each policy to a number, so reordering members keeps stored numbers
    /// pointing at the same policy.
    /// </summary>
    internal enum SettlementAccessPolicy
    {
        OwnerOnly = 0,
        WardPermitted = 1,
        Everyone = 2,
    }

    internal enum SettlerAppearanceField
    {
        Body,
        Hair,
        Beard,
        HairColor,
        SkinTone,
        /// <summary>
        /// Randomize is an action rather than a stored field.
        /// </summary>
        Randomize,
    }
}
