using System.Collections.Generic;
using Innangard;
using UnityEngine;

// A harvest job's whole body, minus what differs between harvesting kinds.
//
// A harvest is: remember the spot where the work was done, collect whatever of your own it dropped,
// haul it home the moment the carry cap is reached, walk to your own drops before working again, and
// when there is nothing left to do rest.
//
// What a subclass still decides is exactly what differs: which role it serves, which object it works
// on and how, and what it says while doing so.
namespace Innangard.Jobs
{
    internal abstract class HarvestJob : ISettlerJob
    {
        // Where work was done. Remembers the spot from which the work was done, not where a drop
        // happens to be lying; each spot is forgotten on its own lifetime and covers its own radius.
        private const float SiteRadius = 8f;
        private const float SiteLifetime = 180f;
        private const int MostSites = 8;
        protected const float PickupReach = 2.5f;
        protected const float RunIfFurtherThan = 8f;
        private readonly HarvestSites _sites = new HarvestSites(SiteRadius, SiteLifetime, MostSites);

        public abstract SettlerRole Role { get; }

        // The tag used in the log, and the status shown while collecting drops.
        protected abstract string LogTag { get; }
        protected abstract string CollectStatus { get; }

        // One work attempt. The base class does everything around that attempt.
        protected abstract void WorkTick(SettlerController s);

        public virtual void Enter(SettlerController s)
        {
            _sites.Clear();
            _dropTarget = null;
        }

        public virtual void Exit(SettlerController s)
        {
            _sites.Clear();
            _dropTarget = null;
            // A worker waiting to sit may have been taken off the job meanwhile; do not leave it
            // waiting for no harvest at all.
            s.Seats.StopWaitingSit();
        }

        /// <summary>
        /// Order per tick: own drops nearby, then a full pack goes home, then walking to own drops,
        /// then the work. An uninterruptible work step skips hauling and the walk to drops.
        /// </summary>
        public void Tick(SettlerController s)
        {
            Observe(s);
            // Expired sites go first, so that neither the collection nor the search below matches
            // drops at them.
            _sites.ForgetStale();

            // Its own drops nearby come up first.
            if (_sites.Count > 0)
                s.CollectNearbyWhere(IsOwnHarvest);

            // Even with a full pack, work in progress carries on; hauling waits until
            // Interruptible returns true.
            if (!Interruptible(s))
            {
                WorkTick(s);
                return;
            }

            // A full pack goes home regardless.
            if (s.ShouldHaulNow())
            {
                // The drop being walked to is dropped, so the search starts afresh once the pack
                // is empty.
                _dropTarget = null;
                if (!s.HaulToStorage())
                    RestWhenIdle(s, "$inn_doing_carrying_all_it_can");
                return;
            }

            // Then its own drops, and only when there are none of those the work itself.
            if (!SeekDrops(s))
                WorkTick(s);
        }

        // Notes what the job needs noting before its tick.
        protected virtual void Observe(SettlerController s)
        {
        }

        // False while the work in progress must not be interrupted.
        protected virtual bool Interruptible(SettlerController s)
        {
            return true;
        }

        protected void MarkHarvestSite(Vector3 position)
        {
            _sites.Mark(position);
        }

        private bool IsOwnHarvest(ItemDrop drop)
        {
            return drop != null && _sites.Covers(drop.transform.position);
        }

        // Walks to whatever drop is loose inside a remembered site's radius; false once there is
        // nothing of its own left to fetch.
        private bool SeekDrops(SettlerController s)
        {
            // With no sites left IsOwnHarvest can match nothing, so the search is skipped.
            if (_sites.Count == 0)
            {
                _dropTarget = null;
                return false;
            }
            return SeekDrop(s, ref _dropTarget,
                () => s.FindNearestDropWhere(IsOwnHarvest, true, 0f, false),
                LogTag, "drop", CollectStatus, SettlerWork.TargetKind.Harvest);
        }

        // Per worker: which drop it is walking at, since when, and how far off it started.
        private static readonly Dictionary<int, DropWalk> DropWalks = new Dictionary<int, DropWalk>();
        private struct DropWalk
        {
            internal int TargetId;
            internal float Since;
            internal float From;
        }
        private ItemDrop _dropTarget;

        // Gives the drop at least 60s, or two seconds per metre of its starting distance if that is
        // longer, before deciding it cannot be reached.
        private const float LeastDropWalkPatience = 60f;
        private const float DropWalkSecondsPerMetre = 2f;

        // True once a worker has walked at this drop for longer than getting there fairly takes.
        // Remembered per worker; walking at a different drop starts the clock again.
        private static bool WalkedTooLongTo(
            SettlerController s, ItemDrop target, Vector3 where, string logTag, string dropNoun)
        {
            int owner = s.GetInstanceID();
            int want = target.GetInstanceID();
            DropWalk walking;
            // The clock starts on the first call for a drop, and that call never gives up. The
            // entry is replaced by another drop and removed on giving up or when a drop is taken up
            // afresh.
            if (!DropWalks.TryGetValue(owner, out walking) || walking.TargetId != want)
            {
                DropWalks[owner] = new DropWalk
                {
                    TargetId = want,
                    Since = Time.time,
                    From = s.DistanceTo(where)
                };
                return false;
            }

            // A drop 50m off at the start gets 100s; one 20m off gets the 60s floor.
            float patience = Mathf.Max(
                LeastDropWalkPatience, walking.From * DropWalkSecondsPerMetre);
            if (Time.time - walking.Since <= patience)
                return false;

            DropWalks.Remove(owner);
            Diagnostics.Log($"Innangard[{logTag}]: {s.PanelName} has walked " +
                $"{Time.time - walking.Since:0}s towards a {dropNoun} {walking.From:0.0}m off " +
                $"and is still {s.DistanceTo(where):0.0}m from it; skipping it");
            return true;
        }

        // Walk to a drop and pick it up. `target` is the current answer of the search; when it is gone
        // the next one is asked for. Whatever cannot be taken or reached is blacklisted, so the search
        // does not head back to the same thing.
        internal static bool SeekDrop(
            SettlerController s, ref ItemDrop target, System.Func<ItemDrop> findNext,
            string logTag, string dropNoun, string status, SettlerWork.TargetKind kind = SettlerWork.TargetKind.Drop)
        {
            // A drop whose network view is gone or invalid no longer exists for the game, so the
            // next one is asked for.
            if (target == null || target.m_nview == null || !target.m_nview.IsValid())
            {
                target = findNext();
                // Something to walk to: the worker stops waiting to sit and stands up for it.
                if (target != null) { s.Seats.StopWaitingSit(); s.Hold(); DropWalks.Remove(s.GetInstanceID()); }
            }
            if (target == null) return false;

            Vector3 where = target.transform.position;
            // Reach is measured in 3D so that a drop above or below the worker is not taken as
            // reached.
            if (s.DistanceTo3D(where) <= PickupReach)
            {
                s.Hold();
                string what = target.m_itemData?.m_shared != null
                    ? $"{target.m_itemData.m_stack} x {target.m_itemData.m_shared.m_name}" : target.name;
                if (!s.TryPickup(target))
                {
                    // The drop refused; blacklisting stops it being found and refused again.
                    Diagnostics.Log($"Innangard[{logTag}]: pickup failed, blacklisting drop");
                    s.BlacklistDrop(target);
                }
                else
                    Diagnostics.Log($"Innangard[{logTag}]: {s.PanelName} picked up {what}");
                // Cleared whether or not the pickup worked. The forced scan lets the next search
                // see the drop gone. True means this tick was spent.
                target = null;
                s.ForceDropScan();
                return true;
            }

            // Arrived as near as the ground allows but still out of reach: set it aside.
            if (s.ArrivedOnTheFlat(where, 1.2f))
            {
                s.SetAsideOutOfReach(target, logTag);
                target = null;
                return false;
            }

            // Walked at long enough that it is not going to be reached.
            if (WalkedTooLongTo(s, target, where, logTag, dropNoun))
            {
                s.BlacklistDrop(target);
                target = null;
                return false;
            }

            // Beyond RunIfFurtherThan (8m) the worker runs; nearer it walks.
            s.GoTo(where, 1.2f, run: s.DistanceTo(where) > RunIfFurtherThan, kind);
            // Read straight after GoTo, so it reports the path just asked for.
            if (s.Ai.PathBlocked)
            {
                Diagnostics.Log($"Innangard[{logTag}]: {dropNoun} unreachable, skipping");
                s.BlacklistDrop(target);
                target = null;
                return false;
            }
            s.SetStatus(status);
            return true;
        }

        // The same walk for a loose drop, without logging each step.
        internal static bool SeekLooseDrop(
            SettlerController s, ref ItemDrop target, System.Func<ItemDrop> findNext, string status,
            SettlerWork.TargetKind kind = SettlerWork.TargetKind.Drop)
        {
            if (target == null || target.m_nview == null || !target.m_nview.IsValid())
            {
                target = findNext();
                if (target != null) DropWalks.Remove(s.GetInstanceID());
            }
            if (target == null)
                return false;

            // Unlike SeekDrop, this runs on every tick that has a target, not only when a new one
            // is found.
            s.Seats.StopWaitingSit();
            Vector3 where = target.transform.position;
            if (s.DistanceTo3D(where) <= PickupReach)
            {
                s.Hold();
                if (!s.TryPickup(target))
                    s.BlacklistDrop(target);
                target = null;
                s.ForceDropScan();
                // The status is set after a pickup too, so it stays shown between drops.
                s.SetStatus(status);
                return true;
            }

            if (s.ArrivedOnTheFlat(where, 1.2f))
            {
                s.SetAsideOutOfReach(target, "harvest");
                target = null;
                return false;
            }

            if (WalkedTooLongTo(s, target, where, "harvest", "loose drop"))
            {
                s.BlacklistDrop(target);
                target = null;
                return false;
            }

            s.GoTo(where, 1.2f, run: s.DistanceTo(where) > RunIfFurtherThan, kind);
            if (s.Ai.PathBlocked)
            {
                s.BlacklistDrop(target);
                target = null;
                return false;
            }
            s.SetStatus(status);
            return true;
        }

        // Pass the time as a worker with nothing at all to do does.
        internal static void RestWhenIdle(SettlerController s, string status)
        {
            // whyOnFoot is true, so the status is kept while it rests.
            s.Leisure.PassTheTime(status, whyOnFoot: true);
        }
    }
}
