using System;
using System.IO;
using System.Reflection;
using Jotunn.Entities;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Recovery command: writes every file of a world folder into Steam Cloud through Steam's own API.
    /// Run it from the main menu, then restart the game so the world list is read again.
    /// </summary>
    internal sealed class CloudRestoreCommand : ConsoleCommand
    {
        public override string Name => "inn.cloudrestore";

        public override string Help =>
            "<folder-with-%20-for-spaces> [worldName] - register a folder of world chunk files in Steam Cloud through Steam's API";

        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            if (args.Length < 1)
            {
                Print(
                    "usage: inn.cloudrestore <folder> [worldName]  (use %20 for spaces in the folder path)");
                return;
            }
            if (ZNet.instance != null)
            {
                Print("refused: a world is loaded; run this from the main menu.");
                return;
            }
            // The path must arrive as one argument, so spaces are sent as %20 and decoded here:
            // "C:/My%20Worlds/Midgard" becomes "C:/My Worlds/Midgard".
            string folder = Uri.UnescapeDataString(args[0]);
            // Trailing slashes are trimmed first, so "C:/saves/Midgard/" still yields "Midgard"
            // rather than an empty name.
            string worldName = args.Length > 1 ? args[1] : Path.GetFileName(folder.TrimEnd('/', '\\'));
            if (!Directory.Exists(folder))
            {
                Print("no such folder: " + folder);
                return;
            }

            // Steam's remote storage API is found by reflection; the byte[] overload of FileWrite is used.
            Type storageType = null;
            // The first loaded assembly that defines the type wins; if none does, storageType
            // stays null and fileWrite below ends up null.
            foreach (Assembly candidate in AppDomain.CurrentDomain.GetAssemblies())
            {
                storageType = candidate.GetType("Steamworks.SteamRemoteStorage");
                if (storageType != null) break;
            }
            // The exact parameter list (string, byte[], int) selects one overload; GetMethod
            // returns null when it is absent.
            MethodInfo fileWrite = storageType?.GetMethod("FileWrite", BindingFlags.Public | BindingFlags.Static,
                null, new[] { typeof(string), typeof(byte[]), typeof(int) }, null);
            if (fileWrite == null)
            {
                Print("Steamworks.SteamRemoteStorage.FileWrite was not found; is this the Steam build?");
                return;
            }

            // Only top-level files are taken; subfolders are not walked.
            string[] files = Directory.GetFiles(folder);
            int written = 0, failed = 0;
            long bytes = 0;
            foreach (string file in files)
            {
                byte[] data = File.ReadAllBytes(file);
                string cloudName = "worlds/" + worldName + "/" + Path.GetFileName(file);
                // A false return is counted as a failure and the loop moves on, but an exception
                // from reading or invoking ends the run before the summary.
                if ((bool)fileWrite.Invoke(null, new object[] { cloudName, data, data.Length }))
                {
                    written++;
                    bytes += data.Length;
                }
                else
                {
                    failed++;
                    Print("FAILED " + cloudName + " (" + data.Length + " bytes)");
                }
            }
            Print($"cloud restore of '{worldName}': {written} file(s) written ({bytes} bytes), {failed} failed, from {folder}");
            Jotunn.Logger.LogInfo($"Innangard[cloud]: restored {written} file(s) of world '{worldName}' into Steam Cloud from {folder}; {failed} failed");
            Print("restart the game so the world list is read again.");
        }

        private static void Print(string message)
        {
            string line = "Innangard[cloud]: " + message;
            // When no console exists the line still reaches the log.
            Console.instance?.Print(line);
            Jotunn.Logger.LogInfo(line);
        }
    }
}
