/*
 * Stores a patrol route for one Frithstone on its ZDO as an ordered list of patrol post ids, next
 * to identity data and a configured flag. Posts always asks PatrolPoint for the stone's current
 * posts. Apply either clears all three keys or filters the sent ids against those posts before
 * storing them. SavedIds reads them back through SettlementRoutes.Resolve, matched against the
 * same current posts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace Innangard
{
    internal sealed class SettlementRounds
    {
        /// <summary>
        /// Limits a stored route to 64 entries, counted after unknown and repeated ids are removed.
        /// </summary>
        private const int MostPosts = 64;
        private readonly Frithstone _frithstone;

        internal SettlementRounds(Frithstone frithstone) { _frithstone = frithstone; }

        /// <summary>
        /// This is looked up again on every access, so PostCount and Apply always see the posts
        /// that exist now.
        /// </summary>
        internal List<PatrolPoint> Posts => PatrolPoint.PointsFor(_frithstone);
        internal int PostCount => Posts.Count;
        internal bool Configured
        {
            get
            {
                var net = _frithstone.Net;
                // An unset flag reads as false, so a stone with no saved choice reports an
                // unconfigured route.
                return net != null && net.IsValid() && net.GetZDO().GetBool("inn_patrol_route_configured", false);
            }
        }
        internal List<ZDOID> SavedIds
        {
            get
            {
                return SettlementRoutes.Resolve(_frithstone.Net, "inn_patrol_route", "inn_patrol_route_identity",
                    Posts.Select(SettlementRoutes.Of), "patrol");
            }
        }

        internal void Apply(int configured, string encoded)
        {
            // Apply calls GetZDO with no validity check, so the stone's net view must be valid
            // before it is called.
            var zdo = _frithstone.Net.GetZDO();
            // Any nonzero value saves a route; 0 clears the route, its identity and the flag.
            if (configured == 0)
            {
                zdo.Set("inn_patrol_route_configured", false);
                zdo.Set("inn_patrol_route", string.Empty);
                zdo.Set("inn_patrol_route_identity", string.Empty);
                return;
            }
            var posts = Posts;
            var known = new HashSet<ZDOID>(posts.Select(post => post.PersistentId));
            // Only ids of current posts are kept, and Distinct keeps the first occurrence, so
            // A,B,A,X with X not a post stores A,B.
            var ids = SettlementRoutes.DecodeIds(encoded).Where(id => id != ZDOID.None && known.Contains(id))
                .Distinct().Take(MostPosts).ToList();
            zdo.Set("inn_patrol_route", SettlementRoutes.EncodeIds(ids));
            SettlementRoutes.StoreIdentity(zdo, "inn_patrol_route_identity", ids,
                                           posts.Select(SettlementRoutes.Of));
            // The flag is set only after the ids and identity are written.
            zdo.Set("inn_patrol_route_configured", true);
            Diagnostics.Log($"Innangard[patrol]: saved {ids.Count} persistent route point(s).");
        }
    }
}
