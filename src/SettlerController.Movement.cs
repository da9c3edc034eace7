/*
 * Decides where one settler walks and whether it can use a storage box, grave or crafting station
 * from where it stands, and writes throttled diagnostic logs about equipping, empty hands,
 * dithering and unreachable stations. Reach is tested from several eye heights: a distance check
 * first, then a raycast that skips the settler, the target, characters and, when asked, other
 * containers. Storage and stations get a standing post from TryFindPost, which keeps it in the
 * shared _storagePost fields, renews its deadlines while the settler makes progress, and records
 * dead-end posts in _unreachedPosts. Each move is either proposed as an intent, when intents are
 * enabled and a producer kind is set, or sent straight to _ai.MoveTo.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Owns movement intent for one settler. The real <see cref="Humanoid"/> character is retained, so
    /// equipment, animations, inventory visuals, and combat all use Valheim's normal character pipeline.
    /// </summary>
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Say why an item could not be put in a hand: its durability and what the body was doing.
        /// </summary>
        private void ExplainEquipRefusal(ItemDrop.ItemData item)
        {
            // At most one report every five seconds, whichever item is refused; nothing is logged
            // while diagnostics are off or the body is missing.
            if (!Diagnostics.Enabled || item is null || _body == null || Time.time < _nextEquipRefusalReport) return;
            _nextEquipRefusalReport = Time.time + 5f;
            Character body = _body; // Character, for the state queries
            // Only worn items show numbers, rounded to whole points: 37.6 of 100 prints as
            // "38/100".
            string durability = item.m_shared.m_useDurability
                ? $"{item.m_durability:0}/{item.GetMaxDurability():0}"
                : "does not wear";
            Diagnostics.Log($"Innangard[equip]: {PanelName} could not equip {item.m_shared.m_name} - durability {durability}," +
                $" inInventory={_inv is not null && _inv.ContainsItem(item)}, attacking={_body.InAttack()}, dodging={_body.InDodge()}," +
                $" attached={body.IsAttached()}, swimming={body.IsSwimming()}, staggering={body.IsStaggering()}," +
                $" owner={_nview != null && _nview.IsOwner()}");
        }

        /// <summary>
        /// Report once when the hands go empty while a weapon is intended, owned or a shield is worn,
        /// and once when a weapon is back in hand. The transition is reported, not the state.
        /// </summary>
        private void ReportEmptyHands(ItemDrop.ItemData intended)
        {
            // Without an inventory nothing is reported and the empty-hands flag keeps its value.
            if (_inv is null) return;
            // Any equipped item that IsWeaponType accepts counts as armed; the first match is
            // enough.
            var armed = _inv.GetAllItems().FirstOrDefault(item => item is not null && item.m_equipped && IsWeaponType(item));
            if (armed is not null)
            {
                // The recovery is logged only after an empty-hands report; if hands emptied at
                // 10.00 s and a weapon returns at 12.35 s, it prints 2.35s.
                if (_emptyHandsReported)
                    Diagnostics.Log($"Innangard[equip]: {PanelName} has a weapon in hand again after {Time.time - _emptyHandsSince:0.00}s");
                _emptyHandsReported = false;
                return;
            }
            var shield = _inv.GetAllItems().FirstOrDefault(item => item is not null && item.m_equipped && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield);
            var owned = FindWeapon();
            // Empty hands with nothing intended, nothing owned and no shield are expected, so no
            // report is made and the flag is left alone.
            if (intended is null && owned is null && shield is null) return;
            // One report per empty spell; the flag is cleared only when a weapon is found again.
            if (_emptyHandsReported) return;
            // The start time is kept for the "weapon in hand again" message.
            _emptyHandsReported = true; _emptyHandsSince = Time.time;
            Diagnostics.Log($"Innangard[equip]: {PanelName} has nothing in hand — intended=" +
                $"{intended?.m_shared.m_name ?? "none"} owns={owned?.m_shared.m_name ?? "none"} shield={(shield is not null ? "equipped" : "no")} attacking={_body.InAttack()}");
        }
        /// <summary>
        /// Horizontal distance only; a target straight overhead reads as 0.
        /// </summary>
        internal float DistanceTo(Vector3 point) => Utils.DistanceXZ(transform.position, point);
        internal float DistanceTo3D(Vector3 point) => Vector3.Distance(transform.position, point);

        /// <summary>
        /// Uses spherical reach from the settler's own position, and other containers still block.
        /// </summary>
        internal bool CanInteractWith(GameObject target, float reach)
        {
            return CanInteractFrom(transform.position, target, reach);
        }

        /// <summary>Ordinary storage still has to be close and not visually/physically blocked.</summary>
        internal bool CanReachStorage(GameObject storage)
        {
            // The standing place must pass PostAllowed; reach is then a cylinder of StorageReach
            // across and StorageVerticalReach up or down, and neighbouring containers do not
            // block.
            if (storage == null || !PostAllowed(transform.position, storage.transform.position)) return false;
            return CanInteractFrom(transform.position, storage, StorageReach, StorageVerticalReach, true);
        }

        internal bool CanReachGrave(GameObject grave)
        {
            // Only objects with a TombStone count as graves.
            if (grave == null || grave.GetComponent<TombStone>() == null || !PostAllowed(transform.position, grave.transform.position)) return false;
            if (CanReachStorage(grave)) return true;
            // Fallback for graves that fail the storage test: within 2 m across and 1.5 m in
            // height, so 1.8 m across and 1.2 m up passes, 2.1 m across fails.
            if (Utils.DistanceXZ(transform.position, grave.transform.position) > 2f ||
                Mathf.Abs(grave.transform.position.y - transform.position.y) > 1.5f) return false;
            // Cleared so a blocker left by an earlier check cannot decide this one.
            _lastInteractBlocker = null;
            // The result is not used; the call only fills _lastInteractBlocker.
            CanInteractFrom(transform.position, grave, StorageReach, StorageVerticalReach, true);
            // Blocker strings have the form "name [layer] ...", so the grave counts as blocked
            // only when the blocking collider is on the "piece" layer; a failure from distance
            // alone leaves the blocker null and passes.
            return _lastInteractBlocker is null || !_lastInteractBlocker.Contains("[piece]");
        }

        /// <summary>
        /// Whether something standing at <paramref name="standingPoint"/> could use
        /// <paramref name="target"/> within <paramref name="reach"/>, seen from any of
        /// <see cref="InteractEyeHeights"/> rather than one eye point.
        /// </summary>
        internal bool CanInteractFrom(Vector3 standingPoint, GameObject target, float reach,
            float verticalReach = 0f, bool ignoreContainers = false)
        {
            if (target == null) return false;
            var eye = standingPoint + Vector3.up * ChestHeight;
            var point = InteractionPoint(target, eye);
            return CanInteractWithPointFrom(standingPoint, point, target, reach, verticalReach, ignoreContainers);
        }

        private bool CanInteractWithPointFrom(Vector3 standingPoint, Vector3 point, GameObject target,
            float reach, float verticalReach = 0f, bool ignoreContainers = false)
        {
            // One eye height with a clear line is enough; when all fail, _lastInteractBlocker
            // holds the blocker seen from the last height tried.
            foreach (float eyeHeight in InteractEyeHeights)
            {
                // The nearest point on the target shifts as the eye moves, so it is worked out
                // again for each height; the precomputed point is used only without a target.
                var eyePoint = target != null
                    ? InteractionPoint(target, standingPoint + Vector3.up * eyeHeight)
                    : point;
                if (HasLineToPointFrom(standingPoint, eyeHeight, eyePoint, target, reach, verticalReach, ignoreContainers)) return true;
            }
            return false;
        }

        private bool HasLineToPointFrom(Vector3 standingPoint, float eyeHeight, Vector3 point, GameObject target,
            float reach, float verticalReach, bool ignoreContainers)
        {
            var eye = standingPoint + Vector3.up * eyeHeight;
            // The cheap distance test runs first, so out-of-reach points never cast rays.
            if (!WithinArmsLength(eye, point, reach, verticalReach)) return false;
            var between = point - eye;
            var distance = between.magnitude;
            // Within 5 cm the eye counts as touching the point, which also keeps the direction
            // below from dividing by a near-zero length.
            if (distance <= 0.05f) return true;

            // Trigger colliders are ignored, and any single hit that is not excused blocks, so hit
            // order does not change the answer, only which blocker is recorded.
            foreach (var hit in Physics.RaycastAll(eye, between / distance, distance,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                var collider = hit.collider != null ? hit.collider.transform : null;
                if (collider == null) continue;
                // Hits on the settler, on the target or on an object the target hangs under, and
                // on any character, never block.
                if (Ours(collider, target)) continue;
                // Another container beside the target does not hide it.
                if (ignoreContainers && IsContainer(collider)) continue;
                // A grave lies on the ground: terrain between the eye and the grave does not block it.
                if (target != null && target.GetComponent<TombStone>() != null &&
                    (collider.GetComponentInParent<Heightmap>() != null || collider.gameObject.layer == GraveGroundLayer)) continue;
                // The blocker is named after its building piece if it has one, otherwise after its
                // root object.
                var blocker = collider.GetComponentInParent<Piece>();
                var name = blocker != null ? blocker.gameObject.name : collider.root != null ? collider.root.name : collider.name;
                // Diagnostic text that CanReachGrave searches for its layer tag.
                _lastInteractBlocker = $"{name} [{LayerMask.LayerToName(collider.gameObject.layer)}]" +
                    $" at {hit.distance:0.00}m, standing {Utils.DistanceXZ(standingPoint, target.transform.position):0.00}m" +
                    $" from it and {target.transform.position.y - standingPoint.y:0.00}m below its lid";
                return false;
            }
            // No hit stood in the way.
            return true;
        }

        /// <summary>
        /// With a vertical reach the test is a cylinder: at reach 2 and vertical reach 1.5, a point
        /// 1.9 m across and 1.4 m up passes, although its straight-line distance is about 2.36 m.
        /// </summary>
        private static bool WithinArmsLength(Vector3 eye, Vector3 point, float reach, float verticalReach) => verticalReach > 0f
            ? Utils.DistanceXZ(eye, point) <= reach && Mathf.Abs(point.y - eye.y) <= verticalReach
            : Vector3.Distance(eye, point) <= reach;

        private bool Ours(Transform what, GameObject target) => what.IsChildOf(transform) || what.IsChildOf(target.transform) ||
            target.transform.IsChildOf(what) || what.GetComponentInParent<Character>() != null;

        // Anything under a Container; walls, floors and roofs are never containers, so they still block.
        private static bool IsContainer(Transform what) => what.GetComponentInParent<Container>() != null;

        internal void GoTo(Vector3 point, float stopDistance, bool run = false, SettlerWork.TargetKind kind = SettlerWork.TargetKind.WorkTarget,
            [CallerFilePath] string callerFile = "", [CallerMemberName] string callerMember = "")
        {
            // Errands close to a threat the settler fled from are refused outright; Hold stops it
            // and LastErrandRefused reports the refusal.
            if (TooNearFledThreat(point))
            {
                if (Diagnostics.Enabled && Time.time >= _nextKeepClearReport)
                {
                    _nextKeepClearReport = Time.time + 5f;
                    // Seconds since fleeing come from the time left: with KeepClearSeconds 30 and
                    // 18 s left, it prints 12s ago.
                    Diagnostics.Log($"Innangard[flee]: {PanelName} will not go back to {callerMember}'s errand {Utils.DistanceXZ(point, _fledFrom.transform.position):0.0}m from {_fledFrom.name}, which it ran from {KeepClearSeconds - (_keepClearUntil - Time.time):0}s ago; setting it aside");
                }
                Hold();
                _errandRefused = true;
                return;
            }
            // AcceptTarget can hand back a different point; the caller's file and member are
            // passed on with it.
            var from = SettlerWork.AcceptTarget(this, point, kind, callerFile, callerMember);
            // A substitute point still counts as a refusal even though the settler then walks to
            // it.
            _errandRefused = from != point;   // the place this errand was sent to cannot be stood at
            // Dithering is measured against the point actually used, not the one asked for.
            NoteIfDithering(from, callerMember);
            GoToChecked(from, stopDistance, run);
        }

        /// <summary>
        /// Whether this colonist is being sent somewhere else over and over while it walks.
        /// Diagnosis only.
        /// </summary>
        private void NoteIfDithering(Vector3 point, string caller)
        {
            // Hops under 0.5 m are ignored, but _lastAsked still moves, so a slow creep of small
            // steps never counts as dithering.
            var hop = Utils.DistanceXZ(_lastAsked, point);
            _lastAsked = point;
            if (hop < 0.5f) return;

            // WalkToPost re-searches by design: its new posts are waiting, not dithering.
            if (caller == "WalkToPost") return;

            // A new run starts when none is active or the last hop is older than DitherQuietGap.
            if (_ditherRun == 0 || Time.time - _lastHopAt > DitherQuietGap)
            {
                _ditherRun = 0;
                _ditherFrom = string.Empty;
                _ditherRunStartedAt = Time.time;
            }
            _lastHopAt = Time.time;
            _ditherRun++;
            // Callers are compared with the whole joined string: A, B, A gives "A/B/A", and A, A
            // stays "A", but A, B, B gives "A/B/B".
            if (_ditherFrom.Length > 0 && _ditherFrom != caller) _ditherFrom += "/" + caller;
            else if (_ditherFrom.Length == 0) _ditherFrom = caller;
            // Logged from the fourth hop of a run, at most every ten seconds.
            if (_ditherRun >= 4 && Time.time >= _nextDitherReport)
            {
                _nextDitherReport = Time.time + 10f;
                Diagnostics.Log($"Innangard[dither]: {PanelName} was sent somewhere else {_ditherRun} times in" +
                    $" {Time.time - _ditherRunStartedAt:0.0}s, last hop {hop:0.0}m, by {_ditherFrom}");
            }
        }

        /// <summary>Whether the last <see cref="GoTo"/> could not be obeyed.</summary>
        internal bool LastErrandRefused => _errandRefused;

        internal void ClearErrandRefusal() => _errandRefused = false;

        private void GoToChecked(Vector3 point, float stopDistance, bool run)
        {
            // An accepted proposal replaces direct movement.
            if (Propose(point, stopDistance, run)) return;
            // Without a proposal, combat keeps control and the settler is not moved here.
            if (CombatOwnsMovement) return;
            Move(point, stopDistance, run);
        }

        private void StandUpToMove()
        {
            // Any emote and any meal seat are given up before walking, so the settler does not
            // slide while seated.
            Emotes.StopIfLive("set off");
            if (Meals._mealSitting)
            {
                Company.StopSocialRest();
                Meals.ReleaseMealSeat();
            }
        }

        internal void Approach(GameObject target, float stopDistance, bool run)
        {
            _errandRefused = false;
            // With intents off, combat fully owns movement and the call changes nothing.
            if (!IntentsEnabled && CombatOwnsMovement) return;
            if (target == null) { Hold(); return; }
            // With intents on, a combat approach is noted and still proposed below.
            if (IntentsEnabled && CombatOwnsMovement) NoteCombatApproach(target);

            // The point to walk to is worked out again only when the target changed or moved.
            if (_approachTarget != target || Vector3.Distance(_approachTargetPosition, target.transform.position) > 0.25f)
            {
                _approachTarget = target;
                _approachTargetPosition = target.transform.position;
                // The point is taken from the chest height at the time the target changed, so it
                // stays fixed while the settler walks.
                _approachPoint = InteractionPoint(target, transform.position + Vector3.up * ChestHeight);
            }
            if (!Propose(_approachPoint, stopDistance, run)) Move(_approachPoint, stopDistance, run);
        }

        private bool Propose(Vector3 point, float stopDistance, bool run)
        {
            // False sends the caller back to direct movement through _ai.
            if (!IntentsEnabled || _producerKind == IntentKind.None) return false;
            // AllowCivilRun may overrule the run request for this point.
            var moveIntent = SettlerIntent.Move(_producerKind, point, stopDistance, AllowCivilRun(run, point),
                _producerStatus, _producerSource);
            ProposeFromJobContext(in moveIntent);
            return true;
        }

        private void Move(Vector3 point, float stopDistance, bool run)
        {
            // Any pending facing is dropped before a direct move.
            _facing = null;
            StandUpToMove();
            _ai.MoveTo(point, stopDistance, AllowCivilRun(run, point));
        }

        internal void ApproachStorage(GameObject storage, bool run = false)
        {
            _errandRefused = false;
            if (!IntentsEnabled && CombatOwnsMovement) return;
            if (storage == null) { Hold(); return; }
            // A found post is walked to with a 0.45 m stop, and _approachTarget is cleared so a
            // later Approach works its point out afresh.
            if (TryFindStoragePost(storage, out var post, out var searched))
            {
                _approachTarget = null;
                if (IntentsEnabled && _producerKind != IntentKind.None)
                {
                    var postIntent = SettlerIntent.Move(_producerKind, post, 0.45f, AllowCivilRun(run, post),
                        _producerStatus, _producerSource);
                    ProposeFromJobContext(in postIntent);
                    return;
                }
                _facing = null;
                StandUpToMove();
                _ai.MoveTo(post, 0.45f, AllowCivilRun(run, post));
                return;
            }
            var storageKey = storage.GetInstanceID();
            // A completed search with no post sets the storage aside once; IsSetAside keeps it
            // from being renewed on every call.
            if (searched && !IsSetAside(storageKey))
            {
                var setAside = SetAside(storageKey, UnreachableStorageSeconds, LongestSetAside);
                Diagnostics.Log($"Innangard[storage]: {PanelName} found nowhere to stand at {storage.name}; setting it aside for {setAside:0}s rather than walking into it");
            }
            // No search this frame: hold and try again on a later call.
            if (!searched) { Hold(); return; }

            var roleCandidates = ResolveRoleStorageCandidates();
            // With more than one role storage candidate the settler holds instead of walking at
            // this one; only with one or none does it fall back to a plain approach.
            if (roleCandidates.Count > 1)
            {
                Hold();
                return;
            }

            // The plain approach stops at 85% of StorageReach, so 2.5 m becomes 2.125 m.
            Approach(storage, StorageReach * 0.85f, run);
        }

        private bool GiveUpStorageAfterFailedPosts(GameObject storage)
        {
            var storageKey = storage.GetInstanceID();
            var failures = 0;
            // Failures only add up when each comes within 90 s of the previous; an older record
            // starts the count again at one.
            if (_storagePostFailures.TryGetValue(storageKey, out var prior)
                && Time.time - prior.Last < 90f)
            {
                failures = prior.Count;
            }
            failures++;
            if (failures < StoragePostFailuresBeforeGivingUp)
            {
                _storagePostFailures[storageKey] = new SetAsideStrikes { Count = failures, Last = Time.time };
                return false;
            }
            // The record is dropped on giving up, so the count starts fresh once the set-aside
            // ends.
            _storagePostFailures.Remove(storageKey);
            var setAside = SetAside(storageKey, UnreachableStorageSeconds, LongestSetAside);
            Diagnostics.Log($"Innangard[storage]: {PanelName} walked to {failures} standing places at {storage.name} and could use it from none; giving it up for {setAside:0}s");
            return true;
        }

        // Recent standing places that turned out not to work, so a retry cannot be handed the same
        // one again in a loop. Bounded, and each entry is forgotten once the site has had time to
        // settle, because refusals come and go (a door opens, the colonist steps aside).
        private bool WasUnreached(Vector3 point)
        {
            // Walks backwards so RemoveAt does not skip entries; expired entries are pruned while
            // scanning, but a match returns before the rest are pruned.
            for (var j = _unreachedPosts.Count - 1; j >= 0; j--)
            {
                if (Time.time > _unreachedPosts[j].Item2) _unreachedPosts.RemoveAt(j);
                else if (Utils.DistanceXZ(_unreachedPosts[j].Item1, point) < UnreachedPostRadius &&
                    Mathf.Abs(_unreachedPosts[j].Item1.y - point.y) < 1f)
                {
                    return true;
                }
            }
            return false;
        }

        private bool TryFindStoragePost(GameObject storage, out Vector3 post, out bool searched)
        {
            return TryFindPost(storage, StorageReach, StorageVerticalReach, true, out post, out searched);
        }

        /// <summary>Whether the colonist is at (within <paramref name="across"/> of) a chosen post. Sight is
        /// <i>not</i> required here on purpose: for the standing actions (cooking, crafting) the colonist only
        /// needs to be <i>there</i>. The Y term rejects a footing a <i>floor</i> above or below.
        /// </summary>
        private bool AtPost(Vector3 post, float across) =>
            Utils.DistanceXZ(transform.position, post) <= across &&
            Mathf.Abs(transform.position.y - post.y) <= SameFloor;

        private bool CanReachFrom(GameObject target, float reach, float verticalReach, bool ignoreContainers)
        {
            if (target == null || !PostAllowed(transform.position, target.transform.position)) return false;
            return CanInteractFrom(transform.position, target, reach, verticalReach, ignoreContainers);
        }

        internal bool CanReachStation(GameObject station, float reach) =>
            CanReachFrom(station, reach, 0f, false);

        /// <summary>
        /// Log, at most every ten seconds, where a station stands, where the colonist stands and what
        /// keeps it out of reach.
        /// </summary>
        private void NoteStationOutOfReach(GameObject station, float reach)
        {
            // At most one note every ten seconds for all stations.
            if (!Diagnostics.Enabled || Time.time < _nextStationNote) return;
            _nextStationNote = Time.time + 10f;
            var colonist = transform.position;
            var piece = station.transform.position;
            var mark = InteractionPoint(station, colonist + Vector3.up * ChestHeight);
            var allowed = PostAllowed(colonist, piece);
            // Cleared so the blocker named below comes from this check.
            _lastInteractBlocker = null;
            // Sight is checked with spherical reach, the way stations are used.
            var inSight = CanInteractWithPointFrom(colonist, mark, station, reach, 0f, false);
            // A standing place is reported only when the held post belongs to this station; the
            // note runs before TryFindPost, so it shows the post from an earlier call.
            var where = _storagePostValid && _storagePostTarget == station
                ? $"; sent to stand at {_storagePost.x:0.0},{_storagePost.y:0.0},{_storagePost.z:0.0}, {Utils.DistanceXZ(colonist, _storagePost):0.00}m from it"
                : "; no standing place chosen";
            Diagnostics.Log($"Innangard[station]: {PanelName} cannot use {station.name} yet - it stands at {piece.x:0.0},{piece.y:0.0},{piece.z:0.0}, " +
                $"resident at {colonist.x:0.0},{colonist.y:0.0},{colonist.z:0.0}, " +
                $"nearest face {Vector3.Distance(colonist + Vector3.up * ChestHeight, mark):0.00}m from its hands " +
                $"(reach {reach:0.0}m), {piece.y - colonist.y:0.00}m up; standing place allowed={allowed}, " +
                $"sight line={inSight}" +
                (inSight ? string.Empty : " blocked by " + (_lastInteractBlocker ?? "distance")) +
                where);
        }

        internal void ApproachStation(GameObject station, float reach, bool run)
        {
            _errandRefused = false;
            if (!IntentsEnabled && CombatOwnsMovement) return;
            if (station == null) { Hold(); return; }
            NoteStationOutOfReach(station, reach);
            // Stations use spherical reach, and containers beside them do block.
            if (TryFindPost(station, reach, 0f, false, out var post, out var searched))
            {
                _approachTarget = null;
                if (IntentsEnabled && _producerKind != IntentKind.None)
                {
                    var stationIntent = SettlerIntent.Move(_producerKind, post, 0.45f, AllowCivilRun(run, post), _producerStatus, _producerSource);
                    ProposeFromJobContext(in stationIntent);
                    return;
                }
                _facing = null;
                StandUpToMove();
                _ai.MoveTo(post, 0.45f, AllowCivilRun(run, post));
                return;
            }
            if (!searched) { Hold(); return; }

            // With no post but a finished search, the settler stops at 80% of reach: 3 m becomes
            // 2.4 m.
            Approach(station, reach * 0.8f, run);
        }

        private bool TryFindPost(GameObject storage, float reach, float verticalReach, bool ignoreContainers, out Vector3 post, out bool searched)
        {
            // Assumed true; only the frame-budget branch sets it false.
            searched = true;
            // Asking for the same target after a gap longer than StoragePostResumedAfter counts as
            // a fresh start and renews the deadline.
            if (_storagePostTarget == storage && Time.time - _storagePostAskedAt > StoragePostResumedAfter) _storagePostDeadline = Time.time + StoragePostMaxHold;
            _storagePostAskedAt = Time.time;
            // While the pathfinder is still finding a way, within the grace period, the deadline
            // is kept at least 5 s away.
            if (_storagePostTarget == storage && _storagePostValid && _ai != null &&
                _ai.StillFindingAWay && Time.time < _storagePostGraceEnds)
            {
                _storagePostDeadline = Mathf.Max(_storagePostDeadline, Time.time + 5f);
            }
            // A held answer is reused until it expires or the target moves more than 0.25 m; this
            // includes a failed search, so no new search is made before _storagePostExpires.
            if (_storagePostTarget == storage && Time.time < _storagePostExpires &&
                Vector3.Distance(_storagePostTargetPosition, storage.transform.position) <= 0.25f)
            {
                post = _storagePost;
                // While the colonist is still on its way to a held post, keep the post, and renew the
                // deadline each time it gets half a metre closer than it has been.
                if (_storagePostValid && Time.time < _storagePostDeadline && !AtPost(_storagePost, PostHeadroom))
                {
                    _storagePostExpires = Time.time + StoragePostHold;
                    var left = Utils.DistanceXZ(transform.position, _storagePost);
                    // Progress must beat the best distance by half a metre: with a best of 6.0 m,
                    // 5.4 m renews the deadline and 5.6 m does not.
                    if (left < _storagePostBestLeft - 0.5f)
                    {
                        _storagePostBestLeft = left;
                        _storagePostDeadline = Time.time + StoragePostMaxHold;
                    }
                }
                return _storagePostValid;
            }

            // Not free to search this frame. Hand back the last post rather than marking the storage
            // as having no post.
            if (!CivilPathPlanner.HasFrameBudget(transform))
            {
                // Telling callers that no search ran makes them hold instead of setting the
                // storage aside.
                searched = false;
                post = _storagePost;
                // The last post counts only if it was found for this same storage.
                return _storagePostValid && _storagePostTarget == storage;
            }

            // A post that exists can still prove a dead end: once there (or out of time) and still out
            // of reach, remember it as unreached and search again.
            if (_storagePostValid && _storagePostTarget == storage && (AtPost(_storagePost, 1.6f) || Time.time >= _storagePostDeadline)
                && !CanReachFrom(storage, reach, verticalReach, ignoreContainers))
            {
                // At most 16 entries; the oldest is dropped first.
                if (_unreachedPosts.Count >= 16) _unreachedPosts.RemoveAt(0);
                _unreachedPosts.Add((_storagePost, Time.time + UnreachedPostMemory));
                Diagnostics.Navigation($"Innangard[ai]: {PanelName} could not use {storage.name} from the place it was sent to " +
                    $"(stood {Utils.DistanceXZ(transform.position, _storagePost):0.00}m from it); trying another");
                // After giving up, the storage is held as having no post until StoragePostHold
                // passes, so the cached branch returns false meanwhile.
                if (GiveUpStorageAfterFailedPosts(storage))
                {
                    _storagePostTarget = storage;
                    _storagePostTargetPosition = storage.transform.position;
                    _storagePostExpires = Time.time + StoragePostHold;
                    _storagePostValid = false;
                    post = _storagePost;
                    return false;
                }
            }

            // A fresh search resets every timer; BestLeft starts at MaxValue so the first progress
            // check always renews the deadline.
            _storagePostTarget = storage;
            _storagePostTargetPosition = storage.transform.position;
            _storagePostExpires = Time.time + StoragePostHold;
            _storagePostDeadline = Time.time + StoragePostMaxHold;
            // The pathfinding grace lasts StoragePostHuntGrace longer than the first deadline.
            _storagePostGraceEnds = Time.time + StoragePostMaxHold + StoragePostHuntGrace;
            _storagePostBestLeft = float.MaxValue;
            // The search result is cached with the post for later calls.
            _storagePostValid = SearchPost(storage, reach, verticalReach, ignoreContainers, out _storagePost);
            post = _storagePost;
            return _storagePostValid;
        }
    }
}
