using System;
using System.Collections.Generic;
using Innangard.Trade;
using UnityEngine;
using UnityEngine.AI;

namespace Innangard
{
    /// <summary>
    /// A bridge across an open gateway, built into the navigation mesh instead of
    /// asking the senses about the doorway's flags.
    ///
    /// A door opens, but the mesh still narrows at it, and the narrowing knows nothing
    /// about doors. A link added to the mesh costs the engine nothing to search through
    /// and is what the game does with its own ladders and trapdoors.
    ///
    /// The link exists only while the gate stands open. Closing it cuts the link again,
    /// so the route through is the one already proved across a closed gate and a built wall.
    /// </summary>
    internal static class GatewayLinks
    {
        // Rather often, because a gate swings on its own time and a walk must not straddle
        // one that swung shut underneath it. This scan is a scene walk, distance checks,
        // and a link that already stood is left standing, so the pathfinder's cost is paid
        // when a gate opens or shuts and not here.
        private const float SweepInterval = 0.25f;

        // The reach beyond the doorway, its sides beside it, how far a sample may drift in
        // height, and the cost put on crossing it where the mesh already has gateways.
        private const float LinkReach = 1.05f;
        private const float LinkWidth = 0.8f;
        private const float LinkCost = 2f;
        private const int LinkArea = 2;
        // Far enough out to reach the walkable ground on the far side of a raised threshold.
        private const float SnapRadius = 1.1f;

        // How often the bridge count goes to the diagnostics log.
        private const float CensusInterval = 20f;

        private static readonly float[] Reaches =
        {
            LinkReach,
            // Reaches past the floor the settler stands on, in case the near end had to
            // land on what is passable past its walls rather than what is passable here.
            LinkReach + 0.30f,
            LinkReach + 0.80f,
        };

        // A doorway is a gap and a building has walls, so the mesh runs to both sides of a
        // closed gate. Pushing the link past the frame puts an end onto a wall, so the
        // samples stay near the centre of the opening.
        private static readonly float[] Sideways =
        {
            0f,
            0.45f, -0.45f,
        };

        private static float _nextSweep;
        private static float _nextCensus;
        private static readonly Dictionary<int, Bridge> Bridges = new Dictionary<int, Bridge>();
        private static readonly List<int> Expired = new List<int>();

        // Agents whose meshes are in use. Placing a link once per door per mesh in use is
        // what lets settlers of either size cross the same open gate.
        private static readonly List<Pathfinding.AgentType> Agents =
            new List<Pathfinding.AgentType>(2);

        /// <summary>Whether navigation may bridge open gateways at all.</summary>
        internal static bool Enabled
            => InnConfig.GatewayNavLinks == null || InnConfig.GatewayNavLinks.Value;

        /// <summary>
        /// Lay a bridge across every gate that stands open and take every bridge a
        /// closed gate no longer needs away. Costs nothing beside the gates themselves,
        /// so it is callable from any update.
        /// </summary>
        internal static void Tick()
        {
            // The timestamp moves before any early return below, so even a disabled or empty sweep
            // waits a full quarter second before the next one.
            if (Time.time < _nextSweep) return;
            _nextSweep = Time.time + SweepInterval;

            if (Diagnostics.Enabled && Time.time >= _nextCensus)
            {
                _nextCensus = Time.time + CensusInterval;
                Diagnostics.Log(string.Format(
                    "Innangard[gateway]: {0} doorway(s) bridged in the navmesh right now", Bridges.Count));
            }

            // With the feature off or no scene loaded every bridge is taken out, so no link
            // outlives the world or the setting that laid it.
            if (!Enabled || Pathfinding.instance == null
                         || ZNetScene.instance == null)
            {
                Clear();
                return;
            }

            // Anyone's mesh in use, so a gate that is open for a normal-sized settler is
            // bridged for the wide one too, and the other way round.
            CollectAgentTypes();
            // No valid settler means no mesh to bridge for, and links left from earlier sweeps
            // would serve nobody.
            if (Agents.Count == 0) { Clear(); return; }

            // A gate that closed or was taken down takes its own bridge with it, so a
            // settler is never steered toward a shut door.
            DropExpired();

            // The door list may be up to a second old; Bridgeable checks each door afresh, so a
            // stale entry only costs a skipped door.
            IReadOnlyList<Door> doors = SceneObjectCache.Get<Door>(1f);
            for (int i = 0; i < doors.Count; i++)
            {
                Door door = doors[i];
                if (!Bridgeable(door)) continue;

                // Bridges are keyed by instance ID, so one door holds at most one Bridge however
                // many sweeps see it open.
                int id = door.gameObject.GetInstanceID();
                // An existing bridge is not relaid here; DropExpired has already removed it if its
                // door shut or moved, so a bridge reaching this line still holds. TryBridge adds
                // links only for meshes the bridge does not cover yet.
                TryBridge(door, id);
                // No else arm: a door that would not bridge is retried each sweep, and
                // nothing may be logged off that repetition.
            }
        }

        /// <summary>Take every bridge out of the navigation mesh, as on world shutdown.</summary>
        internal static void Clear()
        {
            if (Bridges.Count == 0) return;
            foreach (KeyValuePair<int, Bridge> bridge in Bridges) Remove(bridge.Value);
            Bridges.Clear();
        }

        private static void CollectAgentTypes()
        {
            Agents.Clear();
            foreach (SettlerController settler in SettlerController.Instances)
            {
                if (settler == null || !settler.IsValidSettler) continue;
                Pathfinding.AgentType type = settler.PathAgentType;
                if (!Agents.Contains(type)) Agents.Add(type);
            }
        }

        private static void DropExpired()
        {
            Expired.Clear();
            foreach (KeyValuePair<int, Bridge> bridge in Bridges)
            {
                Bridge b = bridge.Value;
                bool gone = !Bridgeable(b.Door)
                            || Vector3.Distance(b.Door.transform.position, b.Anchor) > 0.35f;
                if (gone) Expired.Add(bridge.Key);
            }
            // Removal runs from a separate list because the dictionary cannot change while it is
            // being enumerated.
            foreach (int id in Expired)
            {
                if (NavigationDiagnostics.Enabled)
                    NavigationDiagnostics.Event("gateway-remove",
                        "links=" + Bridges[id].Instances.Count
                        + " " + NavigationDiagnostics.DoorInfo(Bridges[id].Door));
                Remove(Bridges[id]);
                Bridges.Remove(id);
            }
        }

        /// <summary>
        /// Whether this door is an open gate somebody cares about. A door nobody is near
        /// is left to the ground it is on.
        /// </summary>
        private static bool Bridgeable(Door door)
        {
            if (door == null || !door.isActiveAndEnabled || door.m_nview == null
                || !door.m_nview.IsValid()) return false;

            ZDO zdo = door.m_nview.GetZDO();
            // A state of 0 is closed; any other value, either swing direction, counts as open.
            if (zdo == null || zdo.GetInt(ZDOVars.s_state, 0) == 0) return false; // closed

            // Open doors far from every settler are not bridged, which keeps the link count
            // bounded by where residents actually are.
            return NearAnyResident(door.transform.position);
        }

        private static bool NearAnyResident(Vector3 position)
        {
            foreach (SettlerController settler in SettlerController.Instances)
            {
                if (settler == null || !settler.IsValidSettler) continue;
                if (Utils.DistanceXZ(settler.Position, position) <= ResidentRange) return true;
            }
            return false;
        }

        // Wide enough to take a whole road rather than one settler's view of it.
        private const float ResidentRange = 64f;

        private static void TryBridge(Door door, int id)
        {
            // The door's forward axis is taken as the walk-through direction; a door tipped near
            // vertical leaves too little of it flat to use and gets no bridge.
            Vector3 across = door.transform.forward;
            across.y = 0f;
            if (across.sqrMagnitude < 0.01f) return;
            across.Normalize();

            Vector3 centre = door.transform.position;
            // A quarter turn of across in the ground plane, so offsets along it slide across the
            // opening's width. For across (0,0,1) this gives (1,0,0).
            Vector3 along = new Vector3(across.z, 0f, -across.x);

            Bridges.TryGetValue(id, out Bridge bridge);
            for (int a = 0; a < Agents.Count; a++)
            {
                int agentId = Pathfinding.instance.GetAgentID(Agents[a]);
                if (bridge != null && bridge.AgentIds.Contains(agentId)) continue;

                if (!FindEnds(centre, across, along, agentId,
                        out Vector3 start, out Vector3 end))
                {
                    if (NavigationDiagnostics.Permit(
                            "gateway-failed:" + id + ":" + agentId, 5f))
                        NavigationDiagnostics.Event("gateway-no-ends",
                            "agent=" + Agents[a]
                            + " agentId=" + agentId
                            + " snapRadius=" + NavigationDiagnostics.F(SnapRadius)
                            + " " + NavigationDiagnostics.DoorInfo(door));
                    // One agent failing does not stop the others; the door is bridged for
                    // whichever meshes found both ends.
                    continue;
                }

                NavMeshLinkData data = new NavMeshLinkData
                {
                    startPosition = start,
                    endPosition = end,
                    width = LinkWidth,
                    costModifier = LinkCost,
                    bidirectional = true,
                    area = LinkArea,
                    agentTypeID = agentId,
                };

                NavMeshLinkInstance instance = NavMesh.AddLink(data);
                // A link the engine refuses is skipped without creating a Bridge, so the door is
                // retried next sweep.
                if (!NavMesh.IsLinkValid(instance)) continue;

                // The Bridge record is created only on the first valid link, so a door with no
                // valid link leaves no entry and is not counted as bridged.
                if (bridge == null)
                {
                    bridge = new Bridge { Door = door, Anchor = centre };
                    Bridges[id] = bridge;
                }
                bridge.Instances.Add(instance);
                bridge.AgentIds.Add(agentId);

                // What the pathfinder the game will use says once the link is in, which
                // is the evidence that this is the mesh this mod navigates.
                bool open = Pathfinding.instance.GetPath(start, end, null,
                                Agents[a], true, false, false);

                if (NavigationDiagnostics.Enabled)
                    NavigationDiagnostics.Event("gateway-created",
                        "agent=" + Agents[a]
                        + " agentId=" + agentId
                        + " start=" + NavigationDiagnostics.V(start)
                        + " end=" + NavigationDiagnostics.V(end)
                        + " rise=" + NavigationDiagnostics.F(end.y - start.y)
                        + " width=" + NavigationDiagnostics.F(LinkWidth)
                        + " pathExists=" + open
                        + " " + NavigationDiagnostics.DoorInfo(door));

                Diagnostics.Navigation("Innangard[gateway]: bridged " + door.gameObject.name
                    + $" for {Agents[a]} while it stands open; a route across it "
                    + (open ? "now exists" : "still does not exist"));
            }
        }

        /// <summary>
        /// Two points a settler can stand on, one either side of the doorway. Each tried
        /// distance out to either side, because clutter between a settler and a doorway's
        /// centre closes a line of free sight for no reason a door gives.
        /// </summary>
        private static bool FindEnds(Vector3 centre, Vector3 through, Vector3 along,
                                     int agentTypeId, out Vector3 start, out Vector3 end)
        {
            start = end = centre;

            // Reaches run outermost loop, so every sideways offset is tried at the shortest reach
            // before any longer one.
            foreach (float reach in Reaches)
            foreach (float offset in Sideways)
            {
                Vector3 side = centre + along * offset;
                Vector3 a = side + through * reach;
                Vector3 b = side - through * reach;

                if (!Snap(ref a, agentTypeId)) continue;
                if (!Snap(ref b, agentTypeId)) continue;

                // On either side of the opening and not swapped round, and still beside it.
                if (Vector3.Dot(a - centre, through) < 0.3f) continue;
                if (Vector3.Dot(b - centre, through) > -0.3f) continue;
                // A sample drifting more than 0.6 m along the frame has likely snapped onto wall
                // or a neighbouring gap.
                if (Mathf.Abs(Vector3.Dot(a - side, along)) > 0.6f) continue;
                if (Mathf.Abs(Vector3.Dot(b - side, along)) > 0.6f) continue;

                start = a;
                end = b;
                return true;
            }

            return false;
        }

        private static bool Snap(ref Vector3 point, int agentTypeId)
        {
            NavMeshQueryFilter filter = new NavMeshQueryFilter
            {
                agentTypeID = agentTypeId,
                areaMask = NavMesh.AllAreas,
            };

            if (!NavMesh.SamplePosition(point, out NavMeshHit hit, SnapRadius, filter))
                return false;

            point = hit.position;
            return true;
        }

        private static void Remove(Bridge bridge)
        {
            if (bridge == null) return;
            foreach (NavMeshLinkInstance link in bridge.Instances)
            {
                // A link the engine already dropped is skipped, so removing the same Bridge twice
                // is harmless.
                if (NavMesh.IsLinkValid(link)) NavMesh.RemoveLink(link);
            }
            bridge.Instances.Clear();
        }

        private sealed class Bridge
        {
            internal Door Door;
            internal Vector3 Anchor;

            // One per mesh in use that laid the bridge.
            internal readonly List<NavMeshLinkInstance> Instances =
                new List<NavMeshLinkInstance>(2);

            // The agent IDs whose meshes already hold a link for this bridge.
            internal readonly List<int> AgentIds = new List<int>(2);
        }
    }
}
