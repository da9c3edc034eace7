/*
 * Exercises the settler's decision parts on their own: the intent arbiter that picks one proposal
 * each tick and keeps holding it, the path planner's one search per frame, and the alarm's count
 * of nearby hostiles. Each arbiter tick calls BeginTick, then Propose for each candidate, then
 * Resolve. EngineLoop.Step moves the engine clock and frame forward, which is how hold times run
 * out and search slots pass to the next frame.
 */
using UnityEngine;
using Xunit;

namespace Innangard.Tests
{
    // These step the engine's frame loop and clock, so they do not run beside other tests that do.
    [Collection("Engine loop")]
    public class SettlerBrainTests
    {
        [Fact]
        public void AStrongerIntentInterruptsTheHoldAndAWeakerOneNever()
        {
            var arbiter = new IntentArbiter();
            // Work is proposed with a hold of 30 seconds, which Shelter still cuts short at once
            // on the next tick.
            var work = SettlerIntent.Move(IntentKind.Work, new Vector3(10f, 0f, 0f), 1f, false, "$w", "work", 30f);
            arbiter.BeginTick();
            arbiter.Propose(work);
            arbiter.Resolve(true);

            arbiter.BeginTick();
            arbiter.Propose(work);
            arbiter.Propose(SettlerIntent.Stay(IntentKind.Shelter, "$s", "shelter"));
            Assert.Equal(IntentKind.Shelter, arbiter.Resolve(true).Kind);

            arbiter.BeginTick();
            arbiter.Propose(SettlerIntent.Stay(IntentKind.Idle, "$i", "idle"));
            // Shelter was not proposed again this tick yet still wins over Idle, so the held
            // intent carries over and a weaker kind cannot displace it.
            Assert.Equal(IntentKind.Shelter, arbiter.Resolve(true).Kind);
        }

        [Fact]
        public void ARivalOfTheSameBandWaitsOutTheMinimumHold()
        {
            var arbiter = new IntentArbiter();
            // Both proposals are Work with a 2 second hold, so neither outranks the other.
            var here = SettlerIntent.Move(IntentKind.Work, new Vector3(0f, 0f, 0f), 1f, false, "$a", "a", 2f);
            var there = SettlerIntent.Move(IntentKind.Work, new Vector3(20f, 0f, 0f), 1f, false, "$b", "b", 2f);
            arbiter.BeginTick();
            arbiter.Propose(here);
            arbiter.Resolve(true);

            // After 1 second the 2 second hold has not run out, so the rival is refused; after 2.5
            // seconds in all it wins.
            EngineLoop.Step(1f);
            arbiter.BeginTick();
            arbiter.Propose(there);
            Assert.Equal("a", arbiter.Resolve(true).Source);

            EngineLoop.Step(1.5f);
            arbiter.BeginTick();
            arbiter.Propose(there);
            Assert.Equal("b", arbiter.Resolve(true).Source);
        }

        [Fact]
        public void AMoverRefusedTheSearchSlotHasWaitedAndGoesFirstNextFrame()
        {
            Transform first = new GameObject("first").transform;
            Transform second = new GameObject("second").transform;
            // Waiters from earlier searches are forgotten after half a second.
            EngineLoop.Step(1f);
            // First takes this frame's search slot.
            Assert.True(CivilPathPlanner.HasFrameBudget(first));

            // Second asks in the same frame and is refused: no path and nothing pending, flagged
            // as having waited for the slot and not as proved unreachable.
            Assert.False(CivilPathPlanner.TryBuildPathInTurns(Vector3.zero, new Vector3(10f, 0f, 0f), second,
                "second", out _, out bool pending));
            Assert.False(pending);
            Assert.True(CivilPathPlanner.LastAskWaitedForSlot);
            Assert.False(CivilPathPlanner.LastSearchProvedUnreachable);

            // On the next frame the waiter goes ahead, and first loses the slot.
            EngineLoop.Step(0.1f);
            Assert.False(CivilPathPlanner.HasFrameBudget(first));
            Assert.True(CivilPathPlanner.HasFrameBudget(second));
        }

        [Fact]
        public void OnlyLiveUntamedRaidersWithinTheRadiusCountAsHostilesNear()
        {
            var home = new Vector3(5000f, 0f, -5000f);
            // Each body is a bare Character placed the given metres east of home.
            Character Body(float east, Character.Faction faction)
            {
                var go = new GameObject("body");
                go.transform.position = home + new Vector3(east, 0f, 0f);
                var body = go.AddComponent<Character>();
                body.m_faction = faction;
                return body;
            }
            Character raider = Body(3f, Character.Faction.ForestMonsters);
            Character tamed = Body(2f, Character.Faction.ForestMonsters);
            tamed.m_tamed = true;
            Character deer = Body(1f, Character.Faction.AnimalsVeg);
            Character far = Body(20f, Character.Faction.ForestMonsters);
            try
            {
                // Within 12 m only the raider at 3 m counts: the tamed one and the deer are left
                // out, and far stands at 20 m.
                Assert.Equal(1, SettlementAlarm.HostilesNear(home, home, 12f));
                // With a 30 m radius far is in range, but the raider at 3 m is nearest, checked to
                // three decimals.
                Assert.Same(raider, SettlementAlarm.NearestHostile(home, home, 30f, out float distance));
                Assert.Equal(3f, distance, 3);
            }
            finally
            {
                // The bodies are destroyed so later tests do not find them.
                foreach (Character body in new[] { raider, tamed, deer, far }) Object.DestroyImmediate(body.gameObject);
            }
        }
    }
}
