/*
 * Attaches nearby settlers that have no Frithstone to a stone found for the local player, then
 * reports what happened. It asks Frithstone.NearestTo for a stone using the player's position and
 * ID, walks SettlerController.Instances, and counts every valid settler within the radius of that
 * stone. Settlers that already report a Frithstone are skipped, and JoinFrithstone is called with
 * the player's ID for the rest, printing one line per join and a summary.
 */
using System.Globalization;
using Jotunn.Entities;
using UnityEngine;

namespace Innangard
{
    internal sealed class FrithstoneAdoptCommand : ConsoleCommand
    {
        private const float DefaultRadius = 60f;

        public override string Name => "inn.frith.adopt";
        public override string Help => "[radius] - residents nearby whose own Frithstone is gone join the one nearest you and become yours (default 60m)";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // Only a positive number parsed with the invariant culture replaces the 60 m default,
            // so "0", "-5", "abc" or "30,5" all leave it at 60.
            float radius = DefaultRadius;
            if (args.Length != 0
                && float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
                && parsed > 0f)
                radius = parsed;

            long playerId = player.GetPlayerID();
            Frithstone stone = Frithstone.NearestTo(player.transform.position, playerId);
            if (stone == null)
            {
                Console.instance.Print("Innangard: no Frithstone of yours near you for them to join.");
                return;
            }

            int nearby = 0;
            int joined = 0;
            int alreadyHad = 0;
            foreach (SettlerController settler in SettlerController.Instances)
            {
                if (settler == null || !settler.IsValidSettler) continue;
                // The distance is measured from the stone rather than the player, and in full 3D,
                // so a height difference counts toward the radius.
                if (Vector3.Distance(settler.transform.position, stone.transform.position) > radius) continue;

                nearby++;
                if (settler.HasAFrithstone)
                {
                    alreadyHad++;
                    continue;
                }

                // The owner is read before joining so the message can tell a takeover from another
                // player's ID (non-zero and different) from a plain join.
                long previousOwner = settler.OwnerId;
                if (settler.JoinFrithstone(stone, "you named", playerId))
                {
                    joined++;
                    Console.instance.Print("Innangard: " + settler.PanelName
                        + (previousOwner != 0L && previousOwner != playerId
                            ? " was somebody else's and is now yours"
                            : " joined"));
                }
            }

            Console.instance.Print(string.Format(
                "Innangard: {0} resident(s) within {1:0}m - {2} joined the Frithstone, {3} already had one.",
                nearby, radius, joined, alreadyHad));
        }
    }
}
