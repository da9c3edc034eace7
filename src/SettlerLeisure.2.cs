using System.Linq;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// A settler with nothing to do, deciding what to do with itself rather than standing
    /// very still. Some sit a while, some stroll a few steps and linger, and some stop and
    /// talk to a neighbour.
    ///
    /// This class owns the decision and nothing else. A stroll target is kept away from the
    /// Frithstone, inside the settlement, out of the water, and as far from other settlers
    /// as the candidates allow.
    /// </summary>
    internal sealed class SettlerLeisure
    {
        internal SettlerLeisure(SettlerController settler) { _settler = settler; }

        private readonly SettlerController _settler;
        private Pastime _pastime;
        private float _pastimeUntil;
        private Vector3 _strollTo;
        private float _lastTick;

        private const float SitSecondsMin = 40f;
        private const float SitSecondsMax = 100f;
        private const float LingerSecondsMin = 12f;
        private const float LingerSecondsMax = 30f;
        private const float StrollSecondsMax = 45f;
        private const float SitChance = 0.5f;
        private const float StoneCrowd = 7f;
        private const float TalkingDistance = 2.6f;

        /// <summary>
        /// One pass of leisure, called in place of the seat-or-hold tail. Away from home, or
        /// when anything else claims the settler, it falls back to a seat or to going home.
        /// A pastime not ticked for three seconds starts over.
        /// </summary>
        internal void PassTheTime(string statusKey)
        {
            if (!AtLeisureAtHome())
            {
                Reset();
                if (!_settler.Seats.WaitAtSeat(statusKey))
                {
                    _settler.ReturnHomeIfIdle();
                    _settler.SetStatus(statusKey);
                }
                return;
            }
            // A pastime not ticked for more than three seconds is stale, because leisure was
            // interrupted, so the choice starts over.
            if (Time.time - _lastTick > 3f)
            {
                _pastime = Pastime.None;
            }
            _lastTick = Time.time;
            _settler.Rest.UseRestMovement();

            if (_pastime == Pastime.Sitting)
            {
                // A sitter stays seated past its time while it is part of a conversation.
                bool standingInConversation = _settler.Company._socialGroup != null;
                // The non-short-circuit | evaluates both sides. The effect is the same as || here,
                // because both sides are plain values.
                if (Time.time < _pastimeUntil | standingInConversation)
                {
                    if (_settler.Seats.WaitAtSeat(statusKey))
                    {
                        return;
                    }
                }
                _settler.Seats.StopWaitingSit();
                // A sitter that could not hold its seat, or whose time ran out, moves on to a
                // stroll.
                StartStroll();
            }

            // Seated settlers do not stand up for a conversation on foot, so they keep their
            // seats.
            if (_pastime != Pastime.Sitting && TalkOnFoot())
            {
                return;
            }

            switch (_pastime)
            {
                case Pastime.Strolling:
                    // A stroll ends on arrival within 2m, on a blocked path, or when the 45-second
                    // cap runs out, so a settler never keeps walking forever.
                    if (_settler.DistanceTo(_strollTo) <= 2f ||
                        _settler._ai.PathBlocked ||
                        Time.time >= _pastimeUntil)
                    {
                        _settler.Seats.StopWaitingSit();
                        _pastime = Pastime.Lingering;
                        _pastimeUntil = Time.time + Random.Range(LingerSecondsMin, LingerSecondsMax);
                        _settler.Hold();
                        _settler.SetStatus(statusKey);
                        break;
                    }
                    _settler.GoTo(_strollTo, 1.5f, false, SettlerWork.TargetKind.WorkTarget);
                    _settler.SetStatus("$inn_status_idle_stroll");
                    break;

                case Pastime.Lingering:
                    if (Time.time < _pastimeUntil)
                    {
                        _settler.Hold();
                        _settler.SetStatus(statusKey);
                        break;
                    }
                    ChooseNext(statusKey);
                    break;

                default:
                    ChooseNext(statusKey);
                    break;
            }
        }

        // Work and sleep have to be able to interrupt a settler mid-stroll, and the next pass
        // has to start again rather than resuming a pastime nobody chose.
        internal void Reset()
        {
            if (_pastime == Pastime.Strolling)
            {
                // Only a stroll has issued a move, so only a stroll needs one cleared.
                _settler._ai?.ClearMove();
            }
            _pastime = Pastime.None;
        }

        private void ChooseNext(string statusKey)
        {
            if (Random.value < SitChance)
            {
                _pastime = Pastime.Sitting;
                _pastimeUntil = Time.time + Random.Range(SitSecondsMin, SitSecondsMax);
                if (_settler.Seats.WaitAtSeat(statusKey))
                {
                    return;
                }
                // Every seat was taken, so this is a stroll or a stand rather than a sit.
                _settler.Seats.StopWaitingSit();
            }

            StartStroll();
            // When no stroll point is found, StartStroll sets None, and the settler lingers in
            // place instead.
            if (_pastime == Pastime.Strolling)
            {
                _settler.GoTo(_strollTo, 1.5f, false, SettlerWork.TargetKind.WorkTarget);
                _settler.SetStatus("$inn_status_idle_stroll");
                return;
            }
            _pastime = Pastime.Lingering;
            _pastimeUntil = Time.time + Random.Range(LingerSecondsMin, LingerSecondsMax);
            _settler.Hold();
            _settler.SetStatus(statusKey);
        }

        private void StartStroll()
        {
            if (TryPickStrollPoint(out _strollTo))
            {
                _pastime = Pastime.Strolling;
                _pastimeUntil = Time.time + StrollSecondsMax;
                return;
            }
            _pastime = Pastime.None;
        }

        // A point a few metres away that is still dry and still inside the settlement. Of
        // eight random candidates the one with the most room to the nearest other settler wins.
        private bool TryPickStrollPoint(out Vector3 point)
        {
            point = _settler.Position;
            Vector3 home = _settler.Home;
            // The stroll reach is capped at 30m, so a large work radius does not send settlers
            // across the map.
            float reach = Mathf.Min(_settler.WorkRadius, 30f);

            bool found = false;
            float bestRoom = -1f;
            for (int i = 0; i < 8; i++)
            {
                Vector2 offset = Random.insideUnitCircle * reach;
                Vector3 candidate = home + new Vector3(offset.x, 0f, offset.y);
                // Away from the crowd at the stone, a real step away from where this
                // settler already stands, and inside the settlement.
                if (Utils.DistanceXZ(candidate, home) < StoneCrowd ||
                    _settler.DistanceTo(candidate) < 6f ||
                    !_settler.InSettlementArea(candidate))
                {
                    continue;
                }
                // Projected onto walkable ground, and checked again there.
                if (!CivilPathPlanner.TryProjectWalkPoint(candidate, _settler.transform, out Vector3 sample, true) ||
                    WorkArea.Submerged(sample) ||
                    !_settler.InSettlementArea(sample))
                {
                    continue;
                }
                float room = RoomAround(sample);
                // The negated comparison rejects NaN as well as a smaller value. The first valid
                // candidate always wins, because bestRoom starts at -1.
                if (!(room > bestRoom))
                {
                    continue;
                }
                bestRoom = room;
                point = sample;
                found = true;
            }
            return found;
        }

        // Distance from a point to the nearest other valid settler, capped at 20 metres.
        private float RoomAround(Vector3 point)
        {
            // With no other settlers around, every candidate scores 20, and the first valid
            // candidate is kept.
            float room = 20f;
            foreach (SettlerController other in SettlerController.Instances)
            {
                if (other == null || other == _settler || !other.IsValidSettler)
                {
                    continue;
                }
                room = Mathf.Min(room, Vector3.Distance(other.Position, point));
            }
            return room;
        }

        #region TALKING

        /// <summary>
        /// The other half of a foot encounter: once a pair is staged, walk the last few metres
        /// to the partner, or hold when already close enough, and talk.
        /// </summary>
        private bool TalkOnFoot()
        {
            SettlerCompany c = _settler.Company;
            if (!c.TickEncounter())
            {
                return false;
            }
            _settler.Seats.StopWaitingSit();
            SettlerController partner = c.NearestInConversation();
            if (partner != null && _settler.DistanceTo(partner.Position) > TalkingDistance)
            {
                // The settler stops 0.6m inside talking distance, at 2.0m, so it arrives within
                // the 2.6m limit.
                _settler.GoTo(partner.Position, TalkingDistance - 0.6f, false, SettlerWork.TargetKind.WorkTarget);
            }
            else
            {
                _settler.Hold();
            }
            _settler.SetStatus("$inn_doing_talking");
            // Afterwards the settler lingers a short while before choosing again.
            _pastime = Pastime.Lingering;
            // A short linger of 4 to 10 seconds follows, instead of the longer linger after a
            // stroll.
            _pastimeUntil = Time.time + Random.Range(4f, 10f);
            return true;
        }
        #endregion

        /// <summary>
        /// Whether the settler is free for leisure: valid, no hostile target, no settlement
        /// alert, not at a helm or aboard a ship, not on a road crew, not following anyone,
        /// and inside the settlement.
        /// </summary>
        private bool AtLeisureAtHome()
        {
            SettlerController settler = _settler;
            return settler.Valid &&
                settler._ai != null &&
                !settler._ai.HasHostileTarget() &&
                !settler.SettlementAlertActive &&
                settler._helmShip == null &&
                settler.ShipAboard() == null &&
                settler.RoadCrewOf == 0L &&
                settler.ActiveFollowTarget == null &&
                settler.InSettlementArea(settler.Position);
        }

        private enum Pastime { None, Sitting, Strolling, Lingering }
    }
}
