/*
 * Console command that looks up a blueprint by name through BlueprintLibrary, refuses files the
 * library reports as not deletable, deletes the file, then unregisters it from the hammer.
 * Completion offers only the names that the delete check would accept, without extensions.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Entities;

namespace Innangard.Blueprints
{
    /// <summary>
    /// Deletes a blueprint from Innangard/blueprints, and only there.
    /// </summary>
    internal sealed class BlueprintDeleteCommand : ConsoleCommand
    {
        public override string Name => "inn.bp.delete";

        public override string Help => "<blueprint> - delete a saved blueprint from Innangard/blueprints";

        public override bool IsCheat => false;

        /// <summary>
        /// Filtering with IsDeletable keeps completion from offering blueprints that Run would then
        /// refuse.
        /// </summary>
        public override List<string> CommandOptionList()
        {
            return BlueprintLibrary.Known(false)
                .Where(BlueprintLibrary.IsDeletable)
                .Select(Path.GetFileNameWithoutExtension)
                .ToList();
        }

        public override void Run(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                Console.instance?.Print("Innangard: inn.bp.delete <blueprint>");
                return;
            }

            // All arguments are joined with spaces, so a name containing spaces works without
            // quoting.
            string query = string.Join(" ", args).Trim();
            string path = BlueprintLibrary.Find(query);

            if (path == null)
            {
                Console.instance?.Print("Innangard: no blueprint called '" + query + "'.");
                return;
            }

            if (!BlueprintLibrary.IsDeletable(path))
            {
                Console.instance?.Print("Innangard: '" + Path.GetFileName(path) + "' is built-in or from PlanBuild and cannot be deleted here.");
                return;
            }

            // The hammer entry is dropped only after the file is really gone; a failed delete
            // leaves both in place.
            if (BlueprintLibrary.Delete(path))
            {
                BuildersHammer.Unregister(path);
                Console.instance?.Print("Innangard: deleted blueprint '" + Path.GetFileNameWithoutExtension(path) + "'.");
            }
            else
            {
                Console.instance?.Print("Innangard: could not delete '" + Path.GetFileName(path) + "'.");
            }
        }
    }
}
