using System;
using Innangard.Util;
using UnityEngine;

namespace Innangard
{
    // The chores a caretaker may be given, combined as flags.

    [Flags]
    internal enum CaretakerDuties
    {
        None = 0,
        Mending = 1 << 0,
        Sorting = 1 << 1,
        Fires = 1 << 2,
        MachineFuel = 1 << 3,
        MachineInput = 1 << 4,
        Gathering = 1 << 5,
        /// <summary>
        /// Every duty combined. A new duty has to be added here as well.
        /// </summary>
        All = Mending | Sorting | Fires | MachineFuel | MachineInput | Gathering,
    }
}
