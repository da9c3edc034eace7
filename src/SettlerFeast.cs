using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// A settler's part in the settlement's feast. He joins a feast the host is running,
    /// eats his portions and drinks from the stores, and is paid mood points for it. While
    /// seated he turns to the nearest settler and gestures or says a table line, sharing
    /// one spoken-line slot per hall.
    /// </summary>
    internal sealed class SettlerFeast
    {
        internal const string ReasonKey = "$inn_because_feasted";
        internal const string StatusKey = "$inn_doing_feasting";

        /// <summary>What of the joined feast a man has already been paid for (see Pay).</summary>
        internal const string ZdoPaid = "inn_feast_paid";
        /// <summary>
        /// Bit flags in the ZdoPaid int. Each share is paid at most once per joined feast, so every
        /// flag needs its own bit.
        /// </summary>
        private const int PaidVariety = 1;
        private const int PaidDrink = 2;

        // ZDO int 'inn_feast_portions' keeps the COUNT of portions still to eat. It is set to
        // two or three on joining and counted down as he eats. It is 0 for a man no feast is
        // running for.
        // ZDO int 'inn_feast_drink' is the drink still owed to him.
        private readonly SettlerController _settler;
        private long _atPostFeast;
        private long _nextAtPost;
        // The feast this man was found not to be a guest of, so the check is not repeated
        // every tick.
        private long _notAGuestOf;

        /// <summary>How long a spoken hall line holds the hall's shared line slot.</summary>
        private const float HallLineGap = 11f;

        /// <summary>When this man next cues a gesture or a line at the table.</summary>
        private float _nextTableCue;

        /// <summary>
        /// How long a man waits before trying the stores again when they could not serve
        /// him his portion this time.
        /// </summary>
        private const long RetryMilliseconds = 5000;

        /// <summary>The interval between portions eaten at the post: a fifth of the feast.</summary>
        internal static long PortionMilliseconds
        {
            // A feast lasting 600000 ms gives a portion every 120000 ms at the post.
            get { return SettlementFeast.LastsMilliseconds / 5; }
        }

        internal SettlerFeast(SettlerController settler)
        {
            _settler = settler;
        }

        private ZDO Zdo
        {
            get { return _settler._nview.GetZDO(); }
        }

        /// <summary>
        /// The portions of an already-running joined feast still to eat. It is 0 when there
        /// are none and is read off the ZDO.
        /// </summary>
        internal int PortionsLeft
        {
            get { return _settler.Valid ? Zdo.GetInt("inn_feast_portions", 0) : 0; }
        }

        /// <summary>The points the current feast has given this settler (0 when none).</summary>
        internal static float PointsGiven(SettlerController settler)
        {
            if (settler == null || !settler.Valid) return 0f;
            return settler._nview.GetZDO().GetInt("inn_feast_points", 0);
        }

        /// <summary>
        /// Whether the settler joined a feast on the given routine day.
        /// </summary>
        internal static bool FeastedOn(SettlerController settler, int day)
        {
            // Both the joined time and the day must match. The day defaults to int.MinValue, so a
            // man whose day was never stored matches no real day.
            return settler != null && settler.Valid
                && settler._nview.GetZDO().GetLong("inn_feast_joined", 0) > 0
                && settler._nview.GetZDO().GetInt("inn_feast_joined_day", int.MinValue) == day;
        }

        /// <summary>
        /// The settler's feast tick, on his owner. He joins a running feast he is a guest of
        /// and lets go when it ends or his portions are gone. When not free to leave his
        /// work, he eats at his post. Otherwise he sits down to the feast meal.
        /// </summary>
        internal bool Tick(SettlerRole role, int today)
        {
            // Only the ZDO owner runs the feast, so only one client writes these keys.
            if (!_settler.Valid || !_settler._nview.IsOwner()) return false;
            ZDO zdo = Zdo;
            Frithstone stone = Frithstone.FindFor(_settler.Home, _settler.OwnerId);
            ZDO ledger = stone != null ? stone.LedgerZdo : null;
            long now = SettlerController.WorldTimeMilliseconds;
            bool running = SettlementFeast.Running(ledger, now);
            // started stays 0 when no feast runs, and the ledger is read only when one does.
            long started = running ? ledger.GetLong("inn_feast_started", 0) : 0L;

            // Join runs once per feast start, because afterwards joined equals started. A refusal
            // is remembered in _notAGuestOf.
            if (running && _notAGuestOf != started && zdo.GetLong("inn_feast_joined", 0) != started)
            {
                if (SettlementFeast.IsGuest(ledger, _settler))
                {
                    Join(zdo, ledger, started);
                }
                else
                {
                    // Declined once for this feast, so it is not checked again every tick.
                    _notAGuestOf = started;
                }
            }

            // Read before LetGo, so a man let go while atTable also has his table meal state
            // cleared.
            bool atTable = SettlerPersistence.Of(zdo).MealKind == 3;
            int portions = zdo.GetInt("inn_feast_portions", 0);
            // This covers the feast ending, a feast he never joined and eaten-up portions. LetGo
            // then zeroes whatever he is still owed.
            if (!running || zdo.GetLong("inn_feast_joined", 0) != started || portions <= 0)
            {
                LetGo(zdo, atTable);
                return false;
            }

            // Any other non-zero meal kind in progress leaves the tick without touching the feast.
            if (!atTable && SettlerPersistence.Of(zdo).MealKind != 0) return false;

            if (!FreeToGo(role))
            {
                // He leaves the table meal first, then eats on the post timer instead.
                if (atTable) _settler.Meals.ClearMealState();
                AtPost(zdo, started, now);
                return false;
            }
            // The feast wakes a sleeping guest.
            if (_settler.Rest._sleeping)
            {
                Diagnostics.Log($"Innangard[feast]: {_settler.PanelName} is woken for the feast");
                _settler.Rest.StopSleep();
            }

            // A failed meal tick still counts as feasting while the meal kind stays 3. Otherwise
            // the tick reports nothing.
            if (!_settler.Meals.MealTick(MealKind.Feast, today, false))
                if (SettlerPersistence.Of(zdo).MealKind != 3) return false;

            _settler.SetStatus(StatusKey);
            return true;
        }

        /// <summary>
        /// Whether this man is free to drop his work for the feast: not on a guard shift,
        /// not a follower and not following anyone.
        /// </summary>
        private bool FreeToGo(SettlerRole role)
        {
            bool onGuardShift = _settler.Role == SettlerRole.Guard && _settler.Watch.IsGuardOnShift;
            bool followedAlong = role == SettlerRole.Follower || _settler.Role == SettlerRole.Follower
                || _settler.ActiveFollowTarget != null;
            // Both the passed role and his own role are checked, so either one being Guard or
            // Follower keeps him at work.
            return !onGuardShift && !followedAlong && role != SettlerRole.Guard;
        }

        private void Join(ZDO zdo, ZDO ledger, long started)
        {
            // A negative bonus is read as 0, so joining never lowers happiness.
            int bonus = Mathf.Max(0, ledger.GetInt("inn_feast_bonus", 0));
            // The upper bound is exclusive, so he gets two or three portions.
            int portions = UnityEngine.Random.Range(2, 4);
            zdo.Set("inn_feast_joined", started);
            zdo.Set("inn_feast_joined_day", _settler.RoutineDay());
            zdo.Set("inn_feast_portions", portions);
            zdo.Set("inn_feast_drink", 1);
            // Points and paid flags are reset before Give, so the join bonus is the first points
            // counted for this feast.
            zdo.Set("inn_feast_points", 0);
            zdo.Set(ZdoPaid, 0);
            Give(zdo, bonus);
            _settler.Saga.Record(SagaKind.Feast, null, 0);
            Diagnostics.Log($"Innangard[feast]: {_settler.PanelName} joins the feast: +{bonus}, {portions} portions");
        }

        /// <summary>
        /// Adds feast points to the man's running count and to his happiness (kept within
        /// 0..100), and records feasting among his morale reasons once.
        /// </summary>
        private static void Give(ZDO zdo, int points)
        {
            zdo.Set("inn_feast_points", zdo.GetInt("inn_feast_points", 0) + points);
            SettlerPersistence state = SettlerPersistence.Of(zdo);
            // Happiness is clamped but the per-feast points count is not. 95 happiness plus a 10
            // bonus gives 100 happiness and 10 points.
            state.Happiness = Mathf.Clamp(state.Happiness + points, 0f, 100f);
            string reasons = state.MoraleReasons ?? string.Empty;
            // An empty string splits to one empty entry, so the key is stored alone without a
            // leading '|'. An existing key is never added twice.
            if (Array.IndexOf(reasons.Split('|'), ReasonKey) < 0)
                state.MoraleReasons = string.IsNullOrEmpty(reasons) ? ReasonKey : reasons + "|" + ReasonKey;
        }

        /// <summary>
        /// Pays one share from the feast ledger once per flag, as long as the ledger's
        /// running feast is the one this man joined.
        /// </summary>
        private void Pay(ZDO zdo, int flag, string shareKey, string what)
        {
            int paid = zdo.GetInt(ZdoPaid, 0);
            if ((paid & flag) != 0) return;
            long started = zdo.GetLong("inn_feast_joined", 0);
            Frithstone stone = Frithstone.FindFor(_settler.Home, _settler.OwnerId);
            ZDO ledger = stone != null ? stone.LedgerZdo : null;
            // A ledger now running another feast pays nothing, and the flag stays unset.
            if (started <= 0 || ledger == null || ledger.GetLong("inn_feast_started", 0) != started) return;
            // The flag is set before paying, and even when the share is 0, so the share is taken
            // at most once.
            zdo.Set(ZdoPaid, paid | flag);

            int share = Mathf.Max(0, ledger.GetInt(shareKey, 0));
            if (share > 0) Give(zdo, share);
            Diagnostics.Log($"Innangard[feast]: {_settler.PanelName} {what}: +{share}, {zdo.GetInt("inn_feast_points", 0)} from this feast so far");
        }

        private void LetGo(ZDO zdo, bool atTable)
        {
            // Each value is written only when it is non-zero, so repeated idle ticks do not write
            // the ZDO.
            if (zdo.GetInt("inn_feast_portions", 0) != 0)
                zdo.Set("inn_feast_portions", 0);
            if (zdo.GetInt("inn_feast_drink", 0) != 0)
                zdo.Set("inn_feast_drink", 0);
            if (atTable) _settler.Meals.ClearMealState();
        }

        private void AtPost(ZDO zdo, long started, long now)
        {
            // The first tick at the post for a feast only arms the timer, so his first portion
            // comes a full interval later.
            if (_atPostFeast != started)
            {
                _atPostFeast = started;
                _nextAtPost = now + PortionMilliseconds;
                return;
            }
            if (now < _nextAtPost) return;
            // The timer is rearmed before the stores are tried; a retry below shortens it to five
            // seconds.
            _nextAtPost = now + PortionMilliseconds;

            // A man kept at his post eats and drinks from the stores.
            Drink(zdo);
            string token = _settler.Meals.ConsumeFromStores(SettlerMeals.IsNutritiousFood, out bool carried);
            if (token == null)
            {
                // Not served this time: try again shortly, or end his share when there is
                // nothing left.
                if (carried)
                {
                    _nextAtPost = now + RetryMilliseconds;
                    return;
                }
                // Portions at 0 make the next Tick let him go.
                ShareRanOut();
                return;
            }
            int left = zdo.GetInt("inn_feast_portions", 0) - 1;
            // Clamped so a count already at 0 never goes negative.
            zdo.Set("inn_feast_portions", Mathf.Max(0, left));
            Diagnostics.Log(
                $"Innangard[feast]: {_settler.PanelName} had {token} from the stores at its post; {Mathf.Max(0, left)} to come");
            // Paid only on the first portion; the flag stops later ones.
            Pay(zdo, PaidVariety, "inn_feast_variety_share", "ate its first portion");
        }

        /// <summary>A portion was started: pays the variety share and the drink if one is owed.</summary>
        internal void StartedPortion()
        {
            if (!_settler.Valid) return;
            // Both calls pay or serve at most once per joined feast: Pay by its flag, Drink by the
            // owed count.
            Pay(Zdo, PaidVariety, "inn_feast_variety_share", "ate its first portion");
            Drink(Zdo);
        }

        internal int FinishedPortion()
        {
            if (!_settler.Valid) return 0;
            // Returns what is left, never below 0.
            int left = Mathf.Max(0, Zdo.GetInt("inn_feast_portions", 0) - 1);
            Zdo.Set("inn_feast_portions", left);
            return left;
        }

        internal void ShareRanOut()
        {
            if (_settler.Valid) Zdo.Set("inn_feast_portions", 0);
        }

        /// <summary>
        /// Takes the owed drink from the stores, then pays the drink share and raises the
        /// cup. When the stores cannot serve yet, the drink stays owed.
        /// </summary>
        private void Drink(ZDO zdo)
        {
            if (zdo.GetInt("inn_feast_drink", 0) == 0) return;
            string token = _settler.Meals.ConsumeFromStores(SettlementFeast.IsDrink, out bool carried);
            // A null token with carried set keeps the drink owed. A null token without it gives
            // the drink up unpaid.
            if (token == null && carried) return;
            zdo.Set("inn_feast_drink", 0);
            if (token != null)
            {
                Diagnostics.Log($"Innangard[feast]: {_settler.PanelName} drank {token}");
                Pay(zdo, PaidDrink, "inn_feast_drink_share", "had its drink");
                RaiseCup();
            }
        }

        /// <summary>The hall's key for a home position, rounded to whole units.</summary>
        private static long HomeKey(Vector3 home)
        {
            // X fills the high 32 bits and z the low ones; the uint cast stops a negative z from
            // spilling its sign into x. Home (10.4, -3.6) gives x 10, z -4 and key (10 << 32) ^
            // 0xFFFFFFFC. Homes that round to the same unit share a slot.
            return ((long)Mathf.RoundToInt(home.x) << 32) ^ (uint)Mathf.RoundToInt(home.z);
        }

        /// <summary>
        /// Whether this hall's spoken-line slot is free now. When it is, the slot is claimed
        /// for the given gap. There is one slot per hall.
        /// </summary>
        private bool ClaimHallLine(float gap = HallLineGap)
        {
            long key = HomeKey(_settler.Home);
            float now = Time.time;
            // Time.time is this client's clock, and the slots live in this process only.
            if (NextHallLineAt.TryGetValue(key, out float free) && now < free) return false;
            // Past 64 halls every slot is dropped at once, which keeps the table small. A hall may
            // then speak early.
            if (NextHallLineAt.Count > 64) NextHallLineAt.Clear();
            NextHallLineAt[key] = now + gap;
            return true;
        }

        /// <summary>
        /// A beat for the man who brought a portion. While watched, and about one time in
        /// three, he faces a settler close by and plays a gesture.
        /// </summary>
        internal void FetchedPortion()
        {
            if (!_settler.Valid || !_settler._nview.IsOwner() || !SettlerSimulation.Watched(_settler)) return;
            // Plays on 35 percent of portions.
            if (UnityEngine.Random.value >= 0.35f) return;
            var host = NearbyGuest(12f);
            // The gesture plays even when nobody is near enough to face.
            if (host != null) _settler.FaceTowards(host.Position);
            Emotes beat = UnityEngine.Random.value < 0.5f ? Emotes.Point : Emotes.Talk;
            _settler.Emotes.Play(beat, 1.8f, false);
        }

        /// <summary>
        /// The toast after a drink. He looks to the nearest settler. Standing, he cheers;
        /// seated, he plays a seat gesture. He says a toast line when the hall's line slot
        /// is free.
        /// </summary>
        private void RaiseCup()
        {
            // No toast while the settlement is alerted or he has a hostile target.
            if (!_settler.Valid || !_settler._nview.IsOwner()
                || !SettlerSimulation.Watched(_settler) || _settler.SettlementAlertActive
                || (_settler._ai != null && _settler._ai.HasHostileTarget())) return;

            SettlerController guest = NearbyGuest(10f);
            LookTowardsGuest(guest);
            if (!_settler.Meals._mealSitting)
            {
                if (guest != null) _settler.FaceTowards(guest.Position);
                _settler.Emotes.Play(Emotes.Cheer, 2f, false);
            }
            else if (SettlerEmotes.GesturesOn)
            {
                _settler.PlayInteractionGesture();
            }
            // A toast holds the slot for 8 seconds rather than HallLineGap.
            if (ClaimHallLine(8f))
                _settler.Emotes.SayWorkOrBattle("$inn_line_feast_toast_", 4, 45f, 20f, null);
            // Puts off the next table cue, so a toast is not followed straight away by another
            // beat.
            _nextTableCue = Time.time + UnityEngine.Random.Range(22f, 45f);
        }

        /// <summary>
        /// The table cue, due every 20 to 42 seconds. He turns to the nearest settler, then
        /// gestures standing or seated, and sometimes says a table line when the hall's line
        /// slot is free.
        /// </summary>
        internal void MaintainAtTable(bool seated, bool standing)
        {
            float now = Time.time;
            if (now < _nextTableCue) return;
            // Rearmed before the checks below, so an unwatched or invalid man also waits a full
            // interval.
            _nextTableCue = now + UnityEngine.Random.Range(20f, 42f);
            if (!_settler.Valid || !_settler._nview.IsOwner()
                || !SettlerSimulation.Watched(_settler)) return;

            SettlerController guest = NearbyGuest(10f);
            // Not while a social group has him.
            if (_settler.Company._socialGroup == null) LookTowardsGuest(guest);

            if (standing && !_settler.Emotes.Live && UnityEngine.Random.value < 0.55f)
            {
                if (guest != null) _settler.FaceTowards(guest.Position);
                Emotes beat;
                // The integer Range excludes 3, so each beat comes up one time in three.
                switch (UnityEngine.Random.Range(0, 3))
                {
                    case 0: beat = Emotes.Cheer; break;
                    case 1: beat = Emotes.Talk; break;
                    default: beat = Emotes.Point; break;
                }
                _settler.Emotes.Play(beat, 0f, false);
            }
            else if (seated && SettlerEmotes.GesturesOn
                && _settler.Company._socialGroup == null && UnityEngine.Random.value < 0.45f)
            {
                _settler.PlayInteractionGesture();
            }

            // The dice roll is taken before ClaimHallLine, so a failed roll never holds the slot.
            if (_settler.Company._socialGroup == null && UnityEngine.Random.value < 0.45f
                && ClaimHallLine(HallLineGap))
                _settler.Emotes.SayWorkOrBattle("$inn_line_feast_table_", 4, 60f, 20f, null);
        }

        private void LookTowardsGuest(SettlerController guest)
        {
            Humanoid body = _settler._body;
            if (body == null || guest == null || guest._body == null) return;
            Vector3 dir = guest._body.GetEyePoint() - body.GetEyePoint();
            // Skips near-zero directions, which cannot be normalized.
            if (dir.sqrMagnitude > 0.01f)
                body.SetLookDir(dir.normalized, 0.45f);
        }

        /// <summary>
        /// The nearest other valid settler within range. A friend counts as 3 units nearer.
        /// </summary>
        private SettlerController NearbyGuest(float range)
        {
            SettlerController best = null;
            float bestScore = float.MaxValue;
            foreach (SettlerController other in SettlerController.Instances)
            {
                if (other == null || other == _settler || !other.IsValidSettler || other.IsRespawning) continue;
                float dist = Vector3.Distance(other.Position, _settler.Position);
                // Range is tested on the true distance, so the friend bonus never reaches past it.
                if (dist > range) continue;
                // A friend 5 m off scores 2 and beats a stranger 2.5 m off.
                float score = dist - (_settler.Bonds.IsFriend(other) ? 3f : 0f);
                if (score < bestScore) { bestScore = score; best = other; }
            }
            return best;
        }

        /// <summary>When each hall's spoken-line slot is free again, keyed by HomeKey.</summary>
        private static readonly Dictionary<long, float> NextHallLineAt = new Dictionary<long, float>();
    }
}
