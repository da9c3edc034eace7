/*
 * Stores each chest's sorting rule in its networked ZDO and ranks how specifically a chest asks
 * for an item. A rule is a catch-all, a bitmask of stock kinds, a hand-picked list of item names,
 * or nothing, in which case the chest answers from what it mostly holds. Player changes pass local
 * access checks in the Request methods, then travel as one RPC whose payload starts with a numeric
 * code; Receive checks again and writes only on the owning peer. The settlement claims chests
 * through SetBySettlement, while HandOver and PutBack park a player's rule as a payload string and
 * restore it. Harmony patches register the RPC on every container and extend chest hover text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    internal static class ChestSortRules
    {
        /// <summary>
        /// Joins item names in the stored list and in "1|" payloads; a name containing it would
        /// split into two entries when read back, so RequestSet and keep-out pinning leave such
        /// names out.
        /// </summary>
        private const char Separator = '|';
        /// <summary>
        /// The one RPC for every sorting change; the payload's leading code picks the action: 0
        /// clear, 1 item list, 2 one kind, 3 kind mask, 4 leave alone, 5 label, 6 catch-all, 7 keep
        /// out.
        /// </summary>
        private const string RpcSetSort = "inn_SetChestSort";
        private const string ZdoConfigured = "inn_sort_configured";
        private const string ZdoItems = "inn_sort_items";
        /// <summary>
        /// Older single-kind field, stored 1-based; read only as a fallback when the kind mask is
        /// zero, and zeroed by every rule write.
        /// </summary>
        private const string ZdoKind = "inn_chest_sort_kind";
        /// <summary>
        /// Bitmask over StockCategories.Order positions; bit n set means kind n is accepted.
        /// </summary>
        private const string ZdoKinds = "inn_sort_kinds";
        private const string ZdoLeaveAlone = "inn_sort_leave_alone";
        private const string ZdoLabel = "inn_chest_label";
        private const string ZdoCatchAll = "inn_sort_catch_all";
        private const string ZdoBySettlement = "inn_sort_by_settlement";
        private const string ZdoKeepOut = "inn_sort_keep_out";
        /// <summary>
        /// Set when keep-out pinned the chest's contents itself, so turning keep-out off removes
        /// only those pins and not a list the player chose.
        /// </summary>
        private const string ZdoKeepOutPinned = "inn_sort_keep_out_pinned";
        /// <summary>
        /// Holds the player's rule in RuleAsPayload form while the settlement plan has the chest;
        /// empty means nothing is parked.
        /// </summary>
        private const string ZdoBeforePlan = "inn_sort_before_plan";
        /// <summary>
        /// Reason code for a settlement claim, read back as ChestPlan.Why.
        /// </summary>
        private const string ZdoWhy = "inn_sort_why";

        /// <summary>
        /// Maximum label length that CleanLabel lets through.
        /// </summary>
        internal const int LabelLength = 32;

        // How precisely a chest answers for an item; lower is more precise.
        internal const int ByHand = 0;
        internal const int ByKind = 2;
        internal const int ByLeftovers = 3;
        internal const int ByHabit = 4;
        internal const int ByCatchAll = 5;
        internal const int ByRoom = 6;
        /// <summary>
        /// As int.MaxValue it sorts after every real rank, and it is the marker Refuses and
        /// HoldsAlready test for.
        /// </summary>
        internal const int NotAtAll = int.MaxValue;

        /// <summary>
        /// Parsed item lists keyed by the exact stored string, shared by every chest with the same
        /// list; ItemsOf clears it whole past 512 entries instead of evicting one at a time.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> ItemSets = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Shared empty result from ItemsOf; callers must not add to it.
        /// </summary>
        private static readonly HashSet<string> NoItems = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Containers already found to be stationary player chests; only positive answers are
        /// cached, and the set is cleared past 4096 entries.
        /// </summary>
        private static readonly HashSet<Container> StationaryChests = new HashSet<Container>();

        /// <summary>
        /// Result of the write helpers: Changed wrote new values, AlreadySo found nothing to
        /// change, Refused failed the rule checks, Waiting could not take ownership on this call
        /// and wrote nothing.
        /// </summary>
        internal enum Outcome
        {
            Changed = 0,
            AlreadySo = 1,
            Refused = 2,
            Waiting = 3,
        }

        internal static bool KeptOut(Container container)
        {
            return TryGetZdo(container, out ZDO zdo) && zdo.GetBool(ZdoKeepOut, false);
        }

        internal static bool HasBeforePlan(Container container)
        {
            return TryGetZdo(container, out ZDO zdo) && zdo.GetString(ZdoBeforePlan, string.Empty).Length > 0;
        }

        /// <summary>
        /// Same gates as Writable except one: it requires a player-set rule, where Writable
        /// requires its absence. So only a chest the player configured, unnamed, not private, not
        /// in use, not left alone, not kept out and not a trade chest can be handed to the plan.
        /// </summary>
        internal static bool MayHandOver(Container chest)
        {
            return IsStationaryPlayerChest(chest)
                && TryGetZdo(chest, out ZDO _)
                && !InUse(chest)
                && !LeftAlone(chest)
                && !Innangard.Trade.TradeChest.Is(chest)
                && SetByPlayer(chest)
                && LabelOf(chest).Length == 0
                && chest.m_privacy != Container.PrivacySetting.Private
                && !KeptOut(chest);
        }

        /// <summary>
        /// Encodes the current rule in the RPC payload format, checking catch-all, then kinds, then
        /// the item list. A legacy kind of 2 with no mask becomes "3|2" (1 &lt;&lt; 1); a list
        /// "A|B" becomes "1|A|B"; a chest with no rule gives an empty string.
        /// </summary>
        private static string RuleAsPayload(ZDO zdo)
        {
            if (zdo.GetBool(ZdoCatchAll, false))
            {
                return "6|1";
            }
            int kinds = zdo.GetInt(ZdoKinds, 0);
            if (kinds == 0 && zdo.GetInt(ZdoKind, 0) > 0)
            {
                kinds = 1 << (zdo.GetInt(ZdoKind, 0) - 1);
            }
            if (kinds != 0)
            {
                return "3|" + kinds;
            }
            if (!zdo.GetBool(ZdoConfigured, false))
            {
                return string.Empty;
            }
            return "1|" + zdo.GetString(ZdoItems, string.Empty);
        }

        /// <summary>
        /// Parks the player's rule in the before-plan field and clears every rule field, which
        /// turns SetByPlayer false so Writable and SetBySettlement can then accept the chest. The
        /// checks run before ownership is taken, so a refused chest is not claimed.
        /// </summary>
        internal static Outcome HandOver(Container chest)
        {
            if (!MayHandOver(chest))
            {
                return Outcome.Refused;
            }
            if (!Ownership.Take(chest.m_nview))
            {
                return Outcome.Waiting;
            }
            ZDO zdo = chest.m_nview.GetZDO();
            zdo.Set(ZdoBeforePlan, RuleAsPayload(zdo));
            zdo.Set(ZdoConfigured, false);
            zdo.Set(ZdoItems, string.Empty);
            zdo.Set(ZdoKind, 0);
            zdo.Set(ZdoKinds, 0);
            zdo.Set(ZdoCatchAll, false);
            return Outcome.Changed;
        }

        /// <summary>
        /// Restores a parked rule. It first ends the settlement claim and reason, then decodes the
        /// payload with the prefixes RuleAsPayload writes, trimming a kind mask to the known kinds
        /// as every other write does. Unlike HandOver it only needs the chest not to be in use.
        /// </summary>
        internal static Outcome PutBack(Container chest)
        {
            // No ZDO, or nothing parked, counts as already restored.
            if (!TryGetZdo(chest, out ZDO zdo) || zdo.GetString(ZdoBeforePlan, string.Empty).Length == 0)
            {
                return Outcome.AlreadySo;
            }
            if (InUse(chest))
            {
                return Outcome.Refused;
            }
            if (!Ownership.Take(chest.m_nview))
            {
                return Outcome.Waiting;
            }
            zdo = chest.m_nview.GetZDO();
            string before = zdo.GetString(ZdoBeforePlan, string.Empty);
            zdo.Set(ZdoBeforePlan, string.Empty);
            zdo.Set(ZdoBySettlement, false);
            zdo.Set(ZdoWhy, 0);
            zdo.Set(ZdoKind, 0);
            const string catchAllPrefix = "6|";
            const string kindsPrefix = "3|";
            const string itemsPrefix = "1|";
            if (before.StartsWith(catchAllPrefix, StringComparison.Ordinal))
            {
                zdo.Set(ZdoConfigured, false);
                zdo.Set(ZdoItems, string.Empty);
                zdo.Set(ZdoKinds, 0);
                zdo.Set(ZdoCatchAll, true);
            }
            else if (before.StartsWith(kindsPrefix, StringComparison.Ordinal) && int.TryParse(before.Substring(kindsPrefix.Length), out int mask))
            {
                zdo.Set(ZdoConfigured, false);
                zdo.Set(ZdoItems, string.Empty);
                zdo.Set(ZdoKinds, mask & ((1 << StockCategories.Order.Length) - 1));
                zdo.Set(ZdoCatchAll, false);
            }
            else if (before.StartsWith(itemsPrefix, StringComparison.Ordinal))
            {
                zdo.Set(ZdoConfigured, true);
                zdo.Set(ZdoItems, before.Substring(itemsPrefix.Length));
                zdo.Set(ZdoKinds, 0);
                zdo.Set(ZdoCatchAll, false);
            }
            return Outcome.Changed;
        }

        /// <summary>
        /// The local CanConfigure check only decides whether to send; Receive repeats the access
        /// checks on the owner and, for this code, also checks stone marking.
        /// </summary>
        internal static void RequestKeepOut(Container container, bool keepOut)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !CanConfigure(container, player.GetPlayerID()))
            {
                return;
            }
            container.m_nview.InvokeRPC(RpcSetSort, player.GetPlayerID(), "7|" + (keepOut ? "1" : "0"));
        }

        /// <summary>
        /// Settler inventories and views that aren't valid get no handler.
        /// </summary>
        internal static void Register(Container container)
        {
            ZNetView view = container?.m_nview;
            if (view == null || !view.IsValid() || container is SettlerInventory)
            {
                return;
            }
            view.Register<long, string>(RpcSetSort, (sender, requesterId, payload) => Receive(container, sender, requesterId, payload));
        }

        internal static bool LeftAlone(Container container)
        {
            return TryGetZdo(container, out ZDO zdo) && zdo.GetBool(ZdoLeaveAlone, false);
        }

        internal static void RequestLeaveAlone(Container container, bool leaveAlone)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !CanConfigure(container, player.GetPlayerID()))
            {
                return;
            }
            container.m_nview.InvokeRPC(RpcSetSort, player.GetPlayerID(), "4|" + (leaveAlone ? "1" : "0"));
        }

        internal static string LabelOf(Container container)
        {
            if (!TryGetZdo(container, out ZDO zdo))
            {
                return string.Empty;
            }
            return zdo.GetString(ZdoLabel, string.Empty);
        }

        // Drops control characters, rich-text brackets and the payload separator, and caps the length.
        internal static string CleanLabel(string label)
        {
            if (string.IsNullOrEmpty(label))
            {
                return string.Empty;
            }
            // Example: " Iron <ore>|box " loses '<', '>' and '|' to give " Iron orebox ", then
            // trims to "Iron orebox".
            string cleaned = new string(label.Where(c => c != '<' && c != '>' && c != Separator && !char.IsControl(c)).ToArray()).Trim();
            if (cleaned.Length <= LabelLength)
            {
                return cleaned;
            }
            // TrimEnd after the cut so a space landing at the end of the first 32 characters is
            // not kept.
            return cleaned.Substring(0, LabelLength).TrimEnd();
        }

        internal static void RequestLabel(Container container, string label)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !CanConfigure(container, player.GetPlayerID()))
            {
                return;
            }
            container.m_nview.InvokeRPC(RpcSetSort, player.GetPlayerID(), "5|" + CleanLabel(label));
        }

        /// <summary>
        /// Toggles one name in the hand-picked list; kind and catch-all chests are refused because
        /// their list is not used. An unconfigured chest starts from an empty set, so its first pin
        /// makes it a one-item list. Returns true once the toggle is computed, whether or not
        /// RequestSet's checks let it through; pinned reports the intended state.
        /// </summary>
        internal static bool TogglePin(Container container, string sharedName, out bool pinned)
        {
            pinned = false;
            if (container == null || string.IsNullOrEmpty(sharedName) || IsForKinds(container) || IsCatchAll(container))
            {
                return false;
            }
            HashSet<string> items = IsConfigured(container) ? ReadItems(container) : new HashSet<string>(StringComparer.Ordinal);
            // Remove succeeds only when the name was already pinned, so pinned becomes false
            // exactly then.
            pinned = !items.Remove(sharedName);
            if (pinned)
            {
                items.Add(sharedName);
            }
            // Emptying the list sends configured false, payload "0", which clears the list and
            // also ends keep-out in Receive. openHere lets the request through while this player
            // has the chest open.
            RequestSet(container, items, items.Count > 0, true);
            return true;
        }

        /// <summary>
        /// Adds every sortable item's name in the chest to its list; added counts only names that
        /// were new. With no existing list and nothing sortable inside, nothing is sent and it
        /// returns false.
        /// </summary>
        internal static bool PinContents(Container container, out int added)
        {
            added = 0;
            Inventory inventory = container?.GetInventory();
            if (inventory == null || IsForKinds(container) || IsCatchAll(container))
            {
                return false;
            }
            HashSet<string> items = IsConfigured(container) ? ReadItems(container) : new HashSet<string>(StringComparer.Ordinal);
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (IsSortable(item) && items.Add(item.m_shared.m_name))
                {
                    added++;
                }
            }
            if (items.Count == 0)
            {
                return false;
            }
            RequestSet(container, items, true, true);
            return true;
        }

        /// <summary>
        /// True when any rule is set: kinds, a list (even an empty one), or catch-all.
        /// </summary>
        internal static bool WasToldWhatItHolds(Container container)
        {
            return KindsOf(container) != 0 || IsConfigured(container) || IsCatchAll(container);
        }

        internal static bool IsCatchAll(Container container)
        {
            return TryGetZdo(container, out ZDO zdo) && zdo.GetBool(ZdoCatchAll, false);
        }

        internal static void RequestCatchAll(Container container)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !CanConfigure(container, player.GetPlayerID()))
            {
                return;
            }
            container.m_nview.InvokeRPC(RpcSetSort, player.GetPlayerID(), "6|1");
        }

        /// <summary>
        /// A chest with no rule is not refused just because it doesn't mostly hold this item; only
        /// an explicit refusal or a rule that excludes the item refuses it.
        /// </summary>
        internal static bool Refuses(Container container, string sharedName)
        {
            return ChestRefusals.Refused(container, sharedName)
                || (WasToldWhatItHolds(container) && Precision(container, sharedName) == NotAtAll);
        }

        internal static bool IsConfigured(Container container)
        {
            return TryGetZdo(container, out ZDO zdo) && zdo.GetBool(ZdoConfigured, false);
        }

        /// <summary>
        /// Returns the kind mask trimmed to the bits StockCategories.Order covers, or converts the
        /// legacy 1-based kind. With six kinds the trim mask is 63; legacy kind 3 gives 1 &lt;&lt;
        /// 2 = 4, and a legacy value outside 1..6 gives 0.
        /// </summary>
        internal static int KindsOf(Container container)
        {
            if (!TryGetZdo(container, out ZDO zdo))
            {
                return 0;
            }
            int kinds = zdo.GetInt(ZdoKinds, 0);
            if (kinds != 0)
            {
                return kinds & ((1 << StockCategories.Order.Length) - 1);
            }
            int kind = zdo.GetInt(ZdoKind, 0);
            if (kind <= 0 || kind > StockCategories.Order.Length)
            {
                return 0;
            }
            return 1 << (kind - 1);
        }

        internal static bool IsForKinds(Container container)
        {
            return KindsOf(container) != 0;
        }

        internal static bool HasKind(Container container, StockCategories.Kind kind)
        {
            return (KindsOf(container) & (1 << (int)kind)) != 0;
        }

        /// <summary>
        /// Fresh, mutable parse of the stored list, for callers that change the set, as TogglePin
        /// and PinContents do.
        /// </summary>
        internal static HashSet<string> ReadItems(Container container)
        {
            HashSet<string> items = new HashSet<string>(StringComparer.Ordinal);
            if (!TryGetZdo(container, out ZDO zdo))
            {
                return items;
            }
            foreach (string name in zdo.GetString(ZdoItems, string.Empty).Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries))
            {
                items.Add(name);
            }
            return items;
        }

        /// <summary>
        /// Cached parse for read-only lookups; chests with the same stored string get the same set
        /// object, so callers must not modify it.
        /// </summary>
        internal static HashSet<string> ItemsOf(Container container)
        {
            if (!TryGetZdo(container, out ZDO zdo))
            {
                return NoItems;
            }
            string stored = zdo.GetString(ZdoItems, string.Empty);
            if (stored.Length == 0)
            {
                return NoItems;
            }
            if (ItemSets.TryGetValue(stored, out HashSet<string> cached))
            {
                return cached;
            }
            if (ItemSets.Count > 512)
            {
                ItemSets.Clear();
            }
            HashSet<string> items = new HashSet<string>(StringComparer.Ordinal);
            foreach (string name in stored.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries))
            {
                items.Add(name);
            }
            ItemSets[stored] = items;
            return items;
        }

        /// <summary>
        /// Yes/no form of the rule, tried in order catch-all, kinds, list, then whether the chest's
        /// contents are dominated by this item. Unlike Precision it does not consult ChestRefusals.
        /// </summary>
        internal static bool Accepts(Container container, string sharedName)
        {
            if (container == null || string.IsNullOrEmpty(sharedName))
            {
                return false;
            }
            if (IsCatchAll(container))
            {
                return true;
            }
            int kinds = KindsOf(container);
            if (kinds != 0)
            {
                return (kinds & (1 << (int)StockCategories.Of(sharedName))) != 0;
            }
            if (IsConfigured(container))
            {
                return ItemsOf(container).Contains(sharedName);
            }
            return Dominates(container, sharedName);
        }

        /// <summary>
        /// Like Precision, but a chest with no rule that doesn't mostly hold the item ranks ByRoom
        /// instead of NotAtAll, so it stays a last choice; chests with a rule keep NotAtAll.
        /// </summary>
        internal static int HoldsAlready(Container container, string sharedName)
        {
            int precision = Precision(container, sharedName);
            if (precision == NotAtAll && container != null && !WasToldWhatItHolds(container))
            {
                return ByRoom;
            }
            return precision;
        }

        /// <summary>
        /// Ranks how specifically the chest asks for the item. A kinds chest whose bit matches
        /// gives ByKind 2, or ByLeftovers 3 when the item's kind is Other; a listed item gives
        /// ByHand 0; a chest with no rule that the item dominates gives ByHabit 4 if it holds
        /// sortable items, ByRoom 6 if not.
        /// </summary>
        internal static int Precision(Container container, string sharedName)
        {
            if (container == null || string.IsNullOrEmpty(sharedName) || ChestRefusals.Refused(container, sharedName))
            {
                return NotAtAll;
            }
            if (IsCatchAll(container))
            {
                return ByCatchAll;
            }
            int kinds = KindsOf(container);
            if (kinds != 0)
            {
                StockCategories.Kind kind = StockCategories.Of(sharedName);
                if ((kinds & (1 << (int)kind)) == 0)
                {
                    return NotAtAll;
                }
                return kind != StockCategories.Kind.Other ? ByKind : ByLeftovers;
            }
            if (IsConfigured(container))
            {
                return ItemsOf(container).Contains(sharedName) ? ByHand : NotAtAll;
            }
            if (!Dominates(container, sharedName))
            {
                return NotAtAll;
            }
            return !Empty(container) ? ByHabit : ByRoom;
        }

        /// <summary>
        /// A chest with no contents summary counts as empty.
        /// </summary>
        private static bool Empty(Container container)
        {
            ChestContents.Summary summary = ChestContents.Of(container);
            return summary == null || summary.UsedSortable == 0;
        }

        internal static bool Dominates(Container container, string sharedName)
        {
            ChestContents.Summary summary = ChestContents.Of(container);
            return summary != null && summary.Dominates(sharedName);
        }

        /// <summary>
        /// Quest items and equipped items are never sorted; the listed types always are, and any
        /// other type only when StockCategories counts it as equipment.
        /// </summary>
        internal static bool IsSortable(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || item.m_shared.m_questItem || item.m_equipped)
            {
                return false;
            }
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Material:
                case ItemDrop.ItemData.ItemType.Consumable:
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.Trophy:
                case ItemDrop.ItemData.ItemType.Misc:
                case ItemDrop.ItemData.ItemType.Fish:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return true;
                default:
                    return StockCategories.IsEquipment(item.m_shared.m_itemType);
            }
        }

        /// <summary>
        /// Sends a hand-picked list, or "0" to clear it when configured is false. Names are
        /// de-duplicated and sorted so the same set yields the same stored string, which lets
        /// ItemsOf reuse its cached set; empty names and names containing the separator are
        /// dropped.
        /// </summary>
        internal static void RequestSet(Container container, IEnumerable<string> items, bool configured, bool openHere = false)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !CanConfigure(container, player.GetPlayerID(), openHere))
            {
                return;
            }
            string payload = "0";
            if (configured)
            {
                IOrderedEnumerable<string> names = items
                    .Where(name => !string.IsNullOrEmpty(name) && name.IndexOf(Separator) < 0)
                    .Distinct()
                    .OrderBy(name => name);
                payload = "1|" + string.Join(Separator.ToString(), names);
            }
            container.m_nview.InvokeRPC(RpcSetSort, player.GetPlayerID(), payload);
        }

        /// <summary>
        /// The mask goes out as given; Receive trims it to the known kinds.
        /// </summary>
        internal static void RequestKinds(Container container, int mask)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !CanConfigure(container, player.GetPlayerID()))
            {
                return;
            }
            container.m_nview.InvokeRPC(RpcSetSort, player.GetPlayerID(), "3|" + mask);
        }

        /// <summary>
        /// Accepts only a chest a player built in place: wagon, ship and cart containers,
        /// incinerators, prefabs in the ignore setting and pieces not placed by a player are
        /// rejected. Activity and view validity are tested on every call before the cache, so a
        /// cached chest that goes inactive or loses its view still answers false.
        /// </summary>
        internal static bool IsStationaryPlayerChest(Container container)
        {
            if (container == null || container is SettlerInventory || !container.gameObject.activeInHierarchy)
            {
                return false;
            }
            if (container.m_nview == null || !container.m_nview.IsValid())
            {
                return false;
            }
            if (StationaryChests.Contains(container))
            {
                return true;
            }
            if (container.m_wagon != null || container.GetComponentInParent<Ship>() != null || container.GetComponentInParent<Vagon>() != null)
            {
                return false;
            }
            if (Devours(container))
            {
                return false;
            }
            Piece piece = container.GetComponent<Piece>() ?? container.GetComponentInParent<Piece>();
            if (IsAnotherModsMachine(container, piece))
            {
                return false;
            }
            if (piece == null || !piece.IsPlacedByPlayer())
            {
                return false;
            }
            if (StationaryChests.Count > 4096)
            {
                StationaryChests.Clear();
            }
            StationaryChests.Add(container);
            return true;
        }

        /// <summary>
        /// Compares the prefab name with each entry of the comma-separated ModChestsIgnored
        /// setting, trimmed and ignoring case; an empty or missing setting matches nothing.
        /// </summary>
        private static bool IsAnotherModsMachine(Container container, Piece piece)
        {
            string ignored = InnConfig.ModChestsIgnored?.Value;
            if (string.IsNullOrEmpty(ignored))
            {
                return false;
            }
            string prefab = MaterialFilters.PrefabName(container.gameObject);
            foreach (string entry in ignored.Split(','))
            {
                if (string.Equals(entry.Trim(), prefab, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when an Incinerator sits on the container or any parent.
        /// </summary>
        internal static bool Devours(Container container)
        {
            return container != null
                && (container.GetComponent<Incinerator>() != null || container.GetComponentInParent<Incinerator>() != null);
        }

        /// <summary>
        /// openHere waives the in-use check only when the local inventory screen has this very
        /// container open, since that player's open chest counts as in use. Otherwise access needs
        /// a nonzero player ID, a stationary player chest, container access and ward access at its
        /// position.
        /// </summary>
        internal static bool CanConfigure(Container container, long playerId, bool openHere = false)
        {
            bool openedHere = openHere && container != null && InventoryGui.instance != null && InventoryGui.instance.m_currentContainer == container;
            if (playerId == 0L || !IsStationaryPlayerChest(container) || (!openedHere && InUse(container)) || !container.CheckAccess(playerId))
            {
                return false;
            }
            return PrivateArea.CheckAccess(container.transform.position, 0f, false, false);
        }

        /// <summary>
        /// Applies a sort request only on the peer that owns the chest's ZDO; the sender must
        /// authenticate as the requester, who needs container access. Label, leave-alone and
        /// keep-out codes are handled first and return without touching the rule or the parked
        /// plan; every other code replaces the rule.
        /// </summary>
        private static void Receive(Container container, long sender, long requesterId, string payload)
        {
            if (container == null || container.m_nview == null || !container.m_nview.IsValid())
            {
                return;
            }
            if (requesterId == 0L || !NetworkRequest.AuthenticatePlayer(sender, requesterId, "chest sorting change"))
            {
                return;
            }
            if (!IsStationaryPlayerChest(container) || !container.CheckAccess(requesterId) || string.IsNullOrEmpty(payload))
            {
                return;
            }
            if (!container.m_nview.IsOwner())
            {
                return;
            }
            ZDO zdo = container.m_nview.GetZDO();

            const string labelPrefix = "5|";
            if (payload.StartsWith(labelPrefix, StringComparison.Ordinal))
            {
                // Cleaned again here because the payload arrives from another peer.
                string label = CleanLabel(payload.Substring(labelPrefix.Length));
                zdo.Set(ZdoLabel, label);
                Diagnostics.Log(string.Format("Innangard[sorting]: chest {0} is ", zdo.m_uid) + (label.Length > 0 ? "called \"" + label + "\"" : "no longer named"));
                return;
            }

            const string leaveAlonePrefix = "4|";
            if (payload.StartsWith(leaveAlonePrefix, StringComparison.Ordinal))
            {
                // Any value other than "1" turns leave-alone off.
                bool leaveAlone = payload.Substring(leaveAlonePrefix.Length) == "1";
                zdo.Set(ZdoLeaveAlone, leaveAlone);
                Diagnostics.Log(string.Format("Innangard[sorting]: chest {0} is ", zdo.m_uid) + (leaveAlone ? "the owner's own - the settlement will not touch it" : "the settlement's to use again"));
                return;
            }

            const string keepOutPrefix = "7|";
            if (payload.StartsWith(keepOutPrefix, StringComparison.Ordinal))
            {
                Vector3 position = container.transform.position;
                // Near a stone the requester must also be allowed to mark there; with no stone
                // nearby only the container checks apply.
                if (ZdoWrites.NearestStone(position) != null && !ZdoWrites.MayMark(sender, requesterId, position))
                {
                    return;
                }
                bool keepOut = payload.Substring(keepOutPrefix.Length) == "1";
                if (keepOut)
                {
                    zdo.Set(ZdoKeepOut, true);
                    // Keeping a chest out ends any settlement claim on it.
                    if (zdo.GetBool(ZdoBySettlement, false))
                    {
                        zdo.Set(ZdoBySettlement, false);
                        zdo.Set(ZdoWhy, 0);
                    }
                    if (!WasToldWhatItHolds(container))
                    {
                        // Pin what it already holds, so the chest keeps taking it.
                        Inventory inventory = container.GetInventory();
                        List<string> names = new List<string>();
                        if (inventory != null)
                        {
                            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                            {
                                if (IsSortable(item) && item.m_shared.m_name.IndexOf(Separator) < 0)
                                {
                                    names.Add(item.m_shared.m_name);
                                }
                            }
                        }
                        // With nothing sortable inside, no list is made and the pinned flag stays
                        // off.
                        if (names.Count > 0)
                        {
                            zdo.Set(ZdoConfigured, true);
                            zdo.Set(ZdoItems, string.Join(Separator.ToString(), names.Distinct().OrderBy(name => name)));
                            zdo.Set(ZdoKind, 0);
                            zdo.Set(ZdoKinds, 0);
                            zdo.Set(ZdoCatchAll, false);
                            zdo.Set(ZdoKeepOutPinned, true);
                        }
                    }
                }
                else if (zdo.GetBool(ZdoKeepOut, false) || zdo.GetBool(ZdoKeepOutPinned, false))
                {
                    // Reached only when one of the two flags is set; otherwise nothing is written,
                    // though the log line still runs.
                    zdo.Set(ZdoKeepOut, false);
                    if (zdo.GetBool(ZdoKeepOutPinned, false))
                    {
                        zdo.Set(ZdoConfigured, false);
                        zdo.Set(ZdoItems, string.Empty);
                        zdo.Set(ZdoKeepOutPinned, false);
                    }
                }
                Diagnostics.Log(string.Format("Innangard[sorting]: chest {0} is ", zdo.m_uid) + (keepOut ? "kept out of the settlement's arrangement" : "back in the settlement's arrangement"));
                return;
            }

            // From here the payload replaces the rule: pins made by keep-out become the player's
            // own, a parked rule is dropped so PutBack cannot overwrite this choice, and a
            // settlement claim ends. Keep-out itself ends only on "0", the clear request.
            if (zdo.GetBool(ZdoKeepOutPinned, false))
            {
                zdo.Set(ZdoKeepOutPinned, false);
            }
            if (zdo.GetString(ZdoBeforePlan, string.Empty).Length > 0)
            {
                zdo.Set(ZdoBeforePlan, string.Empty);
            }
            if (payload == "0" && zdo.GetBool(ZdoKeepOut, false))
            {
                zdo.Set(ZdoKeepOut, false);
            }
            if (zdo.GetBool(ZdoBySettlement, false))
            {
                zdo.Set(ZdoBySettlement, false);
                zdo.Set(ZdoWhy, 0);
            }

            const string catchAllPrefix = "6|";
            if (payload.StartsWith(catchAllPrefix, StringComparison.Ordinal))
            {
                zdo.Set(ZdoConfigured, false);
                zdo.Set(ZdoItems, string.Empty);
                zdo.Set(ZdoKinds, 0);
                zdo.Set(ZdoKind, 0);
                zdo.Set(ZdoCatchAll, true);
                Diagnostics.Log($"Innangard[sorting]: chest {zdo.m_uid} takes whatever no other chest asks for");
                return;
            }
            // Every later branch sets a rule that is not catch-all.
            zdo.Set(ZdoCatchAll, false);

            const string kindsPrefix = "3|";
            // A "3|" with an unreadable number falls through to the last branch and, lacking "1|",
            // clears the rule.
            if (payload.StartsWith(kindsPrefix, StringComparison.Ordinal) && int.TryParse(payload.Substring(kindsPrefix.Length), out int mask))
            {
                mask &= (1 << StockCategories.Order.Length) - 1;
                zdo.Set(ZdoConfigured, false);
                zdo.Set(ZdoItems, string.Empty);
                zdo.Set(ZdoKinds, mask);
                zdo.Set(ZdoKind, 0);
                Diagnostics.Log($"Innangard[sorting]: chest {zdo.m_uid} is for kinds 0x{mask:x}");
                return;
            }

            const string kindPrefix = "2|";
            // This code is 0-based: "2|0" stores mask 1, whereas the legacy field is 1-based.
            if (payload.StartsWith(kindPrefix, StringComparison.Ordinal) && int.TryParse(payload.Substring(kindPrefix.Length), out int kind) && kind >= 0 && kind < StockCategories.Order.Length)
            {
                zdo.Set(ZdoConfigured, false);
                zdo.Set(ZdoItems, string.Empty);
                zdo.Set(ZdoKinds, 1 << kind);
                zdo.Set(ZdoKind, 0);
                Diagnostics.Log($"Innangard[sorting]: chest {zdo.m_uid} holds {(StockCategories.Kind)kind} and nothing else");
                return;
            }

            const string itemsPrefix = "1|";
            // "1|" alone gives a configured chest with an empty list, which accepts nothing; "0"
            // or any unknown payload leaves it unconfigured.
            bool configured = payload.StartsWith(itemsPrefix, StringComparison.Ordinal);
            string items = configured && payload.Length > itemsPrefix.Length ? payload.Substring(itemsPrefix.Length) : string.Empty;
            zdo.Set(ZdoConfigured, configured);
            zdo.Set(ZdoItems, items);
            zdo.Set(ZdoKind, 0);
            zdo.Set(ZdoKinds, 0);
            Diagnostics.Log($"Innangard[sorting]: chest {zdo.m_uid} configured={configured} items=[{items}] persisted");
        }

        internal static bool BySettlement(Container container)
        {
            return TryGetZdo(container, out ZDO zdo) && zdo.GetBool(ZdoBySettlement, false);
        }

        internal static int WhyOf(Container container)
        {
            if (!TryGetZdo(container, out ZDO zdo))
            {
                return 0;
            }
            return zdo.GetInt(ZdoWhy, 0);
        }

        /// <summary>
        /// A rule counts as the player's when one is set and the settlement has no claim, so
        /// ReleaseBySettlement with clearRule false hands the rule to the player.
        /// </summary>
        internal static bool SetByPlayer(Container container)
        {
            return WasToldWhatItHolds(container) && !BySettlement(container);
        }

        /// <summary>
        /// Claims a chest for the plan. The same rule with the same reason returns AlreadySo
        /// without taking ownership; the same rule with a new reason takes ownership, updates only
        /// the reason and still returns AlreadySo. Example: a claimed chest with mask 0x3 and
        /// reason 1, called with 0x3 and reason 2, ends with reason 2 and AlreadySo.
        /// </summary>
        internal static Outcome SetBySettlement(Container chest, int kindsMask, bool catchAll, int why)
        {
            if (!Writable(chest, out ZDO zdo))
            {
                return Outcome.Refused;
            }
            kindsMask &= (1 << StockCategories.Order.Length) - 1;
            // Without catch-all at least one known kind must survive the trim, so the settlement
            // never sets an empty kind rule.
            if (!catchAll && kindsMask == 0)
            {
                return Outcome.Refused;
            }
            bool sameRule = zdo.GetBool(ZdoBySettlement, false)
                && (catchAll
                    ? IsCatchAll(chest)
                    : !IsCatchAll(chest) && !IsConfigured(chest) && zdo.GetInt(ZdoKinds, 0) == kindsMask);
            if (sameRule && zdo.GetInt(ZdoWhy, 0) == why)
            {
                return Outcome.AlreadySo;
            }
            if (!Ownership.Take(chest.m_nview))
            {
                return Outcome.Waiting;
            }
            zdo = chest.m_nview.GetZDO();
            zdo.Set(ZdoBySettlement, true);
            zdo.Set(ZdoWhy, why);
            if (sameRule)
            {
                return Outcome.AlreadySo;
            }
            zdo.Set(ZdoConfigured, false);
            zdo.Set(ZdoItems, string.Empty);
            zdo.Set(ZdoKind, 0);
            // Catch-all stores no kinds, so KindsOf gives 0 and Precision answers ByCatchAll.
            zdo.Set(ZdoKinds, catchAll ? 0 : kindsMask);
            zdo.Set(ZdoCatchAll, catchAll);
            Diagnostics.Log(string.Format("Innangard[sorting]: chest {0} is ", zdo.m_uid)
                + (catchAll ? "for whatever no other chest asks for" : string.Format("for kinds 0x{0:x}", kindsMask))
                + string.Format(", set by the settlement ({0})", (ChestPlan.Why)why));
            return Outcome.Changed;
        }

        /// <summary>
        /// Ends the settlement's claim. With clearRule the chest must pass Writable and loses its
        /// rule, answering from its contents again; without it the rule stays and, with the claim
        /// gone, SetByPlayer turns true.
        /// </summary>
        internal static Outcome ReleaseBySettlement(Container chest, bool clearRule)
        {
            if (!TryGetZdo(chest, out ZDO zdo) || !zdo.GetBool(ZdoBySettlement, false))
            {
                return Outcome.AlreadySo;
            }
            if (clearRule && !Writable(chest, out zdo))
            {
                return Outcome.Refused;
            }
            if (!Ownership.Take(chest.m_nview))
            {
                return Outcome.Waiting;
            }
            zdo = chest.m_nview.GetZDO();
            zdo.Set(ZdoBySettlement, false);
            zdo.Set(ZdoWhy, 0);
            if (clearRule)
            {
                zdo.Set(ZdoConfigured, false);
                zdo.Set(ZdoItems, string.Empty);
                zdo.Set(ZdoKind, 0);
                zdo.Set(ZdoKinds, 0);
                zdo.Set(ZdoCatchAll, false);
            }
            Diagnostics.Log(string.Format("Innangard[sorting]: chest {0} ", zdo.m_uid)
                + (clearRule ? "is no longer wanted by the settlement's plan and answers from what it holds again" : "keeps its rule, which is the player's now"));
            return Outcome.Changed;
        }

        /// <summary>
        /// Gates settlement writes: stationary, not in use, not left alone, not a trade chest, not
        /// private, unnamed, not kept out, and no rule set by the player. A chest the settlement
        /// already claimed passes, as does one with no rule.
        /// </summary>
        private static bool Writable(Container chest, out ZDO zdo)
        {
            zdo = null;
            if (!IsStationaryPlayerChest(chest) || !TryGetZdo(chest, out zdo) || InUse(chest) || LeftAlone(chest) || Innangard.Trade.TradeChest.Is(chest) || SetByPlayer(chest))
            {
                return false;
            }
            if (chest.m_privacy == Container.PrivacySetting.Private || LabelOf(chest).Length > 0 || KeptOut(chest))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// False for a null container, a missing or invalid view, or a null ZDO; zdo is null
        /// whenever it returns false.
        /// </summary>
        private static bool TryGetZdo(Container container, out ZDO zdo)
        {
            zdo = null;
            if (container?.m_nview == null || !container.m_nview.IsValid())
            {
                return false;
            }
            zdo = container.m_nview.GetZDO();
            return zdo != null;
        }

        /// <summary>
        /// In use when opened here or when the shared inUse flag in the ZDO is 1, which covers
        /// another peer holding it open. It dereferences the view and ZDO, so callers check them
        /// first.
        /// </summary>
        private static bool InUse(Container container)
        {
            return container.IsInUse() || container.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
        }

        /// <summary>
        /// Registers the sort RPC on every container after its Awake, so requests can reach any
        /// chest.
        /// </summary>
        [HarmonyPatch(typeof(Container), "Awake")]
        private static class RegisterPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Container __instance)
            {
                ChestSortRules.Register(__instance);
            }
        }

        /// <summary>
        /// Adds a label line and, when the player has access to a chest the plan manages, a filter
        /// hint to the hover text of stationary player chests.
        /// </summary>
        [HarmonyPatch(typeof(Container), "GetHoverText")]
        private static class HoverPatch
        {
            private const float LinesLast = 1f;

            /// <summary>
            /// Cache for the last hovered chest: its ZDO data revision and an expiry time, so lines
            /// are rebuilt at most once a second for the same chest unless its data changes.
            /// </summary>
            private static Container _for;
            private static uint _revision;
            private static float _until;
            private static string _lines = string.Empty;

            [HarmonyPostfix]
            private static void Postfix(Container __instance, ref string __result)
            {
                if (Player.m_localPlayer != null && ChestSortRules.IsStationaryPlayerChest(__instance))
                {
                    using (Perf.Measure("chest.hover"))
                    {
                        __result += Lines(__instance);
                    }
                }
            }

            private static string Lines(Container chest)
            {
                // A chest without a ZDO uses revision 0. The cast to object compares references,
                // bypassing Unity's overloaded equality.
                uint revision = ChestSortRules.TryGetZdo(chest, out ZDO zdo) ? zdo.DataRevision : 0u;
                if ((object)chest == _for && revision == _revision && Time.unscaledTime < _until)
                {
                    return _lines;
                }
                _for = chest;
                _revision = revision;
                _until = Time.unscaledTime + LinesLast;

                string lines = string.Empty;
                string labelLine = ChestLabels.HoverLine(chest);
                if (labelLine.Length > 0)
                {
                    lines += "\n" + labelLine;
                }
                long playerId = Player.m_localPlayer.GetPlayerID();
                if (chest.CheckAccess(playerId) && PrivateArea.CheckAccess(chest.transform.position, 0f, false, false) && ChestPlan.ManagedHere(chest))
                {
                    lines += "\n" + Localization.instance.Localize(InnInput.Relabel(Localization.instance.Localize("$inn_stores_filter_hover")));
                }
                _lines = lines;
                return lines;
            }
        }
    }
}
