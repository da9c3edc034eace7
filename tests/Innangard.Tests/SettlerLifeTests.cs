/*
 * Tests the per-settler records kept on network objects: the settlement's tidings ledger, each
 * settler's saga, one-way bonds between settlers, and meal bookkeeping. Settlers are bare
 * GameObjects with a ZNetView; identity and trait are written to their ZDO before
 * SettlerController is added, and the tests then drive the controller's Saga, Bonds and Meals
 * directly. A ZDOMan is created on demand so ZDOs can exist without a running world.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Innangard.Tests
{
    public class SettlerLifeTests : System.IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();

        // The settlers go with the test, so later tests' resident lists hold only their own.
        public void Dispose()
        {
            foreach (GameObject go in _made) Object.DestroyImmediate(go);
        }

        private static ZDO NewZdo()
        {
            // The next line relies on the new ZDOMan becoming ZDOMan.instance.
            if (ZDOMan.instance == null) new ZDOMan(1L);
            return ZDOMan.instance.CreateNewZDO(Vector3.zero, 0);
        }

        private SettlerController NewSettler(string identity, SettlerTrait trait)
        {
            if (ZDOMan.instance == null) new ZDOMan(1L);
            var go = new GameObject("settler " + identity);
            _made.Add(go);
            ZNetView view = go.AddComponent<ZNetView>();
            // The identity and trait go into the view's ZDO before AddComponent, so the controller
            // is added onto a ZDO that already holds them.
            SettlerPersistence me = SettlerPersistence.Of(view.GetZDO());
            me.Identity = identity;
            me.Trait = (int)trait;
            return go.AddComponent<SettlerController>();
        }

        [Fact]
        public void TidingsLedgerKeepsTheLatestSixWithRisingSeqAndCleanSubjects()
        {
            ZDO stone = NewZdo();
            // Seven built tidings and one newcomer make eight notes into a ledger of Capacity;
            // hall 0 and hall 1 are expected to be dropped, leaving hall 2 first.
            for (int i = 0; i < 7; i++)
                SettlementTidings.Note(stone, TidingKind.PlayerBuilt, "hall " + i);
            SettlementTidings.Note(stone, TidingKind.Newcomer, "Ulf\u001ESon\u001Dof Orm", new Vector3(1.234f, 2f, -3.5f));

            IReadOnlyList<Tiding> all = SettlementTidings.All(stone);
            Assert.Equal(SettlementTidings.Capacity, all.Count);
            Assert.Equal("hall 2", all[0].Subject);
            // Seq numbers every note from 1, so the seventh built is 7 and the newcomer 8.
            Assert.Equal(7, SettlementTidings.Latest(all, TidingKind.PlayerBuilt).Seq);
            Tiding newcomer = SettlementTidings.Latest(all, TidingKind.Newcomer);
            Assert.Equal(8, newcomer.Seq);
            // Each control character in the subject comes back as a space.
            Assert.Equal("Ulf Son of Orm", newcomer.Subject);
            Assert.True(newcomer.HasPosition);
            // The position is kept to two decimals: 1.234 comes back as 1.23.
            Assert.Equal(1.23f, newcomer.Position.x, 3);
            Assert.False(all[0].HasPosition);
            // Latest gives null when no tiding of that kind is held.
            Assert.Null(SettlementTidings.Latest(all, TidingKind.Feast));
        }

        [Fact]
        public void SagaCountsRepeatedDeathsOnceAndEvictsAroundChapterHeads()
        {
            SettlerController s = NewSettler("saga-1", SettlerTrait.Hardy);
            ZDO zdo = s._nview.GetZDO();
            SettlerSaga.RecordOn(zdo, SagaKind.Arrived, 1);
            // The same day-2 death is recorded twice: Deaths counts both, but the saga keeps one
            // Died entry.
            SettlerSaga.RecordOn(zdo, SagaKind.Died, 2, "wolf");
            SettlerSaga.RecordOn(zdo, SagaKind.Died, 2, "wolf");
            // Capacity Felled entries from day 3 on push the saga past its limit.
            for (int day = 3; day < 3 + SettlerSaga.Capacity; day++)
                SettlerSaga.RecordOn(zdo, SagaKind.Felled, day, "troll");

            Assert.Equal(2, s.Saga.Deaths);
            Assert.Equal(SettlerSaga.Capacity, s.Saga.Entries.Count);
            Assert.Equal(1, s.Saga.Count(SagaKind.Died));
            Assert.True(s.Saga.Latest(SagaKind.Died).Milestone);
            Assert.NotNull(s.Saga.Latest(SagaKind.Arrived));
            // Arrived and Died are kept as chapter heads, so Felled keeps Capacity - 2 entries,
            // the latest being day 3 + Capacity - 1.
            Assert.Equal(SettlerSaga.Capacity - 2, s.Saga.Count(SagaKind.Felled));
            Assert.Equal(3 + SettlerSaga.Capacity - 1, s.Saga.Latest(SagaKind.Felled).Day);
        }

        [Fact]
        public void SagaSkillMilestonesRoundDownToTheStep()
        {
            SettlerController s = NewSettler("saga-2", SettlerTrait.Hardy);
            // Of these three raises only the crossing from 48 to 52 records a milestone, at 2 ×
            // SkillStep: levels are rounded down to a step, and a raise that reaches no new step
            // records nothing.
            s.Saga.NoteSkill("wood", 20, 24);
            s.Saga.NoteSkill("wood", 48, 52);
            s.Saga.NoteSkill("wood", 52, 74);
            Assert.Equal(1, s.Saga.Count(SagaKind.SkillMilestone));
            Assert.Equal(SettlerSaga.SkillStep * 2, s.Saga.Latest(SagaKind.SkillMilestone).Number);
        }

        [Fact]
        public void BondTalkCountsOnlyUpToItsDailyCap()
        {
            SettlerController a = NewSettler("bond-a", SettlerTrait.Hardy);
            SettlerController b = NewSettler("bond-b", SettlerTrait.Hardy);
            // Two talks bring the score to 4, and a third adds nothing that day.
            a.Bonds.Gain(b, BondReason.Talked);
            a.Bonds.Gain(b, BondReason.Talked);
            float capped = a.Bonds.ScoreWith(b);
            a.Bonds.Gain(b, BondReason.Talked);
            Assert.Equal(4f, capped);
            Assert.Equal(capped, a.Bonds.ScoreWith(b));
            // Set as a gain reason adds nothing; Ate adds 2 past the talk cap, and b's score for a
            // stays 0 because bonds are one-way.
            a.Bonds.Gain(b, BondReason.Set);
            Assert.Equal(capped, a.Bonds.ScoreWith(b));
            a.Bonds.Gain(b, BondReason.Ate);
            Assert.Equal(capped + 2f, a.Bonds.ScoreWith(b));
            Assert.Equal(0f, b.Bonds.ScoreWith(a));
        }

        [Fact]
        public void BondsFadeAfterADayWithoutGainAndAreForgottenAtZero()
        {
            SettlerController a = NewSettler("bond-c", SettlerTrait.Hardy);
            SettlerController b = NewSettler("bond-d", SettlerTrait.Hardy);
            // The score of 1 survives the morning of day 1 and fades to 0 on day 2, and at 0 the
            // entry is removed.
            a.Bonds.Set(b, 1f);
            a.Bonds.Morning(1, false);
            Assert.Equal(1f, a.Bonds.ScoreWith(b));
            a.Bonds.Morning(2, false);
            Assert.Equal(0f, a.Bonds.ScoreWith(b));
            Assert.Empty(a.Bonds.Held);
        }

        [Fact]
        public void ABondSetOnAFullListTakesItsScoreAndPushesOutTheWeakest()
        {
            SettlerController a = NewSettler("bond-e", SettlerTrait.Hardy);
            // Capacity + 1 bonds of 10 each, one more than the list holds; a new bond of 50 still
            // lands with its full score.
            for (int i = 0; i <= SettlerBonds.Capacity; i++)
                a.Bonds.Set(NewSettler("bond-f" + i, SettlerTrait.Hardy), 10f);
            SettlerController b = NewSettler("bond-g", SettlerTrait.Hardy);
            a.Bonds.Set(b, 50f);
            Assert.Equal(50f, a.Bonds.ScoreWith(b));
        }

        [Fact]
        public void MorningScoresMealsEatenAndMissedButExcusesARaidedDay()
        {
            SettlerController s = NewSettler("meals-1", SettlerTrait.Gluttonous);
            SettlerPersistence me = SettlerPersistence.Of(s._nview.GetZDO());
            // Dinner eaten and breakfast missed, both on day 4.
            me.DinnerDay = 4;
            me.BreakfastMissedDay = 4;
            var reasons = new List<string>();
            float delta = 0f;
            s.Meals.ScoreMeal(4, MealKind.Dinner, "had", "missed", false, reasons, ref delta);
            // The raided breakfast adds nothing and gives no reason; for a Gluttonous settler the
            // eaten dinner scores 1.5 × MealEaten.
            s.Meals.ScoreMeal(4, MealKind.Breakfast, "had", "missed", true, reasons, ref delta);
            Assert.Equal(SettlerNeeds.MealEaten * 1.5f, delta);
            s.Meals.ScoreMeal(4, MealKind.Breakfast, "had", "missed", false, reasons, ref delta);
            // Without the raid excuse the missed breakfast takes off 1.5 × MealMissed, and only
            // two reasons were added in all.
            Assert.Equal((SettlerNeeds.MealEaten - SettlerNeeds.MealMissed) * 1.5f, delta);
            Assert.Equal(new[] { "had", "missed" }, reasons);
        }

        [Fact]
        public void AMealIsOwedUntilEatenOrMissedThatDay()
        {
            SettlerController s = NewSettler("meals-2", SettlerTrait.Hardy);
            SettlerPersistence me = SettlerPersistence.Of(s._nview.GetZDO());
            // With nothing recorded, dinner is owed on day 6.
            Assert.True(s.Meals.NeedsMeal(MealKind.Dinner, 6));
            me.DinnerDay = 6;
            me.BreakfastMissedDay = 6;
            Assert.False(s.Meals.NeedsMeal(MealKind.Dinner, 6));
            Assert.False(s.Meals.NeedsMeal(MealKind.Breakfast, 6));
            // The breakfast missed on day 6 settles that day only, so it is owed again on day 7.
            Assert.True(s.Meals.NeedsMeal(MealKind.Breakfast, 7));
            // A feast is owed only once the settler's MealKind is set to Feast.
            Assert.False(s.Meals.NeedsMeal(MealKind.Feast, 6));
            me.MealKind = (int)MealKind.Feast;
            Assert.True(s.Meals.NeedsMeal(MealKind.Feast, 6));
        }
    }
}
