/*
 * Runs the inn.cloudrestore console command with the game held at its main menu, and checks what
 * it prints and what it writes into the cloud folder. MenuGame starts the game once for the class
 * under a unique temp root and stops it at the end. The 'Engine loop' collection keeps these tests
 * from running alongside the other classes that drive the same loop. Each test makes its own saves
 * folder holding a two-file world, types a command line, steps one frame and reads back only the
 * console text that frame produced.
 */
using System;
using System.IO;
using GameHost;
using UnityEngine;
using Xunit;

namespace Innangard.Tests
{
    // The game stays at its main menu for these tests: the console runs with no world loaded.
    public sealed class MenuGame : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "innangard-menu-" + Guid.NewGuid().ToString("N"));

        public MenuGame() => GameStart.StartAtMenu(Root);

        public void Dispose() => GameStart.Stop();
    }

    [Collection("Engine loop")]
    public class CloudRestoreJobTests : IClassFixture<MenuGame>, IDisposable
    {
        /// <summary>
        /// Console output goes into _printed for the life of each test and is put back in Dispose,
        /// which also fails the test if any error line was printed.
        /// </summary>
        private readonly TextWriter _was = System.Console.Out;
        private readonly StringWriter _printed = new StringWriter();
        private readonly string _saves;
        // The world's save files, in a folder whose name has a space, as it is typed on the console.
        private readonly string _typed;

        public CloudRestoreJobTests(MenuGame game)
        {
            System.Console.SetOut(_printed);
            _saves = Path.Combine(game.Root, "saves-" + Guid.NewGuid().ToString("N"));
            string world = Path.Combine(_saves, "My World");
            Directory.CreateDirectory(world);
            // These 5 bytes plus the 3 of 'fwl' make the 8 bytes across 2 files that the tests
            // expect.
            File.WriteAllBytes(Path.Combine(world, "My World.db"), new byte[] { 1, 2, 3, 4, 5 });
            File.WriteAllText(Path.Combine(world, "My World.fwl"), "fwl");
            // Spaces are written as %20, so the folder path stays a single word on the command
            // line.
            _typed = world.Replace(" ", "%20");
        }

        public void Dispose()
        {
            System.Console.SetOut(_was);
            Assert.DoesNotContain("[Error", _printed.ToString());
        }

        private static string Cloud(string remote) => Path.Combine(Application.persistentDataPath, "steamcloud", remote);

        private string Type(string line)
        {
            // Marking the captured length before typing lets the method return just the new
            // output, whatever was printed earlier.
            int from = _printed.GetStringBuilder().Length;
            GameStart.Type(line);
            GameStart.Step(1);
            return _printed.ToString().Substring(from);
        }

        [Fact]
        public void DryRunAtTheMenuSaysWhatItWouldWriteUnderTheFoldersNameAndWritesNothing()
        {
            // With no name and no 'yes', the command only reports, and the target name defaults to
            // the folder's own, 'My World'.
            string printed = Type("inn.cloudrestore " + _typed);
            Assert.Contains("2 file(s), 8 bytes would be written to worlds/My World/ in Steam Cloud", printed);
            Assert.False(Directory.Exists(Cloud("worlds/My World")));
        }

        [Fact]
        public void YesWritesTheWorldFilesIntoSteamCloudUnderTheGivenName()
        {
            string printed = Type("inn.cloudrestore " + _typed + " Restored yes");
            Assert.Contains("cloud restore of 'Restored': 2 file(s) written (8 bytes), 0 failed", printed);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(Cloud("worlds/Restored/My World.db")));
            Assert.Equal("fwl", File.ReadAllText(Cloud("worlds/Restored/My World.fwl")));
        }

        [Fact]
        public void AFolderThatIsNotThereIsRefused()
        {
            // The missing folder is refused even with 'yes', and nothing is created under its
            // name.
            string printed = Type("inn.cloudrestore " + Path.Combine(_saves, "Nowhere") + " yes");
            Assert.Contains("no such folder: " + Path.Combine(_saves, "Nowhere"), printed);
            Assert.False(Directory.Exists(Cloud("worlds/Nowhere")));
        }
    }
}
