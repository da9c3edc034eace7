using System;
using System.Collections.Generic;
using System.Linq;
using Innangard.Trade;
using UnityEngine;

namespace Innangard
{
    /// <summary>An outpost's crews: the roles its biome wants, the crews called from settlements to fill them, the
    /// food they need, and the frith that breaks when its people stay miserable.</summary>
    internal static class UtangardCrew
    {
        // zdo keys on the frithstone: when its people turned miserable, and whether its owner was warned
        private const string ZdoLowSince = "inn_utangard_low_since";
        private const string ZdoWarned = "inn_utangard_low_warned";

        /// <summary>The mood below which an outpost's people are miserable and its frith starts to break.</summary>
        internal const float LowMood = 25f;

        /// <summary>The mood below which an outpost with no food left is watched as well.</summary>
        internal const float HungryMood = 50f;

        /// <summary>The meals one person needs for a week.</summary>
        internal const int WeekOfMeals = 14;

        /// <summary>One role of an outpost's crew, and how many of it the outpost wants.</summary>
        internal struct Slot
        {
            internal SettlerRole Role;
            internal int Count;
        }

        internal static List<Slot> Template(Utangard.Rule rule)
        {
            // Without a rule the swamp crew is used: one guard, two miners, one forager.
            var biome = rule != null ? rule.Biome : Heightmap.Biome.Swamp;
            // Harsh biomes get two guards. AshLands counts as harsh here but takes the default
            // work roles below.
            var harsh = biome == Heightmap.Biome.Plains || biome == Heightmap.Biome.Mistlands
                        || biome == Heightmap.Biome.AshLands || biome == Heightmap.Biome.DeepNorth;
            var crew = new List<Slot>();
            crew.Add(new Slot { Role = SettlerRole.Guard, Count = harsh ? 2 : 1 });
            switch (biome)
            {
                case Heightmap.Biome.Swamp:
                    crew.Add(new Slot { Role = SettlerRole.Miner, Count = 2 });
                    crew.Add(new Slot { Role = SettlerRole.Forager, Count = 1 });
                    break;
                case Heightmap.Biome.Mountain:
                    crew.Add(new Slot { Role = SettlerRole.Miner, Count = 2 });
                    crew.Add(new Slot { Role = SettlerRole.Hunter, Count = 1 });
                    break;
                case Heightmap.Biome.Plains:
                    crew.Add(new Slot { Role = SettlerRole.Forager, Count = 2 });
                    crew.Add(new Slot { Role = SettlerRole.Miner, Count = 1 });
                    break;
                case Heightmap.Biome.Mistlands:
                    crew.Add(new Slot { Role = SettlerRole.Miner, Count = 2 });
                    crew.Add(new Slot { Role = SettlerRole.Lumberjack, Count = 1 });
                    break;
                case Heightmap.Biome.DeepNorth:
                    crew.Add(new Slot { Role = SettlerRole.Miner, Count = 2 });
                    crew.Add(new Slot { Role = SettlerRole.Lumberjack, Count = 1 });
                    break;
                default:
                    crew.Add(new Slot { Role = SettlerRole.Miner, Count = 2 });
                    crew.Add(new Slot { Role = SettlerRole.Lumberjack, Count = 1 });
                    break;
            }
            return crew;
        }

        /// <summary>The most crews an outpost may keep: its rank, from one to three.</summary>
        internal static int CrewsAllowed(ZDO stone)
        {
            // Rank 0, or a stone without a rank, still allows one crew; ranks above 3 allow no
            // more than three.
            return Mathf.Clamp(UtangardRank.Of(stone), 1, 3);
        }

        /// <summary>An outpost's people, grouped by the settlement that sent them (ZDOID.None for its own).</summary>
        internal static Dictionary<ZDOID, List<ZDO>> Crews(FrithstoneRegistry.Record outpost)
        {
            var crews = new Dictionary<ZDOID, List<ZDO>>();
            if (outpost == null)
            {
                return crews;
            }
            foreach (var p in Utangard.PeopleOf(outpost))
            {
                var from = Utangard.FromOf(p);
                List<ZDO> list;
                if (!crews.TryGetValue(from, out list))
                {
                    crews[from] = list = new List<ZDO>();
                }
                list.Add(p);
            }
            return crews;
        }

        /// <summary>The number of settlements that keep a crew at an outpost.</summary>
        internal static int CrewCount(FrithstoneRegistry.Record outpost)
        {
            // The ZDOID.None group is the outpost's own people, not a crew from a settlement.
            return Crews(outpost).Keys.Count(from => from != ZDOID.None);
        }

        /// <summary>The standing places of one crew, needed less those of it already there.</summary>
        internal static List<Slot> EmptyPlaces(FrithstoneRegistry.Record outpost,
                                               List<ZDO> crew)
        {
            var have = new Dictionary<SettlerRole, int>();
            foreach (var bed in crew)
            {
                var role = (SettlerRole)bed.GetInt("inn_role");
                have[role] = have.TryGetValue(role, out var n) ? n + 1 : 1;
            }
            var needed = new List<Slot>();
            foreach (var slot in Template(Utangard.RuleAt(outpost.Position)))
            {
                // Example: the template wants 2 miners and 3 are there; −1 is dropped. A surplus
                // in one role never makes up for a shortage in another.
                var short_ = slot.Count - (have.TryGetValue(slot.Role, out var n) ? n : 0);
                if (short_ > 0)
                {
                    needed.Add(new Slot { Role = slot.Role, Count = short_ });
                }
            }
            return needed;
        }

        /// <summary>How long an outpost's frith holds once its people are miserable, in seconds: the configured
        /// minutes (30 by default), sped up by the test pace.</summary>
        private static double BreakSeconds
        {
            get
            {
                // Example: 30 minutes at test pace 1 give 1800 s, at pace 10 give 180 s. The floor
                // of 1 means a pace below 1 never slows the clock. Without the config entry, 30
                // minutes are used.
                return 60.0 * (InnConfig.UtangardBreakMinutes != null ? InnConfig.UtangardBreakMinutes.Value : 30f) / Math.Max(1f, Caravan.TestPace);
            }
        }

        /// <summary>The mood of an outpost's people, from their own last mood pulse: their happiness, averaged.
        /// NaN when none of them is about.</summary>
        internal static float Mood(FrithstoneRegistry.Record outpost)
        {
            // People waiting to respawn do not count toward the mood.
            var live = Utangard.PeopleOf(outpost).Where(p => !p.GetBool("inn_respawning")).ToList();
            // NaN when nobody is about. Every comparison with NaN is false, so callers test IsNaN
            // before comparing to LowMood or HungryMood.
            return live.Count == 0
                   ? float.NaN
                   : live.Average(p => SettlerPersistence.Of(p).Happiness);
        }

        /// <summary>Seconds the frith can still last, or less than zero when this stone is not watched.</summary>
        internal static int BreaksIn(ZDO stone)
        {
            // The stored value is UTC ticks; 0 means the stone is not watched, which callers see
            // as -1.
            var since = stone != null ? stone.GetLong(UtangardCrew.ZdoLowSince) : 0L;
            if (since <= 0L)
            {
                return -1;
            }
            var elapsed = (DateTime.UtcNow.Ticks - since) / (double)TimeSpan.TicksPerSecond;
            // The result is clamped at 0 and truncated to whole seconds. Example: 1800 s with
            // 1799.4 s gone gives 0.
            return (int)Math.Max(0, BreakSeconds - elapsed);
        }

        /// <summary>Watches an outpost's mood and breaks its frith when its people stay miserable for the whole
        /// break time: the owner is warned at half time, and at the end the people sent to it go home.
        /// True once the frith broke.</summary>
        internal static bool WatchFrith(FrithstoneRegistry.Record outpost, ZDO stone)
        {
            var mood = Mood(outpost);
            var since = stone.GetLong(ZdoLowSince);
            // watched while its people are miserable, or unhappy with no food left at the stone
            var need = !float.IsNaN(mood) && mood < HungryMood && Utangard.FoodHeld(outpost, stone) == 0;
            // Only outposts holding at least one sent crew are watched; one with just its own
            // people never loses its frith, since breaking it only sends crews home.
            var watched = !float.IsNaN(mood) && (mood < LowMood || need) && CrewCount(outpost) > 0;
            if (float.IsNaN(mood) || !watched)
            {
                // content, or no crew to watch over: a running clock is reset by whoever may take the stone
                if (since != 0 && Ownership.TakeAbandoned(stone))
                {
                    stone.Set(ZdoLowSince, 0L);
                    stone.Set(ZdoWarned, false);
                }
                return false;
            }
            // only the peer that may take the stone runs its clock
            if (!Ownership.TakeAbandoned(stone))
            {
                return false;
            }
            // The first miserable pulse only starts the clock; nothing breaks on that call, even
            // with a break time of zero.
            if (since == 0)
            {
                stone.Set(ZdoLowSince, DateTime.UtcNow.Ticks);
                Diagnostics.Log(
                    $"Innangard[utangard]: {outpost.Name} is miserable (mood {mood:0}); its frith breaks in {BreakSeconds:0}s unless that changes");
                return false;
            }
            var left = BreaksIn(stone);
            // The first half of the break time passes silently. With the default 1800 s, the
            // warning comes once 900 s or less are left.
            if (left > BreakSeconds / 2)
            {
                return false;
            }
            if (left > 0)
            {
                var warned = stone.GetBool(ZdoWarned);
                // ZdoWarned keeps the warning to one message per bout; left / 60 rounds down, and
                // a floor of 1 keeps "0 minutes" from showing in the last minute.
                if (!warned)
                {
                    stone.Set(ZdoWarned, true);
                    SettlementNews.Tell(outpost.OwnerId, MessageHud.MessageType.Center, "$inn_frith_strain",
                                        outpost.Name, Mathf.Max(1, left / 60));
                }
                return false;
            }
            // sentOnly leaves the outpost's own people in place. Both keys are reset, so a new
            // bout needs a fresh clock and WatchFrith returns true only once per break.
            var reason = SendHome(outpost, null, sentOnly: true);
            stone.Set(ZdoLowSince, 0L);
            stone.Set(ZdoWarned, false);
            Utangard.WriteLast(stone, new SettlementNews.Part("$inn_frith_broke", outpost.Name));
            Diagnostics.Log($"Innangard[utangard]: the frith of {outpost.Name} broke (mood {mood:0}); {reason}");
            SettlementNews.Tell(outpost.OwnerId, MessageHud.MessageType.Center, "$inn_frith_broke", outpost.Name);
            return true;
        }

        /// <summary>What stands in the way of calling people from a settlement to this outpost: the hall's
        /// requirements, and a way a person can walk all the way. Null when nothing does.</summary>
        private static string Blocker(FrithstoneRegistry.Record here, FrithstoneRegistry.Record from,
                                      Utangard.Rule rule)
        {
            // With requirements off, the route check is skipped as well, so a plan may stand with
            // no walkable way.
            if (InnConfig.UtangardRequirementsOff != null && InnConfig.UtangardRequirementsOff.Value)
            {
                return null;
            }
            if (rule != null)
            {
                // Tier is checked before the boss, and only the first unmet requirement is
                // reported.
                if (SettlementTier.Of(from.Id) < rule.Tier)
                {
                    return string.Format(Localization.instance.Localize("$inn_utangard_need_tier"),
                                         Localization.instance.Localize(SettlementTier.NameKey(rule.Tier)),
                                         Localization.instance.Localize(rule.BiomeKey));
                }
                // With no zone system loaded, the boss counts as not beaten.
                if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(rule.BossKey))
                {
                    return string.Format(Localization.instance.Localize("$inn_utangard_need_boss"),
                                         Localization.instance.Localize(rule.BossName));
                }
            }
            // A travel time of zero or less means no walkable way was found.
            if (Utangard.TravelSeconds(from.Id, here.Id) <= 0.0)
            {
                return Localization.instance.Localize("$inn_utangard_need_route");
            }
            return null;
        }

        /// <summary>Why the best settler for a role will not do: a craft level below the outpost's level, or,
        /// for a fighting role, a combat level below it. Null when the person would do.</summary>
        private static string WhyUnseasoned(Utangard.Candidate best, Utangard.Rule rule)
        {
            if (best == null || rule == null)
            {
                return null;
            }
            // Followers skip the craft check; every other role must reach the outpost's level.
            if (best.Role != SettlerRole.Follower && best.Level < rule.Level)
            {
                return string.Format(Localization.instance.Localize("$inn_crew_why_craft"), best.Level, rule.Level);
            }
            var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(best.Id) : null;
            // Combat is only checked for fighting roles, and only when the person's ZDO is at
            // hand.
            if (zdo != null && Utangard.Fights(best.Role))
            {
                var combat = SettlerSkills.Level(zdo, "inn_skill_combat");
                if (combat < rule.Level)
                {
                    return string.Format(Localization.instance.Localize("$inn_crew_why_combat"), combat, rule.Level);
                }
            }
            return null;
        }

        /// <summary>What calling a crew from one settlement to an outpost takes: who is picked, what is missing,
        /// what stands in the way, and the food.</summary>
        internal sealed class Plan
        {
            internal FrithstoneRegistry.Record From;
            internal readonly List<Utangard.Candidate> Picks = new List<Utangard.Candidate>();
            internal readonly List<string> Missing = new List<string>();
            internal readonly List<Place> Places = new List<Place>();
            internal int Needed;
            internal bool OverLimit;
            internal int FoodNeeded; // the week's meals the place needs once the calls land
            internal int FoodHeld;
            internal int Living;     // the people who eat there already
            internal int TownSpare;  // rations the village can spare (UtangardRations.Spare)
            internal string Blocker; // the traveller's requirements, or failing that a walkable way

            /// <summary>The meals the sending village must hand over: what the week needs beyond what the
            /// outpost holds.</summary>
            internal int FromTown { get { return Math.Max(0, FoodNeeded - FoodHeld); } }

            /// <summary>Whether the village can spare those meals.</summary>
            internal bool Fed { get { return FromTown <= TownSpare; } }

            /// <summary>
            /// Needed must be above zero, so a crew that is already full is never whole.
            /// </summary>
            internal bool Whole { get { return Needed > 0 && Missing.Count == 0 && !OverLimit && Blocker == null && Fed; } }
        }

        /// <summary>One role of a plan: how many it wants, how many are there, who is picked, and how many are
        /// still short.</summary>
        internal sealed class Place
        {
            internal SettlerRole Role;
            internal readonly List<string> Names = new List<string>();
            internal int Count;
            internal int There;
            internal int Short;
            internal string Why; // why the best unfit person will not do: short in craft or in combat
            internal int Have { get { return Count - Short; } }
        }

        internal static List<Plan> Plans(FrithstoneRegistry.Record here,
                                         IEnumerable<FrithstoneRegistry.Record> froms)
        {
            var plans = new List<Plan>();
            var player = Player.m_localPlayer;
            if (here == null || player == null)
            {
                return plans;
            }
            var rule = Utangard.RuleAt(here.Position);
            var template = Template(rule);
            var crews = Crews(here);
            // The outpost's own people are not a crew and do not count toward the limit.
            var standing = crews.Keys.Count(id => id != ZDOID.None);
            var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(here.Id) : null;
            var allowed = CrewsAllowed(zdo);
            // This counts everyone at the outpost, its own people included (the ZDOID.None list),
            // so the food need covers all of them and not just the calling crew.
            var sent = crews.Values.Sum(list => list.Count);
            var food = Utangard.FoodHeld(here, zdo);
            // every settler who could be brought here, with what stands in their way
            var all = Utangard.Candidates(here.Position, here.Id, player.GetPlayerID());
            foreach (var from in froms)
            {
                var plan = new Plan { From = from };
                plan.Blocker = Blocker(here, from, rule);
                crews.TryGetValue(from.Id, out var out0);
                // The limit only stops a settlement that has no crew there yet; topping up an
                // existing crew is allowed even when the outpost is at its limit.
                plan.OverLimit = (out0 == null || out0.Count == 0) && standing >= allowed;
                var has = new Dictionary<SettlerRole, int>();
                // the roles this settlement's crew already fills there
                foreach (var bed in out0 ?? new List<ZDO>())
                {
                    var role = (SettlerRole)bed.GetInt("inn_role");
                    has[role] = has.TryGetValue(role, out var n) ? n + 1 : 1;
                }
                var inVillage = all.Where(c => c.FromId == from.Id).ToList();
                var eligible = inVillage.Where(c => c.Unfit == null).ToList();
                foreach (var slot in template)
                {
                    var have = has.TryGetValue(slot.Role, out var n) ? n : 0;
                    // Surplus people of a role give 0 here, never a negative that would lower
                    // Needed.
                    var short_ = Math.Max(0, slot.Count - have);
                    plan.Needed += short_;
                    // the most skilled first
                    var picks = eligible.Where(c => c.Role == slot.Role).OrderByDescending(c => c.Level).Take(short_).ToList();
                    plan.Picks.AddRange(picks);
                    // There is capped at the wanted count, so surplus people do not show as more
                    // than full.
                    var row = new Place { Role = slot.Role, Count = slot.Count, There = Math.Min(have, slot.Count), Short = short_ - picks.Count };
                    row.Names.AddRange(picks.Select(c => c.Name));
                    if (picks.Count < short_)
                    {
                        plan.Missing.Add((short_ - picks.Count) + "× " + SettlerController.RoleLabel(slot.Role));
                        // why the best of those unfit for the role would not do
                        if (plan.Blocker == null)
                        {
                            row.Why = WhyUnseasoned(inVillage.Where(c => c.Role == slot.Role && c.Unfit != null)
                                                             .OrderByDescending(c => c.Level).FirstOrDefault(),
                                                    rule);
                        }
                    }
                    plan.Places.Add(row);
                }
                // Example: 3 people already there and 2 picks need (3 + 2) × 14 = 70 meals for the
                // week.
                plan.FoodNeeded = (sent + plan.Picks.Count) * WeekOfMeals;
                plan.FoodHeld = food;
                plan.Living = sent;
                // The village is only asked for its spare when it must give; otherwise TownSpare
                // stays 0 and Fed still holds, since FromTown is 0.
                plan.TownSpare = plan.FromTown > 0 ? UtangardRations.Spare(from, plan.Picks.Count) : 0;
                plans.Add(plan);
            }
            return plans;
        }

        /// <summary>A plan's food line: what the outpost holds against the week's need, and what the village
        /// hands over or cannot spare.</summary>
        internal static string FoodLine(Plan plan)
        {
            var named = plan.From != null ? plan.From.Name : string.Empty;
            // Three cases: the outpost holds enough; the village cannot spare what is needed; or
            // the village hands the difference over.
            if (plan.FromTown <= 0)
            {
                return string.Format(Localization.instance.Localize("$inn_crew_meals"), plan.FoodHeld, plan.FoodNeeded);
            }
            if (!plan.Fed)
            {
                return string.Format(Localization.instance.Localize("$inn_crew_meals_spare"),
                                     plan.FoodHeld, plan.FoodNeeded, plan.TownSpare, named);
            }
            return string.Format(Localization.instance.Localize("$inn_crew_meals_takes"),
                                 plan.FoodHeld, plan.FoodNeeded, plan.FromTown, named);
        }

        /// <summary>Why a plan is not whole, in one line for the panel: the crew limit, what stands in the way,
        /// the missing roles and the food.</summary>
        internal static string MissingLine(Plan plan)
        {
            // The order decides which single cause the panel shows: the limit, then a requirement
            // or route, then food alone, then the missing roles with food added.
            if (plan.OverLimit)
            {
                return Localization.instance.Localize("$inn_crew_limit");
            }
            if (plan.Blocker != null)
            {
                return plan.Blocker;
            }
            if (plan.Missing.Count == 0 && !plan.Fed)
            {
                return UtangardCrew.FoodLine(plan);
            }
            return string.Format(Localization.instance.Localize("$inn_crew_missing"), string.Join(", ", plan.Missing)) +
                   (plan.Fed ? string.Empty : " · " + UtangardCrew.FoodLine(plan));
        }

        /// <summary>Call the planned crew from one settlement to an outpost. Returns what happened,
        /// for the caller's confirmation.</summary>
        internal static string CallFrom(FrithstoneRegistry.Record here,
                                        FrithstoneRegistry.Record from)
        {
            if (here == null || from == null)
            {
                return Localization.instance.Localize("$inn_utangard_call_gone");
            }
            // The plan is worked out again at call time, so the call acts on the settlement as it
            // stands now, not as the panel last showed it.
            var plan = Plans(here, new[] { from }).FirstOrDefault();
            if (plan == null || plan.Needed == 0)
            {
                return Localization.instance.Localize("$inn_crew_full");
            }
            if (plan.OverLimit)
            {
                return Localization.instance.Localize("$inn_crew_limit");
            }
            if (!plan.Whole)
            {
                return string.Format(Localization.instance.Localize("$inn_crew_cannot"), from.Name) + " " +
                       MissingLine(plan);
            }
            var called = 0;
            string reason = null;
            var sent = new List<ZDO>();
            var names = new List<string>();
            foreach (var candidate in plan.Picks)
            {
                // Picks can fail one by one; those that succeed stay called, and only the first
                // failure's reason is kept for the message.
                if (Utangard.TryCall(here, candidate.Id, out var why))
                {
                    called++;
                    names.Add(candidate.Name);
                    // the rations are owed by the people actually called
                    var bed = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(candidate.Id) : null;
                    if (bed != null)
                    {
                        sent.Add(bed);
                    }
                }
                else
                {
                    reason = reason ?? why;
                }
            }
            // The charge uses the people actually called, not the plan's picks. Example: 3 living,
            // 2 called, 40 held gives 5 × 14 − 40 = 30 meals. It is 0 when nobody was called.
            var chargeable = called > 0 ? Math.Max(0, (plan.Living + called) * WeekOfMeals - plan.FoodHeld) : 0;
            var ate = new List<string>();
            var debited = UtangardRations.Owe(sent, from, chargeable, ate);
            // The food changes even when nothing was owed, since the count of people eating there
            // grew.
            Utangard.FoodChanged(here.Id);
            Diagnostics.Log($"Innangard[utangard]: {from.Name} sent {called} of {plan.Picks.Count} to {here.Name} " +
                            $"({string.Join(", ", names)}); outpost food {plan.FoodHeld}, needed {(plan.Living + called) * WeekOfMeals}; " +
                            (chargeable == 0
                                 ? "no rations needed from the town"
                                 : debited > 0
                                 ? $"{chargeable} meal(s) of rations owed to {debited} of them" + (ate.Count > 0 ? " - taken: " + string.Join("; ", ate) : " - to be taken by the peer that sees the town's chests")
                                 : $"{chargeable} meal(s) of rations not given: none of the crew is run by this peer"));
            // A partial call shows both counts and the first reason a pick failed.
            return called == plan.Picks.Count
                       ? string.Format(Localization.instance.Localize("$inn_crew_called"), called, from.Name)
                       : string.Format(Localization.instance.Localize("$inn_crew_called_part"), called,
                                       plan.Picks.Count, from.Name) + (reason != null ? " " + reason : string.Empty);
        }

        /// <summary>Send the outpost's people back: every one, or only those from one settlement.
        /// Returns what happened.</summary>
        internal static string SendHome(FrithstoneRegistry.Record outpost, FrithstoneRegistry.Record onlyTo)
        {
            return SendHome(outpost, onlyTo, false);
        }

        /// <summary>Sends an outpost's people home, except those out on an expedition: with onlyTo, only those
        /// from it; when sentOnly, only those sent by a settlement, never the place's own. Each goes to onlyTo,
        /// else to where they came from.</summary>
        internal static string SendHome(FrithstoneRegistry.Record outpost, FrithstoneRegistry.Record onlyTo,
                                        bool sentOnly)
        {
            if (outpost == null)
            {
                return string.Empty;
            }
            int sent = 0, onExpedition = 0;
            string reason = null;
            foreach (var p in Utangard.PeopleOf(outpost))
            {
                var from = Utangard.FromOf(p);
                // With onlyTo set, everyone from elsewhere stays, the outpost's own people
                // included.
                if (onlyTo != null && from != onlyTo.Id)
                {
                    continue;
                }
                if (sentOnly && from == ZDOID.None)
                {
                    continue;
                }
                // People out on an expedition stay and are only counted for the message.
                if (Utangard.OnExpedition(p))
                {
                    onExpedition++;
                    continue;
                }
                // With onlyTo, everyone chosen goes there; otherwise each goes to their own
                // origin.
                var home = onlyTo != null ? onlyTo : Origin(p, outpost);
                // Someone with no settlement to go to is skipped silently: neither counted as sent
                // nor given a reason.
                if (home == null)
                {
                    continue;
                }
                if (Utangard.TryMove(p, home.Id, home.Position, home.OwnerId, home.Name, outpost, false,
                                     out var why))
                {
                    sent++;
                }
                else
                {
                    reason = reason ?? why;
                }
            }
            var text = string.Format(Localization.instance.Localize("$inn_crew_sent_home"), sent);
            if (onExpedition > 0)
            {
                text += " " + string.Format(Localization.instance.Localize("$inn_crew_stay_out"), onExpedition);
            }
            if (reason != null)
            {
                text += " " + reason;
            }
            return text;
        }

        private static FrithstoneRegistry.Record Origin(ZDO person, FrithstoneRegistry.Record outpost)
        {
            // the settlement that sent the person, else the nearest one of the same owner that is not an outpost
            var from = Utangard.FromOf(person);
            FrithstoneRegistry.Record best = null;
            var bestDistance = float.MaxValue;
            foreach (var r in FrithstoneRegistry.All())
            {
                // Never the outpost itself, never another outpost, and only settlements of the
                // outpost's owner.
                if (r.Id == outpost.Id || Utangard.Is(r.Id) || r.OwnerId != outpost.OwnerId)
                {
                    continue;
                }
                // The sender is returned as soon as it is found. If it no longer qualifies, the
                // nearest qualifying settlement is used; null when the owner has none.
                if (r.Id == from)
                {
                    return r;
                }
                var distance = Utils.DistanceXZ(r.Position, outpost.Position);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = r;
                }
            }
            return best;
        }

        /// <summary>How many of an outpost's people came from one settlement (0 without an outpost).</summary>
        internal static int FromThere(FrithstoneRegistry.Record outpost, ZDOID from)
        {
            // Passing ZDOID.None counts the outpost's own people.
            return outpost != null ? Utangard.PeopleOf(outpost).Count(person => Utangard.FromOf(person) == from) : 0;
        }

        /// <summary>The person's pack, or null: the items stored on their ZDO (ZDOVars.s_items).</summary>
        private static Inventory Pack(ZDO person)
        {
            var bytes = person?.GetByteArray(ZDOVars.s_items);
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }
            // A 12 × 12 grid; a pack that fails to load is treated like no pack at all.
            var pack = new Inventory("settler", null, 12, 12);
            try
            {
                pack.Load(new ZPackage(bytes));
            }
            catch (Exception) { return null; }
            return pack;
        }

        /// <summary>The best usable pickaxe tier in a person's pack, -1 without one.</summary>
        internal static int PickTier(ZDO person)
        {
            var pack = Pack(person);
            var best = -1;
            if (pack == null)
            {
                return best;
            }
            foreach (var it in pack.GetAllItems())
            {
                // Loads carried for work are not tools, and items with no pickaxe damage are
                // skipped.
                if (it?.m_shared == null || it.m_shared.m_damages.m_pickaxe <= 0f
                    || SettlerController.IsLoad(it))
                {
                    continue;
                }
                // A worn-out tool that uses durability does not count.
                if (!it.m_shared.m_useDurability || it.m_durability > 0f)
                {
                    best = Mathf.Max(best, it.m_shared.m_toolTier);
                }
            }
            return best;
        }

        /// <summary>How much extra a person's kit gives the work of their role, read off the pack: the best tool
        /// for it, its tier counting most (1 means no tool).</summary>
        internal static float Gear(ZDO person, SettlerRole role)
        {
            return GearIn(Pack(person), role);
        }

        private static float GearIn(Inventory pack, SettlerRole role)
        {
            var skill = role == SettlerRole.Lumberjack ? Skills.SkillType.Axes
                        : role == SettlerRole.Miner ? Skills.SkillType.Pickaxes
                        : role == SettlerRole.Hunter ? Skills.SkillType.Bows
                        : Skills.SkillType.None;
            // Roles with no tool skill, and people without a pack, get no bonus.
            if (skill == Skills.SkillType.None || pack == null)
            {
                return 1f;
            }
            var best = 0f;
            foreach (var it in pack.GetAllItems())
            {
                if (it?.m_shared == null || it.m_shared.m_skillType != skill)
                {
                    continue;
                }
                // the tier counts most, the quality a little
                var score = 0.1f * it.m_shared.m_toolTier + 0.05f * Mathf.Max(0, it.m_quality - 1);
                best = Mathf.Max(best, score);
            }
            return 1f + Mathf.Min(0.7f, best);
        }

        /// <summary>How much of the outside world's bite a person's clothes leave: their armour off the
        /// pack, the best armour per kind and the kinds adding (1 unarmoured, lower better).</summary>
        internal static float Armour(ZDO person)
        {
            return ArmourIn(Pack(person));
        }

        private static float ArmourIn(Inventory pack)
        {
            if (pack == null)
            {
                return 1f;
            }
            var armour = new Dictionary<ItemDrop.ItemData.ItemType, float>();
            foreach (var it in pack.GetAllItems())
            {
                // A null item gives the default type, none of the four armour kinds, so it is
                // skipped before m_shared is read.
                var kind = (it?.m_shared?.m_itemType).GetValueOrDefault();
                if (kind != ItemDrop.ItemData.ItemType.Helmet
                    && kind != ItemDrop.ItemData.ItemType.Chest
                    && kind != ItemDrop.ItemData.ItemType.Legs
                    && kind != ItemDrop.ItemData.ItemType.Shoulder)
                {
                    continue;
                }
                var score = it.m_shared.m_armor + Mathf.Max(0, it.m_quality - 1) * it.m_shared.m_armorPerLevel;
                // Only the best piece of each kind counts, so two helmets do not stack.
                if (!armour.TryGetValue(kind, out var n) || score > n)
                {
                    armour[kind] = score;
                }
            }
            var total = armour.Values.Sum();
            // Example: 36 total armour gives 1 − 0.3 = 0.7. From 60 up the value stays at 0.5,
            // halving the danger at most.
            return 1f - Mathf.Min(0.5f, total / 120f);
        }

        /// <summary>What an outpost's people are expected to do: a line per person, how many go out, the haul of
        /// one trip by prefab, and the average chance of falling out there.</summary>
        internal sealed class Forecast
        {
            internal readonly List<string> Members = new List<string>();
            internal readonly Dictionary<string, float> PerTrip = new Dictionary<string, float>();
            internal int Going;
            internal int Total;
            internal float FallChance;
        }

        /// <summary>The forecast for one outpost: each person's role, level, tools and armour, the haul they bring
        /// from its biome, and the danger they face, lessened by combat, the watch and armour.</summary>
        internal static Forecast Expect(FrithstoneRegistry.Record outpost, ZDO stone)
        {
            var forecast = new Forecast();
            if (outpost == null)
            {
                return forecast;
            }
            var rule = Utangard.RuleAt(outpost.Position);
            Dictionary<Utangard.Kind, (string, int)[]> trips = null;
            if (rule != null)
            {
                Utangard.Loot.TryGetValue(rule.Biome, out trips);
            }
            var win = UtangardRank.Haul(stone);
            var all = Utangard.PeopleOf(outpost);
            // Fighters who go out, plus the camp's guards, make up the watch that lessens
            // everyone's danger.
            var fighters = all.Count(person =>
                                         Utangard.GoesOut((SettlerRole)person.GetInt("inn_role")) &&
                                         Utangard.Fights((SettlerRole)person.GetInt("inn_role")))
                           + Utangard.CampGuards(all);
            var fall = 0f;
            foreach (var person in all)
            {
                forecast.Total++;
                var role = (SettlerRole)person.GetInt("inn_role");
                var name = person.GetString("inn_name", "?");
                var craft = SettlerSkills.Level(person, role);
                var from = Utangard.FromOf(person);
                var fromName = from != ZDOID.None ? FrithstoneRegistry.NameOf(from) : string.Empty;
                var described = string.Format("{0} · {1} {2}", name, SettlerController.RoleLabel(role), craft);
                if (!Utangard.GoesOut(role))
                {
                    described += " · " + Localization.instance.Localize("$inn_crew_stays");
                }
                else
                {
                    forecast.Going++;
                    var pack = Pack(person);
                    var gear = GearIn(pack, role);
                    var armour = ArmourIn(pack);
                    var combat = SettlerSkills.Level(person, "inn_skill_combat");
                    if (rule != null)
                    {
                        // Combat takes off up to 60 %. Example: combat 50 gives a factor of 0.7,
                        // combat 100 gives 0.4. Only people who go out add to the danger.
                        fall += rule.Danger * Utangard.DangerScale * (1f - 0.6f * Mathf.Clamp01(combat / 100f)) *
                                Utangard.WatchFactor(fighters) * armour;
                    }
                    described += " · " + string.Format(Localization.instance.Localize("$inn_crew_tools"),
                                                       Mathf.RoundToInt((gear - 1f) * 100f)) + " · " +
                                 string.Format(Localization.instance.Localize("$inn_crew_armour"),
                                               Mathf.RoundToInt((1f - armour) * 100f));
                    if (trips != null && trips.TryGetValue(Utangard.KindOf(role), out var items))
                    {
                        var scale = SettlerSkills.Multiplier(craft);
                        foreach (var item in items)
                        {
                            var prefab = item.Item1;
                            var amount = item.Item2;
                            // Food in the loot table is left out of the haul forecast.
                            if (Utangard.IsFood(prefab))
                            {
                                continue;
                            }
                            forecast.PerTrip.TryGetValue(prefab, out var sum);
                            // Every item counts at least 1 per person. Example: amount 2 × skill
                            // 1.5 × gear 1.2 × rank 1.1 gives 3.96.
                            forecast.PerTrip[prefab] = sum + Mathf.Max(1f, amount * scale * gear * win);
                        }
                    }
                }
                if (fromName.Length > 0)
                {
                    described += " · " + fromName;
                }
                var heals = Utangard.WoundLeft(person);
                if (heals > 0)
                {
                    described += " · <color=#e0b060>" +
                                 string.Format(Localization.instance.Localize("$inn_crew_wounded"),
                                               string.Format("{0}:{1:00}", heals / 60, heals % 60)) + "</color>";
                }
                forecast.Members.Add(described);
            }
            // The danger is averaged over those who go out, not over everyone; 0 when nobody goes.
            forecast.FallChance = forecast.Going > 0 ? fall / forecast.Going : 0f;
            return forecast;
        }

        /// <summary>A prefab's localised item name; the prefab named plainly when it has none of its own.</summary>
        internal static string ItemName(string prefab)
        {
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            // Items that are not in the object database, or that have no drop, are shown by their
            // prefab name.
            return drop == null ? prefab : Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
        }

        /// <summary>The haul of one trip, largest first, as a line for the panel.</summary>
        internal static string HaulLine(Forecast forecast)
        {
            if (forecast.PerTrip.Count == 0)
            {
                return Localization.instance.Localize("$inn_crew_haul_none");
            }
            // Sorted on the unrounded amounts, so two items that both round to 3 keep their true
            // order.
            return "≈ " + string.Join(", ", forecast.PerTrip.OrderByDescending(pair => pair.Value)
                .Select(pair => Mathf.RoundToInt(pair.Value) + " " + ItemName(pair.Key)));
        }

        /// <summary>The time line of an outpost's card: the expedition underway or when its people next go out,
        /// and the minutes of a trip and of a rest.</summary>
        internal static string WhenLine(ZDO stone)
        {
            if (stone == null)
            {
                return string.Empty;
            }
            var trip = (int)Math.Round(Utangard.TripSeconds / 60d);
            var rest = (int)Math.Round(Utangard.RestSeconds / 60d);
            string line;
            // A return time above zero means an expedition is underway.
            if (stone.GetLong("inn_exp_back") > 0)
            {
                line = Utangard.ExpeditionLine(stone);
            }
            else
            {
                var restLeft = Utangard.RestLeft(stone);
                // While resting, the countdown is shown; once the rest is over, the expedition
                // line is shown instead.
                line = restLeft > 0
                           ? string.Format(Localization.instance.Localize("$inn_crew_next_in"),
                                           string.Format("{0:00}:{1:00}", restLeft / 60, restLeft % 60))
                           : Utangard.ExpeditionLine(stone);
            }
            return line + "  ·  " + string.Format(Localization.instance.Localize("$inn_crew_cycle"), trip, rest);
        }

        /// <summary>How much the outpost's rank raises its haul, as a percentage line.</summary>
        internal static string RaiseLine(ZDO stone)
        {
            // Example: a haul factor of 1.25 shows as 25 %.
            var pct = Mathf.RoundToInt((UtangardRank.Haul(stone) - 1f) * 100f);
            return string.Format(Localization.instance.Localize("$inn_crew_raise"), pct);
        }
    }
}
