/*
 * Holds one saga moment as fixed fields plus a mutable Told count; Same matches entries by kind,
 * day, number and subject, and Age counts days since it.
 */
using UnityEngine;

namespace Innangard
{
    // One remembered moment of a settler's saga.
    internal sealed class SagaEntry
    {
        internal readonly SagaKind Kind;
        internal readonly int Day;
        internal readonly string Subject;
        internal readonly int Number;
        // Chapter heads (the arrival, the first fall) are never evicted for room.
        internal readonly bool Milestone;

        internal int Told { get; set; }

        internal SagaEntry(SagaKind kind, int day, string subject, int number, bool milestone, int told)
        {
            Kind = kind;
            Day = day;
            // Null becomes empty so the ordinal comparison in Same never meets null.
            Subject = subject ?? string.Empty;
            Number = number;
            Milestone = milestone;
            Told = told;
        }

        internal bool Same(SagaEntry other)
        {
            // Milestone and Told are ignored, so a copy that has been told more still matches.
            return other != null && other.Kind == Kind && other.Day == Day && other.Number == Number
                && string.Equals(other.Subject, Subject, System.StringComparison.Ordinal);
        }

        internal int Age(int today)
        {
            // Clamped at zero: an entry dated day 10, read on day 7, gives 0 rather than -3.
            return Mathf.Max(0, today - Day);
        }
    }
}
