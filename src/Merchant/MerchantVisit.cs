/*
 * Runs a visiting trader for each settlement stone, kept entirely in that stone's ZDO so every
 * machine reads the same visit. The owning machine's once-a-second Tick walks each stone through
 * its states: it rolls or accepts a call, then moves from coming to here, stocks the stall, and
 * later leaves. It also keeps his stall spot in step with the stall. Clients check and take coins
 * or goods locally, then send a routed request to the stone's owner. The owner re-reads the ZDO,
 * settles the trade against stock, wants and purse, writes it back, and replies with whatever
 * goods or coins the client is owed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Innangard.Trade;
using Jotunn.Managers;
using UnityEngine;

namespace Innangard.Merchant
{
    /// A foreign trader who turns up at a Frithstone and buys and sells at its stall for a few
    /// days, then moves on.
    ///
    /// The Frithstone's owner rolls the visit. The call, buy and sell requests all come back to
    /// that owner over an RPC. Any machine reads the visit from the stone's ZDO.
    internal static class MerchantVisit
    {
        // States on the stone; an absent key reads as StateNone.
        internal const int StateNone = 0;
        internal const int StateComing = 1; // the cart is on the way, the stall is shut
        internal const int StateHere = 2; // the stall is open, he is at it

        /// <summary>
        /// Both RPC names are registered in Register; RPC_Act runs on the owner and RPC_Reply on
        /// the asking client.
        /// </summary>
        private const string ActRpc = "inn_MerchantAct";
        private const string ReplyRpc = "inn_MerchantReply";

        /// <summary>
        /// Op codes travel as the first int of every request and reply package, so both sides must
        /// agree on these values.
        /// </summary>
        private const int OpCall = 1;
        private const int OpBuy = 2;
        private const int OpSell = 3;

        /// <summary>
        /// The prefab name is used to spawn coins through ObjectDB, while the localized item name
        /// is what inventory counting and removal match on.
        /// </summary>
        internal const string CoinPrefab = "Coins";
        internal const string CoinName = "$item_coins";

        internal const string StallPrefab = "Innangard_MarketStall";
        /// <summary>
        /// Passed to Ground as the probe height for stand points, in place of its default of 1000.
        /// </summary>
        private const int StandHeight = 2;

        /// One game day is 1800 s unless the world reconfigures it. Times in this file are in
        /// milliseconds of shared world time, as `SettlerController.WorldTimeMilliseconds` reads it.
        private static float DayMs => (EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f) * 1000f;
        /// <summary>
        /// Every stored time (arrival, departure, next call) is compared against this value, so all
        /// of them share its millisecond scale.
        /// </summary>
        internal static long Now => SettlerController.WorldTimeMilliseconds;
        /// <summary>
        /// DawnOf adds this fraction of a day to a day number, so a cooldown ends a little into
        /// that day rather than at its very start.
        /// </summary>
        private const float DawnFraction = 0.22f;

        /// <summary>
        /// Remembers which ZRoutedRpc instance got the handlers, so a new instance is registered
        /// again and the same one never twice.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Time.time of the next allowed Tick pass; it is local to this machine.
        /// </summary>
        private static float _nextTick;

        /// <summary>
        /// A missing config entry counts as enabled.
        /// </summary>
        internal static bool Enabled => InnConfig.MerchantEnabled == null || InnConfig.MerchantEnabled.Value;

        /// The fee for calling him.
        internal static int CallCost => Mathf.Max(0, InnConfig.MerchantCallCost?.Value ?? 100);

        /// <summary>
        /// One line for sale. Units is what is left and can reach 0. Lot is the bundle size a buy
        /// counts in, and Price is coins per single unit. In the ZDO it is stored as
        /// "prefab:units:lot:price;".
        /// </summary>
        internal sealed class StockLine
        {
            internal string Prefab;
            internal int Units;
            internal int Lot;
            internal int Price;
        }

        /// <summary>
        /// One thing he buys. He takes at most Cap units per visit; Sold counts those already taken
        /// and drives the falling price through PayNow. Base is the starting price per unit. It is
        /// stored as "prefab:cap:sold:base;".
        /// </summary>
        internal sealed class WantLine
        {
            internal string Prefab;
            internal int Cap;
            internal int Sold;
            internal int Base;
        }

        /// <summary>
        /// An in-memory copy of the stone's merchant keys. At means arrival time while coming and
        /// departure time while here. Edits reach the ZDO only through WriteLines or direct Sets.
        /// </summary>
        internal sealed class Snapshot
        {
            internal int State;
            internal long At;
            internal MerchantKind Kind;
            internal int Visit;
            internal int Purse;
            internal long NextCall;
            internal bool Called;
            internal long ArrivedAt;
            internal Vector3 Spot;
            internal Vector3 From;
            internal readonly List<StockLine> Stock = new List<StockLine>();
            internal readonly List<WantLine> Wants = new List<WantLine>();
        }

        // ----- reading and writing the ZDO -----

        internal static Snapshot Read(ZDO stone)
        {
            // A null stone yields an empty snapshot with State 0, so callers never need a null
            // check.
            var v = new Snapshot();
            if (stone == null)
            {
                return v;
            }
            v.State = stone.GetInt("inn_merchant_state", StateNone);
            v.At = stone.GetLong("inn_merchant_at");
            // A stored kind outside the enum's range is clamped into it, with Wanderer taken as
            // the highest value.
            v.Kind = (MerchantKind)Mathf.Clamp(stone.GetInt("inn_merchant_kind"), 0, (int)MerchantKind.Wanderer);
            v.Visit = stone.GetInt("inn_merchant_visit");
            v.Purse = stone.GetInt("inn_merchant_purse");
            v.NextCall = stone.GetLong("inn_merchant_next_call");
            v.Called = stone.GetBool("inn_merchant_called");
            v.ArrivedAt = stone.GetLong("inn_merchant_arrived_at");
            v.Spot = stone.GetVec3("inn_merchant_spot", Vector3.zero);
            v.From = stone.GetVec3("inn_merchant_from", Vector3.zero);
            // The trailing ';' leaves an empty last piece. Like any entry that does not split into
            // exactly four fields with three numbers, it is skipped silently.
            foreach (string line in stone.GetString("inn_merchant_stock", string.Empty).Split(';'))
            {
                string[] f = line.Split(':');
                if (f.Length == 4 && int.TryParse(f[1], out int u) && int.TryParse(f[2], out int lot) && int.TryParse(f[3], out int p))
                {
                    // Lot and Price are floored at 1 on read, while Units is kept as stored so a
                    // sold-out line stays listed.
                    v.Stock.Add(new StockLine { Prefab = f[0], Units = u, Lot = Mathf.Max(1, lot), Price = Mathf.Max(1, p) });
                }
            }
            foreach (string line in stone.GetString("inn_merchant_wants", string.Empty).Split(';'))
            {
                string[] f = line.Split(':');
                if (f.Length == 4 && int.TryParse(f[1], out int cap) && int.TryParse(f[2], out int sold) && int.TryParse(f[3], out int b))
                {
                    // Sold is not clamped to Cap here; PayNow and the sell loops handle Sold at or
                    // above Cap.
                    v.Wants.Add(new WantLine { Prefab = f[0], Cap = cap, Sold = sold, Base = Mathf.Max(1, b) });
                }
            }
            return v;
        }

        /// <summary>
        /// Persists only stock, wants and purse; state, times and kind are Set by the callers that
        /// change them.
        /// </summary>
        private static void WriteLines(ZDO stone, Snapshot visit)
        {
            var stock = new StringBuilder();
            foreach (StockLine line in visit.Stock)
            {
                // For example, a line of 12 units in lots of 4 at 3 coins is written as
                // "Prefab:12:4:3;".
                stock.Append(line.Prefab).Append(':').Append(line.Units).Append(':').Append(line.Lot).Append(':').Append(line.Price).Append(';');
            }
            var wants = new StringBuilder();
            foreach (WantLine line in visit.Wants)
            {
                wants.Append(line.Prefab).Append(':').Append(line.Cap).Append(':').Append(line.Sold).Append(':').Append(line.Base).Append(';');
            }
            stone.Set("inn_merchant_stock", stock.ToString());
            stone.Set("inn_merchant_wants", wants.ToString());
            stone.Set("inn_merchant_purse", visit.Purse);
        }

        /// What he pays for one unit right now. The price falls as he fills what he wants.
        internal static int PayNow(Snapshot visit, WantLine line)
        {
            // Goods missing from MerchantGoods are priced as Valuable, so a line left over from
            // older stock still gets a price.
            Goods goods = MerchantGoods.Of(line.Prefab);
            var kind = goods != null ? goods.Kind : GoodsKind.Valuable;
            // Sold and Cap are passed as they stand, so the price depends on how far this line's
            // cap is filled, and a Wanderer is priced separately.
            return MerchantGoods.PayPrice(line.Base, line.Sold, line.Cap, visit.Kind == MerchantKind.Wanderer, kind);
        }

        // ----- the loop that rolls and runs visits -----

        internal static void Register()
        {
            // Returns quietly before networking exists, so callers can invoke it every frame until
            // the instance appears.
            if (ZRoutedRpc.instance == null || _registeredOn == ZRoutedRpc.instance)
            {
                return;
            }
            _registeredOn = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<ZPackage>(ActRpc, RPC_Act);
            ZRoutedRpc.instance.Register<ZPackage>(ReplyRpc, RPC_Reply);
        }

        /// Runs once a second over the stones this machine owns. Another machine ticks a stone
        /// it does not own.
        internal static void Tick()
        {
            // The throttle is checked before any work, so a disabled merchant or missing network
            // costs one comparison per call.
            if (!Enabled || Time.time < _nextTick || ZNet.instance == null)
            {
                return;
            }
            // The next pass is scheduled one second of local time ahead, whatever this pass does.
            _nextTick = Time.time + 1f;

            foreach (Frithstone stone in Frithstone.Instances)
            {
                // Only the stone's network owner changes visit state, which keeps one writer per
                // ZDO. Stones that Utangard.Is reports on are skipped.
                if (stone == null || !stone.IsNetworkOwner || Utangard.Is(stone.PersistentId))
                {
                    continue;
                }
                ZDO zdo = stone.Net.GetZDO();
                try
                {
                    // Advance runs first so the NPC is placed from the state it has just written,
                    // for example the same tick as an arrival.
                    Advance(stone, zdo);
                    MerchantNpc.EnsureFor(stone, Read(zdo));
                }
                catch (Exception ex)
                {
                    // A failure on one stone is logged and the loop goes on to the next stone.
                    Jotunn.Logger.LogWarning("Innangard[merchant]: tick failed at " + stone.name + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The state machine: None rolls for a visit, Coming waits for its arrival time, and Here
        /// waits for its departure time while tracking the stall. Each tick makes at most one
        /// transition.
        /// </summary>
        private static void Advance(Frithstone stone, ZDO zdo)
        {
            int state = zdo.GetInt("inn_merchant_state", StateNone);
            long now = Now;

            switch (state)
            {
                case StateNone:
                    RollForAVisit(stone, zdo, now);
                    break;
                case StateComing:
                    // The same key holds the arrival time while coming; Begin set it to now plus
                    // the road delay.
                    if (now >= zdo.GetLong("inn_merchant_at"))
                    {
                        Arrive(stone, zdo, now);
                    }
                    break;
                case StateHere:
                    if (now >= zdo.GetLong("inn_merchant_at"))
                    {
                        Leave(stone, zdo, now);
                    }
                    else
                    {
                        // While he is here and not yet due to leave, his spot is moved if the
                        // stall was moved.
                        FollowStall(stone, zdo);
                    }
                    break;
            }
        }

        /// A visit without being called. There is one roll per game day, in daylight, on the
        /// settlement's own dice. The dice use its code and the day, so every machine rolls the
        /// same way.
        private static void RollForAVisit(Frithstone stone, ZDO zdo, long now)
        {
            // A missing config entry allows random visits; only an explicit false turns them off.
            if ((InnConfig.MerchantRandomVisits != null && !InnConfig.MerchantRandomVisits.Value))
            {
                return;
            }
            if (EnvMan.instance == null || ZNet.instance == null)
            {
                return;
            }
            // The day number comes from network time, so every machine agrees on which day's roll
            // this is.
            int day = EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
            if (zdo.GetInt("inn_merchant_roll_day", -1) == day)
            {
                return;
            }
            if (!EnvMan.IsDaylight())
            {
                return;
            }
            // Stored after the daylight check but before the remaining checks. A night tick
            // therefore does not use up the day, but a day refused for cooldown, siege or no stall
            // is spent and is not retried until the next day.
            zdo.Set("inn_merchant_roll_day", day);
            // A random visit needs half a day beyond the call cooldown. With an 1800 s day, for
            // example, that is an extra 900,000 ms.
            if (now < zdo.GetLong("inn_merchant_next_call") + (long)(DayMs * 0.5f))
            {
                return;
            }
            if (SettlementAlarm.HostilesInside(stone.transform.position) > 0)
            {
                return; // trade does not come to a town under siege
            }
            if (!HasStall(stone))
            {
                return; // no stall, no trade
            }
            int rank = SettlementTier.Of(zdo);
            int roads = TradeRoute.From(stone.PersistentId)?.Count ?? 0;
            // For example, with the defaults, a rank 2 settlement with one road gets 0.08 + 2×0.03
            // + 1×0.02 = 0.16. Rank 6 with three roads would reach 0.32 and is capped at 0.25.
            float chance = Mathf.Min(InnConfig.MerchantChanceMax?.Value ?? 0.25f, (InnConfig.MerchantChanceBase?.Value ?? 0.08f) + rank * (InnConfig.MerchantChancePerRank?.Value ?? 0.03f) + roads * (InnConfig.MerchantChancePerRoad?.Value ?? 0.02f));
            // The day is the salt, so the same stone on the same day and visit number always draws
            // the same numbers in the same order.
            System.Random dice = new System.Random(Seed(stone, zdo, day));
            if (dice.NextDouble() >= chance)
            {
                return;
            }
            // One draw in ten gives a Wanderer. Otherwise Next's exclusive upper bound picks
            // evenly among the kinds below Wanderer.
            var kind = dice.NextDouble() < 0.1 ? MerchantKind.Wanderer : (MerchantKind)dice.Next(0, (int)MerchantKind.Wanderer);
            // unasked, his time on the road is drawn between half and one and a half of the configured days
            float unaskedTimeDays = Mathf.Max(0.01f, InnConfig.MerchantUnaskedTimeOnTheRoad?.Value ?? 0.1f);
            // The delay uses one more draw from the same dice. With a 1800 s day and the default
            // 0.1 days it falls between 90,000 and 270,000 ms.
            Begin(stone, zdo, kind, called: false, now, (long)(DayMs * unaskedTimeDays * (0.5f + (float)dice.NextDouble())));
            Jotunn.Logger.LogInfo($"Innangard[merchant]: a {kind} is on the road to {stone.name} unasked (chance {chance:0.00})");
        }

        /// The settlement's own dice. They use its code where it has one and its position
        /// otherwise, with the visit number and a salt mixed in.
        private static int Seed(Frithstone stone, ZDO zdo, int salt)
        {
            // A settlement without a code is keyed by its position string, so its dice change if
            // the stone is moved.
            string code = SettlementCode.Of(zdo) ?? stone.transform.position.ToString();
            // The stable string hash, the visit number and the salt are each multiplied by fixed
            // constants and XORed together. Different visits or salts therefore give different
            // seeds.
            return StringExtensionMethods.GetStableHashCode(code) ^ (zdo.GetInt("inn_merchant_visit") * 7919) ^ (salt * 104729);
        }

        /// Set the visit in motion: name the day he will arrive, and where he comes from and goes to.
        private static void Begin(Frithstone stone, ZDO zdo, MerchantKind kind, bool called, long now, long delay)
        {
            // StallSpot also stores the facing point, so the spot and the facing are both fixed
            // here when the visit starts.
            Vector3 spot = StallSpot(stone, zdo);
            zdo.Set("inn_merchant_state", StateComing);
            zdo.Set("inn_merchant_at", now + delay);
            zdo.Set("inn_merchant_kind", (int)kind);
            zdo.Set("inn_merchant_called", called);
            zdo.Set("inn_merchant_spot", spot);
            // The ride-in point depends on the spot just computed, which it falls back to when no
            // gate is found.
            zdo.Set("inn_merchant_from", ArrivalPoint(stone, zdo, spot));
        }

        private static void Arrive(Frithstone stone, ZDO zdo, long now)
        {
            // The visit number is raised before reading and stocking, so Seed mixes in the new
            // number and each visit draws a different stock.
            int visit = zdo.GetInt("inn_merchant_visit") + 1; // a NEW stock every visit
            zdo.Set("inn_merchant_visit", visit);
            // Reading after the increment gives the kind, spot and visit number that Begin and the
            // line above stored.
            Snapshot board = Read(zdo);
            // Stock fills the snapshot in memory only; the WriteLines below is what makes it
            // visible to others.
            Stock(stone, zdo, board, visit);

            float stayDays = Mathf.Max(0.5f, InnConfig.MerchantStayDays?.Value ?? 2.5f);
            zdo.Set("inn_merchant_state", StateHere);
            // At now means the departure time. The stay is floored at half a day, so 2.5 days of
            // 1800 s, for example, is 4,500,000 ms.
            zdo.Set("inn_merchant_at", now + (long)(DayMs * stayDays));
            zdo.Set("inn_merchant_arrived_at", now);
            WriteLines(zdo, board);

            SettlementTidings.Note(stone, TidingKind.MerchantArrived, "$inn_merchant_kind_" + (int)board.Kind, board.Spot);
            Tell(stone, Localization.instance.Localize("$inn_merchant_arrived").Replace("{0}", Localization.instance.Localize("$inn_merchant_kind_" + (int)board.Kind)));
            Jotunn.Logger.LogInfo($"Innangard[merchant]: a {board.Kind} arrived at {stone.name}: {board.Stock.Count} line(s) for sale, "
                + $"{board.Wants.Count} wanted, purse {board.Purse}");
        }

        private static void Leave(Frithstone stone, ZDO zdo, long now)
        {
            // Returning to None makes the next tick roll again, but that roll waits for the
            // cooldown set below plus half a day.
            zdo.Set("inn_merchant_state", StateNone);
            zdo.Set("inn_merchant_stock", string.Empty); // his stock and wants go with him
            zdo.Set("inn_merchant_wants", string.Empty);
            zdo.Set("inn_merchant_purse", 0);
            // The cooldown is rounded to whole days and kept non-negative.
            int cooldown = Mathf.Max(0, Mathf.RoundToInt(InnConfig.MerchantCallCooldownDays?.Value ?? 3f));
            // For example, with an 1800 s day and leaving at 5,000,000 ms, that is day 2. With a
            // cooldown of 3 the next call opens at DawnOf(5) = 5.22 × 1,800,000 = 9,396,000 ms.
            zdo.Set("inn_merchant_next_call", cooldown > 0 ? DawnOf(DayOf(now) + cooldown) : now); // 0 days = callable again at once
            Tell(stone, Localization.instance.Localize("$inn_merchant_left"));
            Jotunn.Logger.LogInfo($"Innangard[merchant]: the merchant left {stone.name}");
        }

        /// <summary>
        /// Messages every player within 80 m on the ground plane, as this machine knows them;
        /// height is ignored.
        /// </summary>
        private static void Tell(Frithstone stone, string text)
        {
            foreach (Player near in Player.GetAllPlayers())
            {
                if (near != null && Utils.DistanceXZ(near.transform.position, stone.transform.position) <= 80f)
                {
                    near.Message(MessageHud.MessageType.Center, text);
                }
            }
        }

        // ----- what he stocks and what he will pay for -----

        private static void Stock(Frithstone stone, ZDO zdo, Snapshot visit, int visitNumber)
        {
            // A fixed salt of 31 plus the visit number makes the stock repeatable for a given
            // stone and visit, whichever machine owns it.
            System.Random dice = new System.Random(Seed(stone, zdo, 31));
            int rank = SettlementTier.Of(zdo);
            // World tier bounds what can appear: sold goods up to that tier, and wanted goods up
            // to one tier above it.
            int tier = MerchantGoods.WorldTier();
            visit.Stock.Clear();
            visit.Wants.Clear();

            var onSale = new List<Goods>();
            var buysAsked = new List<Goods>();
            foreach (Goods goods in MerchantGoods.All)
            {
                // Goods whose prefab is not present are left out of both pools.
                if (!MerchantGoods.Exists(goods.Prefab))
                {
                    continue;
                }
                if (goods.Kind != GoodsKind.Valuable && goods.Tier <= tier && MerchantGoods.Sells(visit.Kind, goods.Kind))
                {
                    onSale.Add(goods);
                }
                if (goods.Tier <= tier + 1 && MerchantGoods.Wants(visit.Kind, goods.Kind))
                {
                    buysAsked.Add(goods);
                }
            }

            // This gives 5 + rank, clamped to 6..9. Rank 0 or 1 gives 6 lines, and rank 4 or more
            // gives 9. Draw returns fewer when the pool is smaller.
            int lines = Mathf.Clamp(5 + rank, 6, 9);
            foreach (Goods goods in Draw(onSale, lines, dice, tier))
            {
                // stock comes in lots, and a line holds several of them
                int lots = Mathf.Max(1, Mathf.RoundToInt((1 + dice.Next(0, Mathf.Clamp(rank, 1, 3))) * Mathf.Max(0.01f, InnConfig.MerchantStockAmount?.Value ?? 1f)));
                int lot = MerchantGoods.LotOf(goods);
                // The price is per unit, so a full line costs Units × Price.
                visit.Stock.Add(new StockLine { Prefab = goods.Prefab, Units = lot * lots, Lot = lot, Price = MerchantGoods.AskPrice(goods, rank) });
            }

            var sold = new HashSet<string>(StringComparer.Ordinal);
            foreach (StockLine line in visit.Stock)
            {
                sold.Add(line.Prefab);
            }
            // Anything he sells is dropped from his wants, so no line appears on both lists.
            buysAsked.RemoveAll(goods => sold.Contains(goods.Prefab));

            // valuables are not drawn: he takes every one, up to a fixed cap
            var moneyItems = buysAsked.FindAll(goods => goods.Kind == GoodsKind.Valuable);
            buysAsked.RemoveAll(goods => goods.Kind == GoodsKind.Valuable);
            // Between 4 and 6 non-valuable wants are drawn, or fewer if the pool runs short.
            foreach (Goods goods in Draw(buysAsked, 4 + dice.Next(0, 3), dice, tier))
            {
                // Sold starts at 0 because each visit builds new lines.
                visit.Wants.Add(new WantLine { Prefab = goods.Prefab, Cap = MerchantGoods.CapOf(goods), Base = goods.Base });
            }
            foreach (Goods goods in moneyItems)
            {
                visit.Wants.Add(new WantLine
                {
                    Prefab = goods.Prefab,
                    Cap = Mathf.Max(1, Mathf.RoundToInt(20f * Mathf.Max(0.01f, InnConfig.MerchantBuysAmount?.Value ?? 1f))),
                    Base = MerchantGoods.ValuableBase(goods)
                });
            }
            // The purse is the only money he has for buying from the settlement this visit.
            // AnswerBuy adds to it and AnswerSell spends it.
            visit.Purse = Purse(rank);
        }

        /// A weighted pick without repeats.
        private static List<Goods> Draw(List<Goods> pool, int count, System.Random dice, int worldTier)
        {
            // The draw works on a copy, so the caller's pool is left untouched.
            var bag = new List<Goods>(pool);
            var drawn = new List<Goods>();
            // Each pass removes its pick, so nothing repeats, and the loop ends early when the bag
            // is empty.
            while (drawn.Count < count && bag.Count > 0)
            {
                float total = 0f;
                foreach (Goods goods in bag)
                {
                    total += Weight(goods, worldTier);
                }
                // Roulette pick: a point in [0, total) is walked down by each weight until it
                // reaches zero.
                float pick = (float)dice.NextDouble() * total;
                // This defaults to the last item, so float rounding that leaves the point just
                // above zero still chooses something.
                int chosen = bag.Count - 1;
                for (int i = 0; i < bag.Count; i++)
                {
                    pick -= Weight(bag[i], worldTier);
                    if (pick <= 0f)
                    {
                        chosen = i;
                        break;
                    }
                }
                drawn.Add(bag[chosen]);
                bag.RemoveAt(chosen);
            }
            return drawn;
        }

        /// Goods further below the world's tier are drawn less often.
        private static float Weight(Goods goods, int worldTier)
        {
            int above = Mathf.Max(0, worldTier - goods.Tier);
            // For example, in world tier 3, goods of tier 3 weigh 1. Tier 2 goods weigh 1 / 1.6 ≈
            // 0.63, and tier 1 goods weigh 1 / 2.2 ≈ 0.45.
            return 1f / (1f + above * 0.6f);
        }

        internal static int Purse(int rank)
        {
            // Bands are comma-separated purse amounts, one per rank starting at rank 1.
            string[] bands = (InnConfig.MerchantPurseByRank?.Value ?? "120, 250, 500, 900").Split(',');
            // Rank 1 takes the first band. Rank 0 or below also takes the first, and ranks past
            // the list take the last. With the defaults, rank 3 gives 500 and rank 7 gives 900.
            int band = Mathf.Clamp(rank - 1, 0, bands.Length - 1);
            // An unparsable band gives 120, and a negative one gives 0.
            return int.TryParse(bands[band].Trim(), out int purse) ? Mathf.Max(0, purse) : 120;
        }

        // ----- the stall and where he works it -----

        internal static Piece FindStall(Frithstone stone)
        {
            if (stone == null)
            {
                return null;
            }
            Vector3 homeAt = stone.transform.position;
            Piece best = null;
            // Only stalls closer than 70 m on the ground plane count, and the nearest one wins.
            float distance = 70f;
            foreach (Piece piece in SceneObjectCache.Get<Piece>(2f))
            {
                // A prefix match, so instance names with anything after the prefab name still
                // match.
                if (piece == null || !piece.name.StartsWith(StallPrefab, StringComparison.Ordinal))
                {
                    continue;
                }
                float d = Utils.DistanceXZ(piece.transform.position, homeAt);
                if (d < distance)
                {
                    distance = d;
                    best = piece;
                }
            }
            return best;
        }

        internal static bool HasStall(Frithstone stone) => FindStall(stone) != null;

        /// He stands against the stall, facing its street, on the ground. With no stall he works
        /// a point in front of the Frithstone.
        private static Vector3 StallSpot(Frithstone stone, ZDO zdo)
        {
            Piece stall = FindStall(stone);
            if (stall == null)
            {
                // With no stall he stands 7 m ahead of the stone's forward direction, dropped to
                // the ground.
                return Ground(stone.transform.position + stone.transform.forward * 7f);
            }
            Vector3 forward = stall.transform.forward;
            forward.y = 0f;
            // The stall's forward is flattened. A stall facing almost straight up or down has no
            // usable flat direction and falls back to world forward.
            forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
            // The facing point lies 4 m ahead of the stall. It is written on every StallSpot call,
            // so it follows the stall too.
            zdo.Set("inn_merchant_face", stall.transform.position + forward * 4f);
            // The stand point is 1.1 m behind the stall's centre, opposite its forward, so facing
            // the face point means looking across the stall.
            return Ground(stall.transform.position - forward * 1.1f, StandHeight);
        }

        /// The stall was moved or rebuilt, so he walks to where it stands now.
        private static void FollowStall(Frithstone stone, ZDO zdo)
        {
            // If the stall is gone he keeps his last spot instead of falling back to the stone.
            if (FindStall(stone) == null)
            {
                return;
            }
            Vector3 at = StallSpot(stone, zdo);
            Vector3 kept = zdo.GetVec3("inn_merchant_spot", Vector3.zero);
            // Only moves of more than half a metre are written, so small ground-probe differences
            // don't rewrite the ZDO every second.
            if (Vector3.Distance(at, kept) > 0.5f)
            {
                zdo.Set("inn_merchant_spot", at);
            }
        }

        /// The nearest door named a gate within 90 m of home, and which way is outside of it.
        internal static bool TryOuterGate(Vector3 home, out Vector3 gate, out Vector3 outside)
        {
            gate = outside = Vector3.zero;
            float best = 90f;
            foreach (Door door in SceneObjectCache.Get<Door>(2f))
            {
                // Any door whose object name contains "gate", in any case, is treated as a gate.
                if (door == null || door.gameObject.name.IndexOf("gate", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                float dist = Utils.DistanceXZ(door.transform.position, home);
                if (dist >= best)
                {
                    continue;
                }
                Vector3 normal = door.transform.forward;
                normal.y = 0f;
                // This vector runs from home to the door on the ground plane and decides which
                // side of the door is outside.
                Vector3 away = door.transform.position - home;
                away.y = 0f;
                if (normal.sqrMagnitude < 0.01f)
                {
                    normal = away; // a door with no facing is judged by where it stands from home
                }
                normal.Normalize();
                best = dist;
                gate = door.transform.position;
                // The door's facing is flipped if it points toward home. For example, a gate 20 m
                // east of home facing west gives outside = east.
                outside = Vector3.Dot(normal, away) >= 0f ? normal : -normal;
            }
            // best only drops below 90 when some gate was accepted, so this is true exactly when
            // gate and outside were set.
            return best < 90f;
        }

        /// Where he rides in from: just outside the gate, or his stall spot when there is no gate.
        private static Vector3 ArrivalPoint(Frithstone stone, ZDO zdo, Vector3 spot)
        {
            if (TryOuterGate(stone.transform.position, out Vector3 gate, out Vector3 outside))
            {
                // The point lies 3 m from the gate along the home-facing side, and is grounded
                // like the stall spot.
                return Ground(gate - outside * 3f, StandHeight);
            }
            return spot;
        }

        /// <summary>
        /// If no solid height is found, or there is no zone system, the point keeps the height it
        /// came with.
        /// </summary>
        private static Vector3 Ground(Vector3 at, int from = 1000)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float height, from))
            {
                at.y = height;
            }
            return at;
        }

        // ----- trading (client asks, owner answers) -----

        /// Who may trade: the settlement's owner, or a clan member allowed to manage settlements.
        /// Anyone may trade when the host allows it.
        internal static bool MayTrade(Frithstone stone, long playerId)
        {
            if (stone == null)
            {
                return false;
            }
            // The host's anyone-trades switch overrides every ownership check.
            if (InnConfig.MerchantAnyoneTrades != null && InnConfig.MerchantAnyoneTrades.Value)
            {
                return true;
            }
            Vector3 home = stone.transform.position;
            // Either the owner's own permission or a clan role with the settlement-managing right
            // is enough.
            return SettlementPermission.Allows(stone.OwnerId, playerId, home) || SettlementPermission.AllowsClanAction(stone.OwnerId, playerId, home, ClanRoster.Permission.ManageSettlements);
        }

        /// Client: pay and ask for him to be brought.
        internal static string Call(Frithstone stone, MerchantKind kind)
        {
            // Returns null on success and on silent refusals, otherwise a message key or an
            // already-localized message for the caller to show.
            Player player = Player.m_localPlayer;
            if (stone == null || player == null || !Enabled)
            {
                return null;
            }
            if (!MayTrade(stone, player.GetPlayerID()))
            {
                return $"$inn_merchant_not_yours";
            }
            if (!HasStall(stone))
            {
                return $"$inn_merchant_no_stall";
            }
            int fee = CallCost;
            Inventory inv = player.GetInventory();
            // The coin check runs before any removal, so a player short of the fee loses nothing.
            if (inv.CountItems(CoinName) < fee)
            {
                return Localization.instance.Localize("$inn_merchant_call_short").Replace("{0}", fee.ToString());
            }
            if (fee > 0)
            {
                inv.RemoveItem(CoinName, fee); // the fee leaves now; a refused call sends it back
            }
            // The kind rides in the amount slot and the fee in the coins slot. The owner reads
            // them back that way and returns the fee if it refuses.
            Send(stone, OpCall, player.GetPlayerID(), string.Empty, (int)kind, fee);
            return null;
        }

        /// Client: buy some lots of a line.
        internal static string Buy(Frithstone stone, StockLine line, int lots)
        {
            Player player = Player.m_localPlayer;
            if (stone == null || player == null || line == null || lots <= 0)
            {
                return null;
            }
            if (!MayTrade(stone, player.GetPlayerID()))
            {
                return $"$inn_merchant_not_yours";
            }
            // A request for more lots than are left is cut to what remains. For example, with 7
            // units left, a lot of 5 and 2 lots asked, the buyer pays for and gets 7 units.
            int units = Mathf.Min(line.Units, line.Lot * lots);
            int coins = units * line.Price;
            Inventory inv = player.GetInventory();
            // Coins are checked before room in the pack, and both checks come before anything is
            // removed.
            if (inv.CountItems(CoinName) < coins)
            {
                return Localization.instance.Localize("$inn_merchant_buy_short").Replace("{0}", coins.ToString());
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(line.Prefab);
            if (prefab == null || !inv.CanAddItem(prefab, units))
            {
                return "$inn_merchant_pack_full";
            }
            // Payment leaves now. The reply from the owner brings the goods, plus any change or a
            // refund if the units are gone.
            inv.RemoveItem(CoinName, coins);
            Send(stone, OpBuy, player.GetPlayerID(), line.Prefab, units, coins);
            return null;
        }

        /// Client: Sell up to what they still want, out of what you carry.
        internal static string Sell(Frithstone stone, WantLine line, int units)
        {
            Player player = Player.m_localPlayer;
            if (stone == null || player == null || line == null || units <= 0)
            {
                return null;
            }
            if (!MayTrade(stone, player.GetPlayerID()))
            {
                return $"$inn_merchant_not_yours";
            }
            // The shared data supplies the display name that inventory counts and removals match
            // on.
            ItemDrop.ItemData.SharedData shared = MerchantGoods.Shared(line.Prefab);
            if (shared == null)
            {
                return null;
            }
            Inventory inv = player.GetInventory();
            // The amount is the smallest of asked, carried and still wanted. For example, asking
            // 10 while carrying 6 when he wants 4 more sells 4.
            units = Mathf.Min(new[] { units, inv.CountItems(shared.m_name), line.Cap - line.Sold });
            if (units <= 0)
            {
                return "$inn_merchant_none_to_sell";
            }
            inv.RemoveItem(shared.m_name, units); // the goods leave at once; the coins are the owner's to make
            // Coins are 0 because the owner works out the pay from his current price and purse.
            // Units he won't take come back in the reply.
            Send(stone, OpSell, player.GetPlayerID(), line.Prefab, units, 0);
            return null;
        }

        /// Client: sell what the settlement's chests hold spare.
        internal static string SellFromSettlement(Frithstone stone, WantLine line)
        {
            // int.MaxValue means no limit beyond what is spare and what he still wants.
            return SellFromSettlement(stone, line, int.MaxValue);
        }

        /// `wanted` caps how many are taken this time.
        internal static string SellFromSettlement(Frithstone stone, WantLine line, int wanted)
        {
            Player player = Player.m_localPlayer;
            if (stone == null || player == null || line == null)
            {
                return null;
            }
            if (!MayTrade(stone, player.GetPlayerID()))
            {
                return $"$inn_merchant_not_yours";
            }
            ItemDrop.ItemData.SharedData shared = MerchantGoods.Shared(line.Prefab);
            if (shared == null)
            {
                return null;
            }
            // The amount is the smallest of the spare count over owned chests, the cap passed in,
            // and his remaining want.
            int total = Mathf.Min(Mathf.Min(SettlementSpare(stone, shared.m_name, out List<Container> chests, out bool busy), wanted), line.Cap - line.Sold);
            if (total <= 0)
            {
                // The busy key is shown when nothing could be taken and some chest holding the
                // item could not be claimed.
                return busy ? $"$inn_merchant_chests_busy" : $"$inn_merchant_none_spare";
            }
            int taken = total;
            // Chests are emptied in the order SettlementSpare listed them until the total is met.
            foreach (Container chest in chests)
            {
                Inventory inv = chest.GetInventory();
                int here = Mathf.Min(inv.CountItems(shared.m_name), taken);
                if (here > 0)
                {
                    inv.RemoveItem(shared.m_name, here);
                    taken -= here;
                }
                if (taken <= 0)
                {
                    break;
                }
            }
            // total - taken is what actually came out of the chests, which can be less than total
            // if a chest held fewer than counted.
            Send(stone, OpSell, player.GetPlayerID(), line.Prefab, total - taken, 0);
            return null;
        }

        /// Sells out of whatever is carried first, then whatever the settlement has spare.
        internal static string SellAny(Frithstone stone, WantLine line, int wanted)
        {
            Player player = Player.m_localPlayer;
            if (stone == null || player == null || line == null || wanted <= 0)
            {
                return null;
            }
            if (!MayTrade(stone, player.GetPlayerID()))
            {
                return $"$inn_merchant_not_yours";
            }
            ItemDrop.ItemData.SharedData shared = MerchantGoods.Shared(line.Prefab);
            if (shared == null)
            {
                return null;
            }
            // A negative result, when he already has more than his cap, leaves both sources at
            // zero below.
            int want = Mathf.Min(wanted, line.Cap - line.Sold);
            Inventory inv = player.GetInventory();
            // The pack is drawn on first and the chests only for the rest.
            int fromPack = Mathf.Min(want, inv.CountItems(shared.m_name));
            int fromWalls = 0;
            bool busy = false;
            if (want > fromPack)
            {
                // busy is set only when the chests were needed, so the busy message can only come
                // from that path.
                int spare = SettlementSpare(stone, shared.m_name, out List<Container> chests, out busy);
                int draw = Mathf.Min(want - fromPack, spare);
                foreach (Container chest in chests)
                {
                    if (draw <= 0)
                    {
                        break;
                    }
                    Inventory chestInv = chest.GetInventory();
                    int here = Mathf.Min(chestInv.CountItems(shared.m_name), draw);
                    if (here > 0)
                    {
                        chestInv.RemoveItem(shared.m_name, here);
                        draw -= here;
                        fromWalls += here;
                    }
                }
            }
            // When nothing came from either source, nothing has been removed and the request is
            // not sent.
            if (fromPack + fromWalls <= 0)
            {
                return busy ? $"$inn_merchant_chests_busy" : $"$inn_merchant_none_to_sell";
            }
            if (fromPack > 0)
            {
                inv.RemoveItem(shared.m_name, fromPack);
            }
            // One request carries the pack and chest units together, and the owner returns the
            // untaken part into the player's pack.
            Send(stone, OpSell, player.GetPlayerID(), line.Prefab, fromPack + fromWalls, 0);
            return null;
        }

        /// What the settlement's chests hold beyond its target.
        internal static int SettlementSpareCount(Frithstone stone, string sharedName)
        {
            // Counts every chest the settlement has, without claiming them, so this can be more
            // than SettlementSpare finds when some chests are busy.
            int total = 0;
            foreach (Container chest in SettlementSupply.ChestsOf(stone, 0L))
            {
                Inventory contents = chest != null ? chest.GetInventory() : null;
                if (contents != null)
                {
                    total += contents.CountItems(sharedName);
                }
            }
            // Stock up to the settlement's target is held back. For example, 30 in chests with a
            // target of 25 shows 5 spare.
            return Mathf.Max(0, total - Mathf.Max(0, SettlementLedger.Target(stone, sharedName)));
        }

        /// What N units fetch from here. Each one sold lowers the price of the next.
        internal static int PayFor(Snapshot visit, WantLine line, int units)
        {
            // This is a dry run. It steps Sold up to price each unit, then puts it back, so the
            // line is unchanged afterwards. It does not check his purse, so the owner may pay
            // less.
            int sold = line.Sold;
            int coins = 0;
            // Stops at the cap. For example, with cap 10 and 8 sold, asking for 5 prices only 2
            // units.
            for (int i = 0; i < units && line.Sold < line.Cap; i++)
            {
                coins += PayNow(visit, line);
                line.Sold++;
            }
            line.Sold = sold;
            return coins;
        }

        /// What can be sold for a merchant: what sits in the chests this machine can take
        /// ownership of, less the settlement's target.
        internal static int SettlementSpare(Frithstone stone, string sharedName, out List<Container> chests, out bool busy)
        {
            chests = new List<Container>();
            busy = false;
            int spare = 0;
            foreach (Container chest in SettlementSupply.ChestsOf(stone, 0L))
            {
                Inventory inv = chest != null ? chest.GetInventory() : null;
                if (inv == null || inv.CountItems(sharedName) <= 0)
                {
                    continue;
                }
                // Only chests whose ownership this machine gets from Ownership.Take are listed and
                // counted. The rest mark the result busy.
                ZNetView view = chest.GetComponent<ZNetView>();
                if (view == null || !Ownership.Take(view))
                {
                    busy = true;
                    continue;
                }
                chests.Add(chest);
                spare += inv.CountItems(sharedName);
            }
            int salt = Mathf.Max(0, SettlementLedger.Target(stone, sharedName));
            // Spare is what the claimed chests hold beyond the settlement's target, never below 0.
            return Mathf.Max(0, spare - salt);
        }
        /// <summary>
        /// The package layout must match the read order in RPC_Act: op, stone id, player, prefab,
        /// amount, coins.
        /// </summary>
        private static void Send(Frithstone stone, int op, long playerId, string prefab, int amount, int coins)
        {
            ZDO zdo = stone.Net.GetZDO();
            ZPackage package = new ZPackage();
            package.Write(op);
            package.Write(zdo.m_uid);
            package.Write(playerId);
            package.Write(prefab ?? string.Empty);
            package.Write(amount);
            package.Write(coins);
            long owner = zdo.GetOwner();
            // A stone with no owner is sent to the server peer. That peer then refuses unless it
            // turns out to own the ZDO.
            ZRoutedRpc.instance.InvokeRoutedRPC(owner != 0 ? owner : ZRoutedRpc.instance.GetServerPeerID(), ActRpc, package);
        }

        /// Only the owner of the stone answers. Anyone else replies that he is busy and hands
        /// back what was sent.
        private static void RPC_Act(long sender, ZPackage package)
        {
            int op = package.ReadInt();
            ZDOID id = package.ReadZDOID();
            long playerId = package.ReadLong();
            string prefab = package.ReadString();
            int amount = package.ReadInt();
            int coins = package.ReadInt();

            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            Frithstone stone = FindStone(id);
            // Any refusal hands back what the client gave: units on a sell, coins on a call or
            // buy.
            if (zdo == null || !zdo.IsOwner() || stone == null || !Enabled)
            {
                Reply(sender, op, false, prefab, op == OpSell ? amount : 0, op == OpSell ? 0 : coins, "$inn_merchant_busy");
                return;
            }
            // Permission is checked again here for the player id in the package.
            if (!MayTrade(stone, playerId))
            {
                Reply(sender, op, false, prefab, op == OpSell ? amount : 0, op == OpSell ? 0 : coins, "$inn_merchant_not_yours");
                return;
            }
            switch (op)
            {
                case OpCall:
                    // The kind is clamped again because it arrived as a plain int.
                    AnswerCall(sender, stone, zdo, (MerchantKind)Mathf.Clamp(amount, 0, (int)MerchantKind.Wanderer), coins);
                    break;
                case OpBuy:
                    AnswerBuy(sender, zdo, prefab, amount, coins);
                    break;
                case OpSell:
                    AnswerSell(sender, zdo, prefab, amount);
                    break;
            }
        }

        private static Frithstone FindStone(ZDOID id)
        {
            foreach (Frithstone frithstone in Frithstone.Instances)
            {
                if (frithstone != null && frithstone.PersistentId == id)
                {
                    return frithstone;
                }
            }
            return null;
        }

        private static void AnswerCall(long sender, Frithstone stone, ZDO zdo, MerchantKind kind, int fee)
        {
            long now = Now;
            Snapshot visit = Read(zdo);
            // A call during an existing visit, or one already on the road, is refused with the fee
            // returned.
            if (visit.State != StateNone)
            {
                Reply(sender, OpCall, false, string.Empty, 0, fee, "$inn_merchant_already");
                return;
            }
            // NextCall is the cooldown set by Leave. Zero, as on a new stone, allows a call at
            // once.
            if (now < visit.NextCall)
            {
                Reply(sender, OpCall, false, string.Empty, 0, fee, "$inn_merchant_roads_quiet");
                return;
            }
            if (!HasStall(stone))
            {
                Reply(sender, OpCall, false, string.Empty, 0, fee, "$inn_merchant_no_stall");
                return;
            }
            float arrivalDays = Mathf.Max(0.02f, InnConfig.MerchantArrivalDelayDays?.Value ?? 0.25f);
            // A called visit uses the arrival delay, floored at 0.02 days, instead of the random
            // road time.
            Begin(stone, zdo, kind, called: true, now, (long)(DayMs * arrivalDays)); // fast, because you called him
            Jotunn.Logger.LogInfo($"Innangard[merchant]: a {kind} was called to {stone.name} for {fee} coin(s)");
            // A success reply returns no coins, so the fee the client removed is kept.
            Reply(sender, OpCall, true, string.Empty, 0, 0, $"$inn_merchant_called");
        }

        /// The stock is read, counted down and written in one call on the owner. Two buyers
        /// cannot take the same units.
        private static void AnswerBuy(long sender, ZDO zdo, string prefab, int units, int paid)
        {
            Snapshot visit = Read(zdo);
            StockLine line = visit.Stock.Find(l => l.Prefab == prefab);
            // Too few units left also refuses the whole buy with the payment returned, rather than
            // selling part.
            if (visit.State != StateHere || line == null || line.Units < units)
            {
                Reply(sender, OpBuy, false, prefab, 0, paid, $"$inn_merchant_sold_out");
                return;
            }
            int coins = units * line.Price;
            // Price is read again from the ZDO here, so a price the client saw in an older
            // snapshot is checked against the current one.
            if (coins > paid) // paid too little - the coins go back
            {
                Reply(sender, OpBuy, false, prefab, 0, paid, $"$inn_merchant_sold_out");
                return;
            }
            line.Units -= units;
            visit.Purse += coins;
            WriteLines(zdo, visit);
            // Change is returned. For example, 4 units at 3 with 15 paid leaves a purse gain of 12
            // and 3 coins back.
            Reply(sender, OpBuy, true, prefab, units, paid - coins, string.Empty);
        }

        private static void AnswerSell(long sender, ZDO zdo, string prefab, int units)
        {
            Snapshot visit = Read(zdo);
            WantLine line = visit.Wants.Find(l => l.Prefab == prefab);
            // Selling to a line he doesn't want, or outside a visit, sends all the units back.
            if (visit.State != StateHere || line == null)
            {
                Reply(sender, OpSell, false, prefab, units, 0, $"$inn_merchant_not_wanted");
                return;
            }
            int taken = 0;
            int coins = 0;
            // Each unit is priced after the ones before it, so later units pay less, and taking
            // stops at the cap.
            for (; taken < units && line.Sold < line.Cap; taken++)
            {
                int pay = PayNow(visit, line); // the price falls with every one taken
                // coins is what this sale has already promised, so the check uses what would be
                // left in the purse.
                if (visit.Purse - coins < pay)
                {
                    break; // he will not pay what he does not have
                }
                coins += pay;
                line.Sold++;
            }
            if (taken == 0)
            {
                // The message says whether the cap or the purse stopped the sale.
                Reply(sender, OpSell, false, prefab, units, 0, line.Sold >= line.Cap ? $"$inn_merchant_has_enough" : $"$inn_merchant_purse_empty");
                return;
            }
            visit.Purse -= coins;
            WriteLines(zdo, visit);
            // Untaken units go back with the pay. For example, offering 5 with cap 10 and 8 sold
            // takes 2 and returns 3.
            Reply(sender, OpSell, true, prefab, units - taken, coins, taken < units ? $"$inn_merchant_took_some" : string.Empty);
        }

        /// <summary>
        /// The package layout must match the read order in RPC_Reply: op, ok, prefab, items, coins,
        /// message.
        /// </summary>
        private static void Reply(long to, int op, bool ok, string prefab, int items, int coins, string say)
        {
            ZPackage package = new ZPackage();
            package.Write(op);
            package.Write(ok);
            package.Write(prefab ?? string.Empty);
            package.Write(items);
            package.Write(coins);
            package.Write(say ?? string.Empty);
            ZRoutedRpc.instance.InvokeRoutedRPC(to, ReplyRpc, package);
        }

        /// Back on the client: take in the goods and any coins handed back, and say what happened.
        private static void RPC_Reply(long sender, ZPackage package)
        {
            int op = package.ReadInt();
            bool ok = package.ReadBool();
            string prefab = package.ReadString();
            int items = package.ReadInt();
            int coins = package.ReadInt();
            string say = package.ReadString();

            // A reply reaching a machine with no local player is dropped, along with any goods or
            // coins it carries.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            if (items > 0 && !string.IsNullOrEmpty(prefab))
            {
                // Goods and coins are given even on a refusal, because that is how refunds travel.
                Give(player, prefab, items);
            }
            if (coins > 0)
            {
                Give(player, CoinPrefab, coins);
            }
            if (!string.IsNullOrEmpty(say))
            {
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize(say));
            }
            // The panel is told to refresh after every answer, whatever it was.
            MerchantPanel.Changed();
            Diagnostics.Log($"Innangard[merchant]: answer op={op} ok={ok} {prefab} x{items}, {coins} coin(s){(say.Length > 0 ? " - " + say : string.Empty)}");
        }

        private static void Give(Player player, string prefab, int amount)
        {
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (item == null)
            {
                return;
            }
            Inventory inv = player.GetInventory();
            // Amounts are split into max-size stacks, at least 1 each, so large refunds add
            // cleanly.
            int stack = Mathf.Max(1, item.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
            while (amount > 0)
            {
                int now = Mathf.Min(stack, amount);
                if (!inv.AddItem(item, now))
                {
                    // A stack that doesn't fit is dropped just above the player instead of being
                    // lost.
                    ItemDrop.DropItem(item.GetComponent<ItemDrop>().m_itemData.Clone(), now, player.transform.position + Vector3.up, Quaternion.identity);
                }
                amount -= now;
            }
        }
        // ----- the console, for testing -----

        /// Test command: send|ready|arrive|leave|status|village|sell|buy
        internal static string TestCommand(Frithstone stone, string[] args)
        {
            if (stone == null)
            {
                return "no Frithstone near";
            }
            ZDO zdo = stone.Net.GetZDO();
            string op = args.Length > 1 ? args[1] : "status";
            // Status may be read from any machine; every other op writes the ZDO and needs
            // ownership.
            if (op != "status" && !zdo.IsOwner())
            {
                return "this machine does not own the stone";
            }
            long now = Now;
            switch (op)
            {
                case "send":
                    int kind = args.Length > 2 && int.TryParse(args[2], out int k) ? Mathf.Clamp(k, 0, (int)MerchantKind.Wanderer) : 0;
                    // The call cooldown is cleared first. Begin then sets a 2000 ms road delay, so
                    // the next tick or two makes him arrive.
                    zdo.Set("inn_merchant_next_call", 0L);
                    Begin(stone, zdo, (MerchantKind)kind, called: true, now, delay: 2000L);
                    break;
                case "ready":
                    zdo.Set("inn_merchant_next_call", 0L);
                    break;
                case "arrive":
                    if (zdo.GetInt("inn_merchant_state") == StateComing)
                    {
                        // Moving the due time to now lets the next Tick run Arrive; nothing
                        // changes state here directly.
                        zdo.Set("inn_merchant_at", now);
                    }
                    break;
                case "leave":
                    if (zdo.GetInt("inn_merchant_state") == StateHere)
                    {
                        zdo.Set("inn_merchant_at", now);
                    }
                    break;
                // lists what the settlement has spare for each wanted line, and sells the first
                // such line (or the one named) out of its chests
                case "village":
                    Snapshot read = Read(zdo);
                    var said = new StringBuilder("village:");
                    foreach (WantLine line in read.Wants)
                    {
                        ItemDrop.ItemData.SharedData shared = MerchantGoods.Shared(line.Prefab);
                        if (shared != null)
                        {
                            int spareNow = SettlementSpare(stone, shared.m_name, out List<Container> chests, out bool busy);
                            said.Append($" {line.Prefab} spare={spareNow}{(busy ? " (busy)" : string.Empty)};");
                            // With no prefab named, the first wanted line that has spare is sold;
                            // otherwise only the named line is.
                            if (spareNow > 0 && (args.Length < 3 || args[2] == line.Prefab))
                            {
                                string refusedVillage = SellFromSettlement(stone, line);
                                said.Append(refusedVillage == null ? " SOLD" : " refused: " + Localization.instance.Localize(refusedVillage));
                                // Only one line is sold per command, then the report is returned.
                                break;
                            }
                        }
                    }
                    return said.ToString();
                // buys one lot, or sells some units, as the local player would
                case "sell":
                case "buy":
                    Snapshot touch = Read(zdo);
                    string prefab = args.Length > 2 ? args[2] : string.Empty;
                    string refused = null;
                    if (op == "buy")
                    {
                        StockLine line = touch.Stock.Find(l => l.Prefab == prefab);
                        // Buys a single lot through the same client path as the panel, so coins
                        // really leave the local player.
                        refused = line == null ? "not for sale" : Buy(stone, line, 1);
                    }
                    else
                    {
                        WantLine line = touch.Wants.Find(l => l.Prefab == prefab);
                        // The units default to 1 when missing or unparsable.
                        int units = args.Length > 3 && int.TryParse(args[3], out int u) ? u : 1;
                        refused = line == null ? "not wanted" : Sell(stone, line, units);
                    }
                    if (refused != null)
                    {
                        return op + " refused here: " + Localization.instance.Localize(refused);
                    }
                    break;
            }

            // For buy and sell the request has only been sent, so this status shows the stone
            // before the owner's answer.
            Snapshot v = Read(zdo);
            var sb = new StringBuilder();
            // The times are shown as seconds from now and go negative once passed.
            sb.Append($"{stone.name} state={v.State} kind={v.Kind} visit={v.Visit} purse={v.Purse} ")
              .Append($"in={(v.At - now) / 1000}s nextCall={(v.NextCall - now) / 1000}s spot={v.Spot} from={v.From} rank={SettlementTier.Of(zdo)} worldTier={MerchantGoods.WorldTier()}");
            sb.Append(" | sells: ");
            foreach (StockLine line in v.Stock)
            {
                sb.Append($"{line.Prefab} {line.Units}(lot {line.Lot}) @{line.Price}; ");
            }
            sb.Append("| buys: ");
            foreach (WantLine line in v.Wants)
            {
                // The shown buy price is the one for the next unit, given what he has already
                // taken.
                sb.Append($"{line.Prefab} {line.Sold}/{line.Cap} @{PayNow(v, line)}; ");
            }
            // Counts the merchant bodies tied to this stone, which shows whether EnsureFor left
            // more or fewer than one.
            int bodies = 0;
            foreach (MerchantNpc npc in MerchantNpc.Instances)
            {
                if (npc != null && npc.StoneId == stone.PersistentId)
                {
                    bodies++;
                    sb.Append($"| body at {npc.transform.position}");
                }
            }
            sb.Append($" | bodies={bodies}");
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                sb.Append($" | your coins={player.GetInventory().CountItems(CoinName)}");
            }
            return sb.ToString();
        }

        // ----- copy -----

        private static string Minutes(string key, long ms)
        {
            // Rounds up to whole minutes, never below 1. For example, 61,000 ms reads as 2 minutes
            // and 0 ms as 1.
            int m = Mathf.Max(1, Mathf.CeilToInt(ms / 60000f));
            return Localization.instance.Localize(key).Replace("{0}", m.ToString());
        }

        private static string Days(long until)
        {
            // Counts whole day numbers between now and the time, never below 1. A cooldown ending
            // at tomorrow's dawn therefore reads as one day.
            int d = Mathf.Max(1, DayOf(until) - DayOf(Now));
            return Localization.instance.Localize(d == 1 ? "$inn_merchant_eta_quiet_one" : "$inn_merchant_eta_quiet").Replace("{0}", d.ToString());
        }

        /// <summary>
        /// Day number from world milliseconds, truncated. With an 1800 s day, 5,000,000 ms is day
        /// 2.
        /// </summary>
        private static int DayOf(long ms) => (int)(ms / (double)DayMs);
        /// <summary>
        /// For example, with an 1800 s day, DawnOf(5) = 5.22 × 1,800,000 = 9,396,000 ms.
        /// </summary>
        private static long DawnOf(int day) => (long)((double)(day + DawnFraction) * (double)DayMs);

        /// One line saying what is happening with the merchant at this settlement.
        internal static string Describe(Snapshot visit)
        {
            long now = Now;
            string kind = Localization.instance.Localize($"$inn_merchant_kind_" + (int)visit.Kind);
            switch (visit.State)
            {
                case StateComing:
                    // Less than 0.15 of a day before arrival, he is described as coming soon. With
                    // an 1800 s day that is under 270 s.
                    return $"{Localization.instance.Localize(visit.At - now < DayMs * 0.15f ? "$inn_merchant_coming_soon" : "$inn_merchant_coming").Replace("{0}", kind)} · {Minutes("$inn_merchant_eta_arrive", visit.At - now)}";
                case StateHere:
                    // Less than 0.6 of a day before leaving, he is described as on his last day.
                    return $"{Localization.instance.Localize(visit.At - now < DayMs * 0.6f ? "$inn_merchant_here_last" : "$inn_merchant_here").Replace("{0}", kind)} · {Minutes("$inn_merchant_eta_leave", visit.At - now)}";
                default:
                    // Once the cooldown has passed, the text says no one is coming rather than how
                    // long the roads stay quiet.
                    return now >= visit.NextCall
                        ? Localization.instance.Localize($"$inn_merchant_none")
                        : $"{Localization.instance.Localize($"$inn_merchant_roads_quiet")} · {Days(visit.NextCall)}";
            }
        }
    }
}
