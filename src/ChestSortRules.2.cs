using System;
using System.Linq;
using System.Reflection.Emit;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Utils;
using HarmonyLib;
using Jotunn.Configs;
using Text = UnityEngine.UI.Text;
using Jotunn.Managers;
using UnityEngine;

namespace Innangard;

/// <summary>
/// Per-chest sorting rules, kept in the chest's ZDO: a list of pinned items, a set of kinds,
/// a catch-all flag, a leave-alone flag and a name. Every change travels through one RPC to
/// the chest's owner, which checks the sender before writing anything.
///
/// Names here are shared names - ItemData.m_shared.m_name - never localised display names.
/// </summary>
internal static class ChestSortRules
{
    private const char Separator = '|';

    private const string RpcSetSort = "inn_SetChestSort";
    private const string ZdoConfigured = "inn_sort_configured";
    private const string ZdoItems = "inn_sort_items";
    // The single kind an older save stored for this chest, as a StockCategories.Kind number
    // plus one. 0 is nothing.
    private const string ZdoKind = "inn_chest_sort_kind";
    // The same answer as a set of kinds, one bit each, so a chest can take ore and fuel. The
    // scalar above is still read, for a chest blessed before there was a setter for this one.
    private const string ZdoKinds = "inn_sort_kinds";
    // Set by the chest's owner: a chest that is theirs and that the settlement leaves alone.
    private const string ZdoLeaveAlone = "inn_sort_leave_alone";
    // What the player called the chest.
    private const string ZdoLabel = "inn_chest_label";
    // One chest that names nothing collects what no other chest asks for.
    private const string ZdoCatchAll = "inn_sort_catch_all";
    // The longest name a chest may carry.
    internal const int LabelLength = 32;

    // How closely a chest claims an item, as Precision reports it - lower is closer.
    internal const int ByHand = 0;
    internal const int ByKind = 2;
    internal const int ByLeftovers = 3;
    internal const int ByHabit = 4;
    internal const int ByCatchAll = 5;
    internal const int ByRoom = 6;

    // Refuses the item outright.
    internal const int NotAtAll = int.MaxValue;

    internal static void Register(Container container)
    {
        // Awake can run before the view is valid, for example on a ghost placement preview. Such a
        // chest gets no handler and silently ignores sort requests.
        var nview = container?.m_nview;
        // A settler's own inventory takes no sorting orders.
        if (nview == null || !nview.IsValid() || container is SettlerInventory)
        {
            return;
        }
        nview.Register<long, string>(RpcSetSort, (sender, requesterId, payload) => Receive(container, sender, requesterId, payload));
    }

    /// <summary>Whether the chest's owner has put it out of the sorter's reach.</summary>
    internal static bool LeftAlone(Container container)
    {
        return TryGetZdo(container, out var zdo) && zdo.GetBool(ZdoLeaveAlone);
    }

    /// <summary>Ask the chest's owner to say yes or no to it - the same checks the filter's buttons make.</summary>
    internal static void RequestLeaveAlone(Container container, bool leaveAlone)
    {
        var player = Player.m_localPlayer;
        if (player == null || !CanConfigure(container, player.GetPlayerID()))
        {
            return;
        }

        // The leave-alone RPC carries "1" or "0". The receiver treats anything but exactly "1" as
        // off.
        container.m_nview.InvokeRPC(RpcSetSort, player.GetPlayerID(), $"4|{(leaveAlone ? "1" : "0")}");
    }

    /// <summary>What the player called this chest - empty when they never did.</summary>
    internal static string LabelOf(Container container)
    {
        return TryGetZdo(container, out var zdo) ? zdo.GetString(ZdoLabel) : string.Empty;
    }

    /// <summary>
    /// The name exactly as it would be stored - without control characters, angle brackets and
    /// the separator, trimmed, and cut to LabelLength.
    /// </summary>
    internal static string CleanLabel(string label)
    {
        if (string.IsNullOrEmpty(label))
        {
            return string.Empty;
        }
        // '<' and '>' would be read as markup where the label is drawn, and the separator
        // belongs to the payload.
        var kept = new string(label.Where(c => c != '<' && c != '>' && c != Separator && !char.IsControl(c)).ToArray()).Trim();
        return kept.Length > LabelLength ? kept.Substring(0, LabelLength).TrimEnd() : kept;
    }

    /// <summary>
    /// Tell the chest's owner what to call it. Anyone who may configure the chest may rename it,
    /// and an empty name is accepted.
    /// </summary>
    internal static void RequestLabel(Container container, string label)
    {
        var player = Player.m_localPlayer;
        if (player == null || !CanConfigure(container, player.GetPlayerID()))
        {
            return;
        }

        container.m_nview.InvokeRPC(RpcSetSort, player.GetPlayerID(), $"5|{CleanLabel(label)}");
    }

    /// <summary>
    /// Toggle one thing in this chest's own list. Refused for a chest aimed at kinds or the
    /// catch-all. Says which way it fell, so the caller can say so without asking again.
    /// </summary>
    internal static bool TogglePin(Container container, string sharedName, out bool pinned)
    {
        pinned = false;
        if (container == null || string.IsNullOrEmpty(sharedName) || IsForKinds(container) || IsCatchAll(container))
        {
            return false;
        }

        // An unconfigured chest starts from an empty set rather than from leftover stored names,
        // so a list wiped by "0" does not come back.
        var items = IsConfigured(container) ? ReadItems(container) : new HashSet<string>(StringComparer.Ordinal);
        pinned = !items.Remove(sharedName);
        if (pinned)
        {
            items.Add(sharedName);
        }

        // Emptying the list by toggling off the last item sends "0". The chest then goes back to
        // having no rule instead of refusing everything.
        RequestSet(container, items, items.Count > 0, openHere: true);
        return true;
    }

    /// <summary>
    /// Pin everything the chest already holds. Says how many items were newly added. Changes
    /// nothing for a chest aimed at kinds or the catch-all, or when there is nothing to pin.
    /// </summary>
    internal static bool PinContents(Container container, out int added)
    {
        added = 0;
        var inventory = container?.GetInventory();
        if (inventory == null || IsForKinds(container) || IsCatchAll(container))
        {
            return false;
        }

        // Whatever the chest already lists is kept; this only adds.
        var items = IsConfigured(container) ? ReadItems(container) : new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in inventory.GetAllItems())
        {
            if (IsSortable(item) && items.Add(item.m_shared.m_name))
            {
                added++;
            }
        }

        // Adding to an unconfigured chest with no sortable contents would store an empty
        // configured list that refuses everything, so nothing is sent.
        if (items.Count == 0)
        {
            return false;
        }

        RequestSet(container, items, configured: true, openHere: true);
        return true;
    }

    /// <summary>
    /// Whether the chest's users have given it a rule - kinds, a list or the catch-all - rather
    /// than only filled it by hand.
    /// </summary>
    internal static bool WasToldWhatItHolds(Container container)
    {
        return KindsOf(container) != 0 || IsConfigured(container) || IsCatchAll(container);
    }

    /// <summary>Whether this chest is the one that takes whatever nothing else asks for.</summary>
    internal static bool IsCatchAll(Container container)
    {
        return TryGetZdo(container, out var zdo) && zdo.GetBool(ZdoCatchAll);
    }

    /// <summary>Ask the chest's owner to make this the chest that takes whatever no other chest asks for.</summary>
    internal static void RequestCatchAll(Container container)
    {
        var player = Player.m_localPlayer;
        if (player == null || !CanConfigure(container, player.GetPlayerID()))
        {
            return;
        }

        container.m_nview.InvokeRPC(RpcSetSort, player.GetPlayerID(), "6|1");
    }

    /// <summary>
    /// Whether this chest was given a rule and that rule refuses this item. A chest with no
    /// rule never refuses.
    /// </summary>
    internal static bool Refuses(Container container, string sharedName)
    {
        return WasToldWhatItHolds(container) && Precision(container, sharedName) == NotAtAll;
    }

    internal static bool IsConfigured(Container container)
    {
        return TryGetZdo(container, out var zdo) && zdo.GetBool(ZdoConfigured);
    }

    /// <summary>
    /// The kinds this chest is for, as StockCategories' one-bit mask - 0 when none.
    /// </summary>
    internal static int KindsOf(Container container)
    {
        if (!TryGetZdo(container, out var zdo))
        {
            return 0;
        }
        // A nonzero set wins, and the old scalar is read only when the set is 0. That is why every
        // writer in Receive zeroes ZdoKind alongside ZdoKinds.
        var kinds = zdo.GetInt(ZdoKinds);
        if (kinds != 0)
        {
            // The stored set is masked again on read, so a value written by another build with
            // more kinds cannot report bits past Order.
            return kinds & ((1 << StockCategories.Order.Length) - 1);
        }
        // A chest blessed with the old scalar, from the save it left behind: stay that kind, not
        // a chest holding nothing at all.
        var legacy = zdo.GetInt(ZdoKind);
        // The scalar is stored as kind plus one, so 3 means kind 2 and becomes mask 1 << 2 = 4.
        // Values outside 1..Order.Length read as no kind.
        return legacy > 0 && legacy <= StockCategories.Order.Length ? 1 << (legacy - 1) : 0;
    }

    /// <summary>Whether this chest is one somebody has said only certain kinds may live in.</summary>
    internal static bool IsForKinds(Container container)
    {
        return KindsOf(container) != 0;
    }

    internal static bool HasKind(Container container, StockCategories.Kind kind)
    {
        return (KindsOf(container) & 1 << (int)kind) != 0;
    }

    internal static HashSet<string> ReadItems(Container container)
    {
        var items = new HashSet<string>(StringComparer.Ordinal);
        if (!TryGetZdo(container, out var zdo))
        {
            return items;
        }

        foreach (var name in zdo.GetString(ZdoItems).Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries))
        {
            items.Add(name);
        }

        return items;
    }

    internal static bool Accepts(Container container, string sharedName)
    {
        if (container == null || string.IsNullOrEmpty(sharedName))
        {
            return false;
        }

        // The one chest that takes the rest asks nothing further.
        if (IsCatchAll(container))
        {
            return true;
        }

        var kinds = KindsOf(container);
        if (kinds != 0)
        {
            return (kinds & 1 << (int)StockCategories.Of(sharedName)) != 0;
        }

        if (IsConfigured(container))
        {
            return ReadItems(container).Contains(sharedName);
        }

        return Dominates(container, sharedName);
    }

    /// <summary>
    /// Precision, except that a chest with no rule at all is never refused: it ranks ByRoom.
    /// </summary>
    internal static int HoldsAlready(Container container, string sharedName)
    {
        var precision = Precision(container, sharedName);
        // A chest nobody has given a rule takes what is pushed into it, on the lowest rung.
        return precision == NotAtAll && container != null && !WasToldWhatItHolds(container) ? ByRoom : precision;
    }

    /// <summary>
    /// How closely this chest claims the item: ByHand for a pinned item, ByKind for a ticked
    /// kind, ByLeftovers for a ticked kind that is the leftover one, ByCatchAll for the catch-all,
    /// ByHabit for a chest with no rule that mostly holds the item, ByRoom for an empty one.
    /// NotAtAll is a chest that refuses.
    /// </summary>
    internal static int Precision(Container container, string sharedName)
    {
        if (container == null || string.IsNullOrEmpty(sharedName))
        {
            return NotAtAll;
        }

        // Told: what the player decided is not what we guess.
        if (IsCatchAll(container))
        {
            return ByCatchAll;
        }

        var kinds = KindsOf(container);
        if (kinds != 0)
        {
            var taken = StockCategories.Of(sharedName);
            if ((kinds & 1 << (int)taken) == 0)
            {
                return NotAtAll;
            }
            // Leftovers that fit no named kind are a looser claim than a named kind.
            return taken == StockCategories.Kind.Other ? ByLeftovers : ByKind;
        }

        if (IsConfigured(container))
        {
            return ReadItems(container).Contains(sharedName) ? ByHand : NotAtAll;
        }

        // No rule: the chest claims what it already mostly holds, and one with stock ranks above
        // an empty one.
        if (!Dominates(container, sharedName))
        {
            return NotAtAll;
        }
        // With no rule, an empty chest still passes Dominates when ChestContents says so, and it
        // ranks below one that already holds stock.
        return !Empty(container) ? ByHabit : ByRoom;
    }

    private static bool Empty(Container container)
    {
        var summary = ChestContents.Of(container);
        return summary == null || summary.UsedSortable == 0;
    }

    internal static bool Dominates(Container container, string sharedName)
    {
        var summary = ChestContents.Of(container);
        return summary != null && summary.Dominates(sharedName);
    }

    internal static bool IsSortable(ItemDrop.ItemData item)
    {
        // Equipped items and quest items are never counted, even when their type would otherwise
        // qualify.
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
                // Equipment counts as well.
                return StockCategories.IsEquipment(item.m_shared.m_itemType);
        }
    }

    internal static void RequestSet(Container container, IEnumerable<string> items, bool configured, bool openHere = false)
    {
        var player = Player.m_localPlayer;
        if (player == null || !CanConfigure(container, player.GetPlayerID(), openHere))
        {
            return;
        }

        var payload = "0";
        if (configured)
        {
            // Names holding the separator are dropped, or they would split into two entries on
            // read. Sorting with Distinct gives the same payload for the same set, whatever order
            // the items came in.
            var names = items.Where(name => !string.IsNullOrEmpty(name) && name.IndexOf(Separator) < 0)
                             .Distinct()
                             .OrderBy(name => name);
            // Example: {"b","a"} becomes "1|a|b". ReadItems splits with RemoveEmptyEntries, so
            // "1|" alone reads back as an empty set.
            payload = $"1{Separator}{string.Join(Separator.ToString(), names)}";
        }

        container.m_nview.InvokeRPC(RpcSetSort, player.GetPlayerID(), payload);
    }

    internal static void RequestKinds(Container container, int mask)
    {
        var player = Player.m_localPlayer;
        if (player == null || !CanConfigure(container, player.GetPlayerID()))
        {
            return;
        }

        container.m_nview.InvokeRPC(RpcSetSort, player.GetPlayerID(), $"3|{mask}");
    }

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

        // Chests on carts and ships move around, so they are never treated as fixed storage.
        if (container.m_wagon != null ||
            container.GetComponentInParent<Ship>() != null ||
            container.GetComponentInParent<Vagon>() != null)
        {
            return false;
        }

        // An incinerator is a Container, but anything put into it is burned.
        if (Devours(container))
        {
            return false;
        }

        var piece = container.GetComponent<Piece>() ?? container.GetComponentInParent<Piece>();
        return piece != null && piece.IsPlacedByPlayer();
    }

    /// <summary>Whether this container is an incinerator.</summary>
    internal static bool Devours(Container container)
    {
        return container != null && (container.GetComponent<global::Incinerator>() != null ||
                                     container.GetComponentInParent<global::Incinerator>() != null);
    }

    /// <summary>
    /// Whether this player is allowed to configure the chest. openHere allows the local
    /// player who is currently browsing this chest even though it is in use.
    /// </summary>
    internal static bool CanConfigure(Container container, long playerId, bool openHere = false)
    {
        // Opening a chest marks it in use, so without this exception the player browsing it could
        // never change its pins from its own screen.
        var inUseHere = openHere && container != null &&
                        InventoryGui.instance != null && InventoryGui.instance.m_currentContainer == container;
        if (playerId == 0 || !IsStationaryPlayerChest(container) || (!inUseHere && InUse(container)) ||
            !container.CheckAccess(playerId))
        {
            return false;
        }

        // Ward access is checked at the chest's position as well as the chest's own access. Both
        // must pass.
        return PrivateArea.CheckAccess(container.transform.position, 0f, false, false);
    }

    /// <summary>
    /// Runs on every peer that registered the RPC, so the checks are repeated here: the sender's
    /// claim to be requesterId, then access, then ownership. Only the owner writes, so one peer
    /// decides and the others see the result through the ZDO.
    /// </summary>
    private static void Receive(Container container, long sender, long requesterId, string payload)
    {
        if (container == null || container.m_nview == null || !container.m_nview.IsValid())
        {
            return;
        }

        // A requester id of 0 is refused before authentication, the same way CanConfigure refuses
        // player id 0 on the sending side.
        if (requesterId == 0 || !NetworkRequest.AuthenticatePlayer(sender, requesterId, "chest sorting change"))
        {
            return;
        }

        if (!IsStationaryPlayerChest(container) || !container.CheckAccess(requesterId) || string.IsNullOrEmpty(payload))
        {
            return;
        }

        // Access is checked before ownership, so a refused request is dropped the same way on
        // every peer. Only the owner gets as far as a write.
        if (!container.m_nview.IsOwner())
        {
            return;
        }

        var zdo = container.m_nview.GetZDO();
        // A name is the chest's own word for itself, so it is no order at all to what it takes:
        // the same chest keeps its meaning, and only what it is called changes.
        const string name = "5|";
        // The checks below are ordered by prefix. Label, leave-alone and catch-all return before
        // the catch-all flag is cleared, so none of these three disturbs the list or kinds.
        if (payload.StartsWith(name, StringComparison.Ordinal))
        {
            var newLabel = CleanLabel(payload.Substring(name.Length));
            zdo.Set(ZdoLabel, newLabel);
            Jotunn.Logger.LogInfo($"Innangard[sorting]: chest {zdo.m_uid} is " +
                $"{(newLabel.Length > 0 ? $"called \"{newLabel}\"" : "no longer named")}");
            return;
        }
        // The owner's own word to keep the chest out of the settlement's work; no other
        // setting changes, so switching back on resumes where it left off.
        const string leaveAloneLine = "4|";
        if (payload.StartsWith(leaveAloneLine, StringComparison.Ordinal))
        {
            bool leaveAlone = payload.Substring(leaveAloneLine.Length) == "1";
            zdo.Set(ZdoLeaveAlone, leaveAlone);
            Jotunn.Logger.LogInfo($"Innangard[sorting]: chest {zdo.m_uid} is " +
                (leaveAlone ? "the owner's own - the settlement will not touch it" : "the settlement's to use again"));
            return;
        }
        const string fallThrough = "6|";
        if (payload.StartsWith(fallThrough, StringComparison.Ordinal))
        {
            // Catch-all and a list or kinds cannot both be true, so everything this chest was
            // aimed at is dropped.
            zdo.Set(ZdoConfigured, false);
            zdo.Set(ZdoItems, string.Empty);
            zdo.Set(ZdoKinds, 0);
            zdo.Set(ZdoKind, 0);
            zdo.Set(ZdoCatchAll, true);
            Jotunn.Logger.LogInfo($"Innangard[sorting]: chest {zdo.m_uid} takes whatever no other chest asks for");
            return;
        }
        // Any new filter supersedes the catch-all.
        zdo.Set(ZdoCatchAll, false);
        const string kindsLine = "3|";
        // The mask is parsed with int.TryParse, so a negative or oversized number still passes
        // here. The masking below is what keeps it inside the known kinds.
        if (payload.StartsWith(kindsLine, StringComparison.Ordinal) &&
            int.TryParse(payload.Substring(kindsLine.Length), out var kindsMask))
        {
            // Writing a set REPLACES the old one. Bits outside StockCategories.Order are dropped.
            kindsMask &= (1 << StockCategories.Order.Length) - 1;
            zdo.Set(ZdoConfigured, false);
            zdo.Set(ZdoItems, string.Empty);
            zdo.Set(ZdoKinds, kindsMask);
            // Left stale, the old scalar would still answer KindsOf() whenever ZdoKinds read 0.
            zdo.Set(ZdoKind, 0);
            Jotunn.Logger.LogInfo($"Innangard[sorting]: chest {zdo.m_uid} is for kinds 0x{kindsMask:x}");
            return;
        }
        // "2|" writes one kind as a single bit in the set. A kind outside Order falls through to
        // the list branch, which stores an empty, unconfigured chest.
        const string kindLine = "2|";
        if (payload.StartsWith(kindLine, StringComparison.Ordinal) &&
            int.TryParse(payload.Substring(kindLine.Length), out var kind) &&
            kind >= 0 && kind < StockCategories.Order.Length)
        {
            zdo.Set(ZdoConfigured, false);
            zdo.Set(ZdoItems, string.Empty);
            zdo.Set(ZdoKinds, 1 << kind);
            // The old scalar is cleared here too.
            zdo.Set(ZdoKind, 0);
            Jotunn.Logger.LogInfo($"Innangard[sorting]: chest {zdo.m_uid} holds {(StockCategories.Kind)kind} and nothing else");
            return;
        }

        const string itemOnly = "1|";
        // Anything that is not "1|" (for example "0") comes out as not configured with an empty
        // list. That is how RequestSet clears a chest's list.
        var configured = payload.StartsWith(itemOnly, StringComparison.Ordinal);
        // "1|" with nothing after it stores a configured chest with an empty list. Precision then
        // refuses every item, since no name is ever pinned.
        var itemsPayload = configured && payload.Length > itemOnly.Length ? payload.Substring(itemOnly.Length) : string.Empty;
        zdo.Set(ZdoConfigured, configured);
        zdo.Set(ZdoItems, itemsPayload);
        // A list clears any kinds.
        zdo.Set(ZdoKind, 0);
        zdo.Set(ZdoKinds, 0);

        // The state lands in the ZDO, which is what the world file stores. A log line per
        // accepted change leaves the configuration in the game's log for anyone to
        // cross-check against what the player remembers deciding.
        Jotunn.Logger.LogInfo($"Innangard[sorting]: chest {zdo.m_uid} configured={configured} items=[{itemsPayload}] persisted");
    }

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

    private static bool InUse(Container container)
    {
        // Uses both the local in-use flag and the synced ZDO value, so a chest open on another
        // peer also counts as in use.
        return container.IsInUse() || container.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
    private static class RegisterPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Container __instance)
        {
            Register(__instance);
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    private static class HoverPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Container __instance, ref string __result)
        {
            if (Player.m_localPlayer == null || !IsStationaryPlayerChest(__instance))
            {
                return;
            }

            var line = ChestLabels.HoverLine(__instance);
            if (line.Length > 0)
            {
                __result = $"{__result}\n{line}";
            }

            // The keys named in the line follow the player's bindings.
            __result = $"{__result}\n{Localization.instance.Localize(InnInput.Relabel(Localization.instance.Localize("$inn_stores_filter_hover")))}";
        }
    }
}
