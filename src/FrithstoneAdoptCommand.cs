/*
 * Console command that hands residents with no Frithstone to the local player's nearest
 * Frithstone. Run reads an optional radius, finds the nearest stone the player owns through
 * Frithstone.NearestTo, then walks SettlerController.Instances. Each valid resident near that
 * stone is either counted as already housed, skipped as another player's (unless the caller is
 * admin or host), or passed to JoinFrithstone. It prints one line per resident that joins and a
 * summary at the end.
 */
using System;
using System.Globalization;
using Jotunn.Entities;

namespace Innangard
{
    // <summary>
    // Hands residents whose Frithstone is gone over to the nearest Frithstone of yours. Only residents within the given
    // radius of that stone are considered, and those owned by another player are left alone unless you are an admin.
    // </summary>
    internal sealed class FrithstoneAdoptCommand : ConsoleCommand
    {
        private const float DefaultRadius = 60f;

        public override string Name => "inn.frith.adopt";
        public override string Help => "[radius] - residents of yours (or with no owner) whose Frithstone is gone join the nearest Frithstone of yours (default 60 m)";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            float radius = DefaultRadius;
            // The invariant culture makes "75.5" parse the same under any locale. Text that is not
            // a number, or a value of zero or less, keeps the 60 m default; for example, "-5"
            // gives 60.
            if (args.Length > 0 && float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float given) && given > 0f)
            {
                radius = given;
            }

            long playerId = player.GetPlayerID();
            var stone = Frithstone.NearestTo(player.transform.position, playerId);
            if (stone == null)
            {
                Console.instance.Print("Innangard: no Frithstone of yours near you for them to join.");
                return;
            }

            int counted = 0;
            int joined = 0;
            int stillHome = 0;
            int ignoredBusy = 0;

            // Only an admin or the host may take over residents that belong to another player.
            bool admin = ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();
            foreach (var resident in SettlerController.Instances)
            {
                // The radius is measured from the stone, not from the player, and Vector3.Distance
                // includes the height difference.
                if (resident == null || !resident.IsValidSettler ||
                    UnityEngine.Vector3.Distance(resident.transform.position, stone.transform.position) > radius)
                {
                    continue;
                }
                // This tally also covers residents that are then counted as already housed or are
                // skipped.
                counted++;

                if (resident.HasAFrithstone)
                {
                    stillHome++;
                    continue;
                }

                long owner = resident.OwnerId;
                // An owner of 0 means nobody owns the resident, so any caller may take it.
                if (owner != 0L && owner != playerId && !admin)
                {
                    ignoredBusy++;
                    continue;
                }

                // When JoinFrithstone returns false, the resident stays in counted but in no other
                // tally, so the summary's parts may add up to less than counted.
                if (resident.JoinFrithstone(stone, "you named", playerId))
                {
                    joined++;
                    // The owner was read before the join, so this reports who held the resident
                    // before.
                    Console.instance.Print("Innangard: " + resident.PanelName + (owner != 0L && owner != playerId ? " was somebody else's and is now yours" : " joined"));
                }
            }

            Console.instance.Print($"Innangard: {counted} resident(s) within {radius:0}m - {joined} joined the Frithstone, {stillHome} already had one.");
            if (ignoredBusy > 0)
            {
                Console.instance.Print($"Innangard: {ignoredBusy} belong to another player and were left alone; the server's admin can adopt them.");
            }
        }
    }
}
