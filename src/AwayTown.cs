/*
 * Reckons, on the server, what a frithstone settlement made and ate while nobody was near, as
 * catch-up passes rather than a running simulation. Tick walks the registered stones every ten
 * seconds of game time. It keeps an in-memory Book per stone with the time reckoned up to, the
 * share of meals eaten and fractional carries, and hands at most two due stones per tick to Pass.
 * Pass measures the daylight and mealtimes in the span, has Work turn each producing settler's
 * pace into whole items (gathered into trade chests, or cooked from raw food) and Learn grant
 * practice, then has Eat take portions. The outcome is stored on the stone as a pipe-separated
 * report, which ReadReport and Note turn back into the panel line, while Describe, StandInMiner
 * and RunNow run the same steps for inspection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Innangard
{
    // The town that lives on while its owner is away. A reckoning is done, not a
    // process that ran: when the server sees that nobody is near a frithstone, its
    // people have worked, eaten and caught up to now.
    //
    // SAFETY. Far means nobody is near: a settlement that a player is standing at
    // ages as it does, because the ages play out where you can see them. And only
    // the people at home are reckoned: not respawning, enlisted or travelling ones.
    //
    // Work while away has its own off switch (AwayYield.On). The server writes the
    // trade chest and the report on the stone; Note reads the report back.
    internal static class AwayTown
    {
        // The settlement's account of its last absence, kept on its stone.
        internal const string ReportKey = "inn_away_report";

        /// <summary>
        /// Seconds of Time.time between two looks at the stones; Tick returns at once until
        /// _nextTick is reached.
        /// </summary>
        private const float BetweenTicks = 10f;

        // Anybody connected within this of the stone counts as there.
        private const float NearMetres = 384f;

        // At most this many settlements are reckoned per tick; the rest wait for the next one.
        private const int PassesPerTick = 2;

        // A note stays this long (in days) after the absence it is about.
        private const double NoteDays = 1.0;

        // The practice a whole day of daylight at work is worth.
        private const double DayOfPractice = 120d;

        // The world the books belong to; a new world starts them over.
        private static ZDOMan _world;

        /// <summary>
        /// The Time.time before which Tick does nothing. It is moved on before the server check, so
        /// clients are throttled the same way and simply return afterwards.
        /// </summary>
        private static float _nextTick;

        /// <summary>
        /// One-entry cache for Note: the stone last asked about, when it was computed (unscaled
        /// time) and the text. Asking about a different stone always recomputes.
        /// </summary>
        private static ZDOID _noteFor;
        private static float _noteAt;
        private static string _note = string.Empty;

        /// <summary>
        /// Per-stone bookkeeping keyed by the stone's ZDOID, held only in memory. Whenever it is
        /// cleared, every stone restarts with a fresh Book: fed 1, no carried fractions, clock at
        /// the moment it is next seen.
        /// </summary>
        private static readonly Dictionary<ZDOID, Book> Books = new Dictionary<ZDOID, Book>();

        // Cooked prefab name -> raw prefab name, as the cooking stations convert them.
        private static readonly Dictionary<string, string> CookedFrom = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Prefab count at the last rebuild of CookedFrom. Starting at -1 forces a build on the
        /// first call, because a count is never negative.
        /// </summary>
        private static int _cookedFromBuilt = -1;

        /// <summary>
        /// Share of the watched pace that is kept while away. It is 0.5 when the config entry does
        /// not exist and is clamped to [0, 1], so a setting of 1.4 works as 1 and -0.2 as 0.
        /// </summary>
        private static double Rate => InnConfig.WorkWhileAwayRate == null ? 0.5 : Mathf.Clamp(InnConfig.WorkWhileAwayRate.Value, 0f, 1f);

        /// <summary>
        /// Server-side driver. It checks every stone, freezes those that are watched, and reckons
        /// at most PassesPerTick stones that have been left alone for at least an in-game hour.
        /// </summary>
        internal static void Tick()
        {
            // All singletons are checked before the throttle is set. When one is missing, the next
            // call tries again at once instead of waiting ten seconds.
            if (Time.time < _nextTick || ZNet.instance == null || ZDOMan.instance == null || ObjectDB.instance == null || ZNetScene.instance == null) return;
            _nextTick = Time.time + BetweenTicks;
            if (!ZNet.instance.IsServer()) return;
            // A different ZDOMan instance means another world is loaded, so the old books no
            // longer belong to any stone here.
            if (_world != ZDOMan.instance) { _world = ZDOMan.instance; Books.Clear(); }

            // Game-time clock. An hour is a 24th of AwayYield.DayLength: with an 1800 s day, an
            // hour is 75 s.
            double now = ZNet.instance.GetTimeSeconds();
            double day = AwayYield.DayLength;
            double hour = day / 24d;
            bool works = AwayYield.On;
            int passes = 0;
            // Walks a snapshot of the registry, so the loop does not depend on the registry's
            // collection staying unchanged while records are reckoned.
            foreach (FrithstoneRegistry.Record record in new List<FrithstoneRegistry.Record>(FrithstoneRegistry.All()))
            {
                // Stones without an owner are never reckoned and never get a book.
                if (record == null || record.OwnerId == 0) continue;
                Book book;
                // A stone seen for the first time starts its clock now, so nothing before that
                // first sighting is ever reckoned.
                if (!Books.TryGetValue(record.Id, out book)) Books[record.Id] = book = new Book { At = now };
                // With the switch off, a clock that ran backwards, or a player near, the absence
                // restarts at now. Visited makes the next reckoning begin a new report instead of
                // extending the stored one.
                if (!works || now < book.At || PlayerNear(record)) { book.At = now; book.Visited = true; continue; }
                if (now - book.At < hour) continue; // less than an hour away: nothing to reckon yet
                // A stone skipped here keeps its old At, so on a later tick it is reckoned over
                // the longer span, still capped at one day.
                if (passes >= PassesPerTick) continue;
                passes++;
                // With a 1800 s day and 5000 s since At, the span reckoned is only the last 1800
                // s.
                double from = Math.Max(book.At, now - day); // an absence counts for one day at most
                // At moves on before Pass runs, so a pass that throws is not retried over the same
                // span.
                book.At = now;
                try { Pass(record, book, from, now, day, null, true); }
                catch (Exception error) { Diagnostics.Log($"Innangard[away]: reckoning {record.Name} failed: {error}"); }
            }
            if (Books.Count > 256) Books.Clear(); // the books are a cache: past this many they start over
        }

        // Somebody is there: the stone is loaded here, or a connected peer or
        // this host is close to it.
        private static bool PlayerNear(FrithstoneRegistry.Record record)
        {
            // A stone that is instantiated in this process's scene counts as watched, whoever
            // loaded the area.
            if (ZNetScene.instance.FindInstance(record.Id) != null) return true;
            // Distances are measured on the ground plane (XZ) from each connected peer's reference
            // position.
            foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
                if (peer != null && Utils.DistanceXZ(peer.m_refPos, record.Position) < NearMetres) return true;
            // A listen-server host is also a player, so its own reference position counts. A
            // dedicated server has none that matters.
            return !ZNet.instance.IsDedicated()
                && Utils.DistanceXZ(ZNet.instance.GetReferencePosition(), record.Position) < NearMetres;
        }

        // Take a ZDO for this server: one it owns is kept, an abandoned one is
        // taken over, and otherwise the server claims it.
        private static bool Hold(ZDO zdo)
        {
            // Ownership is needed before writing. Invalid or null ZDOs report failure, and callers
            // such as Pass give up on the stone.
            if (zdo == null || !zdo.IsValid()) return false;
            if (zdo.IsOwner()) return true;
            if (Ownership.TakeAbandoned(zdo)) return true;
            // Claims the ZDO for this session, then asks again, so the result reflects whether the
            // claim took effect.
            zdo.SetOwner(ZDOMan.GetSessionID());
            return zdo.IsOwner();
        }

        // The settlement's own people: not respawning, not enlisted and not
        // away on a voyage, a caravan, a road crew or any other errand.
        private static List<ZDO> AtHome(FrithstoneRegistry.Record record)
        {
            // Filters Utangard.PeopleOf by their ZDO flags. Anyone who is respawning, a follower,
            // or on a voyage, caravan, road crew or other away errand is left out of work and
            // meals.
            var home = new List<ZDO>();
            foreach (ZDO person in Utangard.PeopleOf(record))
            {
                if (person.GetBool("inn_respawning", false)) continue;
                if (person.GetInt("inn_role", 0) == (int)SettlerRole.Follower) continue;
                if (person.GetLong("inn_crew_voyage", 0L) != 0L) continue;
                if (person.GetZDOID("inn_caravan_of") != ZDOID.None) continue;
                if (person.GetLong("inn_road_crew", 0L) != 0L) continue;
                if (person.GetInt("inn_away_kind", 0) != 0) continue;
                home.Add(person);
            }
            return home;
        }

        // One reckoning of [from, now]: hold the stone when nobody is near, work
        // the daylight in it and eat the meals it held.
        private static void Pass(FrithstoneRegistry.Record record, Book book, double from, double now, double day, List<string> said, bool eat = true)
        {
            // Order matters: hold the ZDOs, work with the Fed share from the previous pass, then
            // eat, which sets the Fed share for the next pass. said is null from Tick, so the
            // notes only cost anything when a test passes a list.
            ZDO zdo = ZDOMan.instance.GetZDO(record.Id);
            // Outposts are skipped entirely. No report is written and the book is left as Tick set
            // it.
            if (zdo == null || !zdo.IsValid() || Utangard.Is(zdo)) { said?.Add("not a town (an outpost keeps its own clock)"); return; }
            List<ZDO> chests = Innangard.Trade.RemoteDock.ChestsOf(record);
            if (chests.Count == 0) { said?.Add("no trade chest: it stays as it was left"); return; }
            List<ZDO> home = AtHome(record);
            if (home.Count == 0) { said?.Add("nobody at home"); return; }

            // Ownership is only seized when nobody is near. From the test commands with a player
            // close by, Pass works on whatever this server already owns.
            bool far = !PlayerNear(record);
            if (far)
            {
                if (!Hold(zdo)) { said?.Add("its stone could not be held"); return; }
                foreach (ZDO chest in chests) Hold(chest);
                foreach (ZDO box in UtangardRations.StoreChests(record)) Hold(box);
            }

            // After a visit the report starts empty. Otherwise the stored report is extended, so
            // consecutive reckonings of one absence add up.
            Report report = book.Visited ? new Report() : ReadReport(zdo);
            book.Visited = false;
            // Since is set only on the first pass of an absence and then kept.
            if (report.Since <= 0) report.Since = (long)from;
            // Full describes only the latest pass, so it is cleared before Work may set it again.
            report.Full = false;

            double daylight = DaylightBetween(from, now, day);
            double rate = Rate;
            // Worked seconds are daylight × rate × fed. For example, 900 s of daylight at rate 0.5
            // with half the meals eaten last time gives 225 s.
            if (daylight > 0 && rate > 0 && book.Fed > 0) Work(record, zdo, home, book, report, daylight * rate * book.Fed, far, said);
            else said?.Add($"no work: {daylight:0}s of daylight, fed {book.Fed:0.00}");

            // StandInMiner passes eat = false, so a test run takes no food.
            int mealsDue = eat ? MealsBetween(from, now, day) : 0;
            if (mealsDue > 0)
            {
                int due = home.Count * mealsDue;
                int got = Eat(record, zdo, due);
                // The share of portions eaten becomes the work multiplier of the next pass. For 3
                // people and 2 mealtimes, 6 are due; if 4 are eaten, Fed is 0.67 and 2 are added
                // to Missed.
                book.Fed = due <= 0 ? 1 : got / (double)due;
                report.Meals += got;
                report.Missed += due - got;
                said?.Add($"{mealsDue} meal(s): {got} of {due} eaten");
            }

            // The report is only rewritten when its text changed, so an idle pass does not dirty
            // the stone's ZDO.
            report.Until = (long)now;
            string text = Text(report);
            if (zdo.GetString(ReportKey, string.Empty) != text) zdo.Set(ReportKey, text);
            if (Diagnostics.Enabled)
                Diagnostics.Log($"Innangard[away]: {record.Name}, {(now - from) / day * 24:0.0}h ({daylight:0}s of daylight), "
                    + $"{home.Count} at home, fed {book.Fed:0.00}; since {report.Since}: made {Innangard.Trade.TradeGoods.Write(report.Made)}, "
                    + $"{report.Meals} meal(s) eaten, {report.Missed} short" + (report.Full ? ", trade chest full" : string.Empty));
        }

        // Half of every day is daylight.
        private static double DaylightInADay => 0.5 * AwayYield.DayLength;

        /// <summary>
        /// One producing settler for this pass: its ZDO, its role and its pace per item.
        /// </summary>
        private sealed class Hand
        {
            internal ZDO Person;
            internal SettlerRole Role;
            /// <summary>
            /// Items per second of daylight at full pace, keyed by prefab name.
            /// </summary>
            internal readonly Dictionary<string, double> Pace = new Dictionary<string, double>(StringComparer.Ordinal);
        }

        // The hands that work while away, each with what it makes per second of
        // daylight: a miner by the land around the stone, the others by what they
        // were last seen making. Those not seen long enough at their trade are
        // counted as unseen.
        private static List<Hand> Hands(FrithstoneRegistry.Record record, List<ZDO> home, out int unseen)
        {
            // Miner pace comes from AwayOre's day's yield for the land around the stone, spread
            // over a day's daylight. Other roles use their latest watched record, as items made
            // divided by seconds watched.
            var hands = new List<Hand>();
            double leastViews = AwayYield.LeastSeen, fullDay = DaylightInADay;
            unseen = 0;
            foreach (ZDO person in home)
            {
                SettlerRole role = (SettlerRole)person.GetInt("inn_role", 0);
                // Roles that do not produce are skipped without being counted as unseen.
                if (!AwayYield.Produces(role)) continue;

                var hand = new Hand { Person = person, Role = role };
                if (role == SettlerRole.Miner)
                {
                    // A miner whose ore day comes back empty is dropped. It is not counted as
                    // unseen.
                    Dictionary<string, double> day = AwayOre.DayOf(record.Position, person, out string _);
                    foreach (KeyValuePair<string, double> hit in day) hand.Pace[hit.Key] = hit.Value / fullDay;
                    if (hand.Pace.Count > 0) hands.Add(hand);
                    continue;
                }

                AwayYield.Record seen = AwayYield.Latest(person);
                // Unseen covers three cases: no record, a record for another role, or fewer
                // watched seconds than AwayYield.LeastSeen.
                if (seen == null || seen.Role != role || seen.Seconds < leastViews) { unseen++; continue; }
                foreach (KeyValuePair<string, double> line in seen.Items)
                    if (line.Value > 0) hand.Pace[line.Key] = line.Value / seen.Seconds;
                if (hand.Pace.Count > 0) hands.Add(hand);
            }
            return hands;
        }

        /// <summary>
        /// Turns the worked seconds into goods: gathered items go into trade chests up to their
        /// targets, cooked dishes consume raw food, and Learn then grants practice for the part of
        /// the work that was not stopped.
        /// </summary>
        private static void Work(FrithstoneRegistry.Record record, ZDO stone, List<ZDO> home, Book book, Report report, double seconds, bool far, List<string> said)
        {
            var hands = Hands(record, home, out int unseen);
            report.Unseen = unseen;

            // Sum what every hand makes over the seconds worked; the fractions
            // are carried per item to the next reckoning (Whole).
            var worked = new Dictionary<string, double>(StringComparer.Ordinal);
            // Cooks' output is kept apart. Their carries and stop keys are prefixed "cook:", so
            // they never mix with the same prefab gathered by another hand.
            var cooked = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (Hand hand in hands)
            {
                var sink = hand.Role == SettlerRole.Cook ? cooked : worked;
                foreach (KeyValuePair<string, double> due in hand.Pace)
                {
                    sink.TryGetValue(due.Key, out double has);
                    // Adds each pace times the seconds worked: 0.1 per second over 225 s adds
                    // 22.5.
                    sink[due.Key] = has + due.Value * seconds;
                }
            }

            // Keys (with the "cook:" prefix for dishes) whose output was refused, capped to
            // nothing, or left over for lack of room. Learn gives no practice for these lines.
            var stopped = new HashSet<string>(StringComparer.Ordinal);

            // Where the settlement's targets stand on this stone.
            var targetOf = new Dictionary<string, int>(StringComparer.Ordinal);
            // Only a positive target caps an item later. Items that have no target or a zero
            // target are unlimited.
            foreach (KeyValuePair<string, int> target in SettlementLedger.TargetsOf(stone)) targetOf[target.Key] = target.Value;
            Innangard.Trade.NetNeeds.Snap needStone = Innangard.Trade.NetNeeds.Read(stone);
            // Shared-good counts of what the trade chests offer, which HeldNow adds to the stone's
            // snapshot.
            Dictionary<string, int> dockShared = Innangard.Trade.NetNeeds.SharedCounts(Innangard.Trade.RemoteDock.Offer(record, true));

            // --- gathered --------------------------------------------------------
            // Whole items go to the trade chest, no more than the target still lacks.
            var put = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, double> item in worked)
            {
                // Whole runs first, so the fraction is carried even for goods that are not trade
                // goods. Being capped by a target or filling the chest drops the carry instead.
                int due = Whole(book, item.Key, item.Value);
                string shared = Innangard.Trade.NetNeeds.SharedOf(item.Key);
                if (shared == null) { stopped.Add(item.Key); continue; } // not a trade good
                if (due <= 0) continue;
                if (targetOf.TryGetValue(shared, out int target) && target > 0)
                {
                    // For example, with a target of 50, 45 held and 8 due, only 5 are put.
                    due = Math.Min(due, target - HeldNow(needStone, dockShared, shared));
                    if (due <= 0) { book.Carry.Remove(item.Key); stopped.Add(item.Key); continue; }
                }
                put[item.Key] = due;
            }
            if (put.Count > 0)
            {
                // Put returns what did not fit, per prefab. Only the part that fitted counts as
                // made.
                Dictionary<string, int> left = Innangard.Trade.RemoteDock.Put(record, put, true);
                foreach (KeyValuePair<string, int> item in put)
                {
                    left.TryGetValue(item.Key, out int over);
                    Count(report.Made, item.Key, item.Value - over);
                    // A chest that overflows marks the report full and stops that item, so its
                    // unplaced fraction is not carried on.
                    if (over > 0) { report.Full = true; book.Carry.Remove(item.Key); stopped.Add(item.Key); }
                }
                said?.Add("gathered " + Innangard.Trade.TradeGoods.Write(put)
                    + (left.Count > 0 ? "; no room for " + Innangard.Trade.TradeGoods.Write(left) : string.Empty));
            }

            // --- cooked ----------------------------------------------------------
            // A dish is cooked from its raw food, taken from wherever the
            // settlement holds it; what the trade chest has no room for goes
            // into the stone's incoming crate.
            int cap = InnConfig.MaxCookedStock != null ? InnConfig.MaxCookedStock.Value : 0;
            foreach (KeyValuePair<string, double> item in cooked)
            {
                string carryKey = "cook:" + item.Key;
                int due = Whole(book, carryKey, item.Value);
                string source = RawFor(item.Key);
                string shared = Innangard.Trade.NetNeeds.SharedOf(item.Key);
                if (source == null || shared == null) { stopped.Add(carryKey); continue; } // no raw food known, or not a trade good
                if (due <= 0) continue;
                // The dish's own positive target caps it, otherwise the global cap does, and 0
                // means no cap. With no target, a cap of 20, 18 held and 5 due, 2 are cooked.
                int refuse = targetOf.TryGetValue(shared, out int t) && t > 0 ? t : cap;
                if (refuse > 0) due = Math.Min(due, refuse - HeldEverywhere(record, stone, item.Key));
                if (due <= 0) { book.Carry.Remove(carryKey); stopped.Add(carryKey); continue; }

                // One raw item makes one dish, so the dishes made equal the raw items actually
                // taken, which may be fewer than due.
                int taken = TakeEverywhere(record, stone, source, due);
                if (taken <= 0) { book.Carry.Remove(carryKey); stopped.Add(carryKey); continue; }

                var made = new Dictionary<string, int> { { item.Key, taken } };
                // Dishes that do not fit are appended to the stone's incoming-crate string with
                // ';'. All taken dishes are still counted as made.
                Dictionary<string, int> over = Innangard.Trade.RemoteDock.Put(record, made, true);
                if (over.Count > 0)
                {
                    string incoming = stone.GetString("inn_settlement_incoming", string.Empty);
                    string extra = Innangard.Trade.TradeGoods.Write(over);
                    stone.Set("inn_settlement_incoming", string.IsNullOrEmpty(incoming) ? extra : incoming + ";" + extra);
                    report.Full = true;
                }
                Count(report.Made, item.Key, taken);
                said?.Add($"cooked {taken} {item.Key} from {source}");
            }
            Learn(hands, stopped, seconds, far, said);
        }

        // Every hand practises its trade for the share of its work that was not
        // stopped; a hand is only written when it is held by this server.
        private static void Learn(List<Hand> hands, HashSet<string> stopped, double seconds, bool far, List<string> said)
        {
            // Practice is 120 × seconds ÷ a day's daylight × the unstopped share of the pace. With
            // 225 s of a 900 s daylight day and half the pace stopped, that is 120 × 0.25 × 0.5 =
            // 15.
            double fullDay = DaylightInADay;
            if (fullDay <= 0 || seconds <= 0) return;
            foreach (Hand hand in hands)
            {
                double all = 0, working = 0;
                foreach (KeyValuePair<string, double> line in hand.Pace)
                {
                    all += line.Value;
                    if (!stopped.Contains(hand.Role == SettlerRole.Cook ? "cook:" + line.Key : line.Key)) working += line.Value;
                }
                float practice = all > 0 ? (float)(DayOfPractice * seconds / fullDay * working / all) : 0f;
                if (practice <= 0f) continue;
                // A settler's ZDO is only written when this server already owns it, or when nobody
                // is near and it can be held.
                if (!hand.Person.IsOwner() && !(far && Hold(hand.Person))) continue;

                int before = SettlerSkills.Level(hand.Person, hand.Role);
                bool raised = SettlerSkills.GainUnseen(hand.Person, hand.Role, practice, out int level);
                // A raised level is also recorded in the settler's saga with its old and new
                // level.
                if (raised) SettlerSaga.NoteSkillOn(hand.Person, SettlerSaga.SkillId(hand.Role), before, level);
                string name = hand.Person.GetString("inn_name", "?");
                said?.Add($"{name} ({hand.Role}) practised {practice:0.0}" + (raised ? $", now level {level}" : string.Empty));
                if (raised) Diagnostics.Log($"Innangard[away]: {name} reached {hand.Role} level {level} working unseen");
            }
        }

        // Whole items due, with the fraction carried to the next reckoning.
        private static int Whole(Book book, string key, double due)
        {
            // Adds the carried fraction and keeps the new remainder. With 0.4 carried and 2.7 due,
            // 3 whole items come out and 0.1 is carried.
            book.Carry.TryGetValue(key, out double carried);
            double total = due + carried;
            int whole = (int)Math.Floor(total);
            book.Carry[key] = total - whole;
            return whole;
        }

        private static void Count(Dictionary<string, int> into, string key, int amount)
        {
            // Zero or negative amounts leave the tally untouched, so no empty entries appear in
            // Made.
            if (amount <= 0) return;
            into.TryGetValue(key, out int has);
            into[key] = has + amount;
        }

        // What the settlement holds of a shared good now: its stock on the stone
        // plus its trade chests, less what the dock has already counted.
        private static int HeldNow(Innangard.Trade.NetNeeds.Snap snap, Dictionary<string, int> dockShared, string shared)
        {
            // Without a snapshot on the stone, only the chest count is known. Otherwise the count
            // is stock plus chests, less what the snapshot already counted from the dock: held 10,
            // docked 7, counted 4 gives 13.
            dockShared.TryGetValue(shared, out int docked);
            if (!snap.Exists) return docked;
            snap.HeldItem.TryGetValue(shared, out int held);
            snap.DockItem.TryGetValue(shared, out int counted);
            return Math.Max(0, held + docked - counted);
        }

        // The raw food a dish is cooked from, as the cooking stations convert it.
        // The table is rebuilt whenever the number of prefabs changes.
        private static string RawFor(string dish)
        {
            // Rebuilt only when the prefab count changes, so a lookup normally costs one
            // dictionary read.
            if (_cookedFromBuilt != ZNetScene.instance.m_prefabs.Count)
            {
                _cookedFromBuilt = ZNetScene.instance.m_prefabs.Count;
                CookedFrom.Clear();
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    CookingStation station = prefab != null ? prefab.GetComponent<CookingStation>() : null;
                    if (station?.m_conversion == null) continue;
                    foreach (CookingStation.ItemConversion conversion in station.m_conversion)
                    {
                        if (conversion?.m_from == null || conversion.m_to == null) continue;
                        string cookedName = conversion.m_to.gameObject.name;
                        // When several stations cook the same dish, the first conversion found
                        // wins.
                        if (!CookedFrom.ContainsKey(cookedName)) CookedFrom[cookedName] = conversion.m_from.gameObject.name;
                    }
                }
            }
            return CookedFrom.TryGetValue(dish, out string raw) ? raw : null;
        }

        // What the settlement holds of a prefab: its stores, its incoming crate
        // and its trade chests.
        private static int HeldEverywhere(FrithstoneRegistry.Record record, ZDO stone, string prefab)
        {
            // Counts by exact prefab name across the stores, the incoming crate string and what
            // the trade chests offer.
            int held = UtangardRations.GoodsInStores(record, prefab);
            Innangard.Trade.TradeGoods.Read(stone.GetString("inn_settlement_incoming", string.Empty)).TryGetValue(prefab, out int incoming);
            Innangard.Trade.RemoteDock.Offer(record, true).TryGetValue(prefab, out int fetched);
            return held + incoming + fetched;
        }

        // Take up to wanted of a prefab: the stores first, then the incoming
        // crate, then the trade chests. Returns how many were taken.
        private static int TakeEverywhere(FrithstoneRegistry.Record record, ZDO stone, string prefab, int wanted)
        {
            // Takes from three places in order until wanted is reached; the stores come first,
            // then the incoming crate, then the trade chests.
            int taken = 0;
            Dictionary<string, int> fromStores = UtangardRations.TakeGoodsFromStores(record, new Dictionary<string, int> { { prefab, wanted } });
            if (fromStores.Count > 0)
            {
                taken += Innangard.Trade.TradeGoods.Total(fromStores);
                // Items taken from the stores are subtracted from the stone's held tally so the
                // NetNeeds snapshot stays in step.
                Innangard.Trade.NetNeeds.AdjustHeld(stone, fromStores, -1);
            }
            if (taken < wanted)
            {
                Dictionary<string, int> incoming = Innangard.Trade.TradeGoods.Read(stone.GetString("inn_settlement_incoming", string.Empty));
                if (incoming.TryGetValue(prefab, out int there) && there > 0)
                {
                    int take = Math.Min(there, wanted - taken);
                    incoming[prefab] = there - take;
                    // The crate string is rewritten with the reduced count for this prefab.
                    stone.Set("inn_settlement_incoming", Innangard.Trade.TradeGoods.Write(incoming));
                    taken += take;
                }
            }
            if (taken < wanted)
                taken += Innangard.Trade.TradeGoods.Total(Innangard.Trade.RemoteDock.Take(record, new Dictionary<string, int> { { prefab, wanted - taken } }, true, true));
            return taken;
        }

        // Eat up to wanted portions of food: the stores first, then the incoming
        // crate, then the trade chests. Returns how many were eaten.
        private static int Eat(FrithstoneRegistry.Record record, ZDO stone, int wanted)
        {
            // Every food portion counts as one meal, whatever the food. The same three places are
            // drained in the same order as TakeEverywhere.
            int eaten = 0;
            Dictionary<string, int> fromStores = UtangardRations.TakeFromStores(record, wanted, 0, false, null);
            if (fromStores.Count > 0)
            {
                eaten += Innangard.Trade.TradeGoods.Total(fromStores);
                Innangard.Trade.NetNeeds.AdjustHeld(stone, fromStores, -1);
            }
            if (eaten < wanted)
            {
                Dictionary<string, int> incoming = Innangard.Trade.TradeGoods.Read(stone.GetString("inn_settlement_incoming", string.Empty));
                bool changed = false;
                // The keys are copied because the loop writes counts back into the same
                // dictionary.
                foreach (string prefab in new List<string>(incoming.Keys))
                {
                    if (eaten >= wanted) break;
                    if (incoming[prefab] > 0 && Utangard.IsFood(prefab))
                    {
                        int take = Math.Min(incoming[prefab], wanted - eaten);
                        incoming[prefab] -= take;
                        eaten += take;
                        changed = true;
                    }
                }
                if (changed) stone.Set("inn_settlement_incoming", Innangard.Trade.TradeGoods.Write(incoming));
            }
            if (eaten < wanted)
            {
                var ask = new Dictionary<string, int>();
                int left = wanted - eaten;
                // Builds one request from the food the chests offer, in the offer's order, until
                // the shortfall is covered.
                foreach (KeyValuePair<string, int> offer in Innangard.Trade.RemoteDock.Offer(record, true))
                {
                    if (left <= 0) break;
                    if (!Utangard.IsFood(offer.Key)) continue;
                    int take = Math.Min(left, offer.Value);
                    ask[offer.Key] = take;
                    left -= take;
                }
                if (ask.Count > 0) eaten += Innangard.Trade.TradeGoods.Total(Innangard.Trade.RemoteDock.Take(record, ask, true, true));
            }
            // Capped so the result never exceeds wanted, even if a take returned more.
            return Math.Min(eaten, wanted);
        }

        // Seconds of daylight in [from, to]: each day is light from its first
        // quarter to its third.
        internal static double DaylightBetween(double from, double to, double day)
        {
            // Walks each day that overlaps the span and adds its overlap with the
            // quarter-to-three-quarters window. With a 1000 s day from 900 to 2400, day 0 adds
            // nothing, day 1 adds 500 (1250–1750) and day 2 adds 150 (2250–2400), giving 650.
            double light = 0;
            if (to <= from || day <= 0) return light;
            for (double n = Math.Floor(from / day); n * day < to; n++)
            {
                double dawn = (n + 0.25) * day;
                double dusk = (n + 0.75) * day;
                light += Math.Max(0, Math.Min(to, dusk) - Math.Max(from, dawn));
            }
            return light;
        }

        // Mealtimes in [from, to]: one at a quarter of each day, one at three quarters.
        internal static int MealsBetween(double from, double to, double day)
        {
            if (to <= from || day <= 0) return 0;
            int meals = 0;
            foreach (double at in new[] { 0.25, 0.75 })
                meals += (int)(Math.Floor((to - at * day) / day) - Math.Floor((from - at * day) / day));
            return Math.Max(0, meals);
        }

        /// <summary>
        /// Seven fields joined by '|' in a fixed order that ReadReport depends on. Made is written
        /// with TradeGoods.Write.
        /// </summary>
        private static string Text(Report report)
        {
            return string.Join("|", new[]
            {
                report.Since.ToString(CultureInfo.InvariantCulture),
                report.Until.ToString(CultureInfo.InvariantCulture),
                report.Meals.ToString(CultureInfo.InvariantCulture),
                report.Missed.ToString(CultureInfo.InvariantCulture),
                report.Full ? "1" : "0",
                report.Unseen.ToString(CultureInfo.InvariantCulture),
                Innangard.Trade.TradeGoods.Write(report.Made),
            });
        }

        internal static Report ReadReport(ZDO stone)
        {
            var report = new Report();
            // An empty or missing report splits into one part and so comes back as an empty
            // Report.
            string[] parts = (stone != null && stone.IsValid() ? stone.GetString(ReportKey, string.Empty) : string.Empty).Split('|');
            // If any count fails to parse, or the field count is not seven, the whole report is
            // discarded. Full is only compared with "1" and Made is read as is.
            if (parts.Length != 7
                || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out report.Since)
                || !long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out report.Until)
                || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out report.Meals)
                || !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out report.Missed)
                || !int.TryParse(parts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out report.Unseen))
                return new Report();
            report.Full = parts[4] == "1";
            foreach (KeyValuePair<string, int> line in Innangard.Trade.TradeGoods.Read(parts[6])) report.Made[line.Key] = line.Value;
            return report;
        }

        // The line the panel shows for a stone, cached for two seconds.
        internal static string Note(ZDO stone)
        {
            // With the switch off, or without a network or localization, nothing is shown.
            if (!AwayYield.On || stone == null || !stone.IsValid() || ZNet.instance == null || Localization.instance == null) return string.Empty;
            // Uses unscaled time, so the two-second cache holds even when game time is slowed or
            // paused.
            if (_noteFor == stone.m_uid && Time.unscaledTime - _noteAt < 2f) return _note;
            _noteFor = stone.m_uid;
            _noteAt = Time.unscaledTime;
            _note = NoteNow(stone);
            return _note;
        }

        private static string NoteNow(ZDO stone)
        {
            Report report = ReadReport(stone);
            // A report fades one game day after its Until, and one without an Until never shows.
            if (report.Until <= 0 || ZNet.instance.GetTimeSeconds() - report.Until > NoteDays * AwayYield.DayLength) return string.Empty;
            // A report in which nothing happened shows nothing.
            if (report.Made.Count == 0 && report.Meals == 0 && report.Missed == 0 && !report.Full && report.Unseen == 0) return string.Empty;

            var parts = new List<string>();
            if (report.Made.Count > 0)
            {
                var made = new List<string>();
                // Only the four largest counts are listed. An ellipsis stands for the rest.
                foreach (KeyValuePair<string, int> line in report.Made.OrderByDescending(pair => pair.Value).Take(4))
                {
                    string shared = Innangard.Trade.NetNeeds.SharedOf(line.Key);
                    // Names are localized by their shared trade-good name when one exists, else by
                    // the prefab name.
                    made.Add(line.Value.ToString(CultureInfo.InvariantCulture) + " " + Localization.instance.Localize(shared ?? line.Key));
                }
                if (report.Made.Count > 4) made.Add("…");
                parts.Add(string.Join(", ", made));
            }
            else parts.Add(Localization.instance.Localize("$inn_away_nothing"));

            if (report.Meals > 0) parts.Add(string.Format(Localization.instance.Localize("$inn_away_ate"), report.Meals));
            if (report.Missed > 0) parts.Add(string.Format(Localization.instance.Localize("$inn_away_short"), report.Missed));
            if (report.Full) parts.Add(Localization.instance.Localize("$inn_away_full"));
            if (report.Unseen > 0) parts.Add(string.Format(Localization.instance.Localize("$inn_away_unseen"), report.Unseen));
            return Localization.instance.Localize("$inn_away_head") + " " + string.Join(" · ", parts);
        }

        /// <summary>
        /// A stone counts as living while away only with the switch on and a trade chest somewhere
        /// for it.
        /// </summary>
        internal static bool Lives(ZDOID stone)
        {
            return AwayYield.On && Innangard.Trade.TradeChest.Somewhere(stone);
        }

        // A readable account of how a settlement stands for the far reckoning.
        internal static List<string> Describe(FrithstoneRegistry.Record record)
        {
            // Read-only diagnostics. It reads the book without creating one, so a stone Tick never
            // saw shows "not looked at yet".
            var lines = new List<string>();
            ZDO stone = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(record.Id) : null;
            if (stone == null || ZNet.instance == null || ZNetScene.instance == null)
            {
                lines.Add("no such settlement here");
                return lines;
            }

            double fullDay = DaylightInADay;
            Books.TryGetValue(record.Id, out Book book);
            lines.Add(string.Format("{0}: switch {1}, rate {2:0.00}, ", record.Name, AwayYield.On ? "on" : "off", Rate)
                + (ZNet.instance.IsServer() ? "this is the server" : "NOT the server (nothing is reckoned here)")
                + ", " + (PlayerNear(record) ? "a player is near (frozen clock)" : "nobody near")
                + ", " + string.Format("{0} trade chest(s), {1} store chest(s)", Innangard.Trade.RemoteDock.ChestsOf(record).Count, UtangardRations.StoreChests(record).Count)
                + (book != null ? string.Format(", fed {0:0.00}, last reckoned {1:0}s ago", book.Fed, ZNet.instance.GetTimeSeconds() - book.At) : ", not looked at yet"));

            List<ZDO> home = AtHome(record);
            lines.Add(string.Format("  {0} at home of {1}", home.Count, Utangard.PeopleOf(record).Count));
            lines.Add("  " + AwayOre.Describe(record.Position));

            // Samples a hypothetical miner at pick tiers 0 and 2, passing 1.0 and 1.2 respectively
            // as AwayOre's multiplier argument.
            foreach (int tier in new[] { 0, 2 })
            {
                var ore = new List<string>();
                foreach (KeyValuePair<string, double> line in AwayOre.DayWith(record.Position, tier, SettlerFlags.All, 1d + 0.1 * tier, out string _))
                    ore.Add(string.Format("{0} {1:0.0}", line.Key, line.Value));
                lines.Add(string.Format("  a new miner with a tier {0} pick, a day at full pace: {1}", tier, ore.Count > 0 ? string.Join(", ", ore) : "nothing"));
            }

            var picks = new List<string>();
            foreach (ZDO person in home)
            {
                // A negative tier means no pick, and such settlers are left out of the list.
                int tier = UtangardCrew.PickTier(person);
                if (tier >= 0) picks.Add(string.Format("{0} ({1}) tier {2}", person.GetString("inn_name", "?"), (SettlerRole)person.GetInt("inn_role", 0), tier));
            }
            lines.Add("  pickaxes at home: " + (picks.Count > 0 ? string.Join(", ", picks) : "none"));

            foreach (ZDO person in home)
            {
                SettlerRole role = (SettlerRole)person.GetInt("inn_role", 0);
                if (!AwayYield.Produces(role)) continue;
                string who = person.GetString("inn_name", "?")
                    + string.Format(" ({0}, level {1}, ", role, SettlerSkills.Level(person, role))
                    + string.Format("{0:0.0} practice)", person.GetFloat(SettlerSkills.Key(role), 0f));

                if (role == SettlerRole.Miner)
                {
                    var ore = new List<string>();
                    string why;
                    foreach (KeyValuePair<string, double> line in AwayOre.DayOf(record.Position, person, out why).OrderByDescending(pair => pair.Value))
                        ore.Add(string.Format("{0} {1:0.0}", line.Key, line.Value));
                    lines.Add(string.Format("  {0}: pick tier {1}; by the land, a day at full pace: ", who, UtangardCrew.PickTier(person))
                        + (ore.Count > 0 ? string.Join(", ", ore) : "nothing - " + why));
                    continue;
                }

                AwayYield.Record seen = AwayYield.Latest(person);
                if (seen == null || seen.Role != role)
                {
                    lines.Add("  " + who + ": never seen at this trade");
                    continue;
                }
                var made = new List<string>();
                foreach (KeyValuePair<string, double> line in seen.Items.OrderByDescending(pair => pair.Value))
                    made.Add(string.Format("{0} {1:0.0}", line.Key, seen.Seconds > 0 ? line.Value / seen.Seconds * fullDay : 0d));
                lines.Add(string.Format("  {0}: seen {1:0}s of daylight", who, seen.Seconds)
                    + (seen.Seconds < AwayYield.LeastSeen ? string.Format(" (needs {0:0}s before it counts)", AwayYield.LeastSeen) : string.Empty)
                    + "; a day at full pace: " + (made.Count > 0 ? string.Join(", ", made) : "nothing"));
            }

            Report report = ReadReport(stone);
            lines.Add(report.Until > 0
                ? string.Format("  report: since {0} until {1}: made {2}; {3} meal(s) eaten, ", report.Since, report.Until, Innangard.Trade.TradeGoods.Write(report.Made), report.Meals)
                    + string.Format("{0} short; full={1}; unseen={2}", report.Missed, report.Full, report.Unseen)
                : "  report: none yet");
            // Goes through Note, so the panel text may be the cached one from the last two
            // seconds.
            string note = Note(stone);
            lines.Add("  panel: " + (note.Length > 0 ? note : "(nothing shown)"));
            return lines;
        }

        // A test: somebody at home stands in as a miner (lent an antler pick if
        // it has none) for the given hours, without eating; its role, items and
        // miner practice are put back afterwards.
        internal static List<string> StandInMiner(FrithstoneRegistry.Record record, double hours)
        {
            // Runs a real Pass over the given hours with a temporarily re-roled settler. Goods it
            // gathers, food taken and carries in the book are kept; only the settler's role, items
            // and miner practice are restored.
            var lines = new List<string>();
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null || ObjectDB.instance == null)
            {
                lines.Add("only the server reckons a far settlement");
                return lines;
            }

            List<ZDO> home = AtHome(record);
            // Prefers someone whose role does not produce, else anyone at home.
            ZDO stand = home.FirstOrDefault(one => !AwayYield.Produces((SettlerRole)one.GetInt("inn_role", 0))) ?? home.FirstOrDefault();
            if (stand == null)
            {
                lines.Add("nobody at home");
                return lines;
            }

            string name = stand.GetString("inn_name", "?");
            bool far = !PlayerNear(record);
            // A settler this server does not own can only be borrowed when nobody is near and it
            // can be held.
            if (!stand.IsOwner() && (!far || !Hold(stand)))
            {
                lines.Add(name + "'s record could not be held");
                return lines;
            }

            if (_world != ZDOMan.instance) { _world = ZDOMan.instance; Books.Clear(); }
            double now = ZNet.instance.GetTimeSeconds();
            double day = AwayYield.DayLength;
            Book book;
            if (!Books.TryGetValue(record.Id, out book)) Books[record.Id] = book = new Book { At = now };

            int role = stand.GetInt("inn_role", 0);
            // Role, raw inventory bytes and miner practice are saved before anything changes so
            // the finally block can restore them.
            byte[] items = stand.GetByteArray(ZDOVars.s_items, null);
            string practiceKey = SettlerSkills.Key(SettlerRole.Miner);
            float practice = stand.GetFloat(practiceKey, 0f);
            bool lent = false;
            try
            {
                if (UtangardCrew.PickTier(stand) < 0)
                {
                    // The saved inventory is loaded into a 12×12 scratch inventory, the pick is
                    // added, and the result is written back as the settler's items.
                    var inventory = new Inventory("settler", null, 12, 12);
                    if (items != null && items.Length != 0) inventory.Load(new ZPackage(items));
                    GameObject pick = ObjectDB.instance.GetItemPrefab("PickaxeAntler");
                    if (pick == null || !inventory.AddItem(pick, 1))
                    {
                        lines.Add("no antler pickaxe could be lent to " + name);
                        return lines;
                    }
                    var package = new ZPackage();
                    inventory.Save(package);
                    stand.Set(ZDOVars.s_items, package.GetArray());
                    lent = true;
                }
                stand.Set("inn_role", 4); // the miner's role

                var ore = new List<string>();
                string why;
                foreach (KeyValuePair<string, double> line in AwayOre.DayOf(record.Position, stand, out why))
                    ore.Add(string.Format("{0} {1:0.0}", line.Key, line.Value));

                // Six hours of an 1800 s day goes back 450 s.
                double from = now - Math.Max(0d, hours) * day / 24d;
                lines.Add(string.Format("{0} ({1}) stands in as a miner at {2}", name, (SettlerRole)role, record.Name)
                    + (lent ? " with a lent antler pick" : " with its own pick")
                    + string.Format(": pick tier {0}, level {1}, ", UtangardCrew.PickTier(stand), SettlerSkills.Level(stand, SettlerRole.Miner))
                    + "a day at full pace: " + (ore.Count > 0 ? string.Join(", ", ore) : "nothing - " + why) + "; "
                    + string.Format("{0:0.#}h = {1:0}s of daylight at rate {2:0.00}, {3}", hours, DaylightBetween(from, now, day), Rate, far ? "nobody near" : "a player near"));
                // Uses the stone's real book, so Fed and carries change, but At is left as Tick
                // set it.
                Pass(record, book, from, now, day, lines, false);
                lines.Add(string.Format("{0}'s miner practice {1:0.0} -> {2:0.0}", name, practice, stand.GetFloat(practiceKey, 0f)));
            }
            finally
            {
                // Runs even on the early return when no pick could be lent. Items are only
                // restored when a pick was lent, and a missing original becomes an empty array.
                stand.Set("inn_role", role);
                if (lent) stand.Set(ZDOVars.s_items, items ?? new byte[0]);
                stand.Set(practiceKey, practice);
            }
            lines.Add(string.Format("{0} put back: {1}, pick tier {2}, ", name, (SettlerRole)stand.GetInt("inn_role", 0), UtangardCrew.PickTier(stand))
                + string.Format("miner practice {0:0.0}", stand.GetFloat(practiceKey, 0f)));
            return lines;
        }

        // A test: reckon the last given hours of a settlement right now.
        internal static List<string> RunNow(FrithstoneRegistry.Record record, double hours)
        {
            // Forces one reckoning of the last hours, with meals, regardless of who is near or how
            // many passes Tick has used.
            var lines = new List<string>();
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null || ObjectDB.instance == null)
            {
                lines.Add("only the server reckons a far settlement");
                return lines;
            }

            if (_world != ZDOMan.instance) { _world = ZDOMan.instance; Books.Clear(); }
            double now = ZNet.instance.GetTimeSeconds();
            double day = AwayYield.DayLength;
            Book book;
            if (!Books.TryGetValue(record.Id, out book)) Books[record.Id] = book = new Book { At = now };

            double from = now - Math.Max(0d, hours) * day / 24d;
            lines.Add(string.Format("{0}: {1:0.#}h up to now - {2:0}s of daylight, ", record.Name, hours, DaylightBetween(from, now, day))
                + string.Format("{0} mealtime(s), fed {1:0.00} going in", MealsBetween(from, now, day), book.Fed));
            Pass(record, book, from, now, day, lines, true);
            // At is set after the pass, so Tick does not reckon the same span again.
            book.At = now;
            return lines;
        }

        /// <summary>
        /// Per-stone state for the far reckoning.
        /// </summary>
        private sealed class Book
        {
            /// <summary>
            /// Game time in seconds that the stone has been reckoned or watched up to.
            /// </summary>
            internal double At;
            /// <summary>
            /// Starts at 1, so the first pass works at full pace before any meal has been counted.
            /// </summary>
            internal double Fed = 1d;
            /// <summary>
            /// Starts true, so the first pass after startup begins a new report instead of
            /// extending the stored one.
            /// </summary>
            internal bool Visited = true;
            internal readonly Dictionary<string, double> Carry = new Dictionary<string, double>(StringComparer.Ordinal);
        }

        /// <summary>
        /// The account written on the stone for one absence. Since and Until are whole game
        /// seconds, Made counts by prefab name, and Unseen is the latest pass's count of hands
        /// without a usable record.
        /// </summary>
        internal sealed class Report
        {
            internal long Since;
            internal long Until;
            internal int Meals;
            internal int Missed;
            internal bool Full;
            internal int Unseen;
            internal readonly Dictionary<string, int> Made = new Dictionary<string, int>(StringComparer.Ordinal);
        }
    }
}
