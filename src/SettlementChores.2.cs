using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    // Claims settlers make on the settlement's chests: how much of an item one
    // of them is about to take out of a chest, and how many slots one of them
    // is about to fill in it, so that two settlers do not count on the same
    // items or the same room.
    internal static class SettlementChores
    {
        // One item in one chest; the key a taking is held under.
        private readonly struct Errand
        {
            /// <summary>
            /// Chests are keyed by Unity instance ID, so claims hold only for the loaded object and
            /// do not carry across reloads.
            /// </summary>
            internal Errand(int chest, string item)
            {
                Chest = chest;
                Item = item;
            }
            internal int Chest { get; }
            internal string Item { get; }
        }
        private static readonly Dictionary<Errand, Job> Taking = new Dictionary<Errand, Job>();
        private static readonly Dictionary<int, Job> Filling = new Dictionary<int, Job>();

        // Who holds a claim, how much it covers, and until when.
        private readonly struct Job
        {
            internal Job(ZDOID by, int amount, float until)
            {
                By = by;
                Amount = amount;
                Until = until;
            }
            internal ZDOID By { get; }
            internal int Amount { get; }
            internal float Until { get; }
        }

        // How much of an item in a chest someone other than the asker has
        // already claimed.
        internal static int BeingTakenFrom(Container chest, string item, ZDOID asking)
        {
            if (chest == null || string.IsNullOrEmpty(item))
            {
                return 0;
            }
            Errand key = new Errand(chest.GetInstanceID(), item);
            Job job;
            // Expired claims and the asker's own claim count as zero, so a settler never blocks
            // itself.
            return Taking.TryGetValue(key, out job) && Time.time < job.Until && job.By != asking ? job.Amount : 0;
        }

        internal static void WillTake(Container chest, string item, int amount, ZDOID who)
        {
            if (chest == null || string.IsNullOrEmpty(item) || amount <= 0)
            {
                return;
            }
            // A new taking replaces any earlier claim on the same chest and item, whoever held it,
            // rather than adding to it.
            Taking[new Errand(chest.GetInstanceID(), item)] = new Job(who, amount, Time.time + HeldFor);
        }

        internal static int SlotsSpokenFor(Container chest, ZDOID asking)
        {
            Job job;
            return chest != null && Filling.TryGetValue(chest.GetInstanceID(), out job) && Time.time < job.Until && job.By != asking
                ? job.Amount
                : 0;
        }

        internal static void WillFill(Container chest, int slots, ZDOID who)
        {
            if (chest == null || slots <= 0)
            {
                return;
            }
            int key = chest.GetInstanceID();
            int already;
            Job job;
            // Slots add up only while the same settler's claim is still live; another settler's or
            // an expired claim is replaced outright.
            already = Filling.TryGetValue(key, out job) && job.By == who && Time.time < job.Until ? job.Amount : 0;
            Filling[key] = new Job(who, already + slots, Time.time + HeldFor);
        }

        /// <summary>
        /// Drops every claim by this settler and, in the same sweep, every expired claim by anyone;
        /// the sweep is the only place expired entries leave the maps.
        /// </summary>
        internal static void Release(ZDOID who)
        {
            // Keys are gathered first because a Dictionary cannot be changed while it is being
            // enumerated.
            Stale.Clear();
            foreach (KeyValuePair<Errand, Job> pair in Taking)
            {
                if (pair.Value.By == who || Time.time >= pair.Value.Until)
                {
                    Stale.Add(pair.Key);
                }
            }
            foreach (Errand key in Stale)
            {
                Taking.Remove(key);
            }

            StaleRooms.Clear();
            foreach (KeyValuePair<int, Job> pair in Filling)
            {
                if (pair.Value.By == who || Time.time >= pair.Value.Until)
                {
                    StaleRooms.Add(pair.Key);
                }
            }
            foreach (int key in StaleRooms)
            {
                Filling.Remove(key);
            }
        }

        // Long enough to cover a walk to a place thirty metres off either way;
        // each end is cleared explicitly the moment the trip is known impossible.
        private const float HeldFor = 180f;

        private static readonly List<Errand> Stale = new List<Errand>();
        private static readonly List<int> StaleRooms = new List<int>();
    }
}
