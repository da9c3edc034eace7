/*
 * Console command that turns the ground-drawn settlement edges on, off or over, then reports the
 * measured size of each settlement. The chosen state is handed to FootprintWorldLines.Show, and
 * the count it returns is printed. When turning on, each Frithstone with a ledger view is measured
 * by SettlementFootprint.TryMeasure. Its reach, cell count, any grid-limit note and its furthest
 * built piece are then printed line by line.
 */
using Jotunn.Entities;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Ask about the edges drawn on the ground - on, off, or the swap.
    /// </summary>
    internal sealed class FootprintCommand : ConsoleCommand
    {
        public override string Name => "inn.footprint";
        public override string Help => "[on|off] - draw what each settlement covers on the world map";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            // With no argument the current state is swapped; args[0] is the first word after the command name.
            bool wanted = !FootprintWorldLines.Wanted;
            if (args != null && args.Length > 0)
            {
                // The word is trimmed and lower-cased, so "ON " and "On" both mean on; any other
                // word prints the usage note and returns before Show, leaving the drawn state as
                // it was.
                switch (args[0].Trim().ToLowerInvariant())
                {
                    case "on":
                    case "1":
                    case "true":
                        wanted = true;
                        break;
                    case "off":
                    case "0":
                    case "false":
                        wanted = false;
                        break;
                    default:
                        Console.instance.Print("Innangard: say 'on' or 'off', or nothing at all to swap it over.");
                        return;
                }
            }

            // Show runs on the off path too, so the off state is stored before the early return
            // below.
            int shown = FootprintWorldLines.Show(wanted);
            if (!wanted)
            {
                Console.instance.Print("Innangard: settlement edges off.");
                return;
            }

            Console.instance.Print($"Innangard: drawing the edge of {shown} settlement(s) on the ground.");
            Console.instance.Print("  Walk about: the line is where your settlement stops and the world starts.");

            // And put the numbers here - a drawing says it is there, this says how big it actually is.
            foreach (Frithstone stone in Frithstone.Instances)
            {
                if (stone == null || !stone.HasLedgerView)
                {
                    continue;
                }
                // A stone that cannot be measured prints the empty-settlement line and the loop
                // moves on to the next stone.
                if (!SettlementFootprint.TryMeasure(stone.transform.position, out float reach, out bool atLimit, out int cells, out string built, out Vector3 point))
                {
                    Console.instance.Print("  a settlement with nothing built in it yet");
                    continue;
                }
                // Reach is rounded to whole metres, so 47.6 prints as 48; the limit note is
                // appended only when atLimit comes back true.
                string line = $"  reaches {reach:0}m from its stone, {cells} cell(s) inside"
                    + (atLimit ? " - and that is the grid's limit, not what you built" : string.Empty);
                Console.instance.Print(line);
                if (!string.IsNullOrEmpty(built))
                {
                    // Only x and z of the point are printed, since height adds nothing to a
                    // position on a map.
                    Console.instance.Print($"  the furthest thing built is a {built} at {point.x:0}, {point.z:0} - that is what sets the size");
                }
            }
        }
    }
}
