using System;
using Innangard.Util;
using UnityEngine;

namespace Innangard
{
    // What a farmer will do: sow, reap, or both.
    [Flags]
    internal enum FarmerDuties
    {
        None = 0,
        Sowing = 1 << 0,
        Reaping = 1 << 1,
        /// <summary>
        /// Both flags set; None leaves the farmer idle.
        /// </summary>
        Both = Sowing | Reaping,
    }
}
