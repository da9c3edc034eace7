/*
 * Runs a hidden console command that explains whether a Resident can use the container the local
 * player is looking at. It runs only when DebugCommand.Allowed passes for this command name. The
 * Resident chosen is the valid settler nearest the player, narrowed first to an exact name when
 * one is given. The reasons come from that settler's ExplainReach and are printed under a header.
 */
using System;
using System.Linq;
using Jotunn.Entities;
using Logger = Jotunn.Logger;

namespace Innangard
{
    /// <summary>
    /// inn.reach: aim at a chest, and be told whether the nearest (or the named) Resident can use it, and why not.
    /// </summary>
    internal sealed class ReachCommand : ConsoleCommand
    {
        public override string Name => "inn.reach";

        public override string Help =>
            "[resident] - look at a chest: says whether residents can stand somewhere and use it, and why not";

        public override bool IsCheat => false;

        public override bool IsSecret => true;

        public override void Run(string[] args)
        {
            if (!DebugCommand.Allowed(Name)) return;

            Player player = Player.m_localPlayer;
            UnityEngine.GameObject hovered = player == null ? null : player.GetHoverObject();
            // GetComponentInParent lets the hover land on any child collider of the chest and
            // still find its Container.
            Container box = hovered != null ? hovered.GetComponentInParent<Container>() : null;

            if (box == null)
            {
                Say("Look at a chest first, then run inn.reach.");
                return;
            }

            UnityEngine.Vector3 here = player.transform.position;
            // Arguments are joined with spaces so a name with spaces can be typed unquoted, e.g.
            // "inn.reach Red Axe" looks for PanelName "Red Axe", ignoring case.
            string named = args.Length > 0 ? string.Join(" ", args) : null;

            // Distance is measured from the player, not from the chest.
            SettlerController settler = SettlerController.Instances
                .Where(s => s != null && s.IsValidSettler
                            && (named == null || string.Equals(s.PanelName, named, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(s => UnityEngine.Vector3.Distance(s.Position, here))
                .FirstOrDefault();

            if (settler == null)
            {
                Say(named == null ? "No resident nearby." : "No resident called " + named + ".");
                return;
            }

            Say("---- inn.reach: " + ChestLabels.AsDestination(box) + " ----");
            foreach (string line in settler.ExplainReach(box.gameObject, here))
            {
                Say(line);
            }
        }

        private static void Say(string text)
        {
            // Console.instance may be null, and then only the log receives the line.
            Console.instance?.Print(text);
            Logger.LogInfo("Innangard[reach]: " + text);
        }
    }
}
