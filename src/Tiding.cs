using UnityEngine;

namespace Innangard
{
    // What a settlement can hear of. The name is stored in the tidings line and the number is
    // sent over the RPC, so values are numbered explicitly and never reordered.
    internal enum TidingKind
    {
        BossFelled = 0,
        CaravanArrived = 1,
        Feast = 2,
        MerchantArrived = 3,
        Newcomer = 4,
        PlanBuilt = 5,
        PlayerBuilt = 6,
        TierRaised = 7,
    }

    // One piece of a settlement's news, as SettlementTidings keeps it on the ledger.
    internal sealed class Tiding
    {
        internal readonly TidingKind Kind;
        // The routine day it happened.
        internal readonly int Day;
        internal readonly string Subject;
        internal readonly bool HasPosition;
        internal readonly Vector3 Position;
        // World time in milliseconds.
        internal readonly long At;
        // The ledger's running number, rising with every entry written.
        internal readonly int Seq;

        internal Tiding(TidingKind kind, int day, string subject, bool hasPosition, Vector3 position, long at, int seq)
        {
            Kind = kind;
            Day = day;
            Subject = subject ?? string.Empty;
            HasPosition = hasPosition;
            Position = position;
            At = at;
            Seq = seq;
        }

        internal int Age(int today)
        {
            // A Day later than today counts as age 0, never negative.
            return Mathf.Max(0, today - Day);
        }
    }
}
