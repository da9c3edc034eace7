/*
 * Debug console command that reports how RoadProgress.Surface classifies the ground at the local
 * player's feet. It also prints the raw terrain paint mask there. It does nothing unless
 * DebugCommand.Allowed permits it, and it stops early when there is no player or the heightmap is
 * not loaded.
 */
using Innangard.Trade;
using Jotunn.Entities;
using UnityEngine;

namespace Innangard
{
    // <summary>
    // Prints what this mod reads as the ground under the player's feet (RoadProgress.Surface), together with the
    // terrain's paint mask there.
    // </summary>
    internal sealed class GroundCommand : ConsoleCommand
    {
        public override string Name => "inn.ground";
        public override string Help => "- what this mod sees under your feet: road, path, or bare ground";
        public override bool IsCheat => false;
        public override bool IsSecret => true;

        public override void Run(string[] args)
        {
            // A refusal returns without printing anything.
            if (!DebugCommand.Allowed(Name))
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance.Print("Innangard: nobody is standing anywhere.");
                return;
            }

            Vector3 feet = player.transform.position;
            // The heightmap under the player's feet answers the paint query.
            Heightmap terrain = Heightmap.FindHeightmap(feet);
            if (terrain == null)
            {
                Console.instance.Print("Innangard: this ground is not loaded, which is why nothing can read it.");
                return;
            }

            // The paint mask is only shown to the user; the classification comes separately from
            // RoadProgress.Surface.
            Color paint = terrain.GetPaintMask(feet);
            RoadProgress.Ground surface = RoadProgress.Surface(feet);
            // Any value other than Dirt or Stone falls to the default wording, Bare included.
            string reads = surface switch
            {
                RoadProgress.Ground.Dirt => "dirt path - counts as road",
                RoadProgress.Ground.Stone => "paved road - the best a caravan can ask for",
                _ => "bare ground - no road here, whatever it looks like",
            };
            Console.instance.Print("Innangard: " + reads + ".");
            Console.instance.Print($"  paint r={paint.r:0.00} g={paint.g:0.00} b={paint.b:0.00} " +
                                   "(r dirt, g cultivated, b paved)");
            // The levelling hint is printed only when no road is found.
            if (surface == RoadProgress.Ground.Bare)
            {
                Console.instance.Print("  Levelling flattens the ground and paints nothing. Use the hoe's path or paved road to make one.");
            }
        }
    }
}
