/*
 * Collects the stations that belong to a cook or smith, then judges them in two passes: first
 * every station must test as roofed, so a single open-air station gives Scattered before any
 * grouping is done, and then SettlerLodging.Groups must find exactly one cluster. A null settler,
 * any other role, or a cook or smith with no qualifying stations yields an empty list and so
 * NotAsked.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    // Whether a cook's or smith's stations form one roofed workshop, judged
    // the way SettlerLodging judges beds; other roles are not asked.
    internal static class SettlerWorkshop
    {
        internal enum Verdict { NotAsked, OneWorkshop, Scattered }

        /// <summary>
        /// Handed to SettlerLodging.Groups together with WorkshopUp as the spans used to cluster
        /// the stations.
        /// </summary>
        private const float WorkshopAcross = 12f;
        private const float WorkshopUp = 4f;

        internal static Verdict Judge(SettlerController settler)
        {
            List<Transform> stations = StationsOf(settler);
            if (stations.Count == 0) return Verdict.NotAsked;

            foreach (Transform st in stations)
            {
                // The roof probe is taken one unit above the station's pivot, not at the pivot
                // itself.
                if (!SettlerLodging.UnderRoof(st.position + Vector3.up))
                    return Verdict.Scattered;
            }

            // Two or more clusters, such as a forge in one hall and a workbench in another, fall
            // through to Scattered.
            if (SettlerLodging.Groups(stations, WorkshopAcross, WorkshopUp) == 1)
                return Verdict.OneWorkshop;

            return Verdict.Scattered;
        }

        private static List<Transform> StationsOf(SettlerController settler)
        {
            var list = new List<Transform>();
            if (settler == null) return list;
            switch (settler.Role)
            {
                case SettlerRole.Cook:
                    foreach (CookingStation st in SceneObjectCache.Get<CookingStation>(1f))
                        if (st != null && Ours(settler, st)) list.Add(st.transform);
                    break;
                case SettlerRole.Smith:
                    // Smith benches come from the game's static list of crafting stations, while
                    // cooking stations come from SceneObjectCache.
                    var stations = CraftingStation.m_allStations;
                    foreach (CraftingStation st in stations)
                        if (st != null && IsSmithBench(st) && Ours(settler, st)) list.Add(st.transform);
                    break;
            }
            return list;
        }

        private static bool IsSmithBench(CraftingStation station)
        {
            string name = Utils.GetPrefabName(station.gameObject);
            // Only these two prefab names count as smith benches, so any other crafting station is
            // ignored.
            return name == "forge" || name == "piece_workbench";
        }

        private static bool Ours(SettlerController settler, Component station)
        {
            if (!station.gameObject.activeInHierarchy) return false;
            if (!settler.InSettlementArea(station.transform.position)) return false;
            if (SettlementMarks.StationOff(station)) return false;
            // The Piece may sit on the station itself or on a parent; a station with no Piece, or
            // one not placed by a player, is rejected.
            Piece piece = station.GetComponent<Piece>() ?? station.GetComponentInParent<Piece>();
            return piece != null && piece.IsPlacedByPlayer();
        }
    }
}
