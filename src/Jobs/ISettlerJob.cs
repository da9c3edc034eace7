/*
 * Declares a settler job: its role and three hooks that each receive the settler.
 */
namespace Innangard.Jobs
{
    internal interface ISettlerJob
    {
        SettlerRole Role { get; }

        void Enter(SettlerController s);

        void Tick(SettlerController s);

        void Exit(SettlerController s);
    }
}
