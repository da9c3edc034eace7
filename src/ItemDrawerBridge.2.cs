/*
 * Finds placed item drawers from the optional kg_ItemDrawers plugin inside a settler's settlement
 * circle and moves cargo into and out of them, reaching the plugin only through reflection.
 * EnsureApi resolves the plugin's types, methods and fields into static fields; after a failed
 * lookup it clears them and waits RetryInterval seconds before trying again. FindTargets narrows
 * the plugin's drawers to player-built, accessible ones and caches that list per settler for a
 * moment. Deposit and Withdraw pair an inventory change with a drawer RPC and undo the first step
 * when the second fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Optional, reflection-only bridge to kg_ItemDrawers.
    /// The settlement does not depend on that plugin being installed.
    /// </summary>
    internal static class ItemDrawerBridge
    {
        /// <summary>
        /// Assembly-qualified names handed to Type.GetType with throwOnError false, so an absent
        /// plugin yields null instead of an exception.
        /// </summary>
        private const string ApiTypeName = "API.ItemDrawers_API, kg_ItemDrawers";
        private const string DrawerComponentTypeName = "kg_ItemDrawers.DrawerComponent, kg_ItemDrawers";
        /// <summary>
        /// Seconds of real time between resolution attempts, applied after a failed lookup or a
        /// failed discovery scan.
        /// </summary>
        private const float RetryInterval = 10f;
        /// <summary>
        /// Seconds of real time a scan stays reusable: a scan made at 100.0 serves calls made
        /// before 100.75.
        /// </summary>
        private const float CacheLifetime = 0.75f;

        /// <summary>
        /// One settler's last scan, usable only while the clock is before Until and the settler's
        /// home and scan radius still equal the recorded ones.
        /// </summary>
        private sealed class TargetCache
        {
            internal float Until;
            internal Vector3 Home;
            internal float Radius;
            internal List<Target> Targets;
        }

        /// <summary>
        /// Keyed by the settler's Unity instance ID and emptied all at once by ResetForRetry.
        /// </summary>
        private static readonly Dictionary<int, TargetCache> TargetCaches = new Dictionary<int, TargetCache>();

        /// <summary>
        /// Reflection handles filled by EnsureApi and nulled together by ResetForRetry; Resolved
        /// requires all of them except _remove.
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
        /// Realtime before which EnsureApi makes no new attempt.
        /// </summary>
        private static float _retryAt;
        /// <summary>
        /// Keeps the availability message to one log line per session, even when resolution is
        /// reset and repeated.
        /// </summary>
        private static bool _loggedAvailable;

        /// <summary>
        /// Wraps one plugin drawer object and the ZNetView found on it; prefab, amount and quality
        /// are read from the view's ZDO on every access, so a Target follows the drawer's current
        /// synced state rather than a snapshot.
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
                // Position and collider checks use the Piece's object, searched on the view and
                // then its parents, falling back to the view's own object.
                Piece piece = view ? (view.GetComponent<Piece>() ?? view.GetComponentInParent<Piece>()) : null;
                _physicalObject = piece ? piece.gameObject : (view ? view.gameObject : null);
            }
            /// <summary>
            /// Unity's truth test on View and GameObject also rejects destroyed objects; an
            /// inactive piece counts as invalid.
            /// </summary>
            internal bool IsValid => _drawer != null && View && View.IsValid() && GameObject && GameObject.activeInHierarchy;
            internal Vector3 Position => GameObject ? GameObject.transform.position : Vector3.zero;
            internal string Prefab => IsValid ? View.GetZDO().GetString("Prefab", string.Empty) : string.Empty;
            internal int Amount => IsValid ? View.GetZDO().GetInt("Amount") : 0;
            /// <summary>
            /// A missing Quality entry reads as 1, the same floor Matches applies to the caller's
            /// quality.
            /// </summary>
            internal int Quality => IsValid ? View.GetZDO().GetInt("Quality", 1) : 1;
            internal bool Matches(string prefab, int quality) =>
                IsValid && !string.IsNullOrEmpty(prefab) && Prefab == prefab && Quality == Mathf.Max(1, quality);
            internal bool Holds(string sharedName)
            {
                ItemDrop.ItemData item = ItemTemplate();
                return Amount > 0 && item != null && item.m_shared.m_name == sharedName;
            }
            /// <summary>
            /// Returns the ObjectDB prefab's own ItemData rather than a copy, so callers that
            /// change it must Clone first, as Withdraw does.
            /// </summary>
            internal ItemDrop.ItemData ItemTemplate()
            {
                if (!IsValid || string.IsNullOrEmpty(Prefab) || !ObjectDB.instance)
                    return null;
                GameObject prefab = ObjectDB.instance.GetItemPrefab(Prefab);
                ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                return drop != null ? drop.m_itemData : null;
            }
            /// <summary>
            /// Calls the plugin's Drawer.Add(amount, quality); true means only that the call
            /// returned without throwing.
            /// </summary>
            internal bool Add(int amount, int quality)
            {
                if (!IsValid || amount <= 0 || _add == null)
                    return false;
                try
                {
                    _add.Invoke(_drawer, new object[] { amount, Mathf.Max(1, quality) });
                    return true;
                }
                catch (Exception exception)
                {
                    Jotunn.Logger.LogWarning("Innangard: ItemDrawers deposit RPC failed: " + Unwrap(exception).Message);
                    return false;
                }
            }
            internal bool Remove(int amount)
            {
                if (!IsValid || amount <= 0 || _remove == null)
                    return false;
                try
                {
                    // Clamped to the count shown in the ZDO: asking 30 from a drawer of 12 removes
                    // 12 and still returns true, so callers needing the full count clamp
                    // beforehand.
                    int actual = Mathf.Min(amount, Amount);
                    if (actual <= 0) return false;
                    _remove.Invoke(_drawer, new object[] { actual });
                    return true;
                }
                catch (Exception exception)
                {
                    Jotunn.Logger.LogWarning("Innangard: ItemDrawers withdrawal RPC failed: " + Unwrap(exception).Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the managed drawers around the settler's home, from the cache when it is fresh,
        /// otherwise from the plugin's static AllDrawersInRange(home, radius). Each call returns a
        /// new list. On a reflection failure it logs, resets the bridge and returns whatever was
        /// collected before the exception.
        /// </summary>
        internal static List<Target> FindTargets(SettlerController settler)
        {
            var results = new List<Target>();
            if (!settler || !EnsureApi())
                return results;

            int key = settler.GetInstanceID();
            TargetCache cache;
            // Reuse needs the cache within its lifetime, home moved under 0.1 units (a 0.05 shift
            // gives 0.0025 and reuses; a 0.2 shift gives 0.04 and rescans), and the same scan
            // radius.
            if (TargetCaches.TryGetValue(key, out cache) &&
                Time.realtimeSinceStartup < cache.Until &&
                Vector3.SqrMagnitude(cache.Home - settler.Home) < 0.01f &&
                Mathf.Approximately(cache.Radius, settler.SettlementScanRadius))
            {
                // Cached targets are checked again, since a piece may be gone or out of access
                // since the scan.
                return cache.Targets.Where(target => IsManaged(settler, target)).ToList();
            }

            try
            {
                var drawers = _allInRange.Invoke(null, new object[] { settler.Home, settler.SettlementScanRadius }) as System.Collections.IEnumerable;
                if (drawers == null)
                    return results;
                foreach (object drawer in drawers)
                {
                    // The view is read from whichever drawer field EnsureApi found with a
                    // ZNetView-compatible type; a null drawer produces a Target that IsManaged
                    // rejects.
                    ZNetView view = drawer == null ? null : _view.GetValue(drawer) as ZNetView;
                    var target = new Target(drawer, view);
                    if (IsManaged(settler, target))
                        results.Add(target);
                }
                // The cache keeps its own copy, so callers changing the returned list cannot alter
                // it.
                TargetCaches[key] = new TargetCache
                {
                    Until = Time.realtimeSinceStartup + CacheLifetime,
                    Home = settler.Home,
                    Radius = settler.SettlementScanRadius,
                    Targets = new List<Target>(results)
                };
            }
            catch (Exception exception)
            {
                Jotunn.Logger.LogWarning("Innangard: ItemDrawers discovery failed: " + Unwrap(exception).Message);
                // Clearing the handles makes the next EnsureApi wait RetryInterval and then
                // resolve everything again.
                ResetForRetry();
            }
            return results;
        }

        /// <summary>
        /// A drawer counts only when valid, inside the settler's settlement area, passing
        /// PrivateArea.CheckAccess at its position, and on a piece placed by a player.
        /// </summary>
        private static bool IsManaged(SettlerController settler, Target target)
        {
            if (target == null || !target.IsValid || !settler.InSettlementArea(target.Position) ||
                !PrivateArea.CheckAccess(target.Position, 0f, false, false))
                return false;
            Piece piece = target.View.GetComponent<Piece>() ?? target.View.GetComponentInParent<Piece>();
            return piece != null && piece.IsPlacedByPlayer();
        }

        /// <summary>
        /// Finds the point of the drawer's solid colliders closest to a point 1.05 units above the
        /// settler, rejects it beyond reach, and otherwise requires a clear line from that point to
        /// it.
        /// </summary>
        internal static bool CanReach(SettlerController settler, Target target, float reach)
        {
            if (settler == null || target == null || !target.IsValid || _drawerComponentType == null)
                return false;

            Vector3 settlerPoint = settler.Position + Vector3.up * 1.05f;
            // Fallback target when no collider surface lies closer: 0.75 units above the drawer's
            // position.
            Vector3 drawerPoint = target.Position + Vector3.up * 0.75f;
            float bestDistance = Vector3.Distance(settlerPoint, drawerPoint);
            // Inactive children are fetched too but skipped below along with triggers and disabled
            // colliders.
            foreach (Collider collider in target.GameObject.GetComponentsInChildren<Collider>(true))
            {
                if (!collider || collider.isTrigger || !collider.enabled || !collider.gameObject.activeInHierarchy)
                    continue;
                Vector3 point = SettlerController.SurfacePoint(collider, settlerPoint);
                float distance = Vector3.Distance(settlerPoint, point);
                if (distance < bestDistance)
                {
                    drawerPoint = point;
                    bestDistance = distance;
                }
            }
            if (bestDistance > reach)
                return false;

            Vector3 direction = drawerPoint - settlerPoint;
            float length = direction.magnitude;
            // At 0.05 units or less there is nothing worth casting along and the direction would
            // be near-degenerate.
            if (length <= 0.05f)
                return true;
            // Hits on characters, on the drawer's own hierarchy or an ancestor of it, or on any
            // drawer component do not block; any other hit does.
            foreach (RaycastHit hit in Physics.RaycastAll(settlerPoint, direction / length, length,
                         Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore).OrderBy(hit => hit.distance))
            {
                Transform hitTransform = hit.collider ? hit.collider.transform : null;
                if (!hitTransform ||
                    hitTransform.GetComponentInParent<Character>() ||
                    hitTransform.IsChildOf(target.GameObject.transform) ||
                    target.GameObject.transform.IsChildOf(hitTransform) ||
                    hitTransform.GetComponentInParent(_drawerComponentType))
                    continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Requires a drop prefab, a positive stack, not equipped and no custom data entries at
        /// all; the drawer must then hold that prefab at that quality.
        /// </summary>
        internal static bool CanStore(ItemDrop.ItemData item, Target target)
        {
            if (item == null || target == null || !item.m_dropPrefab || item.m_stack <= 0 || item.m_equipped ||
                (item.m_customData is { Count: > 0 }))
                return false;
            return target.Matches(item.m_dropPrefab.name, item.m_quality);
        }

        internal static bool HasSupply(SettlerController settler, string sharedName)
        {
            return FindSupply(settler, sharedName) != null;
        }

        /// <summary>
        /// Adds up what each managed drawer holding the item reports; returns 0 when the plugin has
        /// no Remove, since such stock could not be taken out.
        /// </summary>
        internal static int SupplyCount(SettlerController settler, string sharedName)
        {
            if (settler == null || string.IsNullOrEmpty(sharedName) || !EnsureApi() || _remove == null)
                return 0;
            return FindTargets(settler).Where(target => target.Holds(sharedName)).Sum(target => Mathf.Max(0, target.Amount));
        }

        /// <summary>
        /// Picks the nearest managed drawer holding the item; only a strictly shorter distance
        /// replaces the best, so ties keep the first found.
        /// </summary>
        internal static Target FindSupply(SettlerController settler, string sharedName)
        {
            if (settler == null || string.IsNullOrEmpty(sharedName) || !EnsureApi() || _remove == null)
                return null;
            Target best = null;
            float bestDistance = float.MaxValue;
            foreach (Target target in FindTargets(settler))
            {
                if (!target.Holds(sharedName)) continue;
                float distance = settler.DistanceTo(target.Position);
                if (distance < bestDistance)
                {
                    best = target;
                    bestDistance = distance;
                }
            }
            return best;
        }

        // kg_ItemDrawers deliberately rejects stacks whose Jotunn customData is
        // populated. Use only a plain stack which the caretaker just created for
        // sorting; never move gear, personal marks, or unknown custom items.
        internal static int Deposit(Inventory inventory, Target target, string sharedName, string prefabName,
                                    int quality, int requested)
        {
            if (inventory == null || target == null || requested <= 0 ||
                string.IsNullOrEmpty(sharedName) || string.IsNullOrEmpty(prefabName) ||
                !target.Matches(prefabName, quality))
                return 0;

            // The first stack meeting every condition is used; other stacks of the same item stay
            // for later calls.
            ItemDrop.ItemData source = inventory.GetAllItems().FirstOrDefault(candidate =>
                candidate != null &&
                !candidate.m_equipped &&
                candidate.m_stack > 0 &&
                candidate.m_shared.m_name == sharedName &&
                candidate.m_dropPrefab &&
                candidate.m_dropPrefab.name == prefabName &&
                candidate.m_quality == quality &&
                candidate.m_customData is { Count: 1 } &&
                candidate.m_customData.ContainsKey("inn_sort_cargo"));
            if (source == null)
                return 0;

            // At most one stack moves per call: requesting 50 from a stack of 30 moves 30.
            int amount = Mathf.Min(requested, source.m_stack);
            // Cloned before removal so exactly the removed count can be put back if the drawer
            // call fails.
            ItemDrop.ItemData removeTemplate = source.Clone();
            removeTemplate.m_stack = amount;
            // The inventory is debited before the drawer is credited, so a failure between the
            // steps never leaves the items in both places.
            if (!inventory.RemoveItem(source, amount))
                return 0;
            if (!target.Add(amount, quality))
            {
                // The drawer rejected the already-removed stack after a late
                // mod/state change. Return the clone so no item is destroyed.
                inventory.AddItem(removeTemplate);
                inventory.Changed(false, false);
                return 0;
            }
            inventory.Changed(false, false);
            Diagnostics.Log($"Innangard[itemdrawers]: deposited {amount} x {prefabName} quality={quality}");
            return amount;
        }

        /// <summary>
        /// Moves items from the drawer into the inventory, limited by the request, the drawer's
        /// count and free room; returns the count added, or 0 with the drawer refilled when adding
        /// fails.
        /// </summary>
        internal static int Withdraw(Inventory inventory, Target target, string sharedName, int requested)
        {
            ItemDrop.ItemData template = target?.ItemTemplate();
            if (inventory == null || template == null || requested <= 0 || target.Amount <= 0 ||
                template.m_shared.m_name != sharedName)
                return 0;

            // A fresh item at the drawer's quality, full durability and unequipped, cloned because
            // ItemTemplate returns the prefab's own data.
            var withdrawTemplate = template.Clone();
            withdrawTemplate.m_quality = Mathf.Max(1, target.Quality);
            withdrawTemplate.m_durability = withdrawTemplate.GetMaxDurability();
            withdrawTemplate.m_equipped = false;
            // Room is free space in existing stacks plus empty slots times the max stack: 10 free,
            // two empty slots and max stack 50 give 110; with 80 in the drawer and 200 requested,
            // 80 is taken.
            int capacity = inventory.FindFreeStackSpace(sharedName, withdrawTemplate.m_worldLevel) +
                           inventory.GetEmptySlots() * withdrawTemplate.m_shared.m_maxStackSize;
            int amount = Mathf.Min(requested, Mathf.Min(target.Amount, capacity));
            if (amount <= 0 || !inventory.CanAddItem(withdrawTemplate, amount))
                return 0;

            withdrawTemplate.m_stack = amount;
            // The drawer is debited first; if AddItem then fails, the same amount goes back
            // through Add.
            if (!target.Remove(amount))
                return 0;
            if (!inventory.AddItem(withdrawTemplate))
            {
                // Keep the item in the world when a late inventory-capacity
                // change makes the caretaker unable to carry its stack.
                target.Add(amount, withdrawTemplate.m_quality);
                return 0;
            }
            inventory.Changed(false, false);
            Diagnostics.Log($"Innangard[itemdrawers]: withdrew {amount} x {target.Prefab} quality={withdrawTemplate.m_quality}");
            return amount;
        }

        /// <summary>
        /// True once every required handle resolves. Otherwise it tries at most once per
        /// RetryInterval, setting the next time before the attempt so a throwing lookup is not
        /// repeated every frame.
        /// </summary>
        private static bool EnsureApi()
        {
            if (Resolved)
                return true;
            if (Time.realtimeSinceStartup < _retryAt)
                return false;
            _retryAt = Time.realtimeSinceStartup + RetryInterval;
            try
            {
                _apiType = Type.GetType(ApiTypeName, false);
                // The Drawer type is looked up as a nested type of the API class, public or not.
                _drawerType = _apiType?.GetNestedType("Drawer", BindingFlags.Public | BindingFlags.NonPublic);
                _drawerComponentType = Type.GetType(DrawerComponentTypeName, false);
                _allInRange = _apiType?.GetMethod("AllDrawersInRange", BindingFlags.Public | BindingFlags.Static);
                _add = _drawerType?.GetMethod("Add", BindingFlags.Public | BindingFlags.Instance);
                _remove = _drawerType?.GetMethod("Remove", BindingFlags.Public | BindingFlags.Instance);
                // The view field is found by type, not name: the first instance field whose type
                // is ZNetView or derives from it.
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
                // The message depends on whether Remove was found, that is whether withdrawals are
                // possible.
                if (!_loggedAvailable)
                {
                    _loggedAvailable = true;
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
        /// _remove is left out so deposits work without it; SupplyCount, FindSupply and
        /// Target.Remove check it themselves.
        /// </summary>
        private static bool Resolved =>
            _apiType != null && _drawerType != null && _drawerComponentType != null && _allInRange != null &&
            _add != null && _view != null && _prefab != null && _amount != null && _quality != null;

        /// <summary>
        /// Drops every settler's cached list along with the handles and pushes the next attempt
        /// RetryInterval seconds ahead.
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
        /// MethodInfo.Invoke wraps an exception thrown by the called method in
        /// TargetInvocationException; the inner one carries the useful message.
        /// </summary>
        private static Exception Unwrap(Exception exception)
        {
            return exception is TargetInvocationException && exception.InnerException != null
                ? exception.InnerException
                : exception;
        }
    }
}
