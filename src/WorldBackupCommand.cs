/*
 * Lists this world's backup copies in the game console, with the folder holding them and how to
 * restore one, by reading what WorldBackup.Existing and WorldBackup.Folder report.
 */
using System.IO;

namespace Innangard
{
    internal sealed class WorldBackupCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name { get { return "inn.world.backups"; } }
        public override string Help { get { return "- list the copies of this world taken before each session"; } }
        public override bool IsCheat { get { return false; } }

        public override void Run(string[] args)
        {
            // With no world loaded, the command prints nothing.
            if (ZNet.instance == null)
                return;
            string world = ZNet.instance.GetWorldName();
            var existing = WorldBackup.Existing(world);
            // Also empty when the backup folder is unknown or does not exist yet.
            if (existing.Count == 0)
            {
                Console.instance.Print("Innangard: no copies of '" + world + "' yet. One is taken each time it is loaded with this mod.");
                return;
            }
            // Oldest first holds because Existing sorts names ordinally, and each stamp is a
            // fixed-width yyyyMMdd-HHmmss after the world name.
            Console.instance.Print("Innangard: " + existing.Count + " copy(ies) of '" + world + "', oldest first:");
            foreach (string path in existing)
                Console.instance.Print("  " + Path.GetFileName(path));
            Console.instance.Print("  in " + WorldBackup.Folder());
            Console.instance.Print("Innangard: to go back, close the game, then copy a pair of .db and .fwl files up one folder and rename them to '" + world + "'.");
        }
    }
}
