/*
 * Lets clients see Residents whose own ZDOs never reach them, through a text roster that the
 * server stores on each stone's ZDO. On the server, Tick builds that roster and writes it,
 * throttled per stone through a Seen record kept in Looked. If another peer owns the stone's ZDO,
 * the text goes to that owner by RPC, and Receive stores it only when it came from the server. On
 * clients, Unseen reads the stored text through a one-slot parse cache. It returns only entries
 * that are not already known, loaded or spawned locally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// The whole roster, published on the realm by the server.
    /// </summary>
    /// <remarks>
    /// A ZDO exists on the machines it has been sent to, and on no other. In every save but the very
    /// first the hall is already built when somebody arrives, and a build's Residents are spawned only
    /// where THAT build is - which on a server is on the server.
    /// </remarks>
    internal static class RosterSnapshot
    {
        /// <summary>
        /// Key is the ZDO string field holding the roster, and Rpc is the name used to forward it
        /// to the stone's owner.
        /// </summary>
        internal const string Key = "inn_roster_snapshot";
        internal const string Rpc = "inn_RosterSnapshot";

        private const float Every = 5f;
        /// <summary>
        /// Build divides positions by Grid, rounds, and multiplies by 64, e.g. x = 100 gives
        /// RoundToInt(1.5625) = 2, so 128.
        /// </summary>
        private const float Grid = 64f;
        private const float PositionsEvery = 60f;
        private const float PruneEvery = 60f;
        /// <summary>
        /// Longest is the largest text length, in characters, that Receive will store.
        /// </summary>
        private const int Longest = 60000;

        /// <summary>
        /// Per-stone throttle state. Next is the earliest time of the next check, Core is the last
        /// written roster without positions, and WroteAt is the time of that write. WroteAt starts
        /// at negative infinity, so the one-minute window never holds before a first write.
        /// </summary>
        private sealed class Seen
        {
            internal float Next;
            internal string Core = string.Empty;
            internal float WroteAt = float.NegativeInfinity;
        }

        private static float _nextPrune;
        /// <summary>
        /// Keyed by the stone's ZDO id; Prune drops ids whose ZDO no longer exists or is invalid.
        /// </summary>
        private static readonly Dictionary<ZDOID, Seen> Looked = new Dictionary<ZDOID, Seen>();

        /// <summary>
        /// Runs at most once a minute. Dead ids are collected first and removed afterwards, because
        /// removing from a Dictionary while enumerating its Keys throws.
        /// </summary>
        private static void Prune()
        {
            if (Time.unscaledTime < _nextPrune)
            {
                return;
            }

            _nextPrune = Time.unscaledTime + PruneEvery;
            List<ZDOID> gone = null;

            foreach (ZDOID id in Looked.Keys)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);

                if (zdo == null || !zdo.IsValid())
                {
                    (gone ?? (gone = new List<ZDOID>())).Add(id);
                }
            }

            if (gone == null)
            {
                return;
            }

            foreach (ZDOID id in gone)
            {
                Looked.Remove(id);
            }
        }

        // --- writing (the server only) -----------------------------------------------

        private static bool ThisIsTheServer =>
            ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>Writes the roster at most every five seconds per stone.</summary>
        internal static void Tick(Frithstone stone)
        {
            // Only the server writes, and only for a stone with a valid network view.
            if (!ThisIsTheServer || stone == null || stone.Net == null || !stone.Net.IsValid()
                || ZDOMan.instance == null)
            {
                return;
            }

            Prune();

            ZDO zdo = stone.Net.GetZDO();

            Seen state;

            if (!Looked.TryGetValue(zdo.m_uid, out state))
            {
                state = new Seen();
                Looked[zdo.m_uid] = state;
            }

            if (Time.unscaledTime < state.Next)
            {
                return;
            }

            // Next is moved forward before any early return, so even a check that writes nothing
            // waits another five seconds.
            state.Next = Time.unscaledTime + Every;

            // The roster with the positions of Residents not loaded here, and the same roster without any positions.
            string text = Build(DormantSettlerRegistry.KnownResidents(stone), true);
            // Both calls fetch a fresh list, and Build sorts that list in place.
            string core = Build(DormantSettlerRegistry.KnownResidents(stone), false);

            // Nothing to write when the stored text already says the same thing.
            if (string.Equals(text, zdo.GetString(Key, string.Empty), StringComparison.Ordinal))
            {
                return;
            }

            // When only positions changed, they are written at most once a minute.
            if (string.Equals(core, state.Core, StringComparison.Ordinal)
                && zdo.GetString(Key, string.Empty).Length > 0
                && Time.unscaledTime - state.WroteAt < PositionsEvery)
            {
                return;
            }

            // Core and WroteAt change only when a write is attempted, so the minute counts from
            // the last write rather than the last check. For example, if only positions moved and
            // the last write was 30 seconds ago, nothing is written.
            state.Core = core;
            state.WroteAt = Time.unscaledTime;

            // The owner writes directly, and a peer owning the ZDO gets the text by RPC. With no
            // owner, the server tries to take ownership and writes only if that succeeds.
            if (zdo.IsOwner())
            {
                zdo.Set(Key, text);
            }
            else if (zdo.HasOwner())
            {
                stone.Net.InvokeRPC(zdo.GetOwner(), Rpc, text);
            }
            else if (Ownership.Take(stone.Net))
            {
                zdo.Set(Key, text);
            }
        }

        /// <summary>
        /// Entries are separated by ';' and each has 11 comma fields: user, id, hex name, role,
        /// flags, respawn time, away kind, hex status, then x, y, z. Sorting by UserID and then ID
        /// gives the same text for the same set, which keeps the string comparisons in Tick
        /// meaningful.
        /// </summary>
        private static string Build(List<ZDO> residents, bool withPositions)
        {
            residents.Sort((a, b) =>
            {
                int user = a.m_uid.UserID.CompareTo(b.m_uid.UserID);
                return user != 0 ? user : a.m_uid.ID.CompareTo(b.m_uid.ID);
            });

            StringBuilder sb = new StringBuilder(residents.Count * 80);

            foreach (ZDO zdo in residents)
            {
                if (zdo == null || !zdo.IsValid())
                {
                    continue;
                }

                DormantSettlerRegistry.Record record = new DormantSettlerRegistry.Record(zdo);
                // The status text is written only for a Resident at sea or with a caravan;
                // otherwise that field is empty.
                bool away = record.AtSea || record.WithCaravan;
                // A position is sent only when asked for and only for a Resident with no live
                // instance in the scene; any other Resident gets 0,0,0.
                Vector3 where = withPositions && ZNetScene.instance != null
                                && ZNetScene.instance.FindInstance(zdo.m_uid) == null
                    ? record.Where
                    : Vector3.zero;

                if (sb.Length > 0)
                {
                    sb.Append(';');
                }

                // The flags field is a bitmask: 1 means respawning, 2 at sea and 4 with caravan,
                // so at sea with a caravan gives 6. The name and status are hex-encoded, so commas
                // or semicolons in them cannot break the format.
                sb.Append(zdo.m_uid.UserID.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(zdo.m_uid.ID.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(Hex(zdo.GetString("inn_name", string.Empty))).Append(',')
                    .Append((int)record.Role).Append(',')
                    .Append((record.Respawning ? 1 : 0) | (record.AtSea ? 2 : 0) | (record.WithCaravan ? 4 : 0))
                    .Append(',')
                    .Append(record.RespawnAt.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(zdo.GetInt("inn_away_kind", 0)).Append(',')
                    .Append(away ? Hex(SettlerPersistence.Of(zdo).Status ?? string.Empty) : string.Empty).Append(',')
                    .Append(Mathf.RoundToInt(where.x / Grid) * 64).Append(',')
                    .Append(Mathf.RoundToInt(where.y / Grid) * 64).Append(',')
                    .Append(Mathf.RoundToInt(where.z / Grid) * 64);
            }

            return sb.ToString();
        }

        /// <summary>Arrives on whichever machine currently owns the stone and writes the roster down.</summary>
        internal static void Receive(Frithstone stone, long sender, string text)
        {
            // Acts only on a client that currently owns the stone; the server writes through Tick
            // instead.
            if (stone == null || !stone.IsNetworkOwner || ZNet.instance == null || ZNet.instance.IsServer())
            {
                return;
            }

            ZNetPeer peer = ZNet.instance.GetServerPeer();

            // Text is accepted only when the RPC sender is the server peer.
            if (peer == null || peer.m_uid != sender)
            {
                return;
            }

            if (text == null || text.Length > Longest)
            {
                return;
            }

            stone.Net.GetZDO().Set(Key, text);
        }

        // --- reading (nothing here writes to the realm) ------------------------------

        internal sealed class Entry
        {
            internal ZDOID Id;
            internal string Name = string.Empty;
            internal int Role;
            internal bool Respawning;
            internal long RespawnAt;
            internal int Away;
            internal bool AtSea;
            internal bool Caravan;
            internal string Status = string.Empty;
            internal Vector3 Where;
        }

        /// <summary>
        /// Roster entries for Residents that are not already known, not loaded on this machine and not
        /// spawned here.
        /// </summary>
        internal static List<Entry> Unseen(Frithstone stone, List<ZDO> known, HashSet<ZDOID> loaded)
        {
            // Returns an empty list on the server, or when the stone has no ledger view to read
            // the roster from.
            List<Entry> result = new List<Entry>();

            if (ThisIsTheServer || stone == null || !stone.HasLedgerView)
            {
                return result;
            }

            List<Entry> entries = Read(stone.LedgerZdo.GetString(Key, string.Empty));

            if (entries.Count == 0)
            {
                return result;
            }

            HashSet<ZDOID> counted = new HashSet<ZDOID>();

            foreach (ZDO zdo in known)
            {
                counted.Add(zdo.m_uid);
            }

            foreach (Entry entry in entries)
            {
                // An entry is skipped when its id is among the known ZDOs, in the loaded set, or
                // belongs to a valid settler spawned on this machine.
                if (counted.Contains(entry.Id) || (loaded != null && loaded.Contains(entry.Id)) || IsBuiltHere(entry.Id))
                {
                    continue;
                }

                result.Add(entry);
            }

            return result;
        }

        private static bool IsBuiltHere(ZDOID id)
        {
            foreach (SettlerController settler in SettlerController.Instances)
            {
                if (settler != null && settler.IsValidSettler && settler.PersistentId == id)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A one-slot cache keyed by the exact text. Repeated reads of unchanged text return the
        /// same list instance, which all callers share.
        /// </summary>
        private static string _parsedFrom;
        private static List<Entry> _parsed = new List<Entry>();

        private static List<Entry> Read(string text)
        {
            if (string.Equals(text, _parsedFrom, StringComparison.Ordinal))
            {
                return _parsed;
            }

            List<Entry> entries = new List<Entry>();

            if (!string.IsNullOrEmpty(text))
            {
                foreach (string line in text.Split(';'))
                {
                    Entry entry = ParseOne(line);

                    if (entry != null)
                    {
                        entries.Add(entry);
                    }
                }
            }

            _parsedFrom = text;
            _parsed = entries;
            return entries;
        }

        private static Entry ParseOne(string line)
        {
            // A line needs at least 11 parts, and any numeric field that fails to parse drops the
            // whole entry. The name and status are not checked here; bad hex in them becomes an
            // empty string.
            string[] parts = line.Split(',');

            if (parts.Length < 11
                || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long user)
                || !uint.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint id)
                || !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int role)
                || !int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int flags)
                || !long.TryParse(parts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out long at)
                || !int.TryParse(parts[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out int away)
                || !float.TryParse(parts[8], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(parts[9], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                || !float.TryParse(parts[10], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            {
                return null;
            }

            return new Entry
            {
                Id = new ZDOID(user, id),
                Name = FromHex(parts[2]),
                Role = role,
                Respawning = (flags & 1) != 0,
                AtSea = (flags & 2) != 0,
                Caravan = (flags & 4) != 0,
                RespawnAt = at,
                Away = away,
                Status = FromHex(parts[7]),
                Where = new Vector3(x, y, z)
            };
        }

        /// <summary>
        /// Lowercase, two digits per UTF-8 byte, e.g. "Ab" is bytes 0x41 0x62, giving "4162"; null
        /// encodes as empty.
        /// </summary>
        private static string Hex(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            StringBuilder sb = new StringBuilder(bytes.Length * 2);

            for (int i = 0; i < bytes.Length; i++)
            {
                sb.Append(bytes[i].ToString("x2"));
            }

            return sb.ToString();
        }

        private static string FromHex(string hex)
        {
            // Hex of odd length, or any pair that is not a hex byte, yields an empty string rather
            // than a partial decode.
            if (string.IsNullOrEmpty(hex) || (hex.Length & 1) != 0)
            {
                return string.Empty;
            }

            byte[] bytes = new byte[hex.Length / 2];

            for (int i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bytes[i]))
                {
                    return string.Empty;
                }
            }

            return Encoding.UTF8.GetString(bytes);
        }
    }
}
