using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

// <summary>
// Where a guard stands when it is not walking its beat.
// </summary>
namespace Innangard
{
    // <summary>
    // A placed post a guard can hold while standing watch.
    //
    // Holding keeps more than one guard from piling up on the same post.
    // A hold lapses once its guard no longer holds the post or has not renewed it in a while.
    // </summary>
    internal sealed class WatchPost : MonoBehaviour
    {
        internal static readonly List<WatchPost> Instances = new List<WatchPost>();
        private static readonly Dictionary<WatchPost, Claim> Holders = new Dictionary<WatchPost, Claim>();
        private ZNetView _nview;
        private Piece _piece;

        // <summary>Whether the post has a live network view.</summary>
        internal bool IsValid => _nview != null && _nview.IsValid();
        private long OwnerId => _piece != null ? _piece.GetCreator() : 0L;
        internal Vector3 Position => transform.position;
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            if (!Instances.Contains(this))
            {
                Instances.Add(this);
            }
        }

        private void OnDestroy()
        {
            Instances.Remove(this);
            Holders.Remove(this);
        }
        internal bool BelongsTo(Frithstone frithstone)
        {
            return IsValid && PatrolPoint.MarkerBelongsTo(transform.position, OwnerId, frithstone);
        }

        // <summary>
        // Whether this guard may take the post: it is free when nobody holds it, when this guard does,
        // or when the holder is gone, no longer holds it, or has not renewed its hold in a while.
        // </summary>
        internal bool FreeFor(SettlerController guard)
        {
            if (!Holders.TryGetValue(this, out Claim claim) || claim.Guard == guard)
            {
                return true;
            }
            // A hold lapses after five seconds without renewal; a guard must call Take again to
            // keep it.
            return claim.Guard == null || !claim.Guard.IsValidSettler || !ReferenceEquals(claim.Guard.Watch.WatchPostHeld, this) || Time.time - claim.At > ClaimLapses;
        }
        internal void Take(SettlerController guard)
        {
            // Taking replaces any existing hold without checking FreeFor, so callers should check
            // first.
            Holders[this] = new Claim
            {
                Guard = guard,
                At = Time.time
            };
        }
        internal void Release(SettlerController guard)
        {
            // Only the holder can release, so a guard whose hold was taken over cannot clear the
            // new one.
            if (Holders.TryGetValue(this, out Claim claim) && claim.Guard == guard)
            {
                Holders.Remove(this);
            }
        }

        internal static List<WatchPost> PostsFor(Frithstone frithstone, Vector3 near)
        {
            // Invalid posts are left out by BelongsTo; posts are ordered nearest first.
            return Instances.Where(post => post != null && post.BelongsTo(frithstone))
                .OrderBy(post => Vector3.Distance(post.Position, near))
                .ToList();
        }

        private struct Claim
        {
            internal SettlerController Guard;
            internal float At;
        }
        private const float ClaimLapses = 5f;
    }
}
