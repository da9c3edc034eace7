using UnityEngine;

namespace Innangard
{
    // The orders a follower can be given, and how readily he fights.

    internal enum FollowerCommand
    {
        /// <summary>
        /// Numbering starts at 1, so a default value of zero matches no command.
        /// </summary>
        FollowMe = 1,
        WaitHere = 2,
        ReturnHome = 3,
    }

    internal enum FollowerCombatMode
    {
        Defensive = 0,
        Aggressive = 1,
        Passive = 2,
    }
}
