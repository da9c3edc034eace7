using UnityEngine;

namespace Innangard
{
    // The settler's own pace. Each settler walks at its body's walk
    // speed times a personal factor. The factor comes from its identity,
    // is nudged by its trait and by low spirits, and is refreshed every
    // DamperWindow seconds. A hurry lengthens the stride for a moment.
    //
    // The same class handles noticing: while walking freely, the
    // settler turns its look towards a passer-by for a short while and
    // may greet them.
    internal sealed class SettlerGait
    {
        private readonly SettlerController _s;

        private Humanoid _paceBody;
        private float _ownWalk;
        private float _nextPace;
        private float _factor = 1f;
        private float _nextFactor;
        /// <summary>
        /// -1 means nothing has been written yet for the current body. It makes the first factor
        /// log the plain form against the body's base.
        /// </summary>
        private float _written = -1f;  // the walk speed we last wrote

        private const float PaceWindow = 0.5f;
        private const float DamperWindow = 20f;

        // How far from the body's own walk speed the identity may put
        // the pace, as a fraction.
        private const float OwnSpread = 0.08f;

        // The biography's weights, as fractions: a sluggard dawdles, a
        // diligent settler strides a little more.
        private const float Sluggard = -0.06f;
        private const float Diligent = 0.05f;

        // Low spirits shorten the stride.
        private const float Downcast = -0.08f;
        /// <summary>
        /// Happiness strictly below 20 counts as low spirits; 20 itself does not.
        /// </summary>
        private const int DowncastBelow = 20;

        // What noticing looks like.
        private const float Hurrying = 0.2f;
        private const float NoticeWithin = 4.0f;
        private const float NoticeCone = 110f;      // degrees off course still counts as seeing
        private const float LookAtMost = 2.5f;      // seconds on a body, then back to the road
        private const float MaxWalkingLook = 30f;   // degrees off the road the move still allows

        private float _hurryUntil;

        private float _nextNotice;
        private UnityEngine.Component _looking;   // a Player or another settler's Humanoid
        private float _lookingSince;
        /// <summary>
        /// For settlers this holds the body, not the controller, to match what Passerby returns.
        /// </summary>
        private UnityEngine.Component _lastLooked;
        private float _lastLookedUntil;
        private float _nextGreet;

        internal SettlerGait(SettlerController settler)
        {
            _s = settler;
        }

        // Walk faster for the next second.
        internal void Hurry()
        {
            _hurryUntil = Time.time + 1.0f;
        }

        internal float PersonalFactor => _factor;

        // Pacing every half second, noticing every 0.4 seconds.
        internal void Maintain()
        {
            float now = Time.time;
            if (now >= _nextPace)
            {
                _nextPace = now + PaceWindow;
                MaintainPace(now);
            }
            if (now >= _nextNotice)
            {
                _nextNotice = now + 0.4f;
                Notice(now);
            }
        }

        private void MaintainPace(float now)
        {
            Humanoid body = _s._body;
            if (body == null || !_s.Valid) return;

            // A caravan sets its own pace.
            if (_s.CaravanOf != ZDOID.None || _s._current is Innangard.Jobs.CaravanJob) return;
            // On a new or replaced body, take its walk speed as the base before anything is
            // written to it. Reading m_walkSpeed again later would feed our own write back in and
            // compound the factor. Zeroing _nextFactor makes the factor be computed at once.
            if (_paceBody != body)
            {
                _paceBody = body;
                _ownWalk = body.m_walkSpeed;
                _written = -1f;
                _nextFactor = 0f;
            }
            // A body without a positive walk speed is left untouched.
            if (_ownWalk <= 0f) return;

            if (now >= _nextFactor)
            {
                _nextFactor = now + DamperWindow;

                string why;
                _factor = Factor(out why);
                // A changed pace is logged only after a first write. The very first one is logged
                // against the body's base instead.
                if (Mathf.Abs(_ownWalk * _factor - _written) > 0.005f && _written > 0f)
                    Diagnostics.Log(
                        $"Innangard[gait]: {_s.PanelName} now walks at {_ownWalk * _factor:0.00} m/s ({why})");
                else if (_written < 0f)
                    Diagnostics.Log(
                        $"Innangard[gait]: {_s.PanelName} walks at {_ownWalk * _factor:0.00} m/s " +
                        $"against the body's {_ownWalk:0.00} ({why})");
            }

            // Example: base 1.6 m/s, factor 1.03, hurrying: 1.6 × 1.03 × 1.2 ≈ 1.98 m/s.
            float speed = _ownWalk * _factor * (now < _hurryUntil ? 1f + Hurrying : 1f);

            // Write only when the pace changes.
            if (Mathf.Abs(body.m_walkSpeed - speed) > 0.001f)
                body.m_walkSpeed = speed;

            // Our OWN last value, to tell our writes from changes made
            // elsewhere.
            _written = speed;
        }

        // The identity's own hash puts a settler anywhere within
        // OwnSpread of its walk speed; trait and spirits adjust it.
        private float Factor(out string why)
        {
            float identity = 0f;
            // An identity that is null or empty leaves the own offset at 0.
            string id = _s.Valid ? SettlerPersistence.Of(_s._nview.GetZDO()).Identity : null;
            if (!string.IsNullOrEmpty(id))
                identity = ((id.GetStableHashCode() & 0xFFFF) / 65535f * 2f - 1f) * OwnSpread;

            // The factor ranges from 0.78 (-8%, sluggard, low spirits) to 1.13 (+8%, diligent), so
            // the pace stays positive.
            float factor = 1f + identity;
            // The format prints a signed whole percent, such as +5 or -3, and a bare 0.
            why = $"own {identity * 100f:+0;-0;0}%";

            var trait = _s.Trait;
            if (trait == SettlerTrait.Sluggard)
            {
                factor += Sluggard;
                why += ", sluggard";
            }
            else if (trait == SettlerTrait.Diligent)
            {
                factor += Diligent;
                why += ", diligent";
            }

            if (_s.Happiness < DowncastBelow)
            {
                factor += Downcast;
                why += ", low spirits";
            }
            return factor;
        }

        // Noticing: while walking freely along its road, the settler
        // turns its look towards a nearby passer-by for no more than
        // LookAtMost seconds, then looks at the road again.
        private void Notice(float now)
        {
            Humanoid body = _s._body;
            // The look is turned only on the instance that owns the settler.
            if (body == null || !_s.Valid || !_s._nview.IsOwner()) return;

            Vector3 moving = body.m_moveDir;
            moving.y = 0f;
            Vector3 heading = _s.transform.forward;
            heading.y = 0f;
            // Walking the road means moving, facing within MaxWalkingLook of the move, walking and
            // not running.
            bool walkingTheRoad = moving.sqrMagnitude > 0.01f &&
                Vector3.Angle(heading, moving) < MaxWalkingLook &&
                body.IsWalking() && !body.IsRunning();

            bool free =
                _s._ai != null && !_s._ai.HasHostileTarget() &&
                !_s.SettlementAlertActive &&
                _s.RoadCrewOf == 0L && _s.CaravanOf == ZDOID.None &&
                (_s.ActiveFollowTarget == null) &&
                _s.Company._socialGroup == null &&
                !_s.Emotes.Live;

            // Any break in walking the road or in being free drops the current look.
            if (!walkingTheRoad || !free || !SettlerSimulation.Watched(_s))
            {
                EndLook(body, moving);
                return;
            }

            // Looked long enough: back to the road, and leave that body
            // alone for a while.
            if (_looking != null && now - _lookingSince > LookAtMost)
            {
                _lastLooked = _looking;
                _lastLookedUntil = now + 12f;
                EndLook(body, moving);
            }

            // A body already being looked at is kept, not searched for again, so the look switches
            // only when it ends.
            Component look = _looking != null ? _looking : Passerby(body, moving, now);
            if (look == null) { EndLook(body, moving); return; }

            Vector3 eye = body.GetEyePoint();
            // Bodies that are not a Character get a point 1.6 m above their feet.
            Vector3 bodyAt = look is Character c
                ? c.GetEyePoint()
                : look.transform.position + Vector3.up * 1.6f;

            // A body picked within 4 m is held until it is more than 5 m off on the ground plane,
            // so one at the edge does not drop in and out. Leaving also puts it on the 12 s skip.
            if (Utils.DistanceXZ(bodyAt, eye) > 5f ||
                Vector3.Angle(moving, Flat(bodyAt - eye)) > NoticeCone)
            {
                _lastLooked = look;
                _lastLookedUntil = now + 12f;
                EndLook(body, moving);
                return;
            }

            // A greeting is tried only when a body is first looked at.
            if (_looking != look)
            {
                _looking = look;
                _lookingSince = now;
                MaybeGreet(look, now);
            }

            Vector3 towards = bodyAt - eye;
            // A body at the eye point gives no direction, so the look is not turned.
            if (towards.sqrMagnitude > 0.01f)
                body.SetLookDir(WalkingLook(moving, towards), 0.5f);
        }

        // The look turns from the road towards the other body by at
        // most 30 degrees; its pitch follows the other body fully.
        private static Vector3 WalkingLook(Vector3 moving, Vector3 towards)
        {
            // If either the move or the other body has no ground direction, the look goes straight
            // at the body.
            Vector3 road = Flat(moving).normalized;
            Vector3 side = Flat(towards);
            if (road.sqrMagnitude < 0.01f || side.sqrMagnitude < 0.01f)
                return towards.normalized;
            // This turns at most 30° from the road without changing length; a body within 30° is
            // looked at fully.
            Vector3 f = Vector3.RotateTowards(road, side.normalized, Mathf.Deg2Rad * 30f, 0f);
            f.y = towards.normalized.y;
            return f.normalized;
        }

        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        private void EndLook(Humanoid body, Vector3 moving)
        {
            if (_looking == null) return;
            _looking = null;
            // Without a move direction the look is left where it was.
            if (body != null && moving.sqrMagnitude > 0.01f)
                body.SetLookDir(moving.normalized, 0.5f);
        }

        // The nearest settler or living player in view, skipping the
        // one just looked at for a while.
        private Component Passerby(Humanoid body, Vector3 moving, float now)
        {
            Vector3 at = _s.Position;

            Component nearest = null;
            // Starting at NoticeWithin means only bodies nearer than 4 m count; each closer one
            // lowers the bar.
            float near = NoticeWithin;

            foreach (var other in SettlerController.Instances)
            {
                if (other == null || other == _s || !other.IsValidSettler || other._body == null) continue;
                if (other._body == _lastLooked && now < _lastLookedUntil) continue;
                float d = Vector3.Distance(other.Position, at);
                if (d >= near) continue;
                if (Vector3.Angle(moving, Flat(other.Position - at)) > NoticeCone) continue;
                near = d;
                nearest = other;
            }

            // Players share the distance bar with settlers, so a player wins only when strictly
            // nearer.
            var all = Player.GetAllPlayers();
            if (all != null)
                foreach (var p in all)
                {
                    if (p == null || p.IsDead()) continue;
                    if (p == _lastLooked && now < _lastLookedUntil) continue;
                    float d = Vector3.Distance(p.transform.position, at);
                    if (d >= near) continue;
                    if (Vector3.Angle(moving, Flat(p.transform.position - at)) > NoticeCone) continue;
                    near = d;
                    nearest = p;
                }

            // A settler is returned as its body so it matches _lastLooked and the Humanoid check
            // in MaybeGreet.
            return nearest is SettlerController settler ? settler._body : nearest;
        }

        // A greeting in passing: a player is greeted once, a settler of
        // the same home now and then, unless it is running or busy in
        // a group.
        private void MaybeGreet(Component who, float now)
        {
            // One cooldown covers all greetings, to players and settlers alike.
            if (now < _nextGreet) return;
            if (!(who is Humanoid h)) return;

            if (who is Player pl)
            {
                // The 20 s pause starts only if a greeting was actually given.
                if (_s.Emotes.GreetPlayerOnce(pl, true))
                {
                    _nextGreet = now + 20f;
                    Diagnostics.Log($"Innangard[gait]: {_s.PanelName} stopped to greet {pl.GetPlayerName()} in passing");
                }
                return;
            }

            var sister = h.GetComponent<SettlerController>();
            // Both must be off cooldown and have homes within 5 m of each other, and the other
            // must not be running or in a group.
            if (sister == null || !sister.IsValidSettler ||
                now < sister.Gait._nextGreet ||
                Vector3.Distance(sister.Home, _s.Home) > 5f ||
                h.IsRunning() || sister.Company._socialGroup != null)
                return;

            // A bond colours the answer: friends greet more often than
            // strangers.
            bool friends = _s.Bonds.IsFriend(sister);
            // This passes with chance 0.7 for a friend and 0.35 for a stranger; a miss waits 30 s
            // before the next try.
            if (Random.value > (friends ? 0.7f : 0.35f))
            {
                _nextGreet = now + 30f;
                return;
            }

            bool said = friends
                ? _s.Emotes.SayOneOf("$inn_line_greet_friend_", 4, 90f, 20f, sister.DisplayName)
                : _s.Emotes.SayOneOf("$inn_line_greet_", 4, 90f, 20f, sister.DisplayName);

            if (said)
            {
                // A friend may be greeted again after 2 to 4 minutes, a stranger after 3 to 6.
                _nextGreet = now + (friends ? Random.Range(120f, 240f) : Random.Range(180f, 360f));
                // Max keeps a longer pause the other settler already has, so it is never
                // shortened.
                sister.Gait._nextGreet = Mathf.Max(sister.Gait._nextGreet, now + 60f);
                Diagnostics.Log(
                    $"Innangard[gait]: {_s.PanelName} greeted {sister.PanelName} in passing{(friends ? " (a friend)" : string.Empty)}");
            }
        }
    }
}
