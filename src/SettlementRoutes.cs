/*
 * Saves an ordered list of object ids in a ZDO string and brings it back after those ids have
 * changed. Each list is stored twice: as base64 ids under one key, and under a second key as an
 * identity plot holding each entry's position, prefab name and creator. The Of overloads build
 * those marks from patrol posts, farm markers and doors. Resolve matches saved ids against the
 * marks available now and falls back to the remembered identity when an id no longer exists. The
 * repaired list is written back only by the ZDO's owner, and only when every entry resolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard
{
    /// Stores route order by persisted object identity instead of live Unity
    /// references. Resolution replaces an old identity that can be matched back
    /// to its remembered prefab/creator/position. Only the owner of the shared
    /// ZDO writes the repaired order back.
    internal static class SettlementRoutes
    {
        /// <summary>
        /// Match radius in world units for a replacement. A candidate 0.5 away qualifies; one 0.9
        /// away does not.
        /// </summary>
        private const float SamePlace = 85f / 100f;
        /// <summary>
        /// Both encoders and both decoders cap lists at this many entries, so a damaged count
        /// cannot drive a huge read.
        /// </summary>
        private const int MostEntries = 64;
        /// <summary>
        /// Written first in every identity plot. A plot whose first value differs decodes as empty,
        /// and Resolve can then keep only exact id matches.
        /// </summary>
        private const int IdentityVersion = 1;

        internal static string EncodeIds(IEnumerable<ZDOID> ids)
        {
            // Null input encodes a count of zero. Order is kept; None and repeated ids are dropped
            // before the cap.
            List<ZDOID> values = (ids == null ? null : ids.Where(id => id != ZDOID.None).Distinct().Take(MostEntries).ToList()) ?? new List<ZDOID>();
            ZPackage package = new ZPackage();
            package.Write(values.Count);
            foreach (ZDOID id in values) package.Write(id);
            return package.GetBase64();
        }

        internal static List<ZDOID> DecodeIds(string encoded)
        {
            List<ZDOID> ids = new List<ZDOID>();
            if (string.IsNullOrEmpty(encoded)) return ids;
            try
            {
                ZPackage package = new ZPackage(encoded);
                // A negative or huge stored count clamps into 0..64. If the package holds fewer
                // ids than the count, the read throws into the catch below.
                int count = Mathf.Clamp(package.ReadInt(), 0, MostEntries);
                for (int index = 0; index < count; index++)
                {
                    ZDOID id = package.ReadZDOID();
                    // Repeated ids are skipped here, so a later copy never shifts the order.
                    if (id != ZDOID.None && !ids.Contains(id)) ids.Add(id);
                }
            }
            catch (Exception exception)
            {
                // Ids read before the failure are still returned; only the identity decoder
                // discards partial results.
                Diagnostics.Log("Innangard[routing]: invalid saved list: " + exception.Message);
            }
            return ids;
        }

        internal static string EncodeIdentity(IEnumerable<RouteMark> marks)
        {
            List<RouteMark> values = (marks == null ? null : marks.Where(mark => mark != null).Take(MostEntries).ToList()) ?? new List<RouteMark>();
            ZPackage package = new ZPackage();
            package.Write(IdentityVersion);
            package.Write(values.Count);
            // Field order here must match the reads in DecodeIdentity exactly. A null prefab is
            // written as empty, and Resolve never uses a mark with an empty prefab as a template.
            foreach (RouteMark mark in values)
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
                if (package.ReadInt() != IdentityVersion) return marks;
                int count = Mathf.Clamp(package.ReadInt(), 0, MostEntries);
                for (int index = 0; index < count; index++)
                {
                    marks.Add(new RouteMark
                    {
                        Id = package.ReadZDOID(),
                        Position = new Vector3(package.ReadSingle(), package.ReadSingle(), package.ReadSingle()),
                        Prefab = package.ReadString(),
                        Creator = package.ReadLong(),
                    });
                }
            }
            catch (Exception exception)
            {
                Diagnostics.Log("Innangard[routing]: invalid saved identity: " + exception.Message);
                // Any read error returns no marks rather than a partial set.
                marks.Clear();
            }
            return marks;
        }

        internal static void StoreIdentity(ZDO zdo, string identityKey, IEnumerable<ZDOID> ids, IEnumerable<RouteMark> available)
        {
            Dictionary<ZDOID, RouteMark> byId = ById(available);
            // Follows the order of ids. An id with no available mark is left out of the identity
            // plot.
            List<RouteMark> marks = ids.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
            zdo.Set(identityKey, EncodeIdentity(marks));
        }

        internal static List<ZDOID> Resolve(ZNetView view, string listKey, string identityKey, IEnumerable<RouteMark> available, string label)
        {
            if (view == null || !view.IsValid()) return new List<ZDOID>();
            ZDO zdo = view.GetZDO();
            List<ZDOID> ids = DecodeIds(zdo.GetString(listKey, string.Empty));
            if (ids.Count == 0) return ids;

            // Keeps only the first mark for each id, so ToDictionary on the next line cannot fail
            // on duplicates.
            List<RouteMark> current = available.Where(mark => mark != null && mark.Id != ZDOID.None).GroupBy(mark => mark.Id).Select(group => group.First()).ToList();
            Dictionary<ZDOID, RouteMark> byId = current.ToDictionary(mark => mark.Id);
            Dictionary<ZDOID, RouteMark> remembered = ById(DecodeIdentity(zdo.GetString(identityKey, string.Empty)));
            HashSet<ZDOID> used = new HashSet<ZDOID>();
            List<RouteMark> resolved = new List<RouteMark>();
            bool changed = false;

            foreach (ZDOID id in ids)
            {
                RouteMark exact;
                // used.Add fails for an id that is already in the result, so each object appears
                // at most once.
                if (byId.TryGetValue(id, out exact) && used.Add(exact.Id))
                {
                    resolved.Add(exact);
                    continue;
                }

                RouteMark was;
                // A saved id that is gone and has no remembered prefab is dropped from the result.
                if (!remembered.TryGetValue(id, out was) || string.IsNullOrEmpty(was.Prefab)) continue;
                // A replacement needs the same creator, the same prefab (ordinal comparison) and a
                // position within SamePlace, and it must not be used yet. The nearest one wins:
                // with a mark remembered at the origin, candidates 0.3 and 0.7 away both qualify
                // and the 0.3 one is taken.
                RouteMark replacement = current
                    .Where(candidate => !used.Contains(candidate.Id)
                        && candidate.Creator == was.Creator
                        && string.Equals(candidate.Prefab, was.Prefab, StringComparison.Ordinal)
                        && Vector3.Distance(candidate.Position, was.Position) <= SamePlace)
                    .OrderBy(candidate => Vector3.Distance(candidate.Position, was.Position))
                    .FirstOrDefault();
                if (replacement == null) continue;

                used.Add(replacement.Id);
                resolved.Add(replacement);
                changed = true;
            }

            List<ZDOID> resolvedIds = resolved.Select(mark => mark.Id).ToList();
            // If even one entry failed to resolve, the caller gets the shorter list but both
            // stored keys stay as they were.
            if (resolved.Count == ids.Count && view.IsOwner())
            {
                // The id list is rewritten only when it differs. The identity plot is always
                // refreshed, so it records current positions.
                if (changed || !ids.SequenceEqual(resolvedIds)) zdo.Set(listKey, EncodeIds(resolvedIds));
                zdo.Set(identityKey, EncodeIdentity(resolved));
                if (changed) Diagnostics.Log($"Innangard[{label}]: restored {resolved.Count} saved selection(s) after ZDO identity changed.");
            }
            return resolvedIds;
        }

        internal static RouteMark Of(PatrolPoint point)
        {
            if (point == null) return null;
            // Looks for the Piece on the object and then on its parents. Without one, the mark
            // falls back to the object's own prefab name and creator 0.
            Piece piece = point.GetComponent<Piece>() ?? point.GetComponentInParent<Piece>();
            return new RouteMark
            {
                Id = point.PersistentId,
                Position = point.Position,
                Prefab = MaterialFilters.PrefabName(piece != null ? piece.gameObject : point.gameObject),
                Creator = piece != null ? piece.GetCreator() : 0L,
            };
        }

        internal static RouteMark Of(FarmMarker field)
        {
            if (field == null || !field.IsValid) return null;
            Piece piece = field.GetComponent<Piece>();
            return new RouteMark
            {
                Id = field.PersistentId,
                Position = field.Position,
                Prefab = MaterialFilters.PrefabName(piece != null ? piece.gameObject : field.gameObject),
                Creator = piece != null ? piece.GetCreator() : 0L,
            };
        }

        internal static RouteMark Of(Door door)
        {
            // A door without a valid network view gives no mark, because its id comes from that
            // view's ZDO.
            if (door == null || door.m_nview == null || !door.m_nview.IsValid()) return null;
            Piece piece = door.GetComponent<Piece>() ?? door.GetComponentInParent<Piece>();
            return new RouteMark
            {
                Id = door.m_nview.GetZDO().m_uid,
                Position = door.transform.position,
                Prefab = MaterialFilters.PrefabName(piece != null ? piece.gameObject : door.gameObject),
                Creator = piece != null ? piece.GetCreator() : 0L,
            };
        }

        internal sealed class RouteMark
        {
            internal ZDOID Id;
            internal Vector3 Position;
            internal string Prefab;
            internal long Creator;
        }

        private static Dictionary<ZDOID, RouteMark> ById(IEnumerable<RouteMark> marks)
        {
            // Skips null marks and marks whose id is None. When several marks share an id, the
            // first one is kept.
            return marks
                .Where(mark => mark != null && mark.Id != ZDOID.None)
                .GroupBy(mark => mark.Id)
                .ToDictionary(group => group.Key, group => group.First());
        }
    }
}
