// Stand-in for Jotunn.Entities.ConsoleCommand: a typed console command that CommandManager puts on the game's console.
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public abstract partial class ConsoleCommand
    {
        public abstract string Name { get; }

        public abstract string Help { get; }

        public virtual bool IsCheat => false;

        public virtual bool IsNetwork => false;

        public virtual bool OnlyServer => false;

        public virtual bool IsSecret => false;

        public abstract void Run(string[] args);

        public virtual void Run(string[] args, Terminal context) => Run(args);

        // The words offered for tab completion.
        public virtual List<string> CommandOptionList() => new List<string>();
    }
}
