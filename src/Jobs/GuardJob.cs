using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Jobs
{
    // Walks the round of what a guard can actually defend: the posts of its home's guard
    // patrol route, or - with fewer than two posts - a short ring of its own around the
    // Frithstone. Each time it reaches a post it stands there a few seconds, then moves on;
    // now and then it turns back or skips a post so the round is not always walked the same
    // way. Hostile targets keep their combat override, and a live settlement alert breaks the
    // round off to the gate or the rally point.
    internal sealed class GuardJob : ISettlerJob
    {
        private int _patrolIndex;
        private int _direction = 1; // +1 the way the round index climbs, -1 the way it came
        private float _nextPatrolReport;
        private float _postTroubleSince;
        private float _waitUntil;
        private float _closestToPost;
        private float _closestToPostAt;

        // Cached against marker/index so a stuck path does not re-snap the point every frame.
        private int _resolvedPatrolIndex;
        private Vector3 _resolvedMarker;
        private Vector3 _resolvedPatrolPoint;
        private bool _hasResolvedPatrolPoint;

        // The short fallback round around the Frithstone, held between calls until the
        // home moves, so the ground heights are not re-derived on every call.
        private List<Vector3> _watchRing;
        private Vector3 _watchRingHome;

        /// <summary>
        /// Six posts 60 degrees apart, offset by 45 degrees, sit at bearings 45, 105, 165, 225, 285
        /// and 345. Neighbours are 5.5 m apart, since the chord of 60 degrees equals the radius.
        /// </summary>
        private const float WatchRingRadius = 5.5f;
        private const int WatchRingPoints = 6;

        // Turns the ring so its posts sit between the compass points rather than on them.
        private const float WatchRingOffsetDegrees = 45f;

        private const float RingHomeMoved = 0.5f;

        // How close a guard brings its own body to each post - close enough to read as
        // standing at the post, with clear ground left between it and the marker.
        private const float PostArrivalDistance = 1.8f;

        private const float PostStandSeconds = 3f;

        // How long a guard may walk without getting closer to its post, or stay blocked on the
        // way there, before it gives the post up and moves on.
        private const float PostPatienceSeconds = 20f;
        private const float PostProgressStep = 0.5f;

        // Two guards of one home whose posts lie this close count as sharing one post.
        private const float SamePostDistance = 4f;

        // A guard that has got this close and made no progress for this long counts as having
        // reached its post, so the patrol never just stops for good.
        private const float PostNearEnoughDistance = 3.5f;
        private const float PostNearEnoughSeconds = 2f;

        // How long a guard stands at a post before moving on.
        private const float PostStandMin = 2.5f;
        private const float PostStandMax = 7f;

        private const float PatrolReportInterval = 10f;

        private const float GateSearchRadius = 45f;
        private const float GateReach = 3f;
        private const float RallyReach = 2.5f;
        private const float NavigationSnap = 2.25f;
        private const float GuardPostReach = 12f;
        private const float MarkerMoved = 0.25f;

        // Each guard's current post, so two guards of one home do not walk to the same one.
        private struct GuardHeading
        {
            public Vector3 Post;
            public Vector3 Home;
            public SettlerController Who;
        }

        private static readonly Dictionary<int, GuardHeading> Heading = new Dictionary<int, GuardHeading>();

        // Chance to turn round at a post, and to jump two posts the way it was going -
        // so nothing walks round the same way every time.
        private const float TurnBackChance = 0.12f;
        private const float SkipPostChance = 0.15f;

        private List<Vector3> _ringWithPosts;

        private const float PostClearance = 0.8f;
        private const float WatchPostArrival = 1.5f;
        private const float WatchPostPatience = 30f;
        private const float WatchPostRetrySeconds = 180f;
        private const float WatchPostSkillEvery = 15f;

        private WatchPost _resolvedWatchPost;
        private Vector3 _resolvedWatchMarker;
        private Vector3 _resolvedWatchSpot;

        // Watch posts this guard could not reach, and when it may try each again.
        private readonly Dictionary<WatchPost, float> _watchPostOutOfReachUntil = new Dictionary<WatchPost, float>();

        public SettlerRole Role => SettlerRole.Guard;

        public void Enter(SettlerController s)
        {
            var route = WatchRoute(s);
            // A random start post and direction keep guards of one home from walking the round in
            // step.
            _patrolIndex = route.Count > 0 ? Random.Range(0, route.Count) : 0;
            _direction = Random.value < 0.5f ? 1 : -1;
            _waitUntil = 0f;
            InvalidatePatrolPoint();
        }

        public void Exit(SettlerController s)
        {
            InvalidatePatrolPoint();
            LeaveWatchPost(s);
            // Removing the entry stops other guards from avoiding a post this guard no longer
            // walks to.
            Heading.Remove(s.GetInstanceID());
        }

        // The round this guard walks: the home's guard patrol route.
        private List<Vector3> WatchRoute(SettlerController s)
        {
            var posts = s.Watch.GuardPatrolRoute;

            // At night only the posts inside the settlement area count.
            var route = posts;
            // At night, posts outside the settlement area drop out. This can push the route below
            // two and onto the ring.
            if (EnvMan.IsNight())
            {
                route = new List<Vector3>(posts.Count);
                foreach (var post in posts)
                {
                    if (s.InSettlementArea(post))
                    {
                        route.Add(post);
                    }
                }
            }

            if (route.Count >= 2)
            {
                // Dropping the ring once a real route exists means it is rebuilt, with fresh
                // building checks, the next time the route falls below two posts.
                _watchRing = null;
                return route;
            }

            // Fewer than two posts make no round: walk the Frithstone ring, with any post left added to it.
            return RingWith(s, route);
        }

        private List<Vector3> RingWith(SettlerController s, List<Vector3> posts)
        {
            var ring = FrithstoneRing(s);
            if (posts.Count == 0)
            {
                return ring;
            }

            if (_ringWithPosts != null && _ringWithPosts.Count == ring.Count + posts.Count &&
                Vector3.Distance(_ringWithPosts[ring.Count], posts[0]) <= MarkerMoved &&
                _ringWithPosts[0] == ring[0])
            {
                return _ringWithPosts;
            }

            _ringWithPosts = new List<Vector3>(ring.Count + posts.Count);
            _ringWithPosts.AddRange(ring);
            _ringWithPosts.AddRange(posts);
            return _ringWithPosts;
        }

        // WatchRingPoints posts on a ring around the home. A post with something built between
        // it and the home, or standing on it, is left out; if fewer than two are left, the whole
        // ring is walked anyway.
        private List<Vector3> FrithstoneRing(SettlerController s)
        {
            var home = s.Home;
            if (_watchRing != null && Vector3.Distance(_watchRingHome, home) <= RingHomeMoved)
            {
                return _watchRing;
            }

            _watchRingHome = home;
            var all = new List<Vector3>(WatchRingPoints);
            _watchRing = new List<Vector3>(WatchRingPoints);
            for (var i = 0; i < WatchRingPoints; i++)
            {
                // Sin goes on x and Cos on z, so bearing 0 points along +z. For example, i = 1
                // gives 60 + 45 = 105 degrees.
                var bearing = (i * (360f / WatchRingPoints) + WatchRingOffsetDegrees) * Mathf.Deg2Rad;
                var post = home + new Vector3(Mathf.Sin(bearing), 0f, Mathf.Cos(bearing)) * WatchRingRadius;
                if (ZoneSystem.instance != null)
                {
                    post.y = ZoneSystem.instance.GetGroundHeight(post);
                }

                all.Add(post);
                if (!BuiltBetween(home, post) && !CrowdedByBuilding(post))
                {
                    _watchRing.Add(post);
                }
            }

            // A round needs at least two posts. If building leaves fewer clear, all six are kept
            // rather than none.
            if (_watchRing.Count < 2)
            {
                _watchRing = all;
            }
            else if (_watchRing.Count < all.Count)
            {
                Diagnostics.Log($"Innangard[guard]: {s.PanelName} left {all.Count - _watchRing.Count} " +
                                $"of the Frithstone ring's {all.Count} posts out - something built " +
                                "stands in the way of them");
            }

            return _watchRing;
        }

        // A post behind a wall is as bad as one in it, so the line from the home to the post is
        // checked at two heights for any building piece other than the Frithstone itself.
        private static readonly int RingBlockMask = LayerMask.GetMask("piece");
        private static readonly RaycastHit[] RingHits = new RaycastHit[16];

        private static bool BuiltBetween(Vector3 home, Vector3 point)
        {
            return BuiltAlong(home, point, 0.4f) || BuiltAlong(home, point, 1f);
        }

        private static bool BuiltAlong(Vector3 home, Vector3 point, float height)
        {
            var from = home + Vector3.up * height;
            var to = point + Vector3.up * height;
            var delta = to - from;
            var hitCount = Physics.RaycastNonAlloc(
                from, delta.normalized, RingHits, delta.magnitude, RingBlockMask, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < hitCount; i++)
            {
                // The hits come back in no set order, so every hit is checked. Any piece that is
                // not part of the Frithstone blocks the post.
                if (RingHits[i].collider != null && RingHits[i].collider.GetComponentInParent<Frithstone>() == null)
                {
                    return true;
                }
            }

            return false;
        }

        // Reject any post with a piece of anything but the Frithstone already at the spot.
        private static readonly Collider[] RingOverlaps = new Collider[16];

        private static bool CrowdedByBuilding(Vector3 point)
        {
            // The sphere sits 1.1 m up with a 0.8 m radius, so it tests from 0.3 m to 1.9 m above
            // the post's ground point.
            var count = Physics.OverlapSphereNonAlloc(
                point + Vector3.up * 1.1f, PostClearance, RingOverlaps, RingBlockMask,
                QueryTriggerInteraction.Ignore);
            for (var i = 0; i < count; i++)
            {
                if (RingOverlaps[i] != null && RingOverlaps[i].GetComponentInParent<Frithstone>() == null)
                {
                    return true;
                }
            }

            return false;
        }

        public void Tick(SettlerController s)
        {
            // Only the status is set. Returning here leaves movement to the combat AI while a
            // hostile target is held.
            if (s.Ai.HasHostileTarget())
            {
                s.SetStatus("$inn_doing_guarding");
                return;
            }

            s.SetStatus(s.FindWeapon() != null ? "$inn_doing_guarding" :
                s.HasBowWithoutAmmo() ? "$inn_doing_need_arrows" : "$inn_doing_need_weapon");

            // Restocking comes before the watch post, because ChooseWatchPost turns away a bow
            // without ammo.
            if (s.TryRestockAmmo())
            {
                return;
            }

            // The watch post is checked before the alert, so an archer already keeping watch stays
            // up there through an alert.
            if (KeepWatchPost(s))
            {
                return;
            }

            // A live settlement alert sends the guard to shut an open gate or to the rally point.
            if (s.SettlementAlertActive && DefendInstead(s))
            {
                return;
            }

            if (AnswerTheCall(s))
            {
                return;
            }

            var route = WatchRoute(s);
            if (route.Count > 0)
            {
                WalkTheRound(s, route);
            }
            else
            {
                StandGuard(s);
            }
        }

        // A guard with a bow keeps watch from a watch post of its own block instead of walking
        // the round. Returns false when there is no post for it, or it could not reach one, in
        // which case the ordinary round below takes over.
        private bool KeepWatchPost(SettlerController s)
        {
            var post = ChooseWatchPost(s);
            if (post == null)
            {
                LeaveWatchPost(s);
                return false;
            }

            if (s.Watch.WatchPostHeld != post)
            {
                LeaveWatchPost(s);
                s.Watch.WatchPostHeld = post;
                // Progress tracking restarts for a newly taken post, so the old post's timer
                // cannot expire it.
                _watchClosestAt = 0f;
                Diagnostics.Log($"Innangard[guard]: {s.PanelName} takes the watch post " +
                                $"{s.DistanceTo3D(post.Position):0.0}m away");
            }

            post.Take(s); // re-taken each frame
            // The round resumes later with a fresh snap and a fresh progress record, not one left
            // from before the post.
            InvalidatePatrolPoint();
            var spot = WatchSpot(s, post);
            s.Watch.WatchPostSpot = spot;
            if (s.DistanceTo(spot) <= WatchPostArrival
                && Mathf.Abs(spot.y - s.transform.position.y) <= 1.9f)
            {
                if (!s.Watch.OnWatchPost)
                {
                    Diagnostics.Log($"Innangard[guard]: {s.PanelName} is up at its watch post");
                    s.Cues.Line(SettlerRole.Guard, "up at the watch post");
                }

                s.Watch.OnWatchPost = true;
                _watchClosestAt = 0f;
                s.Hold();

                // Look outward from the home over the post.
                ScanFrom(s, spot - s.Home);
                s.SetStatus("$inn_status_on_watch");

                // Standing watch is still service: one skill point every 15s.
                if (Time.time >= _nextWatchSkill)
                {
                    _nextWatchSkill = Time.time + WatchPostSkillEvery;
                    s.GainWorkSkill(1f);
                }

                return true;
            }

            // Walking to the post: not standing on it until it is reached.
            s.Watch.OnWatchPost = false;

            var distance = s.DistanceTo3D(spot);
            if (_watchClosestAt <= 0f || distance < _watchClosest - 0.5f)
            {
                _watchClosest = distance;
                _watchClosestAt = Time.time;
            }
            else if (Time.time - _watchClosestAt >= WatchPostPatience)
            {
                // No closer to the post for too long: a post it cannot reach. Left alone for a
                // while before it is tried again.
                Diagnostics.Log($"Innangard[guard]: {s.PanelName} got no closer to its watch post " +
                                $"for {WatchPostPatience:0}s " +
                                $"({distance:0.0}m away, {spot.y - s.transform.position.y:0.0}m above); leaving it for {WatchPostRetrySeconds:0}s. " +
                                "A post needs stairs or a ramp up to it - residents do not climb ladders");
                // One entry per post, and a later failure overwrites the earlier retry time.
                _watchPostOutOfReachUntil[post] = Time.time + WatchPostRetrySeconds;
                LeaveWatchPost(s);
                s.Hold();
                return false;
            }

            s.GoTo(spot, PostClearance, s.SettlementAlertActive, SettlerWork.TargetKind.PatrolPost);
            s.SetStatus("$inn_status_to_watch_post");
            return true;
        }

        private WatchPost ChooseWatchPost(SettlerController s)
        {
            // No posts anywhere, or no bow able to fire from one: the round below is the fallback.
            if (WatchPost.Instances.Count == 0
                || s.CurrentWeaponMode == WeaponMode.Unarmed
                || s.FindBow() == null
                || s.HasBowWithoutAmmo())
            {
                return null;
            }

            // Only this block's own posts.
            var block = Frithstone.FindFor(s.Home, s.OwnerId);
            if (block == null)
            {
                return null;
            }

            var posts = WatchPost.PostsFor(block, s.transform.position);
            var held = s.Watch.WatchPostHeld;
            // Keeping the held post while it stays valid and free stops the guard from switching
            // posts whenever PostsFor returns a different first free one.
            if (held != null && posts.Contains(held) && held.FreeFor(s))
            {
                return held; // stay put on the post already held
            }

            foreach (var post in posts)
            {
                if (post.FreeFor(s))
                {
                    // A post found out of reach waits out its retry time.
                    if (!_watchPostOutOfReachUntil.TryGetValue(post, out var retryAt) || Time.time >= retryAt)
                    {
                        return post;
                    }
                }
            }

            return null;
        }

        private void LeaveWatchPost(SettlerController s)
        {
            var post = s.Watch.WatchPostHeld;
            if (post != null)
            {
                post.Release(s);
                Diagnostics.Log($"Innangard[guard]: {s.PanelName} leaves its watch post");
            }

            s.Watch.WatchPostHeld = null;
            s.Watch.OnWatchPost = false;
            // Clearing the resolved post forces the approach point to be snapped again the next
            // time any post is taken.
            _resolvedWatchPost = null; // a re-taken post re-resolves its approach point
        }

        private Vector3 WatchSpot(SettlerController s, WatchPost post)
        {
            // The snapped spot is reused while the same post's marker has moved no more than 0.25
            // m.
            if (_resolvedWatchPost == post && Vector3.Distance(_resolvedWatchMarker, post.Position) <= MarkerMoved)
            {
                return _resolvedWatchSpot;
            }

            _resolvedWatchPost = post;
            _resolvedWatchMarker = post.Position;
            // With no navigation point within 2.25 m, the raw post position is walked to.
            _resolvedWatchSpot = s.Ai.TryFindNavigationPoint(post.Position, NavigationSnap, out var resolved)
                ? resolved
                : post.Position;
            return _resolvedWatchSpot;
        }

        // A live watch call draws the guard to a place a few meters off the call point, where it
        // stands and looks out. A place it cannot find a path to leaves it to its round.
        private bool AnswerTheCall(SettlerController s)
        {
            if (!SettlementWatchCall.TryGet(s.HomePosition, s.OwnerId, out var call))
            {
                return false;
            }

            InvalidatePatrolPoint(); // a guard leaving the round must not ground its next one on a marker-cache hit

            var place = WatchPlaceFor(s, call);
            if (s.DistanceTo(place) > 4f)
            {
                // Stopping at 3 m leaves a metre inside the 4 m check above, so the guard does not
                // flip between walking and holding.
                s.GoTo(place, 3f, true, SettlerWork.TargetKind.WorkTarget);
                if (s.Ai.PathBlocked)
                {
                    // A blocked path returns false and the round takes over, but the guard stays
                    // marked as answering until the call ends.
                    return false;
                }

                s.SetStatus("$inn_status_answering_call");
                return true;
            }

            s.Hold();
            // Looks away from the call point. If the place fell back to the call point itself,
            // ScanFrom falls back to the settler's facing.
            ScanFrom(s, place - _watchCallAt);
            s.SetStatus("$inn_status_watching_the_place");
            return true;
        }

        // With no hostile target to face, the guard looks outward, within an arc either side.
        // The direction is re-rolled every few seconds.
        private const float ScanEveryLeast = 5f;
        private const float ScanEveryMost = 9f;
        private const float ScanHalfArc = 45f;

        private float _nextScanAt;
        private float _scanBearing;
        private float _nextScanLog;

        private void ScanFrom(SettlerController s, Vector3 outward)
        {
            outward.y = 0f;
            // 0.01 squared is about 0.1 m horizontal. Anything shorter gives no usable direction.
            if (outward.sqrMagnitude < 0.01f)
            {
                // No outward direction to speak of: face the way the settler faces.
                outward = s.transform.forward;
            }

            if (Time.time >= _nextScanAt)
            {
                // A new bearing every 5 to 9 seconds, up to 45 degrees either side of outward.
                _nextScanAt = Time.time + Random.Range(ScanEveryLeast, ScanEveryMost);
                _scanBearing = Random.Range(-ScanHalfArc, ScanHalfArc);
                if (Diagnostics.Enabled && Time.time >= _nextScanLog)
                {
                    _nextScanLog = Time.time + 60f;
                    Diagnostics.Log(
                        $"Innangard[work]: {s.PanelName} looks round from its post " +
                        $"({_scanBearing:+0;-0}deg off outward)");
                }
            }

            // A positive angle about the y axis turns clockwise seen from above. For example, +30
            // turns the gaze 30 degrees to the right of outward.
            var look = Quaternion.Euler(0f, _scanBearing, 0f) * outward.normalized;
            s.FaceTowards(s.Position + look * 10f);
        }

        private float _watchClosest;
        private float _watchClosestAt;
        private float _nextWatchSkill;

        // A place a few meters off the call point, decided once per call - picking it every
        // tick would draw a fresh one and walk the guard round in circles.
        private const float WatchSpread = 4f;

        private Vector3 _watchCallAt;
        private Vector3 _watchPlace;
        private bool _hasWatchPlace;

        private Vector3 WatchPlaceFor(SettlerController s, Vector3 call)
        {
            // The place is kept until the call point moves 0.5 m or more. Then a new one is drawn.
            if (_hasWatchPlace && Vector3.Distance(_watchCallAt, call) < 0.5f)
            {
                return _watchPlace;
            }

            _watchCallAt = call;
            _hasWatchPlace = true;

            var bearing = Random.Range(0f, 360f) * Mathf.Deg2Rad;
            var candidate = call + new Vector3(Mathf.Sin(bearing), 0f, Mathf.Cos(bearing)) * WatchSpread;
            // With no navigation point near the drawn spot, the guard goes to the call point
            // itself.
            _watchPlace = s.Ai.TryFindNavigationPoint(candidate, NavigationSnap, out var resolved)
                ? resolved
                : call;
            return _watchPlace;
        }

        private bool DefendInstead(SettlerController s)
        {
            // The nearest open door of the settlement first: go and shut it.
            if (s.Ai.TryFindOpenSettlementDoor(GateSearchRadius, out var gate))
            {
                InvalidatePatrolPoint();

                if (s.DistanceTo(gate) > GateReach)
                {
                    // The 2.5 m stop radius lies inside the 3 m reach, so an arriving guard then
                    // holds instead of walking again.
                    s.GoTo(gate, RallyReach, true, SettlerWork.TargetKind.Door);
                }
                else
                {
                    s.Hold();
                }

                s.SetStatus("$inn_status_shutting_gate");
                return true;
            }

            if (!SettlementThreatMap.TryFindRallyPoint(s, out var rally))
            {
                return false;
            }

            InvalidatePatrolPoint();
            if (s.DistanceTo(rally) > RallyReach)
            {
                // The 2 m stop radius lies inside the 2.5 m rally reach for the same reason.
                s.GoTo(rally, 2f, true, SettlerWork.TargetKind.RallyPoint);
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
            // The route can change length between ticks, for example with the night filter or the
            // ring fallback, so the index is brought back into range.
            _patrolIndex %= route.Count;
            var marker = route[_patrolIndex];

            ResolvePatrolPoint(s, marker);
            var patrol = _resolvedPatrolPoint;

            // Written every tick on the round and read by TakenByAnother in other guards. The map
            // is shared by all guards and cleared per guard in Exit.
            Heading[s.GetInstanceID()] = new GuardHeading { Post = marker, Home = s.Home, Who = s };
            var distance = s.DistanceTo(patrol);

            // A new closest distance is recorded only when it beats the old one by more than 0.5
            // m. From 10 m, reaching 9.6 m keeps the old time and 9.4 m starts a new one. Zero
            // means there is no record yet since the last invalidation.
            if (_closestToPostAt <= 0f || distance < _closestToPost - PostProgressStep)
            {
                _closestToPost = distance;
                _closestToPostAt = Time.time;
            }

            // Within 3.5 m with no such progress for 2 s counts as arrived. This way a post the
            // guard cannot stand right on still ends its walk.
            var stalled = distance <= PostNearEnoughDistance &&
                          Time.time - _closestToPostAt >= PostNearEnoughSeconds;

            if (distance > PostArrivalDistance && !stalled)
            {
                WalkToPost(s, route, marker, patrol, distance);
                return;
            }

            StandAtPost(s, route, patrol);
        }

        // On the way to a post. A guard that gets no closer for PostPatienceSeconds, or whose
        // path stays blocked that long, gives the post up and moves on to the next.
        private void WalkToPost(SettlerController s, List<Vector3> route, Vector3 marker, Vector3 patrol, float distance)
        {
            // The stop radius of 1.2 m lies inside the 1.8 m arrival distance, so reaching the
            // stop counts as arriving.
            s.GoTo(patrol, 1.2f, false, SettlerWork.TargetKind.PatrolPost);

            // Measured from the last real progress. WalkTheRound always sets the time before this,
            // so it is never zero here.
            if (Time.time - _closestToPostAt >= PostPatienceSeconds)
            {
                if (ReportDue())
                {
                    Diagnostics.Log($"Innangard[guard]: {s.PanelName} got no closer to patrol post {_patrolIndex + 1} " +
                                    $"of {route.Count} for {PostPatienceSeconds:0}s " +
                                    $"({distance:0.0}m away, "
                                    + $"{Utils.DistanceXZ(marker, patrol):0.00}m from its banner); moving on");
                }

                s.Hold();
                AdvancePatrol(s, route.Count);
                return;
            }

            if (!s.Ai.PathBlocked)
            {
                // The blocked timer restarts whenever the path clears, so only 20 s of blocking
                // without a break gives the post up.
                _postTroubleSince = 0f;
                s.SetStatus("$inn_doing_patrolling");
                return;
            }

            if (_postTroubleSince <= 0f)
            {
                _postTroubleSince = Time.time;
            }

            if (Time.time - _postTroubleSince < PostPatienceSeconds)
            {
                s.SetStatus("$inn_doing_patrolling");
                return;
            }

            if (ReportDue())
            {
                Diagnostics.Log($"Innangard[guard]: {s.PanelName} gave up on patrol post {_patrolIndex + 1} " +
                                $"of {route.Count} after {PostPatienceSeconds:0}s " +
                                $"({s.DistanceTo(patrol):0.0}m away, "
                                + $"{Utils.DistanceXZ(marker, patrol):0.00}m from its banner)");
            }

            s.Hold();
            AdvancePatrol(s, route.Count);
        }

        // At a post: stand between PostStandMin and PostStandMax seconds, then the next one.
        private void StandAtPost(SettlerController s, List<Vector3> route, Vector3 post)
        {
            s.Hold();

            if (ReportDue())
            {
                Diagnostics.Log($"Innangard[guard]: {s.PanelName} is standing its round at post " +
                                $"{_patrolIndex + 1} of {route.Count}");
            }

            ScanFrom(s, post - s.Home);
            s.SetStatus("$inn_doing_guarding");

            // A settlement alert breaks the round off instead of standing out the rest of it.
            if (s.SettlementAlertActive)
            {
                AdvancePatrol(s, route.Count);
                return;
            }

            // Zero means the stand has not begun. The first tick only starts the timer and the cue
            // line.
            if (_waitUntil <= 0f)
            {
                _waitUntil = Time.time + Random.Range(PostStandMin, PostStandMax);
                s.Cues.Line(SettlerRole.Guard, "a post on its round");
                return;
            }

            if (Time.time >= _waitUntil)
            {
                AdvancePatrol(s, route.Count);
            }
        }

        // With no round at all, the guard stands at its guard position and looks out.
        private void StandGuard(SettlerController s)
        {
            InvalidatePatrolPoint();
            var charge = s.Watch.GuardPosition;
            if (s.Ai.TryFindNavigationPoint(charge, NavigationSnap, out var resolved))
            {
                charge = resolved;
            }

            if (s.DistanceTo(charge) > GuardPostReach)
            {
                s.GoTo(charge, 2f, true, SettlerWork.TargetKind.WorkTarget);
                if (s.Ai.PathBlocked)
                {
                    s.Hold();
                }

                return;
            }

            s.Hold();
            ScanFrom(s, charge - s.Home);
        }

        private void ResolvePatrolPoint(SettlerController s, Vector3 marker)
        {
            if (_hasResolvedPatrolPoint && _resolvedPatrolIndex == _patrolIndex &&
                Vector3.Distance(_resolvedMarker, marker) <= MarkerMoved)
            {
                return;
            }

            _resolvedPatrolIndex = _patrolIndex;
            _resolvedMarker = marker;
            // The out value is overwritten even on failure, so it is set back to the marker.
            if (!s.Ai.TryFindNavigationPoint(marker, NavigationSnap, out _resolvedPatrolPoint))
            {
                _resolvedPatrolPoint = marker;
                Diagnostics.Navigation($"Innangard[guard]: patrol point {_patrolIndex + 1} " +
                                       "uses its raw physical position");
            }

            _hasResolvedPatrolPoint = true;
        }

        private bool ReportDue()
        {
            if (Time.time < _nextPatrolReport)
            {
                return false;
            }

            _nextPatrolReport = Time.time + PatrolReportInterval;
            return true;
        }

        private void AdvancePatrol(SettlerController s, int routeCount)
        {
            // A skill point comes with every advance, including a post given up or cut short by an
            // alert.
            s.GainWorkSkill(1f);
            _waitUntil = 0f;
            _postTroubleSince = 0f;
            _patrolIndex = routeCount > 0 ? NextPost(s, routeCount) : 0;
            InvalidatePatrolPoint();
        }

        private int NextPost(SettlerController s, int routeCount)
        {
            if (routeCount <= 1)
            {
                return 0;
            }

            // Longer routes may turn back; routes of four or more may skip a post.
            if (routeCount > 2 && Random.value < TurnBackChance)
            {
                _direction = -_direction;
            }

            // Skipping needs more than three posts, because on three posts a step of two the one
            // way is the same post as one step the other way.
            var step = routeCount > 3 && Random.value < SkipPostChance ? 2 : 1;
            var next = Wrap(_patrolIndex + _direction * step, routeCount);

            // The route is fetched again to check claims. If its length changed, for example at
            // nightfall, the planned post is taken without checking.
            var route = WatchRoute(s);
            if (route.Count != routeCount || !TakenByAnother(s, route[next]))
            {
                return next;
            }

            // The next post is already another guard's: take the nearest free post either way
            // round from here. Nobody free means the walk goes on as planned.
            for (var offset = 1; offset < routeCount; offset++)
            {
                // At each distance the current direction is tried first, so an even choice keeps
                // the guard walking the same way.
                foreach (var direction in new[] { _direction, -_direction })
                {
                    var candidate = Wrap(_patrolIndex + direction * offset, routeCount);
                    if (candidate != _patrolIndex && !TakenByAnother(s, route[candidate]))
                    {
                        _direction = direction;
                        return candidate;
                    }
                }
            }

            // Every other post is claimed, so the walk goes on as planned and two guards may share
            // a post.
            return next;
        }

        private static int Wrap(int index, int count)
        {
            // C#'s % keeps the sign of the left operand, so the count is added back before the
            // second %. Example with count 6: index -1 gives -1 % 6 = -1, then (-1 + 6) % 6 = 5,
            // the last post.
            return ((index % count) + count) % count;
        }

        private static bool TakenByAnother(SettlerController s, Vector3 marker)
        {
            var me = s.GetInstanceID();
            var home = s.Home;
            foreach (var entry in Heading)
            {
                // Skips itself, destroyed or invalid settlers, and entries of settlers no longer
                // in the guard role.
                if (entry.Key == me || entry.Value.Who == null || !entry.Value.Who.IsValidSettler
                    || entry.Value.Who.Role != SettlerRole.Guard)
                {
                    continue;
                }

                // Homes within 1 m count as the same home. Posts closer than SamePostDistance
                // count as one post.
                if (Vector3.Distance(entry.Value.Home, home) < 1f &&
                    Vector3.Distance(entry.Value.Post, marker) < SamePostDistance)
                {
                    return true;
                }
            }

            return false;
        }

        private void InvalidatePatrolPoint()
        {
            // -1 never matches a real index, so the next ResolvePatrolPoint always snaps again.
            _resolvedPatrolIndex = -1;
            _resolvedMarker = default;
            _resolvedPatrolPoint = default;
            _hasResolvedPatrolPoint = false;
            // Clears the progress record so the next post starts its patience from scratch.
            _closestToPostAt = 0f;
        }
    }
}
