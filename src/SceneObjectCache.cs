using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    // Much of what this mod does begins with the same line: give me every X in the scene. On a base with a few
    // hundred built pieces that is a full walk of the scene per call, and run several times a second it is
    // both load and stutter.
    //
    // The cache keeps the same answer from a list recorded when things wake. ZNetView.Awake, which runs once
    // for every network object in the world, records each tracked component it meets. Because it listens at
    // the source, the things a player builds later are recorded without anyone remembering to say so.
    // ZNetScene.Awake, which runs once for each world loaded, starts over.
    //
    // When the cache is switched off, or for a kind that is not tracked, it gives back what the line it
    // replaces would have given back, refreshed at most once per the requested age.
    // ---------------------------------------------------------------------------------------------------

    /// <summary>
    /// What <c>Object.FindObjectsByType</c> would return, held between two times it actually has to run.
    /// </summary>
    internal static class SceneObjectCache
    {
        private static float _nextAudit;
        private static int _auditIndex;

        private static bool Enabled
        {
            // On until the value has been read from the file
            get { return InnConfig.SceneRegistry == null || InnConfig.SceneRegistry.Value; }
        }

        [HarmonyPatch(typeof(ZNetView), "Awake")]
        private static class NoteOnWake
        {
            [HarmonyPostfix]
            private static void Postfix(ZNetView __instance)
            {
                SceneObjectCache.Note(__instance.gameObject);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ForgetOnNewScene
        {
            [HarmonyPrefix]
            private static void Prefix()
            {
                // A prefix, so every record is back at its start state before the original Awake
                // body runs.
                foreach (Action clear in SceneObjectCache.Clearers)
                {
                    clear();
                }
            }
        }

        /// <summary>
        /// Everything <c>GetOnPieces&lt;T&gt;</c> would return, held between rebuilds.
        /// </summary>
        private static class OnPieces<T> where T : Component
        {
            internal static T[] Items = Array.Empty<T>();
            /// <summary>
            /// -1000 makes the first age at least 1000 seconds, and -1 matches no real count, so
            /// the first call always rebuilds. The clearer restores both for the same reason.
            /// </summary>
            internal static float At = -1000f;
            internal static int PieceCount = -1;
            // "Does this piece have one at all", keyed by prefab, so a prefab that has none is skipped
            // without walking its children again.
            internal static readonly Dictionary<int, bool> PrefabHas = new Dictionary<int, bool>();
            internal static readonly List<T> Found = new List<T>();
            internal static readonly List<T> Parts = new List<T>();
            internal static readonly string PerfName = "scenecache.pieces/" + typeof(T).Name;

            static OnPieces()
            {
                // Runs once per T, the first time OnPieces<T> is touched, so a kind never asked
                // for adds no clearer.
                Clearers.Add(delegate
                    {
                        Items = Array.Empty<T>();
                        At = -1000f;
                        PieceCount = -1;
                        PrefabHas.Clear();
                    });
            }
        }

        /// <summary>
        /// The components of every built piece, their children included. What forces a rebuild is the age of the
        /// last one and whether Piece.s_allPieces has a different length from last time.
        /// </summary>
        internal static T[] GetOnPieces<T>(float maxAge = 2f) where T : Component
        {
            List<Piece> pieces = Piece.s_allPieces;
            float age = Time.unscaledTime - OnPieces<T>.At;
            bool pieceCountChanged = pieces.Count != OnPieces<T>.PieceCount;
            // Within max(0.5, maxAge) seconds the last result is returned, and a changed piece
            // count only forces a rebuild once that result is at least one second old. With maxAge
            // 2: at age 0.7 nothing rebuilds, and at age 1.4 a changed count rebuilds. With the
            // next test, an unchanged count keeps the result for up to 30 seconds whatever maxAge
            // asks.
            if (age < Mathf.Max(0.5f, maxAge) && (!pieceCountChanged || age < 1f))
            {
                return OnPieces<T>.Items;
            }
            // A piece count that did not move does not force a rebuild under the last full rebuild's
            // age. This getter sits under piece placement and guard sweeps, so a spawn/destroy that
            // returned to the same count was rebuilding the same set repeatedly.
            if (!pieceCountChanged && age < 30f)
            {
                return OnPieces<T>.Items;
            }

            using (Perf.Measure(OnPieces<T>.PerfName))
            {
                // The accumulators are static rather than declared here, so a rebuild does not allocate them.
                List<T> found = OnPieces<T>.Found;
                List<T> parts = OnPieces<T>.Parts;
                found.Clear();
                for (int piece = 0; piece < pieces.Count; piece++)
                {
                    Piece placement = pieces[piece];
                    if (placement == null)
                    {
                        continue;
                    }
                    // A piece's set of components is what its prefab is made of, so ask once per prefab and
                    // remember whether it had any.
                    ZNetView nview = placement.m_nview;
                    ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
                    int prefab = zdo != null ? zdo.GetPrefab() : 0;
                    if (prefab != 0)
                    {
                        // Only a remembered "none" skips the piece, and a remembered "some" still
                        // walks this piece's own children. A piece without a valid ZDO (prefab 0)
                        // is walked every time and never remembered.
                        if (OnPieces<T>.PrefabHas.TryGetValue(prefab, out bool has) && !has)
                        {
                            continue;
                        }
                    }
                    placement.GetComponentsInChildren(parts);
                    if (prefab != 0)
                    {
                        // The first instance walked decides for its prefab until the clearer runs.
                        // Only active children are counted, because this overload leaves inactive
                        // ones out.
                        OnPieces<T>.PrefabHas[prefab] = parts.Count > 0;
                    }
                    for (int part = 0; part < parts.Count; part++)
                    {
                        found.Add(parts[part]);
                    }
                }
                // A new array per rebuild, shared by every caller until the next rebuild.
                OnPieces<T>.Items = found.ToArray();
                OnPieces<T>.At = Time.unscaledTime;
                OnPieces<T>.PieceCount = pieces.Count;
            }
            return OnPieces<T>.Items;
        }

        // One stored list per kind of thing. The class gets its own static fields per T, so Door's list and
        // Container's list are not the same list.
        private static class Entry<T> where T : UnityEngine.Object
        {
            internal static T[] Items = Array.Empty<T>();
            internal static float RefreshedAt;
            internal static bool Initialized;

            // Whether anything records this kind as it wakes. A type that is not listed has no Note() that
            // catches it, so it is asked of the scene itself, as before.
            internal static readonly bool IsTracked;
            internal static readonly HashSet<T> Live = new HashSet<T>();
            // Has the first look happened: until it has, what is recorded is not the whole scene (what woke before
            // the first time anything asked is missed), so it is seeded once from the scene.
            internal static bool Seeded;
            internal static bool Dirty;

            internal static readonly string PerfName = "scenecache.rebuild/" + typeof(T).Name;
            internal static readonly string SeedPerfName = "scenecache.seed/" + typeof(T).Name;

            static Entry()
            {
                // Fixed the first time Entry<T> is used.
                IsTracked = Tracked.Contains(typeof(T));
                Clearers.Add(delegate
                    {
                        Items = Array.Empty<T>();
                        Initialized = false;
                        Live.Clear();
                        Seeded = false;
                        Dirty = false;
                    });
            }

            internal static void Add(T item)
            {
                // HashSet.Add is false for an object already recorded, as when a seed and a wake
                // note meet the same one, so a duplicate does not force a rebuild. Removal never
                // sets Dirty.
                if (Live.Add(item))
                {
                    Dirty = true;
                }
            }
        }

        private static class Scratch<T>
        {
            internal static readonly List<T> List = new List<T>();
        }

        // Cleared when a new world comes in. Each generic holder above registers its own clearer the first
        // time it is used.
        private static readonly List<Action> Clearers = new List<Action>();

        private static readonly HashSet<Type> Tracked = new HashSet<Type>
        {
            typeof(Container), typeof(ItemDrop), typeof(Door), typeof(Destructible), typeof(WearNTear),
            typeof(TreeLog), typeof(TreeBase), typeof(Plant), typeof(Piece), typeof(Pickable), typeof(MineRock5),
            typeof(CookingStation), typeof(Bed), typeof(Smelter), typeof(Fireplace), typeof(Character),
            typeof(Chair),
        };

        // Destroyed entries found during a rebuild, held once so a rebuild does not allocate one.
        private static readonly List<UnityEngine.Object> Gone = new List<UnityEngine.Object>();

        // What has woken on the object being noted: GetComponentsInChildren fills a List instead of
        // returning an array, which is what this one is held for.
        private static readonly List<MonoBehaviour> Woken = new List<MonoBehaviour>(16);

        // ------------------------------------------------------------------
        // Reading
        // ------------------------------------------------------------------
        internal static T[] Get<T>(float maxAge = 1f) where T : UnityEngine.Object
        {
            float now = Time.unscaledTime;

            // Off: the exact expression this replaces, refreshed at most once per maxAge.
            if (!Enabled || !Entry<T>.IsTracked)
            {
                // Even a maxAge of zero caches for 0.1 seconds on this path. Initialized is false
                // after a world change, so the first call always looks.
                if (!Entry<T>.Initialized || now - Entry<T>.RefreshedAt >= Mathf.Max(0.1f, maxAge))
                {
                    Entry<T>.Items = UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);
                    // Windows are dropped on this path too, so switching the cache on or off does
                    // not change which doors are handed out.
                    if (typeof(T) == typeof(Door))
                    {
                        Entry<T>.Items = Array.FindAll<T>(Entry<T>.Items, delegate (T found)
                        {
                            var door = found as Door;
                            return !DoorKind.IsWindow(door);
                        });
                    }
                    Entry<T>.RefreshedAt = now;
                    Entry<T>.Initialized = true;
                    // Wake notes taken while off are incomplete, so the record is seeded again once it is used.
                    Entry<T>.Seeded = false;
                }
                return Entry<T>.Items;
            }

            // The scene is asked once, so what woke before anything asked is not missed. A maxAge of zero or
            // less asks the scene every time.
            if (!Entry<T>.Seeded || maxAge <= 0f)
            {
                // Seed marks the entry dirty, so a call with maxAge zero or less also rebuilds
                // every time.
                Seed<T>();
            }
            // Rebuilt when something has woken, and refreshed once the list is older than maxAge.
            if (Entry<T>.Dirty || !Entry<T>.Initialized || now - Entry<T>.RefreshedAt >= Mathf.Max(0.1f, maxAge))
            {
                Rebuild<T>(now);
            }
            // Between rebuilds this array can hold objects destroyed since it was made. Those
            // compare equal to null.
            return Entry<T>.Items;
        }

        // Seeding runs the same walk FindObjectsByType&lt;T&gt; does, and records what it finds: the same amount of
        // work the cache was meant to avoid, but once per kind of thing per world.
        private static void Seed<T>() where T : UnityEngine.Object
        {
            using (Perf.Measure(Entry<T>.SeedPerfName))
            {
                var found = UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);
                for (int i = 0; i < found.Length; i++)
                {
                    Entry<T>.Add(found[i]);
                }
                Entry<T>.Seeded = true;
                Entry<T>.Dirty = true;
            }
        }

        private static void Rebuild<T>(float now) where T : UnityEngine.Object
        {
            using (Perf.Measure(Entry<T>.PerfName))
            {
                var live = Entry<T>.Live;
                // Not allocated on every rebuild.
                var items = Scratch<T>.List;
                items.Clear();
                Gone.Clear();
                foreach (T item in live)
                {
                    // Destroyed since it was recorded: dropped from the record.
                    if (item == null)
                    {
                        // Removing from the HashSet inside this foreach would throw, so removals
                        // wait for the loop below.
                        Gone.Add(item);
                        continue;
                    }
                    // Inactive objects stay recorded but are not handed out.
                    var component = item as Component;
                    // It stays in Live, and activation does not set Dirty. So an object made
                    // active again reappears at the next timed rebuild, within maxAge.
                    if (component != null && !component.gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                    // The same window filter as in Get().
                    var live_door = item as Door;
                    if (live_door != null && DoorKind.IsWindow(live_door))
                    {
                        continue;
                    }
                    items.Add(item);
                }
                foreach (UnityEngine.Object item in Gone)
                {
                    // Gone is shared by every T, but everything added to it in this rebuild was
                    // enumerated as T, so the cast holds.
                    live.Remove((T)item);
                }
                Gone.Clear();
                // The comparison follows HashSet enumeration order, so a change of order alone
                // also replaces the array.
                if (!SameItems(Entry<T>.Items, items))
                {
                    Entry<T>.Items = items.ToArray();
                }
                // Emptied so the scratch list keeps no references between rebuilds.
                items.Clear();
                Entry<T>.RefreshedAt = now;
                Entry<T>.Initialized = true;
                Entry<T>.Dirty = false;
            }
        }

        // Whether it is the same list as last time: when it is, the array already handed out is kept and
        // not remade.
        private static bool SameItems<T>(T[] previous, List<T> items) where T : UnityEngine.Object
        {
            if (previous == null || previous.Length != items.Count)
            {
                return false;
            }
            for (int i = 0; i < previous.Length; i++)
            {
                if (!ReferenceEquals(previous[i], items[i]))
                {
                    return false;
                }
            }
            return true;
        }

        // ------------------------------------------------------------------
        // Recording
        // ------------------------------------------------------------------
        // Every MonoBehaviour on the object and below it. Walking the whole subtree once covers components on
        // child objects and is cheaper than separate GetComponent walks per kind.
        private static void Note(UnityEngine.GameObject root)
        {
            if (root == null || !Enabled)
            {
                return;
            }
            Woken.Clear();
            // true: inactive children are recorded too, so they are already in Live when they
            // become active.
            root.GetComponentsInChildren<MonoBehaviour>(true, Woken);
            for (int i = 0; i < Woken.Count; i++)
            {
                var mono = Woken[i];
                // A component is recorded only under the first case it matches. Keep these cases
                // in step with Tracked. A type in Tracked with no case here is fed only by Seed
                // and the audit.
                switch (mono)
                {
                    case Container container: Entry<Container>.Add(container); break;
                    case ItemDrop item: Entry<ItemDrop>.Add(item); break;
                    case Door door: Entry<Door>.Add(door); break;
                    case WearNTear wear: Entry<WearNTear>.Add(wear); break;
                    case TreeLog logDestructible: Entry<TreeLog>.Add(logDestructible); break;
                    case TreeBase chopDestructible: Entry<TreeBase>.Add(chopDestructible); break;
                    case Plant plant: Entry<Plant>.Add(plant); break;
                    case Piece piece: Entry<Piece>.Add(piece); break;
                    case Pickable pickable: Entry<Pickable>.Add(pickable); break;
                    case MineRock5 rock: Entry<MineRock5>.Add(rock); break;
                    case CookingStation station: Entry<CookingStation>.Add(station); break;
                    case Bed bed: Entry<Bed>.Add(bed); break;
                    case Smelter smelter: Entry<Smelter>.Add(smelter); break;
                    case Fireplace fireplace: Entry<Fireplace>.Add(fireplace); break;
                    case Character character: Entry<Character>.Add(character); break;
                    case Chair chair: Entry<Chair>.Add(chair); break;
                    case Destructible destructible: Entry<Destructible>.Add(destructible); break;
                }
            }
            Woken.Clear();
        }

        // ------------------------------------------------------------------
        // Auditing
        // ------------------------------------------------------------------
        // A second way of finding what the wake notes missed: every twenty seconds, and only while diagnostics
        // are on, the scene is asked again for one kind of thing in turn, and anything in it that is not on the
        // record is added.
        internal static void Tick()
        {
            if (!Enabled || !Diagnostics.Enabled || Time.unscaledTime < _nextAudit)
            {
                return;
            }
            _nextAudit = Time.unscaledTime + 20f;
            // Six kinds in turn, 20 seconds apart, so each kind is audited once every 120 seconds.
            // _nextAudit starts at 0, so the first tick with diagnostics on audits Container.
            switch (_auditIndex++ % 6)
            {
                case 0:
                    Audit<Container>();
                    return;
                case 1:
                    Audit<Door>();
                    return;
                case 2:
                    Audit<ItemDrop>();
                    return;
                case 3:
                    Audit<Character>();
                    return;
                case 4:
                    Audit<Fireplace>();
                    return;
                case 5:
                    Audit<TreeBase>();
                    return;
            }
        }

        private static void Audit<T>() where T : UnityEngine.Object
        {
            // An unseeded kind is taken whole from the scene by its first Get. Auditing it now
            // would only report the seed's work as missed.
            if (!Entry<T>.Seeded)
            {
                return;
            }
            using (Perf.Measure("scenecache.audit/" + typeof(T).Name))
            {
                // Rebuilt first so Items reflects the current record before it is compared with
                // the scene.
                Rebuild<T>(Time.unscaledTime);
                var recorded = new HashSet<T>(Entry<T>.Items);
                int found = 0;
                foreach (T item in UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None))
                {
                    if (recorded.Contains(item))
                    {
                        continue;
                    }
                    // Windows never reach Items, so without this skip every window would count as
                    // missed on every Door audit.
                    var door = item as Door;
                    if (door != null && DoorKind.IsWindow(door))
                    {
                        continue; // not recorded, deliberately: a window is not a door
                    }
                    found++;
                    // Add sets Dirty, so the next Get<T> rebuilds with these included.
                    Entry<T>.Add(item);
                }
                if (found > 0)
                {
                    Diagnostics.Log("Innangard[scene]: " + found + " " + typeof(T).Name + "(s) were in the scene and not in the record; "
                        + "added. If this repeats, something wakes a way the record does not see.");
                }
            }
        }
    }
}
