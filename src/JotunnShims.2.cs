using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace Innangard
{
    /// <summary>
    /// Jotunn's patches on PieceTable.UpdateAvailable were written for the pre-1.0 PieceTable and
    /// throw a MissingFieldException on the current one, which leaves every build menu in the game
    /// empty. Vanilla still sorts the pieces correctly, so we take the broken set off and let
    /// vanilla run. The trade is that Jotunn's custom build categories are off until Jotunn is
    /// updated.
    /// </summary>
    internal static class JotunnShims
    {
        internal static void Apply(Harmony harmony)
        {
            RepairPieceTable(harmony);
        }

        private static void RepairPieceTable(Harmony harmony)
        {
            // The patches are left in place while PieceTable still has m_availablePieces typed
            // List<List<Piece>>.
            FieldInfo inventory = AccessTools.Field(typeof(PieceTable), "m_availablePieces");
            if (inventory != null && inventory.FieldType == typeof(List<List<Piece>>))
                return; // a table Jotunn handles: nothing to repair
            if (JotunnKnowsThisTable())
                return; // a Jotunn new enough to handle this table
            MethodBase update = AccessTools.Method(typeof(PieceTable), nameof(PieceTable.UpdateAvailable));
            Type patches = AccessTools.TypeByName("Jotunn.Managers.PieceManager+Patches");
            if (update == null || patches == null)
                return;
            int removed = 0;
            // Only these three named patch methods come off; other patches on UpdateAvailable
            // stay.
            foreach (string name in new[] { "PieceTable_UpdateAvailable_Prefix",
                "PieceTable_UpdateAvailable_Postfix", "UpdateAvailable_Transpiler" })
            {
                MethodInfo patch = AccessTools.Method(patches, name);
                if (patch == null)
                    continue;
                // Each removal is tried separately, so one failure does not stop the rest, and
                // only successes are counted.
                try { harmony.Unpatch(update, patch); removed++; }
                catch (Exception exception)
                {
                    Jotunn.Logger.LogWarning("Innangard: could not take Jotunn's " + name
                        + " off PieceTable.UpdateAvailable: " + exception.Message);
                }
            }
            if (removed > 0)
                Jotunn.Logger.LogWarning($"Innangard: took {removed} of Jotunn's patches off "
                    + "PieceTable.UpdateAvailable. They were written for the pre-1.0 PieceTable and "
                    + "throw MissingFieldException on this one, which leaves every build menu in the "
                    + "game empty. Vanilla sorts the pieces instead; Jotunn's custom build categories "
                    + "are off until Jotunn is updated.");
        }

        private static bool JotunnKnowsThisTable()
        {
            try
            {
                Version version = typeof(Jotunn.Main).Assembly.GetName().Version;
                // Version 2.30 or later counts as handling the table. For example, 2.29 gives
                // false and 3.0 gives true; a failure reading it also gives false.
                return version != null && (version.Major > 2 || (version.Major == 2 && version.Minor >= 30));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Puts the plugin's console commands on the game's terminal when it initializes, skipping any
        /// name that is already registered.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        private static class RegisterCommands
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                foreach (Jotunn.Entities.ConsoleCommand command in InnangardPlugin.Commands)
                    Offer(command);
            }

            private static void Offer(Jotunn.Entities.ConsoleCommand command)
            {
                // Terminal keys are compared in lower case. An existing registration wins, so a
                // command is never added twice.
                if (command == null || string.IsNullOrEmpty(command.Name)
                    || Terminal.commands.ContainsKey(command.Name.ToLowerInvariant()))
                    return;
                try
                {
                    // Skip(1) drops the command word, so Run receives only the arguments.
                    new Terminal.ConsoleCommand(command.Name, command.Help,
                        args => command.Run(args.Args.Skip(1).ToArray(), args.Context),
                        command.IsCheat, command.IsNetwork, command.OnlyServer, command.IsSecret,
                        false, false, command.CommandOptionList);
                }
                catch (Exception exception)
                {
                    Jotunn.Logger.LogWarning("Innangard: could not put " + command.Name
                        + " on the console: " + exception.Message);
                }
            }
        }
    }
}
