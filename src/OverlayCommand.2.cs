using Jotunn.Entities;

namespace Innangard
{
    /// <summary>
    /// Turn the over-the-head readout on or off from the console, so it can be
    /// shown or hidden without opening the settings or restarting.
    /// </summary>
    internal sealed class OverlayCommand : ConsoleCommand
    {
        public override string Name { get { return "inn.overlay"; } }

        public override string Help
        {
            get { return "[on|off] - show each nearby resident's trade, doing and intents over its head"; }
        }

        public override bool IsCheat { get { return false; } }

        public override void Run(string[] args)
        {
            // Settings bind later than console commands register, so the command may run before
            // they exist.
            if (InnConfig.ShowOverlay == null)
            {
                Console.instance.Print("Innangard: settings are not loaded yet.");
                return;
            }

            // No argument flips the current state.
            bool wanted = !InnConfig.ShowOverlay.Value;
            if (args != null && args.Length > 0)
            {
                // Accepts on/1/true and off/0/false in any case. Anything else changes nothing.
                string choice = args[0].Trim().ToLowerInvariant();
                if (choice == "on" || choice == "1" || choice == "true")
                    wanted = true;
                else if (choice == "off" || choice == "0" || choice == "false")
                    wanted = false;
                else
                {
                    Console.instance.Print("Innangard: say 'on' or 'off', or nothing at all to swap it over.");
                    return;
                }
            }

            // Writing the config value applies at once and is saved with the other settings.
            InnConfig.ShowOverlay.Value = wanted;
            Console.instance.Print("Innangard: resident overlay " + (wanted ? "on" : "off") + ".");
        }
    }
}
