/*
 * Builds and keeps up a navmesh of its own for residents on top of Valheim's Pathfinding tiles.
 * Two Harmony hooks add an extra agent once Pathfinding sets up its agents and take over tile
 * builds for that agent. A build gathers the tile's physics colliders, leaves door leaves out,
 * closes roofs, furniture, portals, parked carts, pinches and deep water, gives steep and off-road
 * terrain costlier areas, then starts Unity's asynchronous build. Tick runs at most once a second:
 * it gathers resident positions, bridges nearby doors and ladders with NavMesh links and audits
 * lasting pinches. TryRoute and SweepFits answer route and body-fit questions, and NotePinch
 * closes a failed spot and marks its tile to be built again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace Innangard
{
    // Residents walk their own navmesh.
    //
    // Innangard builds its own mesh for one more kind of walker, whose agent is as big as a resident's body, and:
    //  - bridges every door a resident could go through with a link, leaving the leaf of a passable door out of the
    //    mesh; a door that needs a key is never bridged;
    //  - keeps roofs and furniture a resident stands at rather than on out of it;
    //  - joins the foot of every ladder or stair near a resident to its top with a link;
    //  - closes off a place where a resident could not get through, and keeps a place that held a body
    //    closed across sessions until what is built round it changes.
    internal static class SettlerNavMesh
    {
        // What a resident has to fit through: the body and its gear through a doorway.
        internal const Pathfinding.AgentType Agent = (Pathfinding.AgentType)24;   // the residents' own agent type
        /// <summary>
        /// Handed to the agent's build settings in Register, together with the other agent
        /// constants below.
        /// </summary>
        private const float AgentRadius = 0.355f;
        /// <summary>
        /// Used as the build's voxel size, because Register sets overrideVoxelSize.
        /// </summary>
        private const float VoxelSize = 0.09f;
        private const float AgentHeight = 1.8f;        // what a ceiling has to clear
        private const float ReachOverhead = 4.5f;      // how far the end of the walked path may sit above or below the target
        private const float AgentClimb = 0.3f;         // the step up the agent takes as it walks
        private const float AgentSlope = 50f;          // steepest surface admitted
        /// <summary>
        /// TrueGround also starts its downward ray this far above the point it is given.
        /// </summary>
        private const float WadeDepth = 0.6f;          // the shallowest water that is closed
        private const float CornerRelief = 0.22f;      // furthest a corner is pushed off the edge it sits on
        private const float FurnitureHeight = 0.25f;   // below this a part is not furniture to be closed
        /// <summary>
        /// NearAResident measures it horizontally only, and SweepLadders uses the same test on a
        /// ladder's foot.
        /// </summary>
        private const float GateRange = 64f;           // a gate is only worked over while a resident is this near
        private const float LinkCost = 1.5f;           // what crossing a door costs
        /// <summary>
        /// Door links and ladder links are both given this area.
        /// </summary>
        private const int LinkArea = 2;
        private const float LinkSnap = 0.5f;           // a link may not end further than this off the mesh it is joined to
        /// <summary>
        /// Area 1 is Unity's built-in not-walkable area, so sources given it leave holes in the
        /// mesh.
        /// </summary>
        private const int NotWalkableArea = 1;
        /// <summary>
        /// Filter gives this area Valheim's own water cost.
        /// </summary>
        private const int WaterArea = 3;

        // How a collider is treated in the mesh, cached by the collider - a prefab's part does not change
        private static readonly Dictionary<int, byte> Kinds = new Dictionary<int, byte>(2048);
        /// <summary>
        /// Classify picks one of these: Keep leaves the source alone, Drop takes it out of the
        /// build, Block marks it not walkable, and BlockIfTall marks it only when its bounds are
        /// taller than FurnitureHeight.
        /// </summary>
        private const byte KindKeep = 0;
        private const byte KindDrop = 1;
        private const byte KindBlock = 2;
        private const byte KindBlockIfTall = 3;

        // ---- the mesh itself ----------------------------------------------------------------------------------------------

        private static Pathfinding _registeredWith;
        /// <summary>
        /// The Unity agent type id read back in Register, which every query filter and every link
        /// must carry.
        /// </summary>
        private static int _agentTypeId;
        /// <summary>
        /// When Kinds is next cleared, measured in unscaled time.
        /// </summary>
        private static float _kindsPurgeAt;
        private static float _nextSweep;
        private static float _nextCensus;
        private static float _nextKeep;
        /// <summary>
        /// Running counts since load, reported by the census line in Tick.
        /// </summary>
        internal static int Asked, Answered, NoPath, EndsShort, StartsOff, TilesBuilt, LastSources, LastDropped, LastBlocked, LastPortals, LastWater, TilesSkipped;
        internal static double BuildMilliseconds;
        /// <summary>
        /// Also the interval at which Build clears the Kinds cache.
        /// </summary>
        private const float RebuildUnchangedAfter = 120f;     // how long an unchanged tile is kept between builds
        private static int _vehicleMask;
        internal static double AskMilliseconds;
        private static float _nextClimbSweep;
        /// <summary>
        /// Set by RouteCore when no path was found and an end's tile had not been built yet.
        /// </summary>
        internal static bool LastRefusalIsWarmUp;
        // Where a resident stood and could not leave, keyed by position; capped and bounded by age.
        private static readonly List<System.ValueTuple<Vector3, float, int>> Held = new List<System.ValueTuple<Vector3, float, int>>();
        /// <summary>
        /// For each tile key, the signature it was last built from and the Time.time of that build.
        /// </summary>
        private static readonly Dictionary<Vector3Int, System.ValueTuple<int, float>> Built = new Dictionary<Vector3Int, System.ValueTuple<int, float>>();
        /// <summary>
        /// Scratch list of raw path corners, reused by every RouteCore call.
        /// </summary>
        private static readonly List<Vector3> Raw = new List<Vector3>(64);
        /// <summary>
        /// Keys to remove are gathered here first, because a Dictionary cannot be changed while it
        /// is being enumerated.
        /// </summary>
        private static readonly List<int> Expired = new List<int>();

        // ---- the gates ----------------------------------------------------------------------------------------------------

        internal sealed class Gate
        {
            internal Door Door;                 // kept only to notice the door has been destroyed, rebuilt, or taken away from the area
            internal Vector3 Anchor;            // where the door is - measured again only when it has moved
            internal Vector3 Centre;            // the middle of the opening the leaf swings in
            internal Vector3 Through;           // across the opening, horizontal and unit - the way somebody walks through it
            /// <summary>
            /// Half the opening measured across Through: 1 for a rough gate, otherwise clamped to
            /// 0.5–3 m.
            /// </summary>
            internal float HalfWidth;
            internal bool Rough;                // the leaf could not be measured, so the frame was used instead
            /// <summary>
            /// A rough gate on a shut door is measured again after this time: 1 s after a swing, 10
            /// s otherwise.
            /// </summary>
            internal float RemeasureAt;
            /// <summary>
            /// LeafPose is the leaf rotation last seen and LeafSeenAt is when it last changed; the
            /// leaf counts as swinging until it has held still for 0.75 s.
            /// </summary>
            internal Quaternion LeafPose;
            internal float LeafSeenAt;
            /// <summary>
            /// The link handle; Linked says whether it is in place.
            /// </summary>
            internal NavMeshLinkInstance Link;
            internal bool Linked;
            /// <summary>
            /// After a failed TryLink, RetryAt holds the gate off for 4 s per miss, up to 60 s.
            /// </summary>
            internal float RetryAt;
            internal int Misses;
            /// <summary>
            /// When a linked gate's ends are next snapped again and compared.
            /// </summary>
            internal float CheckAt;
            internal Vector3 A, B;              // where the link ended, snapped onto the mesh, for the diagnostics
        }
        /// <summary>
        /// Keyed by the door's GameObject instance id.
        /// </summary>
        private static readonly Dictionary<int, Gate> Gates = new Dictionary<int, Gate>();
        /// <summary>
        /// Resident positions, gathered again on each Tick pass.
        /// </summary>
        private static readonly List<Vector3> Residents = new List<Vector3>(32);
        /// <summary>
        /// Distances from the centre to each end of a door link, tried shortest first.
        /// </summary>
        private static readonly float[] LinkReaches = { 0.75f, 1.05f, 1.4f, 1.85f };
        /// <summary>
        /// Offsets across the opening, tried for each reach in this order.
        /// </summary>
        private static readonly float[] LinkSideways = { 0f, 0.3f, -0.3f };
        /// <summary>
        /// Vertical offsets at which SnapOnASlope samples, tried in this order.
        /// </summary>
        private static readonly float[] SlopeLooks = { 0f, -0.45f, 0.45f, -0.9f };

        // ---- the ladders --------------------------------------------------------------------------------------------------

        private const float ClimbCost = 3f;            // what a climb up or down costs
        /// <summary>
        /// Keyed by the instance id of the climb's root GameObject.
        /// </summary>
        private static readonly Dictionary<int, Climb> Climbs = new Dictionary<int, Climb>();
        /// <summary>
        /// Backoff for ladders that could not be linked: 6 s per miss, up to 60 s.
        /// </summary>
        private static readonly Dictionary<int, float> ClimbRetryAt = new Dictionary<int, float>();
        private static readonly Dictionary<int, int> ClimbMisses = new Dictionary<int, int>();
        /// <summary>
        /// Scratch list refilled by SettlerAI.CollectLadders on each sweep.
        /// </summary>
        private static readonly List<SettlerAI.LadderEnds> Ladders = new List<SettlerAI.LadderEnds>();
        /// <summary>
        /// Ids met near a resident on this sweep; climbs not in it are taken down.
        /// </summary>
        private static readonly HashSet<int> LaddersSeen = new HashSet<int>();

        /// <summary>
        /// One ladder or climbing piece bridged by a link from its foot to its top.
        /// </summary>
        internal sealed class Climb
        {
            internal Ladder Ladder;             // what the ends were read off - null for a placed step
            internal Piece Step;                //   or this one, a climbing piece read without a Ladder behind it
            internal Vector3 Foot, Top;         // the link's ends, snapped to the mesh
            internal Vector3 RawFoot, RawTop;   // what the ladder asked for, kept to know it has not moved
            internal NavMeshLinkInstance Link;

            /// <summary>
            /// Gives the id a climb is keyed by; once both references are gone it is null and the
            /// climb is taken down.
            /// </summary>
            internal Transform Root => Ladder != null ? Ladder.transform : (Step != null ? Step.transform : null);
        }

        /// <summary>
        /// A readable reason for the latest refusal, set by RouteCore and shown in diagnostics.
        /// </summary>
        internal static string LastRefusal = "none";

        // ---- a place a resident could not get through, closed in the mesh -------------------------------------------------

        private sealed class Pinch
        {
            internal Vector3 At;
            /// <summary>
            /// Time.time after which the place is no longer closed in a build and NotePinch prunes
            /// it.
            /// </summary>
            internal float Until;
            internal bool Lasting;       // held a body; closed until what is built round it changes, and kept across sessions
            internal int PiecesThen;     // what was built within PinchNeighbourhood of it when it was closed
        }
        private static readonly List<Pinch> Pinches = new List<Pinch>();
        /// <summary>
        /// Start of the current one-minute window that limits how many timed pinches are noted.
        /// </summary>
        private static float _pinchWindowAt = float.NegativeInfinity;
        /// <summary>
        /// 1800 s, half an hour, for a timed pinch; a lasting one gets 21600 s, six hours, and is
        /// renewed when noted again.
        /// </summary>
        private const float PinchKeptFor = 1800f;
        private const float LastingPinchKeptFor = 21600f;
        private const float PinchNeighbourhood = 4f;
        /// <summary>
        /// Index of the pinch last audited, moved on by one each pass.
        /// </summary>
        private static int _pinchAudit;
        /// <summary>
        /// The file is read at most once per registration; Register resets this flag.
        /// </summary>
        private static bool _pinchesLoaded;
        /// <summary>
        /// No lasting pinch is audited before this time.
        /// </summary>
        private static float _noAuditBefore;
        private const float AuditHeldOffAfterLoad = 60f;
        /// <summary>
        /// At this count the oldest pinch is dropped to make room.
        /// </summary>
        private const int MostPinches = 256;
        /// <summary>
        /// Limits only timed pinches; a lasting one is admitted whatever the count.
        /// </summary>
        private const int MostPinchesAMinute = 4;
        private static int _pinchesThisWindow;

        // ---- a body swept along a route -----------------------------------------------------------------------------------

        private const float SweepRadius = 0.3f;
        private const float SweepFeet = 0.35f;
        private const float SweepHead = 1.83f;
        /// <summary>
        /// A ray keeps at most eight hits; any further ones are not looked at.
        /// </summary>
        private static readonly RaycastHit[] GroundHits = new RaycastHit[8];
        /// <summary>
        /// Shared by PieceFits and Feel; each cast overwrites what the one before it left.
        /// </summary>
        private static readonly RaycastHit[] SweepHits = new RaycastHit[32];
        /// <summary>
        /// Shared by the start overlap in SweepFits and the overlap in PieceFits.
        /// </summary>
        private static readonly Collider[] SweepOverlaps = new Collider[32];
        // What the body already stands in at the start of a route - not counted against it while near the start
        private static readonly HashSet<Collider> StartsIn = new HashSet<Collider>();
        /// <summary>
        /// One NavMeshPath reused by CostedPath for every query.
        /// </summary>
        private static readonly NavMeshPath Searched = new NavMeshPath();
        /// <summary>
        /// Built lazily on the first SweepFits call; TrueGround depends on it already being set.
        /// </summary>
        private static int _groundMask;
        private static int _sweepMask;
        /// <summary>
        /// Set for each step in SweepFits and read by Solid, so the start's own contacts are
        /// ignored only while close to the start.
        /// </summary>
        private static bool _nearStart;

        // two feelers either side: shoulder and chest
        private static readonly float[] FeelerHeights = { 0.55f, 1.25f };
        private const float LeavingReach = 1.5f;       // how far from the start what the body stands in is let alone
        private const float BodyWidth = 0.95f;         // the narrowest gap a resident's body passes
        /// <summary>
        /// A wall further than this on one side is not felt, and that side then counts as open.
        /// </summary>
        private const float FeelerReach = 0.8f;
        private const float FeelerRadius = 0.12f;
        /// <summary>
        /// Counts every new pinch added, timed or lasting.
        /// </summary>
        internal static int PinchesNoted;
        internal static int LastSteep;                 // what the most recent build measured - see AddSteepGround

        // ---- steep ground and the runs of dry ground off a road -----------------------------------------------------------

        private const int SteepArea = 4;
        private const float SteepAreaCost = 60f;
        /// <summary>
        /// Off-road runs cost 1.75, so paved or cultivated ground is preferred when it is close to
        /// as short.
        /// </summary>
        private const int OffRoadArea = 5;
        private const float OffRoadCost = 1.75f;
        internal static int LastOffRoad;
        private static bool[] _steepHere;              // what AddSteepGround answered per cell
        /// <summary>
        /// The gradient limit is tan 27°, about 0.51 m of rise per metre.
        /// </summary>
        private const float SteepFromDegrees = 27f;
        /// <summary>
        /// Terrain is judged on a 1 m grid, so the gradient sums below read as metres of rise per
        /// metre.
        /// </summary>
        private const float SteepCell = 1f;
        private static int _pieceMask;
        /// <summary>
        /// Height of the piece check and of each steep or off-road box, centred on the cell's mean
        /// height.
        /// </summary>
        private const float SteepBoxHeight = 2.4f;
        private static bool _steepCostSet;
        /// <summary>
        /// Corner heights and whether each was known, reused between builds and grown only when a
        /// bigger tile needs more.
        /// </summary>
        private static float[] _steepHeights;
        private static bool[] _steepKnown;

        // ---- set-up -------------------------------------------------------------------------------------------------------

        internal static bool Enabled => InnConfig.ResidentNavMesh == null || InnConfig.ResidentNavMesh.Value;

        /// <summary>
        /// Registers lazily whenever Pathfinding's instance is not the one registered with, so a
        /// failed Register is tried again on each call.
        /// </summary>
        internal static bool Ready
        {
            get
            {
                var pathfinding = Pathfinding.instance;
                if (pathfinding == null || !Enabled)
                    return false;
                if (_registeredWith != pathfinding)
                    Register(pathfinding);
                return _registeredWith == pathfinding;
            }
        }

        /// <summary>
        /// A swimmer, or any call made before the mesh is ready, gets Valheim's humanoid agent
        /// instead.
        /// </summary>
        internal static Pathfinding.AgentType AgentFor(bool swims)
        {
            return swims || !Ready ? Pathfinding.AgentType.Humanoid : Agent;
        }

        internal static int GateCount => Gates.Count;
        internal static int ClimbCount => Climbs.Count;
        internal static int PinchCount => Pinches.Count;

        /// <summary>
        /// Counts the gates whose link is in place at the moment of the call.
        /// </summary>
        internal static int LinkedGateCount
        {
            get
            {
                int linked = 0;
                foreach (var pair in Gates)
                    if (pair.Value.Linked)
                        ++linked;
                return linked;
            }
        }

        /// <summary>
        /// Tiles are keyed with the agent type in z; a tile counts as built when its NavMesh
        /// instance is valid.
        /// </summary>
        internal static int TileCount(out int built)
        {
            built = 0;
            int tiles = 0;
            var pathfinding = Pathfinding.instance;
            if (pathfinding == null)
                return 0;
            foreach (var pair in pathfinding.m_tiles)
            {
                if (pair.Key.z != (int)Agent)
                    continue;
                ++tiles;
                if (pair.Value.m_instance.valid)
                    ++built;
            }
            return tiles;
        }

        /// <summary>
        /// Adds the agent only when its slot is missing, so settings already present, such as a
        /// slope changed by TrySlope, are left as they are.
        /// </summary>
        internal static void Register(Pathfinding pathfinding)
        {
            if (pathfinding == null || !Enabled)
                return;
            try
            {
                // Checks the count before indexing, so a shorter settings list does not throw.
                if (pathfinding.m_agentSettings.Count <= (int)Agent || pathfinding.m_agentSettings[(int)Agent] == null)
                {
                    var settings = pathfinding.AddAgent(Agent, null);
                    settings.m_build.agentHeight = AgentHeight;
                    settings.m_build.agentClimb = AgentClimb;
                    settings.m_build.agentRadius = AgentRadius;
                    settings.m_build.agentSlope = AgentSlope;
                    settings.m_build.overrideVoxelSize = true;
                    settings.m_build.voxelSize = VoxelSize;
                    settings.m_canSwim = false;
                    settings.m_avoidWater = true;
                    // An area mask of -1 admits every area.
                    settings.m_areaMask = -1;
                }
                // Read back after AddAgent because Unity gives the agent type id, which filters
                // and links must match.
                _agentTypeId = pathfinding.m_agentSettings[(int)Agent].m_build.agentTypeID;
                _registeredWith = pathfinding;
                // Links and caches from an earlier Pathfinding would point at tiles that are gone,
                // so everything is reset on registration.
                ForgetGates();
                Kinds.Clear();
                Built.Clear();
                Pinches.Clear();
                _pinchesLoaded = false;
                Held.Clear();
                Diagnostics.Log($"Innangard[navmesh]: residents walk their own navmesh - agent {_agentTypeId}, " + $"radius {AgentRadius:0.00}m at {VoxelSize:0.00}m voxels, doors bridged, roofs, furniture and water over {WadeDepth:0.0}m closed");
            }
            catch (Exception e)
            {
                // Ready stays false, so AgentFor hands out the humanoid agent until a later
                // Register succeeds.
                _registeredWith = null;
                Jotunn.Logger.LogWarning("Innangard: could not set up the residents' navmesh; they walk Valheim's instead. " + e);
            }
        }

        /// <summary>
        /// Takes down every link and forgets the registration; the next Ready call registers again.
        /// </summary>
        internal static void Clear()
        {
            ForgetGates();
            _registeredWith = null;
        }

        /// <summary>
        /// Builds a new filter on each read: all areas admitted, steep ground at 60, off-road at
        /// 1.75 and water at Valheim's water cost.
        /// </summary>
        private static NavMeshQueryFilter Filter
        {
            get
            {
                var filter = default(NavMeshQueryFilter);
                filter.agentTypeID = _agentTypeId;
                filter.areaMask = -1;
                filter.SetAreaCost(SteepArea, SteepAreaCost);
                filter.SetAreaCost(OffRoadArea, OffRoadCost);
                if (Pathfinding.instance != null)
                    filter.SetAreaCost(WaterArea, Pathfinding.instance.m_waterCost);
                return filter;
            }
        }

        // ---- building a tile ----------------------------------------------------------------------------------------------

        private static bool Parked(Vagon cart)
        {
            // A missing or inactive cart is not parked; one with no rigidbody counts as parked, as
            // does one slower than 0.2 m/s (0.04 squared).
            if (cart == null || !cart.gameObject.activeInHierarchy)
                return false;
            return cart.m_body == null || cart.m_body.linearVelocity.sqrMagnitude < 0.04f;
        }

        // What a tile was built from: the pieces on it, the carts parked on it and the places closed on it.
        private static int Signature(Pathfinding.NavMeshTile tile, float size)
        {
            // Half a tile plus a metre, so a piece just over the border still changes the
            // signature; with a 64 m tile that is 33 m either way.
            float reach = size * 0.5f + 1f;
            // A 17/31 multiply-add hash that depends on list order; overflow wraps, since C#
            // arithmetic is unchecked by default.
            int signature = 17;
            var pieces = Piece.s_allPieces;
            for (int i = 0; i < pieces.Count; ++i)
            {
                var piece = pieces[i];
                if (piece == null)
                    continue;
                var at = piece.transform.position;
                if (Mathf.Abs(at.x - tile.m_center.x) > reach || Mathf.Abs(at.z - tile.m_center.z) > reach)
                    continue;
                signature = signature * 31 + piece.GetInstanceID();
            }
            var carts = Vagon.m_instances;
            for (int i = 0; i < carts.Count; ++i)
            {
                var cart = carts[i];
                if (!Parked(cart))
                    continue;
                var at = cart.transform.position;
                if (Mathf.Abs(at.x - tile.m_center.x) <= reach && Mathf.Abs(at.z - tile.m_center.z) <= reach)
                    signature = signature * 31 + Mathf.RoundToInt(at.x * 2f) * 13 + Mathf.RoundToInt(at.z * 2f) * 7 + Mathf.RoundToInt(cart.transform.eulerAngles.y / 15f);
            }
            // Pinch positions count to a tenth of a metre.
            foreach (var pinch in Pinches)
                if (Mathf.Abs(pinch.At.x - tile.m_center.x) <= reach && Mathf.Abs(pinch.At.z - tile.m_center.z) <= reach)
                    signature = signature * 31 + Mathf.RoundToInt(pinch.At.x * 10f) * 7 + Mathf.RoundToInt(pinch.At.z * 10f);
            return signature;
        }

        /// <summary>
        /// True only when Pathfinding has the tile for this agent and its NavMesh instance is
        /// valid.
        /// </summary>
        private static bool TileBuilt(Vector3 point)
        {
            var pathfinding = Pathfinding.instance;
            Pathfinding.NavMeshTile tile;
            return pathfinding != null && pathfinding.m_tiles.TryGetValue(pathfinding.GetTile(point, Agent), out tile) && tile.m_instance.valid;
        }

        /// <summary>
        /// Runs in place of Valheim's tile build for the residents' agent; it collects sources,
        /// adjusts them and starts an asynchronous build.
        /// </summary>
        internal static void Build(Pathfinding pathfinding, Pathfinding.NavMeshTile tile)
        {
            var settings = pathfinding.m_agentSettings[(int)Agent];
            float size = pathfinding.m_tileSize;
            long started = Stopwatch.GetTimestamp();
            // Loaded before the signature is taken, so pinches from the file already count on the
            // first build.
            LoadLastingPinches();

            int signature = Signature(tile, size);
            System.ValueTuple<int, float> last;
            // A tile is left alone when it is built, its signature matches and its last build was
            // under 120 s ago; no build operation is started.
            if (tile.m_instance.valid && Built.TryGetValue(tile.m_tile, out last) && last.Item1 == signature && Time.time - last.Item2 < RebuildUnchangedAfter)
            {
                ++TilesSkipped;
                BuildMilliseconds += (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency;
                return;
            }
            // Past 512 entries the whole map is cleared, and each tile then costs one unskipped
            // build.
            if (Built.Count > 512)
                Built.Clear();
            // Recorded when the build starts, not when it ends.
            Built[tile.m_tile] = new System.ValueTuple<int, float>(signature, Time.time);

            var sources = new List<NavMeshBuildSource>(512);
            var markups = new List<NavMeshBuildMarkup>();
            // 6000 m tall so every height in the tile is taken; localBounds is centred on zero
            // because the tile's NavMeshData sits at the tile centre.
            var bounds = new Bounds(tile.m_center, new Vector3(size, 6000f, size));
            var localBounds = new Bounds(Vector3.zero, new Vector3(size, 6000f, size));
            NavMeshBuilder.CollectSources(bounds, pathfinding.m_layers.value, NavMeshCollectGeometry.PhysicsColliders, 0, markups, sources);

            // Every 120 s, or at 30000 entries, the collider cache is dropped so it cannot grow
            // without end.
            if (Time.unscaledTime >= _kindsPurgeAt || Kinds.Count > 30000)
            {
                _kindsPurgeAt = Time.unscaledTime + RebuildUnchangedAfter;
                Kinds.Clear();
            }

            int dropped = 0, blocked = 0, collected = sources.Count;
            // Walks backwards so swapping the last entry into slot i only moves one that has
            // already been looked at.
            for (int i = sources.Count - 1; i >= 0; --i)
            {
                var source = sources[i];
                var collider = source.component as Collider;
                if (collider == null)
                    continue;
                byte kind = Classify(collider);
                if (kind == KindDrop)
                {
                    // Swap-remove costs O(1), and the order of sources does not matter to the
                    // build.
                    sources[i] = sources[sources.Count - 1];
                    sources.RemoveAt(sources.Count - 1);
                    ++dropped;
                }
                else if (kind == KindBlock || (kind == KindBlockIfTall && collider.bounds.size.y > FurnitureHeight))
                {
                    // NavMeshBuildSource is a struct, so the changed copy has to be written back.
                    source.area = NotWalkableArea;
                    sources[i] = source;
                    ++blocked;
                }
            }

            // portals are closed, so nobody is routed through one
            int portals = 0;
            // Each portal within 2 m of the tile gets a 2.2 × 3 × 2.2 m not-walkable box, centred
            // 1 m above it and turned with it.
            foreach (var portal in SceneObjectCache.GetOnPieces<TeleportWorld>(5f))
            {
                if (portal == null)
                    continue;
                var at = portal.transform.position;
                if (Mathf.Abs(at.x - tile.m_center.x) > size * 0.5f + 2f || Mathf.Abs(at.z - tile.m_center.z) > size * 0.5f + 2f)
                    continue;
                var box = default(NavMeshBuildSource);
                box.shape = NavMeshBuildSourceShape.ModifierBox;
                box.transform = Matrix4x4.TRS(at + Vector3.up, portal.transform.rotation, Vector3.one);
                box.size = new Vector3(2.2f, 3f, 2.2f);
                box.area = NotWalkableArea;
                sources.Add(box);
                ++portals;
            }

            // a parked cart is closed like furniture
            bool carts = false;
            // Stops at the first parked cart within 3 m of the tile; only then is the vehicle
            // layer collected.
            for (int i = 0; i < Vagon.m_instances.Count && !carts; ++i)
            {
                var cart = Vagon.m_instances[i];
                carts = Parked(cart) && Mathf.Abs(cart.transform.position.x - tile.m_center.x) <= size * 0.5f + 3f && Mathf.Abs(cart.transform.position.z - tile.m_center.z) <= size * 0.5f + 3f;
            }
            if (carts)
            {
                if (_vehicleMask == 0)
                    _vehicleMask = LayerMask.GetMask("vehicle");
                var vehicles = new List<NavMeshBuildSource>();
                // Vehicles are collected as not walkable, and only solid colliders whose cart is
                // parked are added.
                NavMeshBuilder.CollectSources(bounds, _vehicleMask, NavMeshCollectGeometry.PhysicsColliders, NotWalkableArea, markups, vehicles);
                foreach (var source in vehicles)
                {
                    var collider = source.component as Collider;
                    if (collider != null && !collider.isTrigger && Parked(collider.GetComponentInParent<Vagon>()))
                    {
                        sources.Add(source);
                        ++blocked;
                    }
                }
            }

            // Each live pinch within 1 m of the tile gets a 0.6 × 3 × 0.6 m box from 1 m below its
            // point to 2 m above.
            foreach (var pinch in Pinches)
            {
                if (Time.time > pinch.Until || Mathf.Abs(pinch.At.x - tile.m_center.x) > size * 0.5f + 1f || Mathf.Abs(pinch.At.z - tile.m_center.z) > size * 0.5f + 1f)
                    continue;
                var box = default(NavMeshBuildSource);
                box.shape = NavMeshBuildSourceShape.ModifierBox;
                box.transform = Matrix4x4.TRS(pinch.At + Vector3.up * 0.5f, Quaternion.identity, Vector3.one);
                box.size = new Vector3(0.6f, 3f, 0.6f);
                box.area = NotWalkableArea;
                sources.Add(box);
            }

            int steep = AddSteepGround(sources, tile.m_center, size);

            // water is closed from WadeDepth below its surface
            var water = new List<NavMeshBuildSource>();
            // Water colliders are collected as not walkable; only the sunk copies go into the
            // build.
            NavMeshBuilder.CollectSources(bounds, pathfinding.m_waterLayers.value, NavMeshCollectGeometry.PhysicsColliders, NotWalkableArea, markups, water);
            // The translation is applied after each source's own transform, so the shift is
            // straight down in world space.
            var sink = Matrix4x4.Translate(Vector3.down * WadeDepth);
            foreach (var source in water)
            {
                var sunk = source;
                sunk.transform = sink * source.transform;
                sources.Add(sunk);
            }

            // The first build of a tile makes its data, placed at the tile centre.
            if (tile.m_data == null)
            {
                tile.m_data = new NavMeshData();
                tile.m_data.position = tile.m_center;
            }
            // The operation and the tile are stored on Pathfinding's own fields.
            pathfinding.m_buildOperation = NavMeshBuilder.UpdateNavMeshDataAsync(tile.m_data, settings.m_build, sources, localBounds);
            pathfinding.m_buildTile = tile;

            ++TilesBuilt;
            BuildMilliseconds += (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency;
            // The number of colliders collected before any were dropped or added.
            LastSources = collected;
            LastDropped = dropped;
            LastBlocked = blocked;
            LastPortals = portals;
            LastSteep = steep;
            LastWater = water.Count;
        }

        // Terrain steeper than SteepFromDegrees, where no piece stands on it, is given the costly steep area.
        private static int AddSteepGround(List<NavMeshBuildSource> sources, Vector3 centre, float size)
        {
            // Also set on the global area costs once, so queries made without Filter pay the same.
            if (!_steepCostSet)
            {
                NavMesh.SetAreaCost(SteepArea, SteepAreaCost);
                NavMesh.SetAreaCost(OffRoadArea, OffRoadCost);
                _steepCostSet = true;
            }
            // With a 64 m tile there are 64 cells and 65 corners a side, which makes 4225 heights.
            int cells = Mathf.CeilToInt(size / SteepCell);
            int corners = cells + 1;
            if (_steepHeights == null || _steepHeights.Length < corners * corners)
            {
                _steepHeights = new float[corners * corners];
                _steepKnown = new bool[corners * corners];
            }
            if (_steepHere == null || _steepHere.Length < cells * cells)
                _steepHere = new bool[cells * cells];
            // Only the part this tile uses is cleared, since AddOffRoad reads it afterwards.
            Array.Clear(_steepHere, 0, cells * cells);

            float left = centre.x - size * 0.5f;
            float bottom = centre.z - size * 0.5f;
            for (int row = 0; row < corners; ++row)
                for (int col = 0; col < corners; ++col)
                {
                    int at = row * corners + col;
                    // GetHeight answers false where there is no heightmap; a cell touching such a
                    // corner is skipped.
                    _steepKnown[at] = Heightmap.GetHeight(new Vector3(left + col * SteepCell, 0f, bottom + row * SteepCell), out _steepHeights[at]);
                }

            float limit = Mathf.Tan(SteepFromDegrees * Mathf.Deg2Rad);
            int steep = 0;
            for (int row = 0; row < cells; ++row)
                for (int col = 0; col < cells; ++col)
                {
                    int sw = row * corners + col;
                    int se = sw + 1;
                    int nw = sw + corners;
                    int ne = nw + 1;
                    if (!_steepKnown[sw] || !_steepKnown[se] || !_steepKnown[nw] || !_steepKnown[ne])
                        continue;
                    // Rise per metre east and north, averaged over two edges: with sw 0, se 0.6,
                    // nw 0, ne 0.6, dx is 0.6 and dz is 0; 0.36 is over 0.26, so the cell is
                    // steep.
                    float dx = (_steepHeights[se] + _steepHeights[ne] - (_steepHeights[sw] + _steepHeights[nw])) / 2f;
                    float dz = (_steepHeights[nw] + _steepHeights[ne] - (_steepHeights[sw] + _steepHeights[se])) / 2f;
                    if (dx * dx + dz * dz < limit * limit)
                        continue;
                    float height = (_steepHeights[sw] + _steepHeights[se] + _steepHeights[nw] + _steepHeights[ne]) * 0.25f;
                    var middle = new Vector3(left + (col + 0.5f) * SteepCell, height, bottom + (row + 0.5f) * SteepCell);
                    if (_pieceMask == 0)
                        _pieceMask = LayerMask.GetMask("piece");
                    // A cell with a piece anywhere in its 1 × 2.4 × 1 m box is not marked, so
                    // built-over slopes keep their normal cost.
                    if (Physics.CheckBox(middle, new Vector3(0.5f, SteepBoxHeight * 0.5f, 0.5f), Quaternion.identity, _pieceMask, QueryTriggerInteraction.Ignore))
                        continue;
                    var box = default(NavMeshBuildSource);
                    box.shape = NavMeshBuildSourceShape.ModifierBox;
                    box.transform = Matrix4x4.Translate(middle);
                    box.size = new Vector3(SteepCell, SteepBoxHeight, SteepCell);
                    box.area = SteepArea;
                    sources.Add(box);
                    _steepHere[row * cells + col] = true;
                    ++steep;
                }

            // Runs after the steep cells are marked, since it skips them.
            LastOffRoad = AddOffRoad(sources, left, bottom, cells, corners);
            return steep;
        }

        // Runs of terrain that is neither steep, paved nor cultivated, with no piece on it, are given the off-road area.
        private static int AddOffRoad(List<NavMeshBuildSource> sources, float left, float bottom, int cells, int corners)
        {
            // Each grid row is scanned west to east for runs of off-road cells, and each run
            // becomes one box.
            int runs = 0;
            Heightmap heightmap = null;
            if (_pieceMask == 0)
                _pieceMask = LayerMask.GetMask("piece");
            for (int row = 0; row < cells; ++row)
            {
                int start = -1;
                float low = 0f, high = 0f;
                // Runs to col == cells so a run still open at the row's end is closed there.
                for (int col = 0; col <= cells; ++col)
                {
                    bool offRoad = false;
                    float height = 0f;
                    if (col < cells && !_steepHere[row * cells + col])
                    {
                        int sw = row * corners + col;
                        int se = sw + 1;
                        int nw = sw + corners;
                        int ne = nw + 1;
                        if (_steepKnown[sw] && _steepKnown[se] && _steepKnown[nw] && _steepKnown[ne])
                        {
                            height = (_steepHeights[sw] + _steepHeights[se] + _steepHeights[nw] + _steepHeights[ne]) * 0.25f;
                            var middle = new Vector3(left + (col + 0.5f) * SteepCell, height, bottom + (row + 0.5f) * SteepCell);
                            // The heightmap is looked up again only when the cell leaves the one
                            // last found.
                            if (heightmap == null || !heightmap.IsPointInside(middle, 0f))
                                heightmap = Heightmap.FindHeightmap(middle);
                            Color paint = heightmap != null ? heightmap.GetPaintMask(middle) : Color.black;
                            // A cell whose paint mask has red or blue over half, or that has a
                            // piece in its box, is not off-road.
                            offRoad = !(paint.r > 0.5f || paint.b > 0.5f) && !Physics.CheckBox(middle, new Vector3(0.5f, SteepBoxHeight * 0.5f, 0.5f), Quaternion.identity, _pieceMask, QueryTriggerInteraction.Ignore);
                        }
                    }
                    if (offRoad)
                    {
                        if (start < 0)
                        {
                            start = col;
                            low = height;
                            high = height;
                        }
                        else
                        {
                            low = Mathf.Min(low, height);
                            high = Mathf.Max(high, height);
                        }
                        // A run grows while it is under 15 cells past its start and spans under 1
                        // m of height; at col = start + 15 it closes with 16 cells.
                        if (col - start < 15 && high - low < 1f)
                            continue;
                    }
                    if (start >= 0)
                    {
                        // When the run closes on an off-road cell that cell is included; when it
                        // closes on any other cell the run ends before it.
                        float length = ((offRoad ? col + 1 : col) - start) * SteepCell;
                        var box = default(NavMeshBuildSource);
                        box.shape = NavMeshBuildSourceShape.ModifierBox;
                        box.transform = Matrix4x4.Translate(new Vector3(left + start * SteepCell + length * 0.5f, (low + high) * 0.5f, bottom + (row + 0.5f) * SteepCell));
                        // The box's height grows by the run's height span so it covers both its
                        // lowest and highest cells.
                        box.size = new Vector3(length, SteepBoxHeight + (high - low), SteepCell);
                        box.area = OffRoadArea;
                        sources.Add(box);
                        ++runs;
                        start = -1;
                    }
                }
            }
            return runs;
        }

        /// <summary>
        /// Cached by collider instance id; door parts and piece names decide, and a name is matched
        /// as a substring, case-insensitive.
        /// </summary>
        private static byte Classify(Collider collider)
        {
            int id = collider.GetInstanceID();
            byte kind;
            if (Kinds.TryGetValue(id, out kind))
                return kind;

            kind = KindKeep;
            var door = DoorKind.Of(collider);
            if (door != null)
            {
                // Only the leaf-like parts of a door without a key are dropped; a keyed door's
                // parts stay solid.
                if (Passable(door) && LeafLike(collider))
                    kind = KindDrop;
            }
            else
            {
                var piece = collider.GetComponentInParent<Piece>();
                if (piece != null)
                {
                    string name = piece.gameObject.name;
                    // A piece with stair, ladder or floor in its name is kept walkable, even if it
                    // is furniture or has roof in its name.
                    bool walkedOn = name.IndexOf("stair", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("ladder", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("floor", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!walkedOn && name.IndexOf("roof", StringComparison.OrdinalIgnoreCase) >= 0)
                        kind = KindBlock;
                    else if (!walkedOn && StoodAtNotOn(piece))
                        kind = KindBlockIfTall;
                }
            }
            Kinds[id] = kind;
            return kind;
        }

        /// <summary>
        /// A solid collider at least 0.75 m tall and 0.6 m wide on one horizontal axis of its world
        /// bounds.
        /// </summary>
        internal static bool LeafLike(Collider collider)
        {
            var size = collider.bounds.size;
            return !collider.isTrigger && size.y >= 0.75f && Mathf.Max(size.x, size.z) >= 0.6f;
        }

        /// <summary>
        /// Furniture or crafting category, or a container, crafting station or bed on the piece
        /// itself.
        /// </summary>
        private static bool StoodAtNotOn(Piece piece)
        {
            return piece.m_category == Piece.PieceCategory.Furniture || piece.m_category == Piece.PieceCategory.Crafting || piece.GetComponent<Container>() != null || piece.GetComponent<CraftingStation>() != null || piece.GetComponent<Bed>() != null;
        }

        // ---- closed places ------------------------------------------------------------------------------------------------

        private static string PinchFile()
        {
            // No file without a world, and none for an empty world name.
            if (ZNet.instance == null)
                return null;
            string world = ZNet.instance.GetWorldName();
            if (string.IsNullOrEmpty(world))
                return null;
            // Characters a file name cannot hold become underscores, giving one file per world in
            // BepInEx's cache folder.
            foreach (char bad in Path.GetInvalidFileNameChars())
                world = world.Replace(bad, '_');
            return Path.Combine(BepInEx.Paths.CachePath, "Innangard", "closed-places-" + world + ".txt");
        }

        private static void LoadLastingPinches()
        {
            // Marked as loaded before reading, so a read that fails is not tried again.
            if (_pinchesLoaded || ZNet.instance == null)
                return;
            _pinchesLoaded = true;
            // No lasting pinch is audited for AuditHeldOffAfterLoad seconds after loading.
            _noAuditBefore = Time.time + AuditHeldOffAfterLoad;
            try
            {
                string file = PinchFile();
                if (file == null || !File.Exists(file))
                    return;
                var culture = CultureInfo.InvariantCulture;
                int loaded = 0;
                foreach (string line in File.ReadAllLines(file))
                {
                    // Each line is x;y;z;pieces in the invariant culture; short or unparsable
                    // lines are skipped, and at 256 pinches no more are added.
                    string[] fields = line.Split(';');
                    float x, y, z;
                    int pieces;
                    if (fields.Length >= 4 && Pinches.Count < MostPinches && float.TryParse(fields[0], NumberStyles.Float, culture, out x) && float.TryParse(fields[1], NumberStyles.Float, culture, out y) && float.TryParse(fields[2], NumberStyles.Float, culture, out z) && int.TryParse(fields[3], NumberStyles.Integer, culture, out pieces))
                    {
                        // A loaded place gets a fresh six hours from now.
                        Pinches.Add(new Pinch { At = new Vector3(x, y, z), Until = Time.time + LastingPinchKeptFor, Lasting = true, PiecesThen = pieces });
                        ++loaded;
                    }
                }
                if (loaded > 0)
                    Diagnostics.Log($"Innangard[navmesh]: {loaded} place(s) that held a body in an earlier session are closed from the start");
            }
            catch (Exception e)
            {
                Diagnostics.Log("Innangard[navmesh]: could not read the closed places kept from earlier sessions - " + e.Message);
            }
        }

        /// <summary>
        /// Rewrites the whole file from the lasting pinches, positions to two decimals; with none
        /// left the file is written empty.
        /// </summary>
        private static void SaveLastingPinches()
        {
            try
            {
                string file = PinchFile();
                if (file == null)
                    return;
                var culture = CultureInfo.InvariantCulture;
                var lines = new List<string>();
                foreach (var pinch in Pinches)
                    if (pinch.Lasting)
                        lines.Add(pinch.At.x.ToString("0.00", culture) + ";" + pinch.At.y.ToString("0.00", culture) + ";" + pinch.At.z.ToString("0.00", culture) + ";" + pinch.PiecesThen.ToString(culture));
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllLines(file, lines.ToArray());
            }
            catch (Exception e)
            {
                Diagnostics.Log("Innangard[navmesh]: could not write the closed places down - " + e.Message);
            }
        }

        /// <summary>
        /// Counts pieces within 4 m horizontally and 4 m vertically of the point.
        /// </summary>
        private static int PiecesAround(Vector3 at)
        {
            int count = 0;
            var pieces = Piece.s_allPieces;
            for (int i = 0; i < pieces.Count; ++i)
            {
                var piece = pieces[i];
                if (piece != null && Utils.DistanceXZ(piece.transform.position, at) <= PinchNeighbourhood && Mathf.Abs(piece.transform.position.y - at.y) <= PinchNeighbourhood)
                    ++count;
            }
            return count;
        }

        // One lasting place a pass, and only near a resident: opened again once what is built round it has changed.
        private static void AuditPinches()
        {
            LoadLastingPinches();
            if (Pinches.Count == 0 || Time.time < _noAuditBefore)
                return;
            // Moves on by one before reading, wrapping at the count: with three pinches the index
            // runs 1, 2, 0.
            _pinchAudit = (_pinchAudit + 1) % Pinches.Count;
            var pinch = Pinches[_pinchAudit];
            // A timed pinch is left for its own expiry, and the pass ends there.
            if (!pinch.Lasting)
                return;

            bool near = false;
            for (int i = 0; i < Residents.Count && !near; ++i)
                near = Utils.DistanceXZ(Residents[i], pinch.At) <= 24f;
            if (!near)
                return;

            int pieces = PiecesAround(pinch.At);
            // Only the count is compared, so one piece removed and another added nearby leaves the
            // place closed.
            if (pieces == pinch.PiecesThen)
                return;

            Diagnostics.Log($"Innangard[navmesh]: the closed place at {pinch.At.x:0.0},{pinch.At.y:0.0},{pinch.At.z:0.0} is opened again - " + $"{pieces} piece(s) round it where there were {pinch.PiecesThen}");
            // Removed and saved first; the tile's build time is then set far in the past, the mark
            // this file uses to have a tile built again.
            Pinches.RemoveAt(_pinchAudit);
            SaveLastingPinches();

            var pathfinding = Pathfinding.instance;
            Pathfinding.NavMeshTile tile;
            if (pathfinding != null && pathfinding.m_tiles.TryGetValue(pathfinding.GetTile(pinch.At, Agent), out tile))
                tile.m_buildTime = -1000f;
        }

        // Whether somebody else was held in the same spot in the last ten minutes.
        internal static bool HeldHereBefore(Vector3 here, int who)
        {
            // Walks backwards so removing old entries does not skip any; a match counts only for a
            // different caller within 1 m across and 1.5 m up or down.
            bool before = false;
            for (int i = Held.Count - 1; i >= 0; --i)
            {
                if (Time.time - Held[i].Item2 > 600f)
                    Held.RemoveAt(i);
                else if (Held[i].Item3 != who && Utils.DistanceXZ(Held[i].Item1, here) < 1f && Mathf.Abs(Held[i].Item1.y - here.y) < 1.5f)
                    before = true;
            }
            // This call is recorded whatever the answer, dropping the oldest entry once 64 are
            // held.
            if (Held.Count >= 64)
                Held.RemoveAt(0);
            Held.Add(new System.ValueTuple<Vector3, float, int>(here, Time.time, who));
            return before;
        }

        /// <summary>
        /// True within a gate's half width plus 1.6 m horizontally and 2.5 m vertically of its
        /// centre.
        /// </summary>
        private static bool BesideADoor(Vector3 at)
        {
            foreach (var pair in Gates)
            {
                var centre = pair.Value.Centre;
                if (Utils.DistanceXZ(centre, at) <= pair.Value.HalfWidth + 1.6f && Mathf.Abs(centre.y - at.y) <= 2.5f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when a new place is added; a place near an existing one renews that
        /// one and returns false without asking for a rebuild.
        /// </summary>
        internal static bool NotePinch(Vector3 at, bool heldABody = false)
        {
            // A body held beside a door gives only a timed pinch.
            bool lasting = heldABody && !BesideADoor(at);
            var pathfinding = Pathfinding.instance;
            if (pathfinding == null || !Ready)
                return false;

            // Expired pinches are pruned before the match, so a stale one is not renewed.
            for (int i = Pinches.Count - 1; i >= 0; --i)
                if (Time.time > Pinches[i].Until)
                    Pinches.RemoveAt(i);

            foreach (var pinch in Pinches)
            {
                // Within 0.4 m across and 1.5 m up or down counts as the same place.
                if (Utils.DistanceXZ(pinch.At, at) < 0.4f && Mathf.Abs(pinch.At.y - at.y) < 1.5f)
                {
                    if (lasting && !pinch.Lasting)
                    {
                        pinch.Lasting = true;
                        pinch.PiecesThen = PiecesAround(pinch.At);
                        SaveLastingPinches();
                    }
                    // Only ever lengthens: Until becomes the later of the old time and now plus
                    // the kept-for time.
                    pinch.Until = Mathf.Max(pinch.Until, Time.time + (pinch.Lasting ? LastingPinchKeptFor : PinchKeptFor));
                    return false;
                }
            }

            // The window restarts once more than 60 s have passed since it began.
            if (Time.time - _pinchWindowAt > 60f)
            {
                _pinchWindowAt = Time.time;
                _pinchesThisWindow = 0;
            }
            if (!lasting)
            {
                if (_pinchesThisWindow >= MostPinchesAMinute)
                    return false;
                ++_pinchesThisWindow;
            }

            // At 256 the oldest pinch goes, even a lasting one.
            if (Pinches.Count >= MostPinches)
                Pinches.RemoveAt(0);
            Pinches.Add(new Pinch { At = at, Until = Time.time + (lasting ? LastingPinchKeptFor : PinchKeptFor), Lasting = lasting, PiecesThen = lasting ? PiecesAround(at) : 0 });
            ++PinchesNoted;

            if (lasting)
            {
                SaveLastingPinches();
                Diagnostics.Log($"Innangard[navmesh]: the place at {at.x:0.0},{at.y:0.0},{at.z:0.0} held a body twice; closed in the mesh until " + $"what is built round it changes ({Pinches[Pinches.Count - 1].PiecesThen} piece(s) within {PinchNeighbourhood:0}m)");
            }

            Pathfinding.NavMeshTile tile;
            // The tile under the new place is marked to be built again; its signature has changed,
            // so the build is not skipped.
            if (pathfinding.m_tiles.TryGetValue(pathfinding.GetTile(at, Agent), out tile))
                tile.m_buildTime = -1000f;
            return true;
        }

        // ---- a body swept along a route -----------------------------------------------------------------------------------

        private static float TrueGround(Vector3 point)
        {
            // Looks from 0.6 m above down 1.5 m, so ground up to 0.9 m below counts; characters
            // are ignored, and with no hit the point's own height is kept.
            int hits = Physics.RaycastNonAlloc(point + Vector3.up * WadeDepth, Vector3.down, GroundHits, 1.5f, _groundMask, QueryTriggerInteraction.Ignore);
            float top = float.MinValue;
            for (int i = 0; i < hits; ++i)
            {
                var collider = GroundHits[i].collider;
                if (collider == null || collider.GetComponentInParent<Character>() != null)
                    continue;
                top = Mathf.Max(top, GroundHits[i].point.y);
            }
            return top > float.MinValue ? top : point.y;
        }

        // Whether a resident's body fits along the first legs of a route, up to reach metres of it.
        internal static bool SweepFits(Vector3 from, List<Vector3> points, int legs, Transform self, float reach, out Vector3 pinchAt, out Collider blocker, out int blockedLeg)
        {
            // A route that fits reports its start as pinchAt, a null blocker and leg -1.
            pinchAt = from;
            blocker = null;
            blockedLeg = -1;
            // The masks are set on first use, and TrueGround relies on them after this.
            if (_sweepMask == 0)
            {
                _sweepMask = LayerMask.GetMask("Default", "static_solid", "piece", "blocker", "vehicle");
                _groundMask = _sweepMask | LayerMask.GetMask("terrain");
            }
            var filter = Filter;
            Vector3 at = from;
            float walked = 0f;

            StartsIn.Clear();
            // Whatever a 0.55 m capsule from 0.1 m to 1.6 m touches at the start is recorded, so
            // it does not count while the body is within LeavingReach of the start.
            int overlaps = Physics.OverlapCapsuleNonAlloc(from + Vector3.up * 0.1f, from + Vector3.up * 1.6f, 0.55f, SweepOverlaps, _sweepMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < overlaps; ++i)
                StartsIn.Add(SweepOverlaps[i]);

            // Reach is checked before each leg, so the last leg swept can run past it.
            for (int leg = 0; leg < legs && leg < points.Count && walked < reach; ++leg)
            {
                Vector3 next = points[leg];
                float length = Vector3.Distance(at, next);
                // About one step per metre: a 2.5 m leg gives three steps of about 0.83 m.
                int steps = Mathf.Max(1, Mathf.CeilToInt(length));
                Vector3 last = at;
                for (int step = 1; step <= steps; ++step)
                {
                    Vector3 point = Vector3.Lerp(at, next, (float)step / steps);
                    NavMeshHit hit;
                    // A point between corners takes the mesh height when the mesh lies within 0.15
                    // m across; the corner itself keeps its own height.
                    if (step < steps && NavMesh.SamplePosition(point, out hit, 1.2f, filter) && Utils.DistanceXZ(hit.position, point) < 0.15f)
                        point.y = hit.position.y;
                    // Uses the distance walked at the start of the step.
                    _nearStart = walked + length * (step - 1) / steps < LeavingReach;
                    // Only the first step of the first leg stands at the start.
                    bool standing = leg == 0 && step == 1;
                    // Squeezed is tried only once the capsule has passed; either way the first
                    // failure names the blocker and the place.
                    if (!PieceFits(last, point, self, standing, out blocker, out pinchAt) || Squeezed(last, point, self, standing, out blocker, out pinchAt))
                    {
                        blockedLeg = leg;
                        return false;
                    }
                    last = point;
                }
                walked += length;
                at = next;
            }
            return true;
        }

        /// <summary>
        /// Both points are moved to the real ground under them before the body is cast from p to q.
        /// </summary>
        private static bool PieceFits(Vector3 p, Vector3 q, Transform self, bool standingAtStart, out Collider blocker, out Vector3 at)
        {
            blocker = null;
            at = p;
            p.y = TrueGround(p);
            q.y = TrueGround(q);
            Vector3 feet = Vector3.up * 0.65f;
            Vector3 head = Vector3.up * 1.53f;

            if (!standingAtStart)
            {
                // A body already standing in something solid at p fails at once, with p as the
                // place.
                int overlaps = Physics.OverlapCapsuleNonAlloc(p + feet, p + head, SweepRadius, SweepOverlaps, _sweepMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < overlaps; ++i)
                    if (Solid(SweepOverlaps[i], self))
                    {
                        blocker = SweepOverlaps[i];
                        return false;
                    }
            }

            Vector3 along = q - p;
            float length = along.magnitude;
            if (length < 0.01f)
                return true;
            Vector3 direction = along / length;
            // Of all solid hits the nearest wins, and the place is how far along the cast it was
            // met.
            int hits = Physics.CapsuleCastNonAlloc(p + feet, p + head, SweepRadius, direction, SweepHits, length, _sweepMask, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            for (int i = 0; i < hits; ++i)
            {
                var hit = SweepHits[i];
                // At the very start, touching contacts at zero distance are not counted.
                if (standingAtStart && hit.distance < 0.01f)
                    continue;
                if (hit.distance < nearest && Solid(hit.collider, self))
                {
                    nearest = hit.distance;
                    blocker = hit.collider;
                    at = p + direction * hit.distance;
                }
            }
            return blocker == null;
        }

        // Whether the gap either side of the way from p to q is narrower than a body.
        private static bool Squeezed(Vector3 p, Vector3 q, Transform self, bool standingAtStart, out Collider blocker, out Vector3 at)
        {
            blocker = null;
            at = p;
            Vector3 along = q - p;
            // Flat only, and a leg under 5 cm is never squeezed.
            along.y = 0f;
            float length = along.magnitude;
            if (length < 0.05f)
                return false;
            Vector3 forward = along / length;
            // side is the right-hand perpendicular in the horizontal plane.
            var side = new Vector3(forward.z, 0f, -forward.x);
            // Feels every 0.34 m or less, both ends included; standing at the start skips p.
            int steps = Mathf.Max(1, Mathf.CeilToInt(length / 0.34f));
            for (int step = standingAtStart ? 1 : 0; step <= steps; ++step)
            {
                Vector3 point = Vector3.Lerp(p, q, (float)step / steps);
                foreach (float height in FeelerHeights)
                {
                    Vector3 feeler = point + Vector3.up * height;
                    float right, left;
                    Collider metRight, metLeft;
                    // Both sides must meet something within FeelerReach, and their clearances must
                    // add up to less than BodyWidth: walls 0.4 m off on each side give 0.8, which
                    // is squeezed.
                    if (Feel(feeler, side, self, out right, out metRight) && Feel(feeler, -side, self, out left, out metLeft) && right + left < BodyWidth)
                    {
                        // The nearer side is blamed.
                        blocker = right <= left ? metRight : metLeft;
                        at = point;
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool Feel(Vector3 from, Vector3 towards, Transform self, out float clearance, out Collider met)
        {
            clearance = float.MaxValue;
            met = null;
            int hits = Physics.SphereCastNonAlloc(from, FeelerRadius, towards, SweepHits, FeelerReach, _sweepMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; ++i)
            {
                var hit = SweepHits[i];
                // Hits at the cast's start, non-solid colliders and door parts are skipped, so a
                // door never narrows a gap.
                if (hit.distance <= 0.001f || !Solid(hit.collider, self) || hit.collider.GetComponentInParent<Door>() != null)
                    continue;
                // Adds the feeler's radius, so clearance runs from the feeler's centre line to the
                // surface.
                float distance = hit.distance + FeelerRadius;
                if (distance < clearance)
                {
                    clearance = distance;
                    met = hit.collider;
                }
            }
            return met != null;
        }

        private static bool Solid(Collider collider, Transform self)
        {
            // Solid means not a trigger, not part of self, not something the body started in while
            // near the start, and not part of a character or of terrain.
            return collider != null && !collider.isTrigger && (self == null || !collider.transform.IsChildOf(self)) && (!_nearStart || !StartsIn.Contains(collider)) && collider.GetComponentInParent<Character>() == null && collider.GetComponentInParent<Heightmap>() == null;
        }

        // ---- the way out: gates --------------------------------------------------------------------------------------------

        private static void ForgetGates()
        {
            // Climb links go even when there are no gates.
            foreach (var climb in Climbs.Values)
                Unlink(climb);
            Climbs.Clear();
            ClimbRetryAt.Clear();
            ClimbMisses.Clear();

            if (Gates.Count == 0)
                return;
            foreach (var gate in Gates.Values)
                Unlink(gate);
            Gates.Clear();
        }
        private static bool NearAResident(Vector3 point)
        {
            for (int i = 0; i < Residents.Count; ++i)
                if (Utils.DistanceXZ(Residents[i], point) <= GateRange)
                    return true;
            return false;
        }
        /// <summary>
        /// Removes the link only while Unity still thinks it valid, and clears Linked either way.
        /// </summary>
        private static void Unlink(Gate gate)
        {
            if (gate != null && gate.Linked)
            {
                if (NavMesh.IsLinkValid(gate.Link))
                    NavMesh.RemoveLink(gate.Link);
                gate.Linked = false;
            }
        }

        // A door that needs a key is one a resident cannot open.
        internal static bool Passable(Door door)
        {
            return door != null && door.m_keyItem == null;
        }
        /// <summary>
        /// The door must be active and enabled and have a valid network view with a ZDO.
        /// </summary>
        private static bool Live(Door door)
        {
            return door != null && door.isActiveAndEnabled && door.m_nview != null && door.m_nview.IsValid() && door.m_nview.GetZDO() != null;
        }
        /// <summary>
        /// Reads the door's synced state directly, so the door must already pass Live; a state of 0
        /// counts as shut.
        /// </summary>
        private static bool Shut(Door door)
        {
            return door.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) == 0;
        }

        internal static void Tick()
        {
            // Everything below runs at most once a second.
            if (Time.time < _nextSweep) return;
            _nextSweep = Time.time + 1f;

            // Without the mesh or the scene, every link is taken down.
            if (!Ready || ZNetScene.instance == null) { ForgetGates(); return; }
            Residents.Clear();
            foreach (var resident in SettlerController.Instances)
                if (resident != null && resident.IsValidSettler)
                    Residents.Add(resident.Position);
            // With no resident about, every link is taken down too.
            if (Residents.Count == 0) { ForgetGates(); return; }

            // keep the tiles round every resident alive, once every five seconds
            if (Time.time >= _nextKeep)
            {
                // Ready has already confirmed Pathfinding exists; every resident's area is poked
                // every five seconds.
                _nextKeep = Time.time + 5f;
                var pf0 = Pathfinding.instance;
                for (int i = 0; i < Residents.Count; ++i)
                    pf0.PokeArea(Residents[i], Agent);
            }

            using (Perf.Measure("navmesh.tick/doors")) SweepDoors();
            // One pinch is looked at per pass.
            AuditPinches();

            // Ladders are swept every five seconds.
            if (Time.time >= _nextClimbSweep)
            {
                _nextClimbSweep = Time.time + 5f;
                using (Perf.Measure("navmesh.tick/ladders")) SweepLadders();
            }

            if (Diagnostics.Enabled && Time.time >= _nextCensus)
            {
                // The census line is written every 30 s while diagnostics are on.
                _nextCensus = Time.time + 30f;
                int built;
                var tiles = TileCount(out built);

                Diagnostics.Log($"Innangard[navmesh]: {built}/{tiles} tile(s) built, {LinkedGateCount}/{Gates.Count} door(s) and {Climbs.Count} ladder(s) bridged; " + $"last tile from {LastSources} collider(s): {LastDropped} door part(s) left out, {LastBlocked} roof, furniture or cart part(s) closed, " + $"{LastPortals} portal(s), {LastWater} water surface(s), {LastSteep} steep cell(s), {LastOffRoad} off-road run(s); " + $"asked {Asked}, answered {Answered} (no path {NoPath}, ended short {EndsShort}, started off the mesh {StartsOff}), " + $"{AskMilliseconds:0.0}ms in all; {Pinches.Count} place(s) too narrow for a body closed; " + $"{TilesBuilt} tile build(s), {TilesSkipped} skipped unchanged, {BuildMilliseconds:0.0}ms");
            }
        }

        // Bridges every door a resident could go through and takes the link down once it is not worth having.
        private static void SweepDoors()
        {
            // A gate whose door is gone or whose door has no resident near is unlinked and
            // forgotten first.
            Expired.Clear();
            foreach (var pair in Gates)
            {
                var gate = pair.Value;
                if (!Live(gate.Door) || !NearAResident(gate.Door.transform.position))
                    Expired.Add(pair.Key);
            }
            foreach (var id in Expired)
            {
                Unlink(Gates[id]);
                Gates.Remove(id);
            }

            foreach (var door in SceneObjectCache.Get<Door>(1f))
            {
                // Keyed doors and doors far from every resident are never bridged.
                if (!Live(door) || !Passable(door) || !NearAResident(door.transform.position))
                    continue;
                // GateOf may measure the gate again and unlink it when the door has moved or been
                // re-measured.
                var gate = GateOf(door);
                if (gate == null)
                    continue;

                if (gate.Linked && Time.time >= gate.CheckAt)
                {
                    // the ends must still be on the mesh where they were
                    gate.CheckAt = Time.time + 30f;
                    Vector3 a = gate.A, b = gate.B;
                    // An end that no longer snaps, or snaps more than 0.3 m from where it was,
                    // unlinks the gate; it is linked again once RetryAt has passed.
                    if (!Snap(ref a) || !Snap(ref b) || Vector3.Distance(a, gate.A) > 0.3f || Vector3.Distance(b, gate.B) > 0.3f)
                        Unlink(gate);
                }
                if (!gate.Linked && Time.time >= gate.RetryAt)
                    TryLink(gate);
            }
        }

        /// <summary>
        /// Returns null for a dead or keyed door; otherwise the door's gate, created on first
        /// sight.
        /// </summary>
        internal static Gate GateOf(Door door)
        {
            if (!Live(door) || !Passable(door))
                return null;
            int id = door.gameObject.GetInstanceID();
            bool shut = Shut(door);
            Gate gate;
            if (Gates.TryGetValue(id, out gate))
            {
                // Kept as it is when the door has moved under 0.35 m, unless the gate is rough,
                // the door shut and RemeasureAt due.
                if (Vector3.Distance(gate.Anchor, door.transform.position) <= 0.35f && (!(gate.Rough && shut) || Time.time < gate.RemeasureAt))
                    return gate;
                // The old link belongs to the old measurement, so it goes before measuring again.
                Unlink(gate);
            }
            else
            {
                gate = new Gate { Door = door };
                Gates[id] = gate;
            }
            Measure(gate, door, shut);
            return gate;
        }

        // Measures the opening off the shut leaf; a leaf that is swinging, or a door that is open, gives only the frame.
        private static void Measure(Gate gate, Door door, bool shut)
        {
            gate.Anchor = door.transform.position;
            // A new measurement clears the backoff, so a link is tried on the next sweep.
            gate.RetryAt = 0f;
            gate.Misses = 0;
            Vector3 through = door.transform.forward;
            // An open door gives no leaf, so its gate is rough.
            BoxCollider leaf = shut ? SettlerAI.LargestDoorLeaf(door) : null;
            bool swinging = false;
            if (leaf != null)
            {
                Quaternion pose = leaf.transform.rotation;
                // First sight counts as a move, since LeafSeenAt starts at 0: a new gate begins
                // rough and is measured again after 1 s.
                bool moved = gate.LeafSeenAt <= 0f || Quaternion.Angle(pose, gate.LeafPose) > 0.5f;
                if (moved)
                {
                    gate.LeafPose = pose;
                    gate.LeafSeenAt = Time.time;
                }
                // The leaf counts as swinging until its pose has held for 0.75 s.
                if (moved || Time.time - gate.LeafSeenAt < 0.75f)
                {
                    leaf = null;
                    swinging = true;
                }
            }
            if (leaf != null)
            {
                float across = SettlerAI.WorldExtent(leaf, Vector3.right, leaf.size.x);
                float deep = SettlerAI.WorldExtent(leaf, Vector3.forward, leaf.size.z);
                // Through follows the leaf's local axis with the smaller world extent, which runs
                // through the leaf's thickness.
                through = across <= deep ? leaf.transform.right : leaf.transform.forward;
            }
            through.y = 0f;
            // An axis that is nearly vertical falls back to world forward.
            if (through.sqrMagnitude < 0.01f)
                through = Vector3.forward;
            through.Normalize();
            var side = new Vector3(through.z, 0f, -through.x);
            gate.Through = through;
            gate.Rough = leaf == null;
            gate.RemeasureAt = Time.time + (swinging ? 1f : 10f);

            // The centre starts at the door's position, lowered to the bottom of its lowest
            // enabled solid collider.
            Vector3 centre = door.transform.position;
            float floor = centre.y;
            foreach (var collider in door.GetComponentsInChildren<Collider>())
                if (collider != null && !collider.isTrigger && collider.enabled)
                    floor = Mathf.Min(floor, collider.bounds.min.y);
            centre.y = floor;
            gate.Centre = centre;
            // A rough gate keeps a half width of 1 m and that centre.
            gate.HalfWidth = 1f;
            if (leaf == null)
                return;

            // Every leaf-like box adds its four horizontal corners across the opening and its
            // centre's depth along Through.
            float left = float.MaxValue, right = float.MinValue, bottom = float.MaxValue, depth = 0f;
            int leaves = 0;
            foreach (var box in door.GetComponentsInChildren<BoxCollider>())
            {
                if (box == null || box.isTrigger || !box.enabled)
                    continue;
                var bounds = box.bounds;
                if (!LeafLike(box))
                    continue;
                ++leaves;
                bottom = Mathf.Min(bottom, bounds.min.y);
                for (int corner = 0; corner < 4; ++corner)
                {
                    // Bits 0 and 1 of corner choose the minimum or maximum x and z of the bounds.
                    float offset = Vector3.Dot(new Vector3((corner & 1) == 0 ? bounds.min.x : bounds.max.x, 0f, (corner & 2) == 0 ? bounds.min.z : bounds.max.z) - gate.Anchor, side);
                    left = Mathf.Min(left, offset);
                    right = Mathf.Max(right, offset);
                }
                depth += Vector3.Dot(bounds.center - gate.Anchor, through);
            }
            if (leaves == 0)
            {
                gate.Rough = true;
                return;
            }
            Vector3 middle = gate.Anchor + side * ((left + right) * 0.5f) + through * (depth / leaves);
            middle.y = bottom;
            gate.Centre = middle;
            // Corners spanning −0.6 to 0.6 m give a half width of 0.6.
            gate.HalfWidth = Mathf.Clamp((right - left) * 0.5f, 0.5f, 3f);
        }

        // Links the mesh in front of the door to the mesh behind it, trying ever longer reaches and a little to either side.
        private static void TryLink(Gate gate)
        {
            // Up to twelve tries: each reach in turn with three sideways offsets.
            var side = new Vector3(gate.Through.z, 0f, -gate.Through.x);
            foreach (float reach in LinkReaches)
            {
                foreach (float sideways in LinkSideways)
                {
                    Vector3 middle = gate.Centre + side * sideways;
                    Vector3 front = middle + gate.Through * reach;
                    Vector3 back = middle - gate.Through * reach;
                    if (!SnapOnASlope(ref front) || !SnapOnASlope(ref back))
                        continue;
                    // Each end must land at least 0.3 m out on its own side, so a snap that pulls
                    // both ends to one side is refused.
                    if (Vector3.Dot(front - gate.Centre, gate.Through) < 0.3f || Vector3.Dot(back - gate.Centre, gate.Through) > -0.3f)
                        continue;
                    // Each end must also stay within 0.6 m of the line tried.
                    if (Mathf.Abs(Vector3.Dot(front - middle, side)) > 0.6f || Mathf.Abs(Vector3.Dot(back - middle, side)) > 0.6f)
                        continue;
                    NavMeshLinkInstance link = NavMesh.AddLink(new NavMeshLinkData
                    {
                        startPosition = front,
                        endPosition = back,
                        width = 0f,
                        costModifier = LinkCost,
                        bidirectional = true,
                        area = LinkArea,
                        agentTypeID = _agentTypeId
                    });
                    if (!NavMesh.IsLinkValid(link))
                        continue;
                    gate.Link = link;
                    gate.Linked = true;
                    gate.A = front;
                    gate.B = back;
                    gate.CheckAt = Time.time + 30f;
                    gate.Misses = 0;
                    return;
                }
            }
            // After all twelve fail, the retry waits 4 s per miss up to 60 s: 12 s after the third
            // miss, and 60 s from the fifteenth on.
            ++gate.Misses;
            gate.RetryAt = Time.time + Mathf.Min(4f * gate.Misses, 60f);
        }

        /// <summary>
        /// Samples at the point, 0.45 m below, 0.45 m above and 0.9 m below, taking the first hit
        /// within LinkSnap horizontally.
        /// </summary>
        private static bool SnapOnASlope(ref Vector3 point)
        {
            for (int i = 0; i < SlopeLooks.Length; ++i)
            {
                NavMeshHit hit;
                if (NavMesh.SamplePosition(point + Vector3.up * SlopeLooks[i], out hit, LinkSnap, Filter) && Utils.DistanceXZ(hit.position, point) <= LinkSnap)
                {
                    point = hit.position;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Snaps within LinkSnap with no further check; used for the 30 s end check and the
        /// diagnostics.
        /// </summary>
        private static bool Snap(ref Vector3 point)
        {
            NavMeshHit hit;
            if (!NavMesh.SamplePosition(point, out hit, LinkSnap, Filter))
                return false;
            point = hit.position; return true;
        }

        // ---- the way out: ladders -------------------------------------------------------------------------------------------

        // Links the foot of every ladder or climbing piece near a resident to its top; a stair built of several steps is
        // followed up to the highest of them.
        private static void SweepLadders()
        {
            // The list is refilled on every sweep.
            SettlerAI.CollectLadders(Ladders);
            LaddersSeen.Clear();

            for (int i = 0; i < Ladders.Count; ++i)
            {
                var ends = Ladders[i];
                var root = ends.Root;
                // A ladder with no root, or whose foot is far from every resident, is not recorded
                // as seen, so its climb is taken down below.
                if (root == null || !NearAResident(ends.Foot))
                    continue;

                int id = root.gameObject.GetInstanceID();
                LaddersSeen.Add(id);

                Climb climb;
                if (Climbs.TryGetValue(id, out climb))
                {
                    // Only the raw foot is compared: a climb stays while its foot has moved under
                    // 0.2 m.
                    if (Vector3.Distance(climb.RawFoot, ends.Foot) < 0.2f)
                        continue;
                    Unlink(climb);
                    Climbs.Remove(id);
                }

                float retryAt;
                if (ClimbRetryAt.TryGetValue(id, out retryAt) && Time.time < retryAt)
                    continue;

                Vector3 foot = ends.Foot, top = ends.Top;
                // The foot must snap within 1.5 m, or the ladder backs off.
                if (!SnapWide(ref foot)) { ClimbRetryAt[id] = Time.time + MissedClimb(id); continue; }

                Vector3 rawTop = ends.Top;
                bool atTop = SnapWide(ref top);
                // An unsnapped top is followed up through stacked steps, at most six flights: the
                // next step's foot within 1.6 m of the current top and its top at least 0.5 m
                // higher.
                for (int flight = 0; !atTop && flight < 6; ++flight)
                {
                    bool higher = false;
                    for (int j = 0; j < Ladders.Count; ++j)
                    {
                        var next = Ladders[j];
                        if (next.Step == null || next.Top.y <= rawTop.y + 0.5f || Vector3.Distance(next.Foot, rawTop) > 1.6f)
                            continue;
                        rawTop = next.Top;
                        top = rawTop;
                        higher = true;
                        break;
                    }
                    if (!higher)
                        break;
                    atTop = SnapWide(ref top);
                }
                // A climb under 0.8 m of rise is not linked.
                if (!atTop || Mathf.Abs(top.y - foot.y) < 0.8f) { ClimbRetryAt[id] = Time.time + MissedClimb(id); continue; }

                NavMeshLinkInstance link = NavMesh.AddLink(new NavMeshLinkData
                {
                    startPosition = foot,
                    endPosition = top,
                    width = 0f,
                    costModifier = ClimbCost,
                    bidirectional = true,
                    area = LinkArea,
                    agentTypeID = _agentTypeId
                });
                if (!NavMesh.IsLinkValid(link)) { ClimbRetryAt[id] = Time.time + MissedClimb(id); continue; }

                Climbs[id] = new Climb
                {
                    Ladder = ends.Ladder,
                    Step = ends.Step,
                    Foot = foot,
                    Top = top,
                    RawFoot = ends.Foot,
                    RawTop = rawTop,
                    Link = link
                };
            }

            Expired.Clear();
            // Climbs not seen on this sweep, or whose root has gone, are taken down.
            foreach (var pair in Climbs)
                if (!LaddersSeen.Contains(pair.Key) || pair.Value.Root == null)
                    Expired.Add(pair.Key);
            foreach (var id in Expired)
            {
                Unlink(Climbs[id]);
                Climbs.Remove(id);
            }

            // a town can build and tear down all day, and these live as long as the route map does
            if (ClimbRetryAt.Count > 256) { ClimbRetryAt.Clear(); ClimbMisses.Clear(); }
        }
        /// <summary>
        /// Counts misses per ladder: 6 s per miss, up to 60 s.
        /// </summary>
        private static float MissedClimb(int id)
        {
            int misses; ClimbMisses.TryGetValue(id, out misses); ClimbMisses[id] = ++misses;
            return Mathf.Min(6f * misses, 60f);
        }
        /// <summary>
        /// Removes the link only while Unity still thinks it valid.
        /// </summary>
        private static void Unlink(Climb climb)
        {
            if (climb != null && NavMesh.IsLinkValid(climb.Link))
                NavMesh.RemoveLink(climb.Link);
        }
        /// <summary>
        /// Snaps within 1.5 m with no horizontal check.
        /// </summary>
        private static bool SnapWide(ref Vector3 point)
        {
            NavMeshHit hit;
            if (!NavMesh.SamplePosition(point, out hit, 1.5f, Filter))
                return false;
            point = hit.position; return true;
        }

        // The first leg of a route that goes from one end of a climb to the other, and from which end.
        private static void FindClimb(Vector3 from, List<Vector3> points, out Climb found, out int foundLeg, out bool fromFoot)
        {
            // Legs that change height by less than 0.6 m are not looked at.
            found = null; foundLeg = -1; fromFoot = true;
            if (Climbs.Count == 0)
                return;

            Vector3 at = from;
            for (int i = 0; i < points.Count; ++i)
            {
                var point = points[i];
                if (Mathf.Abs(at.y - point.y) > 0.6f)
                    foreach (var pair in Climbs)
                    {
                        var climb = pair.Value;
                        // Each end of the leg must be within 0.4 m across and 0.7 m up or down of
                        // a climb's end; foot-first is tried before top-first.
                        bool footFirst = AtEnd(at, climb.Foot) && AtEnd(point, climb.Top);
                        bool topFirst = !footFirst && AtEnd(at, climb.Top) && AtEnd(point, climb.Foot);
                        // foundLeg is the index of the point the climbing leg ends at.
                        if (footFirst || topFirst) { found = climb; foundLeg = i; fromFoot = footFirst; return; }
                    }
                at = point;
            }
        }
        private static bool AtEnd(Vector3 point, Vector3 end)
        {
            return Utils.DistanceXZ(point, end) < 0.4f && Mathf.Abs(point.y - end.y) < 0.7f;
        }

        // ---- routes ---------------------------------------------------------------------------------------------------------

        private static bool CostedPath(Vector3 from, Vector3 to, List<Vector3> raw)
        {
            raw.Clear();
            var pathfinding = Pathfinding.instance;
            // Both ends' areas are poked so their tiles are kept or queued.
            pathfinding.PokeArea(from, Agent);
            pathfinding.PokeArea(to, Agent);
            var settings = pathfinding.GetSettings(Agent);
            // Both ends are moved onto the mesh through Valheim's snapping with this agent's
            // settings; a failure on either end means no path.
            if (!pathfinding.SnapToNavMesh(ref from, true, settings) || !pathfinding.SnapToNavMesh(ref to, true, settings))
                return false;
            // Only a complete path counts; a partial one is refused.
            if (!NavMesh.CalculatePath(from, to, Filter, Searched) || Searched.status != NavMeshPathStatus.PathComplete)
                return false;
            // The corners begin with the snapped start.
            raw.AddRange(Searched.corners);
            return true;
        }

        /// <summary>
        /// Same route, with the climb left out of the answer.
        /// </summary>
        internal static bool TryRoute(Vector3 from, Vector3 to, float endTolerance, float heightTolerance, List<Vector3> points, out Gate door, out int doorLeg)
        {
            Climb climb; int climbLeg; bool climbFromFoot;
            return TryRoute(from, to, endTolerance, heightTolerance, points, out door, out doorLeg, out climb, out climbLeg, out climbFromFoot);
        }

        // A route over the residents' mesh, with the first door or the first climb on it - whichever comes first.
        internal static bool TryRoute(Vector3 from, Vector3 to, float endTolerance, float heightTolerance, List<Vector3> points, out Gate door, out int doorLeg, out Climb climb, out int climbLeg, out bool climbFromFoot)
        {
            door = null;
            doorLeg = -1;
            climb = null;
            climbLeg = -1;
            climbFromFoot = true;
            points.Clear();
            if (!Ready)
                return false;

            // Asked is counted and time measured whether or not a route comes back.
            ++Asked;
            long started = Stopwatch.GetTimestamp();
            bool whole;
            using (AiPhases.Measure("navmesh.settler"))
            {
                whole = RouteCore(from, to, endTolerance, heightTolerance, points, out door, out doorLeg);
                if (whole)
                {
                    FindClimb(from, points, out climb, out climbLeg, out climbFromFoot);
                    // When both are found the one on the earlier leg is kept; on the same leg the
                    // climb wins.
                    if (climb != null && door != null && doorLeg >= climbLeg)
                    {
                        door = null;
                        doorLeg = -1;
                    }
                    else if (climb != null && door != null)
                    {
                        climb = null;
                        climbLeg = -1;
                    }
                }
            }
            AskMilliseconds += (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency;
            if (whole)
                ++Answered;
            return whole;
        }

        private static bool RouteCore(Vector3 from, Vector3 to, float endTolerance, float heightTolerance, List<Vector3> points, out Gate door, out int doorLeg)
        {
            door = null;
            doorLeg = -1;
            Raw.Clear();
            if (!CostedPath(from, to, Raw) || Raw.Count == 0)
            {
                ++NoPath;
                // Counts as warming up when either end's tile is not built yet.
                LastRefusalIsWarmUp = !TileBuilt(from) || !TileBuilt(to);
                LastRefusal = LastRefusalIsWarmUp ? "the mesh there is not built yet" : "no complete path";
                return false;
            }
            LastRefusalIsWarmUp = false;

            Vector3 start = Raw[0];
            // A path whose snapped start is over 1.5 m across or 2 m up or down from the caller is
            // refused.
            if (Utils.DistanceXZ(start, from) > 1.5f || Mathf.Abs(start.y - from.y) > 2f)
            {
                ++StartsOff;
                LastRefusal = $"starts off the mesh ({Utils.DistanceXZ(start, from):0.0}m across, {start.y - from.y:0.0}m up)";
                return false;
            }

            Vector3 end = Raw[Raw.Count - 1];
            float ground;
            // A target below the ground is lifted to it before the end is judged.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(to, out ground) && to.y < ground)
                to.y = ground;
            float across = Utils.DistanceXZ(end, to);
            float up = Mathf.Abs(end.y - to.y);
            // Over heightTolerance of height gap, 0.75 m more is allowed across; with both
            // tolerances 1.5, an end 2 m across and 2 m lower passes at 2.25, and any gap over 4.5
            // m fails.
            if (across > endTolerance + (up > heightTolerance ? 0.75f : 0f) || up > ReachOverhead)
            {
                ++EndsShort;
                LastRefusal = $"ends {Utils.DistanceXZ(end, to):0.0}m short and {end.y - to.y:0.0}m off its height";
                return false;
            }

            // The first corner is the start itself, so it is left out.
            for (int i = 1; i < Raw.Count; ++i)
                points.Add(Raw[i]);
            // A path of one corner still gives one point to walk to.
            if (points.Count == 0)
                points.Add(end);
            // Corners are moved before doors are looked for, so crossings are judged on the route
            // as walked.
            Relax(from, points);
            FindDoor(from, points, out door, out doorLeg);
            return true;
        }

        // Pushes each corner that sits on an edge of the mesh a little way off it, where both legs stay on the mesh.
        private static void Relax(Vector3 from, List<Vector3> points)
        {
            var filter = Filter;
            // The last corner, the goal, is never moved.
            for (int i = 0; i < points.Count - 1; ++i)
            {
                Vector3 corner = points[i];
                // A corner followed by a rise or drop of over 0.8 m within 4 m is left where it
                // is.
                if (Mathf.Abs(points[i + 1].y - corner.y) > 0.8f && Utils.DistanceXZ(points[i + 1], corner) < 4f)
                    continue;
                NavMeshHit edge;
                // Only corners nearer than CornerRelief to an edge are moved.
                if (!NavMesh.FindClosestEdge(corner, out edge, filter) || edge.distance >= CornerRelief)
                    continue;

                Vector3 away = corner - edge.position;
                away.y = 0f;
                // A corner right on the edge, within 2 cm, has no direction from it, so it is
                // pushed opposite the sum of the unit vectors to its two neighbours.
                if (away.sqrMagnitude < 0.0004f)
                {
                    Vector3 back = (i > 0 ? points[i - 1] : from) - corner;
                    Vector3 ahead = points[i + 1] - corner;
                    back.y = 0f;
                    ahead.y = 0f;
                    if (back.sqrMagnitude < 0.01f || ahead.sqrMagnitude < 0.01f)
                        continue;
                    away = -(back.normalized + ahead.normalized);
                    // Where the legs run nearly straight that sum is close to zero, so the edge's
                    // normal is used.
                    if (away.sqrMagnitude < 0.0025f)
                    {
                        away = edge.normal;
                        away.y = 0f;
                        if (away.sqrMagnitude < 0.0025f)
                            continue;
                    }
                }
                away.Normalize();

                // The push starts at what is missing to CornerRelief and halves down to 0.05 m: an
                // edge 0.02 m away tries 0.2, 0.1 and 0.05 m.
                for (float push = CornerRelief - edge.distance; push >= 0.05f; push *= 0.5f)
                {
                    Vector3 moved = corner + away * push;
                    NavMeshHit hit;
                    // Each try must land on the mesh within 5 cm across and 0.4 m up or down, with
                    // a clear straight line along the mesh to its neighbours.
                    if (!NavMesh.SamplePosition(moved, out hit, 0.3f, filter) || Utils.DistanceXZ(hit.position, moved) > 0.05f || Mathf.Abs(hit.position.y - corner.y) > 0.4f)
                        continue;
                    moved = hit.position;
                    NavMeshHit blocked;
                    if (i > 0 && NavMesh.Raycast(points[i - 1], moved, out blocked, filter))
                        continue;
                    if (NavMesh.Raycast(moved, points[i + 1], out blocked, filter))
                        continue;
                    points[i] = moved;
                    break;
                }
            }
        }

        // The first door the route goes through, by distance walked.
        private static void FindDoor(Vector3 from, List<Vector3> points, out Gate found, out int foundLeg)
        {
            found = null;
            foundLeg = -1;
            float nearest = float.MaxValue;
            // The route's bounding box, widened by 4 m, limits which doors are looked at.
            Vector3 min = from, max = from;
            for (int i = 0; i < points.Count; ++i)
            {
                min = Vector3.Min(min, points[i]);
                max = Vector3.Max(max, points[i]);
            }

            foreach (var door in SceneObjectCache.Get<Door>(1f))
            {
                if (door == null)
                    continue;
                var at = door.transform.position;
                if (at.x < min.x - 4f || at.x > max.x + 4f || at.z < min.z - 4f || at.z > max.z + 4f)
                    continue;
                // GateOf may create or re-measure a gate for any door inside that box.
                var gate = GateOf(door);
                if (gate == null)
                    continue;

                Vector3 last = from;
                float walked = 0f;
                for (int i = 0; i < points.Count; ++i)
                {
                    var point = points[i];
                    float length = Utils.DistanceXZ(last, point);
                    // Once a door is found, later doors are looked at only up to that leg.
                    if (foundLeg >= 0 && i > foundLeg)
                        break;
                    float t;
                    if (Crosses(gate, last, point, 0.25f, out t))
                    {
                        // Distance is walked horizontally, so the nearest crossing along the route
                        // wins.
                        float distance = walked + length * t;
                        if (distance < nearest)
                        {
                            nearest = distance;
                            found = gate;
                            foundLeg = i;
                        }
                        // Only this door's first crossing counts.
                        break;
                    }
                    walked += length;
                    last = point;
                }
            }
        }

        internal static bool Crosses(Gate gate, Vector3 a, Vector3 b, float slack, out float t)
        {
            t = 0f;
            // Signed distances of both ends along Through; they must differ in sign.
            float before = Vector3.Dot(a - gate.Centre, gate.Through);
            float after = Vector3.Dot(b - gate.Centre, gate.Through);
            if ((before > 0f) == (after > 0f) || Mathf.Abs(before - after) < 0.001f)
                return false;
            // With before 1 and after −3, t is 0.25, a quarter of the way along.
            t = before / (before - after);
            Vector3 at = Vector3.Lerp(a, b, t);
            var side = new Vector3(gate.Through.z, 0f, -gate.Through.x);
            // The crossing must fall within the half width plus slack across, and between 1.2 m
            // below and 2.2 m above the centre.
            return Mathf.Abs(Vector3.Dot(at - gate.Centre, side)) <= gate.HalfWidth + slack && at.y >= gate.Centre.y - 1.2f && at.y <= gate.Centre.y + 2.2f;
        }

        // ---- diagnostics ----------------------------------------------------------------------------------------------------

        // What the mesh says about the gates and the ladders: one line each.
        internal static List<string> DescribeLinks()
        {
            var lines = new List<string>();
            foreach (var pair in Gates)
            {
                var gate = pair.Value;
                // The floor is checked at 1.05 m either side, the second reach TryLink tries.
                Vector3 front = gate.Centre + gate.Through * 1.05f;
                Vector3 back = gate.Centre - gate.Through * 1.05f;
                bool inFront = Snap(ref front);
                bool behind = Snap(ref back);

                lines.Add($"door {(gate.Door != null ? gate.Door.gameObject.name : "?")} at " + $"{gate.Centre.x:0.0},{gate.Centre.y:0.0},{gate.Centre.z:0.0} " + $"through {gate.Through.x:0.00},{gate.Through.z:0.00} half-width {gate.HalfWidth:0.00} " + $"rough={gate.Rough} linked={gate.Linked} " + $"floor in front={inFront} behind={behind}");
            }

            SettlerAI.CollectLadders(Ladders);
            for (int i = 0; i < Ladders.Count; ++i)
            {
                var ends = Ladders[i];
                var root = ends.Root;
                if (root == null)
                    continue;
                Climb climb;
                bool linked = Climbs.TryGetValue(root.gameObject.GetInstanceID(), out climb);
                var foot = ends.Foot; var top = ends.Top;
                // The raw ends are snapped wide here, and how far each moved is shown.
                bool atFoot = SnapWide(ref foot); bool atTop = SnapWide(ref top);
                lines.Add($"ladder {root.gameObject.name} " + $"foot {ends.Foot.x:0.0},{ends.Foot.y:0.0},{ends.Foot.z:0.0} " + $"top {ends.Top.x:0.0},{ends.Top.y:0.0},{ends.Top.z:0.0} " + $"linked={linked} " + $"mesh at foot={atFoot}{(atFoot ? $" ({Vector3.Distance(foot, ends.Foot):0.0}m off)" : string.Empty)} " + $"at top={atTop}{(atTop ? $" ({Vector3.Distance(top, ends.Top):0.0}m off)" : string.Empty)}" + (linked ? $" lands {climb.RawTop.y:0.0}" : string.Empty));
            }
            return lines;
        }

        // A character map of the residents' mesh round a point, with the closed places, doors, ladders and, given a target,
        // the route to it.
        internal static List<string> DescribeMap(Vector3 centre, float half, float step, Vector3? to)
        {
            var lines = new List<string>();
            var pathfinding = Pathfinding.instance;
            if (pathfinding == null || !Ready)
            {
                lines.Add("the residents' navmesh is not up");
                return lines;
            }
            // Half 8 and step 0.5 give 33 cells a side; never more than 121.
            half = Mathf.Clamp(half, 1f, 16f);
            step = Mathf.Clamp(step, 0.1f, 1f);
            int cells = Mathf.Min(121, Mathf.RoundToInt(half * 2f / step) + 1);
            var map = new char[cells, cells];

            // Row 0 is north and column 0 west; a mark off the map is dropped.
            void Put(Vector3 at, char mark)
            {
                int col = Mathf.RoundToInt((at.x - (centre.x - half)) / step);
                int row = Mathf.RoundToInt((centre.z + half - at.z) / step);
                if (row >= 0 && row < cells && col >= 0 && col < cells)
                    map[row, col] = mark;
            }
            bool Within(Vector3 at)
            {
                // Within half plus 1 m horizontally and 4 m vertically of the centre.
                return Mathf.Abs(at.x - centre.x) <= half + 1f && Mathf.Abs(at.z - centre.z) <= half + 1f && Mathf.Abs(at.y - centre.y) <= 4f;
            }

            int mask = pathfinding.m_layers.value | LayerMask.GetMask("vehicle");
            float steepest = 0f;
            for (int row = 0; row < cells; ++row)
            {
                for (int col = 0; col < cells; ++col)
                {
                    float x = centre.x - half + col * step;
                    float z = centre.z + half - row * step;
                    bool onMesh = false;
                    float meshY = 0f;
                    char mark;
                    for (int look = 0; look <= 16 && !onMesh; ++look)
                    {
                        // Looks at 0, +0.3, −0.3, +0.6, −0.6 and on to ±2.4 m around the centre
                        // height.
                        float up = (look + 1) / 2 * 0.3f * ((look & 1) == 1 ? 1f : -1f);
                        NavMeshHit hit;
                        if (NavMesh.SamplePosition(new Vector3(x, centre.y + up, z), out hit, 0.22f, Filter) && Mathf.Abs(hit.position.x - x) <= step * 0.6f && Mathf.Abs(hit.position.z - z) <= step * 0.6f)
                        {
                            onMesh = true;
                            meshY = hit.position.y;
                        }
                    }
                    if (onMesh)
                    {
                        float rise = meshY - centre.y;
                        mark = rise > 1f ? '^' : rise > 0.3f ? '+' : rise < -1f ? 'v' : rise < -0.3f ? '-' : '.';
                        RaycastHit ground;
                        // Terrain under the mesh has its slope taken from the hit normal; 45° and
                        // over marks '/'.
                        if (Physics.Raycast(new Vector3(x, meshY + 0.6f, z), Vector3.down, out ground, 1.4f, mask, QueryTriggerInteraction.Ignore) && ground.collider != null && ground.collider.GetComponent<Heightmap>() != null)
                        {
                            float slope = Mathf.Acos(Mathf.Clamp01(ground.normal.y)) * Mathf.Rad2Deg;
                            steepest = Mathf.Max(steepest, slope);
                            if (slope >= 45f)
                                mark = '/';
                        }
                    }
                    else
                    {
                        RaycastHit below;
                        // Off the mesh, a ray from 1 m above looks 4 m down to say what is there.
                        if (Physics.Raycast(new Vector3(x, centre.y + 1f, z), Vector3.down, out below, 4f, mask, QueryTriggerInteraction.Ignore) && below.collider != null)
                        {
                            if (below.collider.GetComponent<Heightmap>() != null)
                                mark = Mathf.Acos(Mathf.Clamp01(below.normal.y)) * Mathf.Rad2Deg >= 45f ? 'T' : 't';
                            else
                                mark = below.collider.GetComponentInParent<Piece>() != null ? 'p' : 'o';
                        }
                        else
                            mark = ' ';
                    }
                    map[row, col] = mark;
                }
            }

            // Overlays go on after the grid, each over the last: closed places, doors and link
            // ends, ladder ends, route corners, then '@' at the centre.
            var notes = new List<string>();
            foreach (var pinch in Pinches)
            {
                if (Time.time > pinch.Until || !Within(pinch.At))
                    continue;
                Put(pinch.At, 'X');
                notes.Add($"X closed place at {pinch.At.x:0.0},{pinch.At.y:0.0},{pinch.At.z:0.0}, {pinch.Until - Time.time:0}s left{(pinch.Lasting ? ", held a body" : string.Empty)}");
            }
            foreach (var pair in Gates)
            {
                var gate = pair.Value;
                if (!Within(gate.Centre))
                    continue;
                Put(gate.Centre, 'D');
                if (gate.Linked)
                {
                    Put(gate.A, 'L');
                    Put(gate.B, 'L');
                }
                notes.Add($"D {(gate.Door != null ? gate.Door.gameObject.name : "?")} at {gate.Centre.x:0.0},{gate.Centre.y:0.0},{gate.Centre.z:0.0} through {gate.Through.x:0.00},{gate.Through.z:0.00} " + $"half-width {gate.HalfWidth:0.00} shut={gate.Door != null && Shut(gate.Door)} linked={gate.Linked}" + (gate.Linked ? $" L {gate.A.x:0.0},{gate.A.y:0.0},{gate.A.z:0.0} - {gate.B.x:0.0},{gate.B.y:0.0},{gate.B.z:0.0}" : $" misses={gate.Misses}"));
            }
            foreach (var pair in Climbs)
            {
                var climb = pair.Value;
                if (!Within(climb.Foot) && !Within(climb.Top))
                    continue;
                Put(climb.Foot, 'F');
                Put(climb.Top, 'H');
                notes.Add($"F-H ladder foot {climb.Foot.x:0.0},{climb.Foot.y:0.0},{climb.Foot.z:0.0} head {climb.Top.x:0.0},{climb.Top.y:0.0},{climb.Top.z:0.0}");
            }
            if (to.HasValue)
            {
                var route = new List<Vector3>();
                Gate door; int doorLeg;
                Climb climb; int climbLeg; bool fromFoot;
                // Routes from the map centre, with 1.5 m tolerances across and up.
                bool whole = TryRoute(centre, to.Value, 1.5f, 1.5f, route, out door, out doorLeg, out climb, out climbLeg, out fromFoot);
                string corners = string.Empty;
                for (int i = 0; i < route.Count; ++i)
                {
                    // Corners are numbered 1 to 9; the ninth and later ones all show as 9.
                    Put(route[i], (char)('1' + Mathf.Min(i, 8)));
                    corners += $" {route[i].x:0.0},{route[i].y:0.0},{route[i].z:0.0}";
                }
                notes.Add($"route whole={whole}{(whole ? string.Empty : " (" + LastRefusal + ")")} door={(door != null ? "leg " + doorLeg : "none")} ladder={climb != null} corners:{corners}");
            }
            Put(centre, '@');

            lines.Add($"map {cells}x{cells} at {step:0.00}m round {centre.x:0.0},{centre.y:0.0},{centre.z:0.0}; north up, west left; top-left is {centre.x - half:0.0},{centre.z + half:0.0}; " + $"steepest ground under the mesh {steepest:0} deg, slope limit {AgentSlopeNow:0}, headroom {AgentHeightNow:0.00}m");
            lines.Add("mesh: . level  + up to 1m higher  ^ higher  - up to 1m lower  v lower  / on ground of 45 deg or more | none: t ground  T steep ground  p piece  o rock or tree  (blank) nothing");
            // One builder is reused for every row.
            var text = new StringBuilder(cells);
            for (int row = 0; row < cells; ++row)
            {
                text.Length = 0;
                for (int col = 0; col < cells; ++col)
                    text.Append(map[row, col]);
                lines.Add("|" + text + "|");
            }
            lines.AddRange(notes);
            return lines;
        }

        /// <summary>
        /// The live slope setting once registered, the constant before.
        /// </summary>
        internal static float AgentSlopeNow
        {
            get
            {
                var pathfinding = Pathfinding.instance;
                if (pathfinding == null || !Ready)
                    return AgentSlope;
                return pathfinding.m_agentSettings[(int)Agent].m_build.agentSlope;
            }
        }

        /// <summary>
        /// Clamped to 20–89° and written into the live settings; every tile of the agent is then
        /// built again.
        /// </summary>
        internal static void TrySlope(float degrees)
        {
            var pathfinding = Pathfinding.instance;
            if (pathfinding == null || !Ready)
                return;
            pathfinding.m_agentSettings[(int)Agent].m_build.agentSlope = Mathf.Clamp(degrees, 20f, 89f);
            BuildEverythingAgain(pathfinding);
        }

        internal static float AgentHeightNow
        {
            get
            {
                var pathfinding = Pathfinding.instance;
                if (pathfinding == null || !Ready)
                    return AgentHeight;
                return pathfinding.m_agentSettings[(int)Agent].m_build.agentHeight;
            }
        }

        /// <summary>
        /// Clamped to 1.5–2.2 m, then every tile of the agent is built again.
        /// </summary>
        internal static void TryHeight(float metres)
        {
            var pathfinding = Pathfinding.instance;
            if (pathfinding == null || !Ready)
                return;
            pathfinding.m_agentSettings[(int)Agent].m_build.agentHeight = Mathf.Clamp(metres, 1.5f, 2.2f);
            BuildEverythingAgain(pathfinding);
        }

        /// <summary>
        /// Built is cleared as well, so unchanged signatures cannot skip the rebuild.
        /// </summary>
        private static void BuildEverythingAgain(Pathfinding pathfinding)
        {
            Built.Clear();
            foreach (var pair in pathfinding.m_tiles)
                if (pair.Key.z == (int)Agent)
                    pair.Value.m_buildTime = -1000f;
        }

        // What Valheim's own mesh and the residents' mesh say between two points.
        internal static string Compare(Vector3 from, Vector3 to)
        {
            var whole = new List<Vector3>();
            // Valheim's humanoid path between the same points, for comparison.
            bool valheim = Pathfinding.instance != null && Pathfinding.instance.GetPath(from, to, whole, Pathfinding.AgentType.Humanoid, true, false, false);

            var mesh = new List<Vector3>();
            // Counters are noted before, so whichever one grew tells why TryRoute refused.
            int barredBefore = NoPath, endedBefore = EndsShort, startedBefore = StartsOff;
            Gate door; int leg;
            Climb climb; int rung; bool up;
            bool resident = TryRoute(from, to, 1.9f, 1.5f, mesh, out door, out leg, out climb, out rung, out up);
            string routed = resident ? "whole" : NoPath > barredBefore ? "no path" : EndsShort > endedBefore ? "ends short" : StartsOff > startedBefore ? "starts off the mesh" : Ready ? "refused" : "not set up";
            return $"valheim whole={valheim} corners={whole.Count} length={Length(from, whole):0.0}m" + (whole.Count > 0 ? $" ends {Utils.DistanceXZ(whole[whole.Count - 1], to):0.0}m off" : string.Empty) + $" | residents {routed} corners={mesh.Count} length={Length(from, mesh):0.0}m" + (door != null ? $" first door {door.Door.gameObject.name} on leg {leg + 1} at {door.Centre.x:0.0},{door.Centre.y:0.0},{door.Centre.z:0.0}" : " no door") + (climb != null ? $" first ladder on leg {rung + 1} going {(up ? "up" : "down")} from {climb.Foot.y:0.0} to {climb.Top.y:0.0}" : " no ladder") + (resident ? string.Empty : " (" + LastRefusal + ")");
        }
        /// <summary>
        /// Sums straight 3D distances from the start through each point.
        /// </summary>
        private static float Length(Vector3 from, List<Vector3> points)
        {
            float total = 0f;
            Vector3 at = from;
            for (int i = 0; i < points.Count; ++i) { total += Vector3.Distance(at, points[i]); at = points[i]; }
            return total;
        }

        // ---- hooks into Valheim's pathfinding -------------------------------------------------------------------------------

        [HarmonyPatch(typeof(Pathfinding), "SetupAgents")]
        private static class SetupAgentsPatch
        {
            /// <summary>
            /// Runs after Valheim sets up its agents, so the residents' agent is added to the list
            /// it has just made.
            /// </summary>
            private static void Postfix(Pathfinding __instance)
            {
                Register(__instance);
            }
        }

        // The residents' tiles are built here; every other agent's are left to Valheim.
        [HarmonyPatch(typeof(Pathfinding), "BuildTile")]
        private static class BuildTilePatch
        {
            /// <summary>
            /// Returning true hands the tile to Valheim's own build; that happens for other agents,
            /// for an instance not registered with, and when Build throws.
            /// </summary>
            private static bool Prefix(Pathfinding __instance, Pathfinding.NavMeshTile tile)
            {
                if (tile == null || tile.m_tile.z != (int)Agent || _registeredWith != __instance)
                    return true;
                try
                {
                    Build(__instance, tile);
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning("Innangard: building a tile of the residents' navmesh failed. " + e);
                    return true;
                }
                return false;
            }
        }
    }
}
