using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    // The shore rebuilds and brings its flag back; until now none of that was
    // true of what the settlement floats on. A hull is "the settlement's" by
    // one thing - its own story about where its mooring is and where it was
    // built - and a keeper goes and gets it when it has drifted too far, or when
    // a body needs it. A hull with nobody in it and no story at all is
    // salvageable, like anything else lying around unowned.
    internal static class SettlementBoats
    {
        /// <summary>
        /// Seconds between keeper passes; each pass also only reads settlers and hulls the scan
        /// reports ready within this window.
        /// </summary>
        private const float Every = 30f;
        /// <summary>
        /// Metres added to the fisher range to give the leash a hull without a mooring may drift
        /// from its stone before it is brought back.
        /// </summary>
        private const float Slack = 60f;

        // Drift is measured from the mooring, which a boat is allowed to swing
        // around a little before anyone has done anything wrong.
        private const float Adrift = 12f;

        // Two hulls this close to each other are the same hull moved, which is
        // the whole point of the keeper and must stay free to happen.
        private const float SamePlace = 1.5f;
        // A spot this close to another hull is already taken.
        private const float Clearance = 9f;
        // The least water a berth must have under it.
        private const float MooringDepth = 2.5f;

        /// <summary>
        /// Prefab names of every kind of hull, rebuilt only when the scene instance changes;
        /// HullHashes is filled in the same pass.
        /// </summary>
        private static readonly List<string> Hulls = new List<string>();

        private static float _next;
        private static ZNetScene _scene;

        // Every hull found on the last pass; a berth near one of them is taken.
        private static readonly List<ZDO> Seen = new List<ZDO>();

        // Hulls a settler says it is aboard; the keeper leaves those alone.
        private static readonly HashSet<ZDOID> Crewed = new HashSet<ZDOID>();

        // The prefab hashes of every kind of hull, so a ZDO leaving the world
        // can be recognised as one.
        private static readonly HashSet<int> HullHashes = new HashSet<int>();

        /// <summary>
        /// Records a hull's stone and mooring on its ZDO. A repeat call with both points within
        /// SamePlace of the stored ones writes nothing and takes no ownership.
        /// </summary>
        internal static void Remember(Ship boat, Vector3 home, Vector3 moor)
        {
            if (!InnConfig.FisherKeepBoats.Value || boat == null || boat.m_nview == null || !boat.m_nview.IsValid())
            {
                return;
            }
            ZDO zdo = boat.m_nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            // A missing key reads as Vector3.zero, so a hull with no story never counts as the
            // same home unless home itself is within 1.5m of the origin.
            bool sameHome = Utils.DistanceXZ(zdo.GetVec3("inn_boat_home", Vector3.zero), home) <= SamePlace;
            bool sameMoor = Utils.DistanceXZ(zdo.GetVec3("inn_boat_moor", Vector3.zero), moor) <= SamePlace;
            if (sameHome && sameMoor)
            {
                return;
            }
            // The write happens only once ownership is held; without it the values are not set and
            // the next call tries again.
            if (!Ownership.Take(boat.m_nview))
            {
                return;
            }
            zdo.Set("inn_boat_home", home);
            zdo.Set("inn_boat_moor", moor);
            // Only a new stone is logged; a changed mooring alone is stored silently.
            if (!sameHome)
            {
                Diagnostics.Log("Innangard[boats]: " + boat.name + " is now the settlement's boat, kept " +
                                $"{Utils.DistanceXZ(moor, home):0}m off the stone at {home.x:0}, {home.z:0}");
            }
        }

        /// <summary>
        /// At most one pass every 30s, and the timer advances before the world checks, so a pass
        /// skipped for a missing scene or player waits out a full interval.
        /// </summary>
        internal static void Tick()
        {
            if (!InnConfig.FisherKeepBoats.Value || Time.time < _next)
            {
                return;
            }
            _next = Time.time + Every;

            if (ZNet.instance == null || ZNetScene.instance == null || ZDOMan.instance == null || Player.m_localPlayer == null)
            {
                return;
            }
            // With no stones there is nowhere to claim a hull to or bring one back to.
            if (FrithstoneRegistry.All().Count == 0)
            {
                return;
            }

            // A fisherman's count has to be able to reach the boat he caught
            // from, or he never has one - the spot is the settlement's own
            // water and what he fishes is the settlement's, so the keeper is
            // allowed to move the boat that far and no farther.
            float leash = InnConfig.FisherRange.Value + Slack;

            // A settler registers the hull it is aboard on itself, and the
            // keeper reads that back here so it never moves a hull from under
            // a settler.
            Crewed.Clear();
            // Crewed is rebuilt from scratch each pass, so a settler that stops reporting a hull
            // frees it on the next pass.
            foreach (ZDO zdo in ZdoScan.Ready("Innangard_Settler", Every))
            {
                if (zdo != null && zdo.IsValid())
                {
                    ZDOID hull = zdo.GetZDOID("inn_aboard_hull");
                    if (hull != ZDOID.None)
                    {
                        Crewed.Add(hull);
                    }
                }
            }

            // Every kind of hull is scanned, not only the settlement's own;
            // one without a story is left to be claimed where it lies.
            Seen.Clear();
            // HullNames also fills HullHashes, which NoteGone relies on; NoteGone ignores every
            // ZDO until the first pass has run.
            foreach (string prefab in HullNames())
            {
                foreach (ZDO zdo in ZdoScan.Ready(prefab, Every))
                {
                    if (zdo != null && zdo.IsValid())
                    {
                        Seen.Add(zdo);
                    }
                }
            }
            // Seen is complete before any hull is considered, so Taken sees every hull on this
            // pass, including ones not yet visited.
            for (int i = 0; i < Seen.Count; i++)
            {
                Consider(Seen[i], leash);
            }
        }

        // A spot another hull already lies at is not a place to put a hull.
        private static bool Taken(Vector3 spot, ZDO moving)
        {
            // Only the horizontal distance counts; a hull 8m away at any height still takes the
            // spot with a Clearance of 9.
            for (int i = 0; i < Seen.Count; i++)
            {
                ZDO other = Seen[i];
                if (other == moving || other == null || !other.IsValid())
                {
                    continue;
                }
                if (Utils.DistanceXZ(other.GetPosition(), spot) < Clearance)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Order matters: voyage hulls are skipped first, then ownerless hulls are offered for
        /// claiming, then crewed ones drop their story, and only drifted, unmanned ones are moved.
        /// </summary>
        private static void Consider(ZDO zdo, float leash)
        {
            if (Innangard.Trade.SeaVoyage.Marked(zdo))
            {
                return;
            }

            Vector3 pos = zdo.GetPosition();
            Vector3 home = zdo.GetVec3("inn_boat_home", Vector3.zero);

            // A zero home is the "no story" mark, which Forget also writes, so a forgotten hull
            // becomes claimable again.
            if (home == Vector3.zero)
            {
                // A hull with no story may be claimed where it lies, unless
                // someone is aboard it.
                ClaimIfMoored(zdo, pos, Aboard(zdo));
                return;
            }

            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            Ship ship = view != null ? view.GetComponent<Ship>() : null;

            // Players aboard clear the hull's home and mooring rather than just skipping it, so a
            // sailed-off hull stops belonging to the settlement.
            if (ship != null && ship.m_players != null && ship.m_players.Count > 0)
            {
                Forget(view, ship);
                return;
            }

            Vector3 moor = zdo.GetVec3("inn_boat_moor", Vector3.zero);
            // With a mooring the allowance is the tight Adrift of 12m around it; without one it is
            // the whole leash around the stone, e.g. a fisher range of 40 gives 100m.
            bool inPlace = moor != Vector3.zero
                ? Utils.DistanceXZ(pos, moor) <= Adrift
                : Utils.DistanceXZ(pos, home) <= leash;
            if (inPlace)
            {
                return;
            }

            // A hull a settler has said it is aboard stays where the settler
            // has taken it.
            Ship crewed = ship;
            // Settler reports come from the scan and cover unloaded hulls, for which ship is null
            // and the check below cannot run.
            if (Crewed.Contains(zdo.m_uid))
            {
                return;
            }

            // No passengers is not enough: a hull that is being steered or is
            // carrying a settler stays where it is.
            if (crewed != null && (crewed.HaveControllingPlayer() || CarryingAResident(crewed)))
            {
                return;
            }
            // Only a hull whose ownership can be taken is moved, so two peers do not both
            // reposition it.
            if (!Ownership.TakeAbandoned(zdo))
            {
                return;
            }

            Vector3 target;
            if (!TryBerth(moor, home, zdo, out target))
            {
                Diagnostics.Log($"Innangard[boats]: a boat of the settlement at {home.x:0}, {home.z:0} has " +
                                $"drifted {Utils.DistanceXZ(pos, home):0}m off, and there is no water deep enough near " +
                                "the stone to put it back in");
                return;
            }
            // The ZDO position alone moves an unloaded hull; a loaded one must also have its
            // transform and body moved, or physics would put it back.
            zdo.SetPosition(target);

            if (crewed != null)
            {
                crewed.transform.position = target;
                if (crewed.m_body != null)
                {
                    crewed.m_body.position = target;
                    // Velocities are zeroed so the hull does not carry its drift momentum into the
                    // new berth.
                    crewed.m_body.linearVelocity = Vector3.zero;
                    crewed.m_body.angularVelocity = Vector3.zero;
                }
            }
            // Kept so NoteGone can report how long ago and how far the keeper last moved a hull
            // that later leaves the world.
            Moves[zdo.m_uid] = new Move { At = Time.time, Distance = Utils.DistanceXZ(pos, target), WasLoaded = crewed != null };
            Diagnostics.Log($"Innangard[boats]: brought a boat back {Utils.DistanceXZ(pos, target):0}m to its " +
                            $"mooring {Utils.DistanceXZ(target, home):0}m off the stone at {home.x:0}, {home.z:0}" +
                            (crewed != null ? " (afloat here)" : " (nobody was near it)"));
        }

        // Pulls a loaded boat that is wanted back to its berth, unless anyone
        // is aboard it.
        internal static void Fetch(Ship boat, Vector3 home, string why)
        {
            if (!InnConfig.FisherKeepBoats.Value || boat == null || boat.m_nview == null || !boat.m_nview.IsValid())
            {
                return;
            }
            // Unlike Consider, this does not look at the settler-reported Crewed set, only at
            // players and settler controllers aboard the loaded ship.
            if ((boat.m_players != null && boat.m_players.Count > 0) || CarryingAResident(boat))
            {
                return;
            }

            ZDO zdo = boat.m_nview.GetZDO();
            Vector3 from = zdo.GetPosition();
            Vector3 remembered = zdo.GetVec3("inn_boat_home", Vector3.zero);
            // The stored stone wins over the caller's home, so a boat is always berthed around the
            // settlement it was registered to.
            Vector3 moor = remembered != Vector3.zero ? remembered : home;
            Vector3 target;
            if (!Ownership.Take(boat.m_nview) ||
                !TryBerth(zdo.GetVec3("inn_boat_moor", Vector3.zero), moor, zdo, out target))
            {
                return;
            }
            // Under 1m means TryBerth picked the spot the boat already occupies; moving it would
            // change nothing.
            if (Utils.DistanceXZ(from, target) < 1f)
            {
                // Already at its berth and still wanted: that is a legitimate
                // "no" from the water, not one that can be rescued by moving.
                Diagnostics.Log("Innangard[boats]: " + boat.name + " is at its berth and still cannot be reached (" + why +
                                "); the berth itself is no good");
                return;
            }
            zdo.SetPosition(target);
            boat.transform.position = target;
            if (boat.m_body != null)
            {
                boat.m_body.position = target;
                boat.m_body.linearVelocity = Vector3.zero;
                boat.m_body.angularVelocity = Vector3.zero;
            }
            Moves[zdo.m_uid] = new Move { At = Time.time, Distance = Utils.DistanceXZ(from, target), WasLoaded = true };
            Diagnostics.Log($"Innangard[boats]: pulled {boat.name} {Utils.DistanceXZ(from, target):0}m in to " +
                            $"its berth because {why}");
        }

        // A hull with no story, lying within reach of a stone and with nobody
        // aboard, becomes the nearest settlement's boat.
        private static void ClaimIfMoored(ZDO zdo, Vector3 at, bool crewed)
        {
            if (crewed)
            {
                return;
            }
            // The settlement a boat belongs to is found here, from the stones.
            float within = InnConfig.FisherRange.Value + 20f;
            Vector3 home = Vector3.zero;
            float nearest = float.MaxValue;
            foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
            {
                float d = Utils.DistanceXZ(at, record.Position);
                if (d <= within && d < nearest)
                {
                    nearest = d;
                    home = record.Position;
                }
            }
            // No stone within reach leaves home at zero, and the hull is left alone.
            if (home == Vector3.zero || !Ownership.TakeAbandoned(zdo))
            {
                return;
            }
            // Home only: its berth is set later, where a fisherman moors it.
            zdo.Set("inn_boat_home", home);
            Diagnostics.Log($"Innangard[boats]: a hull lying {nearest:0}m off the stone at " +
                            $"{home.x:0}, {home.z:0} is now that settlement's; its berth is whatever a " +
                            $"fisherman moors it at");
        }

        // A settler aboard the hull counts as crew.
        private static bool CarryingAResident(Ship ship)
        {
            foreach (SettlerController settler in SettlerController.Instances)
            {
                if (settler != null && settler.Valid && settler.IsAboard(ship))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool Aboard(ZDO zdo)
        {
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            Ship ship = view != null ? view.GetComponent<Ship>() : null;
            return ship != null && ship.m_players != null && ship.m_players.Count > 0;
        }

        private static void Forget(ZNetView view, Ship ship)
        {
            if (!Ownership.Take(view))
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            zdo.Set("inn_boat_home", Vector3.zero);
            zdo.Set("inn_boat_moor", Vector3.zero);
            Diagnostics.Log("Innangard[boats]: " + ship.name + " has been sailed away by its crew and is no longer the settlement's to keep");
        }

        // A hull that has left the world is reported with its durability when
        // it was saved, the water under it, and how far the keeper had last
        // moved it.
        internal static void NoteGone(ZDO zdo)
        {
            // Before the first keeper pass the hash set is empty and nothing is reported.
            if (HullHashes.Count == 0 || !HullHashes.Contains(zdo.GetPrefab()))
            {
                return;
            }
            Vector3 home = zdo.GetVec3("inn_boat_home", Vector3.zero);
            Vector3 at = zdo.GetPosition();
            string last;
            Move moved;
            last = Moves.TryGetValue(zdo.m_uid, out moved)
                ? $"the keeper moved it {moved.Distance:0}m {Time.time - moved.At:0}s ago ({(moved.WasLoaded ? "while it was loaded" : "while nobody was near it")})"
                : "the keeper had not moved it this session";
            Diagnostics.Log($"Innangard[boats]: a hull is gone from the world at {at.x:0}, {at.y:0.0}, {at.z:0} - " +
                            (home == Vector3.zero ? "not a settlement's boat" : $"the boat of the settlement at {home.x:0}, {home.z:0}") +
                            $"; health {zdo.GetFloat(ZDOVars.s_health, -1f):0} when it went, water here {ShipHelm.WaterDepth(at):0.0}m deep; " + last);
            // The entry is dropped so Moves does not grow with hulls that have left.
            Moves.Remove(zdo.m_uid);
        }

        // A spot that will keep a hull, and one no other hull already lies at:
        // its own mooring first, then a short ring around the mooring, and only
        // then a ring around the settlement's stone.
        private static bool TryBerth(Vector3 moor, Vector3 home, ZDO moving, out Vector3 berth)
        {
            berth = Vector3.zero;
            bool hasMoor = moor != Vector3.zero;
            // Its own moor first, if the water there is deep enough and free.
            if (hasMoor && ShipHelm.WaterDepth(moor) >= MooringDepth && !Taken(moor, moving))
            {
                berth = Afloat(moor);
                return true;
            }
            // Then close by the moor, before going back to the stone.
            if (hasMoor && Ring(moor, Clearance, Clearance * 3f, moving, out berth))
            {
                return true;
            }
            // The stone ring starts at 6m and runs out to the fisher range in 2m steps; if nothing
            // qualifies the boat stays put.
            return Ring(home, 6f, InnConfig.FisherRange.Value, moving, out berth);
        }

        private static bool Ring(Vector3 middle, float from, float to, ZDO moving, out Vector3 berth)
        {
            berth = Vector3.zero;
            for (float r = from; r <= to; r += 2f)
            {
                // At least 8 points per circle, otherwise about one per metre of radius, e.g. r=21
                // tries 21 directions about 17 degrees apart.
                int around = Mathf.Max(8, Mathf.RoundToInt(r));
                for (int i = 0; i < around; i++)
                {
                    float a = i * (360f / around) * Mathf.Deg2Rad;
                    Vector3 spot = middle + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * r;
                    if (ShipHelm.WaterDepth(spot) >= MooringDepth && !Taken(spot, moving))
                    {
                        berth = Afloat(spot);
                        return true;
                    }
                }
            }
            return false;
        }

        private static Vector3 Afloat(Vector3 at)
        {
            // The height is set to Every, 30, not to a measured water level; only x and z come
            // from the search.
            at.y = Every;
            return at;
        }

        private static List<string> HullNames()
        {
            if (_scene == ZNetScene.instance && Hulls.Count > 0)
            {
                return Hulls;
            }
            _scene = ZNetScene.instance;
            Hulls.Clear();
            HullHashes.Clear();
            foreach (GameObject go in _scene.m_prefabs)
            {
                if (go != null && go.GetComponent<Ship>() != null)
                {
                    Hulls.Add(go.name);
                    HullHashes.Add(go.name.GetStableHashCode());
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

        private static readonly Dictionary<ZDOID, Move> Moves = new Dictionary<ZDOID, Move>();
    }
}
