/*
 * Chooses, reserves and walks settlers to chairs for meals, leisure, waiting and riding aboard
 * ships. SeatReservations is static, so every settler sees the same map of chair to holder ZDOID;
 * each settler also keeps its own blacklist of chairs that recently failed pathing. Each Reserve
 * method first drops stale reservations and expired blacklist entries, then asks Best to score the
 * cached chairs that pass the shared filters, and Claim records the winner. WaitAtSeat runs once
 * per tick: it holds a chair through Meals, walks to an approach point found by FindSeatApproach
 * (cached in Approaches), and starts the meal sit once the settler is close enough.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard;
internal sealed class SettlerSeats
{
    /// <summary>
    /// Radius in metres within which a nearby player, found with Player.GetClosestPlayer, makes a
    /// chair count as taken.
    /// </summary>
    private const float SeatTakenBy = 0.6f;
    /// <summary>
    /// Used as the vertical tolerance and the random score jitter in ReserveSeatNear, and as the
    /// fallback sitting distance in CloseEnoughToSit.
    /// </summary>
    private const float WithinReachOfSeat = 1.5f;
    private readonly SettlerController _settler;
    /// <summary>
    /// Earliest time PruneBlacklist will sweep again, so it sweeps at most once every 10 seconds.
    /// </summary>
    internal float _nextSeatPrune;
    /// <summary>
    /// Marks that this class is steering a sit; StopWaitingSit and StandAndTalkInstead release the
    /// meal seat only while it is true.
    /// </summary>
    internal bool _waitingSitting;
    internal float _sittingWantedUntil;
    internal const float SeatLease = 2.5f;
    /// <summary>
    /// Metres taken off a meal seat's distance score when a seated friend is near it, so a chair 6
    /// m away beside a friend scores 3 and beats an empty chair 4 m away.
    /// </summary>
    private const float BesideAFriendMargin = 3f;
    private const float BesideAFriend = 2.5f;
    private Chair _lastLeisureChair;
    private float _lastLeisureChairAt;
    /// <summary>
    /// Seconds a leisure chair stays preferred; each reuse refreshes the timestamp, so a chair
    /// chosen again within the window keeps its place.
    /// </summary>
    private const float KeepChosenChairFor = 25f;
    private const float BesideAFriendAtLeisure = 14f;
    /// <summary>
    /// Used twice: as the cost added per other settler near a leisure seat, and as how much further
    /// the favourite seat may be than the chosen one.
    /// </summary>
    private const float OwnSeatFurther = 10f;
    private const float OwnSeatTakenLineChance = 0.2f;
    private const float OwnSeatTakenLineGap = 900f;

    /// <summary>
    /// Sets the sitting lease to SeatLease seconds from now; WaitAtSeat and SitAboard call it on
    /// every pass.
    /// </summary>
    internal void KeepTheSeat()
    {
        _sittingWantedUntil = Time.time + SeatLease;
    }
    /// <summary>
    /// Shared by all settlers. Entries whose chair has stopped being usable are removed by
    /// IsSeatReserved and DropDeadReservations, and Claim overwrites the holder.
    /// </summary>
    internal static readonly Dictionary<Chair, ZDOID> SeatReservations = new Dictionary<Chair, ZDOID>();
    private const float BlacklistSeconds = 90f;
    /// <summary>
    /// Chair instance id mapped to the Time.time until which this settler skips that chair.
    /// </summary>
    internal readonly Dictionary<int, float> _seatRetryAfter = new Dictionary<int, float>();
    /// <summary>
    /// Chair instance id mapped to the number of failures in a row and the time of the latest one.
    /// </summary>
    private readonly Dictionary<int, KeyValuePair<int, float>> _seatFailures = new Dictionary<int, KeyValuePair<int, float>>();
    internal SettlerSeats(SettlerController settler)
    {
        _settler = settler;
    }

    /// <summary>
    /// A holder of ZDOID.None counts as free; an unusable chair also has any entry for it removed
    /// as a side effect.
    /// </summary>
    internal static bool IsSeatReserved(Chair chair)
    {
        if (!IsUsablePlacedSeat(chair))
        {
            if (chair != null)
            {
                SeatReservations.Remove(chair);
            }
            return false;
        }
        return SeatReservations.TryGetValue(chair, out ZDOID holder) && holder != ZDOID.None;
    }

    /// <summary>
    /// Requires an active chair and attach point, a player-placed Piece on the chair or a parent,
    /// and a valid ZNetView with a ZDO.
    /// </summary>
    internal static bool IsUsablePlacedSeat(Chair chair)
    {
        if (chair == null || !chair.isActiveAndEnabled || !chair.gameObject.activeInHierarchy
            || chair.m_attachPoint == null || !chair.m_attachPoint.gameObject.activeInHierarchy)
        {
            return false;
        }
        Piece piece = chair.GetComponent<Piece>() ?? chair.GetComponentInParent<Piece>();
        if (piece == null || !piece.IsPlacedByPlayer())
        {
            return false;
        }
        ZNetView nview = chair.GetComponent<ZNetView>() ?? chair.GetComponentInParent<ZNetView>();
        return nview != null && nview.IsValid() && nview.GetZDO() != null;
    }

    /// <summary>
    /// The pause doubles with each failure that comes within 1200 s of the previous one: 90, 180,
    /// 360, 720, then capped at 900 s. A failure after a longer gap restarts the count, so it
    /// pauses 90 s again.
    /// </summary>
    private float SeatPauseAfterAnotherFailure(Chair chair)
    {
        int key = chair.GetInstanceID();
        int timesInARow = 0;
        if (_seatFailures.TryGetValue(key, out KeyValuePair<int, float> last)
            && Time.time - last.Value < 1200f)
        {
            timesInARow = last.Key;
        }
        _seatFailures[key] = new KeyValuePair<int, float>(timesInARow + 1, Time.time);
        return Mathf.Min(BlacklistSeconds * Mathf.Pow(2f, Mathf.Min(timesInARow, 6)), 900f);
    }

    /// <summary>
    /// Overwrites any earlier expiry, even one that is later than the new one.
    /// </summary>
    internal void BlacklistSeat(Chair chair, float seconds)
    {
        if (chair != null)
        {
            _seatRetryAfter[chair.GetInstanceID()] = Time.time + seconds;
        }
    }
    /// <summary>
    /// Expired entries stay in the map until PruneBlacklist removes them, but they no longer count
    /// here.
    /// </summary>
    internal bool SeatBlacklisted(Chair chair)
    {
        return chair != null && _seatRetryAfter.TryGetValue(chair.GetInstanceID(), out float until) && Time.time < until;
    }

    /// <summary>
    /// Meal seat: the nearest chair inside the settlement area that is not on a ship or Vagon, with
    /// a bonus for sitting beside a friend. Returns null and claims nothing when no chair
    /// qualifies.
    /// </summary>
    internal Chair ReserveBestSeat()
    {
        DropDeadReservations();
        PruneBlacklist();
        List<SettlerController> friendsSeated = FriendsSeated();
        Chair bestMeal = Best((Chair chair) => !SeatBlacklisted(chair)
            && chair.GetComponentInParent<Ship>() == null
            && chair.GetComponentInParent<Vagon>() == null
            && _settler.InSettlementArea(chair.transform.position), (Chair chair) => Vector3.Distance(_settler.Position, chair.m_attachPoint.position)
            - (BesideOneOf(friendsSeated, chair) ? BesideAFriendMargin : 0f));
        return Claim(bestMeal);
    }

    /// <summary>
    /// Friends within 40 m who are meal-sitting and not respawning. Returns null rather than an
    /// empty list when there are none; BesideOneOf accepts null.
    /// </summary>
    private List<SettlerController> FriendsSeated()
    {
        List<SettlerController> seated = null;
        foreach (Bond bond in _settler.Bonds.Friends())
        {
            SettlerController friend = SettlerBonds.Find(bond.Id);
            if (friend == null || friend.IsRespawning || !friend.Meals._mealSitting)
            {
                continue;
            }
            if (Vector3.Distance(friend.Position, _settler.Position) >= 40f)
            {
                continue;
            }
            (seated ??= new List<SettlerController>()).Add(friend);
        }
        return seated;
    }

    private static bool BesideOneOf(List<SettlerController> friends, Chair chair)
    {
        if (friends == null)
        {
            return false;
        }
        Vector3 at = chair.m_attachPoint.position;
        foreach (SettlerController friend in friends)
        {
            if (Vector3.Distance(friend.Position, at) < BesideAFriend)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Leisure seat: reuses the recent choice if it is still free, otherwise scores chairs with
    /// randomness, friends, home and crowding, then lets the favourite seat override.
    /// </summary>
    internal Chair ReserveLeisureSeat()
    {
        DropDeadReservations();
        PruneBlacklist();
        Vector3 home = _settler.Home;
        // The chair is reused only if it was chosen within the last 25 s, is still usable and not
        // blacklisted, has no player on it, and is either unreserved or held by this settler.
        if (_lastLeisureChair != null && Time.time - _lastLeisureChairAt < KeepChosenChairFor
            && IsUsablePlacedSeat(_lastLeisureChair) && !SeatBlacklisted(_lastLeisureChair)
            && Player.GetClosestPlayer(_lastLeisureChair.m_attachPoint.position, SeatTakenBy) == null
            && (!SeatReservations.TryGetValue(_lastLeisureChair, out ZDOID heldByMe) || heldByMe == _settler.MyZdoid))
        {
            _lastLeisureChairAt = Time.time;
            return Claim(_lastLeisureChair);
        }
        List<SettlerController> friendsSeated = FriendsSeated();
        Chair best = Best((Chair chair) => !SeatBlacklisted(chair)
            && chair.GetComponentInParent<Ship>() == null
            && chair.GetComponentInParent<Vagon>() == null
            && _settler.InSettlementArea(chair.transform.position), (Chair chair) =>
        {
            Vector3 at = chair.m_attachPoint.position;
            // Example: a chair 10 m away with a roll of 3 costs 5 + 3 = 8; beside a friend it
            // drops to -6; within 7 m of home it gains 12; and each other valid settler within 3 m
            // adds 10. The roll spreads settlers across similar chairs.
            float cost = Vector3.Distance(_settler.Position, at) * 0.5f + Random.Range(0f, 8f);
            if (BesideOneOf(friendsSeated, chair))
            {
                cost -= BesideAFriendAtLeisure;
            }
            if (Utils.DistanceXZ(at, home) < 7f)
            {
                cost += 12f;
            }
            foreach (SettlerController settler in SettlerController.Instances)
            {
                if (settler != null && settler != _settler && settler.IsValidSettler
                    && Vector3.Distance(settler.Position, at) < 3f)
                {
                    cost += OwnSeatFurther;
                }
            }
            return cost;
        });
        best = OwnSeatInstead(best);
        if (best != null)
        {
            _lastLeisureChair = best;
            _lastLeisureChairAt = Time.time;
        }
        return Claim(best);
    }

    /// <summary>
    /// Returns the favourite seat unless it is missing, already chosen, blacklisted, switched off,
    /// on a ship or Vagon, outside the area, occupied by a player, or reserved by someone else.
    /// Example: with the chosen chair 5 m away, a favourite 16 m away is passed over, while one 14
    /// m away wins.
    /// </summary>
    private Chair OwnSeatInstead(Chair chosen)
    {
        Chair own = _settler.Quirks.FavouriteSeat();
        if (own == null || own == chosen || SeatBlacklisted(own)
            || SettlementMarks.StationOff(own)
            || own.GetComponentInParent<Ship>() != null || own.GetComponentInParent<Vagon>() != null
            || !_settler.InSettlementArea(own.transform.position)
            || Player.GetClosestPlayer(own.m_attachPoint.position, SeatTakenBy) != null)
        {
            return chosen;
        }
        if (SeatReservations.TryGetValue(own, out ZDOID heldBy) && heldBy != ZDOID.None && heldBy != _settler.MyZdoid)
        {
            // Only when the seat is reserved by another settler, and then only on a 20% roll while
            // this settler is watched; the line names the holder if the holder sits within 2.5 m
            // of the seat.
            if (UnityEngine.Random.value < OwnSeatTakenLineChance && SettlerSimulation.Watched(_settler))
            {
                SettlerController holder = Holder(heldBy);
                if (holder != null && holder.Meals._mealSitting
                    && Vector3.Distance(holder.Position, own.m_attachPoint.position) < BesideAFriend)
                {
                    _settler.Emotes.SayOneOf("$inn_line_my_seat_", 2, OwnSeatTakenLineGap, 20f, holder.DisplayName);
                }
            }
            return chosen;
        }
        if (chosen != null && Vector3.Distance(_settler.Position, own.m_attachPoint.position) > Vector3.Distance(_settler.Position, chosen.m_attachPoint.position) + OwnSeatFurther)
        {
            return chosen;
        }
        return own;
    }

    /// <summary>
    /// Resolves a ZDOID to its scene object; returns null when there is no scene, no instance, or
    /// no SettlerController on it.
    /// </summary>
    private static SettlerController Holder(ZDOID id)
    {
        GameObject holderObj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
        return holderObj == null ? null : holderObj.GetComponent<SettlerController>();
    }

    /// <summary>
    /// Chairs within `within` metres horizontally and 1.5 m vertically of `at`, not burning, and
    /// inside the settlement area; the score is horizontal distance plus up to 1.5 m of random
    /// jitter.
    /// </summary>
    internal Chair ReserveSeatNear(Vector3 at, float within)
    {
        DropDeadReservations();
        PruneBlacklist();
        Chair nearest = Best((Chair chair) => !SeatBlacklisted(chair)
            && chair.GetComponentInParent<Ship>() == null
            && chair.GetComponentInParent<Vagon>() == null
            && Utils.DistanceXZ(chair.m_attachPoint.position, at) <= within
            && Mathf.Abs(chair.m_attachPoint.position.y - at.y) < WithinReachOfSeat
            && !CivilPathPlanner.IsBurning(chair.m_attachPoint.position)
            && _settler.InSettlementArea(chair.transform.position), (Chair chair) => Utils.DistanceXZ(chair.m_attachPoint.position, at)
            + Random.Range(0f, WithinReachOfSeat));
        return Claim(nearest);
    }
    /// <summary>
    /// Nearest chair under the given ship; unlike the other Reserve methods, it skips the
    /// blacklist, settlement-area and stale-reservation checks.
    /// </summary>
    internal Chair ReserveShipSeat(Ship ship)
    {
        return Claim(Nearest((Chair chair) => chair.GetComponentInParent<Ship>() == ship));
    }

    private Chair Nearest(System.Func<Chair, bool> alsoWanted)
    {
        return Best(alsoWanted, (Chair chair) => Vector3.Distance(_settler.Position, chair.m_attachPoint.position));
    }

    /// <summary>
    /// Shared scan behind every Reserve method. It skips unusable, unwanted, switched-off and
    /// player-occupied chairs, and chairs reserved by anyone else; a chair this settler already
    /// holds stays eligible. The strict comparison keeps the first chair on ties, and the result is
    /// null if nothing qualifies.
    /// </summary>
    private Chair Best(System.Func<Chair, bool> alsoWanted, System.Func<Chair, float> score)
    {
        Chair best = null;
        float bestScore = float.MaxValue;
        foreach (Chair chair in SceneObjectCache.Get<Chair>(1.5f))
        {
            if (!IsUsablePlacedSeat(chair) || !alsoWanted(chair) || SettlementMarks.StationOff(chair))
            {
                continue;
            }
            if (Player.GetClosestPlayer(chair.m_attachPoint.position, SeatTakenBy) != null)
            {
                continue;
            }
            if (SeatReservations.TryGetValue(chair, out ZDOID holder) && holder != _settler.MyZdoid)
            {
                continue;
            }
            float score2 = score(chair);
            if (score2 >= bestScore)
            {
                continue;
            }
            best = chair;
            bestScore = score2;
        }
        return best;
    }
    /// <summary>
    /// Overwrites any holder; callers rely on Best or the reuse check having already excluded
    /// chairs held by others.
    /// </summary>
    private Chair Claim(Chair chair)
    {
        if (chair != null)
        {
            SeatReservations[chair] = _settler.MyZdoid;
        }
        return chair;
    }
    private static void DropDeadReservations()
    {
        // Copies the keys first, since removing from a Dictionary while enumerating it throws.
        foreach (Chair chair in SeatReservations.Keys.Where((Chair chair) => !IsUsablePlacedSeat(chair)).ToList())
        {
            SeatReservations.Remove(chair);
        }
    }
    private void PruneBlacklist()
    {
        if (_seatRetryAfter.Count == 0 || Time.time < _nextSeatPrune)
        {
            return;
        }
        _nextSeatPrune = Time.time + 10f;
        // Copied to a list before removal for the same reason; only entries whose time has passed
        // are dropped.
        foreach (int key in _seatRetryAfter.Where((pair) => Time.time >= pair.Value).Select((pair) => pair.Key).ToList())
        {
            _seatRetryAfter.Remove(key);
        }
    }

    /// <summary>
    /// One tick of waiting on a seat. Returns true while walking, sitting or talking, and false
    /// after giving up: on a hostile target, at the helm, when a player is on the seat, when the
    /// path is blocked, or when there is no chair and no talk.
    /// </summary>
    internal bool WaitAtSeat(string statusKey = "$inn_doing_sitting_out")
    {
        if (!_settler.Valid || _settler._ai == null || _settler._ai.HasHostileTarget())
        {
            StopWaitingSit();
            return false;
        }
        if (_settler._helmShip != null)
        {
            StopWaitingSit();
            return false;
        }
        _settler.Rest.UseRestMovement();
        _settler.Company.MarkSocialRestAvailable();
        KeepTheSeat();
        Chair chair = HoldAChair();
        if (chair == null || chair.m_attachPoint == null)
        {
            return StandAndTalkInstead();
        }
        // Set before the player check so StopWaitingSit also releases the chair just held.
        _waitingSitting = true;
        Transform seat = chair.m_attachPoint;
        if (Player.GetClosestPlayer(seat.position, SeatTakenBy) != null)
        {
            StopWaitingSit();
            return false;
        }
        // Once already sitting, the distance check is skipped so slight drift does not make the
        // settler stand up.
        if (!_settler.Meals._mealSitting && !CloseEnoughToSit(chair, out Vector3 _, out float _))
        {
            return WalkToSeat(chair, seat);
        }
        if (!_settler.Meals._mealSitting)
        {
            _settler.Meals.StartMealSit(chair);
        }
        _waitingSitting = true;
        _settler.Meals.MaintainMealPose();
        _settler.SetStatus(_settler.Company.TickSocialRest() ? "$inn_doing_talking" : statusKey);
        return true;
    }

    /// <summary>
    /// The chair is stored on Meals, so it persists across ticks; a held chair that became unusable
    /// is released and replaced with a fresh leisure reservation.
    /// </summary>
    private Chair HoldAChair()
    {
        if (_settler.Meals._mealChair != null && !IsUsablePlacedSeat(_settler.Meals._mealChair))
        {
            _settler.Meals.ReleaseMealSeat();
        }
        if (_settler.Meals._mealChair == null)
        {
            _settler.Meals._mealChair = ReserveLeisureSeat();
        }
        return _settler.Meals._mealChair;
    }

    /// <summary>
    /// Without a chair, the settler holds still and talks if social rest ticks; otherwise any seat
    /// this class was steering is released.
    /// </summary>
    private bool StandAndTalkInstead()
    {
        if (_settler.Company.TickSocialRest())
        {
            _settler.Hold();
            _settler.SetStatus("$inn_doing_talking");
            return true;
        }
        if (_waitingSitting)
        {
            _settler.Meals.ReleaseMealSeat();
        }
        return false;
    }

    /// <summary>
    /// Cached per chair instance id. A hit counts only before expiry and while the chair has moved
    /// less than 0.2 m. Found points last 60 s and misses 10 s, so misses are retried sooner; past
    /// 256 entries the whole cache is cleared.
    /// </summary>
    internal bool TryGetSeatApproach(Chair chair, out Vector3 approach)
    {
        approach = Vector3.zero;
        if (chair == null || chair.m_attachPoint == null)
        {
            return false;
        }
        int key = chair.GetInstanceID();
        if (Approaches.TryGetValue(key, out SeatApproach cached) && Time.time < cached.Until
            && Vector3.Distance(cached.ChairAt, chair.transform.position) < 0.2f)
        {
            approach = cached.Point;
            return cached.Found;
        }
        bool found = FindSeatApproach(chair, out approach);
        if (Approaches.Count > 256)
        {
            Approaches.Clear();
        }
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
        if (chair != null)
        {
            Approaches.Remove(chair.GetInstanceID());
        }
    }

    /// <summary>
    /// Probes points at reach distance behind the seat (opposite its facing), to each side, at the
    /// two rear diagonals, and finally in front, returning the first that is walkable, close in
    /// height, permitted by PostAllowed, and has a clear line to the seat. Example: half extents of
    /// 0.5 m give reach 0.95 m.
    /// </summary>
    private bool FindSeatApproach(Chair chair, out Vector3 approach)
    {
        approach = Vector3.zero;
        Transform attach = chair.m_attachPoint;
        Vector3 facing = attach.forward;
        facing.y = 0f;
        // Falls back to the chair's own forward when the attach point faces almost straight up or
        // down.
        if (facing.sqrMagnitude < 0.01f)
        {
            facing = chair.transform.forward;
            facing.y = 0f;
        }
        facing.Normalize();
        Vector3 right = Vector3.Cross(Vector3.up, facing);
        Bounds solid = SolidOf(chair);
        float reach = Mathf.Clamp(Mathf.Max(solid.extents.x, solid.extents.z), 0.3f, 1.2f) + 0.45f;
        Vector3[] directions = new[] { -facing, right, -right, (-facing + right).normalized, (-facing - right).normalized, facing };
        foreach (Vector3 direction in directions)
        {
            if (!CivilPathPlanner.TryProjectWalkPoint(attach.position + direction * reach, _settler.transform, out Vector3 candidate, false))
            {
                continue;
            }
            // Rejects points the projection moved too far, more than 1.2 m vertically or more than
            // reach + 0.6 m horizontally from the seat.
            if (Mathf.Abs(candidate.y - attach.position.y) > 1.2f
                || Utils.DistanceXZ(candidate, attach.position) > reach + 0.6f
                || !_settler.PostAllowed(candidate, attach.position)
                || !ClearBetween(chair, candidate, attach.position))
            {
                continue;
            }
            approach = candidate;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Casts from 0.45 m above the standing point to 0.45 m above the higher of the two heights at
    /// the seat. Hits on the chair's own piece are ignored; any other hit blocks. The shared static
    /// buffer holds at most 16 hits.
    /// </summary>
    internal static bool ClearBetween(Chair chair, Vector3 standing, Vector3 seat)
    {
        Vector3 eye = standing + Vector3.up * 0.45f;
        Vector3 aim = new Vector3(seat.x, Mathf.Max(seat.y, standing.y) + 0.45f, seat.z);
        Vector3 delta = aim - eye;
        float distance = delta.magnitude;
        if (distance < 0.05f)
        {
            return true;
        }
        int hits = Physics.RaycastNonAlloc(eye, delta / distance, LowHits, distance, CivilPathPlanner.ObstacleMask, QueryTriggerInteraction.Ignore);
        Piece piece = chair != null ? chair.GetComponentInParent<Piece>() : null;
        Transform pieceOrChair = (piece != null ? piece.transform : (chair != null ? chair.transform : null));
        for (int i = 0; i < hits; i++)
        {
            Collider hit = LowHits[i].collider;
            if (hit == null || (pieceOrChair != null && hit.transform.IsChildOf(pieceOrChair)))
            {
                continue;
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// The union of enabled non-trigger colliders under the piece root, or a 0.6 × 0.8 × 0.6 box at
    /// the root when there are none.
    /// </summary>
    private static Bounds SolidOf(Chair chair)
    {
        Piece piece = chair.GetComponentInParent<Piece>();
        Transform root = piece != null ? piece.transform : chair.transform;
        Bounds bounds = new Bounds(root.position, new Vector3(0.6f, 0.8f, 0.6f));
        bool made = false;
        foreach (Collider c in root.GetComponentsInChildren<Collider>(false))
        {
            if (c == null || !c.enabled || c.isTrigger)
            {
                continue;
            }
            if (made)
            {
                bounds.Encapsulate(c.bounds);
            }
            else
            {
                bounds = c.bounds;
                made = true;
            }
        }
        return bounds;
    }

    private struct SeatApproach
    {
        internal Vector3 Point;
        internal Vector3 ChairAt;
        internal bool Found;
        internal float Until;
    }

    private static readonly Dictionary<int, SeatApproach> Approaches = new Dictionary<int, SeatApproach>();
    private static readonly RaycastHit[] LowHits = new RaycastHit[16];
    /// <summary>
    /// With an approach point, the settler walks there and stops at 0.4 m; it counts as close
    /// within 0.9 m of that point, or within 1.1 m of the seat with a clear line. Without one, it
    /// walks to the seat, stops at 1 m, and counts as close within 1.5 m.
    /// </summary>
    internal bool CloseEnoughToSit(Chair chair, out Vector3 walkTo, out float stop)
    {
        Transform seat = chair.m_attachPoint;
        if (TryGetSeatApproach(chair, out Vector3 approach))
        {
            walkTo = approach;
            stop = 0.4f;
            return _settler.DistanceTo(approach) <= 0.9f
                || (_settler.DistanceTo(seat.position) <= 1.1f && ClearBetween(chair, _settler.transform.position, seat.position));
        }
        walkTo = seat.position;
        stop = 1f;
        return _settler.DistanceTo(seat.position) <= WithinReachOfSeat;
    }
    private bool WalkToSeat(Chair chair, Transform seat)
    {
        CloseEnoughToSit(chair, out Vector3 walkTo, out float stop);
        _settler.GoTo(walkTo, stop, false, SettlerWork.TargetKind.Seat);
        // On a blocked path the chair is blacklisted for an escalating pause and its cached
        // approach is dropped, so the point is recomputed next time.
        if (_settler._ai.PathBlocked)
        {
            float pauseFor = SeatPauseAfterAnotherFailure(chair);
            Diagnostics.Log($"Innangard[seat]: {_settler.PanelName} gave up on {chair.name} {_settler.DistanceTo(seat.position):0.0}m away for {pauseFor:0}s - {_settler._ai.PathBlockedWhy}");
            BlacklistSeat(chair, pauseFor);
            ForgetSeatApproach(chair);
            StopWaitingSit();
            return false;
        }
        _settler.SetStatus("$inn_doing_find_rest");
        return true;
    }

    /// <summary>
    /// Always stops social rest; releases the meal seat only if this class was steering the sit.
    /// </summary>
    internal void StopWaitingSit()
    {
        _settler.Company.StopSocialRest();
        if (_waitingSitting)
        {
            _settler.Meals.ReleaseMealSeat();
        }
    }
    /// <summary>
    /// If the settler already sits on a chair of this ship, it just keeps the pose. Otherwise it
    /// reserves the nearest chair on the ship and starts sitting, returning whether Meals reports
    /// the settler as sitting.
    /// </summary>
    internal bool SitAboard(Ship ship)
    {
        if (!_settler.Valid || ship == null || _settler._ai == null || _settler._ai.HasHostileTarget())
        {
            return false;
        }
        KeepTheSeat();
        if (_settler.Meals._mealSitting && _settler.Meals._mealChair != null
            && _settler.Meals._mealChair.GetComponentInParent<Ship>() == ship)
        {
            _settler.Meals.MaintainMealPose();
            return true;
        }
        Chair seat = ReserveShipSeat(ship);
        if (seat == null)
        {
            return false;
        }
        _settler.Meals.StartMealSit(seat);
        _waitingSitting = true;
        return _settler.Meals._mealSitting;
    }
}
