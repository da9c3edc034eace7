/*
 * Runs a settler's gestures, spoken lines and small social reactions on the instance that owns its
 * ZDO, and shows those gestures on the animator of every instance. To start an emote, the owner
 * bumps the ZDO's emote id and writes the emote name, and MaintainPresentation on each client sets
 * the matching animator parameter when it sees the id change. While an emote is live,
 * `_wantedUntil` is the deadline MaintainOwner checks each tick, along with movement, damage,
 * fights and the animator's emote tag, before clearing the label through Stop. Blocker is the
 * shared gate for starting gestures and answers. Speak is the shared gate for lines. Deferred
 * plays (PlayWhenFree) and queued answers to player emotes are also driven from MaintainOwner.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Holds the emote, line and answer state of one settler. Every instance field belongs to the
    /// single settler passed to the constructor.
    /// </summary>
    internal sealed class SettlerEmotes
    {
        /// <summary>
        /// Lower-case emote names, indexed by the integer value of the emote.
        /// </summary>
        private static readonly string[] Names;
        /// <summary>
        /// Animator hashes of "emote_" plus each name, indexed the same way as Names.
        /// </summary>
        private static readonly int[] Hashes;
        /// <summary>
        /// Reverse lookup from a lower-case name to its emote, used to parse the label stored on
        /// the ZDO.
        /// </summary>
        private static readonly Dictionary<string, Emotes> ByName = new Dictionary<string, Emotes>();

        /// <summary>
        /// Fills one slot for every integer below NONE, so the code relies on NONE being the last
        /// member and equal to the count. If NONE were 3, slots 0, 1 and 2 would be filled, and
        /// value 0 named Wave would give "wave" and the hash of "emote_wave".
        /// </summary>
        static SettlerEmotes()
        {
            const int n = (int)Emotes.NONE;
            Names = new string[n];
            Hashes = new int[n];
            for (var i = 0; i < n; i++)
            {
                var name = ((Emotes)i).ToString().ToLowerInvariant();
                Names[i] = name;
                Hashes[i] = Animator.StringToHash("emote_" + name);
                ByName[name] = (Emotes)i;
            }
        }

        internal static int EmoteCount { get { return Names.Length; } }

        /// <summary>
        /// Lower-cases the input, so the match ignores case. On a null or empty name, emote stays
        /// NONE. On an unknown name, TryGetValue sets it to the enum's zero value, so callers must
        /// go by the return value and not by emote.
        /// </summary>
        internal static bool TryParse(string name, out Emotes emote)
        {
            emote = Emotes.NONE;
            return !string.IsNullOrEmpty(name) && ByName.TryGetValue(name.ToLowerInvariant(), out emote);
        }
        /// <summary>
        /// Any value outside the table, NONE included, gives "none".
        /// </summary>
        internal static string NameOf(Emotes emote)
        {
            return (int)emote >= 0 && (int)emote < Names.Length ? Names[(int)emote] : "none";
        }

        private readonly SettlerController _s;
        internal SettlerEmotes(SettlerController settler) { _s = settler; }
        /// <summary>
        /// The emote most recently started here. It only counts while Live, as the Current property
        /// shows.
        /// </summary>
        private Emotes _current = Emotes.NONE;
        /// <summary>
        /// Flags carried from the caller that let the emote run during a fight or an alarm.
        /// MaintainOwner reads them when deciding whether to end the emote.
        /// </summary>
        private EmoteDuring _allow;
        /// <summary>
        /// The last emote started, and when. TryStart uses these to refuse the same emote again
        /// within RepeatWindow.
        /// </summary>
        private Emotes _last = Emotes.NONE;
        private float _lastAt;
        /// <summary>
        /// Zero means nothing is live. Otherwise it is the time after which MaintainOwner ends the
        /// emote: a lease for a held emote, the one-shot cap for a played one.
        /// </summary>
        private float _wantedUntil;
        private bool _held;
        /// <summary>
        /// Time the current emote started. It is written by TryStart and not read anywhere else.
        /// </summary>
        private float _startedAt;
        /// <summary>
        /// Until this time, movement input does not end the emote. This covers the moment right
        /// after the start.
        /// </summary>
        private float _graceUntil;
        /// <summary>
        /// Set once the animator has been seen in the emote tag. A one-shot is only judged "played
        /// out" after the tag has first appeared and then gone.
        /// </summary>
        private bool _sawTag;
        /// <summary>
        /// The settler is asked to stand still until this time. It only ever grows through Pause,
        /// and Stop cuts it back to the present.
        /// </summary>
        private float _pauseUntil;
        /// <summary>
        /// Earliest time the next non-forced emote may start, which is MinGap after the last start.
        /// </summary>
        private float _nextStartAt;
        private float _nextAudit;
        private float _nextRefusalLog;
        /// <summary>
        /// Health at the previous owner tick. A drop of more than half a point ends the emote as a
        /// hit. -1 means no sample has been taken.
        /// </summary>
        private float _lastHealth = -1f;
        /// <summary>
        /// The animator whose parameters are cached in _params. A different animator makes Cache
        /// rebuild the dictionary.
        /// </summary>
        private Animator _paramsOf;
        private readonly Dictionary<int, AnimatorControllerParameterType> _params =
            new Dictionary<int, AnimatorControllerParameterType>();
        /// <summary>
        /// Hash of the Bool parameter this instance has set true, so it can be cleared when the ZDO
        /// id changes. 0 means none is set.
        /// </summary>
        private int _shownBool;
        /// <summary>
        /// Last ZDO emote id acted on. int.MinValue marks that nothing has been seen yet, which is
        /// how MaintainPresentation recognises its first call.
        /// </summary>
        private int _seenId = int.MinValue;
        /// <summary>
        /// One deferred emote, with the window it may start in, the pause to use, and the next
        /// retry time. PlayWhenFree sets it and MaintainLater consumes it.
        /// </summary>
        private Emotes _later = Emotes.NONE;
        private float _laterFrom;
        private float _laterUntil;
        private float _laterPause;
        private float _nextLaterTry;
        /// <summary>
        /// True from a successful start until Stop, including the stretch after the deadline passes
        /// but before MaintainOwner has ended the emote.
        /// </summary>
        internal bool Live { get { return _wantedUntil > 0f; } }
        /// <summary>
        /// True only for a held emote whose lease has not run out yet.
        /// </summary>
        internal bool PoseWanted { get { return _held && Time.time <= _wantedUntil; } }
        internal bool PauseWanted { get { return Time.time < _pauseUntil; } }
        internal Emotes Current { get { return Live ? _current : Emotes.NONE; } }
        /// <summary>
        /// Uses the non-forced gate, so it also demands that someone is watching. The gap and
        /// repeat rules are not part of this check.
        /// </summary>
        internal bool Free { get { return Blocker(false, EmoteDuring.None) == null; } }
        /// <summary>
        /// Minimum seconds between two non-forced starts.
        /// </summary>
        private const float MinGap = 6.0f;
        /// <summary>
        /// The same emote is refused if it was started less than this many seconds ago.
        /// </summary>
        private const float RepeatWindow = 20.0f;
        /// <summary>
        /// Seconds one Hold call keeps a held emote alive. Callers renew it faster than this.
        /// </summary>
        private const float HoldLease = 1.0f;
        /// <summary>
        /// Longest a played one-shot counts as live if the animator never shows it ending.
        /// </summary>
        private const float OneShotCap = 8.0f;
        /// <summary>
        /// Longest pause an ordinary request can set. Forced test requests may use TestPauseCap
        /// instead.
        /// </summary>
        private const float PauseCap = 3.0f;
        private const float TestPauseCap = 10.0f;
        private const float MoveGrace = 0.45f;
        /// <summary>
        /// XZ distance in metres at which a hostile target ends an emote that was allowed during a
        /// fight.
        /// </summary>
        internal const float WarCryCloses = 5f;
        internal bool Play(Emotes emote, float pause = 0f, bool force = false)
        {
            return Play(emote, pause, force, EmoteDuring.None);
        }
        internal bool Play(Emotes emote, float pause, EmoteDuring allow)
        {
            return Play(emote, pause, false, allow);
        }
        /// <summary>
        /// A one-shot gets an OneShotCap lease, and MaintainOwner normally ends it earlier when the
        /// animator leaves the emote tag. The pause is capped: 2.5 stays 2.5, while an unforced 10
        /// becomes 3.
        /// </summary>
        private bool Play(Emotes emote, float pause, bool force, EmoteDuring allow)
        {
            string why;
            if (!TryStart(emote, held: false, force, allow, out why))
            {
                Refused(emote, why, force);
                return false;
            }
            _wantedUntil = Time.time + OneShotCap;
            if (pause > 0f) Pause(pause, force ? TestPauseCap : PauseCap);
            return true;
        }
        internal bool Hold(Emotes emote, bool pause = false)
        {
            return Hold(emote, pause, false);
        }
        internal bool Hold(Emotes emote, EmoteDuring allow)
        {
            return Hold(emote, false, false, allow);
        }
        /// <summary>
        /// Renewing the same held emote skips TryStart altogether, so no gate, gap or repeat rule
        /// applies. It only refreshes the flags and pushes the deadline to now + 1 s. If callers
        /// miss a renewal for more than a second, MaintainOwner stops the emote as "nobody renewed
        /// it".
        /// </summary>
        private bool Hold(Emotes emote, bool pause, bool force, EmoteDuring allow = EmoteDuring.None)
        {
            float now = Time.time;
            if (_held && _wantedUntil > 0f && _current == emote)
            {
                _allow = allow;
                _wantedUntil = now + HoldLease;
                if (pause) Pause(HoldLease, force ? TestPauseCap : PauseCap);
                return true;
            }
            string why;
            if (!TryStart(emote, held: true, force, allow, out why))
            {
                Refused(emote, why, force);
                return false;
            }
            _wantedUntil = now + HoldLease;
            if (pause) Pause(HoldLease, force ? TestPauseCap : PauseCap);
            return true;
        }
        internal void RequestPause(float seconds)
        {
            Pause(seconds, PauseCap);
        }
        /// <summary>
        /// Does nothing while the settler is in a social group. Mathf.Max keeps a longer pause from
        /// being shortened: with the pause until 10 and a 1 s request at 8, it stays 10.
        /// </summary>
        private void Pause(float seconds, float cap)
        {
            if (_s.Company._socialGroup != null) return;
            _pauseUntil = Mathf.Max(_pauseUntil, Time.time + Mathf.Min(seconds, cap));
        }
        internal void StopIfLive(string why)
        {
            if (_wantedUntil > 0f) Stop(why);
        }
        /// <summary>
        /// Local state is always cleared, even when the ZDO cannot be touched, so this instance
        /// stops treating the emote as live.
        /// </summary>
        internal void Stop(string why)
        {
            bool live = _wantedUntil > 0f;
            Emotes was = _current;
            _wantedUntil = 0f;
            _held = false;
            _allow = EmoteDuring.None;
            _sawTag = false;
            // Ends any pause still running, without moving a pause that is already over.
            _pauseUntil = Mathf.Min(_pauseUntil, Time.time);
            // Only the owner writes the ZDO, and only when a label is present. Stop on an idle
            // settler therefore does not bump the id.
            if (!_s.Valid || !_s._nview.IsOwner()) return;
            var zdo = _s._nview.GetZDO();
            if (string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_emote, string.Empty))) return;
            // The id is bumped along with clearing the name. Every instance's MaintainPresentation
            // sees the change and takes down the old animator parameter.
            zdo.Set(ZDOVars.s_emoteID, zdo.GetInt(ZDOVars.s_emoteID, 0) + 1);
            zdo.Set(ZDOVars.s_emote, string.Empty);
            // Logs only when an emote was actually live, which keeps the idle audit and StopIfLive
            // callers out of the log.
            if (live)
                Diagnostics.Log("Innangard[emote]: " + _s.PanelName + " stopped " + NameOf(was) + " (" + why + ")");
        }

        /// <summary>
        /// Checks run in order and the first failure is the reason. Blocker comes first, then,
        /// unless forced, the gesture config, the MinGap and the repeat window, and finally whether
        /// the animator has the parameter. Forcing never skips that last check. Example: wave
        /// started at 10; at 25 the gap has passed (next start 16) but 15 &lt; 20, so it is "same
        /// as the last"; at 31 it is allowed.
        /// </summary>
        private bool TryStart(Emotes emote, bool held, bool force, EmoteDuring allow, out string why)
        {
            why = Blocker(force, allow);
            float now = Time.time;
            if (why == null && !force)
            {
                if (!GesturesOn) why = "gestures are off";
                else if (now < _nextStartAt) why = "too soon after the last";
                else if (emote == _last && now - _lastAt < RepeatWindow) why = "same as the last";
            }
            Character body = _s._body;
            AnimatorControllerParameterType type = AnimatorControllerParameterType.Trigger;
            if (why == null && (body == null || !TryParameter(body.m_animator, emote, out type)))
                why = "the animator has no emote_" + NameOf(emote);
            if (why != null) return false;

            // Reaching this point means Blocker found the view valid and owned, so the owner may
            // write the ZDO here.
            var zdo = _s._nview.GetZDO();
            zdo.Set(ZDOVars.s_emoteID, zdo.GetInt(ZDOVars.s_emoteID, 0) + 1);
            zdo.Set(ZDOVars.s_emote, NameOf(emote));
            // A Bool parameter marks a held pose. Anything else is written as a one-shot.
            zdo.Set(ZDOVars.s_emoteOneshot, type != AnimatorControllerParameterType.Bool);
            body.SetCrouch(false);
            _current = emote;
            _allow = allow;
            _held = held;
            _startedAt = now;
            _graceUntil = now + MoveGrace;
            _sawTag = false;
            // Starts the health baseline that MaintainOwner compares against to detect hits during
            // the emote.
            _lastHealth = body.GetHealth();
            _nextStartAt = now + MinGap;
            _last = emote;
            _lastAt = now;
            Diagnostics.Log("Innangard[emote]: " + _s.PanelName + " " + (held ? "holds" : "plays")
                + " " + NameOf(emote) + (allow != EmoteDuring.None ? " (let through: " + allow + ")" : string.Empty));
            return true;
        }

        /// <summary>
        /// Returns the first reason the settler may not gesture, or null if it may. The allow flags
        /// let a fight or an alarm through. Force only skips the "nobody watching" check.
        /// </summary>
        private string Blocker(bool force, EmoteDuring allow = EmoteDuring.None)
        {
            var s = _s;
            if (!s.Valid || !s._nview.IsOwner()) return "not owned here";
            Character body = s._body;
            if (body == null || body.m_animator == null) return "no body";
            if (s.IsRespawning || body.IsDead()) return "dead";
            // A settler with no AI counts as in a fight, whatever the flags allow.
            if (s._ai == null || ((allow & EmoteDuring.Fight) == EmoteDuring.None && s._ai.HasHostileTarget())) return "in a fight";
            if ((allow & EmoteDuring.Alarm) == EmoteDuring.None && s.SettlementAlertActive) return "the alarm is up";
            if (s.Rest._sleeping) return "asleep";
            if (s.Meals._mealSitting) return "seated";
            if (s._helmShip != null || s.ShipAboard() != null) return "aboard";
            if (s.RoadCrewOf != 0L || s.CaravanOf != ZDOID.None) return "out with a party";
            if (body.IsSwimming()) return "swimming";
            if (body.InAttack() || body.IsDrawingBow()) return "mid-swing";
            if (body.IsStaggering()) return "staggering";
            // Only applies when nothing is live, because a running emote may itself be what keeps
            // the body from moving.
            if (!Live && (!body.CanMove() || body.IsSitting() || body.IsAttached())) return "cannot move";
            if (!force && !SettlerSimulation.Watched(s)) return "nobody watching";
            return null;
        }
        /// <summary>
        /// Forced test refusals are always written to the log. Ordinary ones need diagnostics on
        /// and are limited to one every 10 s, through a timer shared with Decide's refusal log.
        /// </summary>
        private void Refused(Emotes emote, string why, bool force)
        {
            if (force)
            {
                Jotunn.Logger.LogInfo("Innangard[emote]: test " + _s.PanelName + " " + NameOf(emote) + " refused: " + why);
                return;
            }
            if (!Diagnostics.Enabled || Time.time < _nextRefusalLog) return;
            _nextRefusalLog = Time.time + 10f;
            Diagnostics.Log("Innangard[emote]: " + _s.PanelName + " did not " + NameOf(emote) + ": " + why);
        }

        /// <summary>
        /// Called by the owner each tick. Pending answers and deferred plays are handled first,
        /// because either may start an emote that the checks below then track.
        /// </summary>
        internal void MaintainOwner()
        {
            float now = Time.time;
            MaintainAnswers(now);
            MaintainLater(now);
            if (_wantedUntil <= 0f)
            {
                // Nothing holds it any more, so a label still on the ZDO with no one
                // holding it is taken off instead of staying for other instances to act on.
                if (now >= _nextAudit)
                {
                    // The audit runs at most once a second while nothing is live.
                    _nextAudit = now + 1f;
                    if (_s.Valid && !string.IsNullOrEmpty(_s._nview.GetZDO().GetString(ZDOVars.s_emote, string.Empty)))
                    {
                        Diagnostics.Log("Innangard[emote]: " + _s.PanelName
                            + " was still showing an emote with nothing holding it; ended it");
                        Stop("nobody holds it");
                    }
                }
                return;
            }
            Character body = _s._body;
            // No body left means the emote is ended at once.
            if (body == null) { Stop("no body"); return; }
            string end = null;
            float health = body.GetHealth();
            // The end conditions are checked in order and only the first reason is kept. The
            // walking check waits out MoveGrace. A hit is a stagger or a health drop of more than
            // 0.5 since the previous tick, for example 100 down to 99.4.
            if (now > _wantedUntil) end = _held ? "nobody renewed it" : "ran its time";
            else if (now >= _graceUntil && body.m_moveDir.sqrMagnitude > 0.01f) end = "walked off";
            else if (body.IsDead() || _s.IsRespawning) end = "died";
            else if (_s._ai != null && _s._ai.HasHostileTarget() && (_allow & EmoteDuring.Fight) == EmoteDuring.None) end = "a fight";
            else if ((_allow & EmoteDuring.Fight) != EmoteDuring.None && EnemyClose()) end = "the enemy closed";
            else if ((_allow & EmoteDuring.Fight) != EmoteDuring.None && body.InAttack()) end = "the body must act";
            else if (_s.SettlementAlertActive && (_allow & EmoteDuring.Alarm) == EmoteDuring.None) end = "the alarm";
            else if (body.IsStaggering() || (_lastHealth >= 0f && health < _lastHealth - 0.5f)) end = "was hit";
            else if (body.IsSwimming() || _s.Rest._sleeping || _s.Meals._mealSitting) end = "something else took the body";
            else if (!_held)
            {
                // Only one-shots follow the animator. Once the emote tag has been seen, losing it
                // means the clip has finished. A held emote ends only through its lease or the
                // checks above.
                if (InEmoteTag(body)) _sawTag = true;
                else if (_sawTag) end = "played out";
            }
            // Updated on every tick, so a hit is measured against the previous tick and not
            // against the start.
            _lastHealth = health;
            if (end != null) Stop(end);
        }

        /// <summary>
        /// True when the AI's current hostile target is within WarCryCloses metres on the ground
        /// plane.
        /// </summary>
        private bool EnemyClose()
        {
            Character enemy = _s._ai != null ? _s._ai.CurrentHostileTarget : null;
            return enemy != null && Utils.DistanceXZ(enemy.transform.position, _s.Position) < WarCryCloses;
        }

        /// <summary>
        /// Replaces any earlier deferred emote. At t=100 with after 0.25 and within 2.5, tries run
        /// from 100.25 until 102.75.
        /// </summary>
        internal void PlayWhenFree(Emotes emote, float after, float within, float pause = 1.5f)
        {
            float now = Time.time;
            _later = emote;
            _laterFrom = now + after;
            _laterUntil = now + after + within;
            _laterPause = pause;
        }

        /// <summary>
        /// Does nothing until the window opens, and then retries at most every 0.3 s. After the
        /// window closes, it logs why the emote never started and drops it.
        /// </summary>
        private void MaintainLater(float now)
        {
            if (_later == Emotes.NONE || now < _laterFrom || now < _nextLaterTry) return;
            if (now > _laterUntil)
            {
                Diagnostics.Log("Innangard[emote]: " + _s.PanelName + " never got to " + NameOf(_later)
                    + " (" + (Blocker(false, EmoteDuring.None) ?? "too soon after the last") + ")");
                _later = Emotes.NONE;
                return;
            }
            _nextLaterTry = now + 0.3f;
            // The start gap is checked here as well, so a try that would only be refused for
            // timing does not use up the deferred emote.
            if (Blocker(false, EmoteDuring.None) != null || now < _nextStartAt) return;
            Emotes emote = _later;
            float pause = _laterPause;
            // Cleared before Play, so a refused start is not retried.
            _later = Emotes.NONE;
            // On a successful play with a pause, outside a social group, also calls the settler's
            // Hold.
            if (Play(emote, pause) && pause > 0f && _s.Company._socialGroup == null) _s.Hold();
        }

        /// <summary>
        /// Counts both the current state and the next one, so a transition into the emote already
        /// registers.
        /// </summary>
        private static bool InEmoteTag(Character body)
        {
            int now = body.GetCurrentAnimHash(), next = body.GetNextOrCurrentAnimHash();
            return now == Player.s_animatorTagEmote || next == Player.s_animatorTagEmote;
        }

        /// <summary>Plays on the local animator the emote the ZDO names, each time its id changes.</summary>
        internal void MaintainPresentation()
        {
            // Runs on every instance, the owner included, and skips when there is no active
            // animator to drive.
            if (!_s.Valid) return;
            Character body = _s._body;
            if (body == null || body.m_animator == null || !body.m_animator.isActiveAndEnabled) return;
            var zdo = _s._nview.GetZDO();
            if (zdo == null) return;
            int id = zdo.GetInt(ZDOVars.s_emoteID, 0);
            if (id == _seenId) return;
            // The first call only records the id that is already there.
            bool first = _seenId == int.MinValue;
            _seenId = id;
            Animator animator = body.m_animator;
            Emotes emote;
            bool named = TryParse(zdo.GetString(ZDOVars.s_emote, string.Empty), out emote);
            AnimatorControllerParameterType type = AnimatorControllerParameterType.Trigger;
            bool known = named && TryParameter(animator, emote, out type);
            // The existing comment explains what the first call restores.
            if (first)
            {
                // Already mid-gesture when this client showed the body: only a held one is
                // restored, a one-shot trigger is not fired again.
                if (known && type == AnimatorControllerParameterType.Bool)
                {
                    animator.SetBool(Hashes[(int)emote], true);
                    _shownBool = Hashes[(int)emote];
                }
                return;
            }
            // Before showing anything new, clears the Bool this instance set earlier.
            if (_shownBool != 0) { animator.SetBool(_shownBool, false); _shownBool = 0; }
            bool hasStop = HasParameter(animator, StopHash);
            // When the new label is empty or unknown, emote_stop is left set. When a known emote
            // follows, the trigger is reset again before the new parameter is set.
            if (hasStop) animator.SetTrigger(StopHash);
            if (!known) return;
            if (hasStop) animator.ResetTrigger(StopHash);
            // A Bool parameter is held true until the next id change. Any other type is fired as a
            // trigger.
            if (type == AnimatorControllerParameterType.Bool)
            {
                animator.SetBool(Hashes[(int)emote], true);
                _shownBool = Hashes[(int)emote];
            }
            else animator.SetTrigger(Hashes[(int)emote]);
        }

        /// <summary>
        /// Hash of the "emote_stop" parameter. MaintainPresentation fires it only if the animator
        /// has that parameter.
        /// </summary>
        private static readonly int StopHash = Animator.StringToHash("emote_stop");

        /// <summary>
        /// Fails for NONE and other values outside the table, for a null animator, and for an emote
        /// the animator has no "emote_" parameter for. On success, type is that parameter's type.
        /// </summary>
        private bool TryParameter(Animator animator, Emotes emote, out AnimatorControllerParameterType type)
        {
            type = AnimatorControllerParameterType.Trigger;
            int i = (int)emote;
            if (animator == null || i < 0 || i >= Hashes.Length) return false;
            Cache(animator);
            return _params.TryGetValue(Hashes[i], out type);
        }
        private bool HasParameter(Animator animator, int hash)
        {
            Cache(animator);
            return _params.ContainsKey(hash);
        }
        /// <summary>
        /// Rebuilds the parameter table only when a different animator is passed. Keys are nameHash
        /// values, which match the Animator.StringToHash values in Hashes.
        /// </summary>
        private void Cache(Animator animator)
        {
            if (_paramsOf == animator) return;
            _paramsOf = animator;
            _params.Clear();
            foreach (AnimatorControllerParameter p in animator.parameters)
                _params[p.nameHash] = p.type;
        }

        // -------------------------------------------------------------- words

        /// <summary>Speaks a line from the settler's own panel, once per category at a time,
        /// and only where a player could plausibly be listening.</summary>
        internal bool Say(string key, float cooldown, float hearing = DefaultHearing, string to = null)
        {
            // Uses the key itself as the cooldown key, so each line has its own cooldown.
            return Speak(key, key, cooldown, hearing, to);
        }
        /// <summary>Same, but picks one of <paramref name="variants"/> lines with the given prefix.</summary>
        internal bool SayOneOf(string prefix, int variants, float cooldown, float hearing = DefaultHearing, string to = null)
        {
            // Random.Range with int bounds excludes the upper bound, so 4 variants give suffixes 1
            // to 4. The cooldown is keyed on the prefix, so all the variants share it.
            if (variants <= 0) return false;
            return Speak(prefix, prefix + UnityEngine.Random.Range(1, variants + 1), cooldown, hearing, to);
        }

        // One work-or-battle speech gate, so a client config can silence the small work/battle
        // banter while games, marriage and residence lines stay controlled by their own prefixes.
        internal const float DefaultHearing = 20f;
        /// <summary>
        /// Seconds between any two lines spoken by this settler, whatever the key.
        /// </summary>
        private const float LineFloor = 6.0f;
        /// <summary>how long a line stays on screen, in milliseconds</summary>
        private const long LineOnScreen = 5500L;
        /// <summary>
        /// Earliest time of this settler's next line. Only Speak sets it, and only after a line is
        /// published.
        /// </summary>
        private float _nextLineAt;

        /// <summary>
        /// Checks the LinesOn config first. Otherwise it is the same as SayOneOf.
        /// </summary>
        internal bool SayWorkOrBattle(string prefix, int variants, float cooldown,
            float hearing = DefaultHearing, string to = null)
        {
            return LinesOn && SayOneOf(prefix, variants, cooldown, hearing, to);
        }
        /// <summary>
        /// Speaks only on the owner, and only past the per-settler floor, the per-key cooldown, a
        /// player within hearing, and the on-screen check kept on the ZDO. Cooldowns are recorded
        /// only when a line is actually published, so a refused line costs nothing.
        /// </summary>
        private bool Speak(string cooldownKey, string key, float cooldown, float hearing, string to)
        {
            if (string.IsNullOrEmpty(key) || !_s.Valid || !_s._nview.IsOwner()) return false;
            float now = Time.time;
            float next;
            if (now < _nextLineAt || (_lineCooldowns.TryGetValue(cooldownKey, out next) && now < next))
                return false;
            if (Player.GetClosestPlayer(_s.Position, hearing) == null) return false;
            // Only one social line is on screen at a time per settler.
            var persistence = SettlerPersistence.Of(_s._nview.GetZDO());
            // Measured in world-time milliseconds against the last line stamp. A line at 1000 ms
            // seen at 4000 ms gives 3000 < 5500, so the new line is refused. A negative gap, or no
            // line ever, does not block.
            long since = SettlerController.WorldTimeMilliseconds - persistence.SocialLineTime;
            if (persistence.SocialLineSequence > 0 && since >= 0L && since < LineOnScreen) return false;
            _lineCooldowns[cooldownKey] = now + cooldown;
            _nextLineAt = now + LineFloor;
            _s.Company.PublishSocialLine(SettlerTalk.Addressed(key, to));
            return true;
        }

        /// <summary>
        /// One entry per distinct cooldown key, holding the time that key is next allowed.
        /// </summary>
        private readonly Dictionary<string, float> _lineCooldowns = new Dictionary<string, float>();

        // ----------------------------------------------------------------- test

        internal IEnumerator Test(List<Emotes> which)
        {
            // Coroutine that plays each listed emote forced, in turn. It ends early if the settler
            // becomes invalid.
            foreach (Emotes emote in which)
            {
                if (!_s.Valid) yield break;
                StopIfLive("next test");
                // A short wait after stopping, so the animator can leave the previous emote before
                // the next one starts.
                yield return new WaitForSeconds(0.4f);
                bool held = Bool(emote);
                // A held emote is started and kept up through Hold with a pause. A one-shot is
                // played with a pause of TestPauseCap, which the forced cap allows in full.
                bool started = held ? Hold(emote, pause: true, force: true) : Play(emote, TestPauseCap, force: true);
                if (started)
                {
                    float began = Time.time;
                    float probeAt = began + 0.5f;
                    bool probed = false;
                    // A held one stays on until taken off, and this keeps it on so the
                    // animator's state can be read; the line below says which side ended it.
                    float runFor = held ? 4f : 6f;
                    // A held emote runs the full 4 s. A one-shot stops the loop as soon as
                    // MaintainOwner ends it, or after 6 s.
                    while (_s.Valid && Time.time - began < runFor && (held || Live))
                    {
                        if (held) Hold(emote, pause: true, force: true);
                        // A timed one resets itself as the clip hands over, so what it is doing
                        // has to be read while it is still playing. A held one has four seconds.
                        if (!probed && Time.time >= probeAt) { probed = true; Probe(emote, "playing"); }
                        yield return null;
                    }
                    if (!probed) Probe(emote, "playing");
                    // Read before StopIfLive, because afterwards Live is always false.
                    string how = Live ? "stopped by the test" : "ended by itself";
                    StopIfLive("test over");
                    // Gives the animator time to settle before the final probe.
                    yield return new WaitForSeconds(1.2f);
                    Probe(emote, "after (" + how + ")");
                }
            }
            Jotunn.Logger.LogInfo("Innangard[emote]: test " + _s.PanelName + " done");
        }

        /// <summary>
        /// True only when the animator has this emote as a Bool parameter. That marks it as a pose
        /// to hold rather than fire.
        /// </summary>
        private bool Bool(Emotes emote)
        {
            Character body = _s._body;
            AnimatorControllerParameterType type;
            return body != null && TryParameter(body.m_animator, emote, out type)
                && type == AnimatorControllerParameterType.Bool;
        }

        /// <summary>
        /// Writes one line with the parameter type, the layer 0 state and transition tags, the clip
        /// length and loop, and the movement and live flags. It goes to the log and, if there is
        /// one, the in-game console.
        /// </summary>
        private void Probe(Emotes emote, string phase)
        {
            Character body = _s._body;
            Animator animator = body != null ? body.m_animator : null;
            string line;
            if (animator == null) line = "test " + _s.PanelName + " " + NameOf(emote) + " " + phase + ": no animator";
            else
            {
                bool known = TryParameter(animator, emote, out var type);
                var state = animator.GetCurrentAnimatorStateInfo(0);
                string next = animator.IsInTransition(0) ? TagName(animator.GetNextAnimatorStateInfo(0).tagHash) : "-";
                line = "test " + _s.PanelName + " " + NameOf(emote) + " " + phase
                    + ": parameter=" + (known ? type.ToString() : "missing")
                    + " " + string.Format("tag={0} next={1} length={2:0.00}s loop={3} ",
                        TagName(state.tagHash), next, state.length, state.loop)
                    + string.Format("canMove={0} live={1} held={2}", body.CanMove(), Live, PoseWanted);
            }
            Jotunn.Logger.LogInfo("Innangard[emote]: " + line);
            Console.instance?.Print(line);
        }

        /// <summary>
        /// Maps the known sitting, freeze and emote tags to words, 0 to "none", and anything else
        /// to its raw number.
        /// </summary>
        private static string TagName(int tag)
        {
            if (tag == Character.s_animatorTagSitting) return "sitting";
            if (tag == Character.s_animatorTagFreeze) return "freeze";
            if (tag == Player.s_animatorTagEmote) return "emote";
            return tag == 0 ? "none" : "other(" + tag + ")";
        }

        /// <summary>
        /// A simpler gate than Blocker, used for answers to blows, gifts and a hurt player. It has
        /// no allow flags, so a fight or alarm always blocks. It skips the body-motion checks and
        /// always needs someone watching.
        /// </summary>
        private string Disturbed()
        {
            var s = _s;
            if (!s.Valid || !s._nview.IsOwner()) return "not owned here";
            if (s._body == null || s.IsRespawning || s._body.IsDead()) return "dead";
            if (s._ai == null || s._ai.HasHostileTarget()) return "in a fight";
            if (s.SettlementAlertActive) return "the alarm is up";
            if (s.Rest._sleeping) return "asleep";
            if (s.Meals._mealSitting) return "seated";
            if (s._helmShip != null || s.ShipAboard() != null) return "aboard";
            if (s.RoadCrewOf != 0L || s.CaravanOf != ZDOID.None) return "out with a party";
            if (!SettlerSimulation.Watched(s)) return "nobody watching";
            return null;
        }

        // ------------------------------------------------------------- blows

        internal const int AwayDays = 3;
        /// <summary>
        /// Seconds between two answers to blows.
        /// </summary>
        private const float StruckGap = 4f;
        /// <summary>
        /// Hearing range in metres for the close-range lines: blows, gifts and a hurt player.
        /// </summary>
        private const float NearHearing = 12f;
        /// <summary>
        /// Earliest time another blow gets an answer.
        /// </summary>
        private float _nextStruckAt;

        /// <summary>A player struck the settler. A second blow from the same player in one day
        /// is remembered in the saga and weighs on the settler's needs. The answer is a look
        /// and a gesture, never a swing.</summary>
        internal void Struck(Character attacker)
        {
            Player player = attacker as Player;
            // Only players count, and only on the owner.
            if (player == null || !_s.Valid || !_s._nview.IsOwner()) return;
            if (!_s.CanManage(player.GetPlayerID())) return;
            // A raider being cut down is the settlement defending itself, not a settler taking
            // a grudge, so that blow is remembered nowhere and answers nothing.
            if (_s.IsRaidPlayerThreat(player)) return;
            // Blows during a fight or an alarm are neither counted nor answered.
            if (_s._ai == null || _s._ai.HasHostileTarget() || _s.SettlementAlertActive) return;
            string name = player.GetPlayerName();
            var zdo = _s._nview.GetZDO();
            int today = Newcomers.Today;
            // The count continues only for the same player on the same day. Otherwise it restarts
            // at 1. Two blows from one player in a day give 2. A different player between them
            // resets it, so the next blow from the first is 1 again.
            int count = zdo.GetInt("inn_struck_day", -1) == today
                && zdo.GetString("inn_struck_by", string.Empty) == name
                    ? zdo.GetInt("inn_struck_count", 0) + 1 : 1;
            zdo.Set("inn_struck_day", today);
            zdo.Set("inn_struck_by", name);
            zdo.Set("inn_struck_count", count);
            // The saga and needs are touched only at exactly 2, so a third blow the same day adds
            // nothing more.
            if (count == 2)
            {
                // Once is passing: a swing is forgivable and the day moves on. A second one is
                // remembered, and the saga records who it was.
                _s.Saga.Record(SagaKind.StruckByPlayer, name);
                _s.Needs.AddPassingReason("$inn_reason_struck", -8f);
                Diagnostics.Log("Innangard[mind]: " + _s.PanelName + " was struck twice today by "
                    + name + "; it remembers");
            }
            // The count above is stored even when no answer follows.
            float now = Time.time;
            // No answer while answers are off, while Disturbed gives a reason, or within StruckGap
            // of the last answer.
            if ((AnswersOn ? Disturbed() : "answers are off") != null || now < _nextStruckAt) return;
            _nextStruckAt = now + StruckGap;
            _s.FaceTowards(player.transform.position);
            // Timid cowers, Brave challenges, the rest refuse it. No trait swings back.
            Emotes emote = _s.Trait == SettlerTrait.Timid ? Emotes.Cower
                : _s.Trait == SettlerTrait.Brave ? Emotes.Challenge : Emotes.NoNoNo;
            PlayWhenFree(emote, 0.25f, 2.5f);
            SayWorkOrBattle("$inn_line_struck_", 4, 10f, hearing: NearHearing, to: name);
            Diagnostics.Log("Innangard[mind]: " + _s.PanelName + " was struck by " + name
                + " (" + count + " today): " + NameOf(emote));
        }

        // -------------------------------------------------------------- gifts

        /// <summary>The one thing a player can hand a settler: food or mead.</summary>
        internal const string GiftRpc = "inn_Gift";
        /// <summary>
        /// Verdict codes for the gift call. RPC_Gift's range check relies on them being 0, 1 and 2
        /// in this order.
        /// </summary>
        internal const int GiftTaken = 0, GiftDeclined = 1, GiftNotFood = 2;

        /// <summary>
        /// A consumable counts when it gives food, stamina or eitr, or when it passes IsMead. A
        /// null item or null shared data is not a gift.
        /// </summary>
        internal static bool IsGift(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
            return item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f
                || item.m_shared.m_foodEitr > 0f || IsMead(item);
        }

        /// <summary>A consumable that is not food all the same: mead counts as a gift, the
        /// unfermented mead bases do not.</summary>
        internal static bool IsMead(ItemDrop.ItemData item)
        {
            // A null item gives an empty name, which is not mead. A name beginning "$item_mead" is
            // rejected if it also contains "meadbase".
            string name = item?.m_shared?.m_name ?? string.Empty;
            return name.StartsWith("$item_mead", StringComparison.Ordinal)
                && name.IndexOf("meadbase", StringComparison.Ordinal) < 0;
        }

        /// <summary>What a settler would say about the offer, without saying it: <c>GiftTaken</c>,
        /// <c>GiftDeclined</c> or <c>GiftNotFood</c>. One gift a day is taken; a second one,
        /// whatever it is, is declined.</summary>
        internal static int GiftVerdict(ZDO resident, ItemDrop.ItemData item)
        {
            // A null resident ZDO skips the daily check, so any real gift is taken.
            if (!IsGift(item)) return GiftNotFood;
            if (resident != null && resident.GetInt("inn_gift_day", -1) == Newcomers.Today)
                return GiftDeclined;
            return GiftTaken;
        }

        internal void RPC_Gift(long sender, long playerId, string playerName, string token, int verdict)
        {
            // The verdict arrives with the call and is used as given, within its 0 to 2 range. The
            // name and token are trimmed before they reach the ZDO, the saga or the log.
            if (!_s.Valid || !_s._nview.IsOwner() || verdict < GiftTaken || verdict > GiftNotFood) return;
            playerName = Trim(playerName, 40);
            token = Trim(token, 80);
            var zdo = _s._nview.GetZDO();
            int today = Newcomers.Today;
            // Only a taken gift writes the ZDO. The first of the day records the giver, the saga
            // entry and a +4 needs reason.
            if (verdict == GiftTaken)
            {
                bool first = zdo.GetInt("inn_gift_day", -1) != today;
                zdo.Set("inn_gift_day", today);
                if (first)
                {
                    zdo.Set("inn_gift_from", playerName);
                    _s.Saga.Record(SagaKind.GiftFromPlayer, token);
                    _s.Needs.AddPassingReason("$inn_because_gift", 4f);
                }
            }
            // The gift is recorded even when the settler is too busy to answer; the log says why
            // there was no answer.
            string blocker = AnswersOn ? Disturbed() : "answers are off";
            Diagnostics.Log("Innangard[mind]: " + _s.PanelName + " was offered " + token + " by "
                + playerName + ": " + (verdict == GiftTaken ? "took it" : verdict == GiftDeclined ? "already had one today" : "not food")
                + (blocker != null ? " (no answer: " + blocker + ")" : string.Empty));
            if (blocker != null) return;
            Player from = Player.GetPlayer(playerId);
            if (from != null) _s.FaceTowards(from.transform.position);
            switch (verdict)
            {
                case GiftTaken:
                    // Decided from the token's prefix, not from the item, since the item is not
                    // passed here.
                    if (token.StartsWith("$item_mead", StringComparison.Ordinal))
                    {
                        Play(Emotes.Toast, 2.5f);
                    }
                    else
                    {
                        // The bite only plays when gestures are on. The pause is requested either
                        // way.
                        if (GesturesOn) _s.Meals.PlayGiftBite();
                        RequestPause(2f);
                    }
                    SayWorkOrBattle("$inn_line_gift_thanks_", 4, 3f, NearHearing, playerName);
                    break;
                case GiftDeclined:
                    RequestPause(1.5f);
                    SayWorkOrBattle("$inn_line_gift_decline_", 2, 3f, NearHearing, playerName);
                    break;
                default:
                    Play(Emotes.Shrug, 1.5f);
                    SayWorkOrBattle("$inn_line_gift_notfood_", 2, 3f, NearHearing, playerName);
                    break;
            }
        }

        /// <summary>
        /// Null or empty gives an empty string. Anything longer than most characters is cut to its
        /// first most.
        /// </summary>
        private static string Trim(string text, int most)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return text.Length <= most ? text : text.Substring(0, most);
        }

        internal const float AnswerRange = 8f, AnswerCone = 60f;
        private const float AnswerGap = 8f;
        /// <summary>A player comes home hurt: the settler turns to them and speaks, once a day,
        /// and once a minute for each home.</summary>
        private const float HurtRange = 8f, HurtBelow = 0.35f, HurtGap = 60f;
        /// <summary>
        /// Static and keyed by home, so every settler of one home shares the next time a hurt
        /// report is allowed. The whole map is cleared once it holds more than 64 homes.
        /// </summary>
        private static readonly Dictionary<long, float> HurtSaidAt = new Dictionary<long, float>();

        /// <summary>
        /// Looks only at the closest player within 8 m. It reacts when their health is under 35% of
        /// max: 30/100 = 0.3 passes, 40/100 does not.
        /// </summary>
        private void NoticeHurt()
        {
            Player player = Player.GetClosestPlayer(_s.Position, HurtRange);
            if (player == null || player.IsDead() || player.GetMaxHealth() <= 0f
                || player.GetHealth() / player.GetMaxHealth() >= HurtBelow) return;
            if (!AnswersOn || !_s.CanManage(player.GetPlayerID())) return;
            var zdo = _s._nview.GetZDO();
            int today = Newcomers.Today;
            // Once a day per settler ZDO, checked before the per-home limit.
            if (zdo.GetInt("inn_hurt_lord_day", -1) == today) return;
            // Two of them at one home read as one report between them: the rate limit is on
            // the home, not the ZDO, or it would say the same thing once per settler.
            long home = HomeKey(_s.Home);
            float now = Time.time;
            if (HurtSaidAt.TryGetValue(home, out float said) && now < said) return;
            if (Disturbed() != null) return;
            // The day stamp and the home limit are written before the line is tried, so a refused
            // line still counts as the report.
            if (HurtSaidAt.Count > 64) HurtSaidAt.Clear();
            HurtSaidAt[home] = now + HurtGap;
            zdo.Set("inn_hurt_lord_day", today);
            _s.FaceTowards(player.transform.position);
            RequestPause(2f);
            bool spoke = SayWorkOrBattle("$inn_line_hurt_lord_", 3, 30f, hearing: NearHearing, to: player.GetPlayerName());
            Diagnostics.Log("Innangard[mind]: " + _s.PanelName + " saw " + player.GetPlayerName()
                + " come home hurt " + "(" + player.GetHealth().ToString("0") + "/"
                + player.GetMaxHealth().ToString("0") + ")" + (spoke ? string.Empty : ", said nothing"));
        }

        /// <summary>The home position rounded to whole metres, as a key for the per-home limit.</summary>
        private static long HomeKey(Vector3 home)
        {
            // x goes in the high 32 bits, z in the low 32 bits. The cast to uint keeps a negative
            // z from spreading into the x bits. (10.4, -3.6) rounds to (10, -4) and gives
            // 0x0000000AFFFFFFFC.
            return ((long)Mathf.RoundToInt(home.x) << 32) ^ (uint)Mathf.RoundToInt(home.z);
        }

        internal const float BossCheerRange = 15f;
        internal const float TierCheerRange = 20f;
        internal const float CaravanRange = 20f;
        internal const float WelcomeRange = 15f;
        internal const float NewBuildRange = 12f;
        /// <summary>
        /// Cheers start after a random delay of up to this many seconds, and each may then start
        /// within a 3 s window.
        /// </summary>
        private const float CheerStagger = 2.5f;

        /// <summary>
        /// The saga entry is recorded whether or not the cheer or the line happens.
        /// </summary>
        internal void CelebrateBoss(string boss, Vector3 at, bool speak)
        {
            _s.Saga.Record(SagaKind.BossFelled, boss);
            _s.FaceTowards(at);
            PlayWhenFree(Emotes.Cheer, UnityEngine.Random.Range(0f, CheerStagger), 3f);
            if (speak) SayWorkOrBattle("$inn_line_boss_", 3, 60f, hearing: DefaultHearing, to: boss);
            Diagnostics.Log("Innangard[mind]: " + _s.PanelName + " cheers the fall of " + boss);
        }

        internal void CelebrateTier(Vector3 stone, bool speak)
        {
            _s.FaceTowards(stone);
            PlayWhenFree(Emotes.Cheer, UnityEngine.Random.Range(0f, CheerStagger), 3f);
            if (speak) SayWorkOrBattle("$inn_line_tier_", 3, 60f, hearing: TierCheerRange);
            Diagnostics.Log("Innangard[mind]: " + _s.PanelName + " cheers the settlement's new rank");
        }

        internal void GreetCaravan(Vector3 at, bool speak)
        {
            _s.FaceTowards(at);
            // Plays straight away instead of deferring, so a blocked wave is just refused.
            Play(Emotes.Wave, 2.5f);
            if (speak) SayWorkOrBattle("$inn_line_caravan_", 3, 60f, hearing: CaravanRange);
            Diagnostics.Log("Innangard[mind]: " + _s.PanelName + " waves the caravan in");
        }

        /// <summary>Welcomes a newcomer with a wave and a line.</summary>
        internal void Welcome(string newcomer, Vector3 at)
        {
            _s.FaceTowards(at);
            Play(Emotes.Wave, 2.5f);
            SayWorkOrBattle("$inn_line_welcome_", 3, 30f, hearing: DefaultHearing, to: newcomer);
            Diagnostics.Log("Innangard[mind]: " + _s.PanelName + " welcomes " + newcomer);
        }

        /// <summary>Turns to look at a new building, and more often than not remarks on it.</summary>
        internal void LookAtNewBuild(Vector3 at)
        {
            _s.FaceTowards(at);
            RequestPause(2.5f);
            // A 60% chance of a remark, with a two-minute cooldown on the prefix.
            if (UnityEngine.Random.value < 0.6f) SayWorkOrBattle("$inn_line_newbuild_", 3, 120f, hearing: DefaultHearing);
            Diagnostics.Log("Innangard[mind]: " + _s.PanelName + " turns to look at the new building");
        }

        // --------------------------------------------------------------- follow

        /// <summary>A player's emote near the settler, answered from what it can see and what it
        /// is doing: a wave back, a point followed, a gesture in kind, or walking over to join
        /// when it is at leisure.</summary>
        internal bool Answering { get { return _answer != AnswerKind.None; } }

        /// <summary>
        /// Replaces any earlier pending answer. Only the latest player emote is answered.
        /// </summary>
        internal void QueueAnswer(Player from, Emotes theirs, int theirId)
        {
            _pendingFrom = from;
            _pendingEmote = theirs;
            _pendingId = theirId;
            // Not this instant: a player's emote covers a ring of settlers, and two nodding at
            // once is the look the whole feature is meant to avoid.
            _pendingAt = Time.time + UnityEngine.Random.Range(0.15f, 0.8f);
        }

        /// <summary>
        /// The pending answer is decided once its random delay has passed. The running answer is
        /// ended when TickAnswer has not been called for over a second, or for over a second since
        /// it began if it was never ticked.
        /// </summary>
        private void MaintainAnswers(float now)
        {
            if (_pendingFrom != null && now >= _pendingAt)
            {
                Player from = _pendingFrom;
                _pendingFrom = null;
                Decide(from, _pendingEmote, _pendingId);
            }
            // An answer that is no longer being ticked is ended.
            if (_answer != AnswerKind.None && now - Mathf.Max(_answerTickedAt, _answerStartedAt) > 1f)
                EndAnswer("no longer at leisure");
        }

        private const float JoinFor = 20f, SitFor = 40f, LookFor = 10f, WalkOverFor = 15f;
        private const float AnswerLeash = 14f;
        private const float AnswerPause = 2.5f;

        /// <summary>
        /// Gives up when answers are off, the player is null, the settler is not owned here, or
        /// within AnswerGap of the last answer. A Blocker reason only gets a log line, limited by
        /// the refusal-log timer.
        /// </summary>
        private void Decide(Player player, Emotes theirs, int theirId)
        {
            if (!AnswersOn || player == null || !_s.Valid || !_s._nview.IsOwner()) return;
            float now = Time.time;
            if (now < _nextAnswerAt) return;
            string blocker = Blocker(false);
            if (blocker != null)
            {
                if (Diagnostics.Enabled && now >= _nextRefusalLog)
                {
                    _nextRefusalLog = now + 10f;
                    Diagnostics.Log("Innangard[emote]: " + _s.PanelName + " did not answer " + player.GetPlayerName()
                        + "'s " + NameOf(theirs) + ": " + blocker);
                }
                return;
            }
            // A new answer replaces a running one, and that also stops any live emote.
            if (_answer != AnswerKind.None) EndAnswer("a new emote");
            // The gap starts even if the answer ends up playing nothing.
            _nextAnswerAt = now + AnswerGap;
            bool leisure = _s.Leisure.Active;
            SettlerTrait trait = _s.Trait;
            Vector3 theirPosition = player.transform.position;
            _s.FaceTowards(theirPosition);
            string played = null;
            // Maps the player's emote to a gesture, or to a longer answer. Unlisted emotes, and
            // sitting or beckoning outside leisure, give no answer and no log line.
            switch (theirs)
            {
                case Emotes.Wave: played = Gesture(Emotes.Wave); break;
                case Emotes.Bow: case Emotes.Kneel: played = Gesture(Emotes.Bow); break;
                case Emotes.Cheer: case Emotes.ThumbsUp: played = Gesture(UnityEngine.Random.value < 0.5f ? Emotes.Cheer : Emotes.ThumbsUp); break;
                case Emotes.Toast: played = Gesture(Emotes.Toast); break;
                case Emotes.Laugh: played = Gesture(Emotes.Laugh); break;
                case Emotes.Flex: played = Gesture(trait == SettlerTrait.Brave ? Emotes.Flex : Emotes.Laugh); break;
                case Emotes.BlowKiss: case Emotes.Hug: played = Gesture(UnityEngine.Random.value < 0.5f ? Emotes.Laugh : Emotes.Bow); break;
                case Emotes.NoNoNo: case Emotes.Shrug: played = Gesture(Emotes.Shrug); break;
                case Emotes.Challenge: case Emotes.Roar: played = Gesture(trait == SettlerTrait.Timid ? Emotes.Cower : trait == SettlerTrait.Brave ? Emotes.Challenge : Emotes.NoNoNo); break;
                case Emotes.Headbang: case Emotes.Dance: case Emotes.Sing:
                    // Joining needs leisure and happiness of at least 60. Otherwise the settler
                    // shrugs.
                    played = leisure && _s.Happiness >= 60 ? BeginAnswer(AnswerKind.Join, player, theirs, theirId, JoinFor) : Gesture(Emotes.Shrug);
                    break;
                case Emotes.Sit: case Emotes.Relax: case Emotes.Rest:
                    played = leisure ? BeginAnswer(AnswerKind.SitBeside, player, Emotes.Sit, theirId, SitFor) : null;
                    break;
                case Emotes.ComeHere:
                    played = leisure ? BeginAnswer(AnswerKind.ComeOver, player, Emotes.NONE, theirId, WalkOverFor) : null;
                    break;
                case Emotes.Point:
                    // Turns the player's look direction into a point 10 m along it from the
                    // settler, not from the player.
                    Vector3 ahead = player.GetLookYaw() * Vector3.forward;
                    _s.FaceTowards(_s.Position + ahead * 10f);
                    RequestPause(2f);
                    played = "looked where it pointed";
                    break;
                case Emotes.Cry: case Emotes.Despair:
                    // Uses SayOneOf directly, so the LinesOn config does not silence comfort
                    // lines.
                    played = SayOneOf("$inn_line_comfort_", 2, 30f, hearing: 10f, to: player.GetPlayerName()) ? "comforted" : null;
                    RequestPause(2f);
                    break;
            }
            if (played != null)
                Diagnostics.Log("Innangard[emote]: " + _s.PanelName + " answered " + player.GetPlayerName()
                    + "'s " + NameOf(theirs) + ": " + played);
        }

        /// <summary>
        /// Returns the emote's name if it started, or null if it was refused.
        /// </summary>
        private string Gesture(Emotes emote)
        {
            return Play(emote, AnswerPause) ? NameOf(emote) : null;
        }

        /// <summary>Starts a longer answer: joining in, sitting beside them or walking over.</summary>
        private string BeginAnswer(AnswerKind kind, Player player, Emotes emote, int theirId, float seconds)
        {
            // The player's current emote id is stored so TickAnswer can tell when they stop or
            // change.
            float now = Time.time;
            _answer = kind;
            _answerTo = player;
            _answerEmote = emote;
            _answerPlayerEmoteId = theirId;
            _answerStartedAt = now;
            _answerTickedAt = now;
            _answerUntil = now + seconds;
            _arrived = false;
            _answerSpot = player.transform.position;
            if (kind == AnswerKind.SitBeside)
            {
                // Right beside them, off to whichever side, not on top of them.
                Vector3 wanted = player.transform.position + player.transform.right * (UnityEngine.Random.value < 0.5f ? 1.1f : -1.1f);
                _answerSpot = CivilPathPlanner.TryProjectWalkPoint(wanted, _s.transform, out var on, false)
                    ? on : wanted;
            }
            _s.Company.StopSocialRest();
            _s.Seats.StopWaitingSit();
            // The kind's name is what Decide logs as the answer.
            return kind.ToString();
        }

        internal void EndAnswer(string why)
        {
            // Stops any live emote, not only one the answer started.
            if (_answer == AnswerKind.None) return;
            Diagnostics.Log("Innangard[emote]: " + _s.PanelName + " stopped answering (" + _answer + ", " + why + ")");
            _answer = AnswerKind.None;
            _answerTo = null;
            // The gesture the answer was holding ends with it.
            StopIfLive(why);
        }

        /// <summary>Runs an accepted request until it is over, and reports what is still true.
        /// False ends the request, and hands it back to the ordinary sort in the same call.</summary>
        internal bool TickAnswer(string statusKey)
        {
            // Runs once per tick from the caller. This call also renews the one-second lease
            // MaintainAnswers checks, and held gestures are renewed here.
            if (_answer == AnswerKind.None) return false;
            float now = Time.time;
            Player player = _answerTo;
            string end = null;
            // End reasons are checked in order: player gone, time up, player more than 14 m away,
            // the player's emote id changed (ComeOver does not check this), then Blocker.
            if (player == null || player.IsDead()) end = "the player is gone";
            else if (now > _answerUntil) end = "its time";
            else if (Utils.DistanceXZ(player.transform.position, _s.Position) > AnswerLeash) end = "the player walked away";
            else if (_answer != AnswerKind.ComeOver && PlayerEmoteId(player) != _answerPlayerEmoteId)
                end = "the player stopped";
            else end = Blocker(false);
            if (end != null)
            {
                EndAnswer(end);
                return false;
            }
            _answerTickedAt = now;
            Vector3 at = player.transform.position;
            float away = Utils.DistanceXZ(at, _s.Position);
            switch (_answer)
            {
                case AnswerKind.Join:
                    // Walks toward a player more than 4.5 m away. Closer than that, or once an
                    // emote is live, it stays put and renews the held emote each tick.
                    if (away > 4.5f && !Live) _s.GoTo(at, 3f, false);
                    else
                    {
                        _s.Hold();
                        if (!Live) _s.FaceTowards(at);
                        // The answer only ends if the hold fails and nothing is live.
                        if (!Hold(_answerEmote) && !Live) end = "could not join";
                    }
                    break;
                case AnswerKind.SitBeside:
                    // Walks to the chosen spot until within 0.7 m, and gives up 15 s after the
                    // answer began.
                    if (!_arrived && Utils.DistanceXZ(_answerSpot, _s.Position) > 0.7f)
                    {
                        _s.GoTo(_answerSpot, 0.4f, false);
                        if (now - _answerStartedAt > 15f) end = "could not get there";
                    }
                    else
                    {
                        _s.Hold();
                        if (!_arrived)
                        {
                            _arrived = true;
                            _arrivedAt = now;
                            // On arrival, faces the same way the player faces, so the two sit side
                            // by side.
                            _s.FaceTowards(_s.Position + player.transform.forward * 5f);
                        }
                        // Waits 0.8 s after arriving before holding Sit, and renews it on each
                        // later tick.
                        if (now - _arrivedAt >= 0.8f && !Hold(Emotes.Sit) && !Live) end = "could not sit";
                    }
                    break;
                case AnswerKind.ComeOver:
                    // Walks over until within 2.3 m. Once arrived, the answer's end moves to 10 s
                    // from then.
                    if (!_arrived && away > 2.3f)
                    {
                        // Walks up to arm's length rather than standing on top of them.
                        _s.GoTo(at, 1.8f, false);
                    }
                    else
                    {
                        _s.Hold();
                        _s.FaceTowards(at);
                        if (!_arrived) { _arrived = true; _answerUntil = now + 10f; }
                    }
                    break;
            }
            if (end != null)
            {
                EndAnswer(end);
                return false;
            }
            // Only a continuing answer sets the status.
            _s.SetStatus(statusKey);
            return true;
        }

        /// <summary>
        /// Reads the emote id from the player's ZDO. A missing player, an invalid view or a missing
        /// ZDO gives 0.
        /// </summary>
        internal static int PlayerEmoteId(Player player)
        {
            var view = player != null ? player.m_nview : null;
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo == null ? 0 : zdo.GetInt(ZDOVars.s_emoteID, 0);
        }

        private Player _pendingFrom;
        private Emotes _pendingEmote = Emotes.NONE;
        private int _pendingId;
        private float _pendingAt;
        private float _nextAnswerAt;
        private AnswerKind _answer;
        private Player _answerTo;
        private Emotes _answerEmote = Emotes.NONE;
        private int _answerPlayerEmoteId;
        private float _answerUntil;
        private float _answerStartedAt;
        private float _answerTickedAt;
        private bool _arrived;
        private float _arrivedAt;
        private Vector3 _answerSpot;

        // ---------------------------------------------------------------- notice

        internal static bool GesturesOn { get { return InnConfig.Gestures == null || InnConfig.Gestures.Value; } }
        internal static bool AnswersOn { get { return InnConfig.AnswerPlayerEmotes == null || InnConfig.AnswerPlayerEmotes.Value; } }
        internal static bool LinesOn { get { return InnConfig.WorkAndBattleLines == null || InnConfig.WorkAndBattleLines.Value; } }

        /// <summary>Walking up close enough for "hello".</summary>
        private const float NoticeRange = 6f;
        /// <summary>
        /// Earliest time of the next NoticePlayer pass.
        /// </summary>
        private float _nextNotice;

        /// <summary>Looks at the closest player within reach and greets them once a day.</summary>
        internal void NoticePlayer()
        {
            // Runs at most every 0.6 s, and not while an answer is running.
            float now = Time.time;
            if (now < _nextNotice || _answer != AnswerKind.None || !_s.Valid || !_s._nview.IsOwner()) return;
            _nextNotice = now + 0.6f;
            // The hurt check runs only while idle, not seated at a meal and not in a social group.
            if (!Live && !_s.Meals._mealSitting && _s.Company._socialGroup == null) NoticeHurt();
            Player player = Player.GetClosestPlayer(_s.Position, NoticeRange);
            Character body = _s._body;
            if (player == null || body == null || Live || _s.Meals._mealSitting) return;
            // Turns even if it will not wave this time, so the greeting comes with being looked at.
            if (body.m_moveDir.sqrMagnitude < 0.01f)
            {
                Vector3 toward = player.GetEyePoint() - body.GetEyePoint();
                if (toward.sqrMagnitude > 0.01f) body.SetLookDir(toward.normalized, MoveGrace);
            }
            if (_s.Company._socialGroup != null) return;
            GreetPlayerOnce(player);
        }

        /// <summary>The day's notice of one player: the owner, a player back after days away and
        /// one seen for the first time get a gesture, Solitary settlers ignore strangers, and the
        /// rest are only looked at. Returns whether a greeting was given.</summary>
        internal bool GreetPlayerOnce(Player player, bool walking = false)
        {
            // Nothing while answering, live, seated, in a social group or not owned. Those cases
            // return before the day stamp is read, so they do not use up the day.
            if (player == null || _answer != AnswerKind.None || Live || !_s.Valid || !_s._nview.IsOwner()
                || _s.Meals._mealSitting || _s.Company._socialGroup != null) return false;
            var persist = SettlerPersistence.Of(_s._nview.GetZDO());
            int today = SettlerController.CurrentRoutineDay();
            if (persist.GreetedPlayerDay == today) return false;
            int onDay = persist.GreetedPlayerDay;
            // Stamped before the trait and gesture checks, so even a Solitary settler ignoring a
            // stranger uses up the day.
            persist.GreetedPlayerDay = today;
            // One return reason the whole day, whichever wins: the stamp is today's either way.
            int away = SettlementTidings.PlayerAwayFor(_s.Home);
            bool back = away >= AwayDays;
            // A stamp below zero counts as a first meeting.
            bool fresh = onDay < 0;
            // The return is written to the saga before the Solitary check, so it is recorded even
            // when no greeting follows.
            if (back) _s.Saga.Record(SagaKind.PlayerReturned, player.GetPlayerName(), away);
            bool mine = _s.OwnerId != 0L && _s.OwnerId == player.GetPlayerID();
            SettlerTrait trait = _s.Trait;
            if (trait == SettlerTrait.Solitary && !mine) return false;
            // A player seen before and not away long is only looked at. A Sociable settler has a
            // 30% chance of a line with a ten-minute cooldown. When walking, the turn and the line
            // are both skipped.
            if (!back && !fresh)
            {
                if (!walking)
                {
                    _s.FaceTowards(player.transform.position);
                    if (trait == SettlerTrait.Sociable && UnityEngine.Random.value < 0.3f)
                        SayOneOf("$inn_line_greet_player_", 4, 600f, 8f, to: player.GetPlayerName());
                }
                Diagnostics.Log("Innangard[emote]: " + _s.PanelName + " noticed " + player.GetPlayerName()
                    + " for the day (no gesture)");
                return false;
            }
            _s.FaceTowards(player.transform.position);
            // The owner gets a bow, everyone else a wave. If the gesture is refused, a short pause
            // still gives a look.
            Emotes emote = mine ? Emotes.Bow : Emotes.Wave;
            bool played = Play(emote, AnswerPause);
            if (back) SayWorkOrBattle("$inn_line_greet_back_", 4, 60f, 8f, to: player.GetPlayerName());
            else if (trait == SettlerTrait.Sociable) SayOneOf("$inn_line_greet_player_", 4, 60f, 8f, to: player.GetPlayerName());
            if (!played) RequestPause(1.5f);
            Diagnostics.Log("Innangard[emote]: " + _s.PanelName + " greeted " + player.GetPlayerName()
                + " for the day " + "(" + (played ? NameOf(emote) : "a look") + ")");
            return true;
        }

        /// <summary>Opens a chat with another settler: a wave, and a greeting line once per day.
        /// Returns whether the greeting line was spoken.</summary>
        internal bool OpenConversation(SettlerController with)
        {
            if (!_s.Valid || !_s._nview.IsOwner() || with == null) return false;
            // Waves on every call, whatever the day.
            Play(Emotes.Wave, 0f);
            var persistence = SettlerPersistence.Of(_s._nview.GetZDO());
            int today = SettlerController.CurrentRoutineDay();
            if (persistence.GreetedDay == today) return false;
            persistence.GreetedDay = today;
            // Published directly instead of through Speak, so no cooldown, hearing or on-screen
            // check applies. Random.Range(1, 5) picks a suffix from 1 to 4.
            _s.Company.PublishSocialLine(SettlerTalk.Addressed(
                "$inn_line_greet_" + UnityEngine.Random.Range(1, 5), with.DisplayName));
            return true;
        }

        /// <summary>
        /// Longer answers to a player's emote. None means no answer is running.
        /// </summary>
        private enum AnswerKind
        {
            None = 0,
            Join = 1,
            SitBeside = 2,
            ComeOver = 3,
        }
    }
}
