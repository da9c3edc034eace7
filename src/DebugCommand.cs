using System;
using Jotunn.Entities;

namespace Innangard;

/// <summary>
/// Unlocks the commands that exist to exercise and diagnose a resident by hand:
/// inn.selftest, inn.test.caretaker and inn.reach.
///
/// inn.debug switches them on for the session.
/// </summary>
internal sealed class DebugCommand : ConsoleCommand
{
    public override string Name => "inn.debug";

    public override string Help => "[on|off] - unlock the test and diagnosis commands " +
                                   "(inn.selftest, inn.test.caretaker, inn.reach) for this session";

    /// <summary>
    /// Deliberately never a cheat.
    /// </summary>
    public override bool IsCheat => false;

    /// <summary>
    /// Whether the test commands are open. This belongs to the game session and only to it.
    /// </summary>
    internal static bool On { get; private set; }

    public override void Run(string[] args)
    {
        // Any argument other than "on", "1" or "true" switches the commands off; with no argument
        // the switch flips.
        if (args.Length > 0)
            On = args[0] == "on" || args[0] == "1" || args[0] == "true";
        else
            On = !On;

        Console.instance?.Print(On
            ? "Innangard: test and diagnosis commands are on for this session - inn.selftest, inn.test.caretaker, inn.reach."
            : "Innangard: test and diagnosis commands are off.");
    }

    /// <summary>
    /// The gate itself: a refusal that tells the player how to ask, so it reads as a lock and not a
    /// broken command. Writes to the game console and nothing else.
    /// </summary>
    internal static bool Allowed(string command)
    {
        // Once on, no message is printed, so gated commands run without noise.
        if (On)
            return true;

        Console.instance?.Print("Innangard: " + command + " is a test command. Type \"inn.debug on\" first.");
        return false;
    }
}
