using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Innangard
{
    // Lists of loaded ZDOs per prefab, kept current without walking the world's whole table on every ask.
    //
    // AllZDOsWithPrefab(name) walks the whole table and allocates a result each time it is called. This
    // keeps one list per prefab instead:
    //   - a destroyed ZDO is removed through the game's own callback;
    //   - a ZDO reported through Noticed joins the list at once;
    //   - everything else is corrected by a sweep, paged over the frames rather than done at once.
    internal static class ZdoScan
    {
        sealed class Scan
        {
            internal string Prefab;
            internal float Interval;
            internal int Page;
            internal int Calls;
            internal bool Running;
            internal float AskedAt;
            internal bool EverCompleted;
            internal int Hash;
            internal bool Dirty;
            /// <summary>
            /// Published is handed to callers; Building is filled by the paged pass and swapped in
            /// whole by Finish, so callers never see a half-built list.
            /// </summary>
            internal List<ZDO> Published = new List<ZDO>();
            internal List<ZDO> Building = new List<ZDO>();
            internal float CompletedAt = float.NegativeInfinity;
            /// <summary>
            /// Live is the working set that Noticed and Gone edit between passes; Published is
            /// rebuilt from it.
            /// </summary>
            internal readonly HashSet<ZDO> Live = new HashSet<ZDO>();
            internal float RebuiltAt = float.NegativeInfinity;
        }

        static readonly Dictionary<string, Scan> Scans = new Dictionary<string, Scan>(System.StringComparer.Ordinal);
        static readonly List<Scan> Order = new List<Scan>();
        static readonly HashSet<ZDOID> Seen = new HashSet<ZDOID>();
        static readonly Dictionary<int, Scan> ByHash = new Dictionary<int, Scan>();
        static int _turn;
        /// <summary>
        /// Passes for a kind start at most once every five minutes, even when a caller asks for a
        /// younger list.
        /// </summary>
        const float ReconcileEvery = 300f;
        const float RebuildAtLeastEvery = 1f;
        static ZDOMan _subscribedTo;

        // Budgets for the paged sweep, and the counters reported in the summary.
        const float MillisecondsPerFrame = 0.75f;
        const int PagesPerFrame = 128;
        const int MostPassesStartedPerFrame = 1;
        /// <summary>
        /// A kind nobody asked for in twenty seconds starts no new pass, though a pass already
        /// running still pages to its end.
        /// </summary>
        const float IdleGrace = 20f;
        static int _noticed;
        static float _pagedMilliseconds, _blockingMilliseconds;
        static float _worstFrameMilliseconds, _worstWalkMilliseconds;
        static int _pagesTurned, _passesFinished, _blockingWalks;
        static float _nextSummary;
        static readonly Stopwatch PageClock = new Stopwatch();
        static readonly Stopwatch WalkClock = new Stopwatch();

        const int MostCalls = 2048; // a guard against a table that never reports itself complete

        internal static IReadOnlyList<ZDO> All(string prefabName, float maxAge)
        {
            var scan = Register(prefabName, maxAge);
            // Only the first ask blocks; later ones take whatever the sweep and callbacks keep
            // current.
            if (!scan.EverCompleted)
                WalkNow(scan);
            return Current(scan, false);
        }

        internal static IReadOnlyList<ZDO> Ready(string prefabName, float maxAge)
        {
            var scan = Register(prefabName, maxAge);
            // Never blocks: before the first pass completes this is an empty or partial list.
            return scan.EverCompleted ? Current(scan, false) : scan.Published;
        }

        internal static IReadOnlyList<ZDO> AllNow(string prefabName, float maxAge)
        {
            var scan = Register(prefabName, maxAge);
            if (!scan.EverCompleted)
                WalkNow(scan);
            // Forced, so the list is refiltered now even if it was rebuilt within the last second.
            return Current(scan, true);
        }

        // Adds a ZDO to its kind's list without waiting for the next sweep. Only kinds already
        // enumerated at least once are recorded.
        internal static void Noticed(ZDO zdo)
        {
            if (zdo == null || ByHash.Count == 0)
                return;
            Scan scan;
            // Before a kind's first full enumeration a partial set would be mistaken for complete,
            // so Noticed waits for it.
            if (!ByHash.TryGetValue(zdo.GetPrefab(), out scan) || !scan.EverCompleted)
                return;
            if (scan.Live.Add(zdo))
            {
                scan.Dirty = true;
                _noticed++;
            }
        }

        static void Gone(ZDO zdo)
        {
            if (zdo == null)
                return;
            // Every destroyed ZDO is reported there, whatever its kind.
            SettlementBoats.NoteGone(zdo);
            foreach (Scan scan in Order)
                if (scan.Live.Remove(zdo))
                    scan.Dirty = true;
        }

        // The published list, rebuilt from the live set with a fresh look at each ZDO's validity and
        // prefab. It is handed back unchanged when nothing changed and it is less than a second old.
        static List<ZDO> Current(Scan scan, bool force)
        {
            if (!force && !scan.Dirty && Time.unscaledTime - scan.RebuiltAt < RebuildAtLeastEvery)
                return scan.Published;
            scan.Published.Clear();
            foreach (ZDO zdo in scan.Live)
                if (zdo != null && zdo.IsValid() && zdo.GetPrefab() == scan.Hash)
                    scan.Published.Add(zdo);
            Tidy(scan.Published);
            // Counts differ only when something was filtered out, so Live is only rewritten then.
            if (scan.Published.Count != scan.Live.Count)
            {
                scan.Live.Clear();
                scan.Live.UnionWith(scan.Published);
            }
            scan.Dirty = false;
            scan.RebuiltAt = Time.unscaledTime;
            return scan.Published;
        }

        // Spread over the frames rather than done at once: at most one pass starts per frame, and paging
        // stops when the frame's page or time budget is spent. Kinds no longer asked for are left idle.
        internal static void Pump()
        {
            ForgetAnotherWorld();
            if (ZDOMan.instance == null || Order.Count == 0)
                return;
            float now = Time.unscaledTime;
            int remaining = PagesPerFrame;
            int passesLeft = MostPassesStartedPerFrame;
            bool timeUp = false;
            PageClock.Restart();
            for (int i = 0; i < Order.Count && remaining > 0 && !timeUp; i++)
            {
                Scan scan = Order[(_turn + i) % Order.Count];
                if (!scan.Running)
                {
                    // Skipped when the frame's one new pass is taken, the kind has gone idle, or
                    // its last pass is younger than its interval.
                    if (passesLeft <= 0 || now - scan.AskedAt > IdleGrace || now - scan.CompletedAt < scan.Interval)
                        continue;
                    passesLeft--;
                    scan.Running = true;
                    scan.Page = 0;
                    scan.Calls = 0;
                    scan.Building.Clear();
                }
                do
                {
                    remaining--;
                    _pagesTurned++;
                    scan.Calls++;
                    // The page index carries across frames in scan.Page, so a pass resumes where
                    // the last frame stopped.
                    if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(scan.Prefab, scan.Building, ref scan.Page))
                    {
                        Finish(scan);
                        break;
                    }
                    if (scan.Calls > MostCalls)
                    {
                        Abandon(scan);
                        break;
                    }
                    if (PageClock.Elapsed.TotalMilliseconds >= MillisecondsPerFrame)
                    {
                        timeUp = true;
                        break;
                    }
                }
                while (remaining > 0);
            }
            // The starting kind rotates each frame so one kind's paging cannot starve the rest.
            _turn = (_turn + 1) % Order.Count;
            PageClock.Stop();
            float spent = (float)PageClock.Elapsed.TotalMilliseconds;
            _pagedMilliseconds += spent;
            if (spent > _worstFrameMilliseconds) _worstFrameMilliseconds = spent;
        }

        // Every 15 seconds, and only once something actually moved, so a quiet server logs nothing.
        internal static void TickSummary()
        {
            if (Time.time < _nextSummary)
                return;
            // The first call only sets the clock, so counts from before it are cleared unlogged.
            bool firstOfThese = _nextSummary <= 0f;
            _nextSummary = Time.time + 15f;
            if (!firstOfThese && Diagnostics.Enabled && (_pagesTurned > 0 || _blockingWalks > 0 || _noticed > 0))
                Diagnostics.Log("Innangard[sweep]: 15s - " + Order.Count + " kind(s) watched, " +
                    _pagesTurned + " page(s) turned over " + _passesFinished + " finished pass(es) in " +
                    _pagedMilliseconds.ToString("0.0") + "ms, worst single frame " +
                    _worstFrameMilliseconds.ToString("0.00") + "ms; " +
                    _blockingWalks + " blocking walk(s) in " + _blockingMilliseconds.ToString("0.0") + "ms, longest " +
                    _worstWalkMilliseconds.ToString("0.0") + "ms; " + _noticed + " joined the index");
            _pagedMilliseconds = 0f;
            _blockingMilliseconds = 0f;
            _worstFrameMilliseconds = 0f;
            _worstWalkMilliseconds = 0f;
            _pagesTurned = 0;
            _passesFinished = 0;
            _blockingWalks = 0;
            _noticed = 0;
        }

        internal static void Forget()
        {
            Scans.Clear();
            Order.Clear();
            ByHash.Clear();
            Seen.Clear();
            _turn = 0;
            // The destroy callback moves from the old manager to the current one.
            _world = ZDOMan.instance;
            if (_subscribedTo != null)
            {
                // Unsubscribing first keeps an old manager from calling Gone for a world whose
                // lists are gone.
                _subscribedTo.m_onZDODestroyed -= Gone;
                _subscribedTo = null;
            }
            if (_world != null)
            {
                _world.m_onZDODestroyed += Gone;
                _subscribedTo = _world;
            }
        }

        // The manager the lists belong to; a different one means another world, and the lists are dropped.
        static ZDOMan _world;

        static void ForgetAnotherWorld()
        {
            if (_world != ZDOMan.instance)
                Forget();
        }

        static Scan Register(string prefabName, float maxAge)
        {
            ForgetAnotherWorld();
            Scan scan;
            if (!Scans.TryGetValue(prefabName, out scan))
            {
                scan = new Scan
                {
                    Prefab = prefabName,
                    Interval = UnityEngine.Mathf.Max(maxAge, ReconcileEvery),
                    Hash = prefabName.GetStableHashCode()
                };
                Scans[prefabName] = scan;
                Order.Add(scan);
                // Two names with the same stable hash share this entry and the later one wins.
                ByHash[scan.Hash] = scan;
            }
            scan.AskedAt = Time.unscaledTime;
            return scan;
        }

        // Answering at once, when the list has not been built yet: the whole table is walked in one go.
        static void WalkNow(Scan scan)
        {
            WalkClock.Restart();
            scan.Published.Clear();
            if (ZDOMan.instance != null)
            {
                int page = 0;
                bool complete = false;
                int guard = 0;
                while (!complete && guard++ < MostCalls)
                    complete = ZDOMan.instance.GetAllZDOsWithPrefabIterative(scan.Prefab, scan.Published, ref page);
                Tidy(scan.Published);
                // Union rather than replace, so ZDOs already added by callbacks survive.
                scan.Live.UnionWith(scan.Published);
                scan.Dirty = true;
            }
            scan.Running = false;
            scan.Page = 0;
            scan.Calls = 0;
            scan.Building.Clear();
            scan.CompletedAt = Time.unscaledTime;
            scan.EverCompleted = true;
            WalkClock.Stop();
            float spent = (float)WalkClock.Elapsed.TotalMilliseconds;
            _blockingMilliseconds += spent;
            _blockingWalks++;
            if (spent > _worstWalkMilliseconds) _worstWalkMilliseconds = spent;
        }

        static void Abandon(Scan scan)
        {
            // A pass that will not finish must not leave a half-answer standing: whatever was built is
            // dropped and the last completed list stands until the next pass.
            Diagnostics.Log("Innangard[sweep]: the sweep for " + scan.Prefab + " made " + MostCalls +
                " calls without reaching the end of the world's table; the pass is dropped and the last complete one stands");
            scan.Running = false;
            scan.Page = 0;
            scan.Calls = 0;
            scan.Building.Clear();
            // Set as if completed, so a kind whose table never ends retries only after its
            // interval.
            scan.CompletedAt = Time.unscaledTime;
        }

        static void Finish(Scan scan)
        {
            Tidy(scan.Building);
            // Union keeps ZDOs that joined through Noticed during the pass; those that are gone
            // are filtered by Current.
            scan.Live.UnionWith(scan.Building);
            scan.Dirty = true;
            // The old published list becomes the next Building, so the two lists are reused
            // instead of reallocated.
            var retired = scan.Published;
            scan.Published = scan.Building;
            scan.Building = retired;
            scan.Building.Clear();
            scan.Running = false;
            scan.Page = 0;
            scan.Calls = 0;
            scan.CompletedAt = Time.unscaledTime;
            scan.EverCompleted = true;
            _passesFinished++;
        }

        // Paging can list a ZDO more than once, so a pass drops anything invalid and anything repeated.
        static void Tidy(List<ZDO> list)
        {
            Seen.Clear();
            int keep = 0;
            for (int read = 0; read < list.Count; read++)
            {
                ZDO zdo = list[read];
                // Duplicates are recognised by ZDO id, the first one listed kept.
                if (zdo != null && zdo.IsValid() && Seen.Add(zdo.m_uid))
                    list[keep++] = zdo;
            }
            // Compaction in place keeps order and allocates nothing.
            list.RemoveRange(keep, list.Count - keep);
            Seen.Clear();
        }
    }
}
