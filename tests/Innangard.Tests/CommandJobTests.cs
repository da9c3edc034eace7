/*
 * Tests the mod's console commands against one game that a class fixture starts once and stops
 * after the last test. For each test, xUnit makes a new instance whose constructor sends console
 * output into a buffer, moves the player to a fresh plot and turns the test commands on. Each test
 * then builds pieces or recruits residents, types commands through Type, and checks the text
 * printed since that call. Everything a test built is recorded in _made, and Dispose destroys it,
 * restores the console and fails the test if any error line was printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GameHost;
using Innangard.Blueprints;
using Innangard.Trade;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Innangard.Tests
{
    // The game runs once for these tests; each one moves the player to ground of its own, so what one test built
    // stays out of the next one's way.
    public sealed class CommandGame : IDisposable
    {
        /// <summary>
        /// A new Guid in the folder name means no earlier run's world files are read; the world
        /// name "Commands" is the one the backup tests look for.
        /// </summary>
        public CommandGame() => GameStart.Start(Path.Combine(Path.GetTempPath(), "innangard-commands-" + Guid.NewGuid().ToString("N")), "Commands", "Tester");

        /// <summary>
        /// xUnit disposes a class fixture only after every test in the class has run, so the game
        /// stops once.
        /// </summary>
        public void Dispose() => GameStart.Stop();
    }

    /// <summary>
    /// This shares its collection name with ClanJobTests, so xUnit runs the two classes one after
    /// the other on the one engine loop and its static instances, never in parallel.
    /// </summary>
    [Collection("Engine loop")]
    public class CommandJobTests : IClassFixture<CommandGame>, IDisposable
    {
        /// <summary>
        /// The counter is static because each test gets a new instance of the class: the first
        /// test's plot is at x = 1000, the second's at x = 2000, and so on.
        /// </summary>
        private static int _plots;
        private readonly TextWriter _was = System.Console.Out;
        /// <summary>
        /// Holds everything printed during the test; Type and Wait return only the part added since
        /// their own start.
        /// </summary>
        private readonly StringWriter _printed = new StringWriter();
        /// <summary>
        /// Dispose destroys these; entries that are already destroyed compare equal to null and are
        /// skipped.
        /// </summary>
        private readonly List<GameObject> _made = new List<GameObject>();

        private static Player Me => GameStart.Player;

        public CommandJobTests()
        {
            // The redirect comes first, so the constructor's own "inn.debug on" output is captured
            // too and included in Dispose's error check.
            System.Console.SetOut(_printed);
            // A plot of its own, 1 km from the last, facing north; the zones around it load.
            Vector3 plot = new Vector3(1000f * ++_plots, 0f, 0f);
            // The player is placed at ground height so they stand on the terrain rather than at y
            // = 0, which may lie above or below it.
            plot.y = ZoneSystem.instance.GetGroundHeight(plot);
            Me.transform.position = plot;
            Me.transform.rotation = Quaternion.identity;
            // The look direction is set alongside the rotation, so both face +z, and "ahead" in
            // Build's offsets means +z.
            Me.m_lookDir = Vector3.forward;
            GameStart.Step(2);
            // Test commands refuse to run until this is typed (TestCommandsWaitForInnDebug checks
            // that refusal).
            GameStart.Type("inn.debug on");
        }

        public void Dispose()
        {
            foreach (GameObject made in _made)
                if (made != null) ZNetScene.instance.Destroy(made);
            // Object.Destroy only takes effect at the end of the frame, so one frame passes before
            // the check.
            GameStart.Step(1);
            // The console is restored before the assertion, so a failing check does not leave
            // output redirected for the next test.
            System.Console.SetOut(_was);
            // Nothing the command set going broke a frame.
            Assert.DoesNotContain("[Error", _printed.ToString());
        }

        // What the console printed for the typed line (and the frames after it).
        private string Type(string line, int frames = 1)
        {
            // The buffer's length marks where this command's output begins: with 120 characters
            // already printed, the result is everything from index 120 on.
            int from = _printed.GetStringBuilder().Length;
            GameStart.Type(line);
            GameStart.Step(frames);
            // Commands whose work spans several frames pass a larger frame count so their later
            // lines are caught.
            return _printed.ToString().Substring(from);
        }

        // What was printed while the frames passed.
        private string Wait(int frames)
        {
            int from = _printed.GetStringBuilder().Length;
            GameStart.Step(frames);
            return _printed.ToString().Substring(from);
        }

        // A piece the player builds, as the game places it: a copy of the prefab with the player as its creator.
        private GameObject Build(string prefab, Vector3 offset)
        {
            // A prefab name that is not registered gives null here and then throws.
            Piece piece = ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>();
            // PlacePiece is non-public, so it is invoked through reflection with the piece, its
            // position, an identity rotation and false.
            typeof(Player).GetMethod("PlacePiece", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Me, new object[] { piece, Me.transform.position + offset, Quaternion.identity, false });
            // The piece just placed is taken as the last entry of Piece.s_allPieces.
            GameObject built = Piece.s_allPieces[Piece.s_allPieces.Count - 1].gameObject;
            _made.Add(built);
            return built;
        }

        // A Frithstone the player raised 4 m ahead, with one resident recruited at it.
        private Frithstone Settle(out SettlerController resident)
        {
            // Four metres along +z, which is straight ahead given the constructor's identity
            // rotation.
            Frithstone stone = Build("Innangard_Frithstone", new Vector3(0f, 0f, 4f)).GetComponent<Frithstone>();
            GameStart.Step(2);
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 999);
            stone.Recruit(Me);
            GameStart.Step(2);
            // The newest entry in Instances is taken as the one just recruited; it is recorded so
            // Dispose removes it.
            resident = SettlerController.Instances.Last();
            _made.Add(resident.gameObject);
            return stone;
        }

        private static string Blueprint(string name, params string[] pieces)
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(BlueprintLibrary.HomeDirectory);
            string path = Path.Combine(BlueprintLibrary.HomeDirectory, name + ".blueprint");
            // Writes three header lines, followed by the piece lines exactly as the caller passed
            // them.
            File.WriteAllLines(path, new[] { "#Name:" + name, "#Creator:Tester", "#Pieces" }.Concat(pieces));
            // The library looks for new files every ten seconds.
            GameStart.Step(510);
            // The path is returned so a test can check the file is gone after a delete.
            return path;
        }

        [Fact]
        public void TestCommandsWaitForInnDebug()
        {
            // The sequence is: turn off, see inn.ground refused, turn back on with the bare
            // command, then see inn.ground accepted. Debug ends on, as the constructor left it.
            Assert.Contains("commands are off", Type("inn.debug off"));
            Assert.Contains("inn.ground is a test command. Type \"inn.debug on\" first.", Type("inn.ground"));
            Assert.Contains("commands are on", Type("inn.debug"));
            Assert.DoesNotContain("is a test command", Type("inn.ground"));
        }

        [Fact]
        public void BpDumpReportsPiecesMissingPrefabsAndMaterials()
        {
            // Two lines name real prefabs and one names a prefab that does not exist, which gives
            // the expected counts of 3 pieces, 2 buildable and 1 missing.
            Blueprint("dump-hut", "piece_table;Furniture;0;0;0;0;0;0;1;;1;1;1", "piece_table;Furniture;2;0;0;0;0;0;1;;1;1;1",
                "no_such_roof;Building;1;3;0;0;0;0;1;;1;1;1");
            string printed = Type("inn.bp.dump dump-hut");
            Assert.Contains("dump-hut  by Tester", printed);
            Assert.Contains("pieces: 3   buildable: 2   missing: 1", printed);
            Assert.Contains("    no_such_roof", printed);
            Assert.Contains("    Wood x10", printed);
        }

        [Fact]
        public void BpPlaceLaysOutAStakeAndPlanPieces()
        {
            Blueprint("place-hut", "piece_table;Furniture;0;0;0;0;0;0;1;;1;1;1", "sign;Furniture;2;0;0;0;0;0;1;;1;1;1");
            // The count taken first lets the test check that exactly one stake was added.
            int stakes = SiteStake.Instances.Count;
            string printed = Type("inn.bp.place place-hut");
            Assert.Contains("'place-hut' laid out - 2 planned, 0 already standing, 0 skipped.", printed);
            SiteStake stake = SiteStake.Instances.Last();
            Assert.Equal(stakes + 1, SiteStake.Instances.Count);
            // One planned piece is expected for each of the blueprint's two lines.
            Assert.Equal(2, stake.Ghosts().Count);
            Assert.True(Vector3.Distance(Me.transform.position, stake.transform.position) < 12f);
            Assert.Contains("site cancelled, 2 planned piece(s) removed", Type("inn.bp.place clear"));
        }

        [Fact]
        public void AHelperRaisesAStockedPlanItsClaimantCannot()
        {
            // A banner costs nothing, so its plan is stocked from the start; a workbench stands by.
            Blueprint("banner-plan", "piece_banner01;Furniture;0;0;0;0;0;0;1;;1;1;1");
            Build("piece_workbench", new Vector3(0f, 0f, -4f));
            Frithstone stone = Settle(out SettlerController claimant);
            // There is one bed each for the claimant and the helper recruited later.
            Build("bed", new Vector3(-4f, 0f, 6f));
            Build("bed", new Vector3(4f, 0f, 6f));
            Type("inn.bp.place banner-plan");
            SiteStake stake = SiteStake.Instances.Last();
            // The first builder takes the site but has no hammer; a second, with one, joins it.
            string noHammer = Localization.instance.Localize("$inn_status_build_no_hammer");
            // This polls in steps of 25 frames, up to 40 times (1000 frames in all), and stops as
            // soon as the claimant reports having no hammer.
            for (int i = 0; i < 40 && claimant.CurrentStatusText != noHammer; i++) GameStart.Step(25);
            Assert.Equal(noHammer, claimant.CurrentStatusText);
            stone.Recruit(Me);
            GameStart.Step(2);
            SettlerController helper = SettlerController.Instances.Last();
            _made.Add(helper.gameObject);
            // Only the helper gets a hammer, so the helper must be the one who raises the plan.
            helper.GetComponent<Humanoid>().GetInventory().AddItem("Hammer", 1, 1, 0, 0L, "");

            // Raised, and the stake pulled.
            for (int i = 0; i < 40 && stake != null; i++) GameStart.Step(50);
            // A destroyed Unity object compares equal to null through Unity's overloaded ==, which
            // Assert.Null would not see, so == is used here.
            Assert.True(stake == null);
        }

        [Fact]
        public void BpCleanupFixRemovesAllButOneOfAStack()
        {
            // Three signs at the same spot form one stack: one to keep and two duplicates.
            Build("sign", new Vector3(3f, 0f, 0f));
            Build("sign", new Vector3(3f, 0f, 0f));
            Build("sign", new Vector3(3f, 0f, 0f));
            Assert.Contains("2 duplicate piece(s) in 1 stack(s) within 10m.", Type("inn.bp.cleanup 10"));
            // Two frames pass, since the removals take effect only at the end of a frame.
            Assert.Contains("removed 2 duplicate piece(s) from 1 stack(s)", Type("inn.bp.cleanup 10 fix", 2));
            // Exactly one of the three recorded signs survives; the removed ones compare equal to
            // null.
            Assert.Single(_made, made => made != null);
        }

        [Fact]
        public void BpMeasureTellsWhereTheOriginSitsInTheMesh()
        {
            Assert.Contains("piece_table: x -1.00..1.00  y 0.00..1.00  z -0.50..0.50", Type("inn.bp.measure piece_table"));
        }

        // The player looks at a point (the camera follows the look at the end of the frame, the hover the frame after).
        private static void LookAt(Vector3 point)
        {
            // The look direction runs from the eye point to the target and is normalized.
            Me.m_lookDir = (point - Me.GetEyePoint()).normalized;
            GameStart.Step(2);
        }

        [Fact]
        public void BpCaptureSavesTheBuildingByRadiusAndByLookAndLaysItOutAgain()
        {
            // A table with a sign against it, and a chest standing apart.
            GameObject table = Build("piece_table", new Vector3(4f, 0f, 0f));
            // The sign sits 0.55 m along z from the table, and the chest 3 m the other way, apart
            // from both.
            Build("sign", new Vector3(4f, 0f, 0.55f));
            Build("piece_chest_wood", new Vector3(4f, 0f, -3f));
            string around = Type("inn.bp.capture yard 8");
            Assert.Contains("Saved yard.blueprint with 3 pieces.", around);
            Assert.Contains("1 x piece_chest_wood", around);

            // The player looks at a point half a metre above the table's origin, so the capture by
            // look takes the table and its sign but not the chest.
            LookAt(table.transform.position + new Vector3(0f, 0.5f, 0f));
            string looked = Type("inn.bp.capture hut");
            Assert.Contains("Saved hut.blueprint with 2 pieces.", looked);
            Assert.DoesNotContain("piece_chest_wood", looked);

            // Laid out 6 m ahead on open ground: the table and the sign, as far apart as they stand.
            Assert.Contains("'hut' laid out - 2 planned, 0 already standing, 0 skipped.", Type("inn.bp.place hut"));
            List<PlanPiece> plan = SiteStake.Instances.Last().Ghosts();
            Assert.Equal(2, plan.Count);
            // The replayed plan keeps the 0.55 m spacing between the two pieces, checked to three
            // decimal places.
            Assert.Equal(0.55f, Vector3.Distance(plan[0].transform.position, plan[1].transform.position), 3);
            // Clearing removes the site, since the stake is not in _made.
            Type("inn.bp.place clear");
        }

        [Fact]
        public void BpDeleteRemovesASavedBlueprint()
        {
            string path = Blueprint("delete-hut", "piece_table;Furniture;0;0;0;0;0;0;1;;1;1;1");
            Assert.Contains("deleted blueprint 'delete-hut'", Type("inn.bp.delete delete-hut"));
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void BpMendPlansBackWhatWasRemovedFromAPlanBuiltBuilding()
        {
            Build("piece_workbench", new Vector3(-4f, 0f, 6f));
            // In this blueprint the sign is 0.55 m along z from the table.
            Blueprint("mend-hut", "piece_table;Furniture;0;0;0;0;0;0;1;;1;1;1", "sign;Furniture;0;0;0.55;0;0;0;1;;1;1;1");
            Type("inn.bp.place mend-hut");
            // A tap on the stake raises what the player's pack pays for.
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 6);
            // The player taps the stake, then 100 frames pass for the pieces to be raised.
            Me.Interact(SiteStake.Instances.Last().gameObject, false, false);
            GameStart.Step(100);
            // Pieces raised from a plan are found by a non-empty inn_bp_file string on their ZDO.
            List<Piece> raised = Piece.s_allPieces.Where(p => p.GetComponent<ZNetView>().GetZDO().GetString("inn_bp_file") != "").ToList();
            Assert.Equal(2, raised.Count);
            _made.AddRange(raised.Select(p => p.gameObject));

            Assert.Contains("nothing is missing - all 2 piece(s) are standing.", Type("inn.bp.mend"));
            // The table is removed, and the next frame lets the destroy take effect, so mend sees
            // one piece missing.
            ZNetScene.instance.Destroy(raised.Single(p => p.name.StartsWith("piece_table")).gameObject);
            GameStart.Step(1);
            Assert.Contains("1 piece(s) planned back in, 1 already standing.", Type("inn.bp.mend"));
            Type("inn.bp.place clear");
        }

        [Fact]
        public void OverlaySwitchesTheSettingAndLabelsAResidentWithItsTradeAndDoing()
        {
            Settle(out SettlerController resident);
            Wait(50);
            Assert.Contains("resident overlay off.", Type("inn.overlay off"));
            Assert.False(InnConfig.ShowOverlay.Value);
            Assert.Empty(GUI.LastFrameLabels);
            // The player (and with him the camera) turns to the resident.
            Me.SetLookDir(resident.Position - Me.transform.position);
            Wait(1);
            // The status is read before the overlay goes on, because it may change meanwhile; the
            // label check below accepts either the earlier or the later status.
            string before = Localization.instance.Localize(resident.CurrentStatusText);
            Assert.Contains("resident overlay on.", Type("inn.overlay"));
            Assert.True(InnConfig.ShowOverlay.Value);

            // Over its head (the last label; a shadow copy lies under it): its name and trade, then what it is doing
            // when the overlay read it.
            (Rect place, string text) = GUI.LastFrameLabels.Last();
            string[] lines = text.Split('\n');
            Assert.Equal(resident.PanelName + "  [" + SettlerController.RoleLabel(resident.Role) + "]", lines[0]);
            Assert.NotEmpty(lines[1]);
            Assert.Contains(lines[1], new[] { before, Localization.instance.Localize(resident.CurrentStatusText) });
            // With the player facing the resident, the label sits within 50 px of the screen's
            // horizontal centre. GUI y grows downward, so a centre above half the height means the
            // upper half of the screen.
            Assert.InRange(place.center.x, Screen.width / 2f - 50f, Screen.width / 2f + 50f);
            Assert.True(place.center.y < Screen.height / 2f);
            Type("inn.overlay off");
            Assert.Empty(GUI.LastFrameLabels);
        }

        [Fact]
        public void GroundReadsTheTerrainPaintUnderFoot()
        {
            Heightmap ground = Heightmap.FindHeightmap(Me.transform.position);
            // The terrain's own paint mask is kept so it can be put back in the finally block.
            Color[] mask = ground.m_paintMask;
            // The mask has one entry per vertex, (width + 1) squared, all pure red: a width of 64
            // gives 4225 entries.
            ground.m_paintMask = Enumerable.Repeat(new Color(1f, 0f, 0f, 0f), (ground.m_width + 1) * (ground.m_width + 1)).ToArray();
            try
            {
                string printed = Type("inn.ground");
                Assert.Contains("dirt path - counts as road.", printed);
                Assert.Contains("paint r=1.00 g=0.00 b=0.00", printed);
            }
            finally
            {
                // The mask is restored so later tests in this shared world read the real paint.
                ground.m_paintMask = mask;
            }
        }

        [Fact]
        public void WorldBackupsListsTheCopyTakenAtStart()
        {
            string printed = Type("inn.world.backups");
            Assert.Contains("copy(ies) of 'Commands', oldest first:", printed);
            Assert.Contains("Commands-", printed);
            Assert.Contains("-start", printed);
        }

        [Fact]
        public void WorldBackupsLeaveOutTheCopiesOfAWorldWhoseNameRunsOn()
        {
            // Another world, "Commands-Old", saved in the same folder, has a copy of its own there.
            string other = Path.Combine(WorldBackup.Folder(), "Commands-Old-20200101-120000-start");
            // The folder name begins with "Commands-" too, yet the count must stay at 1: only the
            // copy taken at start belongs to this world.
            Directory.CreateDirectory(other);
            try
            {
                string printed = Type("inn.world.backups");
                Assert.Contains("1 copy(ies) of 'Commands'", printed);
                Assert.DoesNotContain("Commands-Old-", printed);
            }
            finally
            {
                Directory.Delete(other);
            }
        }

        [Fact]
        public void CloudRestoreRefusesWhileAWorldIsLoaded()
        {
            // Any folder will do as the argument, since the refusal comes before the folder is
            // used.
            Assert.Contains("refused: a world is loaded; run this from the main menu.", Type("inn.cloudrestore " + Path.GetTempPath()));
        }

        [Fact]
        public void PerfReportsAfterItsCapture()
        {
            Assert.Contains("capturing for 1s", Type("inn.perf 1"));
            // Seventy frames cover the one-second capture, so its report is printed within the
            // wait.
            string report = Wait(70);
            Assert.Contains("Innangard[perf]", report);
        }

        [Fact]
        public void NetPrintsRoleAndLoadedResidents()
        {
            Settle(out _);
            string printed = Type("inn.net");
            Assert.Contains("; host; local peer", printed);
            Assert.Contains("1 loaded resident(s)", printed);
        }

        [Fact]
        public void NavtestMarksTheLogAndQueuesASnapshotPerResident()
        {
            Settle(out _);
            string printed = Type("inn.navtest here");
            Assert.Contains("navigation marker 'here'; queued snapshots for 1 residents", printed);
            Assert.Contains("event=marker label=\"here\"", printed);
            // The marker is switched off so later tests do not inherit it.
            Type("inn.navtest off");
        }

        [Fact]
        public void SeatradeStatusListsTheSettlements()
        {
            Frithstone stone = Settle(out _);
            // The settlements are read from the world at most every 20 s.
            GameStart.Step(1010);
            string printed = Type("inn.seatrade status");
            // The player's x position is formatted to whole metres, to match the report.
            Assert.Contains("player at " + Me.transform.position.x.ToString("0"), printed);
            Assert.Contains("settlement '" + SettlementName.Of(stone) + "'", printed);
        }

        [Fact]
        public void FootprintDrawsAndMeasuresEachSettlement()
        {
            Settle(out _);
            // The table stands 10 m to the side and 4 m ahead, so it should widen the settlement's
            // edge.
            Vector3 table = Build("piece_table", new Vector3(10f, 0f, 4f)).transform.position;
            // A settlement's footprint is measured again only after 5 s, so one measured before the table went up is let go stale.
            GameStart.Step(260);
            string printed = Type("inn.footprint on", 60);
            Assert.Contains("reaches ", printed);
            Assert.Contains("the furthest thing built is a ", printed);
            // The edge on the ground (posts left out) goes round the table, the margin (8 m, four 2 m cells) off it.
            var edge = GL.LastFrameLines.Where(line => line.from.x != line.to.x || line.from.z != line.to.z).ToList();
            Assert.NotEmpty(edge);
            // Each side must lie between 8 and 10 m from the table: the 8 m margin plus up to one
            // 2 m cell of rounding.
            Assert.InRange(table.x - edge.Min(line => Mathf.Min(line.from.x, line.to.x)), 8f, 10f);
            Assert.InRange(edge.Max(line => Mathf.Max(line.from.x, line.to.x)) - table.x, 8f, 10f);
            Assert.InRange(table.z - edge.Min(line => Mathf.Min(line.from.z, line.to.z)), 8f, 10f);
            Assert.InRange(edge.Max(line => Mathf.Max(line.from.z, line.to.z)) - table.z, 8f, 10f);
            Assert.Contains("settlement edges off.", Type("inn.footprint"));
            // Switching the edges off stops the drawing, so the next frame has no lines.
            Assert.Empty(GL.LastFrameLines);
        }

        [Fact]
        public void ChestsListsWhatTheSettlementMayUse()
        {
            Settle(out _);
            Container chest = Build("piece_chest_wood", new Vector3(2f, 0f, 2f)).GetComponent<Container>();
            chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 20);
            string printed = Type("inn.chests");
            Assert.Contains("1 chest(s)", printed);
            // The 20 Wood fill one of the chest's ten slots.
            Assert.Contains("1/10 slots", printed);
            Assert.Contains("Wood", printed);
        }

        [Fact]
        public void ReachExplainsWhetherAResidentCanUseTheChestLookedAt()
        {
            Settle(out SettlerController resident);
            GameObject chest = Build("piece_chest_wood", new Vector3(2f, 0f, 2f));
            LookAt(chest.transform.position + new Vector3(0f, 0.4f, 0f));
            string printed = Type("inn.reach");
            Assert.Contains("---- inn.reach: ", printed);
            Assert.Contains(resident.PanelName, printed);
        }

        [Fact]
        public void ChestplanSetsAsideAReachTestThatSaysNoToEveryChestAgain()
        {
            Settle(out _);
            // Six chests stand in a row 2 m apart, from x = -5 to x = 5, 8 m ahead of the player.
            for (int i = 0; i < 6; i++)
                Build("piece_chest_wood", new Vector3(-5f + 2f * i, 0f, 8f));
            // A navmesh with no tiles built yet: every route the reach test asks for is refused.
            GameObject navmesh = new GameObject("pathfinding", typeof(Pathfinding));
            try
            {
                Assert.Contains("the reach test was set aside", Type("inn.seatrade chestplan"));
                // The second report, well inside the route cache's time, reads its no's from the cache.
                Assert.Contains("the reach test was set aside", Type("inn.seatrade chestplan"));
            }
            finally
            {
                // The navmesh is destroyed at once, and the static instance cleared as well, so
                // later tests do not route through it.
                Object.DestroyImmediate(navmesh);
                Pathfinding.instance = null;
            }
        }

        [Fact]
        public void SelftestPassesInASettlement()
        {
            Settle(out _);
            Build("piece_chest_wood", new Vector3(2f, 0f, 2f));
            // The self-test runs over 400 frames, and every line it prints in that time is
            // checked.
            string printed = Type("inn.selftest", 400);
            Assert.Contains("PASS", printed);
            Assert.DoesNotContain("FAIL", printed);
        }

        [Fact]
        public void ClanPvpSwitchesOnAndStatusSaysSo()
        {
            Assert.Contains("clan PvP setting change requested.", Type("inn.clan.pvp on", 2));
            Assert.Contains("optional clan PvP is enabled", Type("inn.clan.pvp status"));
            // PvP is turned back off so it does not carry over to later tests in the same game.
            Type("inn.clan.pvp off", 2);
        }

        [Fact]
        public void FrithAdoptTakesInResidentsWhoseStoneIsGone()
        {
            Frithstone old = Settle(out SettlerController resident);
            // The stone is gone, but the resident remains and now has no stone.
            ZNetScene.instance.Destroy(old.gameObject);
            GameStart.Step(2);
            // A new stone 30 m away is the one that adopts the resident.
            Build("Innangard_Frithstone", new Vector3(-30f, 0f, 4f));
            GameStart.Step(2);
            string printed = Type("inn.frith.adopt");
            Assert.Contains(resident.PanelName + " joined", printed);
            Assert.Contains("1 joined the Frithstone", printed);
        }
    
        [Fact]
        public void FollowerHomeBringsAFollowerLeftInTheWorldBackToTheStone()
        {
            Frithstone stone = Settle(out SettlerController resident);
            ZDO zdo = resident.GetComponent<ZNetView>().GetZDO();
            // It went off following another player, who left the game 300 m away: it stays there, unloaded.
            zdo.Set("inn_role", (int)SettlerRole.Follower);
            zdo.Set("inn_follower_mode", (int)FollowerMode.Following);
            zdo.Set("inn_follower_target", 4242L);
            resident.transform.position = Me.transform.position + new Vector3(300f, 0f, 0f);
            // On these frames ZNetScene.Update first copies the owned resident's new position into
            // its ZDO, then drops the instance for being outside the active area while the ZDO
            // stays.
            GameStart.Step(2);
            Assert.Null(ZNetScene.instance.FindInstance(zdo.m_uid));

            Assert.Contains("called back anyone left in the world", Type("inn.follower.home"));
            // Being called back moves the ZDO itself to within 8 m of the stone, without the
            // object being loaded.
            Assert.True(Vector3.Distance(zdo.GetPosition(), stone.transform.position) < 8f);
        }

        [Fact]
        public void ClanRecoverRestoresTheClanFromAVillagesBackup()
        {
            ZDO root = Build("Innangard_Frithstone", new Vector3(0f, 0f, 4f)).GetComponent<ZNetView>().GetZDO();
            // A second stone 40 m off becomes the clan's village.
            ZDO village = Build("Innangard_Frithstone", new Vector3(40f, 0f, 4f)).GetComponent<ZNetView>().GetZDO();
            GameStart.Step(2);
            Assert.True(ClanRoster.Create(root, Me.GetPlayerID(), "Wolves"));
            Assert.True(ClanRoster.ApplyClanLink(village, ClanRoster.IdOf(root)));
            // The root hands its record to the clan's villages every 30 s.
            GameStart.Step(1600);
            // ZNetScene.Destroy also destroys the root's ZDO when this peer owns it, so only the
            // village's backup is left.
            ZNetScene.instance.Destroy(ZNetScene.instance.FindInstance(root.m_uid));
            GameStart.Step(2);

            // The village is named by its code, and two frames let the request take effect.
            Assert.Contains("clan recovery requested", Type("inn.clan.recover " + SettlementCode.Of(village), 2));
            Assert.Equal("Wolves", ClanRoster.NameOf(village));
        }

        [Fact]
        public void CaretakerTestWatchesTheCaretakerSortAndCleansUp()
        {
            Settle(out SettlerController resident);
            // The resident is switched to the caretaker role before the test starts.
            resident.RequestRole(SettlerRole.Caretaker);
            // A resident with no bed of his own does no work.
            Build("bed", new Vector3(-4f, 0f, 6f));
            GameStart.Step(2);
            // The chest count before the test is kept, so both the test's own chests and their
            // cleanup can be checked.
            int chests = Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Length;
            string printed = Type("inn.test.caretaker 30", 100);
            Assert.Contains("Watching 1 caretaker(s) for up to 30 s.", printed);
            // The test sets out three chests of its own.
            Assert.Equal(chests + 3, Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Length);

            // The wait runs long enough for the 30 s watch and its cleanup to finish.
            printed = Wait(1600);
            Assert.Contains("15 s: strays A ", printed);
            Assert.Contains("PASS  all of it reached the chest it belongs in", printed);
            Assert.DoesNotContain("FAIL", printed);
            Assert.Contains("Cleaned up: the test chests are gone.", printed);
            // After the cleanup only the chests that stood before the test are left.
            Assert.Equal(chests, Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Length);
        }
    }
}
