using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// One decision about what the resident should do right now.
    /// </summary>
    internal readonly struct SettlerIntent
    {
        internal readonly IntentKind Kind;
        // What is being fought.
        internal readonly Character Target;
        // Where the movement goes. Absent for standing and anything fought, which are
        // decisions about the spot the body is already on.
        internal readonly Vector3 Destination;
        internal readonly bool HasDestination;
        // How close to the destination counts as there.
        internal readonly float StopDistance;
        // Run rather than walk.
        internal readonly bool Run;

        // The diagnostic status and the time the intent is held.
        internal readonly string StatusKey;
        internal readonly float MinHold;
        // The claim the evaluator used, shown after the kind in the status text.
        internal readonly string Source;
        /// <summary>
        /// Default has Kind None and no target or destination.
        /// </summary>
        internal static readonly SettlerIntent None = default;

        internal bool IsNone => Kind == IntentKind.None;

        // Lower wins.
        internal int Band
        {
            get
            {
                switch (Kind)
                {
                    case IntentKind.Survive: return 1;
                    case IntentKind.Fight: return 2;
                    case IntentKind.Shelter: return 3;
                    case IntentKind.Eat:
                    case IntentKind.Rest: return 4;
                    case IntentKind.Work: return 5;
                    case IntentKind.Idle: return 6;
                    default: return int.MaxValue;
                }
            }
        }

        private SettlerIntent(IntentKind kind, Character target, Vector3 destination,
            bool hasDestination, float stopDistance, bool run, string statusKey, float minHold,
            string source)
        {
            Kind = kind;
            Target = target;
            Destination = destination;
            HasDestination = hasDestination;
            StopDistance = stopDistance;
            Run = run;
            StatusKey = statusKey;
            MinHold = minHold;
            Source = source;
        }

        internal static SettlerIntent Move(IntentKind kind, Vector3 destination, float stopDistance, bool run, string statusKey, string source, float minHold = 0f)
        {
            return new SettlerIntent(kind, null, destination, true, stopDistance, run, statusKey, minHold, source);
        }

        internal static SettlerIntent Stay(IntentKind kind, string statusKey, string source, float minHold = 0f)
        {
            return new SettlerIntent(kind, null, Vector3.zero, false, 0f, false, statusKey, minHold, source);
        }

        internal static SettlerIntent Combat(IntentKind kind, Character target, string statusKey, string source, float minHold = 0f)
        {
            return new SettlerIntent(kind, target, Vector3.zero, false, 0f, false, statusKey, minHold, source);
        }

        /// <summary>
        /// Whether this one names the same errand as <paramref name="other"/>: the same kind, and
        /// the same target or destinations within half a metre of each other on the ground plane.
        /// </summary>
        internal bool IsSameErrand(in SettlerIntent other)
        {
            if (Kind != other.Kind)
            {
                return false;
            }
            // When either side has a target, only the targets are compared and destinations are
            // ignored.
            if (Target != null || other.Target != null)
            {
                return Target == other.Target;
            }
            if (HasDestination != other.HasDestination)
            {
                return false;
            }
            if (!HasDestination)
            {
                return true;
            }
            // Compared on the ground plane only, so a point 0.4 m away but 3 m higher is still the
            // same errand.
            return Utils.DistanceXZ(Destination, other.Destination) <= 0.5f;
        }

        /// <summary>
        /// Only the status key changes; the errand stays the same.
        /// </summary>
        internal SettlerIntent WithStatus(string statusKey)
        {
            return new SettlerIntent(Kind, Target, Destination, HasDestination, StopDistance, Run, statusKey, MinHold, Source);
        }

        /// <summary>
        /// The kind in lower case, followed by the source after a colon when there is one.
        /// </summary>
        internal string Describe()
        {
            string family = Kind.ToString().ToLowerInvariant();
            // For example Work with source "farm" gives "work:farm"; with no source it gives just
            // "work".
            return string.IsNullOrEmpty(Source) ? family : family + ":" + Source;
        }
    }
}
