using System;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// What a settler is trying to do, as a single value the body's brain alone interprets.
    /// </summary>
    /// <remarks>
    /// The drives do not move or turn the body themselves; they only request an intent, and <see cref="SettlerAI"/>
    /// is the one place that maps a Kind to an action.
    ///
    /// Kinds are ordered by importance on purpose: fleeing flame outranks a fight,
    /// and a fight outranks supper.
    /// </remarks>
    internal enum IntentKind
    {
        /// <summary>
        /// None is the zero value, so default(SettlerIntent) and SettlerIntent.None both have Kind
        /// None.
        /// </summary>
        None,

        /// <summary>Run from flame. Nothing else is worth doing next to it.</summary>
        Survive,

        /// <summary>Engage or seek the target.</summary>
        Fight,

        /// <summary>Get back inside the walls.</summary>
        Shelter,

        Eat,

        /// <summary>Walk to the assigned bed and stay there when the walk is done.</summary>
        Rest,

        /// <summary>Take part in the settlement's work.</summary>
        Work,

        Idle,
    }

    /// <summary>
    /// A request from one of a settler's decisions, read by the body's brain once for each.
    /// </summary>
    internal readonly struct SettlerIntent
    {
        /// <summary>
        /// Left at its default: Kind None, no target, no destination, zero distances and null
        /// strings.
        /// </summary>
        internal static readonly SettlerIntent None;

        /// <summary>
        /// Whether nothing is requested.
        /// </summary>
        internal bool IsNone
        {
            get { return Kind == IntentKind.None; }
        }

        /// <summary>Priority band of the kind; lower is more important, and eating and resting share one.</summary>
        internal int Band
        {
            get
            {
                // The rank comes from this switch, not from the enum's numeric values. Eat and
                // Rest differ as values but share band 4.
                switch (Kind)
                {
                    case IntentKind.Survive:
                        return 1;
                    case IntentKind.Fight:
                        return 2;
                    case IntentKind.Shelter:
                        return 3;
                    case IntentKind.Eat:
                    case IntentKind.Rest:
                        return 4;
                    case IntentKind.Work:
                        return 5;
                    case IntentKind.Idle:
                        return 6;
                    default:
                        // None, and any kind not listed here, ranks below Idle.
                        return int.MaxValue;
                }
            }
        }

        internal readonly IntentKind Kind;

        /// <summary>The creature a fight is aimed at.</summary>
        internal readonly Character Target;

        /// <summary>Where the walk ends. Not a goal, and not a claimed spot: a place to stand while there.</summary>
        internal readonly Vector3 Destination;

        /// <summary>
        /// A separate flag, because Vector3.zero is a real position. Move always sets it, and Stay
        /// and Combat never do.
        /// </summary>
        internal readonly bool HasDestination;

        /// <summary>The radius that counts as arrived.</summary>
        internal readonly float StopDistance;

        /// <summary>Run rather than walk.</summary>
        internal readonly bool Run;

        /// <summary>What this wants the player to read overhead.</summary>
        internal readonly string StatusKey;

        /// <summary>
        /// The least time the brain keeps this for.
        /// </summary>
        internal readonly float MinHold;
        internal readonly string Source;

        private SettlerIntent(
            IntentKind kind,
            Character target,
            Vector3 destination,
            bool hasDestination,
            float stopDistance,
            bool run,
            string statusKey,
            float minHold,
            string source
)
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

        /// <summary>
        /// A request to walk to a place.
        /// </summary>
        internal static SettlerIntent Move(IntentKind kind, Vector3 destination, float stopDistance, bool run, string statusKey, string source, float minHold = 0f)
        {
            return new SettlerIntent(kind, null, destination, true, stopDistance, run, statusKey, minHold, source);
        }

        internal static SettlerIntent Stay(IntentKind kind, string statusKey, string source, float minHold = 0f)
        {
            return new SettlerIntent(kind, null, Vector3.zero, false, 0f, false, statusKey, minHold, source);
        }

        /// <summary>
        /// The kind is taken as given and is not forced to Fight. No destination is carried.
        /// </summary>
        internal static SettlerIntent Combat(IntentKind kind, Character target, string statusKey, string source, float minHold = 0f)
        {
            return new SettlerIntent(kind, target, Vector3.zero, false, 0f, false, statusKey, minHold, source);
        }

        /// <summary>
        /// Whether a repeat of this intent is the same errand as the one already being worked on, so the path, the say and everything else keyed on it survive.
        /// </summary>
        internal bool IsSameErrand(in SettlerIntent other)
        {
            if (Kind != other.Kind)
            {
                return false;
            }

            // A fight is about a creature, not a place.
            if (Target != null || other.Target != null)
            {
                // When either side has a target, only the same target counts. When both targets
                // are null, the comparison falls through to the destination checks.
                return Target == other.Target;
            }

            if (HasDestination != other.HasDestination)
            {
                return false;
            }

            if (!HasDestination)
            {
                // Two intents of the same kind with no destination and no target are always the
                // same errand. StopDistance, Run, StatusKey, MinHold and Source are never
                // compared.
                return true;
            }

            // Half a metre apart is still the same place.
            return Utils.DistanceXZ(Destination, other.Destination) <= 0.5f;
        }

        /// <summary>The same request with another overhead status.</summary>
        internal SettlerIntent WithStatus(string statusKey)
        {
            // Everything except the status is kept, including MinHold and Source.
            return new SettlerIntent(Kind, Target, Destination, HasDestination, StopDistance, Run, statusKey, MinHold, Source);
        }

        /// <summary>Short text for logs: the kind, and the source when there is one.</summary>
        internal string Describe()
        {
            // For example, Rest with no source gives "rest", and Work with source "chop" gives
            // "work:chop".
            string text = Kind.ToString().ToLowerInvariant();
            if (!string.IsNullOrEmpty(Source))
            {
                text = text + ":" + Source;
            }

            return text;
        }
    }
}
