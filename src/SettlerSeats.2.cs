/*
 * Picks chairs for a settler, reserves them, walks the settler to a reachable standing point
 * beside the chair and keeps it seated. Reservations and approach points are static and shared by
 * every settler; the retry blacklist and the kept leisure chair belong to one settler. WaitAtSeat
 * gets a chair through HoldAChair and ReserveLeisureSeat, which score candidates in Best and
 * record the winner in Claim. It then checks distance with CloseEnoughToSit and walks there with
 * WalkToSeat. Those use the cached TryGetSeatApproach, which searches with FindSeatApproach and
 * checks line of sight with ClearBetween. SitAboard does the same for chairs on a given ship.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard
{
    internal sealed class SettlerSeats
    {
        /// <summary>
        /// Shared by all settlers: maps each chair to the ZDOID of the settler holding it. Best
        /// skips chairs held by another ID. Within this class, entries leave only when a chair
        /// stops passing IsUsablePlacedSeat.
        /// </summary>
        internal static readonly Dictionary<Chair, ZDOID> SeatReservations = new Dictionary<Chair, ZDOID>();

        /// <summary>
        /// Cached result of FindSeatApproach for one chair. ChairAt records where the chair stood
        /// so a moved chair invalidates the entry, and Until is the expiry time.
        /// </summary>
        private struct SeatApproach
        {
            internal Vector3 Point;
            internal Vector3 ChairAt;
            internal bool    Found;
            internal float   Until;
        }
        /// <summary>
        /// Keyed by chair instance ID and shared across settlers.
        /// </summary>
        private static readonly Dictionary<int, SeatApproach> Approaches =
            new Dictionary<int, SeatApproach>();

        /// <summary>
        /// Reused hit buffer for ClearBetween; a cast reports at most 16 hits and any further ones
        /// are not seen.
        /// </summary>
        private static readonly RaycastHit[] LowHits = new RaycastHit[16];

        /// <summary>
        /// A player within this radius of the attach point counts as occupying the seat; it is also
        /// the slack allowed past reach in FindSeatApproach.
        /// </summary>
        private const float SeatTakenBy            = 0.6f;
        private const float WithinReachOfSeat      = 1.5f;
        /// <summary>
        /// How long a seat is skipped after the path to it is reported blocked.
        /// </summary>
        private const float BlacklistSeconds       = 90f;

        private readonly SettlerController _settler;
        /// <summary>
        /// Earliest time PruneBlacklist may scan again; it scans at most once every 10 seconds.
        /// </summary>
        internal float _nextSeatPrune;

        internal bool  _waitingSitting;
        /// <summary>
        /// Pushed 2.5 seconds ahead by KeepTheSeat on every WaitAtSeat or SitAboard call, so it
        /// expires soon after those calls stop.
        /// </summary>
        internal float _sittingWantedUntil;
        internal const float SeatLease = 2.5f;

        internal void KeepTheSeat()
        {
            _sittingWantedUntil = Time.time + SeatLease;
        }

        /// <summary>
        /// Per settler: chair instance ID to the time before which that chair is skipped.
        /// </summary>
        internal readonly Dictionary<int, float> _seatRetryAfter = new Dictionary<int, float>();

        /// <summary>
        /// The last chosen leisure chair is reused for up to 25 seconds, so the random part of the
        /// score does not switch chairs on every call.
        /// </summary>
        private Chair _lastLeisureChair;
        private float _lastLeisureChairAt;
        private const float KeepChosenChairFor = 25f;

        internal SettlerSeats(SettlerController settler)
        {
            _settler = settler;
        }
        /// <summary>
        /// Besides answering, evicts the reservation of a chair that is no longer usable. A stored
        /// ZDOID.None counts as free.
        /// </summary>
        internal static bool IsSeatReserved(Chair chair)
        {
            if (!IsUsablePlacedSeat(chair))
            {
                if (chair != null) SeatReservations.Remove(chair);
                return false;
            }
            return SeatReservations.TryGetValue(chair, out ZDOID id) && id != ZDOID.None;
        }

        /// <summary>
        /// A seat counts only if it is active with an active attach point, belongs to a
        /// player-placed Piece, and has a valid networked ZDO on itself or a parent.
        /// </summary>
        internal static bool IsUsablePlacedSeat(Chair chair)
        {
            if (chair == null || !chair.isActiveAndEnabled ||
                !chair.gameObject.activeInHierarchy ||
                chair.m_attachPoint == null ||
                !chair.m_attachPoint.gameObject.activeInHierarchy) return false;
            Piece piece = chair.GetComponent<Piece>() ?? chair.GetComponentInParent<Piece>();
            if (piece == null || !piece.IsPlacedByPlayer()) return false;
            ZNetView nview = chair.GetComponent<ZNetView>() ?? chair.GetComponentInParent<ZNetView>();
            return nview != null && nview.IsValid() && nview.GetZDO() != null;
        }

        internal void BlacklistSeat(Chair chair, float seconds)
        {
            if (chair != null) _seatRetryAfter[chair.GetInstanceID()] = Time.time + seconds;
        }

        internal bool SeatBlacklisted(Chair chair)
        {
            return chair != null
                && _seatRetryAfter.TryGetValue(chair.GetInstanceID(), out float retry)
                && Time.time < retry;
        }
        /// <summary>
        /// Nearest free chair that is not blacklisted, not under a Ship or Vagon, and inside the
        /// settlement area; the result is claimed for this settler.
        /// </summary>
        internal Chair ReserveBestSeat()
        {
            DropDeadReservations();
            PruneBlacklist();
            Chair best = Nearest(chair => !SeatBlacklisted(chair)
                && chair.GetComponentInParent<Ship>() == null
                && chair.GetComponentInParent<Vagon>() == null
                && _settler.InSettlementArea(chair.transform.position));
            return Claim(best);
        }

        internal Chair ReserveLeisureSeat()
        {
            DropDeadReservations();
            PruneBlacklist();

            Vector3 home = _settler.Home;

            // The kept chair is reused only while still usable, not blacklisted, not occupied by a
            // player, and either unreserved or reserved by this settler; reuse also restarts its
            // 25-second window.
            if (_lastLeisureChair != null
                && Time.time - _lastLeisureChairAt < KeepChosenChairFor
                && IsUsablePlacedSeat(_lastLeisureChair)
                && !SeatBlacklisted(_lastLeisureChair)
                && Player.GetClosestPlayer(_lastLeisureChair.m_attachPoint.position, SeatTakenBy) == null
                && (!SeatReservations.TryGetValue(_lastLeisureChair, out ZDOID heldBy)
                    || heldBy == _settler.MyZdoid))
            {
                _lastLeisureChairAt = Time.time;
                return Claim(_lastLeisureChair);
            }

            // Lower scores win. Example: a chair 10 m away with a random roll of 3 scores 5 + 3 =
            // 8. If it is within 7 m of home on the XZ plane it becomes 20, and each other valid
            // settler within 3 m adds 10, which spreads settlers out.
            Chair best = Best(
                chair => !SeatBlacklisted(chair)
                      && chair.GetComponentInParent<Ship>() == null
                      && chair.GetComponentInParent<Vagon>() == null
                      && _settler.InSettlementArea(chair.transform.position),
                chair =>
                {
                    Vector3 at = chair.m_attachPoint.position;
                    float score = Vector3.Distance(_settler.Position, at) * 0.5f
                                + UnityEngine.Random.Range(0f, 8f);
                    if (Utils.DistanceXZ(at, home) < 7f) score += 12f;
                    foreach (SettlerController other in SettlerController.Instances)
                    {
                        if (other != null && other != _settler && other.IsValidSettler
                            && Vector3.Distance(other.Position, at) < 3f)
                            score += 10f;
                    }
                    return score;
                });

            if (best != null) { _lastLeisureChair = best; _lastLeisureChairAt = Time.time; }
            return Claim(best);
        }

        /// <summary>
        /// Any usable chair under the given ship; there is no blacklist or settlement-area filter
        /// here.
        /// </summary>
        internal Chair ReserveShipSeat(Ship ship)
        {
            return Claim(Nearest(chair => chair.GetComponentInParent<Ship>() == ship));
        }

        private Chair Nearest(Func<Chair, bool> alsoWanted)
        {
            return Best(alsoWanted, chair => Vector3.Distance(_settler.Position, chair.m_attachPoint.position));
        }
        /// <summary>
        /// Returns the lowest-scoring chair from the cache query that is usable, passes the filter,
        /// has no player within SeatTakenBy, and is unreserved or reserved by this settler. Ties
        /// keep the first found. It returns null when nothing qualifies.
        /// </summary>
        private Chair Best(Func<Chair, bool> alsoWanted, Func<Chair, float> score)
        {
            Chair best = null;
            float bestScore = float.MaxValue;

            foreach (Chair chair in SceneObjectCache.Get<Chair>(WithinReachOfSeat))
            {
                if (!IsUsablePlacedSeat(chair) || !alsoWanted(chair)) continue;
                if (Player.GetClosestPlayer(chair.m_attachPoint.position, SeatTakenBy) != null) continue;
                if (SeatReservations.TryGetValue(chair, out ZDOID heldBy)
                    && heldBy != _settler.MyZdoid) continue;
                float s = score(chair);
                if (s < bestScore)
                {
                    bestScore = s;
                    best = chair;
                }
            }
            return best;
        }

        /// <summary>
        /// Overwrites any previous holder; callers rely on Best or the reuse check having already
        /// excluded chairs held by others.
        /// </summary>
        private Chair Claim(Chair chair)
        {
            if (chair != null) SeatReservations[chair] = _settler.MyZdoid;
            return chair;
        }

        private static void DropDeadReservations()
        {
            // The keys are copied with ToList first because removing from the dictionary while
            // enumerating its keys would throw.
            foreach (Chair chair in SeatReservations.Keys.Where(chair => !IsUsablePlacedSeat(chair)).ToList())
                SeatReservations.Remove(chair);
        }
        private void PruneBlacklist()
        {
            // Skips the scan when the blacklist is empty or the 10-second throttle has not passed.
            if (_seatRetryAfter.Count == 0 || Time.time < _nextSeatPrune) return;
            _nextSeatPrune = Time.time + 10f;
            foreach (int dead in _seatRetryAfter
                .Where(pair => Time.time >= pair.Value)
                .Select(pair => pair.Key).ToList())
            {
                _seatRetryAfter.Remove(dead);
            }
        }
        /// <summary>
        /// Returns true while the settler is sitting, walking to a seat, or standing to talk. It
        /// returns false after releasing the seat on a hostile target, while at a helm, when a
        /// player is in the seat, or when the path is blocked.
        /// </summary>
        internal bool WaitAtSeat(string statusKey = "$inn_doing_sitting_out")
        {
            if (!_settler.Valid || _settler._ai == null || _settler._ai.HasHostileTarget())
            {
                StopWaitingSit();
                return false;
            }
            if (_settler._helmShip != null) { StopWaitingSit(); return false; }

            _settler.Rest.UseRestMovement();
            _settler.Company.MarkSocialRestAvailable();
            KeepTheSeat();

            // The chair is stored as the meal chair, so sitting here and meal sitting share one
            // seat.
            Chair chair = HoldAChair();

            if (chair == null || chair.m_attachPoint == null)
                return StandAndTalkInstead();

            _waitingSitting = true;
            Transform seat = chair.m_attachPoint;

            // A player took the seat; the settler gives it up instead of sitting on top of them.
            if (Player.GetClosestPlayer(seat.position, SeatTakenBy) != null)
            {
                StopWaitingSit();
                return false;
            }
            // A settler already sitting skips the distance check, so small drift does not make it
            // stand up and walk again.
            if (!_settler.Meals._mealSitting
                && !CloseEnoughToSit(chair, out _, out _))
            {
                return WalkToSeat(chair, seat);
            }
            if (!_settler.Meals._mealSitting)
                _settler.Meals.StartMealSit(chair);

            _waitingSitting = true;
            _settler.Meals.MaintainMealPose();
            _settler.SetStatus(_settler.Company.TickSocialRest()
                ? "$inn_doing_talking" : statusKey);
            return true;
        }
        private Chair HoldAChair()
        {
            // A held chair that has become unusable is released before a new one is reserved.
            if (_settler.Meals._mealChair != null
                && !IsUsablePlacedSeat(_settler.Meals._mealChair))
            {
                _settler.Meals.ReleaseMealSeat();
            }
            if (_settler.Meals._mealChair == null)
                _settler.Meals._mealChair = ReserveLeisureSeat();
            return _settler.Meals._mealChair;
        }

        /// <summary>
        /// Without a chair the settler can still stand and talk; if it cannot talk either, any seat
        /// from an earlier wait is released.
        /// </summary>
        private bool StandAndTalkInstead()
        {
            if (_settler.Company.TickSocialRest())
            {
                _settler.Hold();
                _settler.SetStatus("$inn_doing_talking");
                return true;
            }
            if (_waitingSitting) _settler.Meals.ReleaseMealSeat();
            return false;
        }
        internal bool TryGetSeatApproach(Chair chair, out Vector3 approach)
        {
            approach = Vector3.zero;
            if (chair == null || chair.m_attachPoint == null) return false;

            // A cached entry is reused only while unexpired and while the chair has moved less
            // than 0.2 m. Found points are kept 60 seconds and failures 10, so failures are
            // retried sooner.
            int key = chair.GetInstanceID();
            if (Approaches.TryGetValue(key, out SeatApproach cached)
                && Time.time < cached.Until
                && Vector3.Distance(cached.ChairAt, chair.transform.position) < 0.2f)
            {
                approach = cached.Point;
                return cached.Found;
            }

            bool found = FindSeatApproach(chair, out approach);
            // When the cache grows past 256 entries it is emptied completely rather than trimmed
            // one entry at a time.
            if (Approaches.Count > 256) Approaches.Clear();
            Approaches[key] = new SeatApproach
            {
                Point = approach,
                ChairAt = chair.transform.position,
                Found = found,
                Until = Time.time + (found ? 60f : 10f)
            };
            return found;
        }

        internal static void ForgetSeatApproach(Chair chair)
        {
            if (chair != null) Approaches.Remove(chair.GetInstanceID());
        }

        /// <summary>
        /// Tries six offsets from the attach point in order: against the seat's facing, each side,
        /// the two back diagonals, then along the facing. The offset distance is half the larger
        /// horizontal collider extent, clamped to 0.3–1.2, plus 0.45. For extents of 0.5 and 0.8
        /// that gives 0.8 + 0.45 = 1.25 m.
        /// </summary>
        private bool FindSeatApproach(Chair chair, out Vector3 approach)
        {
            approach = Vector3.zero;
            Transform seat = chair.m_attachPoint;

            Vector3 forward = seat.forward; forward.y = 0f;
            // Falls back to the chair's own facing when the attach point faces almost straight up
            // or down.
            if (forward.sqrMagnitude < 0.01f) { forward = chair.transform.forward; forward.y = 0f; }
            forward.Normalize();
            Vector3 sideways = Vector3.Cross(Vector3.up, forward);
            Bounds solid = SolidOf(chair);
            float reach = Mathf.Clamp(Mathf.Max(solid.extents.x, solid.extents.z), 0.3f, 1.2f)
                        + 0.45f;

            Vector3[] sides =
            {
                -forward,
                sideways,
                -sideways,
                (-forward + sideways).normalized,
                (-forward - sideways).normalized,
                forward
            };

            foreach (Vector3 side in sides)
            {
                if (!CivilPathPlanner.TryProjectWalkPoint(seat.position + side * reach,
                        _settler.transform, out Vector3 point, false)) continue;
                // Rejects projected points more than 1.2 m above or below the seat, or ones that
                // the projection moved farther than reach plus SeatTakenBy away.
                if (Mathf.Abs(point.y - seat.position.y) > 1.2f)        continue;
                if (Utils.DistanceXZ(point, seat.position) > reach + SeatTakenBy) continue;
                if (!_settler.PostAllowed(point, seat.position))       continue;
                if (!ClearBetween(chair, point, seat.position))        continue;

                approach = point;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Casts a ray from 0.45 m above the standing point to 0.45 m above the higher of seat and
        /// standing heights. Hits on the chair's own Piece hierarchy are ignored and any other hit
        /// blocks. Points under 0.05 m apart count as clear.
        /// </summary>
        internal static bool ClearBetween(Chair chair, Vector3 standing, Vector3 seat)
        {
            Vector3 from = standing + Vector3.up * 0.45f;
            Vector3 to = new Vector3(
                seat.x,
                Mathf.Max(seat.y, standing.y) + 0.45f,
                seat.z);
            Vector3 direction = to - from;
            float length = direction.magnitude;
            if (length < 0.05f) return true;

            int count = Physics.RaycastNonAlloc(from, direction / length, LowHits,
                length, CivilPathPlanner.ObstacleMask, QueryTriggerInteraction.Ignore);

            Piece piece = chair != null ? chair.GetComponentInParent<Piece>() : null;
            Transform mine = piece != null ? piece.transform : chair?.transform;

            for (int i = 0; i < count; i++)
            {
                Collider hit = LowHits[i].collider;
                if (hit == null) continue;

                if (mine != null && hit.transform.IsChildOf(mine)) continue;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Box around the piece's enabled non-trigger colliders. The first collider replaces the
        /// 0.6 × 0.8 × 0.6 default box rather than being added to it, so the default is used only
        /// when there are no colliders.
        /// </summary>
        private static Bounds SolidOf(Chair chair)
        {
            Piece piece = chair.GetComponentInParent<Piece>();
            Transform piece_transform = piece != null ? piece.transform : chair.transform;
            var bounds = new Bounds(piece_transform.position, new Vector3(0.6f, 0.8f, 0.6f));
            bool first = false;
            foreach (Collider c in piece_transform.GetComponentsInChildren<Collider>(false))
            {
                if (c == null || !c.enabled || c.isTrigger) continue;
                if (first) bounds.Encapsulate(c.bounds);
                else { bounds = c.bounds; first = true; }
            }
            return bounds;
        }
        /// <summary>
        /// With an approach point, the settler walks to it with a 0.4 m stop and may sit within 0.9
        /// m of it, or within 1.1 m of the seat when nothing is in between. Without one, it walks
        /// toward the seat with a 1 m stop and may sit within 1.5 m.
        /// </summary>
        internal bool CloseEnoughToSit(Chair chair, out Vector3 walkTo, out float stop)
        {
            Transform seat = chair.m_attachPoint;
            if (TryGetSeatApproach(chair, out Vector3 approach))
            {
                walkTo = approach;
                stop = 0.4f;
                return _settler.DistanceTo(approach) <= 0.9f
                    || (_settler.DistanceTo(seat.position) <= 1.1f
                        && ClearBetween(chair, _settler.transform.position, seat.position));
            }
            walkTo = seat.position;
            stop = 1f;
            return _settler.DistanceTo(seat.position) <= WithinReachOfSeat;
        }

        private bool WalkToSeat(Chair chair, Transform seat)
        {
            // Only the walk goal and stop distance are used here; the caller has already decided
            // the settler is too far.
            CloseEnoughToSit(chair, out Vector3 goal, out float stop);
            _settler.GoTo(goal, stop, false, SettlerWork.TargetKind.Seat);

            if (_settler._ai.PathBlocked)
            {
                Diagnostics.Log(
                    "Innangard[seat]: " + _settler.PanelName
                    + " gave up on " + chair.name + " "
                    + string.Format("{0:0.0}m away for {1:0}s - {2}",
                        _settler.DistanceTo(seat.position),
                        BlacklistSeconds,
                        _settler._ai.PathBlockedWhy));
                // The cached approach is dropped as well, so after the blacklist expires the chair
                // gets a fresh search.
                BlacklistSeat(chair, BlacklistSeconds);
                ForgetSeatApproach(chair);
                StopWaitingSit();
                return false;
            }

            _settler.SetStatus("$inn_doing_find_rest");
            return true;
        }

        internal void StopWaitingSit()
        {
            // The seat is released only if this class started a seated wait; a meal seat taken
            // elsewhere is left alone.
            _settler.Company.StopSocialRest();

            if (_waitingSitting) _settler.Meals.ReleaseMealSeat();
        }

        internal bool SitAboard(Ship ship)
        {
            if (!_settler.Valid || ship == null || _settler._ai == null
                || _settler._ai.HasHostileTarget()) return false;
            KeepTheSeat();

            // A settler already sitting on a chair of this ship keeps it, with no new reservation.
            if (_settler.Meals._mealSitting && _settler.Meals._mealChair != null
                && _settler.Meals._mealChair.GetComponentInParent<Ship>() == ship)
            {
                _settler.Meals.MaintainMealPose();
                return true;
            }

            Chair chair = ReserveShipSeat(ship);
            if (chair == null) return false;
            _settler.Meals.StartMealSit(chair);
            _waitingSitting = true;
            // Returns whether StartMealSit actually put the settler in the seat.
            return _settler.Meals._mealSitting;
        }
    }
}
