using System.Collections.Generic;
using System.Linq;

namespace Innangard
{
    /// The settlement's own patrol route, written on the frithstone.
    ///
    /// The route is a small plot on the stone's ZDO: a flag telling whether a
    /// route was chosen, the ordered list of post identities, and the remembered
    /// identity of each post so the order survives identity changes.
    internal sealed class SettlementRounds
    {
        /// Far more than a real village keeps — the cap only bounds a corrupted plot.
        private const int MostPosts = 64;

        private readonly Frithstone _frithstone;

        internal SettlementRounds(Frithstone frithstone)
        {
            _frithstone = frithstone;
        }

        /// The patrol posts that belong to this settlement.
        internal List<PatrolPoint> Posts
        {
            // The list is built fresh on each access; PostCount builds a whole list just to count
            // it.
            get { return PatrolPoint.PointsFor(_frithstone); }
        }

        internal int PostCount
        {
            get { return Posts.Count; }
        }

        /// Whether a route order has been chosen for this settlement.
        internal bool Configured
        {
            get
            {
                ZNetView view = _frithstone.Net;
                // A missing or invalid net view reads as not configured.
                return view != null && view.IsValid() && view.GetZDO().GetBool("inn_patrol_route_configured", false);
            }
        }

        /// The saved route as this machine can resolve it against the posts it knows.
        internal List<ZDOID> SavedIds
        {
            get
            {
                return SettlementRoutes.Resolve(_frithstone.Net, "inn_patrol_route", "inn_patrol_route_identity", Posts.Select(SettlementRoutes.Of), "patrol");
            }
        }

        /// Replaces the route with the given order — or clears the plot when
        /// configured is zero. Only ids of this settlement's posts are kept.
        internal void Apply(int configured, string encoded)
        {
            ZDO zdo = _frithstone.Net.GetZDO();
            // Any nonzero value configures the route. Zero clears the flag, the list and the
            // identity together.
            if (configured == 0)
            {
                zdo.Set("inn_patrol_route_configured", false);
                zdo.Set("inn_patrol_route", string.Empty);
                zdo.Set("inn_patrol_route_identity", string.Empty);
                return;
            }
            List<PatrolPoint> posts = Posts;
            HashSet<ZDOID> known = new HashSet<ZDOID>(posts.Select(post => post.PersistentId));
            // Ids that are not among this settlement's posts are dropped, as are None and repeats;
            // the first 64 are kept in the given order.
            List<ZDOID> ids = SettlementRoutes.DecodeIds(encoded).Where(id => id != ZDOID.None && known.Contains(id)).Distinct().Take(MostPosts).ToList();
            zdo.Set("inn_patrol_route", SettlementRoutes.EncodeIds(ids));
            // Each kept id also records its post's prefab, creator and position, so the order can
            // be rebuilt after the ids change.
            SettlementRoutes.StoreIdentity(zdo, "inn_patrol_route_identity", ids, posts.Select(SettlementRoutes.Of));
            zdo.Set("inn_patrol_route_configured", true);
            Diagnostics.Log($"Innangard[patrol]: saved {ids.Count} persistent route point(s).");
        }
    }
}
