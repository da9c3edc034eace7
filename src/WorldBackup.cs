using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;

namespace Innangard
{
    // Copies the world's save files aside when a world is loaded and again when the session ends. A
    // configured number of copies per world is kept, in a folder beside the world's own save files.
    // Setting that number to zero turns the copies off.
    internal static class WorldBackup
    {
        internal const string FolderName = "innangard-backups";
        static long _copied;

        /// <summary>
        /// The fallback of five applies only while the config entry has not been bound; a
        /// configured zero still turns copies off.
        /// </summary>
        static int Keep { get { return InnConfig.WorldBackups != null ? InnConfig.WorldBackups.Value : 5; } }

        static List<string> SavePaths()
        {
            World world = ZNet.m_world;
            if (world == null)
                return new List<string>();
            try { return world.GetSavePaths() ?? new List<string>(); }
            catch (Exception exception)
            {
                // Not knowing where the files are must only cost the backup, never the world.
                Jotunn.Logger.LogWarning("Innangard: the world would not say where it is saved: " + exception.Message);
                return new List<string>();
            }
        }

        /// <summary>The folder for the backups of the world being played now. It sits one level up from
        /// the shallowest of the world's save paths. Empty when the game has not reported where it saves.</summary>
        internal static string Folder()
        {
            string root = null;
            foreach (string path in SavePaths())
            {
                string parent = Path.GetDirectoryName(Trimmed(path));
                if (string.IsNullOrEmpty(parent))
                    continue;
                // The shortest parent wins, so a world whose save paths lie at different depths
                // gets one folder above all of them.
                if (root == null || parent.Length < root.Length)
                    root = parent;
            }
            return root != null ? Path.Combine(root, FolderName) : string.Empty;
        }

        // A trailing separator makes GetDirectoryName return the folder rather than its parent.
        static string Trimmed(string path)
        {
            return string.IsNullOrEmpty(path)
                ? path
                : path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        static bool Within(string inner, string outer)
        {
            try
            {
                // The separator appended to both sides keeps a sibling such as "worlds2" from
                // counting as inside "worlds".
                string child = Path.GetFullPath(Trimmed(inner)) + Path.DirectorySeparatorChar;
                string parent = Path.GetFullPath(Trimmed(outer)) + Path.DirectorySeparatorChar;
                // The comparison ignores case.
                return child.StartsWith(parent, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return true; }
        }

        // Only our own folder is managed, and only the copies of the named world in it.
        internal static List<string> Existing(string world)
        {
            var found = new List<string>();
            string folder = Folder();
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return found;
            // The pattern needs the dash after the name, so the copies of a world called "a" are
            // matched without a bare "ab" folder; a name like "a-b" would still match "a-*", so the
            // stamp must follow the dash directly.
            foreach (string path in Directory.GetDirectories(folder, world + "-*"))
            {
                string rest = Path.GetFileName(path).Substring(world.Length + 1);
                DateTime when;
                if (rest.Length >= 15 && DateTime.TryParseExact(rest.Substring(0, 15), "yyyyMMdd-HHmmss",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out when))
                    found.Add(path);
            }
            // Names start with the world and a yyyyMMdd-HHmmss stamp, so ordinal order is oldest
            // first and Prune deletes from the front.
            found.Sort(StringComparer.Ordinal);
            return found;
        }

        static void CopyInto(string source, string destination)
        {
            if (File.Exists(source))
            {
                // Overwrite is off, so a file already present throws and Take logs the whole
                // backup as failed.
                File.Copy(source, Path.Combine(destination, Path.GetFileName(source)), false);
                return;
            }
            if (!Directory.Exists(source))
                return;
            // Our own folder is never copied, or every copy would hold all the earlier ones.
            if (string.Equals(Path.GetFileName(Trimmed(source)), FolderName, StringComparison.OrdinalIgnoreCase))
                return;
            // Copying a folder into a place inside itself would recurse without end.
            if (Within(destination, source))
            {
                Jotunn.Logger.LogWarning("Innangard: refused to copy '" + source + "' into itself; no backup taken of that part");
                return;
            }
            string folder = Path.Combine(destination, Path.GetFileName(Trimmed(source)));
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), false);
            foreach (string sub in Directory.GetDirectories(source))
                CopyInto(sub, folder);
        }

        static long NewestWrite(List<string> paths)
        {
            long newest = 0;
            foreach (string path in paths)
            {
                // A missing file reads as written in 1601, not as nothing.
                if (!Directory.Exists(path) && !File.Exists(path))
                    continue;
                try
                {
                    // Ticks of the newest write across files and folders; zero when nothing could
                    // be read, which Take treats as never matching.
                    long t = (Directory.Exists(path)
                        ? Directory.GetLastWriteTimeUtc(path) : File.GetLastWriteTimeUtc(path)).Ticks;
                    if (t > newest) newest = t;
                }
                catch (Exception) { }
            }
            return newest;
        }

        internal static void Take(string moment)
        {
            if (Keep <= 0)
                return;
            if (ZNet.instance == null)
            {
                Jotunn.Logger.LogWarning("Innangard: no world to copy aside yet (" + moment + ")");
                return;
            }
            try
            {
                string world = ZNet.instance.GetWorldName();
                List<string> paths = SavePaths();
                string folder = Folder();
                if (string.IsNullOrEmpty(world) || paths.Count == 0 || string.IsNullOrEmpty(folder))
                {
                    // The game does not know yet where the world is saved.
                    Jotunn.Logger.LogWarning("Innangard: nothing to copy aside for '" + world + "' (" + moment +
                        "); the world named " + paths.Count + " save path(s)");
                    return;
                }
                // Backups kept inside a save folder would be copied into every later backup.
                foreach (string save in paths)
                    if (Within(folder, save))
                    {
                        Jotunn.Logger.LogWarning("Innangard: will not put backups inside the world they back up ('" +
                            folder + "' is within '" + save + "'); no copy taken. An earlier version could leave an " +
                            FolderName + " folder inside a world's own save folder; that one is safe to delete.");
                        return;
                    }
                long newest = NewestWrite(paths);
                // Two backups in one session with no save between them would be identical, so the
                // second is skipped.
                if (newest != 0 && newest == _copied)
                    return; // saved with nothing played since: the same world as was copied before
                // Recorded before the copy, so a copy that fails partway is not retried until the
                // world is written again.
                _copied = newest;
                // Local time to the second; two copies of the same moment within one second would
                // land in the same folder and the second would throw on its first file.
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + moment;
                string destination = Path.Combine(folder, world + "-" + stamp);
                Directory.CreateDirectory(destination);
                foreach (string path in paths)
                    CopyInto(path, destination);
                Prune(world);
                Jotunn.Logger.LogInfo(string.Format("Innangard: copied '{0}' aside ({1}), {2} save path(s). ",
                    world, moment, paths.Count) + Existing(world).Count + " backup(s) in " + folder);
            }
            catch (Exception exception)
            {
                // A backup that could not be taken must never keep the world from saving.
                Jotunn.Logger.LogWarning("Innangard: could not copy the world aside: " + exception.Message);
            }
        }

        static void Prune(string world)
        {
            List<string> existing = Existing(world);
            // With Keep at 5 and 7 copies, indices 0 and 1, the two oldest, are deleted.
            for (int i = 0; i < existing.Count - Keep; i++)
            {
                try
                {
                    Directory.Delete(existing[i], true);
                }
                catch (Exception) { }
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class OnLoad
        {
            [HarmonyPostfix]
            static void Postfix()
            {
                WorldBackup.Take("start");
            }
        }

        // Waits up to ten seconds for a save in progress to finish, so the copy holds the last save.
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        static class OnLeaving
        {
            [HarmonyPostfix]
            static void Postfix(ZNet __instance)
            {
                // 100 waits of 100 ms give the ten seconds; after that the copy is taken whatever
                // state the save is in.
                for (int i = 0; i < 100 && __instance != null && __instance.IsSaving(); ++i)
                    System.Threading.Thread.Sleep(100);
                WorldBackup.Take("end");
            }
        }
    }
}
