/*
 * Runs the settlement features inside a live game host, the way play would reach them: each test
 * places prefabs, sends the same requests the panels send, steps frames with GameStart.Step and
 * moves the network clock forward to cover time away. The constructor starts a fresh host for
 * every test and sends all console output into a StringWriter; assertions on messages and
 * NoTickFailed search that log, and Dispose stops the host and puts the console back. The helpers
 * Place, Found, Road, PaintPath, Days and Press hold the steps many tests share. The engine is
 * global, so the class sits in the "Engine loop" xUnit collection, whose tests never run in
 * parallel with each other.
 */
using System;
using System.IO;
using GameHost;
using Innangard.Trade;
using UnityEngine;
using Xunit;

namespace Innangard.Tests
{
    // The in-world features, driven as the game drives them: pieces placed, RPCs sent, frames stepped.
    [Collection("Engine loop")]
    public class WorldJobTests : IDisposable
    {
        /// <summary>
        /// Gathers everything written to the console during one test. xUnit builds a new instance
        /// for each test, so every test gets an empty log.
        /// </summary>
        private readonly StringWriter _log = new StringWriter();
        /// <summary>
        /// The real console writer, kept at construction so Dispose can put it back after the host
        /// has stopped.
        /// </summary>
        private readonly TextWriter _console = System.Console.Out;

        /// <summary>
        /// Each test gets its own temporary game folder, named with a 32-hex-digit GUID, so no
        /// saved world data carries from one test into the next. The world is always "World" and
        /// the player is "Tester".
        /// </summary>
        public WorldJobTests()
        {
            // The redirect comes before Start, so start-up messages also land in the log that
            // NoTickFailed searches.
            System.Console.SetOut(_log);
            GameStart.Start(Path.Combine(Path.GetTempPath(), "innangard-world-" + Guid.NewGuid().ToString("N")), "World", "Tester");
        }

        /// <summary>
        /// Stops the host before restoring the console, so anything written while shutting down
        /// still goes to this test's log and not the real output.
        /// </summary>
        public void Dispose()
        {
            GameStart.Stop();
            System.Console.SetOut(_console);
        }

        /// <summary>
        /// The local player's id. Every Request call below passes it as the requester, and Place
        /// marks pieces with it as their creator.
        /// </summary>
        private static long Me => GameStart.Player.GetPlayerID();

        // A piece put down by the player, as the game's placement does.
        private static T Place<T>(string prefab, Vector3 at) where T : Component
        {
            // The given y is always replaced by the ground height at x and z, so callers pass 0
            // for y and only the two horizontal values count.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            // The ?. skips prefabs that have no Piece, such as Boar, which are placed with no
            // creator. Pieces get the local player as creator, the same id the Request calls use.
            go.GetComponent<Piece>()?.SetCreator(Me, Splatform.PlatformUserID.None);
            // The component is looked up only on the root object, so the result is null if T sits
            // on a child.
            return go.GetComponent<T>();
        }

        /// <summary>
        /// Most tests found one stone at (5,0,0) and another at (90,0,0), 85 m apart along x. Road
        /// and caravan tests run between these two.
        /// </summary>
        private static Frithstone Found(Vector3 at) => Place<Frithstone>("Innangard_Frithstone", at);

        // No tick (nor any other part) said it failed, for the first time or again.
        private void NoTickFailed() => Assert.DoesNotMatch("failed|still failing", _log.ToString());

        [Fact]
        public void ANewSettlementIsNamedAndCodedAndTheOwnerRenamesIt()
        {
            Frithstone stone = Found(new Vector3(5f, 0f, 0f));
            GameStart.Step(200);
            ZDO zdo = stone.GetComponent<ZNetView>().GetZDO();
            Assert.NotEqual(string.Empty, SettlementName.Of(zdo));
            // The anchors require the whole code to be exactly twelve decimal digits, with nothing
            // before or after them.
            Assert.Matches("^[0-9]{12}$", SettlementCode.Of(zdo));

            stone.RequestSettlementName(Me, "Eikvik");
            GameStart.Step(2);
            // The new name is read from the same ZDO, so the rename changes the stone's stored
            // data and not only what is shown.
            Assert.Equal("Eikvik", SettlementName.Of(zdo));
            NoTickFailed();
        }

        [Fact]
        public void TheWorldIsCopiedAsideAtTheStartOfASession()
        {
            // A world saved in an earlier session, then a new session on it.
            GameStart.Stop();
            // The first 8 hex digits of a GUID make the world name unique, so the backup search
            // below can match only this run's copy.
            string world = "Saved" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string root = Path.Combine(Path.GetTempPath(), "innangard-world-" + Guid.NewGuid().ToString("N"));
            // The game's save folder of that game folder, as the host sets it.
            Application.persistentDataPath = Path.Combine(root, "userdata");
            var saved = new World(world);
            Directory.CreateDirectory(saved.m_pathPrefix);
            // Each save file holds "saved " plus the world name, so the copied .db can be told
            // apart from any other world's file.
            foreach (string path in saved.GetSavePaths()) File.WriteAllText(path, "saved " + world);
            GameStart.Start(root, world, "Tester");

            // Assert.Single fails if there are zero or several folders named
            // "<world>-<anything>-start", so exactly one start-of-session copy must exist. Its
            // path is returned for the checks that follow.
            string copy = Assert.Single(Directory.GetDirectories(WorldBackup.Folder(), world + "-*-start"));
            // The .db copy must keep the content written above; the .fwl only has to exist.
            Assert.Equal("saved " + world, File.ReadAllText(Path.Combine(copy, world + ".db")));
            Assert.True(File.Exists(Path.Combine(copy, world + ".fwl")));
            // Removes the copy and the written save files once the checks have passed.
            Directory.Delete(copy, true);
            foreach (string path in saved.GetSavePaths()) File.Delete(path);
        }

        [Fact]
        public void ARetiredShelterLeftInTheWorldIsRemovedWithItsMaterialsGivenBack()
        {
            // The shelter is built straight from its prefab, with no creator set, as an old save
            // would bring it back.
            Vector3 at = new Vector3(8f, 0f, 8f);
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            GameObject shelter = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Innangard_Shelter"), at, Quaternion.identity);
            GameStart.Step(3);
            // Unity overloads == so a destroyed object compares equal to null. Assert.Null checks
            // the bare reference and would not see the destruction.
            Assert.True(shelter == null);
            // Some dropped item within 2 m of where the shelter stood shows its materials were
            // given back.
            Assert.Contains(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None),
                drop => Vector3.Distance(drop.transform.position, at) < 2f);
            Assert.Contains("removing retired structure", _log.ToString());
        }

        [Fact]
        public void APlacedStoneIsFoundByThePrefabIndexAtOnce()
        {
            // The index has walked the stones once (empty world), so later ones join it as they appear.
            Assert.Empty(ZdoScan.All("Innangard_Frithstone", 300f));
            Frithstone stone = Found(new Vector3(5f, 0f, 0f));
            Assert.Contains(stone.GetComponent<ZNetView>().GetZDO(), ZdoScan.All("Innangard_Frithstone", 300f));
        }

        [Fact]
        public void AClanIsJoinedOnInvitationLeftFoundedAndRenamed()
        {
            // Only the local player's stone: it is where the new clan is founded later in the
            // test.
            Frithstone mine = Found(new Vector3(5f, 0f, 0f));
            // Another player's settlement and clan, which invited this player.
            Frithstone theirs = Found(new Vector3(80f, 0f, 0f));
            // Giving the far stone to player 77 makes it another player's settlement; Found had
            // set the local player as its creator.
            theirs.GetComponent<Piece>().SetCreator(77L, Splatform.PlatformUserID.None);
            ZDO bears = theirs.GetComponent<ZNetView>().GetZDO();
            // Create and Invite write straight to the stone's ZDO and return true when they
            // succeed; here 77 founds "Bears" and invites the local player.
            Assert.True(ClanRoster.Create(bears, 77L, "Bears"));
            Assert.True(ClanRoster.Invite(bears, 77L, Me, "Tester"));
            // The registry is invalidated after these direct roster writes, and 100 frames pass
            // before the invitation is answered.
            FrithstoneRegistry.Invalidate();
            GameStart.Step(100);

            // The local player accepts. Membership is checked on the Bears ZDO after 10 frames,
            // and again after leaving.
            theirs.RequestClanInvitationAnswer(Me, true, "Tester");
            GameStart.Step(10);
            Assert.True(ClanRoster.IsMember(bears, Me));
            theirs.RequestLeaveClan(Me);
            GameStart.Step(10);
            Assert.False(ClanRoster.IsMember(bears, Me));

            // The new clan is kept on the local player's own stone, so its ZDO is read back under
            // the clan's name.
            ZDO wolves = mine.GetComponent<ZNetView>().GetZDO();
            mine.RequestCreateClan(Me, "Wolves");
            // The settlements' list takes the new clan in at its next walk (at most every 2 s).
            GameStart.Step(150);
            Assert.True(ClanRoster.IsMember(wolves, Me));
            // The rename is read from the same ZDO as before, so the clan keeps its place and only
            // its name changes.
            mine.RequestRenameClan(Me, "Ravens");
            GameStart.Step(10);
            Assert.Equal("Ravens", ClanRoster.NameOf(wolves));
            NoTickFailed();
        }

        [Fact]
        public void ClanPvpAndRaidHoursAreSetByTheServerAndGuardedFromOthers()
        {
            // The raid window is built around the current UTC hour. At hour 23 the first window
            // runs from 23 to 0, wrapping past midnight through % 24, and it still contains the
            // current hour, so it reads as open.
            int now = DateTime.UtcNow.Hour;
            ClanNetwork.RequestServerPvpSetting(Me, true);
            ClanNetwork.RequestRaidHours(Me, now, (now + 1) % 24);
            GameStart.Step(60);
            Assert.True(ClanNetwork.ServerPvpEnabled);
            Assert.True(ClanNetwork.RaidWindowOpen);

            // A window from now+2 to now+3 cannot contain the current hour, so it reads as closed;
            // at hour 22 that is 0 to 1.
            ClanNetwork.RequestRaidHours(Me, (now + 2) % 24, (now + 3) % 24);
            GameStart.Step(60);
            Assert.False(ClanNetwork.RaidWindowOpen);

            // A client may not set or clear a clan key through the game's global key calls.
            ZoneSystem.instance.RPC_RemoveGlobalKey(4711L, "innangard_clan_pvp");
            ZoneSystem.instance.RPC_SetGlobalKey(4711L, "innangard_clan_raid_open");
            Assert.True(ClanNetwork.ServerPvpEnabled);
            Assert.False(ClanNetwork.RaidWindowOpen);
            // Only the server request turns PvP off again, and it takes effect within 2 frames.
            ClanNetwork.RequestServerPvpSetting(Me, false);
            GameStart.Step(2);
            Assert.False(ClanNetwork.ServerPvpEnabled);
            NoTickFailed();
        }

        [Fact]
        public void AStoneBrokenByAnEnemyLeavesItsPlaceRememberedForTheNextStone()
        {
            Frithstone stone = Found(new Vector3(5f, 0f, 0f));
            GameStart.Step(200);
            ZDO zdo = stone.GetComponent<ZNetView>().GetZDO();
            // The code and name are kept before the stone is broken, since its ZDO is gone
            // afterwards.
            string code = SettlementCode.Of(zdo);
            string name = SettlementName.Of(zdo);
            var hit = new HitData();
            // A single hit of 1e6 blunt damage. The asserts expect the stone destroyed within two
            // frames.
            hit.m_damage.m_blunt = 1e6f;
            stone.GetComponent<WearNTear>().Damage(hit);
            GameStart.Step(2);
            Assert.True(stone == null);
            // Losing the stone leaves a global key made of "inn_vacant_" and the settlement code,
            // so the place is remembered after the ZDO has gone.
            Assert.True(ZoneSystem.instance.GetGlobalKey("inn_vacant_" + code));

            // The next stone goes 3 m from the old spot and, after 200 frames, takes the old code
            // and name.
            Frithstone again = Found(new Vector3(8f, 0f, 0f));
            GameStart.Step(200);
            Assert.Equal(code, SettlementCode.Of(again.GetComponent<ZNetView>().GetZDO()));
            Assert.Equal(name, SettlementName.Of(again.GetComponent<ZNetView>().GetZDO()));
            NoTickFailed();
        }

        [Fact]
        public void APieceIsBuiltWithWoodFetchedFromTheSettlementsChest()
        {
            Found(new Vector3(5f, 0f, 0f));
            Container chest = Place<Container>("piece_chest_wood", new Vector3(3f, 0f, 3f));
            // AddItem takes the prefab name ("Wood") while CountItems takes the item's shared name
            // token ("$item_wood"). The two strings name the same item throughout these tests.
            chest.GetInventory().AddItem("Wood", 20, 1, 0, 0L, "");
            GameStart.Step(100);
            Player player = GameStart.Player;
            // The player carries no wood, so any wood used for building below can only come from
            // the chest.
            Assert.Equal(0, player.GetInventory().CountItems("$item_wood"));

            Piece workbench = ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<Piece>();
            // Both Player methods are reached by reflection through Harmony's AccessTools, and the
            // piece is checked in CanBuild mode before it is placed.
            Assert.True((bool)HarmonyLib.AccessTools.Method(typeof(Player), "HaveRequirements")
                .Invoke(player, new object[] { workbench, Player.RequirementMode.CanBuild }));
            HarmonyLib.AccessTools.Method(typeof(Player), "PlacePiece")
                .Invoke(player, new object[] { workbench, new Vector3(-3f, 0f, 3f), Quaternion.identity, false });
            // The chest falls from 20 to 10 while the player still has none, so the workbench's 10
            // wood came from the chest.
            Assert.Equal(10, chest.GetInventory().CountItems("$item_wood"));
            Assert.Equal(0, player.GetInventory().CountItems("$item_wood"));
        }

        [Fact]
        public void MeatLeftOnASettlementsFireWhileAwayComesOffCookedNotBurnt()
        {
            Found(new Vector3(5f, 0f, 0f));
            // The fire and the cooking station share one spot, so the station stands over a fire.
            Place<Fireplace>("fire_pit", new Vector3(-4f, 0f, 0f));
            CookingStation station = Place<CookingStation>("piece_cookingstation", new Vector3(-4f, 0f, 0f));
            GameStart.Step(100);
            // Raw meat is put on through the station's own RPC, as a player adding an item would
            // do.
            station.m_nview.InvokeRPC("RPC_AddItem", "RawMeat", false);
            GameStart.Step(1);
            // The area lay unloaded for ten minutes; back in, the station catches up at once.
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 600);
            GameStart.Step(1);
            // Slot 0 is the meat put on above. It must hold the cooked prefab with status Done
            // after the ten-minute jump, not a burnt result.
            station.GetSlot(0, out string item, out _, out CookingStation.Status status, out _);
            Assert.Equal("CookedMeat", item);
            Assert.Equal(CookingStation.Status.Done, status);
        }

        [Fact]
        public void ASaplingAResidentReplantedGrowsWithoutTilledGround()
        {
            // Two carrot saplings 2 m apart on untilled ground; the only difference between them
            // is the ZDO flag set on the second.
            Plant planted = Place<Plant>("sapling_carrot", new Vector3(-6f, 0f, 4f));
            Plant replanted = Place<Plant>("sapling_carrot", new Vector3(-8f, 0f, 4f));
            replanted.GetComponent<ZNetView>().GetZDO().Set("inn_lumber_replant", true);
            GameStart.Step(20);
            // After 20 frames the unflagged sapling counts as not cultivated, while the flagged
            // one is healthy.
            Assert.Equal(Plant.Status.NotCultivated, planted.m_status);
            Assert.Equal(Plant.Status.Healthy, replanted.m_status);
        }

        [Fact]
        public void ASkippedNightHealsAResidentInItsBed()
        {
            Frithstone stone = Found(new Vector3(5f, 0f, 0f));
            Place<Bed>("bed", new Vector3(8f, 0f, 6f));
            // The player is given 999 coins before recruiting, as every recruiting test here does.
            GameStart.Player.GetInventory().AddItem("Coins", 999, 1, 0, 0L, "");
            GameStart.Step(50);
            stone.Recruit(GameStart.Player);
            GameStart.Step(300);
            // With one recruit there is exactly one settler, so index 0 is that resident. Its
            // health is lowered to 5 so the healing can be seen.
            Character body = UnityEngine.Object.FindObjectsByType<SettlerController>(FindObjectsSortMode.None)[0].GetComponent<Character>();
            body.SetHealth(5f);
            // Night; everyone lies down and the server skips to morning.
            ZNet.instance.SetNetTime(EnvMan.instance.m_dayLengthSec * 10.95);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "SleepStart");
            GameStart.Step(1);
            // One frame after the sleep RPC, the resident must be back at full health.
            Assert.Equal(body.GetMaxHealth(), body.GetHealth());
            NoTickFailed();
        }

        [Fact]
        public void AMerchantSentForArrivesAtTheStallAndLeaves()
        {
            Frithstone stone = Found(new Vector3(5f, 0f, 0f));
            // The stall is placed 8 m north of the origin, and the arriving merchant is measured
            // from it.
            Piece stall = Place<Piece>("Innangard_MarketStall", new Vector3(0f, 0f, 8f));
            GameStart.Player.GetInventory().AddItem("Coins", 300, 1, 0, 0L, "");
            GameStart.Step(100);
            ZDO zdo = stone.GetComponent<ZNetView>().GetZDO();

            // The accepted call is expected to return null. After 2 frames the visit reads state 1
            // and the player's coins have dropped by CallCost.
            Assert.Null(Innangard.Merchant.MerchantVisit.Call(stone, Innangard.Merchant.MerchantKind.Woodsman));
            GameStart.Step(2);
            Assert.Equal(1, Innangard.Merchant.MerchantVisit.Read(zdo).State);
            Assert.Equal(300 - Innangard.Merchant.MerchantVisit.CallCost, GameStart.Player.GetInventory().CountItems("$item_coins"));

            // One day of game time later the visit reads state 2 with stock, and exactly one
            // merchant NPC stands within 6 m of the stall.
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + EnvMan.instance.m_dayLengthSec);
            GameStart.Step(100);
            Innangard.Merchant.MerchantVisit.Snapshot here = Innangard.Merchant.MerchantVisit.Read(zdo);
            Assert.Equal(2, here.State);
            Assert.NotEmpty(here.Stock);
            Innangard.Merchant.MerchantNpc merchant = Assert.Single(Innangard.Merchant.MerchantNpc.Instances);
            Assert.True(Vector3.Distance(merchant.transform.position, stall.transform.position) < 6f);

            // Four more days later the visit is back to state 0 and no merchant NPC remains.
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + EnvMan.instance.m_dayLengthSec * 4);
            GameStart.Step(100);
            Assert.Equal(0, Innangard.Merchant.MerchantVisit.Read(zdo).State);
            Assert.Empty(Innangard.Merchant.MerchantNpc.Instances);
            NoTickFailed();
        }

        // A road surveyed between two stones and laid as the Trade tab lays it.
        private static TradeRoute.Record Road(Frithstone from, Frithstone to)
        {
            // Begin answers through a callback, so answer stays null until the survey ends. The
            // loop below steps one frame at a time, up to 3000, until it is set.
            RouteSurveyor.Survey answer = null;
            RouteSurveyor.Begin(from, from.transform.position, to.transform.position, SettlementName.Of(from), SettlementName.Of(to),
                survey => answer = survey);
            for (int i = 0; i < 3000 && answer == null; i++) GameStart.Step(1);
            Assert.Equal(RouteSurveyor.Verdict.Ok, answer.Result);
            // The survey's points, length and segments are laid between the two stones' ids and
            // positions; the first stone's position is passed a third time. Lay must return true.
            Assert.True(TradeRoute.Lay(from.PersistentId, to.PersistentId, from.transform.position, to.transform.position,
                from.transform.position, answer.Points, answer.Length, answer.Segments));
            // The laid record is fetched back by the two ids, in the order laid.
            return TradeRoute.Between(from.PersistentId, to.PersistentId);
        }

        // The hoe's path: the ground's paint turns to dirt around the point.
        private static void PaintPath(Vector3 at)
        {
            // Finds the heightmap under the point, then works out which paint-mask cell the point
            // falls in.
            Heightmap map = Heightmap.FindHeightmap(at);
            map.GetPaintMask(at);
            // The mask holds width + 1 cells per row. half is half the map's extent in metres, so
            // adding it to the offset from the map's position counts cells from the map's corner.
            int size = map.m_width + 1;
            float half = map.m_width * map.m_scale * 0.5f;
            Vector3 local = at - map.transform.position;
            // Rounds to the nearest cell. With a width of 64 and a scale of 1, size is 65 and half
            // is 32, so a point 3.4 m east of the map's position gives (3.4 + 32) / 1 = 35.4 and
            // rounds to x = 35.
            int x = Mathf.RoundToInt((local.x + half) / map.m_scale), y = Mathf.RoundToInt((local.z + half) / map.m_scale);
            // Paints the 3 by 3 block of cells around that cell. Cells falling outside the grid
            // are skipped, so a point near a map edge paints fewer cells.
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                    if (x + dx >= 0 && x + dx < size && y + dy >= 0 && y + dy < size)
                        map.m_paintMask[(y + dy) * size + x + dx] = new Color(1f, 0f, 0f, 0f);
        }

        [Fact]
        public void ARoadIsSurveyedLaidAndCountsAsBuiltWhereTheGroundIsAPath()
        {
            Frithstone home = Found(new Vector3(5f, 0f, 0f));
            Frithstone away = Found(new Vector3(90f, 0f, 0f));
            GameStart.Step(200);
            TradeRoute.Record road = Road(home, away);
            Assert.NotNull(road);
            // A freshly laid road has every segment at 0: nothing counts as built yet.
            Assert.All(road.Segments, built => Assert.Equal(0, built));

            // Each leg of the road is sampled at steps of 0.1 from its start to its end and
            // painted there, giving an unbroken track along the surveyed line.
            for (int i = 1; i < road.Points.Count; i++)
                for (float t = 0f; t <= 1f; t += 0.1f)
                    PaintPath(Vector3.Lerp(road.Points[i - 1], road.Points[i], t));
            // 1000 frames give the road's checks time to see the paint. After that, every segment
            // is non-zero.
            GameStart.Step(1000);
            road = TradeRoute.Between(home.PersistentId, away.PersistentId);
            Assert.All(road.Segments, built => Assert.NotEqual(0, built));
            NoTickFailed();
        }

        [Fact]
        public void ARoadLaidEightMetresBesideTheSurveyedLineCountsAsStrayed()
        {
            Frithstone home = Found(new Vector3(5f, 0f, 0f));
            Frithstone away = Found(new Vector3(90f, 0f, 0f));
            GameStart.Step(200);
            TradeRoute.Record road = Road(home, away);

            // The road runs east, the track beside it on the north.
            for (int i = 1; i < road.Points.Count; i++)
                for (float t = 0f; t <= 1f; t += 0.1f)
                    PaintPath(Vector3.Lerp(road.Points[i - 1], road.Points[i], t) + new Vector3(0f, 0f, 8f));
            GameStart.Step(1000);
            road = TradeRoute.Between(home.PersistentId, away.PersistentId);
            // The last stretch reaches past the far stone, where no track is.
            for (int i = 0; i < road.Segments.Length - 1; i++) Assert.Equal(TradeRoute.Stretch.Strayed, road.StateOf(i));
            NoTickFailed();
        }

        [Fact]
        public void ACaravanCarriesTheTradeChestsGoodsToTheOtherSettlementAndComesHome()
        {
            Frithstone home = Found(new Vector3(5f, 0f, 0f));
            Frithstone away = Found(new Vector3(90f, 0f, 0f));
            // Each settlement gets a trade chest 6 m north of its stone. The 40 wood in the home
            // chest is the load.
            Container dock = Place<Container>("Innangard_TradeChest", new Vector3(5f, 0f, 6f));
            Container farDock = Place<Container>("Innangard_TradeChest", new Vector3(90f, 0f, 6f));
            dock.GetInventory().AddItem("Wood", 40, 1, 0, 0L, "");
            GameStart.Step(200);
            TradeRoute.Record road = Road(home, away);
            // The lane leaving the home stone; the other direction along the same road is a
            // separate lane.
            Caravan.Lane lane = Caravan.LaneFor(road, home.PersistentId);
            Assert.True(CaravanRuns.SetSchedule(road, lane, CaravanRuns.Schedule.Daily));

            GameStart.Step(800);
            // After 800 frames the caravan is outbound and the home chest is empty, so the whole
            // load was taken on.
            Assert.Equal(Caravan.Phase.Outbound, Caravan.PhaseOf(road, lane));
            Assert.Equal(0, dock.GetInventory().CountItems("$item_wood"));

            // Over a day it gets there, unloads and comes back.
            for (int i = 0; i < 4; i++)
            {
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 600);
                GameStart.Step(150);
            }
            Assert.Equal(Caravan.Phase.None, Caravan.PhaseOf(road, lane));
            Assert.Equal(40, farDock.GetInventory().CountItems("$item_wood"));
            NoTickFailed();
        }

        [Fact]
        public void ACaravanCalledOffWhileAnotherPlayersGameHasTheStoneKeepsItsGoods()
        {
            Frithstone home = Found(new Vector3(5f, 0f, 0f));
            Frithstone away = Found(new Vector3(90f, 0f, 0f));
            Container dock = Place<Container>("Innangard_TradeChest", new Vector3(5f, 0f, 6f));
            Place<Container>("Innangard_TradeChest", new Vector3(90f, 0f, 6f));
            dock.GetInventory().AddItem("Wood", 40, 1, 0, 0L, "");
            GameStart.Step(200);
            TradeRoute.Record road = Road(home, away);
            Caravan.Lane lane = Caravan.LaneFor(road, home.PersistentId);
            // Same setup as the previous test: the caravan is outbound and carrying the 40 wood
            // when it is called off.
            CaravanRuns.SetSchedule(road, lane, CaravanRuns.Schedule.Daily);
            GameStart.Step(800);
            Assert.Equal(Caravan.Phase.Outbound, Caravan.PhaseOf(road, lane));

            // A second player standing by the stone has it in their game just now.
            ZDO stone = home.GetComponent<ZNetView>().GetZDO();
            // The new player's id becomes the stone ZDO's owner. An Abandon from the local player
            // then leaves the caravan outbound.
            stone.SetOwner(GameStart.Join("Other", new Vector3(8f, 0f, 3f)).m_uid);
            Caravan.Abandon(road, lane, Me);
            Assert.Equal(Caravan.Phase.Outbound, Caravan.PhaseOf(road, lane));

            // Once ownership is back with the local session, the same Abandon ends the run. After
            // 200 frames the phase is None and all 40 wood is back in the home chest.
            stone.SetOwner(ZDOMan.GetSessionID());
            Caravan.Abandon(road, lane, Me);
            GameStart.Step(200);
            Assert.Equal(Caravan.Phase.None, Caravan.PhaseOf(road, lane));
            Assert.Equal(40, dock.GetInventory().CountItems("$item_wood"));
            NoTickFailed();
        }

        // Game time passes in jumps, as while the player is away, with frames stepped after each.
        private static void Days(float days)
        {
            // Each jump adds 300 s of network time and then steps 400 frames. The number of jumps
            // is days times the day length divided by 300, rounded up; if a day were 1800 s long,
            // Days(1) would make 6 jumps and 2400 frames.
            for (float t = 0f; t < days * EnvMan.instance.m_dayLengthSec; t += 300f)
            {
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 300);
                GameStart.Step(400);
            }
        }

        [Fact]
        public void ADealOfferedAndAcceptedBetweenTwoSettlementsIsCarriedBothWays()
        {
            Frithstone home = Found(new Vector3(5f, 0f, 0f));
            Frithstone away = Found(new Vector3(90f, 0f, 0f));
            Container homeDock = Place<Container>("Innangard_TradeChest", new Vector3(5f, 0f, 6f));
            Container awayDock = Place<Container>("Innangard_TradeChest", new Vector3(90f, 0f, 6f));
            homeDock.GetInventory().AddItem("Wood", 20, 1, 0, 0L, "");
            awayDock.GetInventory().AddItem("Stone", 10, 1, 0, 0L, "");
            GameStart.Step(200);
            Road(home, away);
            ZDO ledger = home.GetComponent<ZNetView>().GetZDO();

            // Home offers 20 wood for 10 stone from the away settlement, which it names by its
            // code.
            home.RequestDealPropose(Me, SettlementCode.Of(away), "Wood:20", "Stone:10");
            GameStart.Step(2);
            // The home ledger string starts with deal number 1, the partner's code, what is given,
            // what is asked, and 0 before acceptance.
            Assert.StartsWith("1|" + SettlementCode.Of(away) + "|Wood:20|Stone:10|0|", ledger.GetString("inn_settlement_deals"));
            // The offered wood leaves the home chest as soon as the offer is recorded, before any
            // acceptance.
            Assert.Equal(0, homeDock.GetInventory().CountItems("$item_wood"));
            // The localized text for $inn_deal_sent has been written to the console log.
            Assert.Contains(Localization.instance.Localize("$inn_deal_sent"), _log.ToString());

            // The away settlement accepts deal 1 from home, naming what it gives. The flag in the
            // home ledger turns from 0 to 1.
            away.RequestDealAccept(Me, SettlementCode.Of(home), 1, "Stone:10");
            GameStart.Step(2);
            Assert.StartsWith("1|" + SettlementCode.Of(away) + "|Wood:20|Stone:10|1|", ledger.GetString("inn_settlement_deals"));
            // One day later each side's goods are in the other's chest: 20 wood at away and 10
            // stone at home.
            Days(1f);
            Assert.Equal(20, awayDock.GetInventory().CountItems("$item_wood"));
            Assert.Equal(10, homeDock.GetInventory().CountItems("$item_stone"));
            NoTickFailed();
        }

        [Fact]
        public void ASettlementShortOfAnImportOrdersItFromTheOwnersOtherSettlement()
        {
            Frithstone home = Found(new Vector3(5f, 0f, 0f));
            Frithstone away = Found(new Vector3(90f, 0f, 0f));
            Container homeDock = Place<Container>("Innangard_TradeChest", new Vector3(5f, 0f, 6f));
            Container awayDock = Place<Container>("Innangard_TradeChest", new Vector3(90f, 0f, 6f));
            awayDock.GetInventory().AddItem("Wood", 50, 1, 0, 0L, "");
            GameStart.Step(200);
            Road(home, away);

            // A ledger target of 30 wood with import switched on. Only the away chest holds wood,
            // 50 of it.
            home.RequestLedgerSet(Me, "$item_wood", 30);
            home.RequestImportSet(Me, "$item_wood", true);
            Days(1f);
            // At least 30 wood now at home and at most 20 left away; 50 − 30 = 20, so the amounts
            // moved match.
            Assert.True(homeDock.GetInventory().CountItems("$item_wood") >= 30);
            Assert.True(awayDock.GetInventory().CountItems("$item_wood") <= 20);
            NoTickFailed();
        }

        [Fact]
        public void MaterialASettlementKeepsDownGoesToTheOneThatCollectsIt()
        {
            Frithstone home = Found(new Vector3(5f, 0f, 0f));
            Frithstone away = Found(new Vector3(90f, 0f, 0f));
            Container homeDock = Place<Container>("Innangard_TradeChest", new Vector3(5f, 0f, 6f));
            Container awayDock = Place<Container>("Innangard_TradeChest", new Vector3(90f, 0f, 6f));
            homeDock.GetInventory().AddItem("Wood", 50, 1, 0, 0L, "");
            GameStart.Step(200);
            Road(home, away);

            // Set returns true for both modes: home keeps its material down and away collects it.
            Assert.True(NetMode.Set(home, StockCategories.Kind.Material, NetMode.Mode.Down));
            Assert.True(NetMode.Set(away, StockCategories.Kind.Material, NetMode.Mode.Collect));
            Days(2f);
            // After two days at least 20 of home's 50 wood is at away, and home keeps at most 30.
            Assert.True(awayDock.GetInventory().CountItems("$item_wood") >= 20);
            Assert.True(homeDock.GetInventory().CountItems("$item_wood") <= 30);
            NoTickFailed();
        }

        [Fact]
        public void ASeaWayIsChartedOnlyFromAHarbour()
        {
            Frithstone home = Found(new Vector3(5f, 0f, 0f));
            Frithstone away = Found(new Vector3(90f, 0f, 0f));
            GameStart.Step(200);
            SeaSurveyor.Survey answer = null;
            // The sea survey starts like a road survey and is waited on the same way, up to 3000
            // frames.
            SeaSurveyor.Begin(home, home.transform.position, away.transform.position, SettlementName.Of(home), SettlementName.Of(away),
                survey => answer = survey);
            for (int i = 0; i < 3000 && answer == null; i++) GameStart.Step(1);
            // These two stones have no harbour, so the survey ends as NoHarbourHere and no sea
            // route is recorded.
            Assert.Equal(SeaSurveyor.Verdict.NoHarbourHere, answer.Result);
            Assert.Empty(SeaRoute.All());
            NoTickFailed();
        }

        [Fact]
        public void AStoneMadeAnOutpostTakesNoRecruits()
        {
            // A second, unmade stone stands at (5,0,0); only the one at (90,0,0) is made an
            // outpost.
            Found(new Vector3(5f, 0f, 0f));
            Frithstone outpost = Found(new Vector3(90f, 0f, 0f));
            GameStart.Player.GetInventory().AddItem("Coins", 999, 1, 0, 0L, "");
            GameStart.Step(100);
            // Decide with true returns true, and IsAt then reports the stone as an outpost.
            Assert.True(Utangard.Decide(outpost, true));
            Assert.True(Utangard.IsAt(outpost));

            outpost.Recruit(GameStart.Player);
            // Recruiting at the outpost only writes the localized refusal to the log, and no
            // settler exists afterwards.
            Assert.Contains(Localization.instance.Localize("$inn_utangard_no_recruit"), _log.ToString());
            Assert.Empty(UnityEngine.Object.FindObjectsByType<SettlerController>(FindObjectsSortMode.None));
            NoTickFailed();
        }

        // Presses the shown panel button with the label of this key.
        private static void Press(string key)
        {
            // The key is localized to find the button by the label it shows.
            string label = Localization.instance.Localize(key);
            // GetComponentsInChildren leaves out inactive objects by default, so only buttons on
            // show are searched. Assert.Single fails unless exactly one has that label, then
            // clicks it.
            Assert.Single(Jotunn.Managers.GUIManager.CustomGUIFront.GetComponentsInChildren<UnityEngine.UI.Button>(),
                button => button.GetComponentInChildren<UnityEngine.UI.Text>()?.text == label).onClick.Invoke();
            // Ten frames after the click let the panel act on it before the next step.
            GameStart.Step(10);
        }

        [Fact]
        public void AShipSentOnASeaWayCarriesTheGoodsToTheOtherHarbourAndComesHome()
        {
            // Two settlements on the shore of the sea in the south, a Karve afloat by the first, where the player stands.
            GameStart.Player.transform.position = new Vector3(-57f, 40f, -800f);
            // Ten frames after the move let the area around the player load before anything is
            // placed there.
            GameStart.Step(10);
            Frithstone home = Found(new Vector3(-60f, 0f, -805f));
            // The two stones stand 120 m apart along x, at the same z.
            Frithstone away = Found(new Vector3(60f, 0f, -805f));
            Container dock = Place<Container>("Innangard_TradeChest", new Vector3(-60f, 0f, -799f));
            Container farDock = Place<Container>("Innangard_TradeChest", new Vector3(60f, 0f, -799f));
            dock.GetInventory().AddItem("Wood", 40, 1, 0, 0L, "");
            // The Karve is placed 30 m south of the home stone and marked as the local player's.
            GameObject karve = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), new Vector3(-60f, 30.5f, -835f), Quaternion.identity);
            karve.GetComponent<Piece>().SetCreator(Me, Splatform.PlatformUserID.None);
            GameStart.Player.GetInventory().AddItem("Coins", 999, 1, 0, 0L, "");
            GameStart.Step(100);
            home.Recruit(GameStart.Player);
            GameStart.Step(300);

            // The player opens the home stone's panel, and the buttons are then pressed through
            // its trade tab.
            GameStart.Player.Interact(home.gameObject, false, false);
            Press("$inn_tend_tab_trade");
            Press("$inn_sea_survey");
            // Waits at most 100 times 10 frames for the survey to record a route between the two
            // stones.
            for (int i = 0; i < 100 && SeaRoute.Between(home.PersistentId, away.PersistentId) == null; i++) GameStart.Step(10);
            SeaRoute.Record route = SeaRoute.Between(home.PersistentId, away.PersistentId);
            Assert.NotNull(route);
            Press("$inn_sea_send");
            Caravan.Lane lane = SeaVoyage.LaneFor(route, home.PersistentId);
            // Sending at once marks the voyage outbound, and the home chest is already empty.
            Assert.Equal(SeaVoyage.Phase.Outbound, SeaVoyage.PhaseOf(route, lane));
            Assert.Equal(0, dock.GetInventory().CountItems("$item_wood"));

            // The crew boards for at most two and a half minutes, then she sails.
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 150);
            GameStart.Step(1500);
            // After 150 s of game time and 1500 frames the ship is unloading within 40 m of the
            // far stone, measured on the ground plane, and the 40 wood is in the far chest.
            Assert.Equal(SeaVoyage.Phase.Unloading, SeaVoyage.PhaseOf(route, lane));
            Assert.True(Utils.DistanceXZ(karve.transform.position, away.transform.position) < 40f);
            Assert.Equal(40, farDock.GetInventory().CountItems("$item_wood"));

            // Two minutes unloading, then home again.
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 120);
            GameStart.Step(1500);
            Assert.Equal(SeaVoyage.Phase.None, SeaVoyage.PhaseOf(route, lane));
            // After 120 more seconds the voyage is over and the ship lies within 2 m of where it
            // was placed; DistanceXZ leaves height out.
            Assert.True(Utils.DistanceXZ(karve.transform.position, new Vector3(-60f, 0f, -835f)) < 2f);
            NoTickFailed();
        }

        [Fact]
        public void AnOutpostInTheSwampSendsOutAnExpeditionThatComesBackWithItsYield()
        {
            // A settlement raised in the swamp in the east, its resident a woodcutter, food in its trade chest.
            GameStart.Player.transform.position = new Vector3(1000f, 40f, -5f);
            GameStart.Step(10);
            Frithstone outpost = Found(new Vector3(1000f, 0f, 0f));
            Container dock = Place<Container>("Innangard_TradeChest", new Vector3(1000f, 0f, 6f));
            dock.GetInventory().AddItem("CookedMeat", 10, 1, 0, 0L, "");
            GameStart.Player.GetInventory().AddItem("Coins", 999, 1, 0, 0L, "");
            GameStart.Step(100);
            outpost.Recruit(GameStart.Player);
            GameStart.Step(300);
            // Exactly one settler must exist after recruiting; its ZDO is used below to check
            // whether it is on an expedition.
            SettlerController woodcutter = Assert.Single(UnityEngine.Object.FindObjectsByType<SettlerController>(FindObjectsSortMode.None));
            ZDO resident = woodcutter.GetComponent<ZNetView>().GetZDO();
            woodcutter.RequestRole(SettlerRole.Lumberjack);
            Assert.True(Utangard.Decide(outpost, true));
            ZDO ledger = outpost.LedgerZdo;
            // Nobody falls on the way, so the yield does not hang on a throw of the dice.
            InnConfig.UtangardDanger.Value = 0f;
            try
            {
                // inn_exp_back is 0 until an expedition sets out. Waits at most 30 times 100
                // frames for it to be set, and the resident then counts as away.
                for (int i = 0; i < 30 && ledger.GetLong("inn_exp_back") == 0L; i++) GameStart.Step(100);
                Assert.True(Utangard.OnExpedition(resident));

                // The trip lasts twenty minutes on the wall clock; its recorded return is moved back instead.
                ledger.Set("inn_exp_back", DateTime.UtcNow.Ticks);
                // The field goes back to 0 once the party has returned. The chest must then hold
                // some elderbark.
                for (int i = 0; i < 30 && ledger.GetLong("inn_exp_back") != 0L; i++) GameStart.Step(100);
                Assert.True(dock.GetInventory().CountItems("$item_elderbark") > 0);
            }
            finally
            {
                // DefaultValue is typed as object, so it is cast back to float before being
                // assigned.
                InnConfig.UtangardDanger.Value = (float)InnConfig.UtangardDanger.DefaultValue;
            }
            NoTickFailed();
        }

        [Fact]
        public void ASettlementLeftAloneIsReckonedWhileItsOwnerIsAway()
        {
            Frithstone stone = Found(new Vector3(5f, 0f, 0f));
            Place<Container>("Innangard_TradeChest", new Vector3(5f, 0f, 6f)).GetInventory().AddItem("CookedMeat", 10, 1, 0, 0L, "");
            GameStart.Player.GetInventory().AddItem("Coins", 999, 1, 0, 0L, "");
            GameStart.Step(50);
            stone.Recruit(GameStart.Player);
            GameStart.Step(100);
            ZDO zdo = stone.LedgerZdo;

            // The player goes far off; the settlement unloads and a day passes.
            GameStart.Player.transform.position = new Vector3(2000f, 0f, 2000f);
            GameStart.Step(50);
            Days(1f);
            // Back at the origin, standing on the ground, so the settlement loads again.
            GameStart.Player.transform.position = new Vector3(0f, ZoneSystem.instance.GetGroundHeight(Vector3.zero), 0f);
            GameStart.Step(50);

            // What the Home page tells the owner on coming back; the resident's meals came out of the chest.
            Assert.NotEqual(string.Empty, AwayTown.Note(zdo));
            // The chest is found again by scanning for the one trade chest, rather than through
            // the placed reference, after the area has been away and back.
            Container back = Assert.Single(UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None), TradeChest.Is);
            // "CookedMeat" was added and "$item_boar_meat_cooked" is counted; fewer than 10 means
            // meals were taken from the chest.
            Assert.True(back.GetInventory().CountItems("$item_boar_meat_cooked") < 10);
            NoTickFailed();
        }

        [Fact]
        public void EveryTickRunsOverASettledWorldWithoutFailing()
        {
            // Builds everything at once: two stones, trade chests, a chest, a stall, a fire with a
            // cooking station, a bed, three recruits, a clan, a merchant call, a road with a daily
            // caravan, and an import target.
            Frithstone home = Found(new Vector3(5f, 0f, 0f));
            Frithstone away = Found(new Vector3(90f, 0f, 0f));
            Place<Container>("Innangard_TradeChest", new Vector3(5f, 0f, 6f)).GetInventory().AddItem("Wood", 40, 1, 0, 0L, "");
            Place<Container>("Innangard_TradeChest", new Vector3(90f, 0f, 6f)).GetInventory().AddItem("CookedMeat", 20, 1, 0, 0L, "");
            Place<Container>("piece_chest_wood", new Vector3(-3f, 0f, 6f)).GetInventory().AddItem("Stone", 30, 1, 0, 0L, "");
            Place<Piece>("Innangard_MarketStall", new Vector3(0f, 0f, 10f));
            Place<Fireplace>("fire_pit", new Vector3(-6f, 0f, 0f));
            Place<CookingStation>("piece_cookingstation", new Vector3(-6f, 0f, 0f));
            Place<Bed>("bed", new Vector3(8f, 0f, 8f));
            GameStart.Player.GetInventory().AddItem("Coins", 999, 1, 0, 0L, "");
            GameStart.Step(100);
            for (int i = 0; i < 3; i++) home.Recruit(GameStart.Player);
            home.RequestCreateClan(Me, "Wolves");
            Innangard.Merchant.MerchantVisit.Call(home, Innangard.Merchant.MerchantKind.Grocer);
            TradeRoute.Record road = Road(home, away);
            CaravanRuns.SetSchedule(road, Caravan.LaneFor(road, home.PersistentId), CaravanRuns.Schedule.Daily);
            home.RequestLedgerSet(Me, "$item_boar_meat_cooked", 10);
            home.RequestImportSet(Me, "$item_boar_meat_cooked", true);

            // 3000 frames and two days of jumps, with failures in the log as the only check.
            GameStart.Step(3000);
            Days(2f);
            NoTickFailed();
        }

        [Fact]
        public void ATamedBoarGivenToTheRoadCarriesMoreAndWalksWithTheCaravan()
        {
            Frithstone home = Found(new Vector3(5f, 0f, 0f));
            Frithstone away = Found(new Vector3(90f, 0f, 0f));
            Place<Container>("Innangard_TradeChest", new Vector3(5f, 0f, 6f)).GetInventory().AddItem("Wood", 40, 1, 0, 0L, "");
            Place<Container>("Innangard_TradeChest", new Vector3(90f, 0f, 6f));
            // Boar has no Piece, so Place sets no creator and the boar is tamed by hand.
            Character boar = Place<Character>("Boar", new Vector3(10f, 0f, -4f));
            boar.SetTamed(true);
            GameStart.Step(200);
            TradeRoute.Record road = Road(home, away);
            Caravan.Lane lane = Caravan.LaneFor(road, home.PersistentId);
            // The lane's capacity is measured before any animal is given, to compare with
            // afterwards.
            float alone = Caravan.Capacity(road, lane);

            // GiveFrom returns 1 here, one animal given, and the lane's capacity then rises.
            Assert.Equal(1, PackAnimals.GiveFrom(road, home));
            Assert.True(Caravan.Capacity(road, lane) > alone);
            CaravanRuns.SetSchedule(road, lane, CaravanRuns.Schedule.Daily);
            GameStart.Step(800);
            Assert.Equal(Caravan.Phase.Outbound, Caravan.PhaseOf(road, lane));
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 20);
            GameStart.Step(600);
            // Along the road towards the other settlement, in the line behind the crew.
            Assert.True(boar.transform.position.x > 15f);

            Days(1f);
            Assert.Equal(Caravan.Phase.None, Caravan.PhaseOf(road, lane));
            // After a day the caravan is home and the boar stands within 12 m of the home stone,
            // measured on the ground plane.
            Assert.True(Utils.DistanceXZ(boar.transform.position, home.transform.position) < 12f);
            NoTickFailed();
        }

        [Fact]
        public void TamedBoarsGivenToTwoRoadsEachWalkWithTheirOwnCaravan()
        {
            Frithstone home = Found(new Vector3(5f, 0f, 0f));
            Frithstone east = Found(new Vector3(90f, 0f, 0f));
            Frithstone west = Found(new Vector3(-80f, 0f, 0f));
            Container dock = Place<Container>("Innangard_TradeChest", new Vector3(5f, 0f, 6f));
            dock.GetInventory().AddItem("Wood", 40, 1, 0, 0L, "");
            Place<Container>("Innangard_TradeChest", new Vector3(90f, 0f, 6f));
            Place<Container>("Innangard_TradeChest", new Vector3(-80f, 0f, 6f));
            Character eastBoar = Place<Character>("Boar", new Vector3(10f, 0f, -4f));
            eastBoar.SetTamed(true);
            GameStart.Step(200);
            TradeRoute.Record eastRoad = Road(home, east);
            TradeRoute.Record westRoad = Road(home, west);
            Assert.Equal(1, PackAnimals.GiveFrom(eastRoad, home));
            // The second boar is placed and tamed only after the first is given to the east road,
            // so each GiveFrom finds a different animal.
            Character westBoar = Place<Character>("Boar", new Vector3(0f, 0f, -4f));
            westBoar.SetTamed(true);
            GameStart.Step(2);
            Assert.Equal(1, PackAnimals.GiveFrom(westRoad, home));

            // One load for each road, the second put in once the first has left.
            CaravanRuns.SetSchedule(eastRoad, Caravan.LaneFor(eastRoad, home.PersistentId), CaravanRuns.Schedule.Daily);
            GameStart.Step(800);
            // The east caravan has already loaded the first 40 wood, so more is added for the west
            // run.
            dock.GetInventory().AddItem("Wood", 40, 1, 0, 0L, "");
            CaravanRuns.SetSchedule(westRoad, Caravan.LaneFor(westRoad, home.PersistentId), CaravanRuns.Schedule.Daily);
            GameStart.Step(800);
            Assert.Equal(Caravan.Phase.Outbound, Caravan.PhaseOf(eastRoad, Caravan.LaneFor(eastRoad, home.PersistentId)));
            Assert.Equal(Caravan.Phase.Outbound, Caravan.PhaseOf(westRoad, Caravan.LaneFor(westRoad, home.PersistentId)));
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 20);
            GameStart.Step(600);
            // Each boar moves with its own caravan: the east one past x = 15, the west one below x
            // = −5.
            Assert.True(eastBoar.transform.position.x > 15f);
            Assert.True(westBoar.transform.position.x < -5f);
            NoTickFailed();
        }

        [Fact]
        public void AnOutpostsGoodsAreFetchedHomeByAPartyOnItsPath()
        {
            Frithstone hub = Found(new Vector3(5f, 0f, 0f));
            Frithstone outpost = Found(new Vector3(90f, 0f, 0f));
            Container hubDock = Place<Container>("Innangard_TradeChest", new Vector3(5f, 0f, 6f));
            Container outpostDock = Place<Container>("Innangard_TradeChest", new Vector3(90f, 0f, 6f));
            outpostDock.GetInventory().AddItem("Wood", 40, 1, 0, 0L, "");
            GameStart.Step(100);
            // The stone at 90 becomes the outpost, and a road joins it to the hub.
            Assert.True(Utangard.Decide(outpost, true));
            Road(hub, outpost);
            // The hub sends a party on foot when enough waits at the outpost; it brings it home.
            Days(2f);
            // All 40 wood reaches the hub and none is left at the outpost.
            Assert.Equal(40, hubDock.GetInventory().CountItems("$item_wood"));
            Assert.Equal(0, outpostDock.GetInventory().CountItems("$item_wood"));
            NoTickFailed();
        }
    }
}
