using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// Barter between settlements. An offer is kept on the ledger of the place that made it
    /// (inn_settlement_deals), and what it gives has already left that place's trade chests. What a
    /// place pays on accepting waits on its own ledger (inn_settlement_dealpay) until the offering
    /// place has closed the deal. A book is written only by the peer that holds its ledger, or by the
    /// server when nobody does; what the other side decides reaches it as a routed call. A deal sends
    /// both loads off as shipments; an offer declined, withdrawn or run out sends its goods home.
    /// </summary>
    internal static class Deals
    {
        /// <summary>Stored as the int; the name, lower-cased, picks the shown word.</summary>
        internal enum State { Open, Accepted, Declined, Withdrawn, Expired }

        internal sealed class Deal
        {
            internal int Id;
            internal string From = string.Empty;
            internal string To = string.Empty;
            /// <summary>Cargo in TradeGoods' written form.</summary>
            internal string Give = string.Empty;
            internal string Want = string.Empty;
            internal State State;
            /// <summary>World seconds.</summary>
            internal long Created;
            internal long Expires;
        }

        /// <summary>The server's answer to a query: the places one may deal with, each with what its
        /// trade chests hold, and the deals made by the place or to it.</summary>
        internal sealed class Answer
        {
            internal string Code = string.Empty;
            internal List<(string code, string name, Dictionary<string, int> stock)> Partners =
                new List<(string code, string name, Dictionary<string, int> stock)>();
            internal List<Deal> Deals = new List<Deal>();
        }

        internal static Answer Latest { get; private set; } = new Answer();

        private const string BookKey = "inn_settlement_deals";
        private const string PayKey = "inn_settlement_dealpay";
        private const string QueryRpc = "inn_DealQuery";
        private const string AnswerRpc = "inn_DealAnswer";
        private const string DecideRpc = "inn_DealDecide";
        private const string CloseRpc = "inn_DealClose";
        private const string PaidRpc = "inn_DealPaid";
        private const string ToldRpc = "inn_DealTold";
        /// <summary>An offer stands for two in-game days of 1800 world seconds.</summary>
        private const long OpenFor = 3600;
        /// <summary>A closed deal stays listed this long past the time the offer would have run out.</summary>
        private const long ShownFor = 1800;
        private const float BetweenTicks = 5f;
        private static float _nextTick;
        private static ZRoutedRpc _registeredOn;

        internal static void Register()
        {
            // Once per routed RPC instance, and again when that instance is replaced.
            if (ZRoutedRpc.instance == null || ReferenceEquals(_registeredOn, ZRoutedRpc.instance)) return;
            _registeredOn = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<string>(QueryRpc, RPC_Query);
            ZRoutedRpc.instance.Register<ZPackage>(AnswerRpc, RPC_Answer);
            ZRoutedRpc.instance.Register<ZPackage>(DecideRpc, RPC_Decide);
            ZRoutedRpc.instance.Register<ZPackage>(CloseRpc, RPC_Close);
            ZRoutedRpc.instance.Register<ZPackage>(PaidRpc, RPC_Paid);
            ZRoutedRpc.instance.Register<string>(ToldRpc, RPC_Told);
            Latest = new Answer();
        }

        /// <summary>An outpost neither offers nor takes offers.</summary>
        internal static bool Outpost(ZDOID stone) => Utangard.Is(stone);

        /// <summary>Whether an offer this place made still stands.</summary>
        internal static bool AnyOpen(ZDO ledger) => Book(ledger).Any(deal => deal.State == State.Open);

        /// <summary>Asks the server what this place may deal in; the answer lands in Latest.</summary>
        internal static void Query(string code)
        {
            if (ZRoutedRpc.instance == null || string.IsNullOrEmpty(code)) return;
            Register();
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), QueryRpc, code);
        }

        /// <summary>Declines an offer made to this place, or withdraws one it made. The server checks
        /// the actor and passes it on to the offering place's book.</summary>
        internal static void Decide(string from, int id, string mine, long actor, State state)
        {
            if (ZRoutedRpc.instance == null) return;
            Register();
            ZPackage package = new ZPackage();
            package.Write(from ?? string.Empty);
            package.Write(id);
            package.Write(mine ?? string.Empty);
            package.Write(actor);
            package.Write((int)state);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), DecideRpc, package);
        }

        /// <summary>
        /// Makes an offer from this stone's place. Runs on the peer holding the stone, whose trade
        /// chests are loaded. Null when done, else the key of what stood in the way.
        /// </summary>
        internal static string Propose(Frithstone stone, long requester, string toCode, string give, string want)
        {
            ZDO ledger = stone != null ? stone.LedgerZdo : null;
            string mine = SettlementCode.Of(stone);
            if (!TradeFeature.Enabled || ledger == null || mine.Length == 0) return "$inn_trade_off_hint";
            if (string.IsNullOrEmpty(toCode) || toCode == mine) return "$inn_deal_no_partners";
            if (Utangard.Is(ledger) || Outpost(SettlementCode.Standing(toCode))) return "$inn_deal_utangard";
            Dictionary<string, int> giving = TradeGoods.Read(give);
            Dictionary<string, int> wanted = TradeGoods.Read(want);
            if (giving.Count == 0 || wanted.Count == 0) return "$inn_deal_empty";
            // What is offered leaves the chests now, so it cannot be spent twice while the offer stands.
            if (!TakeOut(stone, giving, out string taken)) return "$inn_deal_cannot_give";
            List<Deal> book = Book(ledger);
            long now = Now();
            Deal deal = new Deal
            {
                Id = book.Count > 0 ? book.Max(entry => entry.Id) + 1 : 1,
                From = mine,
                To = toCode,
                Give = taken,
                Want = TradeGoods.Write(wanted),
                State = State.Open,
                Created = now,
                Expires = now + OpenFor,
            };
            book.Add(deal);
            Keep(ledger, book);
            Diagnostics.Log($"Innangard[deal]: {mine} offers {deal.Give} to {toCode} for {deal.Want} (deal {deal.Id})");
            return null;
        }

        /// <summary>
        /// Accepts an offer made to this stone's place: the payment leaves its trade chests and waits
        /// on its ledger while the offering place closes the deal. Null when sent, else a key.
        /// </summary>
        internal static string Accept(Frithstone stone, long requester, string fromCode, int id, string want)
        {
            ZDO ledger = stone != null ? stone.LedgerZdo : null;
            string mine = SettlementCode.Of(stone);
            if (!TradeFeature.Enabled || ledger == null || mine.Length == 0) return "$inn_trade_off_hint";
            if (Utangard.Is(ledger) || Outpost(SettlementCode.Standing(fromCode))) return "$inn_deal_utangard";
            Dictionary<string, int> paying = TradeGoods.Read(want);
            if (string.IsNullOrEmpty(fromCode) || paying.Count == 0) return "$inn_deal_gone";
            if (!TakeOut(stone, paying, out string paid)) return "$inn_deal_cannot_pay";
            string waiting = ledger.GetString(PayKey, string.Empty);
            string line = string.Join("|", fromCode, id, paid);
            ledger.Set(PayKey, waiting.Length > 0 ? waiting + "\n" + line : line);
            Close(fromCode, id, mine, requester, State.Accepted, paid);
            return null;
        }

        /// <summary>Tells the peer that asked how it went: okKey when result is null, else the result.</summary>
        internal static void Tell(long peer, string result, string okKey)
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ToldRpc, string.IsNullOrEmpty(result) ? okKey : result);
        }

        /// <summary>Offers past their time run out and send their goods home; closed deals are dropped
        /// once they have been shown long enough.</summary>
        internal static void Tick()
        {
            if (Time.time < _nextTick || ZDOMan.instance == null || ZNet.instance == null) return;
            _nextTick = Time.time + BetweenTicks;
            long now = Now();
            foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
            {
                ZDO zdo = ZDOMan.instance.GetZDO(record.Id);
                List<Deal> book = Book(zdo);
                // Only a book with something to change is taken into hand.
                if (!book.Any(deal => now >= deal.Expires + (deal.State == State.Open ? 0 : ShownFor))) continue;
                if (!zdo.IsOwner() && !(ZNet.instance.IsServer() && Ownership.TakeAbandoned(zdo))) continue;
                foreach (Deal deal in book.Where(deal => deal.State == State.Open && now >= deal.Expires))
                {
                    deal.State = State.Expired;
                    SendHome(zdo, deal.Give);
                    Diagnostics.Log($"Innangard[deal]: deal {deal.Id} of {deal.From} to {deal.To} ran out");
                }
                book.RemoveAll(deal => deal.State != State.Open && now >= deal.Expires + ShownFor);
                Keep(zdo, book);
            }
        }

        // One deal a line: id|to|give|want|state|created|expires. The book's own place is From.
        private static List<Deal> Book(ZDO ledger)
        {
            List<Deal> deals = new List<Deal>();
            if (ledger == null || !ledger.IsValid()) return deals;
            string from = SettlementCode.Of(ledger);
            foreach (string line in ledger.GetString(BookKey, string.Empty).Split('\n'))
            {
                string[] field = line.Split('|');
                if (field.Length < 7 || !int.TryParse(field[0], out int id) || !int.TryParse(field[4], out int state)
                    || !long.TryParse(field[5], out long created) || !long.TryParse(field[6], out long expires)) continue;
                deals.Add(new Deal
                {
                    Id = id, From = from, To = field[1], Give = field[2], Want = field[3],
                    State = (State)state, Created = created, Expires = expires,
                });
            }
            return deals;
        }

        private static void Keep(ZDO ledger, List<Deal> book)
        {
            ledger.Set(BookKey, string.Join("\n", book.Select(deal => string.Join("|",
                deal.Id, deal.To, deal.Give, deal.Want, (int)deal.State, deal.Created, deal.Expires))));
        }

        /// <summary>Takes the goods out of the stone's trade chests, all or nothing.</summary>
        private static bool TakeOut(Frithstone stone, Dictionary<string, int> wanted, out string taken)
        {
            List<Container> chests = TradeChest.Of(stone);
            Dictionary<string, int> got = TradeGoods.Collect(wanted, chests);
            taken = TradeGoods.Write(got);
            if (Same(got, wanted)) return true;
            // Short: what was taken goes back, and what no longer fits waits at the hall.
            SendHome(stone.LedgerZdo, TradeGoods.Deliver(taken, chests, false));
            taken = string.Empty;
            return false;
        }

        private static bool Same(Dictionary<string, int> one, Dictionary<string, int> other) =>
            one.Count == other.Count && one.All(line => other.TryGetValue(line.Key, out int count) && count == line.Value);

        /// <summary>The ledger of the place with this code, when this peer is the one to write it.</summary>
        private static ZDO Held(string code)
        {
            ZDOID id = SettlementCode.Standing(code);
            ZDO zdo = id != ZDOID.None ? ZDOMan.instance.GetZDO(id) : null;
            if (zdo == null || !zdo.IsValid()) return null;
            return zdo.IsOwner() || (ZNet.instance != null && ZNet.instance.IsServer() && Ownership.TakeAbandoned(zdo))
                ? zdo : null;
        }

        /// <summary>Goods set down at the hall as incoming, to be taken into its chests.</summary>
        private static void SendHome(ZDO ledger, string cargo)
        {
            if (ledger == null || string.IsNullOrEmpty(cargo)) return;
            string held = ledger.GetString("inn_settlement_incoming", string.Empty);
            ledger.Set("inn_settlement_incoming", held.Length > 0 ? held + ";" + cargo : cargo);
        }

        /// <summary>Goods sent from this hall to another place by the shortest way.</summary>
        private static void Ship(ZDO ledger, string toCode, string cargo)
        {
            List<Shipment.Hop> hops = Shipment.Plan(ledger.m_uid, SettlementCode.Standing(toCode));
            if (hops == null || hops.Count == 0)
            {
                SendHome(ledger, cargo);
                return;
            }
            Shipment.Enqueue(ledger, Shipment.Encode(hops, 0), cargo);
        }

        private static long Now() => ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0L;

        /// <summary>Sent to every peer; only the one holding the offering place's ledger acts.</summary>
        private static void Close(string from, int id, string by, long actor, State state, string paid)
        {
            ZPackage package = new ZPackage();
            package.Write(from);
            package.Write(id);
            package.Write(by);
            package.Write(actor);
            package.Write((int)state);
            package.Write(paid ?? string.Empty);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, CloseRpc, package);
        }

        /// <summary>Tells the paying place's ledger how its payment went: an empty reason means the
        /// deal is made.</summary>
        private static void Paid(string to, string from, int id, string reason, long actor)
        {
            ZPackage package = new ZPackage();
            package.Write(to);
            package.Write(from);
            package.Write(id);
            package.Write(reason);
            package.Write(actor);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, PaidRpc, package);
        }

        private static void RPC_Query(long sender, string code)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            Answer answer = new Answer { Code = code ?? string.Empty };
            ZDOID mine = SettlementCode.Standing(code);
            if (mine != ZDOID.None)
            {
                bool outpost = Outpost(mine);
                foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(record.Id);
                    if (zdo == null || !zdo.IsValid()) continue;
                    if (record.Id == mine)
                    {
                        answer.Deals.AddRange(Book(zdo));
                        continue;
                    }
                    answer.Deals.AddRange(Book(zdo).Where(deal => deal.To == answer.Code));
                    // A partner has a trade dock and a way there, and neither end is an outpost.
                    string other = SettlementCode.Of(zdo);
                    if (outpost || other.Length == 0 || Utangard.Is(zdo) || !TradeChest.Somewhere(record.Id)
                        || Shipment.Plan(mine, record.Id) == null) continue;
                    answer.Partners.Add((other, string.IsNullOrEmpty(record.Name) ? other : record.Name,
                                         RemoteDock.Offer(record)));
                }
            }
            ZPackage package = new ZPackage();
            package.Write(answer.Code);
            package.Write(answer.Partners.Count);
            foreach ((string code, string name, Dictionary<string, int> stock) partner in answer.Partners)
            {
                package.Write(partner.code);
                package.Write(partner.name);
                package.Write(TradeGoods.Write(partner.stock));
            }
            package.Write(answer.Deals.Count);
            foreach (Deal deal in answer.Deals)
            {
                package.Write(deal.Id);
                package.Write(deal.From);
                package.Write(deal.To);
                package.Write(deal.Give);
                package.Write(deal.Want);
                package.Write((int)deal.State);
                package.Write(deal.Created);
                package.Write(deal.Expires);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerRpc, package);
        }

        private static void RPC_Answer(long sender, ZPackage package)
        {
            Answer answer = new Answer { Code = package.ReadString() };
            int partners = package.ReadInt();
            for (int i = 0; i < partners; i++)
                answer.Partners.Add((package.ReadString(), package.ReadString(), TradeGoods.Read(package.ReadString())));
            int deals = package.ReadInt();
            for (int i = 0; i < deals; i++)
            {
                answer.Deals.Add(new Deal
                {
                    Id = package.ReadInt(), From = package.ReadString(), To = package.ReadString(),
                    Give = package.ReadString(), Want = package.ReadString(), State = (State)package.ReadInt(),
                    Created = package.ReadLong(), Expires = package.ReadLong(),
                });
            }
            Latest = answer;
        }

        private static void RPC_Decide(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            string from = package.ReadString();
            int id = package.ReadInt();
            string mine = package.ReadString();
            long actor = package.ReadLong();
            State state = (State)package.ReadInt();
            if ((state != State.Declined && state != State.Withdrawn)
                || !NetworkRequest.AuthenticatePlayer(sender, actor, "settlement deal")
                || !RouteAccess.CanManage(actor, SettlementCode.Standing(mine))) return;
            Close(from, id, mine, actor, state, string.Empty);
        }

        private static void RPC_Close(long sender, ZPackage package)
        {
            string from = package.ReadString();
            int id = package.ReadInt();
            string by = package.ReadString();
            long actor = package.ReadLong();
            State state = (State)package.ReadInt();
            string paid = package.ReadString();
            if (ZDOMan.instance == null) return;
            ZDO ledger = Held(from);
            if (ledger == null)
            {
                // With no stone of that number left, the server answers for it so the payment goes home.
                if (state == State.Accepted && ZNet.instance != null && ZNet.instance.IsServer()
                    && SettlementCode.Standing(from) == ZDOID.None) Paid(by, from, id, "$inn_deal_gone", actor);
                return;
            }
            List<Deal> book = Book(ledger);
            Deal deal = book.FirstOrDefault(entry => entry.Id == id);
            bool open = deal != null && deal.State == State.Open && Now() < deal.Expires;
            string reason = !open ? "$inn_deal_gone"
                          : state == State.Withdrawn ? (by == from ? null : "$inn_deal_not_yours")
                          : deal.To != by ? "$inn_deal_not_yours"
                          : state == State.Declined ? null
                          : !Same(TradeGoods.Read(deal.Want), TradeGoods.Read(paid)) ? "$inn_deal_gone"
                          : Shipment.Plan(ledger.m_uid, SettlementCode.Standing(by)) == null ? "$inn_deal_no_way"
                          : null;
            if (reason == null)
            {
                deal.State = state;
                if (state == State.Accepted) Ship(ledger, by, deal.Give);
                else SendHome(ledger, deal.Give);
                Keep(ledger, book);
                Diagnostics.Log($"Innangard[deal]: deal {id} of {from} to {deal.To}: {state}");
            }
            if (state == State.Accepted) Paid(by, from, id, reason ?? string.Empty, actor);
        }

        private static void RPC_Paid(long sender, ZPackage package)
        {
            string to = package.ReadString();
            string from = package.ReadString();
            int id = package.ReadInt();
            string reason = package.ReadString();
            long actor = package.ReadLong();
            if (ZDOMan.instance == null) return;
            ZDO ledger = Held(to);
            if (ledger == null) return;
            List<string> waiting = ledger.GetString(PayKey, string.Empty).Split('\n').Where(line => line.Length > 0).ToList();
            string mark = from + "|" + id + "|";
            int at = waiting.FindIndex(line => line.StartsWith(mark, System.StringComparison.Ordinal));
            // Already settled, for example by an answer that came twice.
            if (at < 0) return;
            string cargo = waiting[at].Substring(mark.Length);
            waiting.RemoveAt(at);
            ledger.Set(PayKey, string.Join("\n", waiting));
            if (reason.Length == 0)
            {
                Ship(ledger, from, cargo);
                return;
            }
            SendHome(ledger, cargo);
            SettlementNews.Tell(actor, MessageHud.MessageType.Center, reason);
        }

        private static void RPC_Told(long sender, string key)
        {
            if (MessageHud.instance != null && Localization.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Localization.instance.Localize(key));
        }
    }
}
