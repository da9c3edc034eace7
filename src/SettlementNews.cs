/*
 * Delivers settlement events to one player as localization keys plus arguments, so each client
 * renders the text in its own language. Tell packs a version, owner id, random serial, message
 * type and parts into a package, shows it locally and sends it over a routed RPC; RPC_News unpacks
 * it and hands it to Show. Show displays only on the owner's client and drops serials already in
 * Seen, so a client that both shows an event directly and receives it over the RPC displays it
 * once. Write and Read flatten parts into one string for storage, and Localize turns parts back
 * into text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Innangard
{
    /// <summary>
    /// Keyed settlement events routed to the owner's client. The sender passes localization keys
    /// and arguments; each client localizes the text itself and shows each event only once.
    /// </summary>
    internal static class SettlementNews
    {
        private const string NewsRpc = "inn_SettlementNews";
        private const int Version = 1;
        /// <summary>
        /// Serials already displayed, shared by the local and received paths; cleared past 512
        /// entries and on each new registration.
        /// </summary>
        private static readonly HashSet<long> Seen = new HashSet<long>();
        private static readonly Random Serials = new Random();
        /// <summary>
        /// A different routed RPC instance means the handler must be registered again, and Seen is
        /// reset with it.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Write and Read split on these characters; Clean turns them into spaces inside keys and
        /// arguments so they cannot break a field.
        /// </summary>
        private const char PartBreak = '\u001E', FieldBreak = '\u001F';

        internal sealed class Part
        {
            internal string Key = string.Empty;
            internal string[] Args = Array.Empty<string>();
            internal Part(string key, params object[] args)
            {
                Key = key ?? string.Empty;
                Args = new string[args != null ? args.Length : 0];
                // Null arguments become empty strings, so Args never holds null and Localize can
                // call IndexOf on every entry.
                for (int i = 0; i < Args.Length; i++) Args[i] = args[i] != null ? args[i].ToString() : string.Empty;
            }
        }

        internal static void Register()
        {
            if (ZRoutedRpc.instance == null || ReferenceEquals(_registeredOn, ZRoutedRpc.instance)) return;
            _registeredOn = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<ZPackage>(NewsRpc, RPC_News);
            Seen.Clear();
        }

        internal static void Tell(long ownerId, MessageHud.MessageType type, params Part[] parts)
        {
            if (ownerId == 0 || parts == null || parts.Length == 0) return;
            Register();
            long serial;
            // Two random draws mixed with the current ticks make a collision unlikely; a repeated
            // serial would make Show drop the event. The lock guards the shared Random.
            lock (Serials) serial = ((long)Serials.Next() << 31) ^ Serials.Next() ^ DateTime.UtcNow.Ticks;
            var package = new ZPackage();
            package.Write(Version);
            package.Write(ownerId);
            package.Write(serial);
            package.Write((int)type);
            package.Write(parts.Length);
            foreach (Part part in parts)
            {
                package.Write(part.Key);
                package.Write(part.Args.Length);
                foreach (string arg in part.Args) package.Write(arg ?? string.Empty);
            }
            // Shown before sending, so the owner sees it even when ZRoutedRpc.instance is missing.
            Show(ownerId, serial, type, parts);
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, NewsRpc, package);
        }

        internal static void Tell(long ownerId, MessageHud.MessageType type, string key, params object[] args)
            => Tell(ownerId, type, new[] { new Part(key, args) });

        private static void RPC_News(long sender, ZPackage package)
        {
            try
            {
                if (package.ReadInt() != Version) return;
                long ownerId = package.ReadLong(), serial = package.ReadLong();
                var type = (MessageHud.MessageType)package.ReadInt();
                int count = package.ReadInt();
                // Counts outside 1 to 8 parts or 0 to 16 arguments drop the message silently; a
                // truncated package throws and is logged instead.
                if (count <= 0 || count > 8) return;
                var parts = new Part[count];
                for (int i = 0; i < count; i++)
                {
                    string key = package.ReadString();
                    int argCount = package.ReadInt();
                    if (argCount < 0 || argCount > 16) return;
                    var args = new object[argCount];
                    for (int j = 0; j < argCount; j++) args[j] = package.ReadString();
                    parts[i] = new Part(key, args);
                }
                Show(ownerId, serial, type, parts);
            }
            catch (Exception e) { Diagnostics.Log($"Innangard[news]: unreadable news from {sender}: {e.Message}"); }
        }

        private static void Show(long ownerId, long serial, MessageHud.MessageType type, Part[] parts)
        {
            Player local = Player.m_localPlayer;
            if (local == null || MessageHud.instance == null || local.GetPlayerID() != ownerId) return;
            // The set is emptied wholesale, so a serial seen before the clear could display again.
            if (Seen.Count > 512) Seen.Clear();
            if (!Seen.Add(serial)) return;
            string text = Localize(parts);
            if (text.Length > 0) MessageHud.instance.ShowMessage(type, text);
        }

        internal static string Localize(IEnumerable<Part> parts)
        {
            var lines = new List<string>();
            foreach (Part part in parts)
            {
                // Only keys starting with "$inn_" are rendered, so a received package cannot show
                // arbitrary text as its template; null parts are skipped too.
                if (part == null || !part.Key.StartsWith("$inn_", StringComparison.Ordinal)) continue;
                var args = new object[part.Args.Length];
                for (int i = 0; i < args.Length; i++)
                    args[i] = part.Args[i].IndexOf('$') >= 0 ? Localization.instance.Localize(part.Args[i]) : part.Args[i];
                lines.Add(Format(part.Key, args));
            }
            // Parts become sentences on one line, separated by spaces.
            return string.Join(" ", lines);
        }

        internal static string Format(string key, params object[] args)
        {
            string template = Localization.instance.Localize(key);
            try { return string.Format(template, args ?? Array.Empty<object>()); }
            catch (FormatException)
            {
                // A localized sentence may name more slots than were sent. Missing arguments
                // are filled with "?" rather than losing the message.
                object[] padded = new object[8];
                // With a template naming {0} and {2} and one argument sent, padded becomes [arg,
                // "?", "?", ...] and formats. A slot above {7} or a malformed brace still fails,
                // and the raw template is returned.
                for (int i = 0; i < padded.Length; i++) padded[i] = args != null && i < args.Length ? args[i] : "?";
                try { return string.Format(template, padded); } catch (FormatException) { return template; }
            }
        }

        internal static string Write(params Part[] parts)
        {
            var builder = new StringBuilder();
            foreach (Part part in parts)
            {
                if (builder.Length > 0) builder.Append(PartBreak);
                builder.Append(Clean(part.Key));
                foreach (var arg in part.Args) builder.Append(FieldBreak).Append(Clean(arg));
            }
            return builder.ToString();
        }

        internal static List<Part> Read(string written)
        {
            var result = new List<Part>();
            if (string.IsNullOrEmpty(written)) return result;
            foreach (var packed in written.Split(PartBreak))
            {
                var fields = packed.Split(FieldBreak);
                // The first field is the key and the rest are its arguments; a part packed with a
                // key and two arguments splits into three fields.
                var args = new object[fields.Length - 1];
                Array.Copy(fields, 1, args, 0, args.Length);
                result.Add(new Part(fields[0], args));
            }
            return result;
        }

        private static string Clean(string text) => (text ?? string.Empty).Replace(PartBreak, ' ').Replace(FieldBreak, ' ');
    }
}
