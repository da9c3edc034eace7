using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Jobs
{
    /// <summary>
    /// Base for jobs that mark harvest sites and treat drops lying near those sites as their own,
    /// collecting and hauling them between work ticks.
    /// </summary>
    internal abstract class HarvestJob : ISettlerJob
    {
		/// <summary>
		/// A drop within 8 m of a marked site counts as this job's harvest; a new mark within 8 m
		/// of an old site only renews the old one.
		/// </summary>
		private const float SiteRadius = 8f;
		/// <summary>
		/// Seconds a site stays marked after it was last renewed.
		/// </summary>
		private const float SiteLifetime = 180f;
		/// <summary>
		/// With 8 sites already held, marking a ninth evicts the oldest-added one.
		/// </summary>
		private const int MostSites = 8;
		protected const float PickupReach = 2.5f;
        protected const float RunIfFurtherThan = 8f;

        private readonly HarvestSites _sites = new HarvestSites(SiteRadius, SiteLifetime, MostSites);
        private ItemDrop _dropTarget;

        /// <summary>
        /// How long a drop walk may last - whichever is longer of a fixed allowance and
        /// [DropWalkSecondsPerMetre] seconds for every metre the drop was off at the start.
        /// </summary>
        private const float LeastDropWalkPatience = 60f;
        /// <summary>
        /// A drop 45 m off at the start gets max(60, 45 x 2) = 90 s; anything under 30 m gets the
        /// 60 s floor.
        /// </summary>
        private const float DropWalkSecondsPerMetre = 2f;

        public abstract SettlerRole Role { get; }
        protected abstract string LogTag { get; }
        protected abstract string CollectStatus { get; }

        /// <summary>The work tick this job performs when nothing more important is happening.</summary>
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
            s.Seats.StopWaitingSit();
        }

        public void Tick(SettlerController s)
        {
            // Observe runs first so a kill seen this tick is marked as a site before the
            // collection and drop seek below.
            Observe(s);
            _sites.ForgetStale();

            if (_sites.Count > 0)
            {
                // Skipped when no site is marked, so nothing is collected under this job's name
                // with no kill behind it.
                s.CollectNearbyWhere(IsOwnHarvest);
            }

            // While not interruptible the work tick runs alone: no hauling and no walking off
            // after drops.
            if (!Interruptible(s))
            {
                WorkTick(s);
                return;
            }
            if (s.ShouldHaulNow())
            {
                // The drop being walked to is dropped here, so after hauling the next one is found
                // afresh.
                _dropTarget = null;
                if (!s.HaulToStorage())
                {
                    RestWhenIdle(s, "$inn_doing_carrying_all_it_can");
                }
                return;
            }
            if (!SeekDrops(s))
            {
                WorkTick(s);
            }
        }

        /// <summary>Called at the start of every tick, before anything else.</summary>
        protected virtual void Observe(SettlerController s)
        {
        }

        /// <summary>Whether hauling and drop collection may preempt the work tick.</summary>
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

        private bool SeekDrops(SettlerController s)
        {
            // With no sites nothing counts as own harvest, so any remembered target is let go and
            // the work tick runs.
            if (_sites.Count == 0)
            {
                _dropTarget = null;
                return false;
            }
            return SeekDrop(s, ref _dropTarget,
                () => s.FindNearestDropWhere(IsOwnHarvest),
                LogTag, "drop", CollectStatus, SettlerWork.TargetKind.Harvest);
        }

        /// <summary>
        /// Walks to a drop and picks it up, staying on the same drop from tick to tick
        /// until it is picked up or given up.
        /// </summary>
        internal static bool SeekDrop(SettlerController s, ref ItemDrop target, System.Func<ItemDrop> findNext,
			string logTag, string dropNoun, string status, SettlerWork.TargetKind kind = SettlerWork.TargetKind.Drop)
        {
            // A drop destroyed or despawned since the last tick leaves a null or invalid view; a
            // new one is looked up then.
            if (target == null || target.m_nview == null || !target.m_nview.IsValid())
            {
                target = findNext();
                if (target != null)
                {
                    // Only when a new target is taken up does the settler stand up and stop
                    // moving, so it is not pulled from a walk already under way.
                    s.Seats.StopWaitingSit();
                    s.Hold();
                    DropWalks.Remove(s.GetInstanceID());
                }
            }
            if (target == null)
            {
                return false;
            }

            var at = target.transform.position;
            // Reach is measured in 3D, so a drop straight overhead at the right height still
            // counts as out of reach.
            if (s.DistanceTo3D(at) <= PickupReach)
            {
                s.Hold();
                string what = target.m_itemData?.m_shared != null
                    ? $"{target.m_itemData.m_stack} x {target.m_itemData.m_shared.m_name}"
                    : target.name;
                // A failed pickup blacklists the drop so the same drop is not tried again every
                // tick.
                if (!s.TryPickup(target))
                {
                    Diagnostics.Log($"Innangard[{logTag}]: pickup failed, blacklisting drop");
                    s.BlacklistDrop(target);
                }
                else
                {
                    Diagnostics.Log($"Innangard[{logTag}]: {s.PanelName} picked up {what}");
                }
                // After a pickup, or a failed one, the target is cleared and a rescan forced so
                // the next drop is picked from fresh data.
                target = null;
                s.ForceDropScan();
                return true;
            }

            // Impassable from the ground: it is on the underside of a deck, or behind
            // something too tall - not really off to one side. Stop circling it and
            // drop the target so the usual "nothing to do" paths take over.
            if (s.ArrivedOnTheFlat(at, 1.2f))
            {
                Diagnostics.Log($"Innangard[{logTag}]: {dropNoun} out of reach from the ground, skipping");
                s.BlacklistDrop(target);
                target = null;
                return false;
            }

            // A walk that has taken too long for the distance it started from is given up.
            if (WalkedTooLongTo(s, target, at, logTag, dropNoun))
            {
                s.BlacklistDrop(target);
                target = null;
                return false;
            }

            // Runs when more than 8 m off on the flat, walks otherwise.
            s.GoTo(at, 1.2f, s.DistanceTo(at) > RunIfFurtherThan, kind);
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

        /// <summary>
        /// How long a drop walk is given before the drop counts as abandoned - long
        /// enough to cover the whole walk at a running pace, and longer again when the
        /// drop was far off to begin with. The timer starts over whenever the settler
        /// takes up a different target.
        /// </summary>
        private static bool WalkedTooLongTo(SettlerController s, ItemDrop target, Vector3 where,
            string logTag, string dropNoun)
        {
            // Walk timers are held per settler and shared by every job, keyed by Unity instance
            // ids.
            int settler = s.GetInstanceID();
            int want = target.GetInstanceID();
            // The first tick on a target, or a switch to another, starts a new timer and never
            // gives up at once.
            if (!DropWalks.TryGetValue(settler, out var walk) || walk.TargetId != want)
            {
                DropWalks[settler] = new DropWalk { TargetId = want, Since = Time.time,
                    From = s.DistanceTo(where) };
                return false;
            }
            // From is the distance when the walk began, so patience stays fixed for that walk.
            float patience = Mathf.Max(LeastDropWalkPatience, walk.From * DropWalkSecondsPerMetre);
            if (Time.time - walk.Since <= patience)
            {
                return false;
            }
            // The entry is removed so a later walk to the same drop starts a new timer.
            DropWalks.Remove(settler);
            Diagnostics.Log($"Innangard[{logTag}]: {s.PanelName} has walked {Time.time - walk.Since:0}s towards a {dropNoun} " +
                $"{walk.From:0.0}m off and is still {s.DistanceTo(where):0.0}m from it; skipping it");
            return true;
        }

        private struct DropWalk
        {
            internal int TargetId;
            internal float Since;
            internal float From;
        }
        /// <summary>
        /// Static, so entries outlive the job; one is removed when a walk runs out of time or a
        /// target is taken up afresh.
        /// </summary>
        private static readonly Dictionary<int, DropWalk> DropWalks = new Dictionary<int, DropWalk>();

        /// <summary>
        /// Walks to a drop from the given finder and picks it up, without logging - the
        /// quieter counterpart of <see cref="SeekDrop"/>.
        /// </summary>
        internal static bool SeekLooseDrop(SettlerController s, ref ItemDrop target,
            System.Func<ItemDrop> findNext, string status, SettlerWork.TargetKind kind = SettlerWork.TargetKind.Drop)
        {
            if (target == null || target.m_nview == null || !target.m_nview.IsValid())
            {
                target = findNext();
                DropWalks.Remove(s.GetInstanceID());
            }
            if (target == null)
            {
                return false;
            }
            // Unlike SeekDrop, this stands the settler up on every tick it has a target, not just
            // when a new one is taken up.
            s.Seats.StopWaitingSit();

            var at = target.transform.position;
            if (s.DistanceTo3D(at) <= PickupReach)
            {
                s.Hold();
                if (!s.TryPickup(target))
                {
                    s.BlacklistDrop(target);
                }
                target = null;
                s.ForceDropScan();
                s.SetStatus(status);
                return true;
            }
            if (s.ArrivedOnTheFlat(at, 1.2f))
            {
                s.BlacklistDrop(target);
                target = null;
                return false;
            }
            // Shares the per-settler walk timer with SeekDrop under fixed log names.
            if (WalkedTooLongTo(s, target, at, "harvest", "loose drop"))
            {
                s.BlacklistDrop(target);
                target = null;
                return false;
            }
            s.GoTo(at, 1.2f, s.DistanceTo(at) > RunIfFurtherThan, kind);
            if (s.Ai.PathBlocked)
            {
                s.BlacklistDrop(target);
                target = null;
                return false;
            }
            s.SetStatus(status);
            return true;
        }

        internal static void RestWhenIdle(SettlerController s, string status)
        {
            s.Leisure.PassTheTime(status);
        }
    }

    /// <summary>
    /// Remembers recent harvest sites, each for a limited time and up to a fixed number,
    /// so that drops lying near one of them count as the job's own.
    /// </summary>
    internal sealed class HarvestSites
    {
        private struct Site
        {
            internal Vector3 Position;
            internal float ExpiresAt;
        }

        private readonly float _radius;
        private readonly float _lifetime;
        private readonly int _capacity;
        private readonly List<Site> _sites = new List<Site>();

        internal HarvestSites(float radius, float lifetime, int capacity)
        {
            _radius = radius;
            _lifetime = lifetime;
            _capacity = capacity;
        }

        internal int Count => _sites.Count;

        internal void Clear()
        {
            _sites.Clear();
        }

        internal void Mark(Vector3 position)
        {
            for (int i = 0; i < _sites.Count; i++)
            {
                if (Vector3.Distance(_sites[i].Position, position) <= _radius)
                {
                    // Renewal keeps the old position, so a site never drifts with repeated marks.
                    _sites[i] = new Site { Position = _sites[i].Position, ExpiresAt = Time.time + _lifetime };
                    return;
                }
            }
            if (_sites.Count >= _capacity)
            {
                // Index 0 is the oldest added; renewals don't move a site in the list.
                _sites.RemoveAt(0);
            }
            _sites.Add(new Site { Position = position, ExpiresAt = Time.time + _lifetime });
        }

        internal void ForgetStale()
        {
            // Walks backwards so RemoveAt doesn't skip the next entry.
            for (int i = _sites.Count - 1; i >= 0; i--)
            {
                if (Time.time >= _sites[i].ExpiresAt)
                {
                    _sites.RemoveAt(i);
                }
            }
        }

        internal bool Covers(Vector3 position)
        {
            for (int i = 0; i < _sites.Count; i++)
            {
                if (Vector3.Distance(_sites[i].Position, position) <= _radius)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
