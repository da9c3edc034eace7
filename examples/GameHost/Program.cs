using System.IO;

namespace GameHost
{
    /// <summary>
    /// The program's start: plays the game's part for the plugin. Each line typed on standard input goes to the
    /// game's console; what the console, chat and message HUD show is printed on standard output.
    /// Usage: GameHost [game folder] [menu] (default: a folder in the temp directory; menu: start at the main menu).
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // "menu" as the last argument: the game stays at its main menu, with no world loaded.
            bool menu = args.Length > 0 && args[args.Length - 1] == "menu";
            string gameRoot = args.Length > (menu ? 1 : 0) ? args[0] : Path.Combine(Path.GetTempPath(), "Innangard-GameHost");
            if (menu) GameStart.StartAtMenu(gameRoot);
            else GameStart.Start(gameRoot, "Midgard", "Host");
            string line;
            while ((line = System.Console.In.ReadLine()) != null)
            {
                System.Console.Out.WriteLine("> " + line);
                GameStart.Type(line);
                GameStart.Step(1);
            }
            GameStart.Step(10);
            GameStart.Stop();
        }
    }
}
