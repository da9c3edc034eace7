/*
 * Saves a selection of pieces on a ZDO in two parts: a base64 ZPackage list of their ids, and a
 * versioned identity record for each (id, position, prefab name, creator). Resolve first keeps
 * saved ids that still appear among the available marks. For each missing id, it looks up the
 * stored identity and takes the nearest unused candidate that has the same prefab and creator and
 * lies within SamePlace. Only when every saved entry resolves and this peer owns the view does it
 * rewrite the list and refresh the identities. The Of overloads turn patrol points, fields and
 * doors into marks that callers pass in as available.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Innangard.Blockers;
using Innangard.Jobs;

namespace Innangard
{
    /// <summary>
    /// Encodes a homeland's saved selections of patrol points, fields and doors, and restores a selection when
    /// the chosen piece was rebuilt in the same place by the same creator and so carries a new ZDO id.
    /// </summary>
    internal static class SettlementRoutes
    {
        /// <summary>
        /// Largest distance in world units between a stored position and a candidate for the
        /// candidate to count as the same piece rebuilt.
        /// </summary>
        private const float SamePlace = 0.85f;
        /// <summary>
        /// Both encoders keep at most this many entries, and both decoders clamp the count they
        /// read to it.
        /// </summary>
        private const int MostEntries = 64;
        /// <summary>
        /// Written first by EncodeIdentity; DecodeIdentity returns an empty list for any other
        /// value.
        /// </summary>
        private const int IdentityVersion = 1;

        internal static string EncodeIds(IEnumerable<ZDOID> ids)
        {
            // ZDOID.None and duplicates are dropped before the cap, so 70 ids with 10 repeats keep
            // all 60 distinct ones; null input writes a count of zero.
            var selected = (ids == null
                ? null
                : ids.Where(id => id != ZDOID.None).Distinct().Take(MostEntries).ToList()) ?? new List<ZDOID>();
            // The layout is a count followed by that many ids, and DecodeIds reads them back in
            // the same order.
            ZPackage package = new ZPackage();
            package.Write(selected.Count);
            foreach (ZDOID id in selected)
                package.Write(id);
            return package.GetBase64();
        }

        internal static List<ZDOID> DecodeIds(string encoded)
        {
            List<ZDOID> ids = new List<ZDOID>();
            if (string.IsNullOrEmpty(encoded)) return ids;
            try
            {
                ZPackage package = new ZPackage(encoded);
                // A negative count reads as zero and anything above 64 reads as 64.
                int count = Mathf.Clamp(package.ReadInt(), 0, MostEntries);
                for (int index = 0; index < count; ++index)
                {
                    ZDOID id = package.ReadZDOID();
                    // Repeated and None ids are skipped, so the result never holds duplicates.
                    if (id != ZDOID.None && !ids.Contains(id)) ids.Add(id);
                }
            }
            catch (Exception exception)
            {
                // Ids read before a truncated or malformed package failed are kept and returned.
                Diagnostics.Log("Innangard[routing]: invalid saved list: " + exception.Message);
            }
            return ids;
        }

        internal static string EncodeIdentity(IEnumerable<RouteMark> marks)
        {
            // Null marks are removed, but unlike EncodeIds, duplicate ids are not.
            var available = (marks == null
                ? null
                : marks.Where(mark => mark != null).Take(MostEntries).ToList()) ?? new List<RouteMark>();
            ZPackage package = new ZPackage();
            package.Write(IdentityVersion);
            package.Write(available.Count);
            // Each entry is the id, x, y and z as floats, the prefab name (null becomes empty),
            // then the creator; DecodeIdentity reads the fields in exactly this order.
            foreach (RouteMark mark in available)
            {
                package.Write(mark.Id);
                package.Write(mark.Position.x);
                package.Write(mark.Position.y);
                package.Write(mark.Position.z);
                package.Write(mark.Prefab ?? string.Empty);
                package.Write(mark.Creator);
            }
            return package.GetBase64();
        }

        internal static List<RouteMark> DecodeIdentity(string encoded)
        {
            List<RouteMark> marks = new List<RouteMark>();
            if (string.IsNullOrEmpty(encoded)) return marks;
            try
            {
                ZPackage package = new ZPackage(encoded);
                // A version mismatch yields no identities, so Resolve can then keep only exact id
                // matches.
                if (package.ReadInt() != IdentityVersion) return marks;
                int count = Mathf.Clamp(package.ReadInt(), 0, MostEntries);
                for (int index = 0; index < count; ++index)
                {
                    marks.Add(new RouteMark
                    {
                        Id = package.ReadZDOID(),
                        Position = new Vector3(package.ReadSingle(), package.ReadSingle(), package.ReadSingle()),
                        Prefab = package.ReadString(),
                        Creator = package.ReadLong()
                    });
                }
            }
            catch (Exception exception)
            {
                Diagnostics.Log("Innangard[routing]: invalid saved identity: " + exception.Message);
                // Any read failure discards every entry, including those already read.
                marks.Clear();
            }
            return marks;
        }

        internal static void StoreIdentity(ZDO zdo, string identityKey, IEnumerable<ZDOID> ids, IEnumerable<RouteMark> available)
        {
            Dictionary<ZDOID, RouteMark> byId = ById(available);
            // Keeps the order of ids and drops any id with no mark in available; ids must not be
            // null.
            List<RouteMark> identities = ids.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
            zdo.Set(identityKey, EncodeIdentity(identities));
        }

        internal static List<ZDOID> Resolve(ZNetView view, string listKey, string identityKey,
            IEnumerable<RouteMark> available, string label)
        {
            // An invalid view yields an empty list without touching a ZDO.
            if (view == null || !view.IsValid()) return new List<ZDOID>();
            ZDO zdo = view.GetZDO();
            List<ZDOID> saved = DecodeIds(zdo.GetString(listKey, string.Empty));
            // With nothing saved, the identity key is left as it is.
            if (saved.Count == 0) return saved;

            // Among duplicate ids the first mark wins, and None ids are excluded so they can never
            // match.
            List<RouteMark> candidates = available
                .Where(mark => mark != null && mark.Id != ZDOID.None)
                .GroupBy(mark => mark.Id)
                .Select(group => group.First())
                .ToList();
            Dictionary<ZDOID, RouteMark> currentById = candidates.ToDictionary(mark => mark.Id);
            Dictionary<ZDOID, RouteMark> previousById = ById(DecodeIdentity(zdo.GetString(identityKey, string.Empty)));
            HashSet<ZDOID> used = new HashSet<ZDOID>();
            List<RouteMark> selected = new List<RouteMark>();
            bool repaired = false;

            foreach (ZDOID savedId in saved)
            {
                RouteMark exact;
                // used.Add fails when an earlier replacement already claimed this id; for saved
                // [A, B], if A is missing and replaced by B, then B falls through to the
                // replacement search below.
                if (currentById.TryGetValue(savedId, out exact) && used.Add(exact.Id))
                {
                    selected.Add(exact);
                    continue;
                }

                RouteMark was;
                // A missing id with no stored identity, or with an empty prefab name, is dropped
                // from the result.
                if (!previousById.TryGetValue(savedId, out was) || string.IsNullOrEmpty(was.Prefab)) continue;
                // With the old position at the origin, candidates at 0.3 and 0.6 both qualify and
                // 0.3 is chosen, while one at 0.9 is excluded.
                RouteMark replacement = candidates
                    .Where(candidate => !used.Contains(candidate.Id) && candidate.Creator == was.Creator &&
                        string.Equals(candidate.Prefab, was.Prefab, StringComparison.Ordinal) &&
                        Vector3.Distance(candidate.Position, was.Position) <= SamePlace)
                    .OrderBy(candidate => Vector3.Distance(candidate.Position, was.Position))
                    .FirstOrDefault();
                // An unmatched entry makes selected shorter than saved, which blocks the rewrite
                // below.
                if (replacement == null) continue;

                used.Add(replacement.Id);
                selected.Add(replacement);
                repaired = true;
            }

            List<ZDOID> resolved = selected.Select(mark => mark.Id).ToList();
            // A partial match returns only what it found and leaves the stored list and identities
            // unchanged, so a later call can still match the missing entries.
            if (selected.Count == saved.Count && view.IsOwner())
            {
                // The id list is rewritten only when an entry was replaced or the resolved order
                // differs from the saved one.
                if (repaired || !saved.SequenceEqual(resolved)) zdo.Set(listKey, EncodeIds(resolved));
                // Identities are refreshed on every full resolve, so they carry the current ids
                // and positions.
                zdo.Set(identityKey, EncodeIdentity(selected));
                if (repaired)
                {
                    Diagnostics.Log(string.Format(
                        "Innangard[{0}]: restored {1} saved selection(s) after ZDO identity changed.",
                        label, selected.Count));
                }
            }
            return resolved;
        }

        internal static RouteMark Of(PatrolPoint point)
        {
            if (point == null) return null;
            // The Piece may sit on the point or a parent; without one, the prefab name comes from
            // the point's own object and the creator is 0.
            Piece piece = point.GetComponent<Piece>() ?? point.GetComponentInParent<Piece>();
            return new RouteMark
            {
                Id = point.PersistentId,
                Position = point.Position,
                Prefab = MaterialFilters.PrefabName(piece != null ? piece.gameObject : point.gameObject),
                Creator = piece != null ? piece.GetCreator() : 0L
            };
        }

        internal static RouteMark Of(FarmMarker field)
        {
            // Invalid fields give null, which EncodeIdentity and ById skip.
            if (field == null || !field.IsValid) return null;
            Piece piece = field.GetComponent<Piece>();
            return new RouteMark
            {
                Id = field.PersistentId,
                Position = field.Position,
                Prefab = MaterialFilters.PrefabName(piece != null ? piece.gameObject : field.gameObject),
                Creator = piece != null ? piece.GetCreator() : 0L
            };
        }

        internal static RouteMark Of(Door door)
        {
            // The id is the door's ZDO uid, so a door without a valid ZNetView gives null.
            if (door?.m_nview == null || !door.m_nview.IsValid()) return null;
            Piece piece = door.GetComponent<Piece>() ?? door.GetComponentInParent<Piece>();
            return new RouteMark
            {
                Id = door.m_nview.GetZDO().m_uid,
                Position = door.transform.position,
                Prefab = MaterialFilters.PrefabName(piece != null ? piece.gameObject : door.gameObject),
                Creator = piece != null ? piece.GetCreator() : 0L
            };
        }

        /// <summary>
        /// Null and None marks are skipped, and the first mark for each id wins.
        /// </summary>
        private static Dictionary<ZDOID, RouteMark> ById(IEnumerable<RouteMark> marks)
        {
            return marks.Where(mark => mark != null && mark.Id != ZDOID.None)
                .GroupBy(mark => mark.Id)
                .ToDictionary(group => group.Key, group => group.First());
        }

        /// <summary>
        /// What Resolve needs to recognise a selected piece after it has been rebuilt under a new
        /// id.
        /// </summary>
        internal sealed class RouteMark
        {
            internal ZDOID Id;
            internal Vector3 Position;
            internal string Prefab;
            internal long Creator;
        }
    }
}
