using System;
using System.Collections.Generic;
using System.Text;

namespace Innangard
{
    /// The roster that names the people of a settlement and the titles they hold.
    ///
    /// It is a small packed list on the frithstone's ZDO: id, title and name per
    /// entry, stored as plain words and numbers. Several people can hold the same
    /// office; one person holds only one entry.
    internal static class SettlementRoster
    {
        /// <summary>
        /// Rows are joined by '|', and cells within a row by ':', as id:title:hexname.
        /// </summary>
        private const string Key = "inn_settlement_roster";
        /// Bumps on every write.
        private const string RevisionKey = "inn_settlement_roster_rev";

        /// The roster exactly as it is written on the stone.
        internal static string Raw(ZDO zdo)
        {
            if (zdo == null) return string.Empty;
            return zdo.GetString(Key, string.Empty);
        }

        /// Writes a remembered roster onto a stone that has none yet.
        internal static void Restore(ZDO zdo, string raw)
        {
            if (zdo == null || string.IsNullOrEmpty(raw)) return;
            // This never overwrites: a stone that already carries a roster keeps it.
            if (Raw(zdo).Length > 0) return;
            List<Member> remembered = ParseRaw(raw);
            // A remembered roster with no valid row writes nothing and leaves the revision alone.
            if (remembered.Count == 0) return;
            zdo.Set(Key, Serialize(remembered));
            zdo.Set(RevisionKey, zdo.GetInt(RevisionKey, 0) + 1);
            Diagnostics.Log($"Innangard[roster]: {remembered.Count} titled carried over to the stone raised on the old ground");
        }

        internal static int RevisionOf(ZDO zdo)
        {
            return zdo == null ? 0 : zdo.GetInt(RevisionKey, 0);
        }

        /// Who holds what.
        internal static List<Member> Read(ZDO zdo)
        {
            return ParseRaw(zdo == null ? string.Empty : zdo.GetString(Key, string.Empty));
        }

        private static List<Member> ParseRaw(string written)
        {
            List<Member> roster = new List<Member>();
            if (string.IsNullOrEmpty(written)) return roster;
            foreach (string row in written.Split('|'))
            {
                string[] cell = row.Split(':');
                // Rows with fewer than three cells are skipped, and cells past the third are
                // ignored.
                if (cell.Length < 3) continue;
                long playerId;
                int title;
                // A zero id, a zero title or an unparsable number drops the row. Duplicate ids are
                // not merged here.
                if (!long.TryParse(cell[0], out playerId)
                    || !int.TryParse(cell[1], out title)
                    || playerId == 0 || title == 0
                    // Only the bits that exist make a title.
                    || (title & ~((int)(Title.Leader | Title.Steward))) != 0) continue;
                roster.Add(new Member
                {
                    PlayerId = playerId,
                    Rank = (Title)title,
                    Name = FromHex(cell[2]),
                });
            }
            return roster;
        }

        /// None when the player holds no title on this stone.
        internal static Title TitleOf(ZDO zdo, long playerId)
        {
            if (playerId == 0) return Title.None;
            foreach (Member entry in Read(zdo))
            {
                // When one player has duplicate rows, the first row wins.
                if (entry.PlayerId == playerId) return entry.Rank;
            }
            return Title.None;
        }

        /// Writes one person's title, replacing any older entry for them; None
        /// removes the entry. Every write bumps the revision counter.
        internal static void Apply(ZDO zdo, long subjectId, Title rank, string name)
        {
            if (zdo == null || subjectId == 0) return;
            List<Member> roster = Read(zdo);
            // The new entry goes to the end, so a changed title moves the person last.
            roster.RemoveAll(member => member.PlayerId == subjectId);
            if (rank != Title.None) roster.Add(new Member { PlayerId = subjectId, Rank = rank, Name = name ?? string.Empty });
            zdo.Set(Key, Serialize(roster));
            // The revision rises even when the roster did not change, such as when removing
            // someone who held nothing.
            zdo.Set(RevisionKey, zdo.GetInt(RevisionKey, 0) + 1);
            Diagnostics.Log($"Innangard[roster]: {subjectId} is now {rank} here; {roster.Count} titled");
        }

        private static string Serialize(List<Member> roster)
        {
            // An empty roster is written as the empty string, which Restore treats as a stone with
            // no roster.
            if (roster.Count == 0) return string.Empty;
            StringBuilder written = new StringBuilder();
            foreach (Member entry in roster)
            {
                if (written.Length > 0) written.Append('|');
                // For id 42, Leader and the name Ana, the row is 42:1:416e61.
                written.Append(entry.PlayerId).Append(':').Append((int)entry.Rank).Append(':').Append(Hex(entry.Name));
            }

            return written.ToString();
        }

        /// Hex keeps the name safe from the list's own separators.
        private static string Hex(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            StringBuilder built = new StringBuilder(bytes.Length * 2);
            for (int index = 0; index < bytes.Length; index++) built.Append(bytes[index].ToString("x2"));
            return built.ToString();
        }

        private static string FromHex(string hex)
        {
            // An odd length or a bad digit yields an empty name, but the row itself is still kept.
            if (string.IsNullOrEmpty(hex) || (hex.Length & 1) != 0) return string.Empty;
            byte[] bytes = new byte[hex.Length / 2];
            for (int index = 0; index < bytes.Length; index++)
            {
                if (!byte.TryParse(hex.Substring(index * 2, 2), System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out bytes[index])) return string.Empty;
            }

            return Encoding.UTF8.GetString(bytes);
        }

        internal sealed class Member
        {
            internal long PlayerId;
            internal Title Rank;
            internal string Name = string.Empty;
        }

        /// The titles a settlement may carry.
        [Flags]
        internal enum Title
        {
            None = 0,
            Leader = 1,
            Steward = 2,
            LeaderAndSteward = Leader | Steward,
        }
    }
}
