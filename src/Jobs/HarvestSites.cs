using System.Collections.Generic;
using Innangard;
using UnityEngine;

namespace Innangard.Jobs
{
    // The places a worker was standing when it did its harvest work, and what may still be collected
    // at them. Keyed on the spot the work was done rather than on where a drop lies. At most a fixed
    // number are kept; the oldest goes first, and each expires after its lifetime.
    internal sealed class HarvestSites
    {
        private readonly float _radius;
        private readonly float _lifetime;
        private readonly int _capacity;
        private readonly List<Site> _sites = new List<Site>();

        internal HarvestSites(float radius, float lifetime, int capacity)
        {
            _radius = radius;
            _lifetime = lifetime;
            _capacity = capacity;
        }

        internal int Count => _sites.Count;

        internal void Clear()
        {
            _sites.Clear();
        }

        internal void Mark(Vector3 position)
        {
            for (int i = 0; i < _sites.Count; i++)
            {
                // A mark within radius of an existing site only pushes back its expiry and keeps
                // its first position, so repeated work nearby does not move the site.
                if (Vector3.Distance(_sites[i].Position, position) <= _radius)
                {
                    _sites[i] = new Site { Position = _sites[i].Position,
                        ExpiresAt = Time.time + _lifetime };
                    return;
                }
            }
            // Index 0 is the earliest added; a refresh does not move a site, so the evicted one
            // may have been marked recently.
            if (_sites.Count >= _capacity)
                _sites.RemoveAt(0);
            _sites.Add(new Site
            {
                Position = position,
                ExpiresAt = Time.time + _lifetime
            });
        }

        internal void ForgetStale()
        {
            // Backwards, so RemoveAt does not skip the next entry.
            for (int i = _sites.Count - 1; i >= 0; i--)
            {
                // A site expires exactly at ExpiresAt, not one frame later.
                if (Time.time >= _sites[i].ExpiresAt)
                    _sites.RemoveAt(i);
            }
        }

        internal bool Covers(Vector3 position)
        {
            for (int i = 0; i < _sites.Count; i++)
            {
                if (Vector3.Distance(_sites[i].Position, position) <= _radius)
                    return true;
            }
            return false;
        }

        private struct Site
        {
            internal Vector3 Position;
            internal float ExpiresAt;
        }
    }
}
