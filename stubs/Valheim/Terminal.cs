// Stand-in for Terminal, a type of the game: the console's command table; a typed line runs its command, and
// what the terminal shows goes to standard output.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public partial class Terminal : UnityEngine.MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static bool m_terminalInitialized;

    public readonly List<string> m_chatBuffer = new List<string>();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public bool RemoteCommand;
        public bool AlwaysRefreshTabOptions;
        public bool OnlyAdmin;
        public bool AllowInMenu;
        private readonly ConsoleEvent m_action;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false,
            bool remoteCommand = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false,
            bool onlyAdmin = false, bool allowInMenu = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            RemoteCommand = remoteCommand;
            m_tabOptionsFetcher = optionsFetcher;
            AlwaysRefreshTabOptions = alwaysRefreshTabOptions;
            OnlyAdmin = onlyAdmin;
            AllowInMenu = allowInMenu;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (m_terminalInitialized)
            return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Shows the commands", args =>
        {
            foreach (ConsoleCommand command in commands.Values)
            {
                if (!command.IsSecret)
                    args.Context.AddString(command.Command + " - " + command.Description);
            }
        });
    }

    public virtual void Awake() => InitTerminal();

    // What the terminal shows: kept in its buffer and written to standard output.
    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.Out.WriteLine(text);
    }

    // Runs one typed line: the first word names the command, the whole line is handed to it.
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        // skipAllowedCheck is not read, and no flag such as IsCheat, OnlyServer or OnlyAdmin is
        // consulted, so any registered command runs.
        string line = text?.Trim() ?? string.Empty;
        if (line.Length == 0)
            return;
        ConsoleEventArgs args = new ConsoleEventArgs(line, this);
        if (commands.TryGetValue(args.Args[0].ToLowerInvariant(), out ConsoleCommand command))
            command.RunAction(args);
        else if (!silentFail)
            AddString("Unknown command: " + args.Args[0]);
    }
}
