/*
 * Copies every file that sits directly in a local folder into the running account's Steam Cloud
 * under worlds/<world>/, as a secret console command that refuses to run while a world is loaded.
 * Run first takes a trailing 'yes' off the arguments to choose between a dry run that only totals
 * file sizes and a real write. It then finds SteamRemoteStorage by scanning the loaded assemblies
 * and binds FileWrite by reflection. Each file is read whole and written under its own name, and
 * every outcome goes through Print.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Copies the files of a local folder into this account's Steam Cloud under
    /// worlds/&lt;worldName&gt;/ through Steamworks.SteamRemoteStorage.FileWrite.
    /// Without 'yes' as the last argument it only reports what it would write.
    /// </summary>
    internal sealed class CloudRestoreCommand : ConsoleCommand
    {
        public override string Name => "inn.cloudrestore";

        public override string Help =>
            "<folder-with-%20-for-spaces> [worldName] [yes] - register a folder of world chunk files in Steam Cloud through Steam's API; without 'yes' it only says what it would write";

        public override bool IsCheat => false;

        public override bool IsSecret => true;

        public override void Run(string[] args)
        {
            // 'yes' only counts when another argument comes before it, so a lone "yes" is taken as
            // the folder; with ["My%20World", "yes"] write is true and args becomes
            // ["My%20World"].
            bool write = args.Length > 1
                ? string.Equals(args[args.Length - 1], "yes", StringComparison.OrdinalIgnoreCase)
                : false;
            if (write)
            {
                // Dropping the flag keeps it from being read as the world name below.
                Array.Resize(ref args, args.Length - 1);
            }

            if (args.Length < 1)
            {
                Print("usage: inn.cloudrestore <folder> [worldName] [yes]  (use %20 for spaces in the folder path)");
                return;
            }
            if (ZNet.instance != null)
            {
                Print("refused: a world is loaded; run this from the main menu.");
                return;
            }

            // Console arguments are split on spaces, so a path with spaces arrives as %20 and is
            // decoded here.
            string folder = Uri.UnescapeDataString(args[0]);
            // Trailing slashes are trimmed first, so "saves/Brisk/" gives "Brisk" rather than an
            // empty world name.
            string world = args.Length > 1
                ? args[1]
                : Path.GetFileName(folder.TrimEnd('/', '\\'));
            if (!Directory.Exists(folder))
            {
                Print("no such folder: " + folder);
                return;
            }

            Type storage = null;
            // The first loaded assembly that defines the type is used.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                storage = assembly.GetType("Steamworks.SteamRemoteStorage", false);
                if (storage != null)
                {
                    break;
                }
            }
            // The exact (string, byte[], int) overload is required; a missing type leaves
            // fileWrite null through the ?. operator.
            MethodInfo fileWrite = storage?.GetMethod(
                "FileWrite",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(string), typeof(byte[]), typeof(int) },
                null);
            if (fileWrite == null)
            {
                Print("Steamworks.SteamRemoteStorage.FileWrite was not found; is this the Steam build?");
                return;
            }

            // Only top-level files are taken; subfolders are not walked.
            string[] files = Directory.GetFiles(folder);
            if (!write)
            {
                long total = 0;
                foreach (string path in files)
                {
                    total += new FileInfo(path).Length;
                }
                Print($"{files.Length} file(s), {total} bytes would be written to worlds/{world}/ in Steam Cloud, " +
                    "replacing what is there under that name. Nothing has been written. Run the same line again with 'yes' as the last word to write them.");
                return;
            }

            int written = 0;
            int failed = 0;
            long bytes = 0;
            foreach (string path in files)
            {
                byte[] data = File.ReadAllBytes(path);
                string remote = "worlds/" + world + "/" + Path.GetFileName(path);
                // A false result counts as a failure, and the loop continues with the remaining
                // files.
                bool ok = (bool)fileWrite.Invoke(null, new object[] { remote, data, data.Length });
                if (ok)
                {
                    written++;
                    bytes += data.Length;
                }
                else
                {
                    failed++;
                    Print("FAILED " + remote + " (" + data.Length + " bytes)");
                }
            }
            Print($"cloud restore of '{world}': {written} file(s) written ({bytes} bytes), {failed} failed, from {folder}");
            Jotunn.Logger.LogInfo($"Innangard[cloud]: restored {written} file(s) of world '{world}' into Steam Cloud from {folder}; {failed} failed");
            Print("restart the game so the world list is read again.");
        }

        /// <summary>
        /// Output goes to the in-game console when one exists and always to the log.
        /// </summary>
        private static void Print(string message)
        {
            string line = "Innangard[cloud]: " + message;
            Console.instance?.Print(line);
            Jotunn.Logger.LogInfo(line);
        }
    }
}
