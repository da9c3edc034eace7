/*
 * Lets a settler sail a ship. Take records the helmsman and scales up four of the hull's forces,
 * and Harmony patches make the ship treat that settler as a controlling player and as one more
 * crew member. Steer advances the helm one cycle per call and sends rudder and gear through
 * Ship.ApplyControlls. It first sets a damped rudder toward the target, then runs a once-a-second
 * grounding check that can back off or shove the hull, then a once-a-second look-ahead that swaps
 * the course for a clear bearing or halts. All per-ship state lives in static dictionaries keyed
 * by Ship, and Tick sweeps out invalid helmsmen every two seconds, restoring stock forces.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    // A ship's steering is one per-client input block in Ship.CustomFixedUpdate - the
    // HaveControllingPlayer gate, a crew term that counts m_players, and the
    // ApplyControlls stearing round. A settler manning the helm takes that block, and
    // counts as crew while it does.
    internal static class ShipHelm
    {
        /// <summary>
        /// Which settler holds each ship's helm. HelmsmanOf and Sweep drop entries whose settler is
        /// gone.
        /// </summary>
        private static readonly Dictionary<Ship, SettlerController> Helms = new Dictionary<Ship, SettlerController>();

        /// <summary>
        /// Scratch list reused by Sweep, so ships are removed from Helms after the loop over it
        /// rather than during.
        /// </summary>
        private static readonly List<Ship> Stale = new List<Ship>();

        /// <summary>
        /// Earliest time each ship may be sent another gear step, half a second after the last one.
        /// </summary>
        private static readonly Dictionary<Ship, float> NextShift = new Dictionary<Ship, float>();

        /// <summary>
        /// The speed a ship was in when the last gear step was sent. While m_speed still equals it,
        /// the step counts as unanswered.
        /// </summary>
        private static readonly Dictionary<Ship, Ship.Speed> ShiftedFrom = new Dictionary<Ship, Ship.Speed>();

        /// <summary>
        /// When an unanswered gear step is given up on, two seconds after sending, so a new one may
        /// go out.
        /// </summary>
        private static readonly Dictionary<Ship, float> ShiftGiveUp = new Dictionary<Ship, float>();

        private static float _nextSweep;

        /// <summary>
        /// Stays -1 until ClearOfObstacles first builds the layer mask, which is then cached.
        /// </summary>
        private static int _obstacleMask = -1;

        #region Reading the water

        /// <summary>
        /// Least depth in metres the look-ahead accepts. Anything shallower fouls the way.
        /// </summary>
        internal const float SafeDepth = 1.8f;

        /// <summary>
        /// Depth below which the hull's own spot counts as aground once it stops making way.
        /// </summary>
        internal const float AgroundDepth = 1.3f;

        // How far we look ahead to see what is coming.
        private const float LookAhead = 11f;

        /// <summary>
        /// Seconds of the current rate of turn taken off the heading error, so the rudder eases
        /// before the bow swings past the target.
        /// </summary>
        private const float TurnLeadSeconds = 5f;

        /// <summary>
        /// Heading error in degrees that gives full rudder. With no turn under way, 22.5 degrees
        /// off gives half rudder.
        /// </summary>
        private const float RudderGainDegrees = 45f;

        /// <summary>
        /// Half speed is considered only beyond this many metres from the target.
        /// </summary>
        private const float SailBeyond = 35f;

        /// <summary>
        /// Within this many metres of the target, the helm stops to coast if the hull moves faster
        /// than CoastAbove metres per second.
        /// </summary>
        private const float CoastWithin = 15f;

        private const float CoastAbove = 1.2f;

        /// <summary>
        /// Groundings less than this many seconds apart count as the same shore and raise the
        /// tally.
        /// </summary>
        private const float SameShoreSeconds = 45f;

        /// <summary>
        /// Speed in metres per second given by ShoveOff. LiftDistance is how far a lift moves the
        /// body outright.
        /// </summary>
        private const float ShoveSpeed = 4f;
        private const float LiftDistance = 5f;

        /// <summary>
        /// Sideways clearance another ship must keep from a probed line. RockBerth is both the
        /// obstacle probe radius and the first sampling distance ahead.
        /// </summary>
        private const float Berth = 6f;
        private const float RockBerth = 3f;

        /// <summary>
        /// Least number of seconds between two shoves of the same ship.
        /// </summary>
        private const float BetweenShoves = 8f;

        // Bearings fanned out to either side of the course, nearest first.
        private static readonly float[] AvoidTurns =
            { 30f, -30f, 55f, -55f, 80f, -80f, 115f, -115f };

        /// <summary>
        /// Position at the last grounding check, used to measure the way made since.
        /// </summary>
        private static readonly Dictionary<Ship, Vector3> WasAt = new Dictionary<Ship, Vector3>();

        /// <summary>
        /// Time of the next once-a-second grounding check.
        /// </summary>
        private static readonly Dictionary<Ship, float> NextFix = new Dictionary<Ship, float>();

        /// <summary>
        /// When the ship was first found making no way. It is cleared once the ship moves again, a
        /// shove succeeds or backing ends.
        /// </summary>
        private static readonly Dictionary<Ship, float> StuckSince = new Dictionary<Ship, float>();

        /// <summary>
        /// Until when the ship is held in reverse after a grounding.
        /// </summary>
        private static readonly Dictionary<Ship, float> BackingUntil = new Dictionary<Ship, float>();

        /// <summary>
        /// The same-shore grounding tally and when the last grounding was counted.
        /// </summary>
        private static readonly Dictionary<Ship, int> Groundings = new Dictionary<Ship, int>();
        private static readonly Dictionary<Ship, float> LastGrounding = new Dictionary<Ship, float>();

        // Every direction the hull might be shoved towards, astern first.
        private static readonly float[] ShoveHeadings =
            { 180f, 135f, -135f, 90f, -90f, 45f, -45f, 0f };
        /// <summary>
        /// Least water seen under the hull on the current leg, reported in logs. Steer resets it
        /// when the target moves more than 4 m.
        /// </summary>
        private static readonly Dictionary<Ship, float> Shallowest = new Dictionary<Ship, float>();

        /// <summary>
        /// Ships whose last look-ahead found water shallower than SafeDepth dead ahead.
        /// </summary>
        private static readonly HashSet<Ship> InShallows = new HashSet<Ship>();

        /// <summary>
        /// Time of the next look-ahead scan.
        /// </summary>
        private static readonly Dictionary<Ship, float> NextScan = new Dictionary<Ship, float>();

        // Which way round to turn instead of steering for the target; NaN when no
        // bearing is clear.
        private static readonly Dictionary<Ship, float> AvoidTurn = new Dictionary<Ship, float>();

        // The hull's own heading last cycle and when it was read; what it is coming
        // round at is what the helm answers with its rudder.
        private static readonly Dictionary<Ship, Vector3> LastHeading = new Dictionary<Ship, Vector3>();

        private static readonly Dictionary<Ship, float> LastHeadingAt = new Dictionary<Ship, float>();

        /// <summary>
        /// When each ship was last shoved, checked against BetweenShoves.
        /// </summary>
        private static readonly Dictionary<Ship, float> LastShove = new Dictionary<Ship, float>();

        /// <summary>
        /// The target last given to Steer for each ship.
        /// </summary>
        private static readonly Dictionary<Ship, Vector3> Steering = new Dictionary<Ship, Vector3>();

        /// <summary>
        /// Position at the last helm report, used to give the way made between reports.
        /// </summary>
        private static readonly Dictionary<Ship, Vector3> LastSeenAt = new Dictionary<Ship, Vector3>();

        /// <summary>
        /// Time the next helm report is due.
        /// </summary>
        private static readonly Dictionary<Ship, float> NextHelmReport = new Dictionary<Ship, float>();

        // The stock forces of each quickened ship, restored when the helm is let go.
        private static readonly Dictionary<Ship, float[]> StockRig = new Dictionary<Ship, float[]>();

        /// <summary>
        /// Reflects only the latest look-ahead. No scan runs while Steer stops or backs off, so the
        /// flag keeps its last value until Release.
        /// </summary>
        internal static bool HeldOffByShallows(Ship ship) =>
            ship != null && InShallows.Contains(ship);

        /// <summary>
        /// Probes a vertical capsule from y 27 to 33 at the point's x and z. It is true when no
        /// non-trigger collider on the static_solid or Default layers overlaps it.
        /// </summary>
        internal static bool ClearOfObstacles(Vector3 point, float radius)
        {
            if (_obstacleMask == -1)
                _obstacleMask = LayerMask.GetMask("static_solid", "Default");
            Vector3 bottom = new Vector3(point.x, 27f, point.z);
            Vector3 top = new Vector3(point.x, 33f, point.z);
            return !Physics.CheckCapsule(bottom, top, radius, _obstacleMask, QueryTriggerInteraction.Ignore);
        }

        // Metres of sea over the ground at a point; 0 where the ground is unknown.
        internal static float WaterDepth(Vector3 point)
        {
            ZoneSystem zones = ZoneSystem.instance;
            // Samples taken in unloaded ground therefore read 0 m and count as shallow.
            if (zones == null || !zones.GetGroundHeight(point, out float ground))
                return 0f;
            // Ground at 28.5 gives 1.5 m, which is shallower than SafeDepth but not aground.
            // Ground above 30 gives a negative depth.
            return 30f - ground;
        }

        #endregion

        #region Steering

        /// <summary>
        /// Signed yaw rate in degrees per second, from the flattened heading now against the one
        /// stored on the last call. It is 0 on the first call, or when the stored reading is under
        /// 0.01 s or at least 1 s old. A new heading is stored on every call, so a turn of 10
        /// degrees in 0.5 s reads 20.
        /// </summary>
        private static float RateOfTurn(Ship ship)
        {
            Vector3 heading = ship.transform.forward;
            heading.y = 0f;
            float rate = 0f;
            if (LastHeading.TryGetValue(ship, out Vector3 was) && LastHeadingAt.TryGetValue(ship, out float at))
            {
                float elapsed = Time.time - at;
                if (elapsed > 0.01f && elapsed < 1f && was.sqrMagnitude > 0.001f && heading.sqrMagnitude > 0.001f)
                    rate = Vector3.SignedAngle(was, heading, Vector3.up) / elapsed;
            }
            LastHeading[ship] = heading;
            LastHeadingAt[ship] = Time.time;
            return rate;
        }

        /// <summary>
        /// The line along this bearing, relative to the bow, is fouled if it runs shallow or hits
        /// an obstacle. It is also fouled if any other ship lies ahead on it, no farther than reach
        /// and within Berth of the line.
        /// </summary>
        private static bool WayFouled(Ship ship, float degrees, float reach)
        {
            if (DepthAlong(ship, degrees, reach) < SafeDepth)
                return true;
            if (RockAlong(ship, degrees, reach))
                return true;
            Vector3 heading = Quaternion.AngleAxis(degrees, Vector3.up) * ship.transform.forward;
            foreach (IMonoUpdater updater in Ship.Instances)
            {
                Ship other = updater as Ship;
                if (other == null || other == ship)
                    continue;
                Vector3 offset = other.transform.position - ship.transform.position;
                offset.y = 0f;
                // along is how far the other ship lies down the line, and the distance to heading
                // * along is its sideways gap. A ship 8 m ahead and 4 m aside fouls the way, since
                // 4 is under Berth.
                float along = Vector3.Dot(offset, heading);
                if (!(along < 0f) && !(along > reach) && Vector3.Distance(offset, heading * along) < Berth)
                    return true;
            }
            return false;
        }

        private static bool RockAlong(Ship ship, float degrees, float reach)
        {
            Vector3 heading = Quaternion.AngleAxis(degrees, Vector3.up) * ship.transform.forward;
            // Samples every 4 m from RockBerth out to reach. For LookAhead these fall at 3, 7 and
            // 11 m.
            for (float along = RockBerth; along <= reach; along += 4f)
            {
                if (!ClearOfObstacles(ship.transform.position + heading * along, RockBerth))
                    return true;
            }
            return false;
        }

        private static float DepthAlong(Ship ship, float degrees, float reach)
        {
            Vector3 heading = Quaternion.AngleAxis(degrees, Vector3.up) * ship.transform.forward;
            // Stays float.MaxValue if reach is under RockBerth and nothing is sampled.
            float depth = float.MaxValue;
            for (float along = RockBerth; along <= reach; along += 4f)
                depth = Mathf.Min(depth, WaterDepth(ship.transform.position + heading * along));
            return depth;
        }

        // Backing off is the one urge we keep: a hull held fast cannot steer, and
        // a sail will only pull her harder into it.
        private static bool MindTheGround(Ship ship, bool underWay, ref float rudder, ref Ship.Speed wanted)
        {
            // Runs at most once a second per ship, but backing below is applied every cycle.
            if (Time.time >= (NextFix.TryGetValue(ship, out float fixAt) ? fixAt : 0f))
            {
                NextFix[ship] = Time.time + 1f;
                // With no earlier position, made is 1, so the first check never counts as stuck.
                float made = WasAt.TryGetValue(ship, out Vector3 was)
                    ? Utils.DistanceXZ(was, ship.transform.position)
                    : 1f;
                WasAt[ship] = ship.transform.position;
                float depth = WaterDepth(ship.transform.position);
                if (!Shallowest.TryGetValue(ship, out float shallowest) || depth < shallowest)
                    Shallowest[ship] = depth;
                bool aground = depth < AgroundDepth;
                // Stuck means under 0.35 m made in a second while either aground or asked to turn.
                // Steer passes that request as not stopping and more than 3 degrees off.
                if (made < 0.35f && (aground || underWay))
                {
                    if (!StuckSince.ContainsKey(ship))
                    {
                        StuckSince[ship] = Time.time;
                    }
                    else if (Time.time - StuckSince[ship] > 3f && !BackingUntil.ContainsKey(ship))
                    {
                        SettlerController helmsman = HelmsmanOf(ship);
                        // A grounding within 45 s of the last one raises the tally, otherwise it
                        // restarts at 1. Groundings at 0, 30 and 70 s count 1, 2 and 3: the first
                        // backs off, the second shoves, and the third shoves and lifts.
                        int count = LastGrounding.TryGetValue(ship, out float last) &&
                            Time.time - last < SameShoreSeconds &&
                            Groundings.TryGetValue(ship, out int before)
                            ? before + 1
                            : 1;
                        Groundings[ship] = count;
                        LastGrounding[ship] = Time.time;
                        // A shove refused inside the BetweenShoves wait falls through to backing
                        // instead.
                        if (count >= 2 && ShoveOff(ship, helmsman, $"held on this shore for the {count}. time", count >= 3))
                        {
                            StuckSince.Remove(ship);
                        }
                        else
                        {
                            BackingUntil[ship] = Time.time + 6f;
                            Diagnostics.Log("Innangard[helm]: " + (helmsman != null ? helmsman.PanelName : "?") +
                                (aground ? " has run the boat aground" : " is held fast, afloat but not moving") +
                                $" and is backing off - water {depth:0.00}m here" +
                                $" (aground below {AgroundDepth:0.00}m), shallowest seen on this leg {Shallowest[ship]:0.00}m");
                        }
                    }
                }
                else
                {
                    StuckSince.Remove(ship);
                }
            }
            // While backing lasts, the rudder is centred and reverse asked for, overriding every
            // other choice in Steer. When it runs out, the stuck clock restarts.
            if (BackingUntil.TryGetValue(ship, out float backUntil))
            {
                if (Time.time < backUntil)
                {
                    rudder = 0f;
                    wanted = Ship.Speed.Back;
                    return true;
                }
                BackingUntil.Remove(ship);
                StuckSince.Remove(ship);
            }
            return false;
        }

        /// <summary>
        /// Refused for a missing body or within BetweenShoves of the last shove. The time is
        /// stamped before the search, so every accepted call starts the wait. The chosen heading is
        /// the one whose shallowest sample over LookAhead is deepest. The strict comparison keeps
        /// the earlier, astern-first heading on ties.
        /// </summary>
        internal static bool ShoveOff(Ship ship, SettlerController helmsman, string why, bool lift = false)
        {
            if (ship == null || ship.m_body == null)
                return false;
            if (LastShove.TryGetValue(ship, out float last) && Time.time - last < BetweenShoves)
                return false;
            LastShove[ship] = Time.time;

            float deepest = -1f;
            Vector3 way = -ship.transform.forward;
            foreach (float heading in ShoveHeadings)
            {
                float depth = DepthAlong(ship, heading, LookAhead);
                if (depth > deepest)
                {
                    deepest = depth;
                    way = Quaternion.AngleAxis(heading, Vector3.up) * ship.transform.forward;
                }
            }
            way.y = 0f;
            // Falls back to astern if flattening leaves almost no horizontal length.
            way = way.sqrMagnitude > 0.01f ? way.normalized : -ship.transform.forward;
            ship.m_body.linearVelocity = way * ShoveSpeed;
            ship.m_body.angularVelocity = Vector3.zero;
            if (lift)
                ship.m_body.position = ship.m_body.position + way * LiftDistance;
            Diagnostics.Log("Innangard[helm]: " + (helmsman != null ? helmsman.PanelName : "?") +
                $" is {why} and has been shoved off towards {deepest:0.0}m of water" +
                (lift ? $" and lifted {LiftDistance:0}m that way" : string.Empty) +
                $" - water {WaterDepth(ship.transform.position):0.00}m here");
            return true;
        }

        /// <summary>
        /// Gives the last target set by Steer, which is kept until Release.
        /// </summary>
        internal static bool TryGetSteerTarget(Ship ship, out Vector3 target) =>
            Steering.TryGetValue(ship, out target) && ship != null;

        // Steers the ship one cycle towards the target and returns how far off it is.
        internal static float Steer(Ship ship, Vector3 target, bool stop)
        {
            if (ship == null)
                return 0f;
            // The first target, or one moved more than 4 m, starts a new leg and forgets the
            // shallowest depth seen.
            if (!Steering.TryGetValue(ship, out Vector3 previous) || Utils.DistanceXZ(previous, target) > 4f)
                Shallowest.Remove(ship);
            Steering[ship] = target;

            Vector3 toTarget = target - ship.transform.position;
            toTarget.y = 0f;
            float distance = toTarget.magnitude;
            // Signed degrees from bow to target in the horizontal plane, taken as 0 within 0.5 m
            // of the target.
            float off = distance > 0.5f ? Vector3.SignedAngle(ship.transform.forward, toTarget, Vector3.up) : 0f;
            float offAbs = Mathf.Abs(off);
            float rudder = 0f;
            float turning = RateOfTurn(ship);
            // Offset 30 degrees while turning 4 deg/s gives (30 - 20) / 45, about 0.22. Offset 90
            // with no turn gives 2, clamped to full. Within 3 degrees the rudder stays centred.
            if (!stop && offAbs > 3f)
                rudder = Mathf.Clamp((off - turning * TurnLeadSeconds) / RudderGainDegrees, -1f, 1f);

            Ship.Speed current = ship.m_speed;
            Ship.Speed wanted = Ship.Speed.Stop;
            // The grounding check comes first. When it takes over, the look-ahead below is
            // skipped.
            bool overridden = MindTheGround(ship, !stop && offAbs > 3f, ref rudder, ref wanted);
            if (!overridden && !stop)
            {
                // The scan runs once a second, and its result in AvoidTurn and InShallows steers
                // every cycle until the next scan.
                if (Time.time >= (NextScan.TryGetValue(ship, out float scanAt) ? scanAt : 0f))
                {
                    NextScan[ship] = Time.time + 1f;
                    if (WayFouled(ship, 0f, LookAhead))
                    {
                        float best = float.NaN;
                        float bestAway = float.MaxValue;
                        // Takes the clear bearing nearest the target's bearing, and on a tie
                        // within 0.5 degrees the larger one. With the target 40 degrees off, 30
                        // (10 away) beats 55 (15 away). Dead ahead, 30 beats -30.
                        foreach (float turn in AvoidTurns)
                        {
                            if (WayFouled(ship, turn, LookAhead))
                                continue;
                            float away = Mathf.Abs(Mathf.DeltaAngle(turn, off));
                            if (away < bestAway - 0.5f || Mathf.Abs(away - bestAway) <= 0.5f && turn > best)
                            {
                                bestAway = away;
                                best = turn;
                            }
                        }
                        // Counts only shallows dead ahead, not rocks or ships.
                        if (DepthAlong(ship, 0f, LookAhead) < SafeDepth)
                            InShallows.Add(ship);
                        else
                            InShallows.Remove(ship);
                        AvoidTurn[ship] = best;
                    }
                    else
                    {
                        InShallows.Remove(ship);
                        AvoidTurn.Remove(ship);
                    }
                }
                if (AvoidTurn.TryGetValue(ship, out float avoid))
                {
                    if (float.IsNaN(avoid))
                    {
                        rudder = 0f;
                        float here = WaterDepth(ship.transform.position);
                        // Reverses only when shallow ahead and astern is at least the larger of
                        // AgroundDepth and the depth here less 0.2. At 2.0 m here, that needs 1.8
                        // m astern; otherwise it stops.
                        wanted = DepthAlong(ship, 0f, LookAhead) < SafeDepth &&
                            DepthAlong(ship, 180f, LookAhead) >= Mathf.Max(AgroundDepth, here - 0.2f)
                            ? Ship.Speed.Back
                            : Ship.Speed.Stop;
                    }
                    else
                    {
                        // Every listed bearing is 30 degrees or more, so this always clamps to
                        // full rudder toward that side.
                        rudder = Mathf.Clamp(avoid / 20f, -1f, 1f);
                        wanted = Ship.Speed.Slow;
                    }
                    overridden = true;
                }
            }

            float gear = 0f;
            bool answered;
            // A step is answered once m_speed has left the speed it was sent from, or once two
            // seconds have passed without that.
            if (ShiftedFrom.TryGetValue(ship, out Ship.Speed shiftedFrom) && current == shiftedFrom)
                answered = Time.time >= (ShiftGiveUp.TryGetValue(ship, out float giveUp) ? giveUp : 0f);
            else
                answered = true;
            if (answered)
            {
                ShiftedFrom.Remove(ship);
                ShiftGiveUp.Remove(ship);
                if (!NextShift.TryGetValue(ship, out float shiftAt) || Time.time >= shiftAt)
                {
                    // Slow is the default. Priority goes to an override, then a stop request, then
                    // Half under good wind far from a near-on-course target, then a coast near the
                    // target.
                    Ship.Speed goal = Ship.Speed.Slow;
                    if (overridden)
                        goal = wanted;
                    else if (stop)
                        goal = Ship.Speed.Stop;
                    else if (offAbs < 20f && distance > SailBeyond && EnvMan.instance != null &&
                        EnvMan.instance.GetWindIntensity() > 0.2f && ship.GetWindAngleFactor() > 0.45f)
                        goal = Ship.Speed.Half;
                    else if (distance < CoastWithin && ship.m_body != null &&
                        ship.m_body.linearVelocity.magnitude > CoastAbove)
                        goal = Ship.Speed.Stop;

                    if (current != goal)
                    {
                        // Moves one step per shift toward the goal by RankOf. Each step waits at
                        // least 0.5 s and until it is answered, so Stop to Half takes two steps.
                        gear = RankOf(goal) > RankOf(current) ? 1f : -1f;
                        if (gear < 0f && current == Ship.Speed.Stop && goal != Ship.Speed.Back)
                            gear = 0f;
                        if (gear != 0f)
                        {
                            NextShift[ship] = Time.time + 0.5f;
                            ShiftedFrom[ship] = current;
                            ShiftGiveUp[ship] = Time.time + 2f;
                        }
                    }
                }
            }

            ReportHelm(ship, distance, off, rudder, turning);
            // When a gear step is sent, it goes in one call and the rudder is resent with gear
            // zero, so the step lasts a single call.
            ship.ApplyControlls(new Vector3(rudder, 0f, gear));
            if (gear != 0f)
                ship.ApplyControlls(new Vector3(rudder, 0f, 0f));
            return distance;
        }

        /// <summary>
        /// Orders speeds for stepping. Every speed not listed ranks above Half.
        /// </summary>
        private static int RankOf(Ship.Speed speed)
        {
            switch (speed)
            {
                case Ship.Speed.Back:
                    return 0;
                case Ship.Speed.Stop:
                    return 1;
                case Ship.Speed.Slow:
                    return 2;
                case Ship.Speed.Half:
                    return 3;
                default:
                    return 4;
            }
        }

        /// <summary>
        /// Nearest point on any enabled, non-trigger collider of the ship to from. It falls back to
        /// the ship's position if there is none, and to from for no ship.
        /// </summary>
        internal static Vector3 ClosestHull(Ship ship, Vector3 from)
        {
            if (ship == null)
                return from;
            Vector3 closest = ship.transform.position;
            float nearest = float.MaxValue;
            foreach (Collider collider in ship.GetComponentsInChildren<Collider>())
            {
                if (collider == null || collider.isTrigger || !collider.enabled)
                    continue;
                Vector3 point = SettlerController.SurfacePoint(collider, from);
                float distance = Vector3.Distance(from, point);
                if (distance < nearest)
                {
                    nearest = distance;
                    closest = point;
                }
            }
            return closest;
        }

        /// <summary>
        /// The first call only arms a five-second timer and notes the position. Later calls log
        /// every five seconds, with the way made since the last report and who owns the hull's
        /// network view.
        /// </summary>
        private static void ReportHelm(Ship ship, float distance, float off, float rudder, float turning)
        {
            if (!NextHelmReport.TryGetValue(ship, out float at))
            {
                NextHelmReport[ship] = Time.time + 5f;
                LastSeenAt[ship] = ship.transform.position;
                return;
            }
            if (Time.time < at)
                return;

            float made = LastSeenAt.TryGetValue(ship, out Vector3 was)
                ? Utils.DistanceXZ(was, ship.transform.position)
                : 0f;
            NextHelmReport[ship] = Time.time + 5f;
            LastSeenAt[ship] = ship.transform.position;

            var helmsman = HelmsmanOf(ship);
            float wind = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0f;
            var nview = ship.m_nview;
            string holder = nview == null || !nview.IsValid() ? "no view"
                : nview.IsOwner() ? "ours" : $"peer {nview.GetZDO().GetOwner()}";
            Diagnostics.Log($"Innangard[helm]: {(helmsman != null ? helmsman.PanelName : "?")} {distance:0.0}m off the mark, " +
                $"{off:0}deg off the bow, rudder {rudder:0.00}, coming round {turning:0.0}deg/s, gear {ship.m_speed}, " +
                $"wind {wind:0.00} at factor {ship.GetWindAngleFactor():0.00}, " +
                $"made {made:0.0}m in the last 5s, water {WaterDepth(ship.transform.position):0.0}m deep, " +
                $"hull held by {holder}");
        }

        #endregion

        #region Helm table

        /// <summary>
        /// Replaces any earlier helmsman. The forces are scaled only once per ship.
        /// </summary>
        internal static void Take(Ship ship, SettlerController settler)
        {
            if (ship == null || settler == null)
                return;
            Helms[ship] = settler;
            Quicken(ship);
        }

        private static void Quicken(Ship ship)
        {
            // Boost is 2 when the setting is absent. A boost of 2 turns a steer force of 0.5 into
            // 1.0, and a boost of about 1 or less leaves the rig untouched.
            float boost = InnConfig.HelmedShipBoost != null ? InnConfig.HelmedShipBoost.Value : 2f;
            if (StockRig.ContainsKey(ship) || boost <= 1.001f)
                return;
            // Stock values are stored in this order, and Slacken reads them back by index.
            StockRig[ship] = new[] { ship.m_backwardForce, ship.m_sailForceFactor, ship.m_stearForce, ship.m_rudderSpeed };
            ship.m_backwardForce *= boost;
            ship.m_sailForceFactor *= boost;
            ship.m_stearForce *= boost;
            ship.m_rudderSpeed *= boost;
        }

        private static void Slacken(Ship ship)
        {
            if (ship != null && StockRig.TryGetValue(ship, out float[] stock))
            {
                ship.m_backwardForce = stock[0];
                ship.m_sailForceFactor = stock[1];
                ship.m_stearForce = stock[2];
                ship.m_rudderSpeed = stock[3];
            }
            StockRig.Remove(ship);
        }

        /// <summary>
        /// Clears the helm and most per-ship state, restoring stock forces. The grounding tally and
        /// last shove time are kept.
        /// </summary>
        internal static void Release(Ship ship)
        {
            if (ship == null)
                return;
            Helms.Remove(ship);
            NextShift.Remove(ship);
            Slacken(ship);
            Steering.Remove(ship);
            Shallowest.Remove(ship);
            ShiftedFrom.Remove(ship);
            ShiftGiveUp.Remove(ship);
            WasAt.Remove(ship);
            NextFix.Remove(ship);
            StuckSince.Remove(ship);
            BackingUntil.Remove(ship);
            InShallows.Remove(ship);
            NextScan.Remove(ship);
            AvoidTurn.Remove(ship);
            LastSeenAt.Remove(ship);
            NextHelmReport.Remove(ship);
            LastHeading.Remove(ship);
            LastHeadingAt.Remove(ship);
        }

        internal static bool HeldBy(Ship ship, SettlerController settler) =>
            ship != null && Helms.TryGetValue(ship, out SettlerController held) && held == settler;

        /// <summary>
        /// An invalid or destroyed helmsman is dropped on the spot and the ship's forces restored,
        /// so it returns null.
        /// </summary>
        internal static SettlerController HelmsmanOf(Ship ship)
        {
            if (ship == null || !Helms.TryGetValue(ship, out SettlerController helmsman))
                return null;
            if (helmsman == null || !helmsman.IsValidSettler)
            {
                Slacken(ship);
                Helms.Remove(ship);
                return null;
            }
            return helmsman;
        }

        /// <summary>
        /// Finds helms whose ship or settler is gone or invalid, then restores their forces and
        /// clears their helm and gear state.
        /// </summary>
        private static void Sweep()
        {
            Stale.Clear();
            foreach (KeyValuePair<Ship, SettlerController> helm in Helms)
            {
                if (helm.Key == null || helm.Value == null || !helm.Value.IsValidSettler)
                    Stale.Add(helm.Key);
            }
            foreach (Ship ship in Stale)
            {
                Slacken(ship);
                Helms.Remove(ship);
                NextShift.Remove(ship);
                ShiftedFrom.Remove(ship);
                ShiftGiveUp.Remove(ship);
            }
        }

        /// <summary>
        /// Limits Sweep to once every two seconds however often it is called.
        /// </summary>
        internal static void Tick()
        {
            if (Time.time < _nextSweep)
                return;
            _nextSweep = Time.time + 2f;
            Sweep();
        }

        // The crew a ship is sailed with: its players, and a settler at the helm.
        internal static int EffectiveCrew(Ship ship)
        {
            // Goes through HelmsmanOf, so a settler no longer valid stops counting at once.
            int crew = ship != null && ship.m_players != null ? ship.m_players.Count : 0;
            if (HelmsmanOf(ship) != null)
                crew++;
            return crew;
        }

        #endregion

        #region Patches

        [HarmonyPatch(typeof(Ship), "HaveControllingPlayer")]
        private static class ControllingPlayerPatch
        {
            /// <summary>
            /// Reports a controlling player whenever a valid settler holds the helm, even with none
            /// aboard.
            /// </summary>
            private static void Postfix(Ship __instance, ref bool __result)
            {
                if (!__result && HelmsmanOf(__instance) != null)
                    __result = true;
            }
        }

        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        private static class CrewCountPatch
        {
            /// <summary>
            /// Replaces each load of m_players followed by its Count getter with a call to
            /// EffectiveCrew and a nop. The Ship already on the stack becomes the call's argument,
            /// and the call leaves an int just as Count did.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                FieldInfo players = AccessTools.Field(typeof(Ship), "m_players");
                MethodInfo count = AccessTools.PropertyGetter(typeof(List<Player>), "Count");
                MethodInfo crew = AccessTools.Method(typeof(ShipHelm), "EffectiveCrew");
                var codes = new List<CodeInstruction>(instructions);
                int replaced = 0;
                for (int i = 0; i < codes.Count - 1; i++)
                {
                    if (codes[i].LoadsField(players) && codes[i + 1].Calls(count))
                    {
                        // Labels move to the new call so branches that landed on the field load
                        // still land on the replacement.
                        codes[i] = new CodeInstruction(OpCodes.Call, crew).MoveLabelsFrom(codes[i]);
                        codes[i + 1] = new CodeInstruction(OpCodes.Nop);
                        replaced++;
                    }
                }
                // With nothing replaced, the ship ignores the helmsman as crew, and a warning is
                // logged.
                if (replaced == 0)
                    Jotunn.Logger.LogWarning("Innangard[helm]: Ship.CustomFixedUpdate no longer reads m_players.Count the way it used to; settlers cannot sail until this is updated.");
                return codes;
            }
        }

        // A settler riding a ship takes no impact damage from it, nor deals any to it.
        [HarmonyPatch(typeof(ImpactEffect), "OnCollisionEnter")]
        private static class PassengerImpactPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(ImpactEffect __instance, Collision info)
            {
                // With no settlers at all, the original runs untouched.
                if (SettlerController.Instances.Count == 0 || __instance == null || info == null || info.collider == null)
                    return true;
                GameObject self = __instance.gameObject;
                GameObject other = info.collider.gameObject;
                // Returning false skips the original. Both ways are checked, since either side of
                // the collision may be the settler.
                return !IsRidingIt(self, other) && !IsRidingIt(other, self);
            }

            private static bool IsRidingIt(GameObject resident, GameObject vessel)
            {
                // True when the resident belongs to a settler that reports itself aboard the ship
                // the vessel belongs to.
                SettlerController settler = resident.GetComponentInParent<SettlerController>();
                if (settler == null)
                    return false;
                Ship ship = vessel.GetComponentInParent<Ship>();
                return ship != null && settler.IsAboard(ship);
            }
        }

        #endregion
    }
}
