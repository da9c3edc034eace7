using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard
{
    // How the thane feels, recomputed once a day from what that day held: sleep,
    // meals, company, the settlement's safety, a fire under a roof, his bed, his
    // workshop and his equipment. The reasons are kept with the number so the
    // dialog can say WHY rather than show a bare percentage.
    //
    // When morale stays low for long enough, the thane leaves the settlement.
    internal sealed class SettlerNeeds
    {
        // Below WorthWarningAbout the owner is told; below Miserable the low days
        // start counting toward desertion.
        private const float DefaultHappiness = 70f;
        /// <summary>
        /// Morale is on a 0 to 100 scale; Settle clamps to it. A thane starts at 70, so a score
        /// under 40 means he has lost at least 30 points since he arrived.
        /// </summary>
        private const float WorthWarningAbout = 40f;
        /// <summary>
        /// Only days that end below 20 add to UnhappyDays. Any day that ends at 20 or more puts the
        /// count back to zero, so the low days must come one after another.
        /// </summary>
        private const float Miserable = 20f;

        private readonly SettlerController _settler;

        /// <summary>
        /// The settler is needed for its ZDO, its AI and the game clock, and every method reaches
        /// them through it.
        /// </summary>
        internal SettlerNeeds(SettlerController settler) { _settler = settler; }

        // A night only counts as lived once it has run this long, so a single
        // moment of midnight does not count as a night lost.
        private const long NightLivedMilliseconds = 120000;
        /// <summary>
        /// Uses world time in milliseconds. Both NoteNightLived and NightLivedMilliseconds depend
        /// on that unit.
        /// </summary>
        private long _nightSince;
        private bool _nightNoted;

        private const float BedInTheOpen = 6f;
        private const float PerOneTooMany = 2f;
        private const float CrowdedAtMost = 8f;
        private const float GoodWorkshop = 2f;
        private const float ScatteredWorkshop = 4f;

        internal void NoteNightLived()
        {
            // Resetting to -1 in daylight means the next night starts a new timer, even if it
            // belongs to the same routine day.
            if (EnvMan.instance == null || !EnvMan.IsNight()) { _nightDay = -1; return; }
            int today = _settler.RoutineDay();
            long now = SettlerController.WorldTimeMilliseconds;
            if (_nightDay != today)
            {
                _nightDay = today;
                _nightSince = now;
                _nightNoted = false;
            }
            // 120000 ms is two minutes of world time. NightLivedDay is stamped once per night, and
            // only after the darkness has lasted that long.
            if (_nightNoted || now - _nightSince < NightLivedMilliseconds) return;
            _nightNoted = true;
            SettlerPersistence me = SettlerPersistence.Of(_settler._nview.GetZDO());
            // The write is skipped when the value already matches, so the ZDO is not written again
            // each tick.
            if (me.NightLivedDay != today) me.NightLivedDay = today;
        }

        // The evening's business: eat, then sleep the dark out. It returns whether
        // the routine is driving the settler right now.
        internal bool RunNeedsRoutine(SettlerRole role, bool hasBed, bool requiresSleep)
        {
            if (EnvMan.instance == null || !_settler.Valid) return false;
            int today = _settler.RoutineDay();
            EnsureNeedsInitialized(today);
            // A threat overrides eating and sleeping. Marking the day lets EvaluateNeeds excuse a
            // missed night or a missed meal on that day.
            if (_settler.SettlementAlertActive || _settler._ai.HasHostileTarget())
            {
                SettlerPersistence me = SettlerPersistence.Of(_settler._nview.GetZDO());
                me.ThreatDay = today;
                _settler.Meals.ReleaseMealSeat();
                _settler.Rest.StopSleep();
                return false;
            }
            if (EnvMan.IsNight())
                return RunNight(role, today, hasBed, requiresSleep);
            return RunDay(role, today, hasBed, requiresSleep);
        }

        private bool RunNight(SettlerRole role, int today, bool hasBed, bool requiresSleep)
        {
            if (_settler.Meals.NeedsMeal(MealKind.Dinner, today))
                return TakeMeal(MealKind.Dinner, role, today);
            // A settler with no need for sleep, no bed, or with night rest turned off does not
            // rest. Dinner has still been handled above.
            if (!requiresSleep || !InnConfig.NightRest.Value || !hasBed)
            {
                _settler.Rest.StopSleep();
                return false;
            }
            // A guard on watch, or during an alert, does not sleep.
            if (role == SettlerRole.Guard)
            {
                if (_settler.SettlementAlertActive || _settler.Watch.IsGuardOnShift)
                {
                    // Sleep is marked complete with false rather than just stopped. This closes
                    // the night without the settler resting through it.
                    _settler.Rest.CompleteSleep(today, false);
                    return false;
                }
            }
            _settler.Rest.RestTick();
            return true;
        }

        private bool RunDay(SettlerRole role, int today, bool hasBed, bool requiresSleep)
        {
            // The day counts as morning while less than three quarters of it has passed. Sleep is
            // settled and needs are judged only then.
            bool morning = EnvMan.instance.GetDayFraction() < 0.75f;
            // A guard resting after his shift keeps resting by day.
            if (requiresSleep && hasBed && InnConfig.NightRest.Value
                && _settler.Watch.IsGuardRestingAfterShift)
            {
                _settler.Rest.RestTick();
                return true;
            }
            // Sleep is settled in the morning; once the day has broken his eyes are
            // open, however short the night was.
            if (morning && requiresSleep) _settler.Rest.CompleteSleep(today, true);
            else if (morning) _settler.Rest.StopSleep();
            if (_settler.Meals.NeedsMeal(MealKind.Breakfast, today))
                return TakeMeal(MealKind.Breakfast, role, today);
            if (morning) EvaluateNeeds(today, role, hasBed, requiresSleep);
            // While the settler is leaving, or is no longer valid, the routine still claims
            // control, so other behaviour does not take over.
            return _settler.Follower._leavingSettlement || !_settler.Valid;
        }

        // A guard only eats on his turn.
        private bool TakeMeal(MealKind kind, SettlerRole role, int today)
        {
            if (role == SettlerRole.Guard && !_settler.Meals.IsGuardMealTurn()) return false;
            // Only the Follower flag is passed here. It is read from the settler's own Role, not
            // from the role argument.
            return _settler.Meals.MealTick(kind, today, _settler.Role == SettlerRole.Follower);
        }

        private void EnsureNeedsInitialized(int day)
        {
            SettlerPersistence me = SettlerPersistence.Of(_settler._nview.GetZDO());
            // Setting up runs only once in the settler's life. NeedsJudgedDay is set to today, so
            // the first judgment comes the next morning.
            if (me.NeedsStarted) return;
            me.NeedsStarted = true;
            me.Happiness = DefaultHappiness;
            me.NeedsJudgedDay = day;
            me.MoraleReasons = "$inn_because_new_home";
        }

        // Everything that moves a thane's mood is said here, so the explanation and
        // the number can never disagree. One judgment per day, however many
        // times the routine looks at him.
        private void EvaluateNeeds(int day, SettlerRole role, bool hasBed, bool requiresSleep)
        {
            SettlerPersistence me = SettlerPersistence.Of(_settler._nview.GetZDO());
            int lastDay = me.NeedsJudgedDayOr(day);
            // Returns when today has already been judged. The routine calls this on every morning
            // tick, so this check keeps it to one judgment a day.
            if (lastDay >= day) return;
            // Example: a settler last judged on day 10 and seen next on day 13 is moved to day 13
            // without any score.
            if (day - lastDay > 1)
            {
                // A gap of more than one day is time in which the judgment simply
                // was not being made; it is not scored after the fact.
                me.NeedsJudgedDay = day;
                return;
            }

            List<string> reasons = new List<string>();
            float delta = 0f;
            // A day with a threat does not charge a missed night.
            bool raided = me.ThreatDay == day;
            if (requiresSleep) ScoreSleep(me, day, hasBed, raided, reasons, ref delta);

            // Every meal of the day is weighed.
            _settler.Meals.ScoreMeal(day, MealKind.Dinner, "$inn_because_had_dinner", "$inn_because_missed_dinner", raided, reasons, ref delta);
            _settler.Meals.ScoreMeal(day, MealKind.Breakfast, "$inn_because_had_breakfast", "$inn_because_missed_breakfast", raided, reasons, ref delta);

            if (me.SeatedMealDay == day)
            {
                delta += 2f;
                reasons.Add("$inn_because_sat_to_eat");
            }

            // Variety is rewarded.
            if (me.MixedMealDay == day && me.MixedMealIngredients >= 2)
            {
                // Two ingredients give +3 and three or more give +5. A meal with a single
                // ingredient gives nothing.
                bool rich = me.MixedMealIngredients >= 3;
                delta += rich ? 5f : 3f;
                reasons.Add(rich ? "$inn_because_rich_meal" : "$inn_because_mixed_meal");
            }
            // A companion at a meal is worth more to a man who welcomes one.
            if (me.SocialMealDay == day)
            {
                delta += 2f * SettlerTraits.SocialWeight(_settler.Trait);
                reasons.Add("$inn_because_social_meal");
            }

            // Settlement harm is judged even on a raided day. A threat excuses missed sleep and
            // missed meals, but it does not excuse damage.
            ScoreTheNight(day, raided, reasons, ref delta);
            ScoreTheLife(role, reasons, ref delta);

            Settle(me, day, delta, reasons);
        }

        private static void ScoreSleep(SettlerPersistence me, int day, bool hasBed, bool raided, List<string> reasons, ref float delta)
        {
            if (me.SleptDay == day)
            {
                // The order of the checks matters. Sleeping is rewarded before any excuse is
                // considered, and a missed night only costs once the settler has been shown to
                // have lived through it.
                delta += 8f;
                reasons.Add("$inn_because_rested");
            }
            else if (raided)
            {
                // Nobody is charged a missed night for one spent under attack.
                reasons.Add("$inn_reason_watchful_night");
            }
            else if (me.NightLivedDay != day)
            {
                // A night he did not live through is not one he missed.
                reasons.Add("$inn_because_night_away");
            }
            else
            {
                delta -= 14f;
                reasons.Add(hasBed ? "$inn_because_missed_sleep" : "$inn_because_no_bed");
                // Having no bed costs 14 + 8 = 22 on a night he lived through.
                if (!hasBed) delta -= 8f;
            }
        }

        // Harm done to the settlement costs more the worse it was, weighed by
        // the settler's temperament.
        private void ScoreTheNight(int day, bool raided, List<string> reasons, ref float delta)
        {
            int harm = _settler.SettlementHarmOn(day);
            if (harm > 0)
            {
                // Harm 3 costs 14, harm 2 costs 10, and any other positive value costs 6. The
                // trait weight then scales the cost, for example 10 × 1.5 = 15.
                float cost = harm == 3 ? 14f : harm == 2 ? 10f : 6f;
                delta -= cost * SettlerTraits.ThreatWeight(_settler.Trait);
                reasons.Add(harm == 3 ? "$inn_reason_lost_friend" : harm == 2 ? "$inn_reason_frithstone_struck" : "$inn_reason_walls_broken");
            }
            else if (raided)
            {
                reasons.Add("$inn_reason_held");
            }
            else
            {
                delta += 2f;
                reasons.Add("$inn_because_safe");
            }
        }

        private void ScoreTheLife(SettlerRole role, List<string> reasons, ref float delta)
        {
            float temper = SettlerTraits.DailyMorale(_settler.Trait);
            // A temperament with no daily effect adds no reason, so the dialog only lists traits
            // that changed the score.
            if (temper != 0f) { delta += temper; reasons.Add(SettlerTraits.NameKey(_settler.Trait)); }
            if (_settler.HasShelteredFire()) { delta += 3f; reasons.Add("$inn_because_comfortable"); }
            ScoreTheBed(reasons, ref delta);
            ScoreTheWorkshop(reasons, ref delta);
            if (_settler.HasRoleEquipment(role)) { delta += 2f; reasons.Add("$inn_because_equipped"); }
            else { delta -= 5f; reasons.Add("$inn_because_unequipped"); }
        }

        // WHERE a thane sleeps, and beside how many others, is part of his mood: a
        // bed under no roof, or too many sleeping under one roof, count against him.
        private void ScoreTheBed(List<string> reasons, ref float delta)
        {
            Bed bed = _settler.Rest.ClaimedBed;
            if (bed == null) return;
            // A bed in the open takes −6 and returns at once, so crowding is not charged on top of
            // it.
            if (!SettlerLodging.Sheltered(bed)) { delta -= 6f; reasons.Add("$inn_because_bed_in_open"); return; }
            int under = SettlerLodging.SleepingUnderOneRoof(_settler);
            // Up to four sleepers under one roof cost nothing. Each sleeper beyond four costs 2,
            // up to a limit of 8: six sleepers cost 4, and eight or more cost 8.
            if (under > 4) { delta -= Mathf.Min(8f, 2f * (under - 4)); reasons.Add("$inn_because_crowded_house"); }
        }

        // One working place, not several.
        private void ScoreTheWorkshop(List<string> reasons, ref float delta)
        {
            // A verdict other than these two adds nothing and gives no reason.
            switch (SettlerWorkshop.Judge(_settler))
            {
                case SettlerWorkshop.Verdict.OneWorkshop:
                    delta += 2f; reasons.Add("$inn_because_good_workshop"); break;
                case SettlerWorkshop.Verdict.Scattered:
                    delta -= 4f; reasons.Add("$inn_because_scattered_workshop"); break;
            }
        }

        private void Settle(SettlerPersistence me, int day, float delta, List<string> reasons)
        {
            // Example: at 15 happiness a day worth −30 ends at 0, and at 95 a day worth +20 ends
            // at 100.
            float happiness = Mathf.Clamp(me.Happiness + delta, 0f, 100f);
            me.Happiness = happiness;
            me.MoraleReasons = string.Join("|", reasons);
            // The day is recorded before any warning or desertion, so a settler who leaves is not
            // judged again for the same day.
            me.NeedsJudgedDay = day;
            int unhappyDays = happiness < Miserable ? me.UnhappyDays + 1 : 0;
            me.UnhappyDays = unhappyDays;

            NotifyMorale(happiness, unhappyDays);

            // DesertionDays is treated as at least 1, so a setting of zero or below still needs
            // one miserable day.
            if (InnConfig.EnableDesertion.Value && happiness < Miserable
                && unhappyDays >= Mathf.Max(1, InnConfig.DesertionDays.Value))
                _settler.Follower.LeaveSettlement();
        }

        // Tells the owner when a thane's morale has fallen low, and how many days
        // are left before he leaves.
        private void NotifyMorale(float happiness, int unhappyDays)
        {
            if (happiness >= WorthWarningAbout) return;
            Player owner = Player.GetPlayer(_settler.OwnerId);
            if (owner == null) return;

            // The lore entry is shown only on the owner's own client. The centre message below
            // goes to the owner wherever they are playing.
            if (owner == Player.m_localPlayer) FrithLore.Tell("inn_lore_mood");

            string key = happiness < Miserable
                ? (InnConfig.EnableDesertion.Value ? "$inn_contentment_critical" : "$inn_contentment_critical_stays")
                : "$inn_contentment_warning";
            // Example: with DesertionDays 5 and 3 unhappy days, 2 days remain. The result never
            // drops below zero.
            int daysLeft = Mathf.Max(0, InnConfig.DesertionDays.Value - unhappyDays);
            owner.Message(MessageHud.MessageType.Center,
                string.Format(Localization.instance.Localize(key), _settler.DisplayName, Mathf.RoundToInt(happiness), daysLeft));
        }

        internal List<string> MoraleReasonKeys()
        {
            if (!_settler.Valid) return new List<string>();
            return SettlerPersistence.Of(_settler._nview.GetZDO())
                .MoraleReasons.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        private int _nightDay = -1;
    }
}
