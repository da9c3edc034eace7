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
        private readonly StringWriter _log = new StringWriter();
        private readonly TextWriter _console = System.Console.Out;

        public WorldJobTests()
        {
            System.Console.SetOut(_log);
            GameStart.Start(Path.Combine(Path.GetTempPath(), "innangard-world-" + Guid.NewGuid().ToString("N")), "World", "Tester");
        }

        public void Dispose()
        {
            GameStart.Stop();
            System.Console.SetOut(_console);
        }

        private static long Me => GameStart.Player.GetPlayerID();

        // A piece put down by the player, as the game's placement does.
        private static T Place<T>(string prefab, Vector3 at) where T : Component
        {
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            go.GetComponent<Piece>()?.SetCreator(Me, Splatform.PlatformUserID.None);
            return go.GetComponent<T>();
        }

        private static Frithstone Found(Vector3 at) => Place<Frithstone>("Innangard_Frithstone", at);

        private void NoTickFailed() => Assert.DoesNotContain(" failed", _log.ToString());

        [Fact]
        public void ANewSettlementIsNamedAndCodedAndTheOwnerRenamesIt()
        {
            Frithstone stone = Found(new Vector3(5f, 0f, 0f));
            GameStart.Step(200);
            ZDO zdo = stone.GetComponent<ZNetView>().GetZDO();
            Assert.NotEqual(string.Empty, SettlementName.Of(zdo));
            Assert.Matches("^[0-9]{12}$", SettlementCode.Of(zdo));

            stone.RequestSettlementName(Me, "Eikvik");
            GameStart.Step(2);
            Assert.Equal("Eikvik", SettlementName.Of(zdo));
            NoTickFailed();
        }

        [Fact]
        public void TheWorldIsCopiedAsideAtTheStartOfASession()
        {
            // A world saved in an earlier session, then a new session on it.
            GameStart.Stop();
            string world = "Saved" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var saved = new World(world);
            Directory.CreateDirectory(saved.m_pathPrefix);
            foreach (string path in saved.GetSavePaths()) File.WriteAllText(path, "saved " + world);
            GameStart.Start(Path.Combine(Path.GetTempPath(), "innangard-world-" + Guid.NewGuid().ToString("N")), world, "Tester");

            string copy = Assert.Single(Directory.GetDirectories(WorldBackup.Folder(), world + "-*-start"));
            Assert.Equal("saved " + world, File.ReadAllText(Path.Combine(copy, world + ".db")));
            Assert.True(File.Exists(Path.Combine(copy, world + ".fwl")));
            Directory.Delete(copy, true);
            foreach (string path in saved.GetSavePaths()) File.Delete(path);
        }

        [Fact]
        public void ARetiredShelterLeftInTheWorldIsRemovedWithItsMaterialsGivenBack()
        {
            Vector3 at = new Vector3(8f, 0f, 8f);
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            GameObject shelter = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Innangard_Shelter"), at, Quaternion.identity);
            GameStart.Step(3);
            Assert.True(shelter == null);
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
            Frithstone mine = Found(new Vector3(5f, 0f, 0f));
            // Another player's settlement and clan, which invited this player.
            Frithstone theirs = Found(new Vector3(80f, 0f, 0f));
            theirs.GetComponent<Piece>().SetCreator(77L, Splatform.PlatformUserID.None);
            ZDO bears = theirs.GetComponent<ZNetView>().GetZDO();
            Assert.True(ClanRoster.Create(bears, 77L, "Bears"));
            Assert.True(ClanRoster.Invite(bears, 77L, Me, "Tester"));
            FrithstoneRegistry.Invalidate();
            GameStart.Step(100);

            theirs.RequestClanInvitationAnswer(Me, true, "Tester");
            GameStart.Step(10);
            Assert.True(ClanRoster.IsMember(bears, Me));
            theirs.RequestLeaveClan(Me);
            GameStart.Step(10);
            Assert.False(ClanRoster.IsMember(bears, Me));

            ZDO wolves = mine.GetComponent<ZNetView>().GetZDO();
            mine.RequestCreateClan(Me, "Wolves");
            // The settlements' list takes the new clan in at its next walk (at most every 2 s).
            GameStart.Step(150);
            Assert.True(ClanRoster.IsMember(wolves, Me));
            mine.RequestRenameClan(Me, "Ravens");
            GameStart.Step(10);
            Assert.Equal("Ravens", ClanRoster.NameOf(wolves));
            NoTickFailed();
        }

        [Fact]
        public void ClanPvpAndRaidHoursAreSetByTheServerAndGuardedFromOthers()
        {
            int now = DateTime.UtcNow.Hour;
            ClanNetwork.RequestServerPvpSetting(Me, true);
            ClanNetwork.RequestRaidHours(Me, now, (now + 1) % 24);
            GameStart.Step(60);
            Assert.True(ClanNetwork.ServerPvpEnabled);
            Assert.True(ClanNetwork.RaidWindowOpen);

            ClanNetwork.RequestRaidHours(Me, (now + 2) % 24, (now + 3) % 24);
            GameStart.Step(60);
            Assert.False(ClanNetwork.RaidWindowOpen);

            // A client may not set or clear a clan key through the game's global key calls.
            ZoneSystem.instance.RPC_RemoveGlobalKey(4711L, "innangard_clan_pvp");
            ZoneSystem.instance.RPC_SetGlobalKey(4711L, "innangard_clan_raid_open");
            Assert.True(ClanNetwork.ServerPvpEnabled);
            Assert.False(ClanNetwork.RaidWindowOpen);
            ClanNetwork.RequestServerPvpSetting(Me, false);
            GameStart.Step(2);
            Assert.False(ClanNetwork.ServerPvpEnabled);
            NoTickFailed();
        }
    }
}
