/*
 * Handles a console command with three modes. With a blueprint name, it lays the blueprint out as
 * a build site a few metres ahead of the local player. With "clear", it cancels the nearest site
 * within forty metres, if the player may remove it. With "clear all", the host, an admin, or
 * someone allowed by the debug switch can cancel every loaded site and any stray planned pieces.
 * Run checks the joined arguments for "clear all", then "clear", and otherwise looks the blueprint
 * up, reads it and places it. It reports each outcome and refusal on the console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Innangard.Blueprints
{
    /// <summary>
    /// inn.bp.place &lt;name&gt; — lays a blueprint out in front of you as a build
    /// site of planned pieces.
    ///
    /// inn.bp.place clear — cancels the nearest build site.
    /// inn.bp.place clear all — cancels every loaded site (host, admin or inn.debug).
    /// </summary>
    internal sealed class BlueprintPlaceCommand : ConsoleCommand
    {
        public override string Name => "inn.bp.place";

        public override string Help
            => "[blueprint|clear] - lay a blueprint out in front of you, or cancel the nearest site";

        public override bool IsCheat => false;

        /// <summary>
        /// Tab completion offers the file names, without extension, of the blueprints that
        /// BlueprintLibrary.Known(false) lists, plus the two clear forms.
        /// </summary>
        public override List<string> CommandOptionList()
            => BlueprintLibrary.Known(false).Select(
                path => System.IO.Path.GetFileNameWithoutExtension(path)).Concat(
                    new[] { "clear", "clear all" }).ToList();

        private const float PlaceAhead = 6f;
        private const float ClearRadius = 40f;

        public override void Run(string[] args)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;

            if (args == null || args.Length == 0)
            {
                Console.instance.Print("Innangard: inn.bp.place <blueprint>   or   inn.bp.place clear");
                return;
            }

            // Arguments are joined with single spaces, so typing "clear all" as two words gives
            // the one string "clear all", and the checks below ignore case.
            string target = string.Join(" ", args);

            if (string.Equals(target, "clear all", StringComparison.OrdinalIgnoreCase))
            {
                // && binds tighter than ||, so this reads as "ZNet exists and the player is admin
                // or host", or else the debug allowance for this command.
                bool admin = ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost()
                             || DebugCommand.Allowed("inn.bp.place clear all");
                if (!admin)
                {
                    Console.instance.Print("Innangard: 'clear all' is for the host or an admin, or with inn.debug on.");
                    return;
                }

                // Everything this device can reach: live sites, plus any planned
                // pieces left behind when a site was already gone.
                ClearEverything();
                return;
            }

            if (string.Equals(target, "clear", StringComparison.OrdinalIgnoreCase))
            {
                SiteStake site = BuildSite.Nearest(me.transform.position, ClearRadius);
                if (site == null)
                {
                    Console.instance.Print("Innangard: no build site within " + ClearRadius + "m.");
                    return;
                }
                if (!SiteStake.PlayerMayRemove(me, site.transform.position))
                {
                    Console.instance.Print("Innangard: that site is not yours to cancel - it is warded, in a no-build place, or in a settlement you may not manage.");
                    return;
                }
                // The pieces are counted before Cancel, so the printed number is what the site
                // held.
                int n = site.Ghosts().Count;
                site.Cancel();
                Console.instance.Print("Innangard: site cancelled, " + n + " planned piece(s) removed.");
                return;
            }

            string path = BlueprintLibrary.Find(target);
            if (path == null)
            {
                Console.instance.Print("Innangard: no blueprint called '" + target + "'.");
                return;
            }

            BlueprintLibrary.Reading reading = BlueprintLibrary.Read(path);
            if (reading == null)
            {
                Console.instance.Print("Innangard: could not read " + path);
                return;
            }

            // Facing is flattened onto the horizontal plane. When the player looks nearly straight
            // up or down, the remaining length is 0.1 or less (squared 0.01), so world forward is
            // used instead, which keeps LookRotation from getting a near-zero vector.
            Vector3 flat = me.transform.forward;
            flat.y = 0f;
            flat = flat.sqrMagnitude > 0.01f ? flat.normalized : Vector3.forward;

            // The point six metres ahead takes its height from BuildSite.Ground, so the site
            // starts at ground level rather than at the player's height.
            Vector3 pos = me.transform.position + flat * PlaceAhead;
            pos.y = BuildSite.Ground(pos);

            // The site is turned to face the way the player looks.
            BuildSite.Result result = BuildSite.Place(reading, pos, Quaternion.LookRotation(flat));
            // A null stake is the only failure this checks for; the counts are reported only when
            // a stake exists.
            if (result.Stake == null)
            {
                Console.instance.Print("Innangard: could not place the site.");
                return;
            }

            Console.instance.Print(
                "Innangard: '" + reading.Blueprint.Name + "' laid out - "
                + result.Placed + " planned, " + result.Standing + " already standing, "
                + result.Missing + " skipped.");

            // Each prefab name that could not be resolved is printed on its own line under the
            // summary.
            foreach (string gone in result.MissingPrefabs)
                Console.instance.Print("  missing: " + gone);
        }

        /// <summary>
        /// Everything this device can still reach: live sites, and planned
        /// pieces left behind when a site was already gone.
        ///
        /// Reaches only what is loaded.
        /// </summary>
        private static void ClearEverything()
        {
            int sites = 0;
            int ghosts = 0;
            // The loop walks a copy, so Cancel can change SiteStake.Instances without breaking the
            // iteration.
            foreach (SiteStake site in new List<SiteStake>(SiteStake.Instances))
            {
                // Null or no-longer-valid entries are skipped and not counted.
                if (site == null || !site.Valid) continue;
                ghosts += site.Ghosts().Count;
                site.Cancel();
                sites++;
            }

            // Orphans: planned pieces whose site is gone.
            int stray = 0;
            // This runs after the sites are cancelled and again walks a copy. Stray pieces are
            // counted apart from the ghosts so the summary can report them separately.
            foreach (PlanPiece piece in new List<PlanPiece>(PlanPiece.Instances))
            {
                if (piece == null || !piece.Valid) continue;
                piece.Remove();
                stray++;
            }

            // For example, 2 sites holding 30 ghosts and 5 strays print "cleared 2 site(s) and 35
            // planned piece(s) (5 of them had no stake left)."
            Console.instance.Print(
                "Innangard: cleared " + sites + " site(s) and " + (ghosts + stray) + " planned piece(s)"
                + (stray > 0 ? " (" + stray + " of them had no stake left)." : "."));
            Console.instance.Print(
                "Innangard: this reaches only what is loaded around you - walk to anything further and run it again.");
        }
    }
}
