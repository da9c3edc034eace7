/*
 * Console command that groups the pieces near the player by prefab, rounded position and rounded
 * rotation, and reports each group of more than one. With "fix" it destroys all but the first
 * piece of each group. Run reads the arguments, builds a dictionary keyed by Key, then counts
 * stacks and surplus pieces in one pass, removing as it goes when fixing. Remove deals with plan
 * pieces and network ownership before destroying. Nothing runs unless DebugCommand.Allowed passes.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Innangard.Blueprints
{
    /// <summary>
    /// Finds pieces standing exactly on top of each other and, when asked,
    /// removes the surplus.
    /// </summary>
    /// <remarks>
    /// Only exact duplicates are touched: same prefab, same position to a
    /// tenth of a metre, same rotation to the degree. Pieces merely near each
    /// other are not.
    /// </remarks>
    internal sealed class BlueprintCleanupCommand : ConsoleCommand
    {
        /// <summary>
        /// Positions are divided by this and rounded, so 0.1 makes tenth-of-a-metre cells for
        /// matching.
        /// </summary>
        private const float SamePlace = 0.1f;

        public override string Name => "inn.bp.cleanup";

        public override string Help => "[radius] [fix] - find pieces stacked exactly on top of each other; add 'fix' to remove the duplicates";

        public override bool IsCheat => false;

        public override bool IsSecret => true;

        /// <summary>
        /// "fix" is the only completion offered; the radius is free text.
        /// </summary>
        public override List<string> CommandOptionList() => new List<string> { "fix" };

        public override void Run(string[] args)
        {
            if (!DebugCommand.Allowed(Name))
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null)
            {
                return;
            }

            // Defaults: a 40 m radius, report only.
            float radius = 40f;
            bool fix = false;

            if (args != null)
            {
                // Arguments can come in any order. A later number replaces an earlier one, and
                // words that are neither "fix" nor a number are ignored.
                foreach (string arg in args)
                {
                    if (string.Equals(arg, "fix", StringComparison.OrdinalIgnoreCase))
                    {
                        fix = true;
                    }
                    else if (float.TryParse(arg, out float given))
                    {
                        // Out-of-range values are clamped rather than refused: 500 becomes 200,
                        // and 0.5 or a negative number becomes 2.
                        radius = Mathf.Clamp(given, 2f, 200f);
                    }
                }
            }

            // Same prefab, same place, same angle: a player can do that on
            // purpose, so this only flags what fix removes and says how many
            // stacks are involved.
            Dictionary<string, List<Piece>> stacks = new Dictionary<string, List<Piece>>();
            Vector3 from = player.transform.position;

            foreach (Piece piece in SceneObjectCache.Get<Piece>(0f))
            {
                if (piece == null || piece.m_nview == null || !piece.m_nview.IsValid())
                {
                    continue;
                }

                // Full 3D distance from the player, so a piece close on the ground but far above
                // or below is left out.
                if (Vector3.Distance(piece.transform.position, from) > radius)
                {
                    continue;
                }

                string key = Key(piece);
                if (!stacks.TryGetValue(key, out List<Piece> group))
                {
                    group = new List<Piece>();
                    stacks[key] = group;
                }

                group.Add(piece);
            }

            int stacked = 0;
            int surplus = 0;

            foreach (KeyValuePair<string, List<Piece>> entry in stacks)
            {
                // A key with a single piece is not a stack.
                if (entry.Value.Count <= 1)
                {
                    continue;
                }

                stacked++;

                // Index 0, the first piece met in the cache's order, is the one kept. Each later
                // piece counts as surplus and is removed when fixing.
                for (int i = 1; i < entry.Value.Count; i++)
                {
                    surplus++;

                    if (fix)
                    {
                        Remove(entry.Value[i]);
                    }
                }
            }

            // Zero surplus also means zero stacks, since every stack has at least one extra piece.
            if (surplus == 0)
            {
                Console.instance.Print(string.Format("Innangard: nothing stacked within {0:0}m.", radius));
                return;
            }

            if (fix)
            {
                Console.instance.Print(string.Format(
                    "Innangard: removed {0} duplicate piece(s) from {1} stack(s) within {2:0}m.", surplus, stacked, radius));
                return;
            }

            Console.instance.Print(string.Format(
                "Innangard: {0} duplicate piece(s) in {1} stack(s) within {2:0}m.", surplus, stacked, radius));
            // The suggested rerun repeats the radius rounded to whole metres.
            Console.instance.Print("  Run 'inn.bp.cleanup " + string.Format("{0:0}", radius) + " fix' to remove them. One of each stack is kept.");
        }

        /// <summary>
        /// Builds the key from the ZDO prefab id, the position in SamePlace cells and the Euler
        /// angles rounded to whole degrees. Cells have edges: x of 10.04 and 10.06 give cells 100
        /// and 101, so those pieces differ despite standing 0.02 m apart. Angles wrap too: 359.6
        /// rounds to 360 while 0.2 rounds to 0.
        /// </summary>
        private static string Key(Piece piece)
        {
            Vector3 p = piece.transform.position;
            Vector3 r = piece.transform.rotation.eulerAngles;

            return string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}",
                piece.m_nview.GetZDO().GetPrefab(),
                Round(p.x), Round(p.y), Round(p.z),
                Mathf.RoundToInt(r.x), Mathf.RoundToInt(r.y), Mathf.RoundToInt(r.z));
        }

        private static int Round(float value)
        {
            return Mathf.RoundToInt(value / SamePlace);
        }

        /// <summary>
        /// Plan pieces are removed through their own Remove. Other pieces need a valid network view
        /// and are claimed by this client before being destroyed.
        /// </summary>
        private static void Remove(Piece piece)
        {
            PlanPiece plan = piece?.GetComponent<PlanPiece>();
            if (plan != null)
            {
                plan.Remove();
                return;
            }

            if (piece == null || piece.m_nview == null || !piece.m_nview.IsValid())
            {
                return;
            }

            if (!piece.m_nview.IsOwner())
            {
                piece.m_nview.ClaimOwnership();
            }

            piece.m_nview.Destroy();
        }
    }
}
