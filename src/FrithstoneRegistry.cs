using System.Collections.Generic;
using System.Linq;
using Innangard.Trade;
using UnityEngine;
using UnityEngine.AI;

namespace Innangard
{
    // <summary>
    // Every settlement stone the client knows of, as one cached list read from the stones' ZDOs.
    //
    // The list is refreshed on its own timer; an empty read is kept longer before the next one, and a forced walk can be
    // requested through Invalidate.
    // </summary>
    internal static class FrithstoneRegistry
    {
        /// <summary>
        /// A snapshot of one stone's ZDO from the last refresh. It does not change between
        /// refreshes.
        /// </summary>
        internal sealed class Record
        {
            internal ZDOID Id;
            internal Vector3 Position;
            internal long OwnerId;
            internal string Name = string.Empty;
            internal string ClanId = string.Empty;
            internal string ClanRecordId = string.Empty;
            internal string ClanName = string.Empty;
            // The settlement's short, shareable code.
            internal string SettlementCode = string.Empty;
            // The clan asking to join this settlement, or empty.
            internal string JoinRequestClanId = string.Empty;
            // Who asked to join, or zero.
            internal long JoinRequestedBy;
            /// <summary>
            /// A stone whose ZDO has no pin flag counts as pinned.
            /// </summary>
            internal bool Pinned = true;

            /// <summary>
            /// How far this stone is from <paramref name="from"/> and in which direction.
            /// </summary>
            internal string Where(Vector3 from)
            {
                Vector3 offset = Position - from;
                float metres = Utils.DistanceXZ(from, Position);
                // For example, 1234 m prints as "1.2 km" and 850.4 m as "850 m".
                string distance = metres >= 1000f
                    ? string.Format(Said("$inn_unit_km", "{0} km"), (metres / 1000f).ToString("0.0"))
                    : string.Format(Said("$inn_unit_m", "{0} m"), metres.ToString("0"));
                // The offset keeps its height, but Compass reads only x and z.
                string bearing = Compass(offset);
                return bearing.Length == 0 ? distance : $"{distance} {bearing}";
            }

            private static string Said(string key, string fallback)
            {
                string text = Localization.instance != null ? Localization.instance.Localize(key) : fallback;
                // A result equal to the key, or one starting with "[", is treated as untranslated,
                // and the English fallback is used.
                return !string.IsNullOrEmpty(text) && text != key && !text.StartsWith("[") ? text : fallback;
            }

            private static readonly string[] Points = { "$inn_compass_n", "$inn_compass_ne", "$inn_compass_e", "$inn_compass_se", "$inn_compass_s", "$inn_compass_sw", "$inn_compass_w", "$inn_compass_nw" };
            private static readonly string[] PointsEnglish = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

            /// <summary>
            /// A direction as one of the eight compass points, or empty when there is no horizontal offset.
            /// </summary>
            private static string Compass(Vector3 offset)
            {
                // Less than 1 cm apart on both horizontal axes counts as no direction.
                if (Mathf.Abs(offset.x) < 0.01f && Mathf.Abs(offset.z) < 0.01f)
                {
                    return string.Empty;
                }
                // Atan2(x, z) gives the angle from +z towards +x, and Repeat maps it into [0,
                // 360). Dividing by 45 and rounding picks the nearest of eight sectors, and % 8
                // folds 360° back to the first one. For example, (10, 0, 10) gives 45°, which is
                // point 1, and (-1, 0, 0) gives 270°, which is point 6.
                int point = Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg, 360f) / 45f) % 8;
                return Said(Points[point], PointsEnglish[point]);
            }

            /// <summary>
            /// The stone's name, where it is from <paramref name="from"/>, and its coordinates.
            /// </summary>
            internal string Label(Vector3 from)
            {
                // For example, "350 m NE — 120, -45", with coordinates rounded to whole metres.
                string where = string.Format("{0} — {1:0}, {2:0}", Where(from), Position.x, Position.z);
                return Name.Length > 0 ? $"{Name}   {where}" : where;
            }
        }

        /// <summary>
        /// A stone list that was not empty is read again at most this often, in unscaled time.
        /// </summary>
        private const float RefreshInterval = 1.5f;
        private const float SweepAge = 20f;
        // An empty read is kept this long before the world is read again.
        private const float EmptyWorldInterval = 20f;
        // The shortest time between two forced walks.
        private const float LeastBetweenForcedWalks = 2f;
        /// <summary>
        /// Starts at 0 so the first call reads the world straight away.
        /// </summary>
        private static float _nextRefresh;

        // How close a stone must be to a position to count as standing there.
        private const float HomeTolerance = 3f;

        /// <summary>
        /// Recomputed on each access. It must match the prefab name passed to ZdoScan in Refresh.
        /// </summary>
        private static int FrithstonePrefabHash => StringExtensionMethods.GetStableHashCode("Innangard_Frithstone");

        /// <summary>
        /// Every stone that is ownerless, owned by <paramref name="playerId"/>, or - when <paramref name="alsoOwner"/> is
        /// set - owned by that player, nearest first.
        /// </summary>
        internal static List<Record> ManagedBy(long playerId, Vector3 from, long alsoOwner = 0L)
        {
            Refresh();
            // Sorted by horizontal distance only. Ownerless stones are always included.
            return Cached.Where(record => record.OwnerId == 0L || record.OwnerId == playerId || (alsoOwner != 0L && record.OwnerId == alsoOwner))
                .OrderBy(record => Utils.DistanceXZ(from, record.Position)).ToList();
        }

        /// <summary>
        /// The recorded owner of the stone nearest to <paramref name="home"/> within the tolerance, or 0 if none is known there.
        /// </summary>
        internal static long OwnerAt(Vector3 home)
        {
            Refresh();
            Record nearest = null;
            // Starting at the tolerance limits matches to 3 m. Because the test is <=, a later
            // record at an equal distance replaces an earlier one.
            float nearestDistance = HomeTolerance;
            foreach (Record record in Cached)
            {
                float distance = Utils.DistanceXZ(home, record.Position);
                if (distance <= nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = record;
                }
            }
            return nearest != null ? nearest.OwnerId : 0L;
        }

        internal static List<Record> All()
        {
            Refresh();
            // This is the shared cache itself. Refresh clears and refills it in place, so a caller
            // holding it sees its contents change.
            return Cached;
        }

        internal static Record Find(ZDOID id)
        {
            Refresh();
            return Cached.FirstOrDefault(record => record.Id == id);
        }

        /// <summary>
        /// The first stone whose clan record matches <paramref name="clanId"/>, or null.
        /// </summary>
        internal static Record ClanRoot(string clanId)
        {
            if (string.IsNullOrEmpty(clanId))
            {
                return null;
            }
            Refresh();
            // Matches the clan record id, not ClanId.
            return Cached.FirstOrDefault(record => record.ClanRecordId == clanId);
        }

        // <summary>
        // Where a settlement stone stands and who built it, looked up directly by its ZDO id.
        // </summary>
        internal static bool TryResolve(ZDOID id, out Vector3 position, out long ownerId)
        {
            position = Vector3.zero;
            ownerId = 0L;
            // Skips the cache and reads the ZDO directly, so the answer reflects the world now,
            // even between refreshes.
            if (id == ZDOID.None || ZDOMan.instance == null)
            {
                return false;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            // An id whose ZDO belongs to any other prefab is refused.
            if (zdo == null || !zdo.IsValid() || zdo.GetPrefab() != FrithstonePrefabHash)
            {
                return false;
            }
            position = zdo.GetPosition();
            // 0 when no creator is recorded.
            ownerId = zdo.GetLong(ZDOVars.s_creator, 0L);
            return true;
        }

        /// <summary>
        /// Returns an empty string both for an unknown id and for a stone without a name.
        /// </summary>
        internal static string NameOf(ZDOID id)
        {
            foreach (Record record in All())
            {
                if (record.Id == id)
                {
                    return record.Name;
                }
            }
            return string.Empty;
        }

        // <summary>
        // Makes the next read go to the world again and asks for a forced walk. The cached list is kept until then.
        // </summary>
        internal static void Invalidate()
        {
            // A zero deadline lets the next Refresh pass its time check. Whether that read is
            // forced still depends on the pacing.
            _nextRefresh = 0f;
            _walkWanted = true;
        }

        private static void Refresh()
        {
            // Before ZDOMan exists nothing is read, and the cache keeps whatever it held.
            if (Time.unscaledTime < _nextRefresh || ZDOMan.instance == null)
            {
                return;
            }
            // A requested walk is forced as soon as the pacing allows.
            bool forced = _walkWanted && Time.unscaledTime - _lastForcedWalk >= LeastBetweenForcedWalks;
            if (forced)
            {
                _walkWanted = false;
                _lastForcedWalk = Time.unscaledTime;
            }
            IReadOnlyList<ZDO> stones = forced
                ? ZdoScan.AllNow("Innangard_Frithstone", SweepAge)
                : ZdoScan.All("Innangard_Frithstone", SweepAge);
            // Refilled in place rather than replaced, so references returned by All stay the same
            // list.
            Cached.Clear();
            Cached.AddRange(stones.Select(zdo => new Record
            {
                Id = zdo.m_uid,
                Position = zdo.GetPosition(),
                OwnerId = zdo.GetLong(ZDOVars.s_creator, 0L),
                Name = zdo.GetString("inn_settlement_name", string.Empty),
                ClanId = ClanRoster.SettlementClanIdOf(zdo),
                ClanRecordId = ClanRoster.IdOf(zdo),
                ClanName = ClanRoster.NameOf(zdo),
                SettlementCode = SettlementCode.Of(zdo),
                JoinRequestClanId = ClanRoster.JoinRequestOf(zdo),
                JoinRequestedBy = ClanRoster.JoinRequestedBy(zdo),
                Pinned = zdo.GetBool("inn_settlement_pin", true)
            }));
            // For example, a read at t = 100 that finds stones is followed by the next at 101.5.
            // One that finds none waits until 120.
            _nextRefresh = Time.unscaledTime + (Cached.Count == 0 ? EmptyWorldInterval : RefreshInterval);
            if (_walkWanted)
            {
                // A walk that the pacing refused pulls the next read forward to when it becomes
                // allowed. For example, with the last forced walk at 100, Invalidate at 101 leads
                // to a plain read at 101 and a forced one at 102.
                _nextRefresh = Mathf.Min(_nextRefresh, _lastForcedWalk + LeastBetweenForcedWalks);
            }
        }

        private static float _lastForcedWalk = float.NegativeInfinity;
        private static bool _walkWanted = true;
        private static readonly List<Record> Cached = new List<Record>();
    }

    // <summary>
    // Lets settlers walk through open doors.
    //
    // While a door near a resident stands open, a NavMeshLink is laid through its doorway for every agent type the
    // residents use. The links are removed as soon as the door shuts, moves, or is no longer near a resident.
    // </summary>
    internal static class GatewayLinks
    {
        /// <summary>
        /// Anchor is where the door stood when it was bridged. Moving more than 0.35 m from it
        /// drops the bridge.
        /// </summary>
        private sealed class Bridge
        {
            internal Door Door;
            internal Vector3 Anchor;
            /// <summary>
            /// Holds at most one link per agent type, because each door is bridged once per agent
            /// in TryBridge.
            /// </summary>
            internal readonly List<NavMeshLinkInstance> Instances = new List<NavMeshLinkInstance>(2);
            // The agent IDs whose meshes already hold a link for this bridge.
            internal readonly List<int> AgentIds = new List<int>(2);
        }

        private const float SweepInterval = 0.25f;
        // How far the link's ends reach past the doorway on each side.
        private const float LinkReach = 1.05f;
        private const float LinkWidth = 0.8f;
        private const float LinkCost = 2f;
        private const int LinkArea = 2;
        // How far an end may be moved to find the navmesh.
        private const float SnapRadius = 1.1f;
        // A door further than this from every resident is not bridged.
        private const float ResidentRange = 64f;

        /// <summary>
        /// Tried from the nearest out. The first reach is LinkReach.
        /// </summary>
        private static readonly float[] Reaches = { LinkReach, 1.35f, 1.85f };
        private static readonly float[] Sideways = { 0f, 0.45f, -0.45f };
        /// <summary>
        /// Keyed by the instance ID of the door's GameObject.
        /// </summary>
        private static readonly Dictionary<int, Bridge> Bridges = new Dictionary<int, Bridge>();
        private static readonly List<int> Expired = new List<int>();
        private static readonly List<Pathfinding.AgentType> Agents = new List<Pathfinding.AgentType>(2);

        private static float _nextSweep;
        // When the count of bridged doorways is next logged.
        private static float _nextCensus;

        /// <summary>
        /// With no config entry, bridging is on.
        /// </summary>
        internal static bool Enabled => InnConfig.GatewayNavLinks == null || InnConfig.GatewayNavLinks.Value;

        internal static void Tick()
        {
            // Paced in scaled time, unlike FrithstoneRegistry, which uses unscaled time.
            if (Time.time < _nextSweep)
            {
                return;
            }
            _nextSweep = Time.time + SweepInterval;
            // The census is logged before the enabled checks, so it still runs while bridging is
            // off. It then reports 0.
            if (Diagnostics.Enabled && Time.time >= _nextCensus)
            {
                _nextCensus = Time.time + 20f;
                Diagnostics.Log($"Innangard[gateway]: {Bridges.Count} doorway(s) bridged in the navmesh right now");
            }

            if (!Enabled || Pathfinding.instance == null || ZNetScene.instance == null)
            {
                // Turning bridging off, or losing Pathfinding or the scene, removes every link.
                Clear();
                return;
            }

            CollectAgentTypes();
            if (Agents.Count == 0)
            {
                // With no valid settler there is no agent type to bridge for, so every link goes.
                Clear();
                return;
            }

            // Runs before the door loop, so a door that moved is bridged again at its new place in
            // the same sweep.
            DropExpired();

            foreach (Door door in SceneObjectCache.Get<Door>(1f))
            {
                if (!Bridgeable(door))
                {
                    continue;
                }
                int id = door.gameObject.GetInstanceID();
                // A door for which no link succeeded is not recorded, so it is tried again on every
                // sweep; a bridged door gets links only for meshes the bridge does not cover yet.
                TryBridge(door, id);
            }
        }

        /// <summary>
        /// Take every link away.
        /// </summary>
        internal static void Clear()
        {
            if (Bridges.Count == 0)
            {
                return;
            }
            // Links are removed while iterating, and the dictionary is cleared only afterwards,
            // because it cannot change during enumeration.
            foreach (KeyValuePair<int, Bridge> entry in Bridges)
            {
                Remove(entry.Value);
            }
            Bridges.Clear();
        }

        private static void CollectAgentTypes()
        {
            Agents.Clear();
            foreach (var settler in SettlerController.Instances)
            {
                if (settler == null || !settler.IsValidSettler)
                {
                    continue;
                }
                Pathfinding.AgentType type = settler.PathAgentType;
                // The YIsUp agent type is never bridged.
                if (type != Pathfinding.AgentType.YIsUp && !Agents.Contains(type))
                {
                    Agents.Add(type);
                }
            }
        }

        private static void DropExpired()
        {
            Expired.Clear();
            foreach (KeyValuePair<int, Bridge> entry in Bridges)
            {
                Bridge bridge = entry.Value;
                if (!Bridgeable(bridge.Door) ||
                    Vector3.Distance(bridge.Door.transform.position, bridge.Anchor) > 0.35f)
                {
                    Expired.Add(entry.Key);
                }
            }
            // Removal happens in a second pass because the dictionary cannot change while it is
            // being enumerated.
            foreach (int id in Expired)
            {
                if (NavigationDiagnostics.Enabled)
                {
                    NavigationDiagnostics.Event("gateway-remove", $"links={Bridges[id].Instances.Count} {NavigationDiagnostics.DoorInfo(Bridges[id].Door)}");
                }
                Remove(Bridges[id]);
                Bridges.Remove(id);
            }
        }

        /// <summary>
        /// Open right now, and near at least one resident.
        /// </summary>
        private static bool Bridgeable(Door door)
        {
            if (door == null || !door.isActiveAndEnabled || door.m_nview == null || !door.m_nview.IsValid())
            {
                return false;
            }
            ZDO zdo = door.m_nview.GetZDO();
            // A state of 0 is treated as shut. Any other value counts as open.
            if (zdo == null || zdo.GetInt(ZDOVars.s_state, 0) == 0)
            {
                return false;
            }
            return NearAnyResident(door.transform.position);
        }

        private static bool NearAnyResident(Vector3 position)
        {
            foreach (var settler in SettlerController.Instances)
            {
                // Horizontal distance, up to 64 m.
                if (settler != null && settler.IsValidSettler && Utils.DistanceXZ(settler.Position, position) <= ResidentRange)
                {
                    return true;
                }
            }
            return false;
        }

        private static void TryBridge(Door door, int id)
        {
            Vector3 entry = door.transform.forward;
            // Flattened to the horizontal. A door facing almost straight up or down, with a
            // horizontal length under 0.1, is not bridged.
            entry.y = 0f;
            if (entry.sqrMagnitude < 0.01f)
            {
                return;
            }
            entry.Normalize();
            Vector3 centre = door.transform.position;
            // The entry direction turned 90° in the horizontal plane. For example, (0, 0, 1) gives
            // (1, 0, 0).
            Vector3 sideways = new Vector3(entry.z, 0f, -entry.x);

            Bridges.TryGetValue(id, out Bridge bridge);
            for (int agent = 0; agent < Agents.Count; agent++)
            {
                int agentId = Pathfinding.instance.GetAgentID(Agents[agent]);
                if (bridge != null && bridge.AgentIds.Contains(agentId))
                {
                    continue;
                }
                if (!FindEnds(centre, entry, sideways, agentId, out Vector3 start, out Vector3 end))
                {
                    // Reported at most once per door and agent in a while.
                    if (NavigationDiagnostics.Permit($"gateway-failed:{id}:{agentId}", 5f))
                    {
                        NavigationDiagnostics.Event("gateway-no-ends",
                            $"agent={Agents[agent]} agentId={agentId} snapRadius={NavigationDiagnostics.F(SnapRadius)} {NavigationDiagnostics.DoorInfo(door)}");
                    }
                    // A failure for one agent type does not stop the others from being tried.
                    continue;
                }
                NavMeshLinkInstance instance = NavMesh.AddLink(new NavMeshLinkData
                {
                    startPosition = start,
                    endPosition = end,
                    width = LinkWidth,
                    costModifier = LinkCost,
                    bidirectional = true,
                    area = LinkArea,
                    agentTypeID = agentId
                });
                if (!NavMesh.IsLinkValid(instance))
                {
                    continue;
                }
                // The Bridge is created only on the first valid link.
                if (bridge == null)
                {
                    bridge = new Bridge { Door = door, Anchor = centre };
                    Bridges[id] = bridge;
                }
                bridge.Instances.Add(instance);
                bridge.AgentIds.Add(agentId);

                // Whether a path now exists across the link, for the log.
                bool reaches = Pathfinding.instance.GetPath(start, end, (List<Vector3>)null, Agents[agent], true, false, false);
                if (NavigationDiagnostics.Enabled)
                {
                    NavigationDiagnostics.Event("gateway-created",
                        $"agent={Agents[agent]} agentId={agentId} start={NavigationDiagnostics.V(start)} end={NavigationDiagnostics.V(end)} rise={NavigationDiagnostics.F(end.y - start.y)} width={NavigationDiagnostics.F(LinkWidth)} pathExists={reaches} {NavigationDiagnostics.DoorInfo(door)}");
                }
                Diagnostics.Navigation($"Innangard[gateway]: bridged {door.gameObject.name} for {Agents[agent]} while it stands open; a route across it " + (reaches ? "now exists" : "still does not exist"));
            }
        }

        /// <summary>
        /// Two points either side of the doorway that both lie on the navmesh, tried a step outwards and to the side at a
        /// time.
        /// </summary>
        private static bool FindEnds(Vector3 centre, Vector3 through, Vector3 along, int agentTypeId,
            out Vector3 start, out Vector3 end)
        {
            start = end = centre;
            // For each reach the centre is tried first, then 0.45 m to either side, giving at most
            // 9 attempts.
            for (int step = 0; step < Reaches.Length; step++)
            {
                float reach = Reaches[step];
                for (int side = 0; side < Sideways.Length; side++)
                {
                    Vector3 mid = centre + along * Sideways[side];
                    Vector3 a = mid + through * reach;
                    Vector3 b = mid - through * reach;
                    // Snapping may move a point up to SnapRadius, 1.1 m, in any direction. The
                    // checks below therefore bound how far each end ends up ahead of, behind and
                    // along the doorway.
                    if (!Snap(ref a, agentTypeId) || !Snap(ref b, agentTypeId))
                    {
                        continue;
                    }
                    // Both ends must lie on opposite sides of the doorway and must not have been pulled far sideways.
                    if (Vector3.Dot(a - centre, through) < 0.3f || Vector3.Dot(b - centre, through) > -0.3f)
                    {
                        continue;
                    }
                    if (Mathf.Abs(Vector3.Dot(a - mid, along)) > 0.6f || Mathf.Abs(Vector3.Dot(b - mid, along)) > 0.6f)
                    {
                        continue;
                    }
                    start = a;
                    end = b;
                    return true;
                }
            }
            return false;
        }

        private static bool Snap(ref Vector3 point, int agentTypeId)
        {
            var filter = new NavMeshQueryFilter { agentTypeID = agentTypeId, areaMask = NavMesh.AllAreas };
            if (!NavMesh.SamplePosition(point, out NavMeshHit hit, SnapRadius, filter))
            {
                return false;
            }
            point = hit.position;
            return true;
        }

        private static void Remove(Bridge bridge)
        {
            if (bridge == null)
            {
                return;
            }
            foreach (NavMeshLinkInstance instance in bridge.Instances)
            {
                // Only links that are still valid are removed, but the list is emptied either way.
                if (NavMesh.IsLinkValid(instance))
                {
                    NavMesh.RemoveLink(instance);
                }
            }
            bridge.Instances.Clear();
        }
    }
}
