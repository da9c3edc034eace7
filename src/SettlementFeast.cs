using System.Collections.Generic;
using Innangard;
using Innangard.Jobs;
using Innangard.Trade;
using Innangard.UI;
using UnityEngine;

namespace Innangard;

/// <summary>
/// A feast held at a Frithstone. The settlers at home are asked up as guests, the spare food
/// and mead in the settlement's stores set the bonus they get, and the feast runs for two
/// in-game hours or until every guest has had their portions. It ends early when the
/// settlement stands to arms.
/// </summary>
internal static class SettlementFeast
{
    /// <summary>Two hours: how long a feast lasts.</summary>
    private const double Hours = 2.0;

    /// <summary>Three days between feasts, between where the last one began and when one may start.</summary>
    internal const int DaysBetween = 3;

    /// <summary>ZDO keys for the variety share and the mead share of the bonus.</summary>
    internal const string ZdoVarietyShare = "inn_feast_variety_share";
    internal const string ZdoDrinkShare = "inn_feast_drink_share";

    /// <summary>Two servings of food each.</summary>
    internal const int PortionsEach = 2;

    /// <summary>The flat bonus on joining a feast.</summary>
    private const int BaseBonus = 5;

    /// <summary>Two shares for each extra kind of food beyond the first.</summary>
    private const int PerKindBeyondFirst = 2;

    /// <summary>At most ten shares for kinds of food.</summary>
    private const int KindsAtMost = 10;

    /// <summary>At most eight shares for mead.</summary>
    private const int DrinkAtMost = 8;

    /// <summary>Mead that counts for a feast.</summary>
    private static readonly HashSet<string> Drinks = new() { "$item_mead_tasty" };

    /// <summary>What a feast would look like right now, or why it can't be held.</summary>
    internal sealed class Plan
    {
        internal string Refusal;
        internal SettlementNews.Part RefusalPart;
        internal bool Running;
        /// <summary>The stores left after the feast don't cover two portions a head for a week.</summary>
        internal bool Lean;
        internal int Food;
        internal int Kinds;
        /// <summary>Portions the feast expects to serve, kinds of food served, drinks served.</summary>
        internal int Expected, KindsServed, DrinksServed;
        /// <summary>The bonus: the flat share on joining + up to <see cref="KindsAtMost"/> for the
        /// spread + up to <see cref="DrinkAtMost"/> for the mead.</summary>
        internal int Bonus, VarietyShare, DrinkShare;
        /// <summary>Who is asked up.</summary>
        internal readonly List<SettlerController> Guests = new();
    }

    private static Plan _lastPlan;
    private static Frithstone _lastPlanFor;
    private static long _lastPlanStamp;
    private static float _lastPlanAt = -10f;

    /// <summary>
    /// How long a request sent to the host is waited on before the plan is looked at again.
    /// While waiting, the menu shows the request as asked.
    /// </summary>
    private const float AnswerWait = 6f;
    private static Frithstone _askedFor;
    private static float _askedAt = -100f;
    private static long _askedStamp;

    private const string AnswerRpc = "inn_FeastAnswer";

    /// <summary>The length of a game day in milliseconds.</summary>
    internal static long DayMilliseconds => (long)((EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0 ? EnvMan.instance.m_dayLengthSec : 1800.0) * 1000.0);

    /// <summary>Two hours of that day.</summary>
    internal static long LastsMilliseconds => (long)(DayMilliseconds * Hours / 24.0);

    /// <summary>The earliest the next feast may start: three days after this one did.</summary>
    private static long NextAllowed(long started) => started + DaysBetween * DayMilliseconds;

    /// <summary>
    /// Whether a stamp lies further ahead of the world clock than a feast lasts, as happens when
    /// the world clock has been set back. Such a stamp is not counted.
    /// </summary>
    private static bool AheadOfTheClock(long stamp, long now)
    {
        // Only stamps ahead by more than a feast's length are ignored; a smaller lead still
        // counts.
        return stamp - now > SettlementFeast.LastsMilliseconds;
    }

    /// <summary>Whether the feast is still running. A feast whose start lies ahead of the clock
    /// is not running.</summary>
    internal static bool Running(ZDO ledger, long now)
    {
        long started = ledger != null ? ledger.GetLong("inn_feast_started", 0) : 0;
        // A null ledger gives a start of 0, and the check stops before the ledger is read.
        return started > 0 && !SettlementFeast.AheadOfTheClock(started, now)
            && ledger.GetLong("inn_feast_until", 0) > now;
    }

    /// <summary>Mead that counts for a feast.</summary>
    internal static bool IsDrink(ItemDrop.ItemData item)
    {
        return item?.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
            && Drinks.Contains(item.m_shared.m_name);
    }

    /// <summary>Whether this settler is at the settlement now: living there, within reach of the
    /// stone, and not with a caravan, a road crew or at a ship's helm.</summary>
    internal static bool AtHome(Frithstone stone, SettlerController settler)
    {
        // Guests are recorded by stable identity, so a settler without one can't be asked up.
        return settler != null && settler.IsValidSettler && !settler.IsRespawning
            && stone.HomesResident(settler.HomePosition, settler.OwnerId)
            && settler.CaravanOf == ZDOID.None && settler.RoadCrewOf == 0L
            && settler.HelmShip == null && stone.CoversPoint(settler.Position, 18f)
            && !string.IsNullOrEmpty(settler.StableIdentity);
    }

    /// <summary>Whether the stone asked this settler up to the feast, as far as the ZDO says.</summary>
    internal static bool IsGuest(ZDO ledger, SettlerController settler)
    {
        string identity = settler.StableIdentity;
        if (ledger == null || string.IsNullOrEmpty(identity)) { return false; }
        // Settlers without an identity are never guests; an empty list splits to one empty entry,
        // which matches no identity.
        return System.Array.IndexOf(ledger.GetString("inn_feast_guests", string.Empty).Split('|'), identity) >= 0;
    }

    /// <summary>A settlement under alert or attack holds no feast.</summary>
    private static bool UnderArms(Frithstone stone)
    {
        return stone.Alarm.Alert || stone.Alarm.UnderAttack || stone.Alarm.Raid || stone.Alarm.GuardFell || stone.ClanRaidActive;
    }

    /// <summary>A stamp of the current feast state: its start and end. A cached plan is only
    /// reused while this stays the same.</summary>
    private static long Stamp(ZDO ledger)
    {
        // This is zero when there is no ledger. Ending a feast changes the until value, so the
        // stamp changes too.
        return ledger != null ? ledger.GetLong("inn_feast_started", 0) ^ (ledger.GetLong("inn_feast_until", 0) << 1) : 0;
    }

    /// <summary>
    /// Who would be asked up and what they would eat, and why not. The answer is cached for a
    /// moment so the menu doesn't read every store each frame.
    /// </summary>
    internal static Plan Look(Frithstone stone, long requesterId, bool fresh = false)
    {
        long stamp = Stamp(stone?.LedgerZdo);
        // While a request is pending and the feast state is unchanged, the menu shows it as asked.
        // A changed stamp means the host has acted, so the wait is dropped early.
        if (stone != null && _askedFor == stone && Time.time - _askedAt < AnswerWait)
        {
            if (stamp == _askedStamp)
            {
                return new Plan { Refusal = Localization.instance.Localize("$inn_feast_asked") };
            }
            _askedFor = null;   // the feast state changed since the request was sent
        }
        // The cache is reused only for the same stone and feast state, and for at most 1.5
        // seconds. Fresh forces a recount.
        if (!fresh && _lastPlan != null && _lastPlanFor == stone && _lastPlanStamp == stamp && Time.time - _lastPlanAt < 1.5f)
        {
            return _lastPlan;
        }
        Plan plan = Work(stone, requesterId);
        _lastPlan = plan;
        _lastPlanFor = stone;
        _lastPlanAt = Time.time;
        _lastPlanStamp = stamp;
        return plan;
    }

    /// <summary>A plan refused, structured and wrapped as text: the text for this machine to
    /// show, the parts for sending to another one.</summary>
    private static Plan Refuse(Plan plan, string key, params object[] args)
    {
        plan.RefusalPart = new SettlementNews.Part(key, args);
        plan.Refusal = SettlementNews.Format(key, args);
        return plan;
    }

    /// <summary>Whether this settler joined a feast less than the cooldown ago. A stamp ahead of
    /// the clock doesn't count.</summary>
    private static bool FeastedLately(SettlerController settler, long now)
    {
        // A settler that is not valid counts as not having feasted lately.
        ZDO zdo = settler.Valid ? settler._nview.GetZDO() : null;
        long joined = zdo != null ? zdo.GetLong("inn_feast_joined", 0) : 0;
        return joined > 0 && !SettlementFeast.AheadOfTheClock(joined, now) && now < NextAllowed(joined);
    }

    private static Plan Work(Frithstone stone, long requesterId)
    {
        Plan plan = new Plan();
        ZDO ledger = stone?.LedgerZdo;
        if (ledger == null) { return SettlementFeast.Refuse(plan, "$inn_feast_nobody_home"); }
        if (requesterId != 0 && !stone.CanManage(requesterId)
            && !SettlementPermission.AllowsClanAction(stone.OwnerId, requesterId, stone.transform.position, ClanRoster.Permission.ManageSettlements))
        {
            return SettlementFeast.Refuse(plan, "$inn_feast_no_right");
        }
        long now = SettlerController.WorldTimeMilliseconds;
        if (SettlementFeast.Running(ledger, now))
        {
            plan.Running = true;
            return SettlementFeast.Refuse(plan, "$inn_feast_under_way");
        }
        if (SettlementFeast.UnderArms(stone))
        {
            return SettlementFeast.Refuse(plan, "$inn_feast_alert");
        }
        long started = ledger.GetLong("inn_feast_started", 0);
        if (started > 0 && !SettlementFeast.AheadOfTheClock(started, now)
            && now < SettlementFeast.NextAllowed(started))
        {
            long longDay = SettlementFeast.DayMilliseconds;
            // Counts calendar days, not whole days left. With 1,800,000 ms days, a start at
            // 18,900,000 allows the next feast at 24,300,000 (day 13). At 21,000,000 (day 11) that
            // is 2 days; at 23,500,000 (day 13) it is 0, so "too soon today" is shown.
            long longDays = SettlementFeast.NextAllowed(started) / longDay - now / longDay;
            return longDays > 0 ? refuseDays() : SettlementFeast.Refuse(plan, "$inn_feast_too_soon_today");
            Plan refuseDays()
            {
                if (longDays != 1)
                {
                    return SettlementFeast.Refuse(plan, "$inn_feast_too_soon", (int)longDays);
                }
                return SettlementFeast.Refuse(plan, "$inn_feast_too_soon_one");
            }
        }
        // Everyone of the settlement at home is asked, except those who feasted lately.
        int already = 0;
        foreach (SettlerController settler in SettlerController.Instances)
        {
            if (!SettlementFeast.AtHome(stone, settler)) { continue; }
            // These settlers are counted so the refusal can tell "all feasted" from "nobody home".
            if (SettlementFeast.FeastedLately(settler, now)) { already++; continue; }
            plan.Guests.Add(settler);
        }
        int people = plan.Guests.Count;
        if (people == 0) { return SettlementFeast.Refuse(plan, already > 0 ? "$inn_feast_all_feasted" : "$inn_feast_nobody_home"); }
        // The spread: spare food and mead in the stores, after what the settlement keeps back.
        CountStores(plan.Guests[0], out Dictionary<string, int> serving, out int drinks);
        foreach (int count in serving.Values)
        {
            plan.Food += count;
            plan.Kinds++;
        }
        // For example, 4 guests need 8 portions.
        if (plan.Food < 2 * people)
        {
            return SettlementFeast.Refuse(plan, "$inn_feast_short", 2 * people, plan.Food);
        }
        // The bonus: a flat share, a share for each kind of food served beyond the first, and
        // a share for the mead by how many guests get a drink.
        plan.Expected = Mathf.Min(plan.Food, 5 * people / 2);
        plan.KindsServed = Mathf.Min(plan.Kinds, plan.Expected);
        plan.DrinksServed = Mathf.Min(drinks, people);
        // For example, 4 kinds give 2*3 = 6 and 7 kinds reach the cap of 10. With too few
        // portions, KindsServed is smaller, so fewer kinds count.
        plan.VarietyShare = Mathf.Min(SettlementFeast.KindsAtMost, SettlementFeast.PerKindBeyondFirst * Mathf.Max(0, plan.KindsServed - 1));
        // The float cast keeps the division from truncating; people is never zero here because of
        // the earlier return. For example, 3 guests and 2 mead give 8*2/3 = 5.33, which rounds to
        // 5.
        plan.DrinkShare = Mathf.RoundToInt((float)SettlementFeast.DrinkAtMost * plan.DrinksServed / people);
        plan.Bonus = SettlementFeast.BaseBonus + plan.VarietyShare + plan.DrinkShare;
        // The warning: after the feast, less than two portions a head for a week remain. It
        // doesn't stop the feast.
        int residents = Mathf.Max(people, stone.Residents().Count);
        // Residents count at least the guests. For example, 4 residents need 4*2*7 = 56; with 40
        // in store and 10 expected, 30 remain, so the feast is lean.
        plan.Lean = plan.Food - plan.Expected < residents * SettlementFeast.PortionsEach * 7;
        return plan;
    }

    /// <summary>The spare food and mead in the settlement's stores: what its managed chests and
    /// item drawers hold, less what the settlement keeps back for production and sowing.</summary>
    private static void CountStores(SettlerController someone, out Dictionary<string, int> food, out int drinks)
    {
        // What is held: name and count.
        Dictionary<string, int> held = new();
        Dictionary<string, bool> isFood = new();
        void add(ItemDrop.ItemData item, int amount)
        {
            if (item?.m_shared == null || amount <= 0) { return; }
            bool food = SettlerMeals.IsNutritiousFood(item);
            if (!food && !SettlementFeast.IsDrink(item)) { return; }
            string name = item.m_shared.m_name;
            held.TryGetValue(name, out int seen);
            held[name] = seen + amount;
            // Each name keeps the food flag of its last item.
            isFood[name] = food;
        }
        foreach (Container chest in SettlementStorage.Managed(someone))
        {
            Inventory inventory = chest.GetInventory();
            if (inventory == null) { continue; }
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                add(item, item?.m_stack ?? 0);
            }
        }
        foreach (ItemDrawerBridge.Target target in ItemDrawerBridge.FindTargets(someone))
        {
            // Drawers count only when valid and holding a positive amount.
            ItemDrop.ItemData template = target != null && target.IsValid && target.Amount > 0 ? target.ItemTemplate() : null;
            if (template?.m_shared != null && ItemDrawerBridge.HasSupply(someone, template.m_shared.m_name))
            {
                add(template, target.Amount);
            }
        }
        food = new Dictionary<string, int>();
        drinks = 0;
        foreach (KeyValuePair<string, int> pair in held)
        {
            // What production keeps back, and for food the seed floor, is not served.
            int kept = Mathf.Max(0, SettlementProduction.KeepFor(someone, pair.Key));
            if (isFood[pair.Key])
            {
                kept = Mathf.Max(kept, SettlerMeals.SeedFloor(someone, pair.Key));
            }
            int left = pair.Value - kept;
            // An item with nothing spare never enters the food map, so it adds no kind of food.
            if (left <= 0) { continue; }
            if (isFood[pair.Key])
            {
                food[pair.Key] = left;
            }
            else
            {
                drinks = drinks + left;
            }
        }
    }

    /// <summary>
    /// Asks the stone's owner to hold a feast, as the local player. The answer comes back
    /// through <see cref="RPC_Answer"/>.
    /// </summary>
    internal static void Request(Frithstone stone)
    {
        Player player = Player.m_localPlayer;
        ZNetView view = stone != null ? stone.Net : null;
        if (player != null && view != null && view.IsValid())
        {
            SettlementFeast.RegisterAnswer();
            _askedFor = stone;
            _askedAt = Time.time;
            _askedStamp = Stamp(stone.LedgerZdo);
            // The cached plan is dropped so the menu shows the request as asked.
            _lastPlan = null;
            view.InvokeRPC("inn_HoldFeast", player.GetPlayerID());
        }
    }

    /// <summary>The answer RPC, registered once per routed RPC instance.</summary>
    private static ZRoutedRpc _answerOn;

    private static void RegisterAnswer()
    {
        // A new routed RPC instance gets the handler registered again; the same one is never
        // registered twice.
        if (ZRoutedRpc.instance == null || _answerOn == ZRoutedRpc.instance) { return; }
        _answerOn = ZRoutedRpc.instance;
        ZRoutedRpc.instance.Register<bool, string>(AnswerRpc, RPC_Answer);
    }

    /// <summary>
    /// Sends the answer to the asker: served inline when the asker is this machine, routed
    /// otherwise. No asker (zero) gets no answer.
    /// </summary>
    internal static void Answer(long peer, bool held, SettlementNews.Part said)
    {
        if (peer == 0 || said == null) { return; }
        string written = SettlementNews.Write(new[] { said });
        // When the asker is this machine, the handler is called directly rather than routed.
        if (ZNet.instance != null && peer == ZNet.GetUID())
        {
            RPC_Answer(peer, held, written);
        }
        else
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(peer, AnswerRpc, held, written);
        }
    }

    /// <summary>The answer from the host: clears the pending request and shows the message. An
    /// empty message shows nothing, and a feast held is only told while the menu is open.</summary>
    private static void RPC_Answer(long sender, bool held, string written)
    {
        // The pending request and the cached plan are cleared so the next look recomputes.
        _askedFor = null;
        _lastPlan = null;
        string said = SettlementNews.Localize(SettlementNews.Read(written));
        // A refusal is always shown. A feast held is shown only while the menu is open.
        if (said.Length == 0 || held && InnangardGui.OpenFor == null) { return; }
        InnangardGui.Notice(said, !held);
    }

    /// <summary>Starts the feast for what's there now: writes it to the ledger, notes the
    /// tidings, tells the owner and answers the asker, or answers with the refusal.</summary>
    internal static void Start(Frithstone stone, long answerTo)
    {
        // A requester of zero skips the right check, and the plan is worked anew rather than taken
        // from the cache, so the stores are counted as they are now.
        Plan plan = Work(stone, 0);
        if (plan.Refusal == null && Utangard.IsAt(stone))
        {
            SettlementFeast.Refuse(plan, "$inn_feast_nobody_home");
        }
        if (plan.Refusal != null)
        {
            Innangard.Diagnostics.Log($"Innangard[feast]: a feast was asked for and refused: {plan.Refusal}");
            Answer(answerTo, false, plan.RefusalPart);
            return;
        }
        ZDO ledger = stone.LedgerZdo;
        long now = SettlerController.WorldTimeMilliseconds;
        List<string> guests = plan.Guests.ConvertAll(settler => settler.StableIdentity);
        ledger.Set("inn_feast_started", now);
        ledger.Set("inn_feast_until", now + SettlementFeast.LastsMilliseconds);
        // The three shares are stored apart; the log gives the variety share with the first
        // portion and the mead share with the drink.
        ledger.Set("inn_feast_bonus", SettlementFeast.BaseBonus);
        ledger.Set(SettlementFeast.ZdoVarietyShare, plan.VarietyShare);
        ledger.Set(SettlementFeast.ZdoDrinkShare, plan.DrinkShare);
        ledger.Set("inn_feast_guests", string.Join("|", guests));
        _lastPlan = null;
        SettlementTidings.Note(stone, TidingKind.Feast, null, stone.transform.position);
        Innangard.Diagnostics.Log($"Innangard[feast]: a feast for {guests.Count}, {plan.KindsServed} kinds of food, {plan.DrinksServed} drinks, up to +{plan.Bonus} each ({SettlementFeast.BaseBonus} on joining, {plan.VarietyShare} with the first portion, {plan.DrinkShare} with the drink); {plan.Food} portions in store");
        string settlement = SettlementName.Of(ledger);
        SettlementNews.Tell(stone.OwnerId, MessageHud.MessageType.Center, "$inn_feast_news",
            string.IsNullOrEmpty(settlement) ? "$inn_piece_frithstone" : settlement);
        Answer(answerTo, true, new SettlementNews.Part("$inn_feast_news",
            string.IsNullOrEmpty(settlement) ? "$inn_piece_frithstone" : settlement));
    }

    /// <summary>
    /// Checked on the stone's owner while a feast is running: ends it when the settlement stands
    /// to arms, or when every guest has joined and has no portions left.
    /// </summary>
    internal static void Tick(Frithstone stone)
    {
        // Only the stone's network owner ends a feast, so one machine writes the end.
        if (stone == null || !stone.IsNetworkOwner) { return; }
        ZDO ledger = stone.LedgerZdo;
        long now = SettlerController.WorldTimeMilliseconds;
        if (!SettlementFeast.Running(ledger, now)) { return; }
        if (SettlementFeast.UnderArms(stone))
        {
            End(ledger, now, "the settlement stood to arms");
            return;
        }
        // Every guest must be found, have joined this feast and have no portions left; any guest
        // not found or still owed keeps the feast open.
        long started = ledger.GetLong("inn_feast_started", 0);
        // Empty entries are dropped, so an empty guest list skips the loop and the feast ends on
        // the first tick.
        string[] asked = ledger.GetString("inn_feast_guests", string.Empty).Split(new[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < asked.Length; i++)
        {
            string identity = asked[i];
            SettlerController living = SettlerController.Instances.Find(settler
                => settler != null && settler.IsValidSettler && settler.StableIdentity == identity);
            // A guest who is not loaded keeps the feast open until its end time passes.
            if (living == null) { return; }
            ZDO zdo = living._nview.GetZDO();
            // The joined stamp must equal this feast's start, so a join left from an earlier feast
            // doesn't count as having eaten at this one.
            if (zdo.GetLong("inn_feast_joined", 0) != started || zdo.GetInt("inn_feast_portions", 0) > 0)
            {
                return;
            }
        }
        End(ledger, now, "everyone has had their share");
    }

    /// <summary>
    /// Ends the feast by setting its end time to now.
    /// </summary>
    private static void End(ZDO ledger, long now, string why)
    {
        // Only the end time moves. The start stays, so the cooldown still counts from when the
        // feast began, and the stamp changes, so cached plans go stale.
        ledger.Set("inn_feast_until", now);
        _lastPlan = null;
        Innangard.Diagnostics.Log($"Innangard[feast]: the feast is over - {why}");
    }
}
