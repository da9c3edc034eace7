using System.IO;

namespace GameHost
{
    /// <summary>
    /// The program's start: plays the game's part for the plugin. Each line typed on standard input goes to the
    /// game's console; what the console, chat and message HUD show is printed on standard output.
    /// Usage: GameHost [game folder] (default: a folder in the temp directory).
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string gameRoot = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "Innangard-GameHost");
            GameStart.Start(gameRoot, "Midgard", "Host");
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
