/*
 * Keeps a settlement's titled players on one ZDO string, with records split by '|' and fields by
 * ':', in the form "id:mask:hexname". Apply reads the whole list, replaces the subject's record or
 * drops it for Title.None, writes it back and raises a revision counter that RevisionOf exposes
 * for change checks. Read skips any malformed record instead of failing. TitleOf parses the string
 * again on every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
namespace Innangard
{
    /// <summary>
    /// Who within one settlement stands for it, and who steers it.
    /// </summary>
    internal static class SettlementRoster
    {
        private const string Key = "inn_settlement_roster";
        /// <summary>
        /// Apply raises this on every call, even when the rank stays the same, so a changed
        /// revision means a write happened but not that the roster changed.
        /// </summary>
        private const string RevisionKey = "inn_settlement_roster_rev";

        /// <summary>
        /// Titles are bits. LeaderAndSteward is Leader|Steward, so callers test one title with
        /// &amp;, and a player holding both passes each test.
        /// </summary>
        [Flags]
        internal enum Title
        {
            None             = 0,
            Leader           = 1,
            Steward          = 2,
            LeaderAndSteward = 3
        }

        internal sealed class Member
        {
            internal long PlayerId;
            internal Title Rank;
            internal string Name = string.Empty;
        }

        internal static int RevisionOf(ZDO zdo)
        {
            // Gives 0 for a null ZDO or a roster that was never written, because Apply's first
            // write stores 1.
            return zdo == null ? 0 : zdo.GetInt(RevisionKey, 0);
        }

        internal static List<Member> Read(ZDO zdo)
        {
            var roster = new List<Member>();
            string text = zdo != null ? zdo.GetString(Key, string.Empty) : string.Empty;
            if (text.Length == 0) return roster;
            foreach (var record in text.Split('|'))
            {
                var fields = record.Split(':');
                // A record needs a nonzero id and a mask from 1 to 3, since any bit outside
                // Leader|Steward rejects it. So "7:4:41" and "0:1:41" are skipped, and fields
                // after the third are ignored.
                if (fields.Length < 3 || !long.TryParse(fields[0], out long id)
                    || !int.TryParse(fields[1], out int mask) || id == 0 || mask == 0 || (mask & ~3) != 0)
                    continue;
                // A name that fails to decode still yields a member with an empty Name, so the
                // title survives.
                roster.Add(new Member
                {
                    PlayerId = id,
                    Rank = (Title)mask,
                    Name = FromHex(fields[2])
                });
            }
            return roster;
        }

        internal static Title TitleOf(ZDO zdo, long playerId)
        {
            if (playerId == 0) return Title.None;
            // The first record for the player wins; Apply keeps one record per player.
            foreach (var member in Read(zdo))
                if (member.PlayerId == playerId) return member.Rank;
            return Title.None;
        }

        internal static void Apply(ZDO zdo, long subjectId, Title rank, string name)
        {
            if (zdo == null || subjectId == 0) return;
            var roster = Read(zdo);
            // Removing first means a player never holds two records, and a rank of Title.None
            // simply leaves them out.
            roster.RemoveAll(member => member.PlayerId == subjectId);
            if (rank != Title.None) roster.Add(new Member { PlayerId = subjectId, Rank = rank, Name = name ?? string.Empty });
            zdo.Set(Key, Serialize(roster));
            zdo.Set(RevisionKey, zdo.GetInt(RevisionKey, 0) + 1);
            Diagnostics.Log($"Innangard[roster]: {subjectId} is now {rank} here; {roster.Count} titled");
        }

        private static string Serialize(List<Member> roster)
        {
            // An empty roster is stored as an empty string, which Read treats as no members.
            if (roster.Count == 0) return string.Empty;
            var text = new StringBuilder();
            foreach (var member in roster)
            {
                if (text.Length > 0) text.Append('|');
                // For example, player 42 with Leader and name "Ab" becomes "42:1:4162".
                text.Append(member.PlayerId).Append(':').Append((int)member.Rank).Append(':').Append(Hex(member.Name));
            }
            return text.ToString();
        }

        private static string Hex(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            var hex = new StringBuilder(bytes.Length * 2);
            // Two lowercase hex digits per UTF-8 byte keep the length even, and a '|' or ':' in a
            // name cannot split a record.
            foreach (var value in bytes) hex.Append(value.ToString("x2"));
            return hex.ToString();
        }

        private static string FromHex(string hex)
        {
            // An odd length or any pair that is not hex gives an empty name instead of a partial
            // one.
            if (string.IsNullOrEmpty(hex) || (hex.Length & 1) != 0) return string.Empty;
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(hex.Substring(i * 2, 2), NumberStyles.HexNumber,
                                   CultureInfo.InvariantCulture, out bytes[i])) return string.Empty;
            }
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
