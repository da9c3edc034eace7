/*
 * Reports the surface under the local player, using RoadProgress.Surface for the verdict and the
 * heightmap's paint mask at that spot for the raw figures. It stops early with a message when
 * there is no player or no loaded heightmap.
 */
using Innangard.Trade;
using Jotunn.Entities;
using UnityEngine;

namespace Innangard
{
    internal sealed class GroundCommand : ConsoleCommand
    {
        public override string Name => "inn.ground";
        public override string Help => "- what this mod sees under your feet: road, path, or bare ground";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { Console.instance.Print("Innangard: nobody is standing anywhere."); return; }

            Vector3 position = player.transform.position;

            // FindHeightmap returns nothing where no ground is loaded, so an unloaded spot
            // is reported as such rather than as bare ground.
            Heightmap field = Heightmap.FindHeightmap(position);
            if (field == null)
            {
                Console.instance.Print("Innangard: this ground is not loaded, which is why nothing can read it.");
                return;
            }

            // The paint channels are printed only as figures. The verdict comes from
            // RoadProgress.Surface alone, not from these values.
            Color paint = field.GetPaintMask(position);
            RoadProgress.Ground surface = RoadProgress.Surface(position);
            // Anything other than Stone or Dirt falls through to the bare-ground verdict.
            string verdict = surface == RoadProgress.Ground.Stone ? "paved road - the best a caravan can ask for"
                           : surface == RoadProgress.Ground.Dirt  ? "dirt path - counts as road"
                           : "bare ground - no road here, whatever it looks like";

            Console.instance.Print("Innangard: " + verdict + ".");
            Console.instance.Print(string.Format("  paint r={0:0.00} g={1:0.00} b={2:0.00} (r dirt, g cultivated, b paved)",
                paint.r, paint.g, paint.b));
            // Any other non-road value gets the bare-ground verdict without this hint, because
            // only None prints it.
            if (surface == RoadProgress.Ground.None)
                Console.instance.Print("  Levelling flattens the ground and paints nothing. Use the hoe's path or paved road to make one.");
        }
    }
}
