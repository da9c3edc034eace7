using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// The road-crew: up to three of a village's settlers out with a player, lined up along the nearest trade
    /// route, and sent back home when they are let go.
    /// </summary>
    internal static class RoadCrew
    {
        private const int Most = 3;
        /// <summary>How near a road must pass for the crew to line up along it.</summary>
        private const float NearTheRoad = 24f;

        /// <summary>How far either side of the line a crew member stands; configurable.</summary>
        private static float SideStep
        {
            get { return InnConfig.RoadCrewSideOffset == null ? 2.4f : InnConfig.RoadCrewSideOffset.Value; }
        }

        /// <summary>The player a settler is out with, by id - 0 when it is with nobody.</summary>
        internal static long WalkingWith(SettlerController settler)
        {
            // An invalid settler is treated as out with nobody.
            return settler != null && settler.Valid ? settler.RoadCrewOf : 0L;
        }

        /// <summary>The player a gang follows, found among the players on the server. Null while they are away - the settler keeps its person and comes back when they do.</summary>
        internal static Player LeaderOf(SettlerController settler)
        {
            long playerId = WalkingWith(settler);
            if (playerId == 0L) return null;
            foreach (Player candidate in Player.GetAllPlayers())
            {
                if (candidate != null && candidate.GetPlayerID() == playerId) return candidate;
            }

            return null;
        }

        /// <summary>Every settler of the world that is out with this player, in a stable order.</summary>
        internal static List<SettlerController> With(long playerId)
        {
            List<SettlerController> crew = new List<SettlerController>();
            if (playerId == 0L) return crew;
            foreach (SettlerController settler in SettlerController.Instances)
            {
                if (settler != null && settler.IsValidSettler && WalkingWith(settler) == playerId)
                    crew.Add(settler);
            }

            // Ordered by id hash so slots stay with the same settler from one call to the next.
            crew.Sort(delegate(SettlerController one, SettlerController other)
            {
                ZDOID oneId = one.PersistentId;
                int idOne = oneId.GetHashCode();
                return idOne.CompareTo(other.PersistentId.GetHashCode());
            });
            return crew;
        }

        /// <summary>
        /// The nearest point on any trade route, if one passes within <see cref="NearTheRoad"/> of
        /// <paramref name="here"/>, and the direction across the road there.
        /// </summary>
        internal static bool TryRoadFrame(Vector3 here, out Vector3 onLine, out Vector3 across)
        {
            onLine = here;
            across = Vector3.right;
            float best = float.MaxValue;
            Vector3 along = Vector3.zero;
            Vector3 closest = here;
            foreach (TradeRoute.Record route in TradeRoute.All())
            {
                for (int i = 1; i < route.Points.Count; i++)
                {
                    Vector3 start = route.Points[i - 1];
                    Vector3 step = route.Points[i] - start;
                    step.y = 0f;
                    // Stretches shorter than 0.1 m across the ground are skipped, so they add no
                    // direction of zero length.
                    if (step.sqrMagnitude < 0.01f) continue;
                    // t is clamped to 0..1 so the nearest point stays on the stretch, not on the
                    // line beyond its ends.
                    float t = Mathf.Clamp01(Vector3.Dot(here - start, step) / step.sqrMagnitude);
                    Vector3 point = start + step * t;
                    float distance = Utils.DistanceXZ(here, point);
                    if (distance < best)
                    {
                        best = distance;
                        along = step.normalized;
                        closest = point;
                    }
                }
            }

            if (best > NearTheRoad || along.sqrMagnitude < 0.01f) return false;
            // The player's height is kept, since the route's own height was flattened out of the
            // search.
            closest.y = here.y;
            onLine = closest;
            // The along direction turned a quarter left across the ground, giving the direction
            // across the road.
            across = new Vector3(-along.z, 0f, along.x);
            return true;
        }

        /// <summary>Where a settler goes: its place in the gang along the road if there is one, a step to its own side of the player otherwise.</summary>
        internal static Vector3 SlotFor(int slot, int outOf, Player player)
        {
            Vector3 position = player.transform.position;
            Vector3 onLine, across;
            if (!TryRoadFrame(position, out onLine, out across))
            {
                Vector3 direction = player.transform.forward;
                direction.y = 0f;
                direction = direction.sqrMagnitude > 0.01f ? direction.normalized : Vector3.forward;
                Vector3 side = new Vector3(-direction.z, 0f, direction.x);
                // Off the road, the gang stands 2.5 m behind the player, two to the sides and any
                // third straight behind.
                Vector3 behind = position - direction * 2.5f;
                switch (slot)
                {
                    case 0: return behind - side * SideStep;
                    case 1: return behind + side * SideStep;
                    default: return behind;
                }
            }

            // A lone settler takes the first side rather than standing on the road's line.
            if (outOf <= 1) slot = 0;
            switch (slot)
            {
                case 0: return onLine - across * SideStep;
                case 1: return onLine + across * SideStep;
                default: return onLine;
            }
        }

        /// <summary>Take up to three of a village's settlers for this player. Idempotent: a gang is not made bigger by asking twice.</summary>
        /// <returns>How many were newly taken.</returns>
        internal static int Gather(Frithstone stone, Player player)
        {
            if (stone == null || player == null) return 0;
            long playerId = player.GetPlayerID();
            List<SettlerController> crew = With(playerId);
            // Counts the gang already out, so asking again only tops the gang up to three.
            int wanted = Most - crew.Count;
            if (wanted <= 0) return 0;
            // Guards and cooks keep to their posts; the nearest of the rest are taken.
            List<SettlerController> ready = new List<SettlerController>();
            foreach (SettlerController settler in stone.Residents())
            {
                if (settler == null || !settler.IsValidSettler) continue;
                // A settler already out with any player is not taken again.
                if (WalkingWith(settler) != 0L) continue;
                if (settler.CurrentRole == SettlerRole.Guard || settler.CurrentRole == SettlerRole.Cook) continue;
                ready.Add(settler);
            }

            Vector3 from = player.transform.position;
            ready.Sort(delegate(SettlerController one, SettlerController other)
            {
                return Utils.DistanceXZ(from, one.Position).CompareTo(Utils.DistanceXZ(from, other.Position));
            });

            int took = 0;
            foreach (SettlerController settler in ready)
            {
                if (took >= wanted) break;
                // A settler whose send fails does not count toward the number wanted.
                if (Send(settler, playerId)) took++;
            }

            Diagnostics.Log("Innangard[road]: gang of " + (crew.Count + took) + " out with player " + playerId +
                " (" + took + " newly taken, " + ready.Count + " were free)");
            return took;
        }

        /// <summary>Everyone of a player's gang is let go and put back near their home.</summary>
        /// <returns>How many went.</returns>
        internal static int Scatter(long playerId)
        {
            int sent = 0;
            foreach (SettlerController settler in With(playerId))
            {
                // Only a settler actually let go is put back home and moves the place index on.
                if (Send(settler, 0L))
                {
                    PutBackHome(settler, sent);
                    sent++;
                }
            }

            if (sent > 0) Diagnostics.Log("Innangard[road]: gang of " + sent + " sent back from player " + playerId);
            return sent;
        }

        /// <summary>Let one settler go from the road and put it back near its home.</summary>
        internal static void SendHome(SettlerController settler)
        {
            if (Send(settler, 0L)) PutBackHome(settler, 0);
        }

        /// <summary>A settler outside its settlement is placed beside its home, each one a step further round than the last.</summary>
        private static void PutBackHome(SettlerController settler, int place)
        {
            if (settler == null || !settler.Valid || settler.InSettlementArea(settler.Position)) return;
            Vector3 home = settler.Home;
            // Each next settler turns a further 2.4 rad and stands 0.6 m further out: place 0 at
            // 2.5 m, place 2 at 3.7 m.
            float angle = place * 2.4f;
            Vector3 out_ = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * (2.5f + place * 0.6f);
            // Raised 0.35 m above the home point when placed.
            settler.Follower.PlaceFollowerAt(home + out_ + Vector3.up * 0.35f);
            Diagnostics.Log("Innangard[road]: " + settler.PanelName + " was carried home from the road " +
                string.Format("({0:0}m away when it was let go)", Utils.DistanceXZ(settler.Position, home)));
        }

        private static bool Send(SettlerController settler, long playerId)
        {
            if (settler == null || !settler.Valid) return false;
            if (playerId != 0L)
            {
                // Bit 1 is set when it has no axe, bit 2 when it has no pickaxe: with neither the
                // value is 3.
                int lent = (settler.FindAxe() == null ? 1 : 0) | (settler.FindPickaxe() == null ? 2 : 0);
                settler.RoadBorrowedTools = lent;
            }

            settler.RoadCrewOf = playerId;
            // Reads the value back, so true means the crew owner actually changed to the one asked
            // for.
            return settler.RoadCrewOf == playerId;
        }

    }

    /// <summary>
    /// When the local player lays a terrain piece near a trade route, the gang lays the same piece on either side
    /// of the road's line.
    /// </summary>
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class RoadCrewMirrorPatch
    {
        private const float Cooldown = 0.4f;
        private static float _next;

        [HarmonyPostfix]
        private static void Postfix(Player __instance, Piece piece, Vector3 pos, Quaternion rot)
        {
            if (!TradeFeature.Enabled || __instance == null || __instance != Player.m_localPlayer) return;
            if (piece == null) return;
            // Strokes in quick succession are mirrored at most once per 0.4 s.
            if (Time.time < _next) return;

            GameObject original = piece.gameObject;
            // Only pieces that change the terrain are mirrored.
            if (original.GetComponent<TerrainOp>() == null) return;

            List<SettlerController> crew = RoadCrew.With(__instance.GetPlayerID());
            if (crew.Count == 0) return;

            // The cooldown starts before the prefab and road checks, so a stroke skipped past this
            // point still uses it.
            _next = Time.time + Cooldown;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(original)) : null;
            if (prefab == null) return;

            // Sided along the road, so the pair stays either side of the line round a corner.
            if (!RoadCrew.TryRoadFrame(pos, out Vector3 alongLine, out Vector3 rightOf))
            {
                Diagnostics.Log("Innangard[road]: gang mirror skipped - no route under the stroke");
                return;
            }
            float side = InnConfig.RoadCrewSideOffset != null ? InnConfig.RoadCrewSideOffset.Value : 2.4f;
            int laid = 0;
            // At most two copies, one either side of the line, however large the gang is.
            for (int i = 0; i < Mathf.Min(2, crew.Count); i++)
            {
                Vector3 at = alongLine + rightOf * (i == 0 ? -side : side);
                // A point with no terrain under it to change is skipped.
                if (TerrainComp.FindTerrainCompiler(at) == null) continue;
                UnityEngine.Object.Instantiate(prefab, at, rot);
                laid++;
            }

            Diagnostics.Log("Innangard[road]: gang mirror " + Utils.GetPrefabName(original) + " members=" + crew.Count + " laid=" + laid);
        }
    }
}
