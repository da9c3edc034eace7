using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Jobs
{
    /// <summary>
    /// Per-field index of ripe crops, rebuilt on a schedule.
    ///
    /// The index is a snapshot: what it hands out is re-verified on every read, and the field is
    /// rescanned sooner while crops in it are close to ripening.
    /// </summary>
    internal static class FieldHarvestIndex
    {
        private const float SoonestRescan = 5f;
        private const float LatestRescan = 60f;

        // Rescan cap while the field holds crops that are picked or not yet pickable.
        private const float LatestRescanWithBushes = 15f;
        private static readonly Dictionary<int, Entry> ByField = new Dictionary<int, Entry>();

        private static readonly int CropLayers = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "item");

        /// <summary>
        /// Shared by every scan, so hits are valid only until the next Scan call.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[2048];
        /// <summary>
        /// One set serves both loops because a cache entry or a plant with several colliders can
        /// come up more than once.
        /// </summary>
        private static readonly HashSet<int> Seen = new HashSet<int>();

        private sealed class Entry
        {
            internal float NextScanAt;
            internal Vector3 ScannedAt;
            internal float ScannedRadius;
            internal CropKind ScannedCrop;
            internal readonly List<Pickable> Ripe = new List<Pickable>();
        }

        /// <summary>
        /// Indexed ripe crops of this field's crop species; empty when there are none.
        /// </summary>
        internal static List<Pickable> RipeIn(FarmMarker field)
        {
            int key = field.GetInstanceID();
            if (!ByField.TryGetValue(key, out Entry entry))
            {
                // Clearing drops every field's entry, so each field simply rescans on its next
                // read.
                if (ByField.Count > 128)
                {
                    // Bound the table without tracking destroyed fields.
                    ByField.Clear();
                }
                // A new entry has NextScanAt 0, so the check below always scans it on first read.
                entry = new Entry();
                ByField[key] = entry;
            }

            // Any change of crop, radius or a move of more than 0.5 units (0.25 squared)
            // invalidates the snapshot regardless of the timer.
            if (entry.ScannedCrop != field.Crop
                || !Mathf.Approximately(entry.ScannedRadius, field.Radius)
                || (entry.ScannedAt - field.Position).sqrMagnitude > 0.25f
                || Time.time >= entry.NextScanAt)
            {
                Scan(field, entry);
            }

            // Entries age between scans; re-verify what is handed out so a crop the player took
            // after the scan is not promised as work.
            entry.Ripe.RemoveAll(ripe =>
                ripe == null || !ripe.gameObject.activeInHierarchy || ripe.GetPicked() || !ripe.CanBePicked());
            // This is the entry's own list: the next scan of this field clears and refills it, so
            // callers must not hold it across calls.
            return entry.Ripe;
        }

        internal static void Picked(FarmMarker field, Pickable pickable)
        {
            if (field != null && ByField.TryGetValue(field.GetInstanceID(), out Entry entry))
            {
                entry.Ripe.Remove(pickable);
            }
        }

        private static void Scan(FarmMarker field, Entry entry)
        {
            entry.Ripe.Clear();
            entry.ScannedAt = field.Position;
            entry.ScannedRadius = field.Radius;
            entry.ScannedCrop = field.Crop;
            Seen.Clear();

            // Seconds until anything in the field next becomes worth visiting.
            float soonest = LatestRescan;
            // With no crop nothing is indexed and the field waits the full 60 s.
            if (field.Crop != null)
            {
                foreach (Pickable pickable in SceneObjectCache.Get<Pickable>(0.5f))
                {
                    if (pickable == null
                        || !pickable.gameObject.activeInHierarchy
                        || !Seen.Add(pickable.GetInstanceID())
                        || !FarmerJob.InField(field, pickable.transform.position, 0f)
                        || !FarmerJob.IsSameCropFamily(pickable, field.Crop))
                    {
                        continue;
                    }

                    // The shared cache may be slightly stale, so a crop a player has since taken
                    // can still be here with GetPicked() true.
                    if (!pickable.GetPicked() && pickable.CanBePicked())
                    {
                        entry.Ripe.Add(pickable);
                    }
                    else
                    {
                        // Picked or not yet pickable: this field will have work again, so look again sooner.
                        soonest = Mathf.Min(soonest, LatestRescanWithBushes);
                    }
                }

                FarmerJob.Column(field, 0f, out Vector3 p0, out Vector3 p1, out float radius);
                int hit = Physics.OverlapCapsuleNonAlloc(p0, p1, radius, Hits, CropLayers, QueryTriggerInteraction.Collide);
                if (hit == Hits.Length)
                {
                    // A full buffer means some colliders in the field were not returned.
                    Diagnostics.Log($"Innangard[farm]: field at {field.Position:F0} filled the harvest scan buffer ({hit}); some crops may be missed until the next scan");
                }

                for (int i = 0; i < hit; i++)
                {
                    Collider collider = Hits[i];
                    if (collider == null)
                    {
                        continue;
                    }

                    Plant plant = collider.GetComponentInParent<Plant>();
                    if (plant == null || !Seen.Add(plant.GetInstanceID()))
                    {
                        continue;
                    }

                    // Stalled plants return -1 and never shorten the wait; a ripe plant returns 0,
                    // which the clamp raises to 5 s.
                    float ripenIn = TimeToRipen(plant);
                    if (ripenIn >= 0f)
                    {
                        soonest = Mathf.Min(soonest, ripenIn);
                    }
                }
            }

            // Examples: a plant ripening in 2 s still waits 5 s; picked or unripe crops cap the
            // wait at 15 s; an empty field waits 60 s.
            entry.NextScanAt = Time.time + Mathf.Clamp(soonest, SoonestRescan, LatestRescan);
        }

        /// <summary>
        /// Seconds until this plant has finished growing (0 when it already has), or -1 when
        /// growth has stalled.
        /// </summary>
        private static float TimeToRipen(Plant plant)
        {
            if (plant.m_nview == null || !plant.m_nview.IsValid() || plant.GetStatus() != Plant.Status.Healthy)
            {
                return -1f;
            }

            return Mathf.Max(0f, plant.m_growTime - (float)plant.TimeSincePlanted());
        }

    }
}
