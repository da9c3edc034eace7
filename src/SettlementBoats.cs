/*
 * Keeps settlement boats near their stones on a timer. Tick runs every thirty seconds: it collects
 * the hulls that settlers report being aboard, gathers every loaded ship ZDO into Seen, and passes
 * each one to Consider. Consider claims unowned hulls that lie near a stone, lets go of boats that
 * have players aboard, and moves an unmanned boat that has strayed back to a berth found by
 * TryBerth. Fetch does the same move on demand for a loaded Ship. Each move is recorded in Moves,
 * so NoteGone can report it if that hull later leaves the world.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    /// Keeps the settlement's boats at their moorings. A hull lying near a stone becomes that
    /// settlement's; one that drifts away with nobody aboard is brought back to its berth, or to
    /// the nearest water deep enough near the stone.
    internal static class SettlementBoats
    {
        /// <summary>
        /// Seconds between passes of Tick; the same age is passed to ZdoScan.Ready.
        /// </summary>
        private const float Every = 30f;
        /// <summary>
        /// Added to FisherRange to give the leash, the distance from the stone a boat with no
        /// mooring may sit before it is brought back.
        /// </summary>
        private const float Slack = 60f;
        /// <summary>
        /// A boat with a mooring counts as in place while it is within this many metres of it,
        /// measured in XZ.
        /// </summary>
        private const float Adrift = 12f;
        /// <summary>
        /// Positions closer than this in XZ count as unchanged, so Remember does not take ownership
        /// and rewrite the ZDO over small drift.
        /// </summary>
        private const float SamePlace = 1.5f;
        /// <summary>
        /// Any other seen hull within this distance of a candidate spot makes that spot taken.
        /// </summary>
        private const float Clearance = 9f;
        /// <summary>
        /// Minimum water depth, from ShipHelm.WaterDepth, for a spot to serve as a berth.
        /// </summary>
        private const float MooringDepth = 2.5f;

        /// <summary>
        /// Time.time at which Tick next does any work.
        /// </summary>
        private static float _next;
        /// <summary>
        /// The scene that the Hulls cache was built from; a different instance forces a rebuild.
        /// </summary>
        private static ZNetScene _scene;

        /// <summary>
        /// Prefab names of every prefab with a Ship component, filled by HullNames.
        /// </summary>
        private static readonly List<string> Hulls = new();
        /// <summary>
        /// Hull ZDOs from the latest Tick; Taken reads this list, including when called from Fetch
        /// between ticks.
        /// </summary>
        private static readonly List<ZDO> Seen = new();
        /// <summary>
        /// Hull ids that some settler ZDO names in inn_aboard_hull.
        /// </summary>
        private static readonly HashSet<ZDOID> Crewed = new();
        /// <summary>
        /// Last move made to each hull, keyed by ZDOID; entries are removed only in NoteGone.
        /// </summary>
        private static readonly Dictionary<ZDOID, Move> Moves = new();
        /// <summary>
        /// Stable hashes of the Hulls names, compared against ZDO.GetPrefab; empty until HullNames
        /// has run once.
        /// </summary>
        private static readonly HashSet<int> HullHashes = new();

        /// <summary>
        /// Records the stone a boat belongs to and the spot it is moored at; a zero vector in
        /// either key means unset.
        /// </summary>
        internal static void Remember(Ship boat, Vector3 home, Vector3 moor)
        {
            if (!InnConfig.FisherKeepBoats.Value || boat == null || boat.m_nview == null
                || !boat.m_nview.IsValid())
            {
                return;
            }
            var zdo = boat.m_nview.GetZDO();
            if (zdo == null)
                return;

            // Both comparisons run before ownership is asked for, so a boat already holding these
            // values is left untouched.
            var sameHome = Utils.DistanceXZ(zdo.GetVec3("inn_boat_home", Vector3.zero), home) <= SamePlace;
            var sameMoor = Utils.DistanceXZ(zdo.GetVec3("inn_boat_moor", Vector3.zero), moor) <= SamePlace;
            if (sameHome & sameMoor)
                return;
            if (!Ownership.Take(boat.m_nview))
                return;

            zdo.Set("inn_boat_home", home);
            zdo.Set("inn_boat_moor", moor);
            // Only a change of stone is logged; a new mooring near the same stone is written
            // without a log line.
            if (!sameHome)
            {
                Diagnostics.Log($"Innangard[boats]: {boat.name} is now the settlement's boat, kept " +
                                $"{Utils.DistanceXZ(moor, home):0}m off the stone at {home.x:0}, {home.z:0}");
            }
        }

        internal static void Tick()
        {
            // Throttle first, so a pass that then bails out for a missing manager still waits a
            // full interval before trying again.
            if (!InnConfig.FisherKeepBoats.Value || Time.time < _next)
                return;
            _next = Time.time + Every;

            if (ZNet.instance == null || ZNetScene.instance == null || ZDOMan.instance == null
                || Player.m_localPlayer == null)
            {
                return;
            }
            // With no registered stones no boat can have a home, so the scans are skipped.
            if (FrithstoneRegistry.All().Count == 0)
                return;

            // For example, FisherRange 40 gives a leash of 100 m.
            var leash = InnConfig.FisherRange.Value + Slack;

            // Crewed must be complete before any Consider call, because Consider skips hulls
            // listed in it.
            Crewed.Clear();
            foreach (var settler in ZdoScan.Ready("Innangard_Settler", Every))
            {
                if (settler != null && settler.IsValid())
                {
                    var hull = settler.GetZDOID("inn_aboard_hull");
                    if (hull != ZDOID.None)
                        Crewed.Add(hull);
                }
            }

            // Seen is filled in full before Consider runs, so Taken checks spots against every
            // hull. Because it holds ZDO references, a boat berthed earlier in the same pass is
            // checked at its new position.
            Seen.Clear();
            foreach (var name in HullNames())
            {
                foreach (var hull in ZdoScan.Ready(name, Every))
                {
                    if (hull != null && hull.IsValid())
                        Seen.Add(hull);
                }
            }

            for (var i = 0; i < Seen.Count; i++)
                Consider(Seen[i], leash);
        }

        /// <summary>
        /// Excludes the moving hull itself, so its own current spot never blocks it.
        /// </summary>
        private static bool Taken(Vector3 spot, ZDO moving)
        {
            foreach (var other in Seen)
            {
                if (other != moving && other != null && other.IsValid()
                    && Utils.DistanceXZ(other.GetPosition(), spot) < Clearance)
                {
                    return true;
                }
            }
            return false;
        }

        private static void Consider(ZDO zdo, float leash)
        {
            // Boats marked by Trade.SeaVoyage are left alone entirely.
            if (Trade.SeaVoyage.Marked(zdo))
                return;

            var at = zdo.GetPosition();
            var home = zdo.GetVec3("inn_boat_home", Vector3.zero);
            // A hull with no home is only ever claimed here, never moved.
            if (home == Vector3.zero)
            {
                ClaimIfMoored(zdo, at, Aboard(zdo));
                return;
            }

            var view = ZNetScene.instance.FindInstance(zdo);
            var ship = view != null ? view.GetComponent<Ship>() : null;
            // A player aboard means the boat is being sailed, so it stops being the settlement's.
            if (ship != null && ship.m_players != null && ship.m_players.Count > 0)
            {
                Forget(view, ship);
                return;
            }

            var moor = zdo.GetVec3("inn_boat_moor", Vector3.zero);
            // With a mooring, the boat must stay within 12 m of it; without one, within the leash
            // of the stone.
            var inPlace = moor != Vector3.zero
                ? Utils.DistanceXZ(at, moor) <= Adrift
                : Utils.DistanceXZ(at, home) <= leash;
            if (inPlace)
                return;
            if (Crewed.Contains(zdo.m_uid))
                return;
            if (ship != null && (ship.HaveControllingPlayer() || CarryingAResident(ship)))
                return;
            // Ownership is needed before SetPosition, so the move is written by this client.
            if (!Ownership.TakeAbandoned(zdo))
                return;

            if (!TryBerth(moor, home, zdo, out var berth))
            {
                Diagnostics.Log($"Innangard[boats]: a boat of the settlement at {home.x:0}, {home.z:0} has " +
                                $"drifted {Utils.DistanceXZ(at, home):0}m off, and there is no water deep enough near " +
                                "the stone to put it back in");
                return;
            }

            // The ZDO always moves; if the boat is loaded, its transform and rigidbody move too,
            // and their velocities are zeroed so physics does not carry it off again.
            zdo.SetPosition(berth);
            if (ship != null)
            {
                ship.transform.position = berth;
                if (ship.m_body != null)
                {
                    ship.m_body.position = berth;
                    ship.m_body.linearVelocity = Vector3.zero;
                    ship.m_body.angularVelocity = Vector3.zero;
                }
            }
            Moves[zdo.m_uid] = new Move
            {
                At = Time.time,
                Distance = Utils.DistanceXZ(at, berth),
                WasLoaded = ship != null
            };
            Diagnostics.Log($"Innangard[boats]: brought a boat back {Utils.DistanceXZ(at, berth):0}m to its " +
                            $"mooring {Utils.DistanceXZ(berth, home):0}m off the stone at {home.x:0}, {home.z:0}" +
                            (ship != null ? " (afloat here)" : " (nobody was near it)"));
        }

        /// <summary>
        /// Moves a loaded boat to its berth on request, giving why for the log; it does nothing
        /// while a player or a resident is aboard.
        /// </summary>
        internal static void Fetch(Ship boat, Vector3 home, string why)
        {
            if (!InnConfig.FisherKeepBoats.Value || boat == null || boat.m_nview == null
                || !boat.m_nview.IsValid())
            {
                return;
            }
            if (boat.m_players != null && boat.m_players.Count > 0 || CarryingAResident(boat))
                return;

            var zdo = boat.m_nview.GetZDO();
            var at = zdo.GetPosition();
            var keptAt = zdo.GetVec3("inn_boat_home", Vector3.zero);
            // A boat with no recorded home uses the home passed in; Fetch never writes it.
            if (keptAt == Vector3.zero)
                keptAt = home;

            if (!Ownership.Take(boat.m_nview)
                || !TryBerth(zdo.GetVec3("inn_boat_moor", Vector3.zero), keptAt, zdo, out var berth))
            {
                return;
            }

            // If the berth found is within 1 m of where the boat already is, moving it would
            // change nothing, so only a log line is written.
            if (Utils.DistanceXZ(at, berth) < 1f)
            {
                Diagnostics.Log($"Innangard[boats]: {boat.name} is at its berth and still cannot be " +
                                $"reached ({why}); the berth itself is no good");
                return;
            }

            zdo.SetPosition(berth);
            boat.transform.position = berth;
            if (boat.m_body != null)
            {
                boat.m_body.position = berth;
                boat.m_body.linearVelocity = Vector3.zero;
                boat.m_body.angularVelocity = Vector3.zero;
            }
            Moves[zdo.m_uid] = new Move
            {
                At = Time.time,
                Distance = Utils.DistanceXZ(at, berth),
                WasLoaded = true
            };
            Diagnostics.Log($"Innangard[boats]: pulled {boat.name} {Utils.DistanceXZ(at, berth):0}m in to " +
                            $"its berth because {why}");
        }

        /// <summary>
        /// Picks the nearest stone within FisherRange plus 20 m. It sets only the home, so the boat
        /// counts as in place within the leash until Remember adds a mooring.
        /// </summary>
        private static void ClaimIfMoored(ZDO zdo, Vector3 at, bool crewed)
        {
            if (crewed)
                return;

            var reach = InnConfig.FisherRange.Value + 20f;
            var nearest = Vector3.zero;
            var best = float.MaxValue;
            foreach (var stone in FrithstoneRegistry.All())
            {
                var distance = Utils.DistanceXZ(at, stone.Position);
                if (distance <= reach && distance < best)
                {
                    best = distance;
                    nearest = stone.Position;
                }
            }
            // A zero nearest means no stone was within reach.
            if (nearest == Vector3.zero || !Ownership.TakeAbandoned(zdo))
                return;

            zdo.Set("inn_boat_home", nearest);
            Diagnostics.Log($"Innangard[boats]: a hull lying {best:0}m off the stone at " +
                            $"{nearest.x:0}, {nearest.z:0} is now that settlement's; its berth is whatever a " +
                            "fisherman moors it at");
        }

        private static bool CarryingAResident(Ship ship)
        {
            foreach (var settler in SettlerController.Instances)
            {
                if (settler != null && settler.Valid && settler.IsAboard(ship))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True only when the hull is loaded and has players aboard; unloaded hulls count as
        /// unmanned.
        /// </summary>
        private static bool Aboard(ZDO zdo)
        {
            var view = ZNetScene.instance.FindInstance(zdo);
            var ship = view != null ? view.GetComponent<Ship>() : null;
            return ship != null && ship.m_players != null && ship.m_players.Count > 0;
        }

        /// <summary>
        /// Writing zero to both keys is what Consider and Fetch read as no home and no mooring.
        /// </summary>
        private static void Forget(ZNetView view, Ship ship)
        {
            if (!Ownership.Take(view))
                return;

            var zdo = view.GetZDO();
            zdo.Set("inn_boat_home", Vector3.zero);
            zdo.Set("inn_boat_moor", Vector3.zero);
            Diagnostics.Log("Innangard[boats]: " + ship.name +
                            " has been sailed away by its crew and is no longer the settlement's to keep");
        }

        internal static void NoteGone(ZDO zdo)
        {
            // Ignores ZDOs whose prefab is not a known hull; before HullNames first runs the set
            // is empty and nothing is reported.
            if (HullHashes.Count == 0 || !HullHashes.Contains(zdo.GetPrefab()))
                return;

            var home = zdo.GetVec3("inn_boat_home", Vector3.zero);
            var at = zdo.GetPosition();
            var history = Moves.TryGetValue(zdo.m_uid, out var move)
                ? $"the keeper moved it {move.Distance:0}m {Time.time - move.At:0}s ago " +
                  $"({(move.WasLoaded ? "while it was loaded" : "while nobody was near it")})"
                : "the keeper had not moved it this session";

            Diagnostics.Log($"Innangard[boats]: a hull is gone from the world at {at.x:0}, {at.y:0.0}, {at.z:0} - " +
                            (home == Vector3.zero
                                ? "not a settlement's boat"
                                : $"the boat of the settlement at {home.x:0}, {home.z:0}") +
                            $"; health {zdo.GetFloat(ZDOVars.s_health, -1f):0} when it went, water here " +
                            $"{ShipHelm.WaterDepth(at):0.0}m deep; {history}");
            // The move record is dropped once reported.
            Moves.Remove(zdo.m_uid);
        }

        /// <summary>
        /// Tries three places in order: the mooring itself, if deep enough and not taken; rings 9
        /// to 27 m around the mooring; then rings from 6 m out to FisherRange around the stone. The
        /// first spot that passes wins.
        /// </summary>
        private static bool TryBerth(Vector3 moor, Vector3 home, ZDO moving, out Vector3 berth)
        {
            berth = Vector3.zero;
            var hasMooring = moor != Vector3.zero;
            if (hasMooring && ShipHelm.WaterDepth(moor) >= MooringDepth && !Taken(moor, moving))
            {
                berth = Afloat(moor);
                return true;
            }
            if (hasMooring && Ring(moor, 9f, 27f, moving, out berth))
                return true;
            return Ring(home, 6f, InnConfig.FisherRange.Value, moving, out berth);
        }

        /// <summary>
        /// Searches outward in rings 2 m apart, returning the first deep and untaken spot. Each
        /// ring has max(8, round(radius)) points: radius 6 gives 8 points 45° apart, radius 9 gives
        /// 9 points 40° apart. Each ring starts at +z and goes around clockwise seen from above.
        /// </summary>
        private static bool Ring(Vector3 middle, float from, float to, ZDO moving, out Vector3 berth)
        {
            berth = Vector3.zero;
            for (var radius = from; radius <= to; radius += 2f)
            {
                var steps = Mathf.Max(8, Mathf.RoundToInt(radius));
                for (var step = 0; step < steps; step++)
                {
                    var angle = step * (360f / steps) * Mathf.Deg2Rad;
                    var spot = middle + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * radius;
                    if (ShipHelm.WaterDepth(spot) >= MooringDepth && !Taken(spot, moving))
                    {
                        berth = Afloat(spot);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps x and z and sets the height to 30; callers place the ZDO and body at that height.
        /// </summary>
        private static Vector3 Afloat(Vector3 at)
        {
            at.y = 30f;
            return at;
        }

        private static List<string> HullNames()
        {
            // The cache is reused only for the same scene instance and only if it found at least
            // one hull kind.
            if (_scene == ZNetScene.instance && Hulls.Count > 0)
                return Hulls;

            _scene = ZNetScene.instance;
            Hulls.Clear();
            HullHashes.Clear();
            foreach (var prefab in _scene.m_prefabs)
            {
                if (prefab != null && prefab.GetComponent<Ship>() != null)
                {
                    Hulls.Add(prefab.name);
                    HullHashes.Add(prefab.name.GetStableHashCode());
                }
            }
            Diagnostics.Log($"Innangard[boats]: watching {Hulls.Count} kind(s) of hull - {string.Join(", ", Hulls)}");
            return Hulls;
        }

        private struct Move
        {
            internal float At;
            internal float Distance;
            internal bool WasLoaded;
        }
    }
}
