namespace Innangard.UI
{
    /// <summary>
    /// The menu's vocabulary — one place naming every role a chief can be
    /// given and the filters that can be ticked off against it.
    /// </summary>
    internal static class WorkFilters
    {
        // ============================================================
        // Roles a chief can be assigned — the table every menu draws from
        // ============================================================

        /// <summary>
        /// The roles a chief can be put on, IN THE ORDER THE MENU LISTS THEM.
        /// </summary>
        internal static readonly SettlerRole[] AssignableRoles = new SettlerRole[]
        {
            SettlerRole.Idle,
            SettlerRole.Lumberjack, SettlerRole.Miner, SettlerRole.Guard,
            SettlerRole.Caretaker,  SettlerRole.Follower, SettlerRole.Farmer,
            SettlerRole.Cook,       SettlerRole.Forager,  SettlerRole.Hunter,
            SettlerRole.Builder,    SettlerRole.Fisherman, SettlerRole.Smith
        };

        // ============================================================
        // Tree species a logger may be restricted to
        // ============================================================

        /// <summary>
        /// Every tree choice, each with its label key.
        /// </summary>
        internal static readonly (SettlerFlags Bit, string LabelKey)[]
            TreeFilters =
        {
            (SettlerFlags.Beech, "$inn_handles_beech"),
            (SettlerFlags.Fir,   "$inn_handles_fir"),
            (SettlerFlags.Pine,  "$inn_handles_pine"),
            (SettlerFlags.Birch, "$inn_handles_birch"),
            (SettlerFlags.Oak,   "$inn_handles_oak"),
            (SettlerFlags.Swamp, "$inn_handles_swamp"),
            (SettlerFlags.Yggdrasil, "$inn_handles_ygga"),
            (SettlerFlags.AshTree, "$inn_handles_ashtree")
        };

        // ============================================================
        // Ore a miner may be restricted to
        // ============================================================

        /// <summary>
        /// Every ore choice, each with its label key.
        /// </summary>
        internal static readonly (SettlerFlags Bit, string LabelKey)[]
            RockFilters =
        {
            (SettlerFlags.Stone,    "$inn_handles_stone"),
            (SettlerFlags.Copper,   "$inn_handles_copper"),
            (SettlerFlags.Tin,      "$inn_handles_tin"),
            (SettlerFlags.Silver,   "$inn_handles_silver"),
            (SettlerFlags.Obsidian, "$inn_handles_obsidian"),
            (SettlerFlags.Iron,     "$inn_handles_iron"),
            (SettlerFlags.Flametal, "$inn_handles_flametal")
        };

        // ============================================================
        // What a forager may bring home
        // ============================================================

        /// <summary>
        /// The forage-filter menu.
        /// </summary>
        internal static readonly (SettlerFlags Bit, string LabelKey)[]
            ForageFilters =
        {
            (SettlerFlags.Berries,    "$inn_handles_berries"),
            (SettlerFlags.Mushrooms,  "$inn_handles_mushrooms"),
            (SettlerFlags.Herbs,      "$inn_handles_herbs"),
            (SettlerFlags.WildSeeds,  "$inn_handles_wildseeds"),
            (SettlerFlags.Sundries,   "$inn_handles_sundries")
        };

        // ============================================================
        // What a hunter may bring home
        // ============================================================

        /// <summary>One checkbox per creature a hunter answers to.</summary>
        internal static readonly (SettlerFlags Bit, string LabelKey)[]
            PreyFilters =
        {
            (SettlerFlags.Boar,       "$inn_handles_boar"),
            (SettlerFlags.Deer,       "$inn_handles_deer"),
            (SettlerFlags.Fowl,       "$inn_handles_fowl"),
            (SettlerFlags.Neck,       "$inn_handles_neck"),
            (SettlerFlags.Hare,       "$inn_handles_hare"),
            (SettlerFlags.Wolf,       "$inn_handles_wolf"),
            (SettlerFlags.Lox,        "$inn_handles_lox"),
            (SettlerFlags.Asksvin,    "$inn_handles_asksvin"),
            (SettlerFlags.OtherGame,  "$inn_handles_othergame")
        };

        // ============================================================
        // What a caretaker's competences admit
        // ============================================================

        internal static readonly (CaretakerDuties Bit, string LabelKey)[]
            CaretakerTaskFilters =
        {
            (CaretakerDuties.Sorting,      "$inn_keeping_task_sort"),
            (CaretakerDuties.Fires,        "$inn_keeping_task_fires"),
            (CaretakerDuties.MachineFuel,  "$inn_keeping_task_machine_fuel"),
            (CaretakerDuties.MachineInput, "$inn_keeping_task_machine_input"),
            (CaretakerDuties.Gathering,    "$inn_keeping_task_outputs")
        };

        /// <summary>Whether the settler's current role carries weapons.</summary>
        internal static bool CarriesWeapons(SettlerController settler)
        {
            SettlerRole role = settler.CurrentRole;
            // Only these three roles carry weapons; every other role in AssignableRoles, Idle
            // included, gets false. A role added to the menu table stays unarmed until it is also
            // listed here. The settler is dereferenced without a null check, so callers must pass
            // a real one.
            return role == SettlerRole.Follower
                || role == SettlerRole.Guard
                || role == SettlerRole.Hunter;
        }
    }
}
