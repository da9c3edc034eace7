using System;
using System.IO;
using System.Linq;
using GameHost;
using Innangard.UI;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Innangard.Tests
{
    // The clan jobs between two players: a second player's game runs in this process as a peer of the host's
    // (GameStart.Join), and each player presses the Clan tab's buttons in their own game.
    [Collection("Engine loop")]
    public class ClanJobTests : IDisposable
    {
        private readonly StringWriter _out = new StringWriter();
        private readonly TextWriter _was = System.Console.Out;
        private ZNetPeer _other;

        public ClanJobTests()
        {
            System.Console.SetOut(_out);
            GameStart.Start(Path.Combine(Path.GetTempPath(), "innangard-clan-" + Guid.NewGuid().ToString("N")), "Clans", "Tester");
        }

        public void Dispose()
        {
            GameStart.Stop();
            System.Console.SetOut(_was);
        }

        private static long Me => GameStart.Player.GetPlayerID();

        private long Them => ZNetScene.instance.FindInstance(_other.m_characterID).GetComponent<Player>().GetPlayerID();

        // Runs in the second player's game.
        private void AsThem(Action act) => ZNet.instance.RunAs(_other.m_uid, act);

        // A Frithstone the running game's player puts down, and the clan they found at it.
        private static Frithstone Found(Vector3 at, string clan)
        {
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            Frithstone stone = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Innangard_Frithstone"), at, Quaternion.identity).GetComponent<Frithstone>();
            long founder = Player.m_localPlayer.GetPlayerID();
            stone.GetComponent<Piece>().SetCreator(founder, Splatform.PlatformUserID.None);
            if (clan != null) stone.RequestCreateClan(founder, clan);
            return stone;
        }

        // The host's clan Wolves beside the host, and the second player with a stone of their own far off (with
        // the clan Bears when named); then the settlements' list takes them in (at most every 2 s).
        private Frithstone[] TwoStones(string theirClan)
        {
            Frithstone mine = Found(new Vector3(5f, 0f, 0f), "Wolves");
            _other = GameStart.Join("Other", new Vector3(78f, 0f, 2f));
            Frithstone theirs = null;
            AsThem(() => theirs = Found(new Vector3(80f, 0f, 0f), theirClan));
            GameStart.Step(150);
            return new[] { mine, theirs };
        }

        // The running game's player uses the stone and opens its Clan tab, on the page named (if the tab shows more).
        private static void Open(Frithstone stone, string page = null)
        {
            InnangardGui.CloseIfOpen();
            Player.m_localPlayer.Interact(stone.gameObject, false, false);
            Press("$inn_clan_tab");
            if (page != null) Press(page);
        }

        // Presses the shown button with this label, the last drawn (a confirmation's, over its row's).
        private static void Press(string key)
        {
            string label = Localization.instance.Localize(key);
            GUIManager.CustomGUIFront.GetComponentsInChildren<Button>().Last(b => b.GetComponentInChildren<Text>()?.text == label).onClick.Invoke();
            GameStart.Step(2);
        }

        private static string ClanOf(Frithstone stone) => ClanRoster.IdOf(stone.Net.GetZDO());

        [Fact]
        public void APlayerInvitedFromTheRosterAcceptsAndIsAMember()
        {
            Frithstone mine = Found(new Vector3(5f, 0f, 0f), "Wolves");
            _other = GameStart.Join("Other", new Vector3(3f, 0f, 3f));
            GameStart.Step(150);
            Open(mine, "$inn_clan_group_members");
            Press("$inn_clan_add_member");
            AsThem(() =>
            {
                Open(mine);
                Press("$inn_clan_accept");
            });
            Assert.True(ClanRoster.IsMember(mine.Net.GetZDO(), Them));
        }

        [Fact]
        public void AVillageAsksToJoinAClanAndTheJarlApprovesIt()
        {
            Frithstone[] stones = TwoStones(null);
            AsThem(() =>
            {
                Open(stones[1], "$inn_clan_group_villages");
                Press("$inn_clan_villages_request");
            });
            GameStart.Step(150);
            Open(stones[0], "$inn_clan_group_villages");
            Press("$inn_clan_villages_approve");
            Assert.Equal(ClanOf(stones[0]), ClanRoster.SettlementClanIdOf(stones[1].Net.GetZDO()));
            // The village's game told the clan's that it is linked.
            Assert.Contains(ClanRoster.Events(stones[0].Net.GetZDO()), e => e.Action == "village-linked");
        }

        [Fact]
        public void AnAllianceOfferedIsAcceptedByTheOtherClansJarl()
        {
            Frithstone[] stones = TwoStones("Bears");
            Open(stones[0], "$inn_clan_group_diplomacy");
            Press("$inn_clan_diplomacy_offer");
            AsThem(() =>
            {
                Open(stones[1], "$inn_clan_group_diplomacy");
                Press("$inn_clan_diplomacy_accept");
            });
            Assert.True(ClanNetwork.IsAllied(stones[0].Net.GetZDO(), ClanOf(stones[1])));
            Assert.True(ClanNetwork.IsAllied(stones[1].Net.GetZDO(), ClanOf(stones[0])));
        }

        [Fact]
        public void AWarDeclaredAndAcceptedLetsARaidStartOfWhichTheDefenderIsTold()
        {
            GameStart.Type("inn.clan.pvp on");
            Frithstone[] stones = TwoStones("Bears");
            // Both Jarls take part in wars; in the second player's game their stone is named and numbered.
            stones[0].RequestClanWarParticipation(Me, true);
            AsThem(() =>
            {
                stones[1].RequestClanWarParticipation(Them, true);
                GameStart.Step(100);
            });
            GameStart.Step(150);

            Open(stones[0], "$inn_clan_group_diplomacy");
            Press("$inn_clan_war_offer");
            Press("$inn_clan_war_offer");
            AsThem(() =>
            {
                Open(stones[1], "$inn_clan_group_diplomacy");
                Press("$inn_clan_war_accept");
                Press("$inn_clan_war_accept");
            });
            Open(stones[0], "$inn_clan_group_diplomacy");
            Press("$inn_clan_raid_start");
            Press("$inn_clan_raid_start");

            string village = Innangard.Trade.SettlementName.Of(stones[1].Net.GetZDO());
            Assert.Contains(string.Format(Localization.instance.Localize("$inn_clan_raid_under_attack"), village), _out.ToString());
            Assert.Contains(ClanRoster.Events(stones[1].Net.GetZDO()), e => e.Action == "raid-started");
        }
    }
}
