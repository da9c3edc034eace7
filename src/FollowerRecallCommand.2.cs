/*
 * Console command that finds the Frithstone nearest the local player and asks the dormant-settler
 * registry to bring stray followers back to it. With no local player it does nothing at all, and
 * with no stone it only prints a note.
 */
using Jotunn.Entities;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Get anyone who has slipped away back, without touching anything else.
    /// </summary>
    internal sealed class FollowerRecallCommand : ConsoleCommand
    {
        public override string Name => "inn.follower.home";
        public override string Help => "- send any followers left behind in the world back to the Frithstone";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            Frithstone home = null;
            // Starting at float.MaxValue means the first non-null stone always wins; a later one
            // replaces it only when strictly nearer, so on a tie the earlier stone in Instances is
            // kept.
            float found = float.MaxValue;
            foreach (Frithstone stone in Frithstone.Instances)
            {
                if (stone == null)
                {
                    continue;
                }
                float d = Vector3.Distance(stone.transform.position, player.transform.position);
                if (d < found)
                {
                    found = d;
                    home = stone;
                }
            }
            if (home == null)
            {
                Console.instance.Print("Innangard: no Frithstone near you to call them back to.");
                return;
            }

            // The registry is invalidated first and only then asked to recall, so the recall is
            // the first thing to run after that reset.
            DormantSettlerRegistry.Invalidate();
            DormantSettlerRegistry.RecallDisconnectedFollowers(home);
            Console.instance.Print("Innangard: called back anyone left in the world. Look for them at the Frithstone - the log names each one and where it was found.");
        }
    }
}
