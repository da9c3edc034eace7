using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    // Resolves which errand a settler is on.
    //
    // Each tick the caller proposes intents and resolves them: the lowest band wins, a stronger
    // proposal interrupts the held one, a weaker one never does, and one of the same band only
    // takes over once the held intent's minimum hold has passed.
    internal sealed class IntentArbiter
    {
        /// <summary>
        /// Small lists kept and reused across ticks, so a tick does not allocate.
        /// </summary>
        private readonly List<SettlerIntent> _proposals = new List<SettlerIntent>(4);

        // holds the proposals of the most recent Resolve so DescribeForOverlay can show who won
        private readonly List<SettlerIntent> _lastProposals = new List<SettlerIntent>(4);

        private SettlerIntent _active;
        private float _activeSince;

        internal SettlerIntent Active
        {
            get { return _active; }
        }

        internal bool HasAnyProposal
        {
            get { return _proposals.Count > 0; }
        }

        internal float ActiveAge
        {
            // Counts from the moment the held errand was first taken, which a same-errand refresh
            // in Resolve does not reset.
            get { return _active.IsNone ? 0f : Time.time - _activeSince; }
        }

        // ------------------------------------------------------------------ per-tick API

        // Clears the previous tick's proposals; Propose and Resolve follow.
        internal void BeginTick()
        {
            _proposals.Clear();
        }

        // One proposal per kind for the tick — a later Propose of the same kind replaces the
        // earlier one.
        internal void Propose(in SettlerIntent intent)
        {
            // A None proposal is dropped here, so Resolve never sees one as a candidate.
            if (intent.IsNone)
            {
                return;
            }

            for (int i = 0; i < _proposals.Count; i++)
            {
                if (_proposals[i].Kind == intent.Kind)
                {
                    _proposals[i] = intent;
                    return;
                }
            }

            _proposals.Add(intent);
        }

        // Attaches a status to the tick's proposal of the given kind. Without one, a new Stay
        // proposal of that kind carries the status.
        internal void NoteStatus(IntentKind kind, string statusKey, string source)
        {
            if (kind == IntentKind.None || string.IsNullOrEmpty(statusKey))
            {
                return;
            }

            for (int i = 0; i < _proposals.Count; i++)
            {
                if (_proposals[i].Kind == kind)
                {
                    _proposals[i] = _proposals[i].WithStatus(statusKey);
                    return;
                }
            }

            // Zero minimum hold, so this status-only Stay can be replaced by a rival in its band
            // on the next tick.
            _proposals.Add(SettlerIntent.Stay(kind, statusKey, source, 0f));
        }

        internal bool HasProposal(IntentKind kind)
        {
            for (int i = 0; i < _proposals.Count; i++)
            {
                if (_proposals[i].Kind == kind)
                {
                    return true;
                }
            }
            return false;
        }

        // Picks the winner this tick. activeStillValid is the caller's check that the held
        // intent still applies; when false the best proposal replaces it.
        internal SettlerIntent Resolve(bool activeStillValid)
        {
            _lastProposals.Clear();
            _lastProposals.AddRange(_proposals);

            // head: the lowest-band proposal, first wins on a tie
            SettlerIntent head = SettlerIntent.None;
            for (int i = 0; i < _proposals.Count; i++)
            {
                // Strict less-than, so on equal bands the proposal made first that tick stays the
                // head.
                if (!head.IsNone && _proposals[i].Band >= head.Band)
                {
                    continue;
                }
                head = _proposals[i];
            }

            if (head.IsNone)
            {
                // no proposals at all: drop anything held
                Set(SettlerIntent.None);
                return _active;
            }

            if (_active.IsNone || !activeStillValid)
            {
                Set(head);
                return _active;
            }

            // A lower band number is stronger: it takes over even inside the held intent's minimum
            // hold.
            if (head.Band < _active.Band)
            {
                Set(head);
                return _active;
            }

            if (head.IsSameErrand(_active))
            {
                // keep the original acquisition time — the same errand is not a new one
                _active = head;
                return _active;
            }

            // Example: with MinHold 2 and the intent held for 1.5 s, a rival in the same band
            // waits; at 2 s it takes over.
            if (head.Band > _active.Band || Time.time - _activeSince < _active.MinHold)
            {
                return _active;
            }

            Set(head);
            return _active;
        }

        // Called once on settler despawn / stand-down — no proposals, no memory.
        internal void Clear()
        {
            _proposals.Clear();
            _lastProposals.Clear();
            Set(SettlerIntent.None);
        }

        private void Set(in SettlerIntent intent)
        {
            // Resets the hold timer only for a truly new errand, so re-setting the same errand and
            // kind keeps its age.
            if (!_active.IsSameErrand(in intent) || _active.Kind != intent.Kind)
            {
                _activeSince = Time.time;
            }
            _active = intent;
        }

        // The active intent and the proposals it beat, for a debug overlay
        internal string DescribeForOverlay()
        {
            if (_active.IsNone && _lastProposals.Count == 0)
            {
                return string.Empty;
            }

            string activePart = _active.IsNone
                ? "none"
                : _active.Describe();

            string lost = string.Empty;
            for (int i = 0; i < _lastProposals.Count; i++)
            {
                // Lists every proposal from the last Resolve that differs from the active one,
                // including weaker ones that Resolve never weighed against it.
                if (!_lastProposals[i].IsSameErrand(_active) || _lastProposals[i].Kind != _active.Kind)
                {
                    lost = (lost.Length == 0 ? lost : lost + ", ") + _lastProposals[i].Describe();
                }
            }

            return lost.Length == 0 ? activePart : activePart + " <- " + lost;
        }
    }
}
