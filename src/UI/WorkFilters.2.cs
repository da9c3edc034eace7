namespace Innangard.UI
{
    /// <summary>
    /// The things a settler can have a say in, in one place so the panel that asks and the guard that
    /// refuses answer to the same list
    /// </summary>
    internal static class WorkFilters
    {
        /// <summary>
        /// What a person can be asked to do. Idle is among them, and the board gives it a card of its
        /// own rather than a place among the others.
        /// </summary>
        internal static readonly SettlerRole[] AssignableRoles =
        {
            SettlerRole.Idle, SettlerRole.Lumberjack, SettlerRole.Miner, SettlerRole.Guard,
            SettlerRole.Caretaker, SettlerRole.Follower, SettlerRole.Farmer, SettlerRole.Cook,
            SettlerRole.Forager, SettlerRole.Hunter, SettlerRole.Builder, SettlerRole.Fisherman,
            SettlerRole.Smith
        };

        /// <summary>
        /// Every tree a lumberjack may be told to work, each with its label.
        /// </summary>
        internal static readonly (SettlerFlags Flag, string Label)[] TreeFilters =
        {
            (SettlerFlags.Beech, "$inn_handles_beech"),
            (SettlerFlags.Fir, "$inn_handles_fir"),
            (SettlerFlags.Pine, "$inn_handles_pine"),
            (SettlerFlags.Birch, "$inn_handles_birch"),
            (SettlerFlags.Oak, "$inn_handles_oak"),
            (SettlerFlags.Swamp, "$inn_handles_swamp"),
            (SettlerFlags.Yggdrasil, "$inn_handles_ygga"),
            (SettlerFlags.AshTree, "$inn_handles_ashtree")
        };

        /// <summary>
        /// Every stone or ore a miner may be told to work, each with its label; the order is the
        /// order the choices are listed in.
        /// </summary>
        internal static readonly (SettlerFlags Flag, string Label)[] RockFilters =
        {
            (SettlerFlags.Stone, "$inn_handles_stone"),
            (SettlerFlags.Copper, "$inn_handles_copper"),
            (SettlerFlags.Tin, "$inn_handles_tin"),
            (SettlerFlags.Silver, "$inn_handles_silver"),
            (SettlerFlags.Obsidian, "$inn_handles_obsidian"),
            (SettlerFlags.Iron, "$inn_handles_iron"),
            (SettlerFlags.Flametal, "$inn_handles_flametal")
        };

        /// <summary>
        /// Everything a forager may gather, each with its label, listed in this order.
        /// </summary>
        internal static readonly (SettlerFlags Flag, string Label)[] ForageFilters =
        {
            (SettlerFlags.Berries, "$inn_handles_berries"),
            (SettlerFlags.Mushrooms, "$inn_handles_mushrooms"),
            (SettlerFlags.Herbs, "$inn_handles_herbs"),
            (SettlerFlags.WildSeeds, "$inn_handles_wildseeds"),
            (SettlerFlags.Sundries, "$inn_handles_sundries")
        };

        /// <summary>
        /// Everything a hunter may take, each with its label.
        /// </summary>
        internal static readonly (SettlerFlags Flag, string Label)[] PreyFilters =
        {
            (SettlerFlags.Boar, "$inn_handles_boar"),
            (SettlerFlags.Deer, "$inn_handles_deer"),
            (SettlerFlags.Fowl, "$inn_handles_fowl"),
            (SettlerFlags.Neck, "$inn_handles_neck"),
            (SettlerFlags.Hare, "$inn_handles_hare"),
            (SettlerFlags.Wolf, "$inn_handles_wolf"),
            (SettlerFlags.Lox, "$inn_handles_lox"),
            (SettlerFlags.Asksvin, "$inn_handles_asksvin")
        };

        /// <summary>
        /// The things a caretaker may be asked to do a round of, in the order the round works through
        /// them.
        /// </summary>
        internal static readonly (CaretakerDuties Flag, string Label)[] CaretakerTaskFilters =
        {
            (CaretakerDuties.Sorting, "$inn_keeping_task_sort"),
            (CaretakerDuties.Fires, "$inn_keeping_task_fires"),
            (CaretakerDuties.MachineFuel, "$inn_keeping_task_machine_fuel"),
            (CaretakerDuties.MachineInput, "$inn_keeping_task_machine_input"),
            (CaretakerDuties.Gathering, "$inn_keeping_task_outputs")
        };

        /// <summary>
        /// The people whose work it is to carry a weapon: the follower, the guard and the hunter.
        /// </summary>
        internal static bool CarriesWeapons(SettlerController settler) =>
            settler.CurrentRole == SettlerRole.Follower || settler.CurrentRole == SettlerRole.Guard
                                                         || settler.CurrentRole == SettlerRole.Hunter;
    }
}
