/*
 * Tests the trade code in two ways. TradeTests calls pure functions: cargo strings read and
 * written, a shipment split by room, and the price a merchant pays. TradeWorldTests keeps one ZNet
 * and ZoneSystem alive across the collection through World, makes Frithstone ZDOs through Stone
 * and wall blocks through Wall. It checks settlement names, route strings, the deal ledger,
 * reclaiming a vacated code, and the way out of a walled place.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Innangard.Merchant;
using Innangard.Trade;
using UnityEngine;
using Xunit;

namespace Innangard.Tests
{
    public class TradeTests
    {
        [Fact]
        public void CargoStringsSumRepeatsAndDropBadLegs()
        {
            // Counts of a repeated name add up (Wood 5 + 3 = 8). The count is taken after the last
            // colon, so Odd:name keeps its own colon. A leg with no colon, an empty name, or a
            // count of 0 or less is dropped, which leaves 3.
            Dictionary<string, int> load = TradeGoods.Read("Wood:5;Stone:2;Wood:3;bad;:4;Resin:0;Tin:-1;Odd:name:7");
            Assert.Equal(3, load.Count);
            Assert.Equal(8, load["Wood"]);
            Assert.Equal(2, load["Stone"]);
            Assert.Equal(7, load["Odd:name"]);
            // Write keeps the given order and leaves Resin out because its count is 0.
            Assert.Equal("Wood:8;Stone:2", TradeGoods.Write(new List<KeyValuePair<string, int>>
            {
                new KeyValuePair<string, int>("Wood", 8),
                new KeyValuePair<string, int>("Resin", 0),
                new KeyValuePair<string, int>("Stone", 2),
            }));
        }

        [Fact]
        public void AShipmentTakesWhatFitsInOrderAndLeavesTheRest()
        {
            // With room for 6, Wood's 5 fit whole and leave 1, so one Stone goes and 2 stay
            // behind. A negative room carries nothing and leaves the whole cargo.
            Shipment.Split("Wood:5;Stone:3", 6, out string carried, out string left);
            Assert.Equal("Wood:5;Stone:1", carried);
            Assert.Equal("Stone:2", left);
            Shipment.Split("Wood:5", -1, out carried, out left);
            Assert.Equal(string.Empty, carried);
            Assert.Equal("Wood:5", left);
        }

        [Fact]
        public void AMerchantPaysLessPastHalfItsCapAndTheWandererMoreForValuables()
        {
            // Against a cap of 20, holding 10 (half) pays the full 10, holding 15 pays 8, and
            // holding 40 (twice the cap) pays 5. With the fourth argument true, valuables fetch 12
            // but wood stays at 10. A base of 1 still pays 1.
            Assert.Equal(10, MerchantGoods.PayPrice(10, 10, 20, false, GoodsKind.Wood));
            Assert.Equal(8, MerchantGoods.PayPrice(10, 15, 20, false, GoodsKind.Wood));
            Assert.Equal(5, MerchantGoods.PayPrice(10, 40, 20, false, GoodsKind.Wood));
            Assert.Equal(12, MerchantGoods.PayPrice(10, 0, 20, true, GoodsKind.Valuable));
            Assert.Equal(10, MerchantGoods.PayPrice(10, 0, 20, true, GoodsKind.Wood));
            Assert.Equal(1, MerchantGoods.PayPrice(1, 40, 20, false, GoodsKind.Wood));
        }
    }

    // These make the world (ZNet, ZoneSystem) and step the engine's frame loop and clock.
    [Collection("Engine loop")]
    public class TradeWorldTests
    {
        /// <summary>
        /// ZNet and ZoneSystem are singletons shared by every test in the collection, so they are
        /// created only when missing.
        /// </summary>
        private static void World()
        {
            if (ZNet.instance == null) new GameObject("net").AddComponent<ZNet>();
            if (ZoneSystem.instance == null)
            {
                new GameObject("zones").AddComponent<ZoneSystem>();
                // Start registers the global key calls.
                EngineLoop.Step(0.1f);
            }
        }

        /// <summary>
        /// Makes a bare Frithstone ZDO, with no GameObject, keyed by the prefab name's stable hash.
        /// Invalidating the registry afterwards makes the next lookup include it.
        /// </summary>
        private static ZDO Stone(Vector3 at, string code)
        {
            World();
            ZDO zdo = ZDOMan.instance.CreateNewZDO(at, "Innangard_Frithstone".GetStableHashCode());
            if (code != null) zdo.Set("inn_settlement_code", code);
            // What the game's ZDO patches do when a stone appears.
            ZdoScan.Noticed(zdo);
            FrithstoneRegistry.Invalidate();
            return zdo;
        }

        /// <summary>
        /// The Piece gets creator 7, and the 4 by 3 by 4 box is centred 1.5 up so its base sits at
        /// the given position.
        /// </summary>
        private static GameObject Wall(Vector3 at)
        {
            var go = new GameObject("wall");
            go.transform.position = at;
            go.AddComponent<Piece>().SetCreator(7L, Splatform.PlatformUserID.None);
            var box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 1.5f, 0f);
            box.size = new Vector3(4f, 3f, 4f);
            return go;
        }

        [Fact]
        public void NamesAreStableSkipTakenOnesAndGetANumeralWhenAllAreTaken()
        {
            World();
            ConfigEntry<string> prefixes = InnConfig.SettlementNamePrefixes;
            ConfigEntry<string> suffixes = InnConfig.SettlementNameSuffixes;
            try
            {
                // The prefixes mix commas, a semicolon, spaces, a newline and Ulf twice in
                // different case. The four expected names show that only Ulf and Thor remain, each
                // joined with by and heim.
                InnConfig.SettlementNamePrefixes = new ConfigEntry<string>("Ulf, ulf;Thor\n");
                InnConfig.SettlementNameSuffixes = new ConfigEntry<string>("by;heim");
                var zdo = new ZDO(new ZDOID(5L, 9u), Vector3.zero);
                var all = new HashSet<string> { "Ulfby", "Ulfheim", "Thorby", "Thorheim" };
                // The name depends on the ZDO and the taken set: the same pair gives the same
                // name, with or without the trailing 0. Once all four names are taken, the first
                // pick comes back with II.
                string first = NorseNameGenerator.For(zdo, new HashSet<string>());
                Assert.Contains(first, all);
                Assert.Equal(first, NorseNameGenerator.For(zdo, new HashSet<string>(), 0));
                string second = NorseNameGenerator.For(zdo, new HashSet<string> { first });
                Assert.Contains(second, all);
                Assert.NotEqual(first, second);
                Assert.Equal(first + " II", NorseNameGenerator.For(zdo, all));
            }
            finally
            {
                InnConfig.SettlementNamePrefixes = prefixes;
                InnConfig.SettlementNameSuffixes = suffixes;
            }
        }

        [Fact]
        public void OnwardWaysAreWrittenFromTheNextHopAndBadPartsAreSkipped()
        {
            World();
            var hops = new List<Shipment.Hop>
            {
                new Shipment.Hop { Sea = false, Code = "000000000001" },
                new Shipment.Hop { Sea = true, Code = "000000000002" },
                new Shipment.Hop { Sea = false, Code = "000000000003" },
            };
            // Encoding starts at index 1, so the first hop is left out; S marks the sea hop and L
            // the land hop.
            string onward = Shipment.Encode(hops, 1);
            Assert.Equal("S:000000000002,L:000000000003", onward);
            // Decoding drops X (no colon) and :Q (no code) but keeps Z:000000000004 as a land hop.
            // No stone carries that code, so its Id stays ZDOID.None.
            List<Shipment.Hop> back = Shipment.Decode(onward + ",X,:Q,Z:000000000004");
            Assert.Equal(3, back.Count);
            Assert.True(back[0].Sea);
            Assert.Equal("000000000003", back[1].Code);
            Assert.False(back[2].Sea);
            Assert.Equal(ZDOID.None, back[2].Id);
        }

        [Fact]
        public void AnOfferRunsOutSendsItsGoodsHomeAndIsDroppedOnceShown()
        {
            ZDO ledger = Stone(new Vector3(-8000f, 0f, 8000f), "000000000777");
            // Three rows, one per line, with fields split by |. Row 1 is due at 3600, row 2 has 1
            // in its fifth field and was due at 10, and row 3 is due at 99999.
            ledger.Set("inn_settlement_deals", "1|000000000888|Wood:5|Stone:3|0|0|3600\n"
                + "2|000000000888|Resin:2|Flint:1|1|0|10\n3|000000000888|Tin:1|Copper:1|0|0|99999");
            // Past the ticks' spacing, whichever test ticked last; a loaded plugin may tick in the step.
            ZNet.instance.SetNetTime(3600);
            EngineLoop.Step(6f);
            Deals.Tick();
            // At 3600, row 1 gets 4 in its fifth field and its Wood:5 goes into the incoming
            // goods. Row 2 is removed, and row 3 is kept unchanged.
            Assert.Equal("1|000000000888|Wood:5|Stone:3|4|0|3600\n3|000000000888|Tin:1|Copper:1|0|0|99999",
                ledger.GetString("inn_settlement_deals"));
            Assert.Equal("Wood:5", ledger.GetString("inn_settlement_incoming"));
            Assert.True(Deals.AnyOpen(ledger));

            ZNet.instance.SetNetTime(3600 + 1800);
            EngineLoop.Step(6f);
            Deals.Tick();
            // 1800 later, row 1 is removed while incoming still reads Wood:5, so its goods were
            // sent only once.
            Assert.Equal("3|000000000888|Tin:1|Copper:1|0|0|99999", ledger.GetString("inn_settlement_deals"));
            Assert.Equal("Wood:5", ledger.GetString("inn_settlement_incoming"));
        }

        [Fact]
        public void AStoneRaisedWhereAPlaceWasLeftTakesItsCodeAndNameBack()
        {
            ZDO old = Stone(new Vector3(-6000f, 0f, 6000f), "000000004321");
            old.Set("inn_settlement_name", "Ås by|x");
            SettlementCode.RememberVacated(old);
            ZDOMan.instance.DestroyZDO(old);
            Assert.True(ZoneSystem.instance.GetGlobalKey("inn_vacant_000000004321"));

            // A new stone 100 m away gets a fresh 12-digit code, not the vacated one, and keeps it
            // on a second Ensure.
            ZDO far = Stone(new Vector3(-5900f, 0f, 6000f), null);
            string fresh = SettlementCode.Ensure(far);
            Assert.Matches("^[0-9]{12}$", fresh);
            Assert.NotEqual("000000004321", fresh);
            Assert.Equal(fresh, SettlementCode.Ensure(far));

            // A stone 10 m from the vacated spot takes back the old code and name, and the vacancy
            // key is cleared.
            ZDO near = Stone(new Vector3(-5990f, 0f, 6000f), null);
            Assert.Equal("000000004321", SettlementCode.Ensure(near));
            Assert.Equal("Ås by|x", SettlementName.Of(near));
            Assert.False(ZoneSystem.instance.GetGlobalKey("inn_vacant_000000004321"));
        }

        [Fact]
        public void TheWayOutLeavesByTheDoorAndAClosedRingShutsThePlaceIn()
        {
            World();
            var home = new Vector3(-7000f, 0f, -7000f);
            home.y = WorldGenerator.instance.GetHeight(home.x, home.z);
            var made = new List<GameObject>();
            // Walls stand every 2 m from -10 to 10 on all sides of a 20 m square. The east side
            // skips s = 0, where the door goes.
            for (float s = -10f; s <= 10f; s += 2f)
            {
                made.Add(Wall(home + new Vector3(s, 0f, -10f)));
                made.Add(Wall(home + new Vector3(s, 0f, 10f)));
                made.Add(Wall(home + new Vector3(-10f, 0f, s)));
                if (s != 0f) made.Add(Wall(home + new Vector3(10f, 0f, s)));
            }
            GameObject door = Wall(home + new Vector3(10f, 0f, 0f));
            door.AddComponent<Door>();
            SceneObjectCache.Get<Piece>(0f);

            SettlementPicture open = SettlementPicture.FromScene(home);
            Assert.True(open.InSettlement(home));
            Assert.True(open.WallNear(home + new Vector3(10f, 0f, 10f)));
            Assert.False(open.Crosses(home, home + new Vector3(60f, 0f, 0f)));
            Assert.True(open.TryWayOut(home + new Vector3(100f, 0f, 0f), null, out List<Vector3> path, out string by));
            Assert.StartsWith("the door", by);
            Assert.True(Utils.DistanceXZ(path[0], home) < 2f);
            Assert.True(Utils.DistanceXZ(path[path.Count - 1], home) > 12f);

            // DestroyImmediate removes the door within the frame, so the wall put in its place
            // closes the ring before the next picture.
            Object.DestroyImmediate(door);
            made.Add(Wall(home + new Vector3(10f, 0f, 0f)));
            SceneObjectCache.Get<Piece>(0f);
            SettlementPicture shut = SettlementPicture.FromScene(home);
            Assert.True(shut.Crosses(home, home + new Vector3(60f, 0f, 0f)));
            Assert.False(shut.TryWayOut(home + new Vector3(100f, 0f, 0f), null, out _, out _));
            Assert.NotEmpty(shut.Shut);
            foreach (GameObject piece in made) Object.DestroyImmediate(piece);
        }
    }
}
