using Jotunn.Entities;
using System;
using Innangard.Merchant;
using Innangard.Trade;

namespace Innangard
{
    /// <summary>
    /// `inn.overlay` -- show or hide the little panel above each settler and shopkeeper's head
    /// without opening the config file.
    ///
    /// The setting lives only on this client, so one player switching it on does nothing for
    /// anyone else.
    /// </summary>
    internal sealed class OverlayCommand : ConsoleCommand
    {
        public override string Name { get { return "inn.overlay"; } }
        public override string Help { get { return "[on|off] - show each nearby resident's trade, doing and intents over its head"; } }
        public override bool IsCheat { get { return false; } }

        public override void Run(string[] args)
        {
            // The entry is null until settings are bound, and there is nothing to switch before
            // then.
            if (InnConfig.ShowOverlay == null)
            {
                Console.instance.Print("Innangard: settings are not loaded yet.");
                return;
            }

            // With no argument the setting is flipped.
            bool wanted = !InnConfig.ShowOverlay.Value;
            if (args != null && args.Length > 0)
            {
                // Case and surrounding spaces are ignored, so " ON " counts as "on".
                string word = args[0].Trim().ToLowerInvariant();
                if (word == "on" || word == "1" || word == "true") wanted = true;
                else if (word == "off" || word == "0" || word == "false") wanted = false;
                else
                {
                    // Any other word leaves the setting unchanged.
                    Console.instance.Print("Innangard: say 'on' or 'off', or nothing at all to swap it over.");
                    return;
                }
            }

            InnConfig.ShowOverlay.Value = wanted;
            Console.instance.Print("Innangard: resident overlay " + (wanted ? "on" : "off") + ".");
        }
    }
}
