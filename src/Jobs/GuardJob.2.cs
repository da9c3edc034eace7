/*
 * Runs a settler's guard duty: each Tick tries, in order, combat, arrow restock, a watch post,
 * alert defence, a settlement watch call, a patrol round and a fixed guard spot, and stops at the
 * first that claims the tick. The round is the settlement's patrol route, or a ring of points
 * about the home when fewer than two route posts are usable. Memo fields keep snapped navigation
 * points and rings until their source moves. A static Heading table, shared by every guard,
 * records the marker each one walks to, so guards of one home spread across posts.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Innangard.Jobs
{
    /// <summary>
    /// One instance holds one guard's patrol state: its place on the round, its direction, its
    /// timers and its memos. Only the Heading table is shared between instances.
    /// </summary>
    internal sealed class GuardJob : ISettlerJob
    {
        public SettlerRole Role { get { return SettlerRole.Guard; } }

        /// <summary>
        /// The fallback ring has six points 5.5 m from home, 60 degrees apart and starting at 45
        /// degrees. Its cache is rebuilt once home has moved more than 0.5 m.
        /// </summary>
        private const float WatchRingRadius = 5.5f;
        private const int WatchRingPoints = 6;
        private const float WatchRingOffsetDegrees = 45f;
        private const float RingHomeMoved = 0.5f;

        /// <summary>
        /// A guard counts as at a patrol post within 1.8 m. Within 3.5 m he also counts as there
        /// once his distance has stopped improving for 2 s.
        /// </summary>
        private const float PostArrivalDistance = 1.8f;
        private const float PostStandSeconds = 3f;
        // How long a watchman keeps going for a post before he gives the round up.
        private const float PostPatienceSeconds = 20f;
        private const float PostProgressStep = 0.5f;
        private const float PostNearEnoughDistance = 3.5f;
        private const float PostNearEnoughSeconds = 2f;
        private const float PatrolReportInterval = 10f;
        private const float GateSearchRadius = 45f;
        private const float GateReach = 3f;
        private const float RallyReach = 2.5f;
        private const float NavigationSnap = 2.25f;
        private const float GuardPostReach = 12f;
        /// <summary>
        /// Markers that move no more than 0.25 m reuse their cached snapped point.
        /// </summary>
        private const float MarkerMoved = 0.25f;

        /// <summary>
        /// This indexes whichever route WatchRoute returned last, and WalkTheRound wraps it when
        /// that route shrinks. _direction is +1 or -1 and sets which way round the guard walks.
        /// </summary>
        private int _patrolIndex;
        private int _direction = 1;
        private float _nextPatrolReport;
        /// <summary>
        /// Holds the time the path first reported blocked on the current leg; 0 means no trouble
        /// has been seen.
        /// </summary>
        private float _postTroubleSince;
        /// <summary>
        /// Holds the time the guard may leave his post; 0 means the stand has not started yet.
        /// </summary>
        private float _waitUntil;
        /// <summary>
        /// Holds the best distance to the patrol point so far and the time it was reached. A time
        /// of 0 means unset, so the next measurement starts the record afresh.
        /// </summary>
        private float _closestToPost;
        private float _closestToPostAt;

        /// <summary>
        /// Keyed by settler instance ID and shared across all guards. WalkTheRound updates an entry
        /// and only Exit removes it, so an entry keeps the last patrol marker that guard walked
        /// toward.
        /// </summary>
        private static readonly Dictionary<int, GuardHeading> Heading = new Dictionary<int, GuardHeading>();

        private int _resolvedPatrolIndex = -1;
        private Vector3 _resolvedMarker;
        private Vector3 _resolvedPatrolPoint;
        private bool _hasResolvedPatrolPoint;
        /// <summary>
        /// A null _watchRing forces FrithstoneRing to rebuild. _watchRingHome is the home the ring
        /// was built around.
        /// </summary>
        private List<Vector3> _watchRing;
        private Vector3 _watchRingHome;

        public void Enter(SettlerController s)
        {
            // The start post is random, and so is the direction, so guards entering together do
            // not walk in step.
            List<Vector3> route = WatchRoute(s);
            _patrolIndex = route.Count > 0 ? UnityEngine.Random.Range(0, route.Count) : 0;
            _direction = UnityEngine.Random.value < 0.5f ? 1 : -1;
            _waitUntil = 0f;
            InvalidatePatrolPoint();
        }

        public void Exit(SettlerController s)
        {
            InvalidatePatrolPoint();
            LeaveWatchPost(s);
            // Dropping this guard's heading stops other guards from avoiding the post he was bound
            // for.
            Heading.Remove(s.GetInstanceID());
        }

        private List<Vector3> WatchRoute(SettlerController s)
        {
            // The night filter builds a new list, so the settlement's own route list is never
            // changed.
            List<Vector3> posts = s.Watch.GuardPatrolRoute;
            // At night only the posts inside the settlement area are walked.
            List<Vector3> watch = posts;
            if (EnvMan.IsNight())
            {
                watch = new List<Vector3>(posts.Count);
                foreach (Vector3 post in posts)
                    if (s.InSettlementArea(post)) watch.Add(post);
            }
            // With two or more usable posts the route is used as is, and the ring cache is dropped
            // so it is rebuilt fresh if it is needed again.
            if (watch.Count >= 2)
            {
                _watchRing = null;
                return watch;
            }
            // Zero or one usable post falls back to the ring, plus that single post when there is
            // one.
            return RingWith(s, watch);
        }

        /// <summary>
        /// Callers pass at most one post here. The combined list is reused while its length still
        /// matches, its post has moved no more than 0.25 m, and the ring's first point is
        /// unchanged.
        /// </summary>
        private List<Vector3> RingWith(SettlerController s, List<Vector3> posts)
        {
            List<Vector3> ring = FrithstoneRing(s);
            if (posts.Count == 0) return ring;
            if (_ringWithPosts != null
                && _ringWithPosts.Count == ring.Count + posts.Count
                && Vector3.Distance(_ringWithPosts[ring.Count], posts[0]) <= MarkerMoved
                && _ringWithPosts[0] == ring[0]) return _ringWithPosts;
            _ringWithPosts = new List<Vector3>(ring.Count + posts.Count);
            _ringWithPosts.AddRange(ring);
            _ringWithPosts.AddRange(posts);
            return _ringWithPosts;
        }

        // The ring of patrol points around the settlement's home, kept only where the
        // spot is clear of built pieces.
        private List<Vector3> FrithstoneRing(SettlerController s)
        {
            // Each spot is dropped if a built piece stands on the straight line from home to it,
            // or crowds the spot itself.
            Vector3 centre = s.Home;
            if (_watchRing != null && Vector3.Distance(_watchRingHome, centre) <= RingHomeMoved)
                return _watchRing;
            _watchRingHome = centre;
            List<Vector3> wall = new List<Vector3>(WatchRingPoints);
            _watchRing = new List<Vector3>(WatchRingPoints);
            for (int i = 0; i < WatchRingPoints; i++)
            {
                // Sin gives x and cos gives z. For i = 0 the angle is 45 degrees, putting the spot
                // about 3.89 m east and 3.89 m north of home.
                float angle = (i * (360f / WatchRingPoints) + WatchRingOffsetDegrees) * Mathf.Deg2Rad;
                Vector3 spot = centre + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * WatchRingRadius;
                if (ZoneSystem.instance != null)
                    spot.y = ZoneSystem.instance.GetGroundHeight(spot);
                wall.Add(spot);
                if (!BuiltBetween(centre, spot) && !CrowdedByBuilding(spot))
                    _watchRing.Add(spot);
            }
            // Fewer than two clear spots cannot make a round, so all six are used even where
            // building blocks them. For example, with one clear spot the full ring is kept.
            if (_watchRing.Count < 2) _watchRing = wall;
            else if (_watchRing.Count < wall.Count)
                Diagnostics.Log("Innangard[guard]: " + s.PanelName + " left " + (wall.Count - _watchRing.Count)
                    + " of the Frithstone ring's " + wall.Count + " posts out - something built stands in the way of them");
            return _watchRing;
        }

        /// <summary>
        /// The line is tested at two heights, 0.4 m and 1 m, so both a low piece and a waist-high
        /// piece block the path.
        /// </summary>
        private static bool BuiltBetween(Vector3 home, Vector3 point)
        {
            return BuiltAlong(home, point, 0.4f)
                || BuiltAlong(home, point, 1f);
        }

        private static bool BuiltAlong(Vector3 home, Vector3 point, float height)
        {
            Vector3 from = home + Vector3.up * height;
            Vector3 to = point + Vector3.up * height;
            // Hits go into a shared 16-slot buffer, so no more than 16 are examined. Any hit on
            // the piece layer that does not belong to a Frithstone counts as building.
            int n = Physics.RaycastNonAlloc(
                from, (to - from).normalized, RingHits, (to - from).magnitude,
                RingBlockMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (RingHits[i].collider != null
                    && RingHits[i].collider.GetComponentInParent<Frithstone>() == null) return true;
            return false;
        }

        private static readonly int RingBlockMask = LayerMask.GetMask("piece");
        private static readonly RaycastHit[] RingHits = new RaycastHit[16];

        private static readonly Collider[] RingOverlaps = new Collider[16];
        /// <summary>
        /// Tests a sphere of PostClearance radius, centred 1.1 m above the point, for any
        /// non-Frithstone piece.
        /// </summary>
        private static bool CrowdedByBuilding(Vector3 point)
        {
            int n = Physics.OverlapSphereNonAlloc(
                point + Vector3.up * 1.1f, PostClearance,
                RingOverlaps, RingBlockMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (RingOverlaps[i] != null
                    && RingOverlaps[i].GetComponentInParent<Frithstone>() == null) return true;
            return false;
        }

        public void Tick(SettlerController s)
        {
            // While the guard has a hostile target, nothing else runs, including moving.
            if (s.Ai.HasHostileTarget())
            {
                s.SetStatus("$inn_doing_guarding");
                return; // combat first
            }
            s.SetStatus(s.FindWeapon() != null ? "$inn_doing_guarding"
                : (s.HasBowWithoutAmmo() ? "$inn_doing_need_arrows" : "$inn_doing_need_weapon"));

            // An empty quiver the residents can fill is a gap to close before the next walk
            if (s.TryRestockAmmo()) return;

            // Each step below returns true once it has taken charge of the guard for this tick.
            // Otherwise the next step runs.
            if (KeepWatchPost(s)) return;

            if (s.SettlementAlertActive && DefendInstead(s)) return;

            if (AnswerTheCall(s)) return;

            List<Vector3> watch = WatchRoute(s);
            // An empty route only happens when the ring is empty too, and then the guard stands at
            // his fixed guard position.
            if (watch.Count > 0)
            {
                WalkTheRound(s, watch);
            }
            else
            {
                StandGuard(s);
            }
        }

        // ------------------------------------------------------------------ watch posts

        private const float SamePostDistance = 4f;
        // ------------------------------------------------------------------ patrol
        // How long a watchman stands on a post, chosen afresh per post, so a round
        // does not read as a march at a fixed pace either.
        private const float PostStandMin = 2.5f, PostStandMax = 7f;
        // How likely a watchman is to change which way round he walks at a post, and
        // how likely to skip the next post and walk to the one after, when the route
        // is long enough for either to be meaningful.
        private const float TurnBackChance = 0.12f, SkipPostChance = 0.15f;
        /// <summary>
        /// Cache for RingWith's ring-plus-post list.
        /// </summary>
        private List<Vector3> _ringWithPosts;
        private const float PostClearance = 0.8f;
        private const float WatchPostArrival = 1.5f;
        // How long a watchman keeps trying to reach a post before deciding
        // he cannot and giving it up.
        private const float WatchPostPatience = 30f;
        /// <summary>
        /// A post the guard could not reach is skipped for 180 s. While he stands on a post he
        /// gains 1 work skill every 15 s.
        /// </summary>
        private const float WatchPostRetrySeconds = 180f;
        private const float WatchPostSkillEvery = 15f;

        private WatchPost _resolvedWatchPost;
        private Vector3 _resolvedWatchMarker;
        private Vector3 _resolvedWatchSpot;
        private float _watchClosest;
        private float _watchClosestAt;
        private float _nextWatchSkill;

        /// <summary>
        /// Returns true while the guard is walking to or standing on a watch post. It returns false
        /// when no post suits him or he has just given one up, and then Tick moves on to other
        /// duties in the same tick.
        /// </summary>
        private bool KeepWatchPost(SettlerController s)
        {
            WatchPost post = ChooseWatchPost(s);
            if (post == null)
            {
                LeaveWatchPost(s);
                return false;
            }

            if (s.Watch.WatchPostHeld != post)
            {
                // Switching posts releases the old one first, and the progress timer restarts for
                // the new one.
                LeaveWatchPost(s);
                s.Watch.WatchPostHeld = post;
                _watchClosestAt = 0f;
                Diagnostics.Log("Innangard[guard]: " + s.PanelName + " takes the watch post "
                    + s.DistanceTo3D(post.Position).ToString("0.0") + "m away");
            }
            // Take runs again on every tick the post is kept.
            post.Take(s);
            // The patrol memo and its progress timer are reset here, so the round restarts its
            // timing when the guard later returns to patrolling.
            InvalidatePatrolPoint();

            Vector3 spot = WatchSpot(s, post);
            s.Watch.WatchPostSpot = spot;
            // Arrival needs both nearness and a height difference of no more than 1.9 m. Otherwise
            // a guard beneath a raised post could count as standing on it.
            if (s.DistanceTo(spot) <= WatchPostArrival
                && Mathf.Abs(spot.y - s.transform.position.y) <= 1.9f)
            {
                if (!s.Watch.OnWatchPost)
                    Diagnostics.Log("Innangard[guard]: " + s.PanelName + " is up at its watch post");
                s.Watch.OnWatchPost = true;
                _watchClosestAt = 0f; // standing on it is progress made in full

                s.Hold();

                // The point faced lies on the line from home through the spot and beyond it, so
                // the guard looks outward.
                s.FaceTowards(spot + (spot - s.Home));

                s.SetStatus("$inn_status_on_watch");

                if (Time.time >= _nextWatchSkill)
                {
                    _nextWatchSkill = Time.time + WatchPostSkillEvery;
                    s.GainWorkSkill(1f);
                }
                return true;
            }

            s.Watch.OnWatchPost = false;
            float distance = s.DistanceTo3D(spot);
            // Progress means getting more than 0.5 m closer than the best distance so far. For
            // example, with a best of 10 m, 9.6 m is not progress but 9.4 m is, and it restarts
            // the 30 s clock.
            if (_watchClosestAt <= 0f || distance < _watchClosest - 0.5f)
            {
                _watchClosest = distance;
                _watchClosestAt = Time.time;
            }
            else if (Time.time - _watchClosestAt >= WatchPostPatience)
            {
                Diagnostics.Log("Innangard[guard]: " + s.PanelName
                    + " got no closer to its watch post for " + WatchPostPatience.ToString("0")
                    + "s (" + distance.ToString("0.0") + "m away, "
                    + (spot.y - s.transform.position.y).ToString("0.0") + "m above); leaving it for "
                    + WatchPostRetrySeconds.ToString("0") + "s. "
                    + "A post needs stairs or a ramp up to it - residents do not climb ladders");
                // This cooldown only stops the post being chosen as a new post; it is not removed
                // afterwards and is only overwritten by a later failure.
                _watchPostOutOfReachUntil[post] = Time.time + WatchPostRetrySeconds;
                LeaveWatchPost(s);
                s.Hold();
                return false;
            }

            // The third argument is passed as true only during a settlement alert.
            s.GoTo(spot, PostClearance, s.SettlementAlertActive, SettlerWork.TargetKind.PatrolPost);
            s.SetStatus("$inn_status_to_watch_post");
            return true;
        }

        private WatchPost ChooseWatchPost(SettlerController s)
        {
            // Only archers are sent to posts: guards with no weapon mode, no bow, or a bow without
            // ammo are skipped.
            if (WatchPost.Instances.Count == 0) return null;
            // A watchman who cannot shoot gains nothing from manning a post.
            if (s.CurrentWeaponMode == SettlerStrength.WeaponMode.None) return null;
            if (s.FindBow() == null || s.HasBowWithoutAmmo()) return null;

            Frithstone hearth = Frithstone.FindFor(s.Home, s.OwnerId);
            if (hearth == null) return null;
            List<WatchPost> ordered = WatchPost.PostsFor(hearth, s.transform.position);
            WatchPost held = s.Watch.WatchPostHeld;
            // A post already held is kept while it is still listed and free, even if it is under
            // an out-of-reach cooldown.
            if (held != null && ordered.Contains(held) && held.FreeFor(s)) return held; // stays on while it serves
            // Otherwise the first free post in the order PostsFor returns is taken, skipping any
            // still cooling down.
            foreach (WatchPost p in ordered)
            {
                if (!p.FreeFor(s)) continue;
                float doorUntil;
                if (_watchPostOutOfReachUntil.TryGetValue(p, out doorUntil)
                    && Time.time < doorUntil) continue;
                return p;
            }
            return null;
        }

        private void LeaveWatchPost(SettlerController s)
        {
            // This runs safely when nothing is held: the flags are cleared and the spot memo is
            // dropped either way.
            WatchPost post = s.Watch.WatchPostHeld;
            if (post != null)
            {
                post.Release(s);
                Diagnostics.Log("Innangard[guard]: " + s.PanelName + " leaves its watch post");
            }
            s.Watch.WatchPostHeld = null;
            s.Watch.OnWatchPost = false;
            _resolvedWatchPost = null;
        }

        // A standing place by a post, resolved once per post and marker position.
        private Vector3 WatchSpot(SettlerController s, WatchPost post)
        {
            // If no navigation point lies within 2.25 m of the post, the post's raw position is
            // used.
            if (_resolvedWatchPost == post
                && Vector3.Distance(_resolvedWatchMarker, post.Position) <= MarkerMoved) return _resolvedWatchSpot;
            _resolvedWatchPost = post;
            _resolvedWatchMarker = post.Position;
            Vector3 nav;
            _resolvedWatchSpot = s.Ai.TryFindNavigationPoint(post.Position, NavigationSnap, out nav) ? nav : post.Position;
            return _resolvedWatchSpot;
        }

        private const float WatchSpread = 4f;
        private Vector3 _watchCallAt;
        private Vector3 _watchPlace;
        private bool _hasWatchPlace;

        /// <summary>
        /// When there is a watch call for this home, the guard heads to a spot near it and holds
        /// there. If the path is blocked it returns false, so the tick falls through to the later
        /// duties.
        /// </summary>
        private bool AnswerTheCall(SettlerController s)
        {
            if (!SettlementWatchCall.TryGet(s.HomePosition, s.OwnerId, out Vector3 at))
                return false;

            InvalidatePatrolPoint();
            at = WatchPlaceFor(s, at);
            if (s.DistanceTo(at) > WatchSpread)
            {
                // The GoTo stops 3 m short. Within 4 m of the place the guard holds instead of
                // walking.
                s.GoTo(at, 3f, objectiveWorthWaiting: true, kind: SettlerWork.TargetKind.WorkTarget);
                if (s.Ai.PathBlocked) return false;
                s.SetStatus("$inn_status_answering_call");
            }
            else
            {
                s.Hold();
                s.SetStatus("$inn_status_watching_the_place");
            }
            return true;
        }

        private Vector3 WatchPlaceFor(SettlerController s, Vector3 call)
        {
            // The place picked around a call is kept until the call moves.
            if (_hasWatchPlace && Vector3.Distance(_watchCallAt, call) < 0.5f) return _watchPlace;
            // The place is a random point 4 m from the call, snapped to the navigation grid. If
            // snapping fails it falls back to the call itself, not the random point.
            _watchCallAt = call;
            _hasWatchPlace = true;
            float angle = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
            Vector3 spread = call + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * WatchSpread;
            _watchPlace = s.Ai.TryFindNavigationPoint(spread, NavigationSnap, out Vector3 nav) ? nav : call;
            return _watchPlace;
        }

        // During an alert: shut an open settlement gate first, otherwise hold the rally point.
        private bool DefendInstead(SettlerController s)
        {
            // An open settlement door within 45 m takes precedence over the rally point. The guard
            // walks there until within 3 m, then holds.
            if (s.Ai.TryFindOpenSettlementDoor(GateSearchRadius, out Vector3 gate))
            {
                InvalidatePatrolPoint();
                if (s.DistanceTo(gate) > GateReach)
                    s.GoTo(gate, 2.5f, objectiveWorthWaiting: true, kind: SettlerWork.TargetKind.Door);
                else s.Hold();
                s.SetStatus("$inn_status_shutting_gate");
                return true;
            }

            Vector3 rallyAt;
            // With no gate and no rally point, the guard returns false and goes on to the call,
            // patrol or guard spot.
            if (!SettlementThreatMap.TryFindRallyPoint(s, out rallyAt)) return false;

            InvalidatePatrolPoint();
            if (s.DistanceTo(rallyAt) > RallyReach)
            {
                s.GoTo(rallyAt, 2f, objectiveWorthWaiting: true, kind: SettlerWork.TargetKind.RallyPoint);
                s.SetStatus("$inn_status_holding_ground");
            }
            else
            {
                s.Hold();
                s.SetStatus("$inn_doing_guarding");
            }
            return true;
        }

        private void WalkTheRound(SettlerController s, List<Vector3> route)
        {
            // The route can shrink between ticks, for example when night drops posts outside the
            // area, so the index is wrapped. Tick only calls this with a non-empty route.
            _patrolIndex %= route.Count;
            Vector3 marker = route[_patrolIndex];
            ResolvePatrolPoint(s, marker);
            Vector3 armsLength = _resolvedPatrolPoint;

            // The heading is rewritten every tick of the round. Home is stored so other guards can
            // tell whether this guard belongs to their settlement.
            Heading[s.GetInstanceID()] = new GuardHeading { Post = marker, Home = s.Home, Who = s };

            float distance = s.DistanceTo(armsLength);
            if (_closestToPostAt <= 0f || distance < _closestToPost - 0.5f)
            {
                _closestToPost = distance;
                _closestToPostAt = Time.time;
            }

            // This lets a guard who is stuck a little outside 1.8 m still stand his post. For
            // example, at 3.0 m with no improvement for 2 s he counts as there.
            bool stoodAtPost = distance <= PostNearEnoughDistance
                && Time.time - _closestToPostAt >= PostNearEnoughSeconds;
            if (distance > PostArrivalDistance && !stoodAtPost)
            {
                WalkToPost(s, route, marker, armsLength, distance);
                return;
            }
            StandAtPost(s, route, armsLength);
        }

        private void WalkToPost(SettlerController s, List<Vector3> route, Vector3 marker, Vector3 post, float distance)
        {
            // The guard always moves toward the point first. If the guard then gives up below, the
            // Hold that follows takes over the movement.
            s.GoTo(post, 1.2f, kind: SettlerWork.TargetKind.PatrolPost);

            // The first give-up rule is 20 s with no progress, whether or not the path reports
            // being blocked.
            if (Time.time - _closestToPostAt >= PostPatienceSeconds)
            {
                if (ReportDue())
                    Diagnostics.Log("Innangard[guard]: " + s.PanelName + " got no closer to patrol post "
                        + (_patrolIndex + 1) + " of " + route.Count + " for " + PostPatienceSeconds.ToString("0") + "s "
                        + "(" + distance.ToString("0.0") + "m away, " + Utils.DistanceXZ(marker, post).ToString("0.00") + "m from its banner); moving on");
                s.Hold(); // no marching on the spot towards a post he is not getting anywhere near
                AdvancePatrol(s, route.Count);
                return;
            }

            // The second rule is 20 s of continuous path blockage. Any tick with a clear path
            // resets that clock.
            if (!s.Ai.PathBlocked)
            {
                _postTroubleSince = 0f;
                s.SetStatus("$inn_doing_patrolling");
                return;
            }
            if (_postTroubleSince <= 0f) _postTroubleSince = Time.time;
            if (Time.time - _postTroubleSince < PostPatienceSeconds)
            {
                s.SetStatus("$inn_doing_patrolling");
                return;
            }

            if (ReportDue())
                Diagnostics.Log("Innangard[guard]: " + s.PanelName + " gave up on patrol post "
                    + (_patrolIndex + 1) + " of " + route.Count + " after " + PostPatienceSeconds.ToString("0") + "s "
                    + "(" + s.DistanceTo(post).ToString("0.0") + "m away, " + Utils.DistanceXZ(marker, post).ToString("0.00") + "m from its banner)");
            s.Hold(); // no marching on the spot towards a post he is not getting anywhere near
            AdvancePatrol(s, route.Count);
        }

        private void StandAtPost(SettlerController s, List<Vector3> route, Vector3 post)
        {
            s.Hold();

            if (ReportDue())
                Diagnostics.Log("Innangard[guard]: " + s.PanelName + " is standing its round at post "
                    + (_patrolIndex + 1) + " of " + route.Count);

            // Looking about rather than standing square at the post
            s.FaceTowards(post + (post - s.Home));
            s.SetStatus("$inn_doing_guarding");

            // During an alert the guard does not linger, and moves on at once.
            if (s.SettlementAlertActive)
            {
                AdvancePatrol(s, route.Count);
                return;
            }
            // The first tick at the post picks a random stand of 2.5 to 7 s. Later ticks wait for
            // it to run out.
            if (_waitUntil <= 0f)
            {
                _waitUntil = Time.time + UnityEngine.Random.Range(PostStandMin, PostStandMax);
                return;
            }
            if (Time.time >= _waitUntil)
            {
                AdvancePatrol(s, route.Count);
            }
        }

        /// <summary>
        /// Used when the round is empty. The guard walks to his snapped guard position only when
        /// more than 12 m away, and holds if the path is blocked.
        /// </summary>
        private void StandGuard(SettlerController s)
        {
            InvalidatePatrolPoint();
            Vector3 guard = s.Watch.GuardPosition;
            if (s.Ai.TryFindNavigationPoint(guard, NavigationSnap, out Vector3 nav))
                guard = nav;
            if (s.DistanceTo(guard) > GuardPostReach)
            {
                s.GoTo(guard, 2f, objectiveWorthWaiting: true, kind: SettlerWork.TargetKind.WorkTarget);
                if (s.Ai.PathBlocked) s.Hold();
            }
            else s.Hold();
        }

        // --- the resolve memo -------------------------------------------------

        private void ResolvePatrolPoint(SettlerController s, Vector3 marker)
        {
            // The memo is keyed on both the index and the marker's position, so a new post or a
            // moved banner re-snaps the point.
            if (_hasResolvedPatrolPoint && _resolvedPatrolIndex == _patrolIndex
                && Vector3.Distance(_resolvedMarker, marker) <= MarkerMoved) return;
            _resolvedPatrolIndex = _patrolIndex;
            _resolvedMarker = marker;
            if (!s.Ai.TryFindNavigationPoint(marker, NavigationSnap, out _resolvedPatrolPoint))
            {
                _resolvedPatrolPoint = marker;
                // If snapping fails the guard walks to the marker itself, and the fallback is
                // logged for navigation diagnostics.
                Diagnostics.Navigation("Innangard[guard]: patrol point " + (_patrolIndex + 1)
                    + " uses its raw physical position");
            }
            _hasResolvedPatrolPoint = true;
        }

        /// <summary>
        /// One shared 10 s throttle covers this guard's patrol logs, so at most one of them appears
        /// in any 10 s.
        /// </summary>
        private bool ReportDue()
        {
            if (Time.time < _nextPatrolReport) return false;
            _nextPatrolReport = Time.time + PatrolReportInterval;
            return true;
        }

        /// <summary>
        /// Each change of post gives 1 work skill and clears the stand and blockage timers, so the
        /// next post starts fresh.
        /// </summary>
        private void AdvancePatrol(SettlerController s, int routeCount)
        {
            s.GainWorkSkill(1f);
            _waitUntil = 0f;
            _postTroubleSince = 0f;
            _patrolIndex = routeCount > 0 ? NextPost(s, routeCount) : 0;
            InvalidatePatrolPoint();
        }

        // The next post to go to from the one just held, skipping posts another guard
        // of the same settlement is already heading for.
        private int NextPost(SettlerController s, int routeCount)
        {
            // With two posts neither turning back nor skipping applies, so the guard simply
            // alternates. Turning needs three posts and skipping needs four.
            if (routeCount <= 1) return 0;
            if (routeCount > 2 && UnityEngine.Random.value < TurnBackChance)
                _direction = -_direction;
            int step = routeCount > 3 && UnityEngine.Random.value < SkipPostChance ? 2 : 1;
            int next = Wrap(_patrolIndex + _direction * step, routeCount);
            // The route is fetched again so its posts can be checked against other guards'
            // headings. If its length no longer matches, the step is taken unchecked.
            List<Vector3> taken = WatchRoute(s);
            if (taken.Count != routeCount || !TakenByAnother(s, taken[next])) return next;
            // The search widens one step at a time, trying the current direction before the
            // reverse, and adopts whichever direction finds a free post. For example, with 6
            // posts, index 2 and direction +1, if post 3 is taken it tries 3 again, then 1, then 4
            // and 0. If all are taken, the first choice is kept.
            for (int offset = 1; offset < routeCount; offset++)
                foreach (int way in new[] { _direction, -_direction })
                {
                    int candidate = Wrap(_patrolIndex + way * offset, routeCount);
                    if (candidate == _patrolIndex || TakenByAnother(s, taken[candidate])) continue;
                    _direction = way;
                    return candidate;
                }
            return next;
        }

        private static int Wrap(int index, int count)
        {
            // A double modulo keeps negative indexes in range, for example Wrap(-1, 6) = ((-1 % 6)
            // + 6) % 6 = 5.
            return ((index % count) + count) % count;
        }

        private static bool TakenByAnother(SettlerController s, Vector3 marker)
        {
            int self = s.GetInstanceID();
            Vector3 home = s.Home;
            foreach (KeyValuePair<int, GuardHeading> h in Heading)
            {
                // Entries are ignored for this guard himself, for settlers no longer valid, and
                // for settlers no longer in the guard role.
                if (h.Key == self || h.Value.Who == null || !h.Value.Who.IsValidSettler) continue;
                if (h.Value.Who.Role != SettlerRole.Guard) continue;
                // Homes 1 m or more apart are treated as different settlements.
                if (Vector3.Distance(h.Value.Home, home) >= 1f) continue;
                // Markers closer than 4 m count as the same post.
                if (Vector3.Distance(h.Value.Post, marker) < SamePostDistance) return true;
            }
            return false;
        }

        private struct GuardHeading
        {
            internal Vector3 Post;
            internal Vector3 Home;
            internal SettlerController Who;
        }

        private void InvalidatePatrolPoint()
        {
            _resolvedPatrolIndex = -1;
            _resolvedMarker = default;
            _resolvedPatrolPoint = default;
            _hasResolvedPatrolPoint = false;
            // Clearing this time marks the progress record unset, so the next patrol measurement
            // starts a new best distance and patience clock.
            _closestToPostAt = 0f;
        }
        /// <summary>
        /// Per guard, this maps each watch post to the time until which it is skipped as out of
        /// reach.
        /// </summary>
        private readonly Dictionary<WatchPost, float> _watchPostOutOfReachUntil =
            new Dictionary<WatchPost, float>();
    }
}
