/*
 * Lets the local player, while the mark key is held, pick a resident and then a bed, or toggle a
 * tree or station flag, instead of interacting normally. The Player.Interact prefix sends each
 * such use to TryHandle, and a true result skips the game's own interaction. Picking a resident
 * opens a 30-second window, held in two static fields, that GiveBed and the bed hover text read,
 * so the resident must be chosen before the bed. The tree and station marks are bools on the
 * thing's ZDO, which NeverCut and StationOff read back.
 */
using HarmonyLib;
using UnityEngine;

namespace Innangard;

/// <summary>
/// Marking through Valheim's own interaction path (Player.Interact) while the mark key is held.
/// Picking a resident and then a bed gives that resident the bed. Marking a tree spares it from
/// the residents' axes. Marking a workbench, kiln or other station tells residents to leave it
/// unused.
/// </summary>
internal static class SettlementMarks
{
    /// <summary>
    /// The chosen resident is shared by every caller in this game session; it is cleared after a
    /// bed is given and otherwise lapses through _bedForUntil.
    /// </summary>
    private static SettlerController? _bedFor;
    private static float _bedForUntil;
    private const float ChooseBedFor = 30f;

    /// <summary>
    /// An unmarked tree reads false here, so it stays fair game for the axes.
    /// </summary>
    internal static bool NeverCut(TreeBase? tree) => Flag(tree, "inn_never_cut");

    /// <summary>The station alone, never anything stood on it.</summary>
    internal static bool StationOff(Component? station) => Flag(station, "inn_station_off");

    private static bool Flag(Component? thing, string key)
    {
        if (thing == null) return false;
        // The view may sit on a parent object; a missing or invalid view reads as unmarked.
        var net = thing.GetComponent<ZNetView>() ?? thing.GetComponentInParent<ZNetView>();
        return net != null && net.IsValid() && net.GetZDO().GetBool(key, false);
    }

    /// <summary>Which station a hovered thing is, by climbing out through whatever it is placed on.</summary>
    internal static Component? StationOf(GameObject? go)
    {
        if (go == null) return null;
        // The first match in this order wins, so an object under both a Smelter and a Fireplace
        // counts as the Smelter.
        return go.GetComponentInParent<Smelter>() as Component
            ?? go.GetComponentInParent<CookingStation>() as Component
            ?? go.GetComponentInParent<Fireplace>() as Component
            ?? go.GetComponentInParent<CraftingStation>() as Component;
    }

    /// <summary>
    /// Null once the resident is no longer valid or the window has passed, e.g. picked at time 100,
    /// null from 130 on.
    /// </summary>
    internal static SettlerController? ChoosingBedFor
        => _bedFor != null && _bedFor.IsValidSettler && Time.time < _bedForUntil ? _bedFor : null;

    internal static bool TryHandle(Player player, GameObject? go)
    {
        // False hands the use back to the normal interaction.
        if (player == null || go == null || !InnInput.MarkHeld()) return false;

        // Resident, then bed, then tree, then station: the first kind found in the parent chain
        // decides what the mark does.
        var settler = go.GetComponentInParent<SettlerController>();
        if (settler != null)
        {
            return PickResident(player, settler);
        }

        var bed = go.GetComponentInParent<Bed>();
        if (bed != null)
        {
            return GiveBed(player, bed);
        }

        var tree = go.GetComponentInParent<TreeBase>();
        if (tree != null)
        {
            return Toggle(player, tree, "inn_never_cut",
                "$inn_tree_spared", "$inn_tree_fair_game");
        }

        var station = StationOf(go);
        return station != null && Toggle(player, station, "inn_station_off",
            "$inn_station_off", "$inn_station_on");
    }

    private static bool PickResident(Player player, SettlerController settler)
    {
        if (!settler.IsValidSettler) return false;
        if (!settler.CanManage(player.GetPlayerID()))
        {
            Say(player, "$inn_not_yours");
            // True even on refusal, so the message shows and the plain interaction does not also
            // run.
            return true;
        }
        if (settler.CurrentRole == SettlerRole.Follower)
        {
            Say(player, "$inn_bed_follower");
            return true;
        }
        // Picking another resident replaces the earlier choice and restarts the 30 seconds.
        _bedFor = settler;
        _bedForUntil = Time.time + ChooseBedFor;
        Say(player, Localization.instance.Localize("$inn_bed_pick")
            .Replace("{0}", InnInput.MarkLabel).Replace("{1}", settler.PanelName));
        return true;
    }

    private static bool GiveBed(Player player, Bed bed)
    {
        var chosen = ChoosingBedFor;
        if (chosen == null)
        {
            Say(player, Localization.instance.Localize("$inn_bed_pick_first").Replace("{0}", InnInput.MarkLabel));
            return true;
        }

        var net = bed.m_nview != null && bed.m_nview.IsValid() ? bed.m_nview.GetZDO() : null;
        // The bed needs a valid ZDO, must be claimable, and must not already be owned.
        if (net == null || !SettlerRest.Claimable(bed) || !SettlerRest.Unowned(net))
        {
            Say(player, "$inn_bed_not_free");
            return true;
        }
        if (!SettlerRest.WithinReachOf(chosen, bed))
        {
            Say(player, Localization.instance.Localize("$inn_bed_too_far").Replace("{0}", chosen.PanelName));
            return true;
        }

        chosen.RequestAssignBed(bed);
        // Cleared only on success; after a refusal the choice stays open for another try within
        // the window.
        _bedFor = null;
        Say(player, Localization.instance.Localize("$inn_bed_given").Replace("{0}", chosen.PanelName));
        return true;
    }

    private static bool Toggle(Player player, Component thing, string key, string onSaid, string offSaid)
    {
        var net = thing.GetComponent<ZNetView>() ?? thing.GetComponentInParent<ZNetView>();
        // Without a valid network view the mark cannot be stored, so plain use proceeds.
        if (net == null || !net.IsValid()) return false;

        var settlement = ZdoWrites.NearestStone(thing.transform.position);
        if (settlement == null)
        {
            Say(player, "$inn_mark_no_settlement");
            return true;
        }
        // Either the owner's own permission or a clan grant of ManageSettlements is enough.
        if (!SettlementPermission.Allows(settlement.OwnerId, player.GetPlayerID(), settlement.Position)
            && !SettlementPermission.AllowsClanAction(settlement.OwnerId, player.GetPlayerID(), settlement.Position,
                ClanRoster.Permission.ManageSettlements))
        {
            Say(player, "$inn_not_yours");
            return true;
        }

        // The flag flips from its current value; an unset key reads false, so the first mark turns
        // it on.
        var on = !net.GetZDO().GetBool(key, false);
        ZdoWrites.Set(net.GetZDO(), key, on, player.GetPlayerID());
        Say(player, on ? onSaid : offSaid);
        return true;
    }

    private static void Say(Player player, string text) => player.Message(MessageHud.MessageType.Center, text);

    /// <summary>What a hovered station says about itself now.</summary>
    internal static string StationHover(Component station)
    {
        var off = StationOff(station);
        var text = off ? "\n<color=orange>$inn_station_off_hover</color>" : string.Empty;
        // The key hint appears only while the mark key is held; the orange notice shows whenever
        // the station is off.
        if (InnInput.MarkHeld())
            text += "\n[<color=yellow><b>" + InnInput.MarkLabel + "+$KEY_Use</b></color>] "
                + (off ? "$inn_station_toggle_on" : "$inn_station_toggle_off");
        return text;
    }
}

/// <summary>The mark key held with use marks; plain use keeps its normal meaning.</summary>
[HarmonyPatch(typeof(Player), "Interact")]
internal static class SettlementMarksInteractPatch
{
    private static bool Prefix(Player __instance, GameObject go, bool hold)
    {
        // Held (repeating) use and interactions by anyone but the local player pass through
        // untouched.
        if (hold || __instance != Player.m_localPlayer) return true;
        // A Harmony prefix returning false skips Player.Interact, so a handled mark replaces the
        // normal use.
        return !SettlementMarks.TryHandle(__instance, go);
    }
}

/// <summary>While a resident is chosen, a hovered bed offers itself to that resident.</summary>
[HarmonyPatch(typeof(Bed), nameof(Bed.GetHoverText))]
internal static class SettlementMarksBedHoverPatch
{
    private static void Postfix(ref string __result)
    {
        var settler = SettlementMarks.ChoosingBedFor;
        // The offer is appended only during the choosing window, and names the chosen resident.
        if (settler != null)
            __result += Localization.instance.Localize(
                "\n[<color=yellow><b>" + InnInput.MarkLabel + "+$KEY_Use</b></color>] $inn_bed_give_to").Replace("{0}", settler.PanelName);
    }
}
