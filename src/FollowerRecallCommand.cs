using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Innangard
{
    /// <summary>Sends any followers who have lost their way (usually because they were
    /// left behind when their owner left the world for the last time) back to the nearest
    /// Frithstone of yours. Reached only from the chat and the console.</summary>
    internal sealed class FollowerRecallCommand : ConsoleCommand
    {
        public override string Name => "inn.follower.home";

        public override string Help =>
            "- send any followers left behind in the world back to the nearest Frithstone of yours";

        public override bool IsCheat => false;

        public override bool IsSecret => true;

        public override void Run(string[] args)
        {
            Player local = Player.m_localPlayer;
            if (local == null) return;
            long ownerId = local.GetPlayerID();
            Frithstone nearest = null;
            float nearestDistance = float.MaxValue;
            // The nearest loaded Frithstone this player can manage, measured as a straight 3D
            // distance.
            foreach (Frithstone frithstone in Frithstone.Instances)
            {
                if (frithstone == null || !frithstone.CanManage(ownerId)) continue;
                float d = Vector3.Distance(frithstone.transform.position, local.transform.position);
                if (d < nearestDistance)
                {
                    nearestDistance = d;
                    nearest = frithstone;
                }
            }

            if (nearest == null)
            {
                Console.instance.Print("Innangard: no Frithstone of yours near you to call them back to.");
                return;
            }

            // The registry is invalidated before the recall, so a list gathered earlier is not
            // reused.
            DormantSettlerRegistry.Invalidate();
            DormantSettlerRegistry.RecallDisconnectedFollowers(nearest);
            Console.instance.Print(
                "Innangard: called back anyone left in the world. Look for them at the Frithstone "
                + "- the log names each one and where it was found.");
        }
    }
}
