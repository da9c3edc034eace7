using UnityEngine;
using Innangard;

namespace Innangard.Jobs
{
    /// <summary>
    /// With nothing to do a settler passes the time where it is.
    /// </summary>
    internal sealed class IdleJob : ISettlerJob
    {
        public SettlerRole Role => SettlerRole.Idle;

        /// <summary>
        /// Leisure is reset so an earlier pastime is not carried in.
        /// </summary>
        public void Enter(SettlerController s) => s.Leisure.Reset();

        public void Exit(SettlerController s)
        {
            s.Leisure.Reset();
            // Exit also ends any wait for a seat.
            s.Seats.StopWaitingSit();
        }

        public void Tick(SettlerController s)
            => s.Leisure.PassTheTime("$inn_doing_nothing_asked", moveOutside: false);
    }
}
