namespace Innangard.Jobs
{
    /// <summary>Does nothing - the job a settler falls to when there is nothing at all asked of it.</summary>
    internal sealed class IdleJob : ISettlerJob
    {
        public SettlerRole Role => SettlerRole.Idle;

        public void Enter(SettlerController s)
        {
            // Leisure state is reset on both entry and exit so no leftovers carry between jobs.
            s.Leisure.Reset();
        }

        public void Exit(SettlerController s)
        {
            s.Leisure.Reset();
            s.Seats.StopWaitingSit();
        }

        public void Tick(SettlerController s)
        {
            // Nothing to do: pass the time.
            s.Leisure.PassTheTime("$inn_doing_nothing_asked");
        }
    }
}
