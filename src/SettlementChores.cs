using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    /// Reservations settlers place on the settlement's containers: how much of an item one of
    /// them is about to take from a chest, and how many free slots it means to fill, so that
    /// the others counting the same chest leave those out.
    ///
    /// A reservation holds until its settler releases it or a few minutes have passed.
    internal static class SettlementChores
    {
        /// Held only while the job is being done. Longer would keep counting a job that had
        /// failed.
        private const float HeldFor = 180f;

        /// <summary>
        /// One reservation per chest and item. A later WillTake from any settler replaces it.
        /// </summary>
        private static readonly Dictionary<Errand, Job> Taking  = new();
        private static readonly Dictionary<int, Job>    Filling = new();
        private static readonly List<Errand> Stale = new();
        private static readonly List<int>    StaleRooms = new();

        /// How much of this, from this chest, has another settler already named for it?
        internal static int BeingTakenFrom(Container chest, string item, ZDOID asking)
        {
            if (chest == null || string.IsNullOrEmpty(item))
                return 0;
            var key = new Errand(chest.GetInstanceID(), item);
            // A settler's own reservation is never subtracted from its own count. Expired entries
            // count as zero even before Release removes them.
            if (!Taking.TryGetValue(key, out var job) || Time.time >= job.Until
                || job.By == asking)
            {
                return 0;
            }
            return job.Amount;
        }

        internal static void WillTake(Container chest, string item, int amount, ZDOID who)
        {
            if (chest == null || string.IsNullOrEmpty(item) || amount <= 0)
                return;
            Taking[new Errand(chest.GetInstanceID(), item)] =
                new Job(who, amount, Time.time + HeldFor);
        }

        /// How many free slots in this chest has another settler already named for it?
        internal static int SlotsSpokenFor(Container chest, ZDOID asking)
        {
            if (chest == null
                || !Filling.TryGetValue(chest.GetInstanceID(), out var job)
                || Time.time >= job.Until || job.By == asking)
            {
                return 0;
            }
            return job.Amount;
        }

        internal static void WillFill(Container chest, int slots, ZDOID who)
        {
            if (chest == null || slots <= 0)
                return;
            var room = chest.GetInstanceID();

            // The same settler naming the same chest again adds to what it already holds
            // rather than overwriting it.
            var held = Filling.TryGetValue(room, out var job) && job.By == who
                       && Time.time < job.Until
                ? job.Amount
                : 0;
            Filling[room] = new Job(who, held + slots, Time.time + HeldFor);
        }

        /// Drops everything this settler holds, along with any reservation that has expired.
        internal static void Release(ZDOID who)
        {
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws.
            Stale.Clear();
            foreach (var pair in Taking)
            {
                if (pair.Value.By == who || Time.time >= pair.Value.Until)
                    Stale.Add(pair.Key);
            }
            foreach (var key in Stale)
                Taking.Remove(key);

            StaleRooms.Clear();
            foreach (var pair in Filling)
            {
                if (pair.Value.By == who || Time.time >= pair.Value.Until)
                    StaleRooms.Add(pair.Key);
            }
            foreach (var key in StaleRooms)
                Filling.Remove(key);
        }

        /// <summary>
        /// Used as a dictionary key, with the default field-by-field equality.
        /// </summary>
        private readonly struct Errand
        {
            internal Errand(int chest, string item)
            {
                Chest = chest;
                Item = item;
            }

            internal int Chest { get; }
            internal string Item { get; }
        }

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
    }
}
