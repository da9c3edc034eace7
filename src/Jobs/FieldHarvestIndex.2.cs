using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Jobs
{
    internal static class FieldHarvestIndex
    {
        private const float SoonestRescan = 5f;
        private const float LatestRescan = 60f;
        private const float LatestRescanWithBushes = 15f;

        // The farmer's ready-crop query. Each field is swept with one OverlapSphere, and the result is
        // cached. Between sweeps, the hot path only rechecks the cached pickables with CanBePicked().
        //
        // A field is rescanned when:
        //   * its crop, radius or position changes;
        //   * the soonest Plant in the sweep should have ripened;
        //   * a picked bush may have regrown (at most 15 s after the last scan);
        //   * or otherwise after 60 s.
        internal static List<Pickable> RipeIn( FarmMarker field )
        {
            // Keyed by instance id, so a destroyed field's entry stays until the wholesale clear.
            int id = field.GetInstanceID( );
            if ( !ByField.TryGetValue( id, out Entry entry ) )
            {
                // Entries are never removed one by one, so the cache is emptied wholesale once it grows large.
                if ( ByField.Count > 128 ) ByField.Clear( );
                entry = new Entry( );
                ByField[ id ] = entry;
            }

            // A change of crop, radius or position forces a rescan.
            if ( (object)entry.ScannedCrop != (object)field.Crop || !Mathf.Approximately( entry.ScannedRadius, field.Radius )
                    || ( entry.ScannedAt - field.Position ).sqrMagnitude > 0.25f
                    || Time.time >= entry.NextScanAt )
                Scan( field, entry );

            // Drop cached entries that are gone or can no longer be picked.
            entry.Ripe.RemoveAll( ripe => ripe == null || !ripe.CanBePicked( ) );
            // The returned list is the cached one; callers see later removals and must not hold it
            // across calls.
            return entry.Ripe;
        }

        internal static void Picked( FarmMarker field, Pickable pickable )
        {
            if ( field != null && ByField.TryGetValue( field.GetInstanceID( ), out Entry entry ) )
                entry.Ripe.Remove( pickable );
        }

        private static void Scan( FarmMarker field, Entry entry )
        {
            entry.Ripe.Clear( );
            entry.ScannedAt = field.Position;
            entry.ScannedRadius = field.Radius;
            entry.ScannedCrop = field.Crop;
            // Seen is shared static scratch, so it must be cleared per sweep; one set holds both
            // Pickable and Plant ids, relying on distinct instance ids.
            Seen.Clear( );
            float next = LatestRescan;
            if ( field.Crop != null )
            {
                int count = Physics.OverlapSphereNonAlloc( field.Position, field.Radius, Hits, CropLayers,
                                                           QueryTriggerInteraction.Collide );
                // A full buffer means OverlapSphereNonAlloc may have dropped colliders; the sweep
                // still uses what it got.
                if ( count == Hits.Length )
                    Diagnostics.Log(
                        $"Innangard[farm]: field at {field.Position:F0} filled the harvest scan buffer ({count}); some crops may be missed until the next scan" );
                for ( int h = 0; h < count; h++ )
                {
                    Collider c = Hits[ h ];
                    if ( c == null ) continue;

                    Pickable pickable = c.GetComponentInParent<Pickable>( );
                    if ( pickable != null && Seen.Add( pickable.GetInstanceID( ) ) )
                    {
                        // Seen keeps a multi-collider prefab to one entry; the radius check trims the overlap.
                        if ( Vector3.Distance( pickable.transform.position, field.Position ) <= field.Radius
                                && FarmerJob.IsSameCropFamily( pickable, field.Crop ) )
                        {
                            if ( pickable.CanBePicked( ) ) entry.Ripe.Add( pickable );
                            else next = Mathf.Min( next, LatestRescanWithBushes );
                        }
                    }

                    // Checked on every hit, not only when no Pickable matched, because the same
                    // object may carry both components.
                    Plant plant = c.GetComponentInParent<Plant>( );
                    if ( plant != null && Seen.Add( plant.GetInstanceID( ) ) )
                    {
                        float seconds = TimeToRipen( plant );
                        if ( seconds >= 0 ) next = Mathf.Min( next, seconds );
                    }
                }
            }

            // Clamp keeps a new sweep 5 to 60 s away: a Plant already due (0 s) waits 5 s rather
            // than rescanning each call, e.g. next 2 gives NextScanAt = now + 5.
            entry.NextScanAt = Time.time + Mathf.Clamp( next, SoonestRescan, LatestRescan );
        }

        // Seconds until this Plant becomes ripe, or -1 when it is not growing.
        private static float TimeToRipen( Plant plant )
        {
            // A Plant without a valid network view has no readable growth state, so it is treated
            // as not growing.
            if ( plant.m_nview == null || !plant.m_nview.IsValid( ) ) return -1;
            if ( plant.GetStatus( ) != Plant.Status.Healthy ) return -1;
            // Clamped at 0 so an overdue Plant counts as due now rather than negative.
            return Mathf.Max( 0, plant.m_growTime - (float)plant.TimeSincePlanted( ) );
        }

        private static readonly Dictionary<int, Entry> ByField = new Dictionary<int, Entry>( );

        private static readonly int CropLayers =
            LayerMask.GetMask( "Default", "static_solid", "Default_small", "piece", "piece_nonsolid" );

        private static readonly Collider[] Hits = new Collider[ 2048 ];
        private static readonly HashSet<int> Seen = new HashSet<int>( );

        private sealed class Entry
        {
            /// <summary>
            /// Zero on a new entry, so the first call always sweeps.
            /// </summary>
            internal float NextScanAt;
            internal Vector3 ScannedAt;
            internal float ScannedRadius;
            internal CropKind ScannedCrop;
            internal readonly List<Pickable> Ripe = new List<Pickable>( );
        }
    }
}
