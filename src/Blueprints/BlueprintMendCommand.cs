using System;
using System.IO;
using Jotunn.Entities;
using UnityEngine;

namespace Innangard.Blueprints
{
    /// <summary>
    /// Re-plan the gaps in a plan-built structure - `inn.bp.mend`. The blueprint to compare
    /// against is the one the build recorded on its own pieces, along with where and how it was
    /// placed; whatever of it is no longer standing is planned back in.
    /// </summary>
    internal sealed class BlueprintMendCommand : ConsoleCommand
    {
        /// <summary>
        /// Search radius in metres, for the nearest plan-built piece.
        /// </summary>
        private const float Look = 24f;

        public override string Name { get { return "inn.bp.mend"; } }
        public override string Help { get { return "- re-plan whatever is missing from the plan-built structure you are standing in"; } }
        public override bool IsCheat { get { return false; } }
        public override bool IsSecret { get { return true; } }

        public override void Run(string[] args)
        {
            if (!DebugCommand.Allowed(Name)) return;

            var player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null) return;

            // Any plan-built piece in range carries the record of the whole build it belongs to.
            var mine = Nearest(player.transform.position);
            if (mine == null)
            {
                Console.instance.Print($"Innangard: nothing within {Look:0}m was raised from a plan, so there is nothing to compare against.");
                return;
            }

            // The file the build's own piece names is the one it was built from.
            var recorded = mine.GetString("inn_bp_file", string.Empty);
            var file = BlueprintLibrary.Find(recorded);
            if (file == null)
            {
                Console.instance.Print("Innangard: this was built from '" + Path.GetFileNameWithoutExtension(recorded) + "', which is no longer in the library.");
                return;
            }

            var blueprint = BlueprintLibrary.Read(file);
            if (blueprint == null) { Console.instance.Print("Innangard: could not read " + file); return; }

            var result = BuildSite.Place(
                blueprint,
                mine.GetVec3("inn_bp_origin", Vector3.zero),
                mine.GetQuaternion("inn_bp_rot", Quaternion.identity));

            if (result.Placed == 0)
            {
                // Nothing new was laid, so the stake this opened is cancelled.
                result.Stake?.Cancel();
                Console.instance.Print($"Innangard: nothing is missing - all {result.Standing} piece(s) are standing.");
                return;
            }
            Console.instance.Print($"Innangard: {result.Placed} piece(s) planned back in, {result.Standing} already standing.");
        }

        private static ZDO Nearest(Vector3 from)
        {
            ZDO best = null;
            // Starting at the radius keeps only hits closer than it.
            float bestD = Look;
            var hits = Physics.OverlapSphere(from, Look);
            for (int i = 0; i < hits.Length; i++)
            {
                // Colliders often sit on children, so the piece is found through the parents. One
                // piece with several colliders is simply compared more than once.
                var piece = hits[i]?.GetComponentInParent<Piece>();
                var zn = piece != null ? piece.GetComponent<ZNetView>() : null;
                if (zn == null || !zn.IsValid()) continue;
                // Only pieces that recorded a blueprint file are candidates.
                if (string.IsNullOrEmpty(zn.GetZDO().GetString("inn_bp_file", string.Empty))) continue;

                // Distance is to the piece's origin, not to the collider that was hit.
                var d = Vector3.Distance(piece.transform.position, from);
                if (d < bestD) { bestD = d; best = zn.GetZDO(); }
            }
            return best;
        }
    }
}
