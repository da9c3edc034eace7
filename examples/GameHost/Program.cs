using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace GameHost
{
    /// <summary>
    /// The program's start: plays the game's part for the plugin. As the game does, it runs frames on its own at the
    /// frame rate (GameStart.FrameTime), in step with the clock on the wall; each line typed on standard input goes to
    /// the game's console between two frames; what the console, chat and message HUD show is printed on standard output.
    /// At the end of input it stops.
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

            // Standard input is read on a thread of its own, so the frames go on while the player types; the game's
            // code runs on this thread alone.
            TextReader input = System.Console.In;
            var typed = new BlockingCollection<string>();
            new Thread(() =>
            {
                string read;
                while ((read = input.ReadLine()) != null) typed.Add(read);
                typed.CompleteAdding();
            }) { IsBackground = true }.Start();

            Stopwatch clock = Stopwatch.StartNew();
            for (long frame = 1; ; frame++)
            {
                // A line typed since the last frame runs on the console before the next one.
                if (typed.TryTake(out string line))
                {
                    System.Console.Out.WriteLine("> " + line);
                    GameStart.Type(line);
                }
                else if (typed.IsCompleted)
                {
                    break;
                }

                // The next frame waits for its time on the wall clock.
                double early = frame * (double)GameStart.FrameTime - clock.Elapsed.TotalSeconds;
                if (early > 0) Thread.Sleep(System.TimeSpan.FromSeconds(early));
                GameStart.Step(1);
            }
            GameStart.Step(10);
            GameStart.Stop();
        }
    }
}
