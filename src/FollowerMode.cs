/*
 * What a follower is doing now: heading home, following, or waiting.
 */
namespace Innangard
{
    internal enum FollowerMode
    {
        Returning,
        Following,
        Waiting,
    }
}
