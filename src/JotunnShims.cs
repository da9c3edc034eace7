/*
 * Adjusts Jotunn at startup. Apply takes Jotunn's PieceTable.UpdateAvailable patches off only when
 * the game's PieceTable lacks a List<List<Piece>> m_availablePieces field and the loaded Jotunn is
 * older than 2.30. A Harmony postfix on Terminal.InitTerminal adds the plugin's console commands
 * to the game terminal.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;

namespace Innangard
{
    /// <summary>
    /// Small hooks into Jotunn: early registration of the console commands,
    /// and removal of Jotunn's stale PieceTable patches.
    /// </summary>
    internal static class JotunnShims
    {
        internal static void Apply(Harmony harmony)
        {
            RepairPieceTable(harmony);
        }

        // Older Jotunn builds patch PieceTable.UpdateAvailable for the pre-1.0
        // PieceTable. When the table no longer has that shape and Jotunn is
        // older than 2.30, take only those stale patches off.
        private static void RepairPieceTable(Harmony harmony)
        {
            FieldInfo available = AccessTools.Field(typeof(PieceTable), "m_availablePieces");
            // A List<List<Piece>> m_availablePieces means the table still has the shape those
            // patches expect, so they stay on.
            if (available != null && available.FieldType == typeof(System.Collections.Generic.List<System.Collections.Generic.List<Piece>>))
                return;
            if (JotunnKnowsThisTable())
                return;

            // Both the patched method and Jotunn's nested patch class must resolve; otherwise
            // nothing is touched.
            MethodBase update = AccessTools.Method(typeof(PieceTable), "UpdateAvailable");
            Type stale = AccessTools.TypeByName("Jotunn.Managers.PieceManager+Patches");
            if (update == null || stale == null)
                return;

            int removed = 0;
            // Each patch is removed separately so one failure does not stop the others; removed
            // counts only successes.
            foreach (string name in new[] { "PieceTable_UpdateAvailable_Prefix", "PieceTable_UpdateAvailable_Postfix", "UpdateAvailable_Transpiler" })
            {
                MethodInfo patch = AccessTools.Method(stale, name);
                if (patch == null)
                    continue;
                try
                {
                    harmony.Unpatch(update, patch);
                    removed++;
                }
                catch (Exception exception)
                {
                    Jotunn.Logger.LogWarning($"Innangard: could not take Jotunn's {name} off PieceTable.UpdateAvailable: {exception.Message}");
                }
            }
            if (removed > 0)
                Jotunn.Logger.LogWarning(
                    $"Innangard: took {removed} of Jotunn's patches off " +
                    "PieceTable.UpdateAvailable. They were written for the pre-1.0 PieceTable and throw " +
                    "MissingFieldException on this one, which leaves every build menu in the game empty. " +
                    "Vanilla sorts the pieces instead; Jotunn's custom build categories are off until Jotunn is updated.");
        }

        private static bool JotunnKnowsThisTable()
        {
            try
            {
                Version version = typeof(Jotunn.Main).Assembly.GetName().Version;
                // Version 2.29 gives false and the patches come off; 2.30 or 3.0 gives true. A
                // missing version, or a failure to read it, also gives false.
                return version != null && (version.Major > 2 || (version.Major == 2 && version.Minor >= 30));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Registers the plugin's console commands while Terminal.InitTerminal
        /// is still building its normal catalogue.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class RegisterCommands
        {
            /// <summary>
            /// Runs after InitTerminal, so built-in commands already exist and a same-named one,
            /// compared in lower case, is never replaced.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix()
            {
                foreach (ConsoleCommand command in InnangardPlugin.Commands)
                    Offer(command);
            }

            private static void Offer(ConsoleCommand command)
            {
                if (command == null || string.IsNullOrEmpty(command.Name) ||
                    Terminal.commands.ContainsKey(command.Name.ToLowerInvariant()))
                    return;
                try
                {
                    // Build the plain command and assign only the live option fetcher.
                    new Terminal.ConsoleCommand(command.Name, command.Help, args =>
                    {
                        // Args[0] is the typed command word, so "cmd a b" reaches Run as ["a",
                        // "b"].
                        command.Run(args.Args.Skip(1).ToArray(), args.Context);
                    }, command.IsCheat, command.IsNetwork, command.OnlyServer, command.IsSecret,
                       false, false,
                       () => command.CommandOptionList(), false, false, false);
                }
                catch (Exception exception)
                {
                    // A failure for one command is logged and the rest are still offered.
                    Jotunn.Logger.LogWarning($"Innangard: could not put {command.Name} on the console: {exception.Message}");
                }
            }
        }
    }
}
