/*
 * Keeps, for each kind of scene component, an array of live instances so callers need not search
 * the whole scene each time. For tracked kinds, a postfix on ZNetView.Awake records matching
 * components of each woken object into a per-kind set. Get rebuilds the array from that set when
 * new items arrive or the array is older than maxAge, dropping destroyed objects and leaving out
 * inactive ones; the first Get for a kind fills the set with a full scene search. Untracked kinds,
 * or a disabled registry setting, fall back to a timed full search. A prefix on ZNetScene.Awake
 * wipes every kind's state, and Tick occasionally audits one kind against the scene.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    internal static class SceneObjectCache
    {
        /// <summary>
        /// A missing setting counts as enabled.
        /// </summary>
        private static bool Enabled => InnConfig.SceneRegistry == null
            || InnConfig.SceneRegistry.Value;

        /// <summary>
        /// Returns the stored array itself, and the same array is handed out until the next
        /// refresh. maxAge is clamped to at least 0.1, so 0.05 still refreshes only after 0.1
        /// seconds.
        /// </summary>
        internal static T[] Get<T>(float maxAge = 1.0f) where T : UnityEngine.Object
        {
            float now = Time.unscaledTime;
            if (!Enabled || !Entry<T>.IsTracked)
            {
                if (!Entry<T>.Initialized || now - Entry<T>.RefreshedAt >= Mathf.Max(0.1f, maxAge))
                {
                    Entry<T>.Items = UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);
                    Entry<T>.RefreshedAt = now;
                    Entry<T>.Initialized = true;
                    // Clearing Seeded means the set is refilled from a fresh scene search the next
                    // time this kind goes through the registry path.
                    Entry<T>.Seeded = false;
                }
                return Entry<T>.Items;
            }

            // A maxAge of zero or less forces a full scene search on every call; Seed marks the
            // set dirty, so a rebuild follows.
            if (!Entry<T>.Seeded || maxAge <= 0.0f)
            {
                Seed<T>();
            }

            if (Entry<T>.Dirty || !Entry<T>.Initialized || now - Entry<T>.RefreshedAt >= Mathf.Max(0.1f, maxAge))
            {
                Rebuild<T>(now);
            }

            return Entry<T>.Items;
        }

        /// <summary>
        /// One separate set of these statics exists for each T, created on the first use of that T.
        /// </summary>
        private static class Entry<T> where T : UnityEngine.Object
        {
            internal static T[] Items = Array.Empty<T>();
            internal static float RefreshedAt;
            internal static bool Initialized;
            /// <summary>
            /// Fixed when Entry&lt;T&gt; first initialises, from membership in Tracked.
            /// </summary>
            internal static readonly bool IsTracked;
            /// <summary>
            /// Every instance seen so far, including destroyed ones until the next Rebuild removes
            /// them.
            /// </summary>
            internal static readonly HashSet<T> Live = new HashSet<T>();
            internal static bool Seeded;
            internal static bool Dirty;
            internal static readonly string PerfName;
            internal static readonly string SeedPerfName;
            static Entry()
            {
                IsTracked = Tracked.Contains(typeof(T));
                PerfName = "scenecache.rebuild/" + typeof(T).Name;
                SeedPerfName = "scenecache.seed/" + typeof(T).Name;
                // Each kind touched so far registers its own reset here. RefreshedAt is kept, but
                // clearing Initialized forces the next Get to refresh.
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
                // Marks a rebuild only when the item was new, so repeated wakes of the same object
                // cost nothing.
                if (Live.Add(item))
                {
                    Dirty = true;
                }
            }
        }

        private static readonly List<System.Action> Clearers = new List<System.Action>();

        /// <summary>
        /// Each type here has a case in Note's switch; a type added here also needs a case there,
        /// or its set only fills through Seed and Audit.
        /// </summary>
        private static readonly HashSet<Type> Tracked = new HashSet<Type>
        {
            typeof(Container), typeof(ItemDrop), typeof(Door), typeof(Destructible),
            typeof(WearNTear), typeof(TreeLog), typeof(TreeBase), typeof(Plant), typeof(Piece),
            typeof(Pickable), typeof(MineRock5), typeof(CookingStation), typeof(Bed),
            typeof(Smelter), typeof(Fireplace), typeof(Character), typeof(Chair)
        };

        private static readonly List<UnityEngine.Object> Gone = new List<UnityEngine.Object>();

        /// <summary>
        /// Scratch buffer for Note, emptied after each use.
        /// </summary>
        private static readonly List<MonoBehaviour> Woken =
            new List<MonoBehaviour>(16);

        /// <summary>
        /// Includes components on inactive children. Because a switch takes the first matching
        /// case, each component is recorded under at most one kind.
        /// </summary>
        private static void Note(UnityEngine.GameObject root)
        {
            if (root == null || !Enabled)
            {
                return;
            }

            Woken.Clear();
            root.GetComponentsInChildren(true, Woken);
            for (int i = 0; i < Woken.Count; i++)
            {
                MonoBehaviour component = Woken[i];
                switch (component)
                {
                    case Container container: Entry<Container>.Add(container); break;
                    case ItemDrop item: Entry<ItemDrop>.Add(item); break;
                    case Door door: Entry<Door>.Add(door); break;
                    case WearNTear wear: Entry<WearNTear>.Add(wear); break;
                    case TreeLog log: Entry<TreeLog>.Add(log); break;
                    case TreeBase tree: Entry<TreeBase>.Add(tree); break;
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

        private static void Seed<T>() where T : UnityEngine.Object
        {
            using (Perf.Scope _phase = Perf.Measure(Entry<T>.SeedPerfName))
            {
                // The search finds only active objects; inactive ones enter the set later when
                // Note sees them wake.
                foreach (T item in UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None))
                {
                    Entry<T>.Add(item);
                }
                Entry<T>.Seeded = true;
                Entry<T>.Dirty = true;
            }
        }

        /// <summary>
        /// Rebuilds the array from the set. For example, a set of {a active, b inactive, c
        /// destroyed} gives an array of [a] and leaves {a, b} in the set, so b returns once it is
        /// active again.
        /// </summary>
        private static void Rebuild<T>(float now) where T : UnityEngine.Object
        {
            using (Perf.Scope _phase = Perf.Measure(Entry<T>.PerfName))
            {
                HashSet<T> live = Entry<T>.Live;
                var items = new List<T>(live.Count);
                Gone.Clear();
                foreach (T item in live)
                {
                    if (item == null)
                    {
                        // Destroyed objects are gathered first, because the set cannot be changed
                        // while it is being enumerated.
                        Gone.Add(item);
                        continue;
                    }

                    if (!(item is Component component) || component.gameObject.activeInHierarchy)
                    {
                        items.Add(item);
                    }
                }
                foreach (UnityEngine.Object missing in Gone)
                {
                    live.Remove((T)missing);
                }
                Gone.Clear();
                Entry<T>.Items = items.ToArray();
                Entry<T>.RefreshedAt = now;
                Entry<T>.Initialized = true;
                Entry<T>.Dirty = false;
            }
        }

        [HarmonyPatch(typeof(ZNetView), "Awake")]
        private static class NoteOnWake
        {
            [HarmonyPostfix]
            private static void Postfix(ZNetView __instance)
            {
                // Every networked object that wakes is scanned for tracked components.
                Note(__instance.gameObject);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ForgetOnNewScene
        {
            [HarmonyPrefix]
            private static void Prefix()
            {
                // Runs before the new scene's objects wake, so no records from the previous scene
                // survive.
                foreach (System.Action clear in Clearers)
                {
                    clear();
                }
            }
        }

        // The record is fed from components waking; now and then one kind is compared against
        // the scene, and anything missing from the record is added.
        internal static void Tick()
        {
            // Does nothing unless both the registry and diagnostics are on and the next audit time
            // has passed.
            if (!Enabled || !Diagnostics.Enabled || Time.unscaledTime < _nextAudit)
            {
                return;
            }

            // Audits one kind every 20 seconds, so all six kinds are covered every 120 seconds.
            _nextAudit = Time.unscaledTime + 20f;
            switch (_auditIndex++ % 6)
            {
                case 0: Audit<Container>(); break;
                case 1: Audit<Door>(); break;
                case 2: Audit<ItemDrop>(); break;
                case 3: Audit<Character>(); break;
                case 4: Audit<Fireplace>(); break;
                case 5: Audit<TreeBase>(); break;
            }
        }

        /// <summary>
        /// Skips kinds never seeded, since their set has not been filled yet. The rebuild comes
        /// first so that known reflects the set as it is now.
        /// </summary>
        private static void Audit<T>() where T : UnityEngine.Object
        {
            if (!Entry<T>.Seeded)
            {
                return;
            }

            Rebuild<T>(Time.unscaledTime);

            var known = new HashSet<T>(Entry<T>.Items);
            int found = 0;
            foreach (T item in UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None))
            {
                if (!known.Contains(item))
                {
                    found++;
                    // Adding marks the set dirty, so the next Get includes what the audit found.
                    Entry<T>.Add(item);
                }
            }

            if (found > 0)
            {
                Diagnostics.Log($"Innangard[scene]: {found} {typeof(T).Name}(s) were in the scene and not in the record; "
                    + $"added. If this repeats, something wakes a way the record does not see.");
            }
        }

        /// <summary>
        /// Starts at zero, so the first eligible Tick audits at once.
        /// </summary>
        private static float _nextAudit;
        private static int _auditIndex;
    }
}
