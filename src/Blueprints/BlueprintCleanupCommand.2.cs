using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Blueprints
{
    // inn.bp.cleanup - remove duplicate pieces a builder has stacked on top of one another.
    //
    // Nothing here can tell a copy left by a retried build from one someone else put down on
    // purpose, so it reports what is stacked and lets the builder decide, which is why the
    // removal is an explicit second step and not part of the listing.
    internal sealed class BlueprintCleanupCommand : Jotunn.Entities.ConsoleCommand
    {
        // The step, in metres, positions are rounded to when comparing pieces.
        private const float SamePlace = 0.1f;

        public override string Name => "inn.bp.cleanup";
        public override string Help => "[radius] [fix] - find pieces stacked exactly on top of each other; add 'fix' to remove the duplicates";
        public override bool IsCheat => false;

        public override System.Collections.Generic.List<string> CommandOptionList()
        {
            return new List<string> { "fix" };
        }

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null)
            {
                return;
            }

            float radius = 40f;
            bool remove = false;
            if (args != null)
            {
                foreach (string argument in args)
                {
                    if (string.Equals(argument, "fix", StringComparison.OrdinalIgnoreCase))
                    {
                        remove = true;
                        continue;
                    }
                    // This parse uses the current culture, unlike capture. A word that is neither
                    // 'fix' nor a number is ignored, and when several numbers are given the last
                    // one wins.
                    if (float.TryParse(argument, out float parsed))
                    {
                        radius = Mathf.Clamp(parsed, 2f, 200f);
                    }
                }
            }

            // By prefab and where the pieces actually are, not by which pool they sit
            // in: a structure from a mod the pool does not know is still built and still
            // duplicated.
            Dictionary<string, List<Piece>> stacks = new Dictionary<string, List<Piece>>();
            Vector3 centre = player.transform.position;
            // The piece cache is read with a zero argument; the stacks are built from whatever it
            // returns for this run.
            foreach (Piece piece in SceneObjectCache.Get<Piece>(0f))
            {
                if (piece == null || piece.m_nview == null || !piece.m_nview.IsValid())
                {
                    continue;
                }
                // Measured in full 3D, so pieces well above or below the player fall outside the
                // radius sooner than they would on the ground plan.
                if (Vector3.Distance(piece.transform.position, centre) > radius)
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

            int groups = 0;
            int copies = 0;
            foreach (KeyValuePair<string, List<Piece>> pair in stacks)
            {
                if (pair.Value.Count <= 1)
                {
                    continue;
                }
                groups++;

                // The first piece of each stack is left standing; the rest are the copies.
                for (int i = 1; i < pair.Value.Count; i++)
                {
                    copies++;
                    if (!remove)
                    {
                        continue;
                    }

                    Piece duplicate = pair.Value[i];
                    if (duplicate == null || duplicate.m_nview == null || !duplicate.m_nview.IsValid())
                    {
                        continue;
                    }
                    if (!duplicate.m_nview.IsOwner())
                    {
                        // Only the owner may destroy; on a server that has not been nudged by
                        // a player yet it has to be taken first, or the removal is dropped on
                        // the floor and reported anyway.
                        duplicate.m_nview.ClaimOwnership();
                    }
                    duplicate.m_nview.Destroy();
                }
            }

            if (copies == 0)
            {
                Console.instance.Print($"Innangard: nothing stacked within {radius:0}m.");
                return;
            }
            if (remove)
            {
                Console.instance.Print($"Innangard: removed {copies} duplicate piece(s) from {groups} stack(s) within {radius:0}m.");
            }
            else
            {
                Console.instance.Print($"Innangard: {copies} duplicate piece(s) in {groups} stack(s) within {radius:0}m.");
                Console.instance.Print("  Run 'inn.bp.cleanup " + $"{radius:0}" + " fix' to remove them. One of each stack is kept.");
            }
        }

        // Prefab, position to the tenth of a metre and orientation to the whole degree: pieces
        // that share all of these are taken as the same piece built twice.
        private static string Key(Piece piece)
        {
            Vector3 position = piece.transform.position;
            // Euler angles near a wrap, such as 359.6 and 0.4, round to 360 and 0, so two copies
            // that almost match can still fall into separate stacks.
            Vector3 rotation = piece.transform.rotation.eulerAngles;
            return string.Format(
                "{0}|{1}|{2}|{3}|{4}|{5}|{6}",
                piece.m_nview.GetZDO().GetPrefab(),
                Round(position.x), Round(position.y), Round(position.z),
                Mathf.RoundToInt(rotation.x), Mathf.RoundToInt(rotation.y), Mathf.RoundToInt(rotation.z));
        }

        private static int Round(float value)
        {
            // Divided into 0.1m steps: 12.34 becomes 123 and 12.36 becomes 124. Two copies 0.02m
            // apart can therefore land in different stacks.
            return Mathf.RoundToInt(value / SamePlace);
        }
    }
}
