using System;
using HarmonyLib;
using Innangard.UI;
using UnityEngine;
using Random = System.Random;

namespace Innangard;

/// <summary>
/// Hand-level settlement actions, used while the mark key is held. Using a settler chooses
/// them for a bed, and using a bed gives it to that settler or releases it from its resident.
/// Using a tree spares or restores it, and using a workstation idles or runs it. Every change
/// needs authority over the nearest settlement.
/// </summary>
internal static class SettlementMarks
{
    /// <summary>The settler who gets the next bed used with the mark held. The choice lasts
    /// for a limited time.</summary>
    private static SettlerController _bedFor;
    private static float _bedForUntil;
    private const float ChooseBedFor = 30f; // seconds to pick a bed once choosing

    /// <summary>
    /// Both flags read false when never set, so an unmarked tree may be cut and an unmarked station
    /// runs.
    /// </summary>
    internal static bool NeverCut(TreeBase tree) => Flag(tree, "inn_never_cut");
    internal static bool StationOff(Component station) => Flag(station, "inn_station_off");

    private static bool Flag(Component thing, string key)
    {
        if (thing == null) return false;

        // The network view may sit on a parent object rather than on the component hit, so the
        // parents are searched too.
        ZNetView nv = thing.GetComponent<ZNetView>() ?? thing.GetComponentInParent<ZNetView>();
        // A missing or invalid view reads as unflagged.
        return nv != null && nv.IsValid() && nv.GetZDO().GetBool(key, false);
    }

    /// <summary>The workstation behind <paramref name="go"/>. Smelters are checked first,
    /// then cooking stations, fireplaces, crafting stations and chairs.</summary>
    internal static Component StationOf(GameObject go)
    {
        if (go == null) return null;

        // The first match in the parent chain wins, so an object carrying several of these is
        // treated as the earliest type in this order.
        Component c = go.GetComponentInParent<Smelter>();
        if (c == null) c = go.GetComponentInParent<CookingStation>();
        if (c == null) c = go.GetComponentInParent<Fireplace>();
        if (c == null) c = go.GetComponentInParent<CraftingStation>();
        if (c == null) c = go.GetComponentInParent<Chair>();

        return c;
    }

    /// <summary>The settler to whom the next bed is given. It is null when nobody is being
    /// chosen, when the settler is no longer valid or when the choice has timed out.</summary>
    internal static SettlerController ChoosingBedFor =>
        _bedFor != null && _bedFor.IsValidSettler && Time.time < _bedForUntil ? _bedFor : null;

    /// <summary>Handles an activation made with the mark held. Returns true when the mark
    /// handled it, so the normal interaction is skipped.</summary>
    internal static bool TryHandle(Player player, GameObject go)
    {
        // Without the mark held nothing is handled, and the normal interaction always proceeds.
        if (player == null || go == null || !InnInput.MarkHeld()) return false;

        // Checked in the order settler, bed, tree, station; the first match decides and the later
        // checks never run.
        SettlerController settler = go.GetComponentInParent<SettlerController>();
        if (settler != null) return PickResident(player, settler);

        Bed bed = go.GetComponentInParent<Bed>();
        if (bed != null) return GiveBed(player, bed);

        TreeBase tree = go.GetComponentInParent<TreeBase>();
        if (tree != null)
            return Toggle(player, tree, "inn_never_cut", "$inn_tree_spared", "$inn_tree_fair_game");

        Component station = StationOf(go);
        if (station != null)
            return Toggle(player, station, "inn_station_off", "$inn_station_off", "$inn_station_on");

        return false;
    }

    private static bool PickResident(Player player, SettlerController settler)
    {
        if (!settler.IsValidSettler) return false;
        if (!settler.CanManage(player.GetPlayerID())) return false;

        // Followers are refused a bed, but true is still returned so the use does not fall through
        // to the settler's normal interaction.
        if (settler.CurrentRole == SettlerRole.Follower)
        {
            Say(player, "$inn_bed_follower");

            return true;
        }

        // Choosing again replaces any earlier choice and restarts the 30 second window.
        _bedFor = settler;
        _bedForUntil = Time.time + ChooseBedFor;
        Say(player, Localization.instance.Localize("$inn_bed_pick")
            .Replace("{0}", InnInput.MarkLabel)
            .Replace("{1}", settler.PanelName));

        return true;
    }

    private static bool GiveBed(Player player, Bed bed)
    {
        SettlerController settler = ChoosingBedFor;
        // With nobody chosen, using a bed can only release it; a free bed, or one the player may
        // not mark, falls through to the bed's normal use.
        if (settler == null)
        {
            if (!SettlerRest.HeldByResident(bed) || MarkableView(player, bed) == null)
                return false;

            if (SettlerRest.ReleaseByPlayer(bed, out string heldBy))
                Say(player, Localization.instance.Localize("$inn_bed_released")
                    .Replace("{0}", heldBy));

            return true;
        }

        // From here every refusal still returns true, so the bed's own use is skipped while a
        // settler is being chosen.
        ZDO zdo = bed.m_nview != null && bed.m_nview.IsValid() ? bed.m_nview.GetZDO() : null;
        if (zdo == null || !SettlerRest.Claimable(bed) || !SettlerRest.Unowned(zdo))
        {
            Say(player, "$inn_bed_not_free");

            return true;
        }

        if (!SettlerRest.WithinReachOf(settler, bed))
        {
            Say(player, Localization.instance.Localize("$inn_bed_too_far")
                .Replace("{0}", settler.PanelName));

            return true;
        }

        settler.RequestAssignBed(bed);
        // The choice is cleared only after a bed is given, so after a refusal the player can try
        // another bed in the time left.
        _bedFor = null;
        Say(player, Localization.instance.Localize("$inn_bed_given").Replace("{0}", settler.PanelName));

        return true;
    }

    private static bool Toggle(Player player, Component thing, string key, string onSaid, string offSaid)
    {
        ZNetView view = MarkableView(player, thing);
        if (view == null) return false;

        // A missing key reads false, so the first use turns the flag on.
        bool on = !view.GetZDO().GetBool(key, false);
        ZdoWrites.Set(view.GetZDO(), key, on, player.GetPlayerID());
        Say(player, on ? onSaid : offSaid);

        return true;
    }

    private static ZNetView MarkableView(Player player, Component thing)
    {
        if (player == null || thing == null) return null;

        ZNetView view = thing.GetComponent<ZNetView>() ?? thing.GetComponentInParent<ZNetView>();
        if (view == null || !view.IsValid()) return null;

        // With no settlement near the thing, nobody may mark it.
        FrithstoneRegistry.Record stone = ZdoWrites.NearestStone(thing.transform.position);
        if (stone == null) return null;

        long playerId = player.GetPlayerID();
        bool ownerAuthority = SettlementPermission.Allows(stone.OwnerId, playerId, stone.Position);
        // The clan rank is consulted only when owner-level authority has already failed.
        bool clanManager = !ownerAuthority && SettlementPermission.AllowsClanAction(stone.OwnerId,
            playerId, stone.Position, ClanRoster.Permission.ManageSettlements);

        return ownerAuthority || clanManager ? view : null;
    }

    private static void Say(Player player, string text)
    {
        player.Message(MessageHud.MessageType.Center, text);
    }

    /// <summary>The release offer for a bed held by a resident, shown to a player who may
    /// mark it while no settler is being chosen; otherwise empty.</summary>
    internal static string BedHover(Bed bed)
    {
        // These are the same conditions under which GiveBed releases a bed, so the offer appears
        // only where the use would act.
        if (ChoosingBedFor != null || !SettlerRest.HeldByResident(bed) ||
            MarkableView(Player.m_localPlayer, bed) == null)
            return string.Empty;

        return $"\n[<color=yellow><b>{InnInput.MarkLabel}+$KEY_Use</b></color>] $inn_bed_release";
    }

    /// <summary>The mark's state and offer for a workstation. An idled station always says so;
    /// the toggle offer is shown only while the mark is held and the player may mark it.
    /// The text is returned unlocalized; the caller localizes it.</summary>
    internal static string StationHover(Component station)
    {
        bool off = StationOff(station);

        // The idle note is shown to every player, whether or not the mark is held.
        string line = off ? "\n<color=orange>$inn_station_off_hover</color>" : string.Empty;
        if (InnInput.MarkHeld() && MarkableView(Player.m_localPlayer, station) != null)
            line += $"\n[<color=yellow><b>{InnInput.MarkLabel}+$KEY_Use</b></color>] " +
                      (off ? "$inn_station_toggle_on" : "$inn_station_toggle_off");

        return line;
    }
}

/// <summary>Routes the local player's activations through the settlement marks. The normal
/// interaction is skipped while the trade tab's way out is armed, or when a mark handled the
/// activation. Held interactions and every miss fall through to normal behaviour.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.Interact))]
internal static class SettlementMarksInteractPatch
{
    private static bool Prefix(Player __instance, GameObject go, bool hold)
    {
        // Other players' interactions run unchanged; marks apply only to the local player.
        if (__instance != Player.m_localPlayer) return true;
        // A Harmony prefix that returns false skips Player.Interact entirely.
        if (TradeTab.WayOutArmed) return false;
        // A held use never reaches the marks, so each toggle needs a fresh press.
        if (hold) return true;

        // Returning true runs the original, so it is skipped exactly when a mark handled the
        // activation.
        return !SettlementMarks.TryHandle(__instance, go);
    }
}

/// <summary>The hover for a bed: the offer to give it to the settler being chosen, or,
/// when nobody is being chosen, the offer to release it from its resident.</summary>
[HarmonyPatch(typeof(Bed), nameof(Bed.GetHoverText))]
internal static class SettlementMarksBedHoverPatch
{
    private static void Postfix(Bed __instance, ref string __result)
    {
        SettlerController choosing = SettlementMarks.ChoosingBedFor;
        // ChoosingBedFor is read once here, so only one of the two offers is ever appended.
        if (choosing == null)
        {
            string owner = SettlementMarks.BedHover(__instance);
            if (owner.Length > 0)
                __result += Localization.instance.Localize(owner);
        }

        if (choosing != null)
            __result += Localization.instance
                .Localize($"\n[<color=yellow><b>{InnInput.MarkLabel}+$KEY_Use</b></color>] $inn_bed_give_to")
                .Replace("{0}", choosing.PanelName);
    }
}

/// <summary>Every workstation's hover says whether it is idled, and offers the toggle while
/// the mark is held.</summary>
[HarmonyPatch]
internal static class SettlementMarksStationHoverPatch
{
    [HarmonyPostfix, HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetHoverText))]
    private static void Crafting(CraftingStation __instance, ref string __result)
        => __result += Localization.instance.Localize(SettlementMarks.StationHover(__instance));

    [HarmonyPostfix, HarmonyPatch(typeof(Chair), nameof(Chair.GetHoverText))]
    private static void Seat(Chair __instance, ref string __result)
        => __result += Localization.instance.Localize(SettlementMarks.StationHover(__instance));

    [HarmonyPostfix, HarmonyPatch(typeof(Fireplace), nameof(Fireplace.GetHoverText))]
    private static void Fire(Fireplace __instance, ref string __result)
        => __result += Localization.instance.Localize(SettlementMarks.StationHover(__instance));

    // Cooking station / oven / automatic oven

    [HarmonyPostfix, HarmonyPatch(typeof(CookingStation), nameof(CookingStation.GetHoverText))]
    private static void Cooking(CookingStation __instance, ref string __result)
        => __result += Localization.instance.Localize(SettlementMarks.StationHover(__instance));

    // Smelter / blast furnace: its text is built per ore and fuel slot

    [HarmonyPostfix, HarmonyPatch(typeof(Smelter), nameof(Smelter.OnHoverAddOre))]
    private static void SmelterOre(Smelter __instance, ref string __result)
        => __result += Localization.instance.Localize(SettlementMarks.StationHover(__instance));

    /// <summary>
    /// A smelter's hover text comes from separate ore and fuel slot hovers, so each of them gets
    /// the line.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(Smelter), nameof(Smelter.OnHoverAddFuel))]
    private static void SmelterFuel(Smelter __instance, ref string __result)
        => __result += Localization.instance.Localize(SettlementMarks.StationHover(__instance));
}
