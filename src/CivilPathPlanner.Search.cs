/*
 * Holds the state one grid search needs to be parked between turns and resumed, the buffer set it
 * owns while parked, a remembered answer for TryRecall, and the outcomes Expand can report.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    internal static partial class CivilPathPlanner
    {
        /// <summary>
        /// PutDown copies the shared lists and counters into the fields from Hazards down, and
        /// TakeUp copies them back.
        /// </summary>
        private sealed class Search
        {
            internal int DiagnosticId;
            internal float DiagnosticBegan;
            internal int DiagnosticTurns;
            internal Vector3 Start;
            internal Vector3 Goal;
            internal string Actor;
            internal float DirectDistance;
            internal bool AllowPartial;
            internal bool IgnoringBodies;
            internal float MinX;
            internal float MinZ;
            internal float CellSize;
            internal int Width;
            internal int Height;
            internal int StartNode;
            /// <summary>
            /// −1 when no node is mid-expansion; together with NextNeighbor it marks where the
            /// neighbour loop resumes.
            /// </summary>
            internal int PendingNode = -1;
            internal int Expanded;
            internal int CheckedAt;
            internal int NearestNode = -1;
            internal float NearestDistance = float.MaxValue;
            internal int NextNeighbor;
            /// <summary>
            /// 0 before the neighbour is resolved, 1 and 2 while its two side cells are probed, and
            /// 3 once both have passed.
            /// </summary>
            internal int PendingReachStage;
            internal int PendingReachNode = -1;
            /// <summary>
            /// Milliseconds spent on earlier turns, added to each turn's clock when checking the
            /// ceiling.
            /// </summary>
            internal float SpentBefore;
            internal float PutDownAt;
            /// <summary>
            /// Set only while the search is parked; TakeUp installs these buffers and clears the
            /// field.
            /// </summary>
            internal Buffers Buffers;

            // A result that has been read but not yet straightened.
            internal List<Vector3> Raw;
            internal bool Partial;
            internal bool Truncated;
            /// <summary>
            /// Set when a neighbour fell outside the box; RunTurn widens the search only then.
            /// </summary>
            internal bool HitEdge;
            /// <summary>
            /// True only when the heap emptied without the time ceiling or the node cap stopping
            /// the search.
            /// </summary>
            internal bool Exhausted;
            internal float MarginScale = 1f;

            internal readonly List<(Vector3 Position, float Radius)> Hazards = new();
            internal readonly List<Vector3> Doorways = new();
            internal readonly List<Vector3> StandingBodies = new();

            internal Vector3 HazardGoal;
            internal Vector3 HazardStart;
            internal bool StartedInHazard;
            internal string HazardNames;
            internal int HazardsInBox;
            internal bool StandingBodyMattered;
            internal int RefusedNoGround;
            internal int RefusedStep;
            internal int RefusedFire;
            internal int RefusedBody;
            internal int RefusedWater;
            internal int RefusedRoof;
            internal string RefusedBodyBy;
            internal int CellsAtDoorways;
            internal int DoorwayNoGround;
            internal int DoorwayBlocked;
            internal string DoorwayBlockedAt;
            internal Collider StandingOn;
            internal float StandingOnTop;
            internal Door ShutDoorInTheWay;
        }

        /// <summary>
        /// One set of grid arrays plus a heap, handed between the field and parked searches.
        /// </summary>
        private sealed class Buffers
        {
            internal bool[] Evaluated;
            internal bool[] Walkable;
            internal bool[] DoorCell;
            internal bool[] RoadCell;
            internal Vector3[] Nudge;
            internal bool[] Closed;
            internal float[] Heights;
            internal float[] Costs;
            internal int[] Parents;
            internal MinHeap Heap;
        }

        /// <summary>
        /// One remembered answer for TryRecall; Waypoints is null unless a route was found.
        /// </summary>
        private sealed class RecentRoute
        {
            internal Vector3 Start;
            internal Vector3 Goal;
            internal bool AllowPartial;
            internal bool Found;
            internal bool Exhausted;
            internal List<Vector3> Waypoints;
            internal float At;
        }

        /// <summary>
        /// PutDown means the slice ended before the search finished, and the caller then parks the
        /// search.
        /// </summary>
        private enum SearchOutcome
        {
            Found = 0,
            Failed = 1,
            PutDown = 2
        }
    }
}
