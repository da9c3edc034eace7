/*
 * Two admin-only console commands that check their arguments locally and then pass a request to
 * ClanNetwork, which makes the actual change; the console only reports that a request was sent.
 * The PvP command reads ClanNetwork state directly for "status". For its other actions it resolves
 * the caller's player ID and then calls RequestServerPvpSetting or RequestRaidHours. The recover
 * command passes a settlement code and the local player's ID to RequestClanRecovery.
 */
using HarmonyLib;
using UnityEngine;
using Jotunn.Entities;

namespace Innangard
{
    internal sealed class ClanPvpCommand : ConsoleCommand
    {
        public override string Name => "inn.clan.pvp";
        public override string Help => "<on|off|status|hours <startUTC> <endUTC>|hours off> - configure optional clan PvP and raid hours (server admin only)";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            // This runs before anything else, so non-admins get no usage or status output, and
            // ZNet.instance is known to be non-null for the rest of Run.
            if (ZNet.instance == null || !ZNet.instance.LocalPlayerIsAdminOrHost())
            {
                Console.instance?.Print("Innangard: only the server admin can change clan PvP.");
                return;
            }

            if (args == null || args.Length < 1 || args[0] == null) { Console.instance?.Print("Innangard: usage: inn.clan.pvp <on|off|status|hours <startUTC> <endUTC>|hours off>"); return; }
            // The action is lowercased once so "ON" or "Status" still match; extra arguments are
            // checked separately in each branch.
            var action = args[0].ToLowerInvariant();
            if (action == "status")
            {
                Console.instance?.Print("Innangard: optional clan PvP is " + (ClanNetwork.ServerPvpEnabled ? "enabled" : "disabled") + "; raid hours: " + ClanNetwork.RaidHoursSummary + ".");
                return;
            }

            if (action == "hours")
            {
                // "hours off" clears the window by sending -1 for both hours, and SendHoursRequest
                // uses that negative start to choose its message.
                if (args.Length == 2 && string.Equals(args[1], "off", System.StringComparison.OrdinalIgnoreCase))
                {
                    SendHoursRequest(-1, -1);
                    return;
                }

                int startHour;
                int endHour;
                // Both hours must parse, lie in 0..23 and differ, so "hours 22 4" passes even
                // though start is greater than end, while "hours 5 5" or "hours 24 3" fall through
                // to the usage line.
                if (args.Length == 3 && int.TryParse(args[1], out startHour) && int.TryParse(args[2], out endHour)
                    && startHour >= 0 && startHour <= 23 && endHour >= 0 && endHour <= 23 && startHour != endHour)
                {
                    SendHoursRequest(startHour, endHour);
                    return;
                }

                Console.instance?.Print("Innangard: usage: inn.clan.pvp hours <startUTC 0-23> <endUTC 0-23> | hours off (end is exclusive; overnight ranges wrap).");
                return;
            }

            // Only a bare "on" or "off" reaches this point; something like "on now" is rejected
            // here.
            if (args.Length != 1 || (action != "on" && action != "off")) { Console.instance?.Print("Innangard: usage: inn.clan.pvp <on|off|status|hours <startUTC> <endUTC>|hours off>"); return; }

            var player = Player.m_localPlayer;
            // With no local player, a server's console uses its own UID; a client with no player
            // gets 0 and is refused.
            long playerId = player != null ? player.GetPlayerID() : (ZNet.instance.IsServer() ? ZNet.GetUID() : 0L);
            if (playerId == 0L)
            {
                Console.instance?.Print("Innangard: use this command from the server console or as a logged-in admin.");
                return;
            }

            ClanNetwork.RequestServerPvpSetting(playerId, action == "on");
            Console.instance?.Print("Innangard: clan PvP setting change requested.");
        }

        private static void SendHoursRequest(int start, int end)
        {
            var player = Player.m_localPlayer;
            // This uses the same ID fallback as Run but checks ZNet.instance again, because this
            // method does not depend on the caller's earlier check.
            long playerId = player != null ? player.GetPlayerID() : (ZNet.instance != null && ZNet.instance.IsServer() ? ZNet.GetUID() : 0L);
            if (playerId == 0L) { Console.instance?.Print("Innangard: use this command from the server console or as a logged-in admin."); return; }
            ClanNetwork.RequestRaidHours(playerId, start, end);
            Console.instance?.Print(start < 0 ? "Innangard: raid time restriction cleared." : "Innangard: raid time window change requested (UTC).");
        }
    }

    internal sealed class ClanRecoverCommand : ConsoleCommand
    {
        public override string Name => "inn.clan.recover";
        public override string Help => "<settlement-code> - restore the missing clan record from that linked village (server admin only)";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            if (ZNet.instance == null || !ZNet.instance.LocalPlayerIsAdminOrHost())
            {
                Console.instance?.Print("Innangard: only the server admin can recover a clan root.");
                return;
            }
            // The settlement code must be exactly 12 characters long, but its content is not
            // checked here.
            if (args == null || args.Length != 1 || args[0] == null || args[0].Length != 12)
            {
                Console.instance?.Print("Innangard: usage: inn.clan.recover <12-character settlement code>");
                return;
            }
            var player = Player.m_localPlayer;
            // Unlike the PvP command, there is no server-UID fallback, so this cannot run from a
            // console that has no logged-in player.
            if (player == null) { Console.instance?.Print("Innangard: use this command as a logged-in server admin."); return; }
            ClanNetwork.RequestClanRecovery(args[0], player.GetPlayerID());
            // The message only confirms that the request was sent; whether recovery succeeds is
            // decided inside ClanNetwork.
            Console.instance?.Print("Innangard: clan recovery requested; it will only succeed if the root is missing and this village has a valid backup.");
        }
    }
}
