// Stand-in for Jotunn.Managers.CommandManager: keeps the mods' console commands and puts each on the game's console.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public partial class CommandManager
    {
        private static CommandManager _instance;
        private readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();

        public static CommandManager Instance => _instance ?? (_instance = new CommandManager());

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (_commands.Any(known => known.Name == cmd.Name))
            {
                Logger.LogWarning($"Console command {cmd.Name} was added already");
                return;
            }
            _commands.Add(cmd);
            // The game's console command registers itself in Terminal.commands; the first
            // argument the console passes is the command's own name.
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Args.Skip(1).ToArray(), args.Context),
                cmd.IsCheat, cmd.IsNetwork, cmd.OnlyServer, cmd.IsSecret, false, false,
                () => cmd.CommandOptionList(), false, false, false);
        }
    }
}
