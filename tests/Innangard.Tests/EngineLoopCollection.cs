using Xunit;

// The game's globals (ZNet, ZDOMan, the clock, Harmony patches) are shared by every test, so no two run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Innangard.Tests
{
    // Tests that make the world or step the engine's frame loop share its global state (ZNet, ZDOMan, the
    // clock), so they run alone, after the parallel ones.
    [CollectionDefinition("Engine loop", DisableParallelization = true)]
    public class EngineLoopCollection
    {
    }
}
