using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Trade;

/// <summary>
/// The road gang: settlers walking a route's ground beside a lord.
///
/// <para>
/// A settler's attachment is its <c>RoadCrewOf</c> field, holding the id of the
/// lord it walks with (0 for none). Members stand abreast of a route the lord is
/// near, either side of its line; a lord not near a route has them stand in a
/// line behind him, so the gang is always visible.
/// </para>
///
/// <para>
/// When the gang is sent back, members left outside the settlement are carried
/// home.
/// </para>
/// </summary>
internal static class RoadCrew
{
    /// <summary>The most settlers walking with one lord at a time.</summary>
    private const int Most = 3;

    /// <summary>
    /// A lord this near a route is walking it; past this he is elsewhere.
    /// </summary>
    private const float NearTheRoad = 24f;

    /// <summary>Sideways offset of the pair from the lord either side of him.</summary>
    private static float SideStep => InnConfig.RoadCrewSideOffset != null ? InnConfig.RoadCrewSideOffset.Value : 2.4f;

    /// <summary>
    /// The id of the lord a settler is walking beside, or 0.
    /// </summary>
    internal static long WalkingWith(SettlerController settler)
    {
        if (settler == null || !settler.Valid)
        {
            return 0;
        }

        return settler.RoadCrewOf;
    }

    internal static Player LeaderOf(SettlerController settler)
    {
        long id = WalkingWith(settler);
        if (id == 0)
        {
            return null;
        }

        // Null when no present player has that id.
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player != null && player.GetPlayerID() == id)
            {
                return player;
            }
        }

        return null;
    }

    /// <summary>Every valid settler walking beside a lord (by character id).</summary>
    internal static List<SettlerController> With(long playerId)
    {
        List<SettlerController> walking = new List<SettlerController>();
        if (playerId == 0)
        {
            return walking;
        }

        foreach (SettlerController settler in SettlerController.Instances)
        {
            if (settler != null && settler.IsValidSettler && WalkingWith(settler) == playerId)
            {
                walking.Add(settler);
            }
        }

        // Ordered by PersistentId's hash rather than by SettlerController.Instances, so slot
        // numbers do not depend on that list's order.
        walking.Sort((one, other) => one.PersistentId.GetHashCode().CompareTo(other.PersistentId.GetHashCode()));
        return walking;
    }

    /// <summary>
    /// The route a point lies on (paths excluded): its nearest point on a route's
    /// line, and the unit direction across it. False when no route is near.
    /// Pure geometry - the placement and the mirror.
    /// </summary>
    internal static bool TryRoadFrame(Vector3 here, out Vector3 onLine, out Vector3 across)
    {
        onLine = here;
        across = Vector3.right;
        float best = float.MaxValue;
        Vector3 bestDir = Vector3.zero;
        Vector3 bestPoint = here;

        foreach (TradeRoute.Record record in TradeRoute.All())
        {
            if (TradeRoute.IsPath(record))
            {
                continue;
            }

            for (int i = 1; i < record.Points.Count; i++)
            {
                Vector3 a = record.Points[i - 1];
                Vector3 dir = record.Points[i] - a;
                // Flattened, so height differences along the route play no part in the distance.
                dir.y = 0f;
                // Segments under 0.1 long are skipped, which keeps the projection from dividing by
                // almost nothing.
                if (dir.sqrMagnitude < 0.01f)
                {
                    continue;
                }

                // The projection is clamped to the segment, so the nearest point never lies past
                // its ends.
                float along = Mathf.Clamp01(Vector3.Dot(here - a, dir) / dir.sqrMagnitude);
                Vector3 onThis = a + dir * along;
                float reach = Utils.DistanceXZ(here, onThis);
                if (reach < best)
                {
                    best = reach;
                    bestDir = dir.normalized;
                    bestPoint = onThis;
                }
            }
        }

        if (best > NearTheRoad || bestDir.sqrMagnitude < 0.01f)
        {
            return false;
        }

        // Keeps the caller's height; the route points' height is not used.
        bestPoint.y = here.y;
        onLine = bestPoint;
        // across is dir turned a quarter in the ground plane. dir (1,0,0) gives across (0,0,1).
        across = new Vector3(-bestDir.z, 0f, bestDir.x);
        return true;
    }

    internal static Vector3 SlotFor(int slot, int outOf, Player player)
    {
        Vector3 lord = player.transform.position;
        if (TryRoadFrame(lord, out Vector3 on, out Vector3 across))
        {
            // A lone member always takes slot 0. Slot 0 stands on the -across side, slot 1 on the
            // +across side, and any other slot on the line itself.
            int place = outOf <= 1 ? 0 : slot;
            return place == 0 ? on - across * SideStep : place == 1 ? on + across * SideStep : on;
        }

        // Off every route, the gang stands in a line behind the lord.
        Vector3 facing = player.transform.forward;
        facing.y = 0f;
        facing = facing.sqrMagnitude > 0.01f ? facing.normalized : Vector3.forward;
        Vector3 abeam = new Vector3(-facing.z, 0f, facing.x);
        // 2.5 behind the lord. Slots 0 and 1 stand to either side, and other slots stand directly
        // behind.
        Vector3 behind = lord - facing * 2.5f;
        return behind + abeam * (slot == 0 ? -SideStep : slot == 1 ? SideStep : 0f);
    }

    /// <summary>Reason a gang cannot form here, or null.</summary>
    internal static string WhyNotGather(Frithstone stone)
    {
        if (Utangard.IsAt(stone))
        {
            return "$inn_road_gang_path";
        }

        return null;
    }

    /// <summary>
    /// The lord's own settlers come out with him: free members, nearest first,
    /// up to the gang's size. Returns how many were newly taken.
    /// </summary>
    internal static int Gather(Frithstone stone, Player player)
    {
        if (stone == null || player == null || WhyNotGather(stone) != null)
        {
            return 0;
        }

        long playerId = player.GetPlayerID();
        List<SettlerController> walking = With(playerId);
        // With 3 already walking, room is 0 and nobody more is taken.
        int room = Most - walking.Count;
        if (room <= 0)
        {
            return 0;
        }

        List<SettlerController> free = new List<SettlerController>();
        foreach (SettlerController settler in stone.Residents())
        {
            // Guards and cooks keep their posts; they do not walk the road.
            if (settler != null && settler.IsValidSettler && WalkingWith(settler) == 0
                && settler.CurrentRole != SettlerRole.Guard && settler.CurrentRole != SettlerRole.Cook)
            {
                free.Add(settler);
            }
        }

        Vector3 at = player.transform.position;
        free.Sort((one, other) => Utils.DistanceXZ(at, one.Position).CompareTo(Utils.DistanceXZ(at, other.Position)));

        int came = 0;
        foreach (SettlerController settler in free)
        {
            if (came >= room)
            {
                break;
            }

            // Counted only if the attachment took.
            if (Send(settler, playerId))
            {
                came++;
            }
        }

        Diagnostics.Log($"Innangard[road]: gang of {walking.Count + came} out with player {playerId} " +
            $"({came} newly taken, {free.Count} were free)");
        return came;
    }

    /// <summary>
    /// Ends the gang walking with a lord and carries its members home.
    /// Returns how many were sent back.
    /// </summary>
    internal static int Scatter(long playerId)
    {
        int sent = 0;
        foreach (SettlerController settler in With(playerId))
        {
            if (Send(settler, 0))
            {
                // sent gives each member its own place on the ring, so members do not land on one
                // spot.
                PutBackHome(settler, sent);
                sent++;
            }
        }

        if (sent > 0)
        {
            Diagnostics.Log($"Innangard[road]: gang of {sent} sent back from player {playerId}");
        }

        return sent;
    }

    /// <summary>
    /// Route duty ending for ONE settler (the lord dismissed them, or a post is
    /// taking them).
    /// </summary>
    internal static void SendHome(SettlerController settler)
    {
        if (Send(settler, 0))
        {
            PutBackHome(settler, 0);
        }
    }

    private static void PutBackHome(SettlerController settler, int place)
    {
        // Members already inside the settlement are left where they stand.
        if (settler == null || !settler.Valid || settler.InSettlementArea(settler.Position))
        {
            return;
        }

        // Let go outside the settlement: placed on a ring around its home.
        Vector3 home = settler.Home;
        // Places are spread 2.4 radians apart on a radius that grows 0.6 a place. Place 0 lands
        // 2.5 along +z; place 1 lands 3.1 out at 2.4 radians.
        float angle = place * 2.4f;
        Vector3 ring = home + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * (2.5f + (place * 0.6f));
        // Lifted 0.35 so the settler is not placed into the ground.
        settler.Follower.PlaceFollowerAt(ring + (Vector3.up * 0.35f));
        Diagnostics.Log($"Innangard[road]: {settler.PanelName} was carried home from the road " +
            $"({Utils.DistanceXZ(settler.Position, home):0}m away when it was let go)");
    }

    private static bool Send(SettlerController settler, long playerId)
    {
        if (settler == null || !settler.Valid)
        {
            return false;
        }

        // Walking out: note which tools the settler lacks (1 = axe, 2 = pickaxe),
        // so they can be lent for the walk.
        if (playerId != 0)
        {
            // Bit flags: lacking both tools gives 3. Set only on walking out; going home leaves
            // the value as it was.
            int owed = (settler.FindAxe() == null ? 1 : 0)
                | (settler.FindPickaxe() == null ? 2 : 0);
            settler.RoadBorrowedTools = owed;
        }

        settler.RoadCrewOf = playerId;
        // Read back, so Send reports false if the field did not keep the value.
        return settler.RoadCrewOf == playerId;
    }
}
