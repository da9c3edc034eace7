/*
 * Lets settlers store and fetch goods in drawers from the optional kg_ItemDrawers plugin through
 * reflection alone. EnsureApi first checks that the plugin's assembly is loaded, then resolves the
 * API type, drawer type, drawer component and members into static fields, retrying at most once
 * per RetryInterval after a failure. FindTargets wraps the plugin's in-range drawers as Target
 * objects, keeps those a player built and may access, and caches them per settler for a fraction
 * of a second. CanReach, CanStore and the supply methods filter those targets, and Deposit and
 * Withdraw undo their inventory step when the drawer RPC fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Innangard.Trade;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// A soft, reflection-only bridge to the public Item Drawers API (no compile reference, no
    /// required dependency).  It exposes the player's ordinary drawers to Innangard's existing
    /// storage path: caretakers may store framework-marked cargo and draw supplies; marks on
    /// other goods are never altered.
    /// </summary>
    internal static class ItemDrawerBridge
    {
        /// <summary>
        /// With throwOnError false, Type.GetType returns null for these names when the plugin is
        /// missing.
        /// </summary>
        private const string ApiTypeName = "API.ItemDrawers_API, kg_ItemDrawers";
        private const string DrawerComponentTypeName = "kg_ItemDrawers.DrawerComponent, kg_ItemDrawers";
        private const float RetryInterval = 10f;
        /// <summary>
        /// One cached scan per settler instance ID; ResetForRetry empties it entirely.
        /// </summary>
        private static readonly Dictionary<int, TargetCache> TargetCaches = new Dictionary<int, TargetCache>();
        /// <summary>
        /// A scan taken at 50.0 seconds of real time is reused by calls before 50.75.
        /// </summary>
        private const float CacheLifetime = 0.75f;
        /// <summary>
        /// Usable only before Until and while the settler's home and scan radius match the recorded
        /// values.
        /// </summary>
        private sealed class TargetCache
        {
            internal float Until;
            internal Vector3 Home;
            internal float Radius;
            internal List<Target> Targets;
        }

        /// <summary>
        /// Filled by EnsureApi and cleared together by ResetForRetry; Resolved needs all of them
        /// except _remove.
        /// </summary>
        private static Type _apiType;
        private static Type _drawerType;
        private static Type _drawerComponentType;
        private static MethodInfo _allInRange;
        private static MethodInfo _add;
        private static MethodInfo _remove;
        private static FieldInfo _view;
        private static FieldInfo _prefab;
        private static FieldInfo _amount;
        private static FieldInfo _quality;
        /// <summary>
        /// Realtime before which EnsureApi will not try to resolve again.
        /// </summary>
        private static float _retryAt;
        /// <summary>
        /// Limits the availability message to once per session even across resets.
        /// </summary>
        private static bool _loggedAvailable;

        /// <summary>
        /// Pairs one plugin drawer object with its ZNetView; prefab, amount and quality come from
        /// the ZDO on every read, so the wrapper tracks the drawer's current synced state.
        /// </summary>
        internal sealed class Target
        {
            private readonly object _drawer;
            private readonly GameObject _physicalObject;

            internal ZNetView View { get; }
            internal GameObject GameObject => _physicalObject;

            internal Target(object drawer, ZNetView view)
            {
                _drawer = drawer;
                View = view;
                // The physical object is the Piece found on the view or a parent, else the view's
                // own object; position and colliders are taken from it.
                Piece piece = view ? view.GetComponent<Piece>() ?? view.GetComponentInParent<Piece>() : null;
                _physicalObject = piece ? piece.gameObject : view ? view.gameObject : null;
            }

            /// <summary>
            /// Unity's overloaded comparison also treats destroyed objects as null, and an inactive
            /// piece counts as invalid.
            /// </summary>
            internal bool IsValid => _drawer != null && View != null && View.IsValid()
                && GameObject != null && GameObject.activeInHierarchy;

            internal Vector3 Position => _physicalObject ? _physicalObject.transform.position : Vector3.zero;
            internal string Prefab => IsValid ? View.GetZDO().GetString("Prefab", string.Empty) : string.Empty;
            internal int Amount => IsValid ? View.GetZDO().GetInt("Amount", 0) : 0;
            /// <summary>
            /// A missing Quality entry reads as 1, the same floor Matches applies.
            /// </summary>
            internal int Quality => IsValid ? View.GetZDO().GetInt("Quality", 1) : 1;

            /// <summary>
            /// Caller quality 0 or less is raised to 1, so a drawer at quality 1 matches a request
            /// with quality 0.
            /// </summary>
            internal bool Matches(string prefab, int quality)
            {
                return IsValid && !string.IsNullOrEmpty(prefab)
                    && Prefab == prefab && Quality == Mathf.Max(1, quality);
            }

            /// <summary>
            /// True only when the drawer is non-empty and its prefab's item data carries the given
            /// shared name.
            /// </summary>
            internal bool Holds(string sharedName)
            {
                ItemDrop.ItemData item = ItemTemplate();
                return Amount > 0 && item != null && item.m_shared.m_name == sharedName;
            }

            /// <summary>
            /// Returns the prefab's own ItemData, not a copy; Withdraw builds a separate item
            /// instead of changing it.
            /// </summary>
            internal ItemDrop.ItemData ItemTemplate()
            {
                if (!IsValid || string.IsNullOrEmpty(Prefab) || ObjectDB.instance == null)
                    return null;
                GameObject item = ObjectDB.instance.GetItemPrefab(Prefab);
                return item?.GetComponent<ItemDrop>()?.m_itemData;
            }

            /// <summary>
            /// True means the reflected Add call did not throw; the drawer's acceptance is not
            /// checked.
            /// </summary>
            internal bool Add(int amount, int quality)
            {
                if (!IsValid || amount <= 0 || _add == null) return false;
                try { _add.Invoke(_drawer, new object[] { amount, Mathf.Max(1, quality) }); return true; }
                catch (Exception exception) { Jotunn.Logger.LogWarning("Innangard: ItemDrawers deposit RPC failed: " + Unwrap(exception).Message); return false; }
            }

            internal bool Remove(int amount)
            {
                if (!IsValid || amount <= 0 || _remove == null) return false;
                try
                {
                    // Clamped to the ZDO count: asking 20 from a drawer of 8 removes 8 and still
                    // reports success.
                    int removed = Mathf.Min(amount, Amount);
                    if (removed <= 0) return false;
                    _remove.Invoke(_drawer, new object[] { removed });
                    return true;
                }
                catch (Exception exception) { Jotunn.Logger.LogWarning("Innangard: ItemDrawers withdrawal RPC failed: " + Unwrap(exception).Message); return false; }
            }
        }

        /// <summary>
        /// Returns the managed drawers around the settler's home as a new list, from the cache or
        /// from the plugin's static AllDrawersInRange(home, radius). A reflection failure logs,
        /// resets the bridge and returns what was gathered before it.
        /// </summary>
        internal static List<Target> FindTargets(SettlerController settler)
        {
            List<Target> targets = new List<Target>();
            if (settler == null || !EnsureApi()) return targets;
            int key = settler.GetInstanceID();
            // Home must have moved under 0.1 units (squared distance below 0.01; a 0.05 shift
            // reuses, a 0.2 shift rescans) and the radius must be unchanged.
            if (TargetCaches.TryGetValue(key, out TargetCache cache) && Time.realtimeSinceStartup < cache.Until
                && Vector3.SqrMagnitude(cache.Home - settler.Home) < 0.01f
                && Mathf.Approximately(cache.Radius, settler.SettlementScanRadius))
            {
                // Even a bounded scan repeats frequently across many workers; reuse it briefly for an
                // unchanged settlement, re-checking each piece since pieces can be destroyed between
                // planner passes.
                return cache.Targets.Where(target => IsManaged(settler, target)).ToList();
            }
            try
            {
                // A result that is not enumerable leaves the list empty without caching.
                IEnumerable instances = _allInRange.Invoke(null, new object[]
                {
                    settler.Home, settler.SettlementScanRadius
                }) as IEnumerable;
                if (instances == null) return targets;
                foreach (object instance in instances)
                {
                    // Uses the ZNetView-typed field EnsureApi found; a null instance yields a
                    // Target that IsManaged rejects.
                    ZNetView view = instance == null ? null : _view.GetValue(instance) as ZNetView;
                    Target target = new Target(instance, view);
                    if (IsManaged(settler, target)) targets.Add(target);
                }
                // The cache holds its own copy so callers changing the returned list cannot
                // corrupt it.
                TargetCaches[key] = new TargetCache
                {
                    Until = Time.realtimeSinceStartup + CacheLifetime,
                    Home = settler.Home,
                    Radius = settler.SettlementScanRadius,
                    Targets = new List<Target>(targets)
                };
            }
            catch (Exception exception)
            {
                // The foreign assembly API changed or became unavailable. Fail fast; no name probing.
                Jotunn.Logger.LogWarning("Innangard: ItemDrawers discovery failed: " + Unwrap(exception).Message);
                // Nulling the handles forces a full re-resolution after RetryInterval.
                ResetForRetry();
            }

            return targets;
        }

        /// <summary>
        /// Keeps a drawer only if it is valid, inside the settler's settlement area, passes
        /// PrivateArea.CheckAccess at its position and sits on a piece placed by a player.
        /// </summary>
        private static bool IsManaged(SettlerController settler, Target target)
        {
            if (target == null || !target.IsValid || !settler.InSettlementArea(target.Position)
                || !PrivateArea.CheckAccess(target.Position))
            {
                return false;
            }
            Piece piece = target.View.GetComponent<Piece>() ?? target.View.GetComponentInParent<Piece>();
            return piece != null && piece.IsPlacedByPlayer();
        }

        /// <summary>
        /// A container behind the runner or a wall is still ordinary storage, but not reachable merely because
        /// it is inside an overlapping settlement circle. Cast to the nearest collider of the container itself
        /// and allow only the container's own subobjects, other drawers and characters in the way.
        /// </summary>
        internal static bool CanReach(SettlerController settler, Target target, float reach)
        {
            if (settler == null || target == null || !target.IsValid || _drawerComponentType == null) return false;
            // Eye point 1.05 units above the settler; the drawer's starting anchor is 0.75 units
            // above its position.
            Vector3 eye = settler.Position + Vector3.up * 1.05f;
            Vector3 anchor = target.Position + Vector3.up * 0.75f;
            float best = Vector3.Distance(eye, anchor);
            // Inactive children are included here but skipped in the loop together with triggers
            // and disabled colliders.
            Collider[] colliders = target.GameObject.GetComponentsInChildren<Collider>(true);
            foreach (Collider collider in colliders)
            {
                if (!collider || collider.isTrigger || !collider.enabled || !collider.gameObject.activeInHierarchy)
                    continue;
                Vector3 point = SettlerController.SurfacePoint(collider, eye);
                float distance = Vector3.Distance(eye, point);
                if (distance < best)
                {
                    anchor = point;
                    best = distance;
                }
            }
            // Distance is measured to the nearest collider surface, so a large drawer can be in
            // reach even when its centre is not.
            if (best > reach) return false;
            Vector3 delta = anchor - eye;
            float deltaDistance = delta.magnitude;
            // A gap of 0.05 units or less needs no ray and gives a near-degenerate direction.
            if (deltaDistance <= 0.05f) return true;
            // An ancestor of the drawer's object is also let through, since the cast ends on the
            // drawer itself.
            foreach (RaycastHit hit in Physics.RaycastAll(eye, delta / deltaDistance, deltaDistance,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore).OrderBy(hit => hit.distance))
            {
                Transform transform = hit.collider ? hit.collider.transform : null;
                if (transform == null) continue;
                if (transform.GetComponentInParent<Character>() != null) continue;
                if (transform.IsChildOf(target.GameObject.transform) || target.GameObject.transform.IsChildOf(transform)
                    || transform.GetComponentInParent(_drawerComponentType) != null)
                    continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Goods carrying no marks but Innangard's own, matching the drawer's prefab and quality; never an
        /// equipped piece or something stamped by another mod.
        /// </summary>
        internal static bool CanStore(ItemDrop.ItemData item, Target target)
        {
            // Null custom data passes; otherwise every key must be an own mark, so {inn_landed}
            // can be stored while {inn_landed, another key} is refused.
            if (item == null || target == null || item.m_dropPrefab == null || item.m_stack <= 0
                || item.m_equipped
                || (item.m_customData != null
                    && !item.m_customData.Keys.All(key => IsOwnMark(key))))
            {
                return false;
            }
            return target.Matches(item.m_dropPrefab.name, item.m_quality);
        }

        /// <summary>
        /// Only marks Innangard itself stamps on its own goods. Any other mod's mark is someone else's and
        /// is left exactly as it was.
        /// </summary>
        private static bool IsOwnMark(string key)
        {
            // The four keys counted as own marks; any other key disqualifies an item in CanStore.
            return key == "inn_landed" || key == "inn_sort_cargo" || key == "inn_farm_cargo"
                || key == "inn_given";
        }

        internal static bool HasSupply(SettlerController settler, string sharedName)
        {
            return FindSupply(settler, sharedName) != null;
        }

        /// <summary>
        /// Sums the counts of every managed drawer holding the item; 0 when the plugin has no
        /// Remove, since that stock cannot be withdrawn.
        /// </summary>
        internal static int SupplyCount(SettlerController settler, string sharedName)
        {
            if (settler == null || string.IsNullOrEmpty(sharedName) || !EnsureApi() || _remove == null) return 0;
            return FindTargets(settler).Where(target => target.Holds(sharedName))
                .Sum(target => Mathf.Max(0, target.Amount));
        }

        /// <summary>
        /// Nearest managed drawer holding the item; only a strictly shorter distance replaces the
        /// best, so ties keep the first found.
        /// </summary>
        internal static Target FindSupply(SettlerController settler, string sharedName)
        {
            if (settler == null || string.IsNullOrEmpty(sharedName) || !EnsureApi() || _remove == null) return null;
            Target best = null;
            float bestDistance = float.MaxValue;
            foreach (Target target in FindTargets(settler))
            {
                if (!target.Holds(sharedName)) continue;
                float distance = settler.DistanceTo(target.Position);
                if (distance >= bestDistance) continue;
                best = target;
                bestDistance = distance;
            }
            return best;
        }

        /// <summary>
        /// Moves one bounded framework cargo stack through public item Remove plus drawer Add RPCs. The item is
        /// restored if the owning drawer disappears or rejects the addition before ownership can be duplicated.
        /// </summary>
        internal static int Deposit(Inventory inventory, Target target, string sharedName, string prefabName,
            int quality, int requested)
        {
            if (inventory == null || target == null || requested <= 0 || string.IsNullOrEmpty(sharedName)
                || string.IsNullOrEmpty(prefabName) || !target.Matches(prefabName, quality))
                return 0;
            // Stricter than CanStore: the stack must carry inn_sort_cargo and no key beyond
            // inn_sort_cargo and inn_landed, so a stack also marked inn_given is never picked
            // here.
            ItemDrop.ItemData source = inventory.GetAllItems().FirstOrDefault(candidate =>
                candidate != null && !candidate.m_equipped && candidate.m_stack > 0
                && candidate.m_shared.m_name == sharedName
                && candidate.m_dropPrefab != null && candidate.m_dropPrefab.name == prefabName
                && candidate.m_quality == quality
                && candidate.m_customData != null && candidate.m_customData.ContainsKey("inn_sort_cargo")
                && candidate.m_customData.Keys.All(key => key == "inn_sort_cargo" || key == "inn_landed"));
            if (source == null) return 0;
            // One stack per call: requesting 40 from a stack of 25 moves 25.
            int amount = Mathf.Min(requested, source.m_stack);
            // Cloned before removal so the exact removed amount can be restored if the drawer
            // refuses.
            ItemDrop.ItemData original = source.Clone();
            original.m_stack = amount;
            // The inventory is debited before the drawer is credited, so a failure in between
            // never duplicates items.
            if (!inventory.RemoveItem(source, amount)) return 0;
            if (!target.Add(amount, quality))
            {
                inventory.AddItem(original);
                inventory.Changed(false, false);
                return 0;
            }
            inventory.Changed(false, false);
            Diagnostics.Log($"Innangard[itemdrawers]: deposited {amount} x {prefabName} quality={quality}");
            return amount;
        }

        /// <summary>
        /// Moves items from the drawer into the inventory, limited by the request, the drawer's
        /// count and free room; returns the count added, or 0 with the drawer refilled if adding
        /// fails.
        /// </summary>
        internal static int Withdraw(Inventory inventory, Target target, string sharedName, int requested)
        {
            ItemDrop.ItemData template = target?.ItemTemplate();
            if (inventory == null || template == null || requested <= 0 || target.Amount <= 0
                || template.m_shared.m_name != sharedName) return 0;
            // The item TradeGoods.NewItem builds from the drawer's prefab with count 1 and quality
            // at least 1 serves first as the capacity probe and then, with its stack set, as the
            // item added.
            ItemDrop.ItemData preview = TradeGoods.NewItem(
                ObjectDB.instance.GetItemPrefab(target.Prefab), 1, Mathf.Max(1, target.Quality));
            if (preview == null) return 0;
            // Room is free space in existing stacks plus empty slots times the max stack: 5 free,
            // three empty slots and max stack 20 give 65; a drawer of 100 and a request of 80 then
            // yield 65.
            int capacity = inventory.FindFreeStackSpace(sharedName, preview.m_worldLevel)
                + inventory.GetEmptySlots() * preview.m_shared.m_maxStackSize;
            int amount = Mathf.Min(requested, Mathf.Min(target.Amount, capacity));
            if (amount <= 0 || !inventory.CanAddItem(preview, amount)) return 0;
            preview.m_stack = amount;
            // The drawer is debited first; if AddItem fails, the same amount is put back through
            // Add.
            if (!target.Remove(amount)) return 0;
            if (!inventory.AddItem(preview))
            {
                target.Add(amount, preview.m_quality);
                return 0;
            }
            inventory.Changed(false, false);
            Diagnostics.Log($"Innangard[itemdrawers]: withdrew {amount} x {target.Prefab} quality={preview.m_quality}");
            return amount;
        }

        /// <summary>
        /// Compares simple assembly names, so when the plugin is absent no type lookup is
        /// attempted; because the retry time is set first, a plugin loaded later is found within
        /// RetryInterval.
        /// </summary>
        private static bool DrawersAssemblyLoaded()
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Any(assembly => assembly.GetName().Name == "kg_ItemDrawers");
        }

        /// <summary>
        /// True once every required handle resolves; otherwise at most one attempt per
        /// RetryInterval, with the next time set before the attempt so repeated failures stay
        /// throttled.
        /// </summary>
        private static bool EnsureApi()
        {
            if (Resolved) return true;
            if (Time.realtimeSinceStartup < _retryAt) return false;
            _retryAt = Time.realtimeSinceStartup + RetryInterval;
            if (!DrawersAssemblyLoaded()) return false;
            try
            {
                _apiType = Type.GetType(ApiTypeName, false);
                _drawerType = _apiType?.GetNestedType("Drawer", BindingFlags.Public | BindingFlags.NonPublic);
                _drawerComponentType = Type.GetType(DrawerComponentTypeName, false);
                _allInRange = _apiType?.GetMethod("AllDrawersInRange", BindingFlags.Public | BindingFlags.Static);
                _add = _drawerType?.GetMethod("Add", BindingFlags.Public | BindingFlags.Instance);
                _remove = _drawerType?.GetMethod("Remove", BindingFlags.Public | BindingFlags.Instance);
                // The view field is chosen by type: the first instance field whose type is
                // ZNetView or derives from it.
                _view = _drawerType?.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .FirstOrDefault(field => typeof(ZNetView).IsAssignableFrom(field.FieldType));
                _prefab = _drawerType?.GetField("Prefab", BindingFlags.Public | BindingFlags.Instance);
                _amount = _drawerType?.GetField("Amount", BindingFlags.Public | BindingFlags.Instance);
                _quality = _drawerType?.GetField("Quality", BindingFlags.Public | BindingFlags.Instance);
                if (!Resolved)
                {
                    ResetForRetry();
                    return false;
                }
                if (!_loggedAvailable)
                {
                    _loggedAvailable = true;
                    // The message shows whether Remove resolved, that is whether supply
                    // withdrawals are possible.
                    Jotunn.Logger.LogInfo(_remove != null
                        ? "Innangard: compatible ItemDrawers API detected; sorting and supply access enabled."
                        : "Innangard: compatible ItemDrawers API detected; caretaker sorting enabled.");
                }
                return true;
            }
            catch (Exception exception)
            {
                Jotunn.Logger.LogWarning("Innangard: ItemDrawers API initialization failed: " + Unwrap(exception).Message);
                ResetForRetry();
                return false;
            }
        }

        /// <summary>
        /// _remove is left out so deposits work without it; the withdrawal paths check it
        /// themselves.
        /// </summary>
        private static bool Resolved => _apiType != null && _drawerType != null && _drawerComponentType != null
            && _allInRange != null && _add != null && _view != null && _prefab != null && _amount != null
            && _quality != null;

        /// <summary>
        /// Also drops every settler's cached scan, since its Targets hold drawer objects from the
        /// lookup just abandoned.
        /// </summary>
        private static void ResetForRetry()
        {
            _apiType = null;
            _drawerType = null;
            _drawerComponentType = null;
            _allInRange = null;
            _add = null;
            _remove = null;
            _view = null;
            _prefab = null;
            _amount = null;
            _quality = null;
            TargetCaches.Clear();
            _retryAt = Time.realtimeSinceStartup + RetryInterval;
        }

        /// <summary>
        /// MethodInfo.Invoke wraps exceptions from the called method in TargetInvocationException;
        /// the inner exception carries the real message.
        /// </summary>
        private static Exception Unwrap(Exception exception)
        {
            return exception is TargetInvocationException invocation && invocation.InnerException != null
                ? invocation.InnerException : exception;
        }
    }
}
