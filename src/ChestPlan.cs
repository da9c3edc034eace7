/*
 * Runs a periodic sweep on the peer that owns the stone, in Tick: it reads the switch flags stored
 * on the stone's ledger ZDO, finishes any pending put back or hand over, and scans the
 * settlement's chests with Scan. Compute then turns that scan into a plan. It places anchors at
 * workplaces, works out a demand per kind, splits demand into units, and assigns free chests
 * through ClaimHabits, ByRounds or ByGroup, GiveOddsAndEnds and KeepBulk, before Carrying and
 * Judge price each change. Apply writes the changes through ChestSortRules within a daily
 * allowance or a wave size, and stores the counts that Note later shows in the Frithstone window.
 * The sweep's memory lives in a State per stone in the static States map, and the route answers
 * live in ReachKnown. StackSum, StackCount and Ranked are shared scratch buffers, so Scan must run
 * before Compute reads its typical stack sizes, and each Rank result must be used before the next
 * Rank call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Innangard.Jobs;
using Innangard.Trade;
using UnityEngine;
namespace Innangard;

/// <summary>
/// The settlement arranges its own chests.
///
/// Every fifteen seconds the peer that holds the stone looks at what is
/// the settlement's: the residents' trades, the hearths, smelters, fields,
/// dock and gate in its bounds, and the chests there. Each chest the
/// settlement may arrange is told which kinds it holds, near where they
/// are brought or used, and one keeps the odds and ends beside the stone.
///
/// A first arrangement goes in waves; afterwards only a couple of chests
/// change a day. A chest the player set, named, made private or kept out
/// stays the player's. When the switch goes off every chest keeps the
/// rule it has then, as the player's.
///
/// The player can hand set chests over when the switch goes on, and put
/// them back, each with the rule the player gave it, when it goes off.
/// </summary>
internal static class ChestPlan {
    /// <summary>
    /// Each per-kind array has this many entries, and every mask loop walks this many bits, so a
    /// kind is a bit position 0 to 10 in an int mask built with Bit.
    /// </summary>
    private const int KindCount = 11;
    /// <summary>
    /// The kind index that habit claims and bulk keeping skip, and the only kind a catch-all chest
    /// accepts when Carrying moves stacks.
    /// </summary>
    private const int OtherKind = 8;
    /// <summary>
    /// Stacks already held are scaled by this before they are compared with need; for example, 8
    /// held stacks ask for ceil(8 × 1.25) = 10 slots.
    /// </summary>
    internal const float HeldSpare = 1.25f;
    /// <summary>
    /// Each resident whose trade brings a kind adds two slots of demand for it in Compute.
    /// </summary>
    internal const int SlotsPerProducer = 2;
    /// <summary>
    /// Caps the slots a kind can claim from the ledger's need alone, however large the need is.
    /// </summary>
    internal const int MostNeedSlots = 24;
    /// <summary>
    /// Slots credited to a kind for each item drawer targeted at it, both as fixed room and as free
    /// room.
    /// </summary>
    internal const int DrawerSlots = 4;
    /// <summary>
    /// Multiplies the height difference in WalkOf, so a chest 2 m above its anchor and 10 m away
    /// counts as 10 + 6 = 16.
    /// </summary>
    internal const float StairCost = 3f;
    /// <summary>
    /// A chest that already keeps a settlement rule with the kind gets this bonus in CostOf, and
    /// Judge only changes a settlement chest when the change gains more than this.
    /// </summary>
    internal const float Stay = 15f;
    /// <summary>
    /// The largest bonus in CostOf for what a chest already holds, scaled by the share of its used
    /// slots that hold the wanted kinds.
    /// </summary>
    internal const float HoldsMost = 20f;
    /// <summary>
    /// A chest given kinds from farther than this walk is marked Spare, and Take will not reach
    /// this far for any chest after a unit's first.
    /// </summary>
    internal const float FarLimit = 40f;
    /// <summary>
    /// Chests the steady plan may change per day; the first arrangement uses WaveChests instead.
    /// </summary>
    internal const int MostChangesADay = 2;
    /// <summary>
    /// Seconds between two looks of the sweep, unless a due PlanAt pulls a look earlier.
    /// </summary>
    private const float LookEvery = 15f;
    /// <summary>
    /// A changed chest signature schedules a plan this many seconds later, so that a few quick
    /// edits settle before replanning.
    /// </summary>
    private const float FollowAfter = 60f;
    /// <summary>
    /// A kind must sit refused with nowhere to go for this many seconds before NoteHomeless asks
    /// for a plan.
    /// </summary>
    private const float HomelessFor = 180f;
    /// <summary>
    /// The least gap between two plans that are triggered by homeless kinds.
    /// </summary>
    private const float HomelessReplanGap = 600f;
    /// <summary>
    /// Resorting reports a resort for this many seconds after the last applied change.
    /// </summary>
    internal const float ResortLasts = 600f;
    /// <summary>
    /// A cached route answer in ReachKnown is reused for this many seconds.
    /// </summary>
    private const float ReachKeptFor = 300f;
    /// <summary>
    /// The most chests one wave of the first arrangement changes, not counting claimed chests.
    /// </summary>
    internal const int WaveChests = 6;
    /// <summary>
    /// A new wave goes ahead once no more than this many strays remain in the settlement's chests.
    /// </summary>
    private const int WaveStraysLeft = 3;
    /// <summary>
    /// A new wave goes ahead after this many seconds even if strays remain.
    /// </summary>
    private const float WaveMost = 240f;
    /// <summary>
    /// Radius around the reference position that WhollyLoaded treats as loaded; the chests' extent
    /// and LoadedMargin are taken off it.
    /// </summary>
    private const float LoadedAround = 128f;
    private const float LoadedMargin = 8f;
    /// <summary>
    /// SampleWork halves its running sum and count once the count passes this, so later sightings
    /// weigh more.
    /// </summary>
    private const float WorkSamplesKept = 400f;
    /// <summary>
    /// Seconds the KnownPlayer cache lasts before it is rebuilt.
    /// </summary>
    private const float PlayersKeptFor = 10f;
    /// <summary>
    /// The least extent assumed for a settlement, even when its chests are all close to the stone.
    /// </summary>
    private const float DefaultExtent = 40f;
    /// <summary>
    /// Ledger key holding the most chests any peer has seen; ViewTrusted compares against it.
    /// </summary>
    private const string ZdoSeen = "inn_chest_plan_seen";
    /// <summary>
    /// Floor for Unit.Near: how many slots of a kind the rounds try to place close to its anchor
    /// before serving more distant demand.
    /// </summary>
    internal const int MostNearSlots = 40;
    /// <summary>
    /// A kind needs at least this many stacks in a chest before ClaimHabits lets the chest claim
    /// it.
    /// </summary>
    private const int ClaimLeast = 3;
    /// <summary>
    /// A kind needs at least this many stacks in an untold chest before KeepBulk keeps it there.
    /// </summary>
    private const int BulkLeast = 2;
    /// <summary>
    /// Cost per stack that CostOf adds when a chest would have to carry the stack out to hold only
    /// the given kinds.
    /// </summary>
    private const float EvictCost = 2f;

    /// <summary>
    /// Wave rank of a group in the first arrangement, lowest first; Apply ranks claimed chests at
    /// -1 and the catch-all chest at 7, so the yard (6) comes just before the catch-all.
    /// </summary>
    private static int WaveOrder(Group group) => group switch {
        Group.Kitchen => 0,
        Group.Dock => 1,
        Group.Smelters => 2,
        Group.Smithy => 3,
        Group.Fields => 4,
        Group.Gate => 5,
        _ => 6
    };

    /// <summary>
    /// Lower is served first: the sort in Compute, ByRounds' rounds 0 to 3 and the order in ByGroup
    /// all follow this value.
    /// </summary>
    private static int Urgency(StockCategories.Kind kind) => kind switch {
        StockCategories.Kind.Meat or StockCategories.Kind.Food => 0,
        StockCategories.Kind.Seed or StockCategories.Kind.Material or StockCategories.Kind.Ammunition
            or StockCategories.Kind.Metal => 1,
        StockCategories.Kind.Brew or StockCategories.Kind.Skin => 2,
        _ => 3
    };

    // What each trade brings home.
    private static int Brings(SettlerRole role) => role switch {
        SettlerRole.Lumberjack => Bit(StockCategories.Kind.Material),
        SettlerRole.Miner => Bit(StockCategories.Kind.Material) | Bit(StockCategories.Kind.Metal),
        SettlerRole.Forager => Bit(StockCategories.Kind.Food) | Bit(StockCategories.Kind.Material),
        SettlerRole.Hunter => Bit(StockCategories.Kind.Meat) | Bit(StockCategories.Kind.Skin) | Bit(StockCategories.Kind.Trophy) | Bit(StockCategories.Kind.Material),
        SettlerRole.Fisherman => Bit(StockCategories.Kind.Meat),
        SettlerRole.Farmer => Bit(StockCategories.Kind.Food) | Bit(StockCategories.Kind.Seed),
        SettlerRole.Cook => Bit(StockCategories.Kind.Food),
        SettlerRole.Smith => Bit(StockCategories.Kind.Equipment) | Bit(StockCategories.Kind.Ammunition),
        SettlerRole.Caretaker => Bit(StockCategories.Kind.Metal),
        _ => 0
    };

    // Where a kind is kept, in order of preference.
    private static Group[] Chain(StockCategories.Kind kind) => kind switch {
        StockCategories.Kind.Meat => new[] { Group.Kitchen, Group.Dock, Group.Gate, Group.Centre },
        StockCategories.Kind.Food => new[] { Group.Kitchen, Group.Fields, Group.Centre },
        StockCategories.Kind.Brew => new[] { Group.Kitchen, Group.Centre },
        StockCategories.Kind.Seed => new[] { Group.Fields, Group.Kitchen, Group.Centre },
        StockCategories.Kind.Metal => new[] { Group.Smelters, Group.Smithy, Group.Gate, Group.Centre },
        StockCategories.Kind.Trophy or StockCategories.Kind.Skin => new[] { Group.Smithy, Group.Gate, Group.Centre },
        StockCategories.Kind.Ammunition or StockCategories.Kind.Equipment => new[] { Group.Smithy, Group.Centre },
        _ => new[] { Group.Centre }
    };

    /// <summary>
    /// The reason stored with a chest for its anchor; Centre and any unlisted group give InTheYard.
    /// </summary>
    private static Why ReasonOf(Group group) => group switch {
        Group.Kitchen => Why.BesideKitchen,
        Group.Smithy => Why.BesideSmithy,
        Group.Fields => Why.BesideFields,
        Group.Dock => Why.AtTheDock,
        Group.Gate => Why.ByTheGate,
        Group.Smelters => Why.BesideSmelters,
        _ => Why.InTheYard
    };

    /// <summary>
    /// Turns a kind into its mask bit; for example kind 3 gives 1 &lt;&lt; 3 = 8.
    /// </summary>
    private static int Bit(StockCategories.Kind kind) => 1 << (int)kind;

    /// <summary>
    /// Returns the stone's sweep memory and creates it on first use, so a plan computed by any
    /// caller keeps its homeless and work samples between calls.
    /// </summary>
    private static State StateOf(Frithstone stone) {
        if (!States.TryGetValue(stone, out var state)) {
            // Pruning happens only when the map grows past 64 entries; it drops keys that compare
            // equal to null, which for a Unity object includes a destroyed stone.
            if (States.Count > 64) {
                var gone = new List<Frithstone>();
                foreach (var key in States.Keys) {
                    if (key == null) {
                        gone.Add(key);
                    }
                }

                foreach (var key in gone) {
                    States.Remove(key);
                }
            }

            // A new state has no plan scheduled, since PlanAt starts at -1.
            state = new State();
            // -1 marks that a kind has not been seen homeless, which NoteHomeless relies on to
            // stamp the first sighting.
            for (var i = 0; i < KindCount; i++) {
                state.HomelessSince[i] = -1f;
            }

            States[stone] = state;
        }

        return state;
    }

    /// <summary>
    /// The switch is the ledger's "inn_chest_plan" bool; a missing ZDO or key reads as off.
    /// </summary>
    internal static bool IsOn(ZDO stone) => stone != null && stone.GetBool("inn_chest_plan", false);
    /// <summary>switch is on</summary>
    internal static bool IsOn(Frithstone stone) =>
        stone != null && IsOn(stone.LedgerZdo);

    /// <summary>The nearest Frithstone whose bounds cover the chest.</summary>
    internal static Frithstone StoneFor(Container chest) {
        // A chest with no Container has no stone.
        if (chest == null) {
            return null;
        }

        // Distances here are horizontal only, so a chest under or over a stone's centre measures
        // by its ground position.
        var at = chest.transform.position;
        Frithstone best = null;
        var bestDistance = float.MaxValue;
        foreach (var stone in Frithstone.Instances) {
            if (stone == null || stone.LedgerZdo == null) {
                continue;
            }

            var distance = Utils.DistanceXZ(stone.transform.position, at);
            // Only stones whose bounds cover the chest compete, and the nearest of them wins, so
            // where two settlements overlap each chest belongs to one stone.
            if (distance < bestDistance && stone.CoversPoint(at, 18f)) {
                best = stone;
                bestDistance = distance;
            }
        }

        return best;
    }

    /// <summary>Its settlement arranges its chests.</summary>
    internal static bool OnFor(Container chest) =>
        StoneFor(chest)?.LedgerZdo is { } zdo && !Utangard.Is(zdo) && IsOn(zdo);

    /// <summary>Set by the settlement and told what it holds, with the switch on.</summary>
    internal static bool SetBySettlementNow(Container chest) =>
        ChestSortRules.BySettlement(chest) && ChestSortRules.WasToldWhatItHolds(chest) && OnFor(chest);

    /// <summary>
    /// Why the settlement would not take this chest, or "" when it
    /// would: kept out, named, a private chest, or built by a known
    /// player who does not manage the settlement.
    /// </summary>
    internal static string KeptByPlayer(Container box, Frithstone stone, bool keptOutCounts = true) {
        // Reasons are checked in this order and the first that holds is returned; with
        // keptOutCounts false the kept-out flag is ignored, as MaySet does.
        if (keptOutCounts && ChestSortRules.KeptOut(box)) {
            return "kept out";
        }
        // Any label makes the chest the player's, whatever its text.
        if (ChestSortRules.LabelOf(box).Length > 0) {
            return "named";
        }
        if (box.m_privacy == Container.PrivacySetting.Private) {
            return "a personal chest";
        }
        // The Piece may sit on the chest itself or on a parent object; without one the creator
        // reads as 0 and no builder test is made.
        var piece = box.GetComponent<Piece>() ?? box.GetComponentInParent<Piece>();
        var creator = piece != null
            ? piece.GetCreator()
            : 0L;
        // A builder keeps the chest only when all hold: there is a stone, the creator is known to
        // the world, does not manage the stone, and the chest was not raised by the settlement. An
        // unknown creator does not keep it.
        if (stone != null && creator != 0L && !stone.CanManage(creator) && !RaisedBySettlement(box, creator)
            && KnownPlayer(stone, creator)) {
            return $"built by {creator}, who does not manage the settlement";
        }

        return string.Empty;
    }

    // Cached, not scanned per chest: the check runs for every chest.
    private static readonly HashSet<long> Players = new();
    /// <summary>
    /// Negative infinity makes the first KnownPlayer call fill the cache.
    /// </summary>
    private static float _playersAt = float.NegativeInfinity;

    /// <summary>
    /// A player the world knows: online now, a ward's builder or one it
    /// permits, or a bed's owner.
    /// </summary>
    private static bool KnownPlayer(Frithstone stone, long id) {
        // The cache is rebuilt at most every PlayersKeptFor seconds; between rebuilds, players who
        // join are missed until the next one.
        if (Time.time - _playersAt >= PlayersKeptFor) {
            _playersAt = Time.time;
            Players.Clear();
            foreach (var player in Player.GetAllPlayers()) {
                if (player != null) {
                    Players.Add(player.GetPlayerID());
                }
            }

            // Ward builders and bed owners count as known even when they are offline.
            foreach (var area in PrivateArea.m_allAreas) {
                if (area?.m_piece != null) {
                    Players.Add(area.m_piece.GetCreator());
                }
            }

            foreach (var bed in SceneObjectCache.Get<Bed>()) {
                if (bed != null) {
                    Players.Add(bed.GetOwner());
                }
            }
        }

        // The stone's owner is always known, whether or not the cache holds the id.
        if (id == stone.OwnerId || Players.Contains(id)) {
            return true;
        }

        // Ward permissions are asked live rather than cached, as PrivateArea.IsPermitted answers
        // per id.
        foreach (var area in PrivateArea.m_allAreas) {
            if (area != null && area.IsPermitted(id)) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A chest raised from a blueprint, or one built under the account
    /// of one of the settlers.
    /// </summary>
    private static bool RaisedBySettlement(Container box, long builder) {
        // A non-empty "inn_bp_file" string on the chest's ZDO marks a chest raised from a
        // blueprint.
        var nview = box.m_nview;
        if (nview != null && nview.IsValid()
            && nview.GetZDO() is { } zdo
            && zdo.GetString("inn_bp_file", string.Empty).Length > 0) {
            return true;
        }
        // Otherwise the builder counts as the settlement when the id matches a loaded valid
        // settler's UserID; settlers that are not loaded are not checked.
        foreach (var other in SettlerController.Instances) {
            if (other != null && other.IsValidSettler
                && other.PersistentId.UserID == builder) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A chest the settlement may set: its settlement arranges its
    /// chests, it is not left alone or a trade chest, and the player
    /// does not keep it (<see cref="KeptByPlayer"/>).
    /// </summary>
    internal static bool MaySet(Container chest) {
        // The same gates as OnFor, then the exclusions; KeptByPlayer is asked with keptOutCounts
        // false, so a kept-out chest can still pass here.
        var stone = StoneFor(chest);
        return stone?.LedgerZdo is { } zdo && !Utangard.Is(zdo) && IsOn(zdo)
&& !ChestSortRules.LeftAlone(chest) && !TradeChest.Is(chest) && KeptByPlayer(chest, stone, false).Length == 0;
    }

    /// <summary>Whether this client manages the chest's settlement.</summary>
    internal static bool ManagedHere(Container chest) {
        // False when no stone covers the chest or no local player exists.
        var stone = StoneFor(chest);
        var local = Player.m_localPlayer;
        return stone != null && local != null && stone.CanManage(local.GetPlayerID());
    }

    /// <summary>
    /// The stone of a chest whose settlement this client manages, or null.
    /// </summary>
    internal static Frithstone ManagedStoneFor(Container chest) {
        // Like ManagedHere, but a ledger for which Utangard.Is holds yields null even for a
        // manager.
        var stone = StoneFor(chest);
        var zdo = stone?.LedgerZdo;
        var local = Player.m_localPlayer;
        return zdo != null && !Utangard.Is(zdo) && local != null && stone.CanManage(local.GetPlayerID())
? stone
            : null;
    }

    /// <summary>How many chests the settlement would arrange.</summary>
    internal static int WouldSet(Frithstone stone) {
        // Without a loaded resident nothing can be scanned, so the count is 0 rather than a guess.
        var s = stone != null ? ResidentOf(stone) : null;
        if (s == null) {
            return 0;
        }

        // Only chests Scan marks Plannable count: untold or settlement-told ones that the player
        // does not keep.
        var count = 0;
        foreach (var chest in Scan(stone, s, out _)) {
            count += chest.Plannable ? 1 : 0;
        }

        return count;
    }

    /// <summary>
    /// Turning the switch on or off in the Frithstone window: the change
    /// rides on the stone's ledger ZDO, and a hand over or a put back is
    /// done at once on the peer that holds the stone.
    /// </summary>
    internal static void ApplySwitch(Frithstone stone, bool on, bool handOver = false, bool putBack = false) {
        // No ledger, or a ledger for which Utangard.Is holds, leaves everything unchanged.
        if (stone?.LedgerZdo is not { } zdo || Utangard.Is(zdo)) {
            return;
        }
        // Switch runs only on a real change, so choosing the same state again does not restart the
        // first arrangement.
        if (zdo.GetBool("inn_chest_plan", false) != on) {
            Switch(stone, zdo, on);
        }
        // The flag is set before the attempt so that, if HandOverNow returns early on a peer that
        // does not own the stone or is not fully loaded, the owner's sweep finishes the job.
        if (on && handOver) {
            zdo.Set("inn_chest_plan_handover", true);
            HandOverNow(stone, zdo);
        }
        // A put back is taken whether the switch is going on or off.
        if (putBack) {
            zdo.Set("inn_chest_plan_putback", true);
            PutBackNow(stone, zdo);
        }
    }

    /// <summary>
    /// Sets the switch: going on starts a first arrangement, going off
    /// releases the settlement's chests; either way the plan starts afresh.
    /// </summary>
    private static void Switch(Frithstone stone, ZDO zdo, bool on) {
        // Turning on also raises the full flag for the first arrangement; turning off raises the
        // release flag, so Tick runs ReleaseAll until every chest is released.
        zdo.Set("inn_chest_plan", on);
        zdo.Set("inn_chest_plan_full", on);
        zdo.Set("inn_chest_plan_release", !on);
        // Going off zeroes the counts that Note shows, so the window does not show a stale plan.
        if (!on) {
            zdo.Set("inn_chest_plan_kept", 0);
            zdo.Set("inn_chest_plan_waiting", 0);
            zdo.Set("inn_chest_plan_short", 0);
        }
        // Clearing Signed makes the next look take a fresh signature rather than treating the new
        // state as a change; a PlanAt of now lets Tick skip its LookEvery wait.
        var state = StateOf(stone);
        state.Signed = false;
        state.PlanAt = on ? Time.time : -1f;
        state.WaveAt = -1f;
        state.Waves = 0;
        Diagnostics.Log($"Innangard[sorting]: {SettlementName.Of(stone)} - the settlement " +
                        (on
                            ? "arranges its own chests now"
                            : "no longer arranges its chests; every chest keeps the rule it has, as the player's"));
    }

    /// <summary>
    /// The hand over, done at once: every chest the player set in the
    /// settlement's bounds, and does not keep, is the settlement's from
    /// this moment. Only the peer that holds the stone does it, once the
    /// whole settlement is loaded. The sweep keeps the job while a chest
    /// is held open by another player, and a plan is applied straight
    /// after.
    /// </summary>
    private static void HandOverNow(Frithstone stone, ZDO zdo) {
        // Only the network owner acts, and only with a loaded resident to scan from; otherwise the
        // flag stays set for the sweep.
        if (ResidentOf(stone) is not { } s || !stone.IsNetworkOwner) {
            return;
        }
        var chests = Scan(stone, s, out _);
        // A partly loaded settlement returns without touching anything, leaving the job for a
        // later look from nearer.
        if (!WhollyLoaded(stone, ExtentOf(stone, chests))) {
            return;
        }
        var handed = 0;
        var busy = 0;
        foreach (var chest in chests) {
            // Chests without a player rule, and those the player keeps (including kept out), are
            // skipped.
            if (!ChestSortRules.SetByPlayer(chest.Box) || KeptByPlayer(chest.Box, stone).Length != 0) {
                continue;
            }
            // Outcomes other than Changed and Waiting count toward neither total.
            switch (ChestSortRules.HandOver(chest.Box)) {
                case ChestSortRules.Outcome.Changed: handed++; break;
                case ChestSortRules.Outcome.Waiting:
                    busy++;
                    break;
            }
        }
        // A chest another player holds open keeps the job open: that
        // chest is handed over when the holder lets go.
        if (busy == 0) {
            // With no chest busy the job is done; any busy chest leaves the flag set, so the sweep
            // calls HandOverNow again.
            zdo.Set("inn_chest_plan_handover", false);
        }
        // Nothing handed over means nothing to replan.
        if (handed == 0) {
            return;
        }
        Diagnostics.Log($"Innangard[sorting]: {SettlementName.Of(stone)} - the player handed {handed} chest(s) over to the settlement" +
                        (busy > 0 ? $"; {busy} held by another player, to follow" : string.Empty));
        var state = StateOf(stone);
        // Scanned again, since the handed chests have just changed their rules and the first scan
        // no longer shows them as the settlement's.
        var managed = Scan(stone, s, out var typical);
        var plan = Compute(stone, s, managed, typical, state.HomelessMask, WorkedAt(state));
        if (plan == null) {
            return;
        }

        // The current full flag decides whether this counts as a wave or draws on the daily
        // allowance.
        Apply(stone, zdo, plan, zdo.GetBool("inn_chest_plan_full", false), out var changed, out var pending);
        state.Last = plan;
        // Cleared so the sweep re-signs next look instead of scheduling another plan for the
        // change it has just made.
        state.Signed = false;
        if (changed > 0) {
            // A stamp that makes Tick's wave wait start from this plan.
            state.WaveAt = Time.time;
        }
    }

    /// <summary>
    /// The put back, done at once: every chest of the settlement's in
    /// its bounds takes back the rule the player set it. The sweep keeps
    /// the job until the whole settlement is loaded and no chest is left
    /// waiting or refused.
    /// </summary>
    private static void PutBackNow(Frithstone stone, ZDO zdo) {
        // As in HandOverNow, only the owner with a loaded resident acts.
        if (ResidentOf(stone) is not { } s || !stone.IsNetworkOwner) {
            return;
        }
        // Chests are restored even if some of the settlement is unloaded; the flag only clears
        // once everything is loaded, so unloaded chests are caught later.
        var chests = Scan(stone, s, out _);
        var restored = 0;
        var busy = 0;
        foreach (var chest in chests) {
            // Waiting and Refused both count as busy, so a chest that is open elsewhere or refused
            // keeps the job alive.
            switch (ChestSortRules.PutBack(chest.Box)) {
                case ChestSortRules.Outcome.Changed: restored++; break;
                case ChestSortRules.Outcome.Waiting:
                case ChestSortRules.Outcome.Refused:
                    busy++;
                    break;
            }
        }
        if (busy == 0 && WhollyLoaded(stone, ExtentOf(stone, chests))) {
            zdo.Set("inn_chest_plan_putback", false);
        }
        if (restored > 0) {
            Diagnostics.Log($"Innangard[sorting]: {SettlementName.Of(stone)} - {restored} chest(s) have the player's own rule back");
        }
    }

    /// <summary>
    /// The counts the player sees for the switch: how many chests the
    /// settlement would arrange, how many the player set that a hand over
    /// would take, and how many were handed over already.
    /// </summary>
    internal static void CountForSwitch(Frithstone stone, out int wouldSet, out int handable, out int handedOver) {
        // All three counts are 0 when no resident is loaded.
        wouldSet = 0;
        handable = 0;
        handedOver = 0;
        var s = stone != null ? ResidentOf(stone) : null;
        if (s == null) {
            return;
        }

        foreach (var chest in Scan(stone, s, out _)) {
            wouldSet += chest.Plannable ? 1 : 0;
            // Counted the same way HandOverNow decides, including the kept-out check, so the
            // window's number matches what a hand over would take.
            handable += ChestSortRules.SetByPlayer(chest.Box)
&& KeptByPlayer(chest.Box, stone).Length == 0
                ? 1
                : 0;
            // A chest counts as handed over while ChestSortRules still holds the rule it had
            // before the plan.
            handedOver += ChestSortRules.HasBeforePlan(chest.Box) ? 1 : 0;
        }
    }

    /// <summary>
    /// Whether the settler's settlement changed its chests within the
    /// last ten minutes.
    /// </summary>
    internal static bool Resorting(SettlerController s) {
        // Answers false off-network, with no stone or ledger, or with the switch off.
        if (s == null || ZNet.instance == null) {
            return false;
        }

        if (Frithstone.FindFor(s.Home, s.OwnerId)?.LedgerZdo is not { } zdo
            || !zdo.GetBool("inn_chest_plan", false)) {
            return false;
        }

        // The stamp is ZNet time in ticks, 0 when never applied; 600 s is 6,000,000,000 ticks at
        // 100 ns each.
        var applied = zdo.GetLong("inn_chest_plan_applied", 0L);
        return applied > 0
&& ZNet.instance.GetTime().Ticks - applied < TimeSpan.FromSeconds(ResortLasts).Ticks;
    }

    /// <summary>The sweep, on the peer that holds the stone.</summary>
    internal static void Tick(Frithstone stone) {
        // Only the peer that owns the stone writes plans, so two peers never apply different ones.
        if (stone == null || !stone.IsNetworkOwner) {
            return;
        }

        var zdo = stone.LedgerZdo;
        if (zdo == null) {
            return;
        }

        var on = zdo.GetBool("inn_chest_plan", false);
        var release = zdo.GetBool("inn_chest_plan_release", false);
        var putBack = zdo.GetBool("inn_chest_plan_putback", false);
        // Off with no release or put back pending means there is no work, and no state is created.
        if (!on && !release && !putBack) {
            return;
        }

        var state = StateOf(stone);
        var now = Time.time;
        // Looks come every LookEvery seconds, but a switch that is on with a due PlanAt, as Switch
        // sets it, is served at once.
        if (now < state.NextLook && !(on && state.PlanAt >= 0f && now >= state.PlanAt)) {
            return;
        }

        // The next look is scheduled before any early return below, so a failing look is not
        // retried every frame.
        state.NextLook = now + LookEvery;
        var s = ResidentOf(stone);
        if (s == null) {
            return;
        }

        using (Perf.Measure("chestplan.tick")) {
            // Put back and hand over run before the scan, so the scan sees the rules they leave
            // behind.
            if (putBack) {
                PutBackNow(stone, zdo);
            }

            if (on && zdo.GetBool("inn_chest_plan_handover", false)) {
                HandOverNow(stone, zdo);
            }

            var chests = Scan(stone, s, out var typical);
            var extent = ExtentOf(stone, chests);
            // From too far away some chests would be missing, and a plan from that view would move
            // items into the wrong chests, so the look stops here.
            if (!WhollyLoaded(stone, extent)) {
                // The unloaded notice is logged once per stretch, and cleared below once the
                // settlement is loaded again.
                if (!state.SaidUnloaded) {
                    state.SaidUnloaded = true;
                    Diagnostics.Log($"Innangard[sorting]: {SettlementName.Of(stone)} - its chests reach {extent:0} m from the stone, " +
                                    "and this player is too far from it for all of them to be loaded; they are planned from nearer");
                }

                return;
            }

            state.SaidUnloaded = false;
            // With the switch off only the release remains, and planning is skipped.
            if (!on) {
                ReleaseAll(stone, s, zdo);
                return;
            }

            if (Utangard.Is(zdo)) {
                return;
            }

            // A view with fewer chests than some peer has seen is not planned from; the trust also
            // raises the shared count.
            var trusted = ViewTrusted(stone, zdo, chests.Count);
            if (!trusted) {
                return;
            }

            // Stores the extent on the ledger so that a later ExtentOf, on any peer, allows for
            // far chests even when they are not loaded there.
            KeepExtent(stone, zdo, chests);
            SampleWork(stone, state);
            // The first look after a reset only records the signature; later differences mean
            // chests or trades changed.
            var signature = SignatureOf(stone, chests);
            if (!state.Signed) {
                state.Signed = true;
                state.Signature = signature;
            } else if (signature != state.Signature) {
                state.Signature = signature;
                // An already scheduled plan keeps its time, so a run of changes does not keep
                // pushing it back.
                if (state.PlanAt < 0f) {
                    state.PlanAt = now + FollowAfter;
                }
            }

            // The first look on a new day schedules a plan at once, which is what spends the next
            // day's allowance.
            var today = Newcomers.Today;
            if (state.Morning != today) {
                state.Morning = today;
                if (state.PlanAt < 0f) {
                    state.PlanAt = now;
                }
            }

            // A long-homeless kind forces a plan at most once per HomelessReplanGap, and only when
            // none is already scheduled.
            if (NoteHomeless(state, chests, now) && now - state.LastHomelessPlan >= HomelessReplanGap && state.PlanAt < 0f) {
                state.LastHomelessPlan = now;
                state.PlanAt = now;
            }

            var full = zdo.GetBool("inn_chest_plan_full", false);
            // Outside a first arrangement a plan runs only when scheduled and due.
            if (!full && (state.PlanAt < 0f || now < state.PlanAt)) {
                return;
            }

            // During the first arrangement, after a wave the next one waits for strays to be
            // carried off: for example, with a wave at 100 s and 5 strays at 200 s it waits, but
            // at 340 s it goes anyway.
            if (full && state.WaveAt >= 0f && now - state.WaveAt < WaveMost && StraysIn(chests) > WaveStraysLeft) {
                return;
            }

            // Cleared before computing, so a null plan or an early return does not repeat every
            // look.
            state.PlanAt = -1f;
            var plan = Compute(stone, s, chests, typical, state.HomelessMask, WorkedAt(state));
            if (plan == null) {
                return;
            }

            var waiting = Apply(stone, zdo, plan, full, out var changed, out var pending);
            state.Last = plan;
            // Only waves that changed a chest are counted and re-stamped.
            if (full) {
                if (changed > 0) {
                    state.WaveAt = now;
                    state.Waves++;
                }

                // The first arrangement ends once a plan leaves nothing waiting for allowance and
                // nothing waiting on a holder; from then on the daily allowance applies.
                if (waiting == 0 && pending == 0 && trusted) {
                    zdo.Set("inn_chest_plan_full", false);
                    Diagnostics.Log($"Innangard[sorting]: {plan.Name} - the first arrangement is written, in {state.Waves} wave(s)");
                    state.WaveAt = -1f;
                }
            }

            // Chests asked of their holders are retried 30 s later rather than at the next daily
            // or signature trigger.
            if (pending > 0) {
                state.PlanAt = now + 30f;
            }

            // The summary is logged when something changed or when its text differs from the last
            // one, so repeated identical looks stay quiet.
            var said = $"plan for {plan.Name}: {plan.Chests.Count} chests, {plan.Fixed} fixed, " +
                       $"{plan.Given} given, {plan.OddsAndEnds} odds and ends, {plan.Left} left" +
                       (plan.Locked > 0 ? $", {plan.Locked} open or being filled" : string.Empty) +
                       $"; kinds short: {KindsNamed(plan.ShortMask, "none")}; changing {changed} now, {waiting} waiting" +
                       (pending > 0 ? $", {pending} asked of their holders" : string.Empty) +
                       (full ? $" (first arrangement, wave {state.Waves}, at most {WaveChests} chests a wave)" : string.Empty);
            if (changed > 0 || said != state.Said) {
                state.Said = said;
                Diagnostics.Log("Innangard[sorting]: " + said);
            }
        }
    }

    /// <summary>A loaded settler who lives under the stone, or null.</summary>
    internal static SettlerController ResidentOf(Frithstone stone) {
        // The first valid settler homed under the stone serves as the resident for the whole
        // settlement; which one is found depends on the order of SettlerController.Instances.
        foreach (var settler in SettlerController.Instances) {
            if (settler != null && settler.IsValidSettler && stone.HomesResident(settler.HomePosition, settler.OwnerId)) {
                return settler;
            }
        }

        return null;
    }

    /// <summary>How far the settlement's chests reach from the stone, as last kept or seen now.</summary>
    private static float ExtentOf(Frithstone stone, List<Chest> chests) {
        // The extent is the largest of the default, the stored ledger value and any chest seen
        // now, so it never shrinks below what was once recorded.
        var extent = DefaultExtent;
        var zdo = stone.LedgerZdo;
        if (zdo != null) {
            extent = Mathf.Max(extent, zdo.GetFloat("inn_chest_plan_extent", 0f));
        }

        if (chests != null) {
            foreach (var chest in chests) {
                extent = Mathf.Max(extent, Utils.DistanceXZ(chest.At, stone.transform.position));
            }
        }

        return extent;
    }

    /// <summary>Whether this peer stands near enough for every chest of the settlement to be loaded.</summary>
    private static bool WhollyLoaded(Frithstone stone, float extent) {
        // With the default extent of 40 the reference position must be within 128 − 40 − 8 = 80 m
        // of the stone; an extent of 120 or more can never be wholly loaded.
        if (ZNet.instance == null) {
            return false;
        }

        return Utils.DistanceXZ(ZNet.instance.GetReferencePosition(), stone.transform.position) <= LoadedAround - extent - LoadedMargin;
    }

    /// <summary>
    /// Only the chests seen now count; with none the extent stays 0 and nothing is written.
    /// </summary>
    private static void KeepExtent(Frithstone stone, ZDO zdo, List<Chest> chests) {
        var extent = 0f;
        foreach (var chest in chests) {
            extent = Mathf.Max(extent, Utils.DistanceXZ(chest.At, stone.transform.position));
        }

        // Writes only on a change of more than 2 m, which keeps the ZDO from being written every
        // look.
        if (extent > 0f && Mathf.Abs(zdo.GetFloat("inn_chest_plan_extent", 0f) - extent) > 2f) {
            zdo.Set("inn_chest_plan_extent", extent);
        }
    }

    /// <summary>Notes where residents who come in at the gate work outside the settlement.</summary>
    private static void SampleWork(Frithstone stone, State state) {
        // Samples only gate-going residents of this stone who stand outside its bounds, so the
        // average falls on their outside work.
        foreach (var settler in SettlerController.Instances) {
            if (settler == null || !settler.IsValidSettler || !Workplaces.ComesInAtTheGate(settler.Role)
                || !stone.HomesResident(settler.HomePosition, settler.OwnerId) || stone.CoversPoint(settler.Position, 18f)) {
                continue;
            }

            state.WorkSum += settler.Position;
            state.WorkCount++;
        }

        // Halving keeps the mean but lets newer sightings weigh more; for example, a count of 401
        // becomes 200.5.
        if (state.WorkCount > WorkSamplesKept) {
            state.WorkSum *= 0.5f;
            state.WorkCount *= 0.5f;
        }
    }

    /// <summary>
    /// The negated test also returns null for a NaN count; otherwise the result is the mean sampled
    /// position.
    /// </summary>
    private static Vector3? WorkedAt(State state) {
        if (!(state.WorkCount >= 1f)) {
            return null;
        }

        return state.WorkSum / state.WorkCount;
    }

    /// <summary>Stacks in the settlement's chests that their chest refuses and another has room for.</summary>
    private static int StraysIn(List<Chest> chests) {
        // Only settlement-told chests with fixed kinds are checked, since a catch-all refuses
        // nothing that matters here.
        var strays = 0;
        foreach (var chest in chests) {
            if (!chest.Settlements || !chest.Told || chest.CatchAll) {
                continue;
            }

            foreach (var item in chest.Box.GetInventory().GetAllItems()) {
                if (item?.m_shared != null && ChestSortRules.IsSortable(item)
                    && ChestSortRules.Refuses(chest.Box, item.m_shared.m_name) && AnyRoomFor(chests, chest, item)) {
                    strays++;
                }
            }
        }

        return strays;
    }

    /// <summary>With the switch off, every chest the settlement set keeps its rule as the player's.</summary>
    private static void ReleaseAll(Frithstone stone, SettlerController s, ZDO zdo) {
        // Walks every loaded container rather than a Scan list, so chests the settlement set are
        // released even if Scan would skip them.
        var left = 0;
        var released = 0;
        foreach (var box in SceneObjectCache.Get<Container>()) {
            if (!Ours(stone, s, box) || !ChestSortRules.BySettlement(box)) {
                continue;
            }

            if (ChestSortRules.ReleaseBySettlement(box, false) == ChestSortRules.Outcome.Changed) {
                released++;
            } else {
                left++;
            }
        }

        // The release flag stays until no chest is left unreleased; Tick calls ReleaseAll again
        // each look while the switch is off.
        if (left == 0) {
            zdo.Set("inn_chest_plan_release", false);
        }

        if (released > 0) {
            Diagnostics.Log($"Innangard[sorting]: {SettlementName.Of(stone)} - {released} chest(s) keep the settlement's rule as the player's" +
                            (left > 0 ? $"; {left} still to do" : string.Empty));
        }
    }

    /// <summary>A stationary chest in the settlement, under this stone, that its owner may open.</summary>
    internal static bool Ours(Frithstone stone, SettlerController s, Container box) {
        // The cheap checks come first; a chest is the settlement's only if it is a valid, active,
        // stationary player chest inside the settlement area that is not a settler's inventory, a
        // trade chest, or one ChestSortRules devours or leaves alone.
        if (box == null || box is SettlerInventory || !box.gameObject.activeInHierarchy || box.m_nview == null
            || !box.m_nview.IsValid() || TradeChest.Is(box) || ChestSortRules.Devours(box) || ChestSortRules.LeftAlone(box)
            || !ChestSortRules.IsStationaryPlayerChest(box) || !s.InSettlementArea(box.transform.position)) {
            return false;
        }

        // The nearest covering stone must be this one, matching StoneFor, so overlapping
        // settlements do not both claim a chest.
        if (StoneFor(box) != stone) {
            return false;
        }

        // The settlement owner must be able to open it and be admitted by every ward over it.
        return box.CheckAccess(s.SettlementOwnerId) && WardAdmits(s.SettlementOwnerId, box.transform.position);
    }

    /// <summary>
    /// Every enabled ward whose area holds the point must be built by the owner or permit the
    /// owner; with no such ward the answer is true.
    /// </summary>
    private static bool WardAdmits(long owner, Vector3 point) {
        foreach (var area in PrivateArea.m_allAreas) {
            if (area == null || !area.IsEnabled() || !area.IsInside(point, 0f)) {
                continue;
            }

            var builder = area.m_piece != null ? area.m_piece.GetCreator() : 0L;
            if (builder != owner && !area.IsPermitted(owner)) {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Whether this peer sees as many chests as any peer has seen: a view
    /// with fewer is not planned from, unless it is the owner's own.
    /// </summary>
    private static bool ViewTrusted(Frithstone stone, ZDO zdo, int seen) {
        // An empty view is never trusted, so a peer that has not loaded any chest cannot plan.
        if (seen == 0) {
            return false;
        }

        var known = zdo.GetInt(ZdoSeen, 0);
        var owner = Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == stone.OwnerId;
        // A larger view raises the shared count; the stone owner's own view resets it even when
        // smaller. For example, with 12 known, the owner seeing 10 writes 10 and plans, while
        // another peer seeing 10 does not.
        if (seen > known || (owner && seen != known)) {
            zdo.Set(ZdoSeen, seen);
            return true;
        }

        return seen >= known;
    }

    /// <summary>
    /// The settlement's chests as they stand, and the typical stack size
    /// of each kind. With <paramref name="asHandedOver"/> every chest the
    /// player set is read as if it were handed over.
    /// </summary>
    internal static List<Chest> Scan(Frithstone stone, SettlerController s, out int[] typical, bool asHandedOver = false) {
        // StackSum and StackCount are shared buffers; they are cleared here and read into typical
        // before Scan returns.
        Array.Clear(StackSum, 0, KindCount);
        Array.Clear(StackCount, 0, KindCount);
        var chests = new List<Chest>();
        foreach (var box in SceneObjectCache.Get<Container>()) {
            if (!Ours(stone, s, box)) {
                continue;
            }

            var inventory = box.GetInventory();
            if (inventory == null) {
                continue;
            }

            var chest = new Chest {
                Box = box,
                At = box.transform.position,
                Slots = inventory.GetWidth() * inventory.GetHeight(),
                Mask = ChestSortRules.KindsOf(box),
                CatchAll = ChestSortRules.IsCatchAll(box),
                Listed = ChestSortRules.IsConfigured(box),
                Told = ChestSortRules.WasToldWhatItHolds(box),
                Settlements = ChestSortRules.BySettlement(box)
            };
            // In the as-handed-over view (Report with all) a player chest that may be handed over
            // and is not kept is read as untold.
            if (asHandedOver && ChestSortRules.MayHandOver(box) && KeptByPlayer(box, stone).Length == 0) {
                chest.Mask = 0;
                chest.CatchAll = false;
                chest.Listed = false;
                chest.Told = false;
                chest.Settlements = false;
            }

            // Kept out comes first; otherwise a chest the player told keeps "the player's rule",
            // else any reason KeptByPlayer gives.
            chest.Keeps = ChestSortRules.KeptOut(box)
                ? "kept out"
                : chest.Told && !chest.Settlements
                    ? "the player's rule"
                    : KeptByPlayer(box, stone);
            // Plannable means untold or settlement-set, and not kept for any reason.
            chest.Plannable = (!chest.Told || chest.Settlements) && chest.Keeps.Length == 0;
            // An open chest, or one with slots spoken for by a chore, is left alone this plan but
            // still counts toward fixed room.
            chest.Locked = SettlementStorage.InUse(box) || SettlementChores.SlotsSpokenFor(box, ZDOID.None) > 0;
            foreach (var item in inventory.GetAllItems()) {
                if (item?.m_shared == null || !ChestSortRules.IsSortable(item)) {
                    continue;
                }

                // Items whose kind falls outside the known range are not counted at all.
                var kind = (int)StockCategories.Of(item.m_shared.m_name);
                if (kind < 0 || kind >= KindCount) {
                    continue;
                }

                // One item stack counts as one slot of its kind; Used is the sum of these sortable
                // stacks.
                chest.KindSlots[kind]++;
                chest.Used++;
                // The typical size is the average maximum stack, not the actual count: stacks with
                // maximums 50, 50 and 20 give 120 / 3 = 40.
                StackSum[kind] += Mathf.Max(1, item.m_shared.m_maxStackSize);
                StackCount[kind]++;
            }

            chests.Add(chest);
        }

        typical = new int[KindCount];
        for (var k = 0; k < KindCount; k++) {
            // Kinds no chest holds today fall back to the TypicalStack table.
            typical[k] = StackCount[k] > 0 ? Mathf.Max(1, StackSum[k] / StackCount[k]) : TypicalStack[k];
        }

        return chests;
    }

    /// <summary>
    /// Mixes the chest count, each chest's instance id weighted by plannability, and the resident
    /// roles; any change in these makes Tick schedule a plan.
    /// </summary>
    private static int SignatureOf(Frithstone stone, List<Chest> chests) {
        var signature = chests.Count * 7919;
        foreach (var chest in chests) {
            signature += chest.Box.GetInstanceID() * (chest.Plannable ? 31 : 17);
        }

        signature = signature * 397 + CraftsHere(stone);
        return signature;
    }

    /// <summary>
    /// A bit per role present among the stone's residents; only its presence counts, not the number
    /// of residents.
    /// </summary>
    private static int CraftsHere(Frithstone stone) {
        var roles = 0;
        foreach (var settler in SettlerController.Instances) {
            if (settler != null && settler.IsValidSettler && stone.HomesResident(settler.HomePosition, settler.OwnerId)) {
                roles |= 1 << (int)settler.Role;
            }
        }

        return roles;
    }

    /// <summary>
    /// Notes the kinds that sit refused in a chest with no room for them
    /// elsewhere; true when one has done so long enough to plan again.
    /// </summary>
    private static bool NoteHomeless(State state, List<Chest> chests, float now) {
        // Each item name is looked at once across all chests, through the seen set, so a name
        // found in several chests is judged at its first refusal check.
        var homeless = new bool[KindCount];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var chest in chests) {
            if (!chest.Told || chest.CatchAll) {
                continue;
            }

            foreach (var item in chest.Box.GetInventory().GetAllItems()) {
                if (item?.m_shared != null && ChestSortRules.IsSortable(item) && seen.Add(item.m_shared.m_name)
                    && ChestSortRules.Refuses(chest.Box, item.m_shared.m_name) && !AnyRoomFor(chests, chest, item)) {
                    // Marks the kind when its chest refuses it and no other chest has room.
                    homeless[(int)StockCategories.Of(item.m_shared.m_name)] = true;
                }
            }
        }

        var due = false;
        // The mask is rebuilt every look; a kind that has found room loses its start time.
        state.HomelessMask = 0;
        for (var k = 0; k < KindCount; k++) {
            if (!homeless[k]) {
                state.HomelessSince[k] = -1f;
                continue;
            }

            state.HomelessMask |= 1 << k;
            // The start is stamped at the first sighting and kept while the kind stays homeless.
            if (state.HomelessSince[k] < 0f) {
                state.HomelessSince[k] = now;
            }

            // Due once any kind has been homeless for HomelessFor seconds.
            due |= now - state.HomelessSince[k] >= HomelessFor;
        }

        return due;
    }

    private static bool AnyRoomFor(List<Chest> chests, Chest from, ItemDrop.ItemData item) {
        foreach (var chest in chests) {
            // A Precision of int.MaxValue is read as the chest not taking that item, and such a
            // chest is skipped.
            if (chest == from || ChestSortRules.Precision(chest.Box, item.m_shared.m_name) == int.MaxValue) {
                continue;
            }

            var inventory = chest.Box.GetInventory();
            // An empty slot, or free space on a matching stack, counts as room.
            if (inventory.GetEmptySlots() > 0 || inventory.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) > 0) {
                return true;
            }
        }

        return false;
    }

    /// <summary>Works out which kinds each of the settlement's chests should hold.</summary>
    internal static Result Compute(Frithstone stone, SettlerController s, List<Chest> chests = null, int[] typical = null,
        int homelessMask = 0, Vector3? workedAt = null) {
        // Returns null without a stone or a resident; every other caller gets a full Result.
        if (stone == null || s == null) {
            return null;
        }

        // Without a scan or typical sizes the plan scans for itself.
        if (chests == null || typical == null) {
            chests = Scan(stone, s, out typical);
        }

        var plan = new Result { Name = SettlementName.Of(stone) };
        plan.Chests.AddRange(chests);
        var home = stone.transform.position;
        // Counts residents per role by the role's int value; roles outside 0 to 31 are dropped.
        var roles = new int[32];
        foreach (var settler in SettlerController.Instances) {
            if (settler != null && settler.IsValidSettler && stone.HomesResident(settler.HomePosition, settler.OwnerId)) {
                var role = (int)settler.Role;
                if (role >= 0 && role < roles.Length) {
                    roles[role]++;
                }
            }
        }

        // A missing place leaves the group without an anchor; the kinds chained to it then fall
        // back to the next group in their chain.
        void AnchorAt(Group group, Workplaces.Place place) {
            if (place == null) {
                return;
            }

            plan.Anchors[group] = place.Centre;
            plan.AnchorWhat[group] = place.What.Length > 0 ? place.What : string.Join(", ", place.Kinds);
        }

        void AnchorFound(Group group, bool found, Vector3 at, string what) {
            if (!found) {
                return;
            }

            plan.Anchors[group] = at;
            plan.AnchorWhat[group] = what;
        }

        // Kitchen and smithy anchors come from hearths of cooks and smiths, and smelters from the
        // smelters found; each is set only when found.
        var cooks = Workplaces.Hearth(s, SettlerRole.Cook, out var kitchen, out var kitchenWhat);
        AnchorFound(Group.Kitchen, cooks, kitchen, kitchenWhat);
        var smiths = Workplaces.Hearth(s, SettlerRole.Smith, out var smithy, out var smithyWhat);
        AnchorFound(Group.Smithy, smiths, smithy, smithyWhat);
        var smelts = Workplaces.Smelters(s, out var smelters, out var smeltersWhat);
        AnchorFound(Group.Smelters, smelts, smelters, smeltersWhat);
        AnchorAt(Group.Fields, Workplaces.Of(s, SettlerRole.Farmer));
        AnchorAt(Group.Dock, Workplaces.Of(s, SettlerRole.Fisherman));
        // The gate anchor uses the mean outside work position, if any, to choose among gates.
        AnchorAt(Group.Gate, Workplaces.GateOf(s, workedAt));
        // Centre always exists, so any anchor lookup that falls back to Centre cannot miss.
        plan.Anchors[Group.Centre] = home;
        plan.AnchorWhat[Group.Centre] = "the Frithstone";
        // Need stays 0 for every kind when the ledger has no stored needs.
        var needs = stone.LedgerZdo != null ? NetNeeds.Read(stone.LedgerZdo) : null;
        for (var k = 0; k < KindCount; k++) {
            plan.Kinds[k] = new KindLine { Kind = (StockCategories.Kind)k };
        }

        // What the plan does not change keeps room for its kinds already.
        foreach (var chest in chests) {
            // HeldStacks counts stacks in every chest, fixed or free, since all of them are
            // carried into demand.
            for (var k = 0; k < KindCount; k++) {
                plan.Kinds[k].HeldStacks += chest.KindSlots[k];
            }

            // Free chests are left to the assignment below; only fixed and locked chests reserve
            // room here.
            if (chest.Plannable && !chest.Locked) {
                continue;
            }

            if (!chest.Plannable) {
                plan.Fixed++;
            } else {
                plan.Locked++;
            }

            // A fixed or locked catch-all already takes the odds and ends, so no chest is given
            // them later.
            if (chest.CatchAll) {
                plan.HasCatchAll = true;
                continue;
            }

            var mask = chest.Mask;
            // A chest set by an item list with no kinds gets a mask built from its items' kinds.
            if (mask == 0 && chest.Listed) {
                foreach (var id in ChestSortRules.ItemsOf(chest.Box)) {
                    mask |= Bit(StockCategories.Of(id));
                }
            }

            var kinds = CountBits(mask);
            if (kinds == 0) {
                continue;
            }

            for (var k = 0; k < KindCount; k++) {
                if ((mask & 1 << k) != 0) {
                    // A chest's slots are split evenly among its kinds by integer division: 20
                    // slots and 3 kinds give 6 each.
                    plan.Kinds[k].FixedSlots += chest.Slots / kinds;
                }
            }
        }

        // Each drawer whose prefab resolves to an item counts DrawerSlots for that item's kind,
        // both as fixed and as free room.
        foreach (var target in ItemDrawerBridge.FindTargets(s)) {
            var prefab = target.Prefab;
            var itemObject = prefab.Length > 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = itemObject != null ? itemObject.GetComponent<ItemDrop>() : null;
            if (drop?.m_itemData?.m_shared == null) {
                continue;
            }

            plan.Drawers++;
            var kind = (int)StockCategories.Of(drop.m_itemData.m_shared.m_name);
            plan.Kinds[kind].FixedSlots += DrawerSlots;
            plan.Room[kind] += DrawerSlots;
        }

        // Producers of a kind are the residents whose trade brings it; a resident whose trade
        // brings several kinds adds one to each.
        for (var role = 0; role < roles.Length; role++) {
            var brings = roles[role] > 0 ? Brings((SettlerRole)role) : 0;
            for (var k = 0; k < KindCount && brings != 0; k++) {
                if ((brings & 1 << k) != 0) {
                    plan.Kinds[k].Producers += roles[role];
                }
            }
        }

        for (var k = 0; k < KindCount; k++) {
            var line = plan.Kinds[k];
            line.Need = needs != null && needs.Exists ? needs.NeedOf(line.Kind) : 0;
            // Need becomes slots by the typical stack size: a need of 230 with a typical 50 gives
            // ceil(4.6) = 5, capped at MostNeedSlots.
            line.NeedSlots = Mathf.Min(MostNeedSlots, Mathf.CeilToInt((float)line.Need / Mathf.Max(1, typical[k])));
            // A kind with no stacks, no need and no producers keeps a demand of 0.
            if (line.HeldStacks == 0 && line.Need == 0 && line.Producers == 0) {
                continue;
            }

            // For example, 8 held, need slots 5 and 2 producers give max(10, 5) + 4 = 14 wanted;
            // with 6 fixed slots the demand is 8.
            var wanted = Mathf.Max(Mathf.CeilToInt(HeldSpare * line.HeldStacks), line.NeedSlots) + SlotsPerProducer * line.Producers;
            line.Demand = Mathf.Max(0, wanted - line.FixedSlots);
            // A kind seen homeless is asked at least 2 slots, even when fixed room seems to cover
            // it.
            if ((homelessMask & 1 << k) != 0) {
                line.Demand = Mathf.Max(line.Demand, 2);
            }
        }

        var units = new List<Unit>();
        var free = new List<Chest>();
        foreach (var chest in chests) {
            if (chest.Plannable && !chest.Locked) {
                free.Add(chest);
            }
        }

        var average = 0;
        foreach (var chest in free) {
            average += chest.Slots;
        }

        // Average slots of a free chest, used to judge material's split; 18 is assumed when there
        // are no free chests.
        average = free.Count > 0 ? Mathf.Max(1, average / free.Count) : 18;
        for (var k = 0; k < KindCount; k++) {
            var line = plan.Kinds[k];
            line.Anchor = Group.Centre;
            // Material is anchored at the gate only when lumberjacks or miners live here and a
            // gate exists; otherwise at the smithy, the smelters or the centre, in that order.
            if (line.Kind == StockCategories.Kind.Material) {
                // Lumberjacks and miners decide whether material is anchored at the gate first.
                var gathered = roles[(int)SettlerRole.Lumberjack] + roles[(int)SettlerRole.Miner] > 0;
                line.Anchor = gathered && plan.Anchors.ContainsKey(Group.Gate)
                    ? Group.Gate
                    : plan.Anchors.ContainsKey(Group.Smithy)
                        ? Group.Smithy
                        : plan.Anchors.ContainsKey(Group.Smelters)
                            ? Group.Smelters
                            : Group.Centre;
                continue;
            }

            // Other kinds take the first group in their chain that has an anchor, with Centre as
            // the default.
            foreach (var group in Chain(line.Kind)) {
                if (plan.Anchors.ContainsKey(group)) {
                    line.Anchor = group;
                    break;
                }
            }
        }

        for (var k = 0; k < KindCount; k++) {
            var line = plan.Kinds[k];
            // Kinds with no demand make no unit; the Other kind is served by the odds and ends
            // chest instead.
            if (line.Demand <= 0 || line.Kind == StockCategories.Kind.Other) {
                continue;
            }

            // Near is at least MostNearSlots, and more when need and producers ask for more.
            var near = Mathf.Max(MostNearSlots, line.NeedSlots + SlotsPerProducer * line.Producers);
            if (line.Kind == StockCategories.Kind.Material) {
                // Material comes in at the gate and is worked at the smelters or smithy: split 2:1.
                var gate = plan.Anchors.ContainsKey(Group.Gate);
                var to = plan.Anchors.ContainsKey(Group.Smelters) ? Group.Smelters : Group.Smithy;
                // The split needs both anchors and a demand of at least three average chests: a
                // demand of 60 with an average of 18 gives ceil(3.33) = 4, so 40 goes to the gate
                // and 20 to the other anchor, and a near of 40 splits 27 and 13.
                if (gate && plan.Anchors.ContainsKey(to) && Mathf.CeilToInt((float)line.Demand / average) >= 3) {
                    var atGate = Mathf.CeilToInt(line.Demand * 2f / 3f);
                    line.Split = true;
                    line.SplitTo = to;
                    line.Anchor = Group.Gate;
                    var nearGate = Mathf.CeilToInt(near * 2f / 3f);
                    units.Add(new Unit { Kind = line.Kind, Anchor = Group.Gate, Demand = atGate, Near = nearGate });
                    units.Add(new Unit { Kind = line.Kind, Anchor = to, Demand = line.Demand - atGate, Near = near - nearGate });
                    continue;
                }
            }

            units.Add(new Unit { Kind = line.Kind, Anchor = line.Anchor, Demand = line.Demand, Near = near });
        }

        // Units are ordered by urgency, then larger demand, then kind, then anchor, so equal
        // inputs always give the same order.
        units.Sort((one, other) => Urgency(one.Kind) != Urgency(other.Kind)
            ? Urgency(one.Kind).CompareTo(Urgency(other.Kind))
            : one.Demand != other.Demand
                ? other.Demand.CompareTo(one.Demand)
                : one.Kind != other.Kind
                    ? ((int)one.Kind).CompareTo((int)other.Kind)
                    : ((int)one.Anchor).CompareTo((int)other.Anchor));

        // A catch-all's rule mask is 0; a list-set chest with no kinds gets its mask from its
        // items, as with fixed chests above.
        foreach (var chest in chests) {
            chest.RuleMask = chest.CatchAll ? 0 : chest.Mask;
            if (chest.RuleMask == 0 && chest.Listed) {
                foreach (var id in ChestSortRules.ItemsOf(chest.Box)) {
                    chest.RuleMask |= Bit(StockCategories.Of(id));
                }
            }

            // Habit is the kind with the most stacks; ties keep the lower index, and an empty
            // chest keeps -1.
            var most = 0;
            for (var k = 0; k < KindCount; k++) {
                if (chest.KindSlots[k] > most) {
                    most = chest.KindSlots[k];
                    chest.Habit = k;
                }
            }

            // What a chest offers as room now: a catch-all offers it to Other, a told chest to its
            // rule, an untold chest to its habit, and an empty untold chest to nothing.
            chest.ContribMask = chest.CatchAll
                ? Bit(StockCategories.Kind.Other)
                : chest.Told
                    ? chest.RuleMask
                    : chest.Habit >= 0
                        ? Bit((StockCategories.Kind)chest.Habit)
                        : 0;
            chest.ContribSlots = chest.Slots - chest.Used;
            // Every chest's spare slots start in Room, which CanGive and Give then adjust.
            Count(plan, chest, 1);
        }

        var reach = new Reacher(stone, s);
        // Habits are claimed before any round, so chests already mostly holding a kind keep it and
        // count toward its unit.
        ClaimHabits(plan, free, units, reach);
        var needsOdds = !plan.HasCatchAll;
        var unassigned = 0;
        foreach (var chest in free) {
            unassigned += !chest.Assigned ? 1 : 0;
        }

        var unserved = 0;
        foreach (var unit in units) {
            unserved += unit.Chests == 0 && unit.Given < unit.Demand ? 1 : 0;
        }

        // Group mode applies when unassigned chests are fewer than the unserved units plus a
        // needed odds chest: 3 free against 4 unserved plus odds gives 3 < 5, so kinds share
        // chests by anchor.
        plan.GroupMode = unassigned < unserved + (needsOdds ? 1 : 0);
        if (plan.GroupMode) {
            // In group mode the odds and ends take their chest first, so the groups cannot use up
            // the one nearest the stone.
            if (needsOdds && free.Count > 0) {
                GiveOddsAndEnds(plan, free, home, reach);
            }

            ByGroup(plan, units, free, reach);
        } else {
            // In round mode the units go first and the odds and ends take what is left, so with no
            // chest left they get none.
            ByRounds(units, plan, free, reach);
            if (needsOdds) {
                GiveOddsAndEnds(plan, free, home, reach);
            }
        }

        // KeepBulk runs after the rounds, so it only touches chests that nothing else took.
        KeepBulk(plan, free, chests);
        plan.ReachIgnored = reach.Ignored;
        foreach (var chest in free) {
            if (chest.Assigned) {
                continue;
            }

            // An unassigned chest the settlement already told keeps that rule and is counted as
            // given or as odds and ends; others are left.
            if (chest.Settlements && chest.Told) {
                chest.Kept = true;
                if (chest.CatchAll) {
                    plan.HasCatchAll = true;
                    plan.OddsAndEnds++;
                } else {
                    plan.Given++;
                }
            } else {
                plan.Left++;
            }
        }

        foreach (var chest in chests) {
            if (chest.Locked && chest.Plannable) {
                chest.Outcome = "open or being filled - left as it is this time";
            }
        }

        // Unit totals are folded into their kind's line; a split kind adds both units.
        foreach (var unit in units) {
            plan.Kinds[(int)unit.Kind].Given += unit.Given;
            plan.Kinds[(int)unit.Kind].Chests += unit.Chests;
        }

        // Carrying needs every chest's final rule, so it comes after all assignment.
        Carrying(plan, chests);
        foreach (var chest in chests) {
            Judge(plan, chest);
            if (chest.Changes) {
                plan.WouldChange++;
            }
        }

        return plan;
    }

    /// <summary>Chests that already mostly hold a kind keep it, nearest its anchor.</summary>
    private static void ClaimHabits(Result plan, List<Chest> free, List<Unit> units, Reacher reach) {
        // Each claim records the chest, the kinds it would keep, and the share of its used slots
        // those kinds hold.
        var claims = new List<(Chest, int, float)>();
        foreach (var chest in free) {
            // Empty chests and catch-alls have no habit to keep.
            if (chest.Used == 0 || chest.CatchAll) {
                continue;
            }

            var mask = 0;
            // A settlement-told chest keeps its whole rule if at least half of its used slots are
            // of its kinds.
            if (chest.Settlements && chest.Told && HoldingOf(chest, chest.Mask) * 2 >= chest.Used) {
                mask = chest.Mask;
            }

            if (mask == 0) {
                // Otherwise the dominant kind, Other excluded, must have at least ClaimLeast
                // stacks and half of the used slots: 6 of 10 qualifies, 4 of 10 does not.
                var most = -1;
                for (var k = 0; k < KindCount; k++) {
                    if (k == OtherKind) {
                        continue;
                    }

                    if (most < 0 || chest.KindSlots[k] > chest.KindSlots[most]) {
                        most = k;
                    }
                }

                if (most < 0 || chest.KindSlots[most] < ClaimLeast || chest.KindSlots[most] * 2 < chest.Used) {
                    continue;
                }

                mask = 1 << most;
                var anchor = plan.Kinds[most].Anchor;
                // Other kinds with ClaimLeast stacks that share the dominant kind's anchor join
                // the claim.
                for (var k = 0; k < KindCount; k++) {
                    if (k != most && k != OtherKind && chest.KindSlots[k] >= ClaimLeast && plan.Kinds[k].Anchor == anchor) {
                        mask |= 1 << k;
                    }
                }
            }

            claims.Add((chest, mask, (float)HoldingOf(chest, mask) / chest.Used));
        }

        // Purer chests claim first, then fuller ones, then by place, so the results do not depend
        // on the scan order.
        claims.Sort((one, other) => one.Item3 != other.Item3
            ? other.Item3.CompareTo(one.Item3)
            : one.Item1.Used != other.Item1.Used
                ? other.Item1.Used.CompareTo(one.Item1.Used)
                : ByPlace(one.Item1, other.Item1));
        foreach (var (chest, mask, _) in claims) {
            // An unreachable chest withdraws the room it offered and is not claimed.
            if (!reach.Reaches(chest)) {
                Count(plan, chest, -1);
                chest.ContribMask = 0;
                continue;
            }

            var kinds = CountBits(mask);
            var anchor = Group.Centre;
            var nearest = float.MaxValue;
            for (var k = 0; k < KindCount; k++) {
                if ((mask & 1 << k) == 0) {
                    continue;
                }

                Unit unit = null;
                var walk = float.MaxValue;
                // Of a kind's units, the one whose anchor is the shortest walk takes the credit,
                // which for split material picks gate or workplace.
                foreach (var candidate in units) {
                    if ((int)candidate.Kind != k) {
                        continue;
                    }

                    var distance = WalkOf(plan.Anchors[candidate.Anchor], chest.At);
                    if (distance < walk) {
                        unit = candidate;
                        walk = distance;
                    }
                }

                if (unit != null) {
                    // The chest's slots are split among its kinds, as for fixed chests.
                    unit.Given += chest.Slots / kinds;
                    unit.Chests++;
                    if (walk < nearest) {
                        anchor = unit.Anchor;
                        nearest = walk;
                    }
                } else if (plan.Anchors.ContainsKey(plan.Kinds[k].Anchor)
                           && WalkOf(plan.Anchors[plan.Kinds[k].Anchor], chest.At) < nearest) {
                    anchor = plan.Kinds[k].Anchor;
                    nearest = WalkOf(plan.Anchors[anchor], chest.At);
                }
            }

            // The claim takes the anchor of the nearest kind, defaulting to Centre, which always
            // exists.
            Give(plan, chest, mask, false, Why.AlreadyHolds, anchor, plan.Anchors[anchor]);
            chest.Reason = Why.AlreadyHolds;
            chest.Claimed = true;
        }
    }

    /// <summary>How many of a chest's slots hold the given kinds.</summary>
    private static int HoldingOf(Chest chest, int mask) {
        // Sums stacks of the masked kinds; a mask of -1 sums them all, which is Used.
        var held = 0;
        for (var k = 0; k < KindCount; k++) {
            if ((mask & 1 << k) != 0) {
                held += chest.KindSlots[k];
            }
        }

        return held;
    }

    /// <summary>Counts the stacks the plan would carry out of each chest, and where to.</summary>
    private static void Carrying(Result plan, List<Chest> chests) {
        // Left holds each told chest's free room; assigned non-catch-all chests count their slots
        // minus what they keep, since the rest is carried out.
        var left = new Dictionary<Chest, int>();
        foreach (var chest in chests) {
            var mask = RuleOf(chest, out var catchAll, out var told);
            var assigned = chest.Assigned && chest.Plannable && !chest.Locked;
            if (told) {
                left[chest] = !assigned || catchAll
                    ? chest.Slots - chest.Used
                    : chest.Slots - HoldingOf(chest, mask);
            }
        }

        // Strays in chests that keep their rule take room first.
        foreach (var chest in chests) {
            // Chests that keep their rule have their strays moved first, before any chest assigned
            // by this plan.
            var mask = RuleOf(chest, out var catchAll, out var told);
            var assigned = chest.Assigned && chest.Plannable && !chest.Locked;
            if (!told || assigned || catchAll) {
                continue;
            }

            for (var k = 0; k < KindCount; k++) {
                if ((mask & 1 << k) == 0 && chest.KindSlots[k] > 0) {
                    Carry(chest, k, chest.KindSlots[k], false);
                }
            }
        }

        // Stacks an assigned chest no longer takes are turned out to the nearest fitting room.
        foreach (var chest in chests) {
            var mask = RuleOf(chest, out var catchAll, out _);
            var assigned = chest.Assigned && chest.Plannable && !chest.Locked;
            if (!assigned || catchAll) {
                continue;
            }

            for (var k = 0; k < KindCount; k++) {
                if ((mask & 1 << k) != 0 || chest.KindSlots[k] <= 0) {
                    continue;
                }

                var moved = Carry(chest, k, chest.KindSlots[k], true);
                plan.Evicted += moved;
                // What finds no room counts as homeless and marks its kind short, which Apply
                // stores for Note.
                if (moved < chest.KindSlots[k]) {
                    plan.Homeless += chest.KindSlots[k] - moved;
                    plan.ShortMask |= 1 << k;
                }
            }
        }

        // Untold chests and catch-alls have their stacks pulled toward chests now set for them; a
        // catch-all keeps its Other stacks.
        foreach (var chest in chests) {
            RuleOf(chest, out var catchAll, out var told);
            if (told && !catchAll) {
                continue;
            }

            for (var k = 0; k < KindCount; k++) {
                if (chest.KindSlots[k] == 0 || (catchAll && k == OtherKind)) {
                    continue;
                }

                var before = chest.Out;
                var moved = Carry(chest, k, chest.KindSlots[k], true);
                plan.Pulled += moved;
                if (moved == 0) {
                    // A pull that moves nothing leaves the Out text as it was, so the report does
                    // not list a "stays" note for every untold chest.
                    chest.Out = before;
                }
            }
        }

        // The rule a chest will have after the plan: the new one if it is assigned and may change,
        // else its current one.
        int RuleOf(Chest chest, out bool catchAll, out bool told) {
            var assigned = chest.Assigned && chest.Plannable && !chest.Locked;
            catchAll = assigned ? chest.NewCatchAll : chest.CatchAll;
            told = assigned || chest.Told;
            return assigned ? chest.NewMask : chest.RuleMask;
        }

        // Greedy: each step fills the horizontally nearest chest with room that fits the kind,
        // until the count is moved or no room remains.
        int Carry(Chest from, int k, int count, bool say) {
            var moved = 0;
            while (moved < count) {
                Chest best = null;
                var bestDistance = float.MaxValue;
                foreach (var pair in left) {
                    if (pair.Key == from || pair.Value <= 0) {
                        continue;
                    }

                    var mask = RuleOf(pair.Key, out var catchAll, out _);
                    var fits = catchAll
                        ? k == OtherKind
                        : (mask & (1 << k)) != 0;
                    var distance = Utils.DistanceXZ(pair.Key.At, from.At);
                    if (fits && distance < bestDistance) {
                        best = pair.Key;
                        bestDistance = distance;
                    }
                }

                if (best == null) {
                    break;
                }

                // Takes as much as the chosen chest has left, so one step can move many stacks.
                var take = Mathf.Min(count - moved, left[best]);
                left[best] -= take;
                moved += take;
                if (say) {
                    from.Out += $"{(from.Out.Length > 0 ? ", " : string.Empty)}{(StockCategories.Kind)k} {take} -> {best.Box.m_nview.GetZDO().m_uid}";
                }
            }

            if (say && moved < count) {
                from.Out += $"{(from.Out.Length > 0 ? ", " : string.Empty)}{(StockCategories.Kind)k} {count - moved} stays (no room)";
            }

            return moved;
        }
    }

    /// <summary>Untold chests with a bulk of kinds that have told room elsewhere keep those kinds.</summary>
    private static void KeepBulk(Result plan, List<Chest> free, List<Chest> chests) {
        // Room is what told and newly assigned chests offer after the plan so far.
        var room = ToldRoom(chests);
        // Only untold, unassigned, non-empty chests not known to be unreachable are considered,
        // the fullest first.
        var bulk = free.FindAll(chest => !chest.Assigned && !chest.Told && chest.Used > 0 && chest.Reach >= 0);
        bulk.Sort((one, other) => one.Used != other.Used ? other.Used.CompareTo(one.Used) : ByPlace(one, other));
        foreach (var chest in bulk) {
            var mask = 0;
            for (var k = 0; k < KindCount; k++) {
                // A kind is kept when the chest holds at least BulkLeast stacks of it and some
                // told chest also has room for it.
                if (k != OtherKind && chest.KindSlots[k] >= BulkLeast && room[k] > 0) {
                    mask |= 1 << k;
                }
            }

            if (mask == 0) {
                continue;
            }

            // The anchor comes from the habit kind if kept, else from the lowest kept kind; a
            // missing anchor falls back to Centre.
            var anchor = plan.Kinds[chest.Habit >= 0 && (mask & 1 << chest.Habit) != 0 ? chest.Habit : LowestBit(mask)].Anchor;
            if (!plan.Anchors.ContainsKey(anchor)) {
                anchor = Group.Centre;
            }

            Give(plan, chest, mask, false, Why.AlreadyHolds, anchor, plan.Anchors[anchor]);
            chest.Reason = Why.AlreadyHolds;
            chest.Claimed = true;
            // The kept chest's spare slots add room for its kinds, which can let later bulk chests
            // qualify.
            var spare = chest.Slots - HoldingOf(chest, mask);
            for (var k = 0; k < KindCount; k++) {
                if ((mask & 1 << k) != 0) {
                    room[k] += spare;
                }
            }
        }
    }

    /// <summary>
    /// Returns 0 for an empty mask; KeepBulk only calls it with a non-empty one.
    /// </summary>
    private static int LowestBit(int mask) {
        for (var k = 0; k < KindCount; k++) {
            if ((mask & 1 << k) != 0) {
                return k;
            }
        }

        return 0;
    }

    /// <summary>The free room for each kind in chests that are told what they hold.</summary>
    private static int[] ToldRoom(List<Chest> chests) {
        // Untold chests that are not assigned offer no room, since they accept nothing in
        // particular.
        var room = new int[KindCount];
        foreach (var chest in chests) {
            var assigned = chest.Assigned && chest.Plannable && !chest.Locked;
            var catchAll = assigned ? chest.NewCatchAll : chest.CatchAll;
            var mask = assigned ? chest.NewMask : chest.RuleMask;
            if (!assigned && !chest.Told) {
                continue;
            }

            // A catch-all's spare room counts only for the Other index.
            if (catchAll) {
                room[OtherKind] += chest.Slots - chest.Used;
                continue;
            }

            var spare = assigned ? chest.Slots - HoldingOf(chest, mask) : chest.Slots - chest.Used;
            for (var k = 0; k < KindCount; k++) {
                if ((mask & 1 << k) != 0) {
                    room[k] += spare;
                }
            }
        }

        return room;
    }

    /// <summary>Walking distance, with height counted as stairs.</summary>
    private static float WalkOf(Vector3 from, Vector3 to) =>
        Utils.DistanceXZ(from, to) + StairCost * Mathf.Abs(from.y - to.y);

    /// <summary>
    /// A chest's cost for holding the given kinds at an anchor: the walk,
    /// less a bonus for keeping its settlement rule and for what it already
    /// holds of them, plus a cost for each stack that must be carried out.
    /// A mask of -1 is the odds and ends.
    /// </summary>
    private static float CostOf(Chest chest, int mask, Vector3 anchor) {
        // For example, a walk of 30, a stay bonus of 15 and 6 of 8 used stacks matching give 30 −
        // 15 − 15 + 2 × 2 = 4; a mask of -1 matches every kind, so nothing is carried out.
        chest.Walk = WalkOf(anchor, chest.At);
        // The stay bonus needs a settlement-set, non-catch-all chest whose current mask shares a
        // kind with the mask.
        chest.StayTerm = chest.Settlements && !chest.CatchAll && (chest.Mask & mask) != 0 ? Stay : 0f;
        var held = 0;
        for (var k = 0; k < KindCount; k++) {
            if ((mask & 1 << k) != 0) {
                held += chest.KindSlots[k];
            }
        }

        chest.HoldsTerm = chest.Used > 0 ? HoldsMost * held / chest.Used : 0f;
        return chest.Walk - chest.StayTerm - chest.HoldsTerm + EvictCost * (chest.Used - held);
    }

    /// <summary>Adds or takes back what a chest contributes to a plan's free room.</summary>
    private static void Count(Result plan, Chest chest, int sign) {
        // Called with -1 before a chest's offer changes and with +1 after, so Room always holds
        // the sum of the current offers.
        for (var k = 0; k < KindCount; k++) {
            if ((chest.ContribMask & 1 << k) != 0) {
                plan.Room[k] += sign * chest.ContribSlots;
            }
        }
    }

    /// <summary>
    /// Whether the other chests have room for what a chest would have to
    /// give up to hold only the given kinds.
    /// </summary>
    private static bool CanGive(Result plan, Chest chest, int mask, bool catchAll) {
        // A catch-all target takes everything, so nothing has to leave.
        if (catchAll) {
            return true;
        }

        for (var k = 0; k < KindCount; k++) {
            if ((mask & 1 << k) != 0 || chest.KindSlots[k] == 0) {
                continue;
            }

            // The chest's own offer is taken off, so a chest cannot count itself as room for what
            // it must give up: 5 Meat stacks with Room 12 of which 8 is its own leaves 4 < 5, so
            // no.
            var own = (chest.ContribMask & 1 << k) != 0 ? chest.ContribSlots : 0;
            if (plan.Room[k] - own < chest.KindSlots[k]) {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Fills the shared Ranked list with unassigned chests by cost, cheapest first; a caller must
    /// read it before the next Rank.
    /// </summary>
    private static void Rank(List<Chest> free, int mask, Vector3 anchor) {
        Ranked.Clear();
        foreach (var chest in free) {
            if (!chest.Assigned) {
                Ranked.Add((CostOf(chest, mask, anchor), chest));
            }
        }

        Ranked.Sort((one, other) => one.Item1 != other.Item1 ? one.Item1.CompareTo(other.Item1) : ByPlace(one.Item2, other.Item2));
    }

    /// <summary>
    /// Orders by x, then z, then y, so ties break the same way on every peer.
    /// </summary>
    private static int ByPlace(Chest one, Chest other) {
        if (one.At.x != other.At.x) {
            return one.At.x.CompareTo(other.At.x);
        }

        if (one.At.z != other.At.z) {
            return one.At.z.CompareTo(other.At.z);
        }

        return one.At.y.CompareTo(other.At.y);
    }

    private static void Give(Result plan, Chest chest, int mask, bool catchAll, Why why, Group anchor, Vector3 at) {
        // Recomputes Walk, StayTerm and HoldsTerm for the report at the chosen anchor; a catch-all
        // is costed with mask -1.
        CostOf(chest, catchAll ? -1 : mask, at);
        chest.Assigned = true;
        chest.NewMask = catchAll ? 0 : mask;
        chest.NewCatchAll = catchAll;
        chest.Anchor = anchor;
        // A kind chest farther than FarLimit from its anchor is marked Spare, whatever reason it
        // was given.
        chest.Reason = !catchAll && chest.Walk > FarLimit ? Why.Spare : why;
        // The old offer is withdrawn before the new one is set, keeping Room consistent.
        Count(plan, chest, -1);
        if (catchAll) {
            chest.ContribMask = Bit(StockCategories.Kind.Other);
            chest.ContribSlots = chest.Slots - chest.Used;
        } else {
            var held = 0;
            for (var k = 0; k < KindCount; k++) {
                if ((mask & 1 << k) != 0) {
                    held += chest.KindSlots[k];
                } else {
                    // The stacks this chest turns out use room elsewhere for their kinds.
                    plan.Room[k] -= chest.KindSlots[k];
                }
            }

            chest.ContribMask = mask;
            chest.ContribSlots = chest.Slots - held;
        }

        Count(plan, chest, 1);
    }

    /// <summary>One chest for each kind first, then rounds by urgency up to what is wanted near, then the rest.</summary>
    private static void ByRounds(List<Unit> units, Result plan, List<Chest> free, Reacher reach) {
        // First every unit still without a chest gets one, in unit order, before any unit gets a
        // second.
        foreach (var unit in units) {
            if (unit.Chests == 0 && unit.Given < unit.Demand) {
                Take(plan, unit, free, reach);
            }
        }

        // Rounds 0 to 3 serve only units of that urgency, up to the smaller of their demand and
        // Near; round 4 serves any unit up to its demand; each round repeats while a chest was
        // taken.
        for (var round = 0; round <= 4; round++) {
            var took = true;
            while (took) {
                took = false;
                foreach (var unit in units) {
                    var wants = round <= 3
                        ? Urgency(unit.Kind) == round && unit.Given < Mathf.Min(unit.Demand, unit.Near)
                        : unit.Given < unit.Demand;
                    if (wants && Take(plan, unit, free, reach)) {
                        took = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// A unit's first chest may be any distance away; later ones must be within FarLimit of the
    /// anchor.
    /// </summary>
    private static bool Take(Result plan, Unit unit, List<Chest> free, Reacher reach) {
        var at = plan.Anchors[unit.Anchor];
        var mask = Bit(unit.Kind);
        Rank(free, mask, at);
        foreach (var (_, chest) in Ranked) {
            if (unit.Chests > 0 && WalkOf(at, chest.At) > FarLimit) {
                continue;
            }

            if (!CanGive(plan, chest, mask, false) || !reach.Reaches(chest)) {
                continue;
            }

            Give(plan, chest, mask, false, ReasonOf(unit.Anchor), unit.Anchor, at);
            // A chest counts all of its slots toward the unit, even slots that still hold what it
            // will turn out.
            unit.Given += chest.Slots;
            unit.Chests++;
            return true;
        }

        return false;
    }

    /// <summary>Too few chests for one a kind: one chest for each anchor's kinds, then the most urgent shortfalls.</summary>
    private static void ByGroup(Result plan, List<Unit> all, List<Chest> free, Reacher reach) {
        // Units still short are merged per anchor into one mask and a summed demand.
        var open = all.FindAll(unit => unit.Given < unit.Demand);
        var masks = new Dictionary<Group, int>();
        var demand = new Dictionary<Group, int>();
        foreach (var unit in open) {
            masks.TryGetValue(unit.Anchor, out var mask);
            masks[unit.Anchor] = mask | Bit(unit.Kind);
            demand.TryGetValue(unit.Anchor, out var sum);
            demand[unit.Anchor] = sum + unit.Demand;
        }

        var groups = new List<Group>(masks.Keys);
        var urgency = new Dictionary<Group, int>();
        foreach (var unit in open) {
            urgency[unit.Anchor] = urgency.TryGetValue(unit.Anchor, out var most)
                ? Mathf.Min(most, Urgency(unit.Kind))
                : Urgency(unit.Kind);
        }

        // Anchors are served by their most urgent kind, then by larger demand, then by group
        // number, one chest each.
        groups.Sort((one, other) => urgency[one] != urgency[other]
            ? urgency[one].CompareTo(urgency[other])
            : demand[one] != demand[other]
                ? demand[other].CompareTo(demand[one])
                : ((int)one).CompareTo((int)other));
        foreach (var group in groups) {
            var at = plan.Anchors[group];
            Rank(free, masks[group], at);
            Chest pick = null;
            foreach (var (_, chest) in Ranked) {
                if (CanGive(plan, chest, masks[group], false) && reach.Reaches(chest)) {
                    pick = chest;
                    break;
                }
            }

            if (pick != null) {
                Give(plan, pick, masks[group], false, ReasonOf(group), group, at);
            }
        }

        // Chests just given a group are credited to each unit they serve; claimed and catch-all
        // chests are skipped, since they were counted elsewhere or serve no unit.
        foreach (var chest in free) {
            if (!chest.Assigned || chest.NewCatchAll || chest.Claimed) {
                continue;
            }

            var kinds = CountBits(chest.NewMask);
            foreach (var unit in open) {
                if ((chest.NewMask & Bit(unit.Kind)) != 0) {
                    unit.Given += chest.Slots / Mathf.Max(1, kinds);
                    unit.Chests++;
                }
            }
        }

        // Then the most urgent and most short unit takes one chest at a time; each pass either
        // assigns a chest or sets a unit aside as stuck, which ends the loop.
        var stuck = new HashSet<Unit>();
        while (true) {
            Unit next = null;
            foreach (var unit in open) {
                if (unit.Demand - unit.Given <= 0 || stuck.Contains(unit)) {
                    continue;
                }

                if (next == null || Urgency(unit.Kind) < Urgency(next.Kind)
                    || (Urgency(unit.Kind) == Urgency(next.Kind) && unit.Demand - unit.Given > next.Demand - next.Given)) {
                    next = unit;
                }
            }

            if (next == null) {
                break;
            }

            var at = plan.Anchors[next.Anchor];
            Rank(free, Bit(next.Kind), at);
            Chest pick = null;
            foreach (var (_, chest) in Ranked) {
                if (CanGive(plan, chest, Bit(next.Kind), false) && reach.Reaches(chest)) {
                    pick = chest;
                    break;
                }
            }

            if (pick == null) {
                stuck.Add(next);
                continue;
            }

            Give(plan, pick, Bit(next.Kind), false, ReasonOf(next.Anchor), next.Anchor, at);
            next.Given += pick.Slots;
            next.Chests++;
        }
    }

    /// <summary>The odds and ends go to the best free chest near the stone.</summary>
    private static void GiveOddsAndEnds(Result plan, List<Chest> free, Vector3 home, Reacher reach) {
        // Cost is the walk from the stone, less Stay for a chest that is already the settlement's
        // catch-all, less its Other share and plus its non-Other share of HoldsMost.
        Chest best = null;
        var bestCost = float.MaxValue;
        foreach (var chest in free) {
            if (chest.Assigned) {
                continue;
            }

            var odds = chest.KindSlots[OtherKind];
            var cost = WalkOf(home, chest.At)
                       - (chest.Settlements && chest.CatchAll ? Stay : 0f)
                       - (chest.Used > 0 ? HoldsMost * odds / chest.Used : 0f)
                       + (chest.Used > 0 ? HoldsMost * (chest.Used - odds) / chest.Used : 0f);
            // Cost is compared before reach, so the route test runs only for a chest that would
            // beat the best so far.
            if (cost < bestCost && reach.Reaches(chest)) {
                best = chest;
                bestCost = cost;
            }
        }

        if (best == null) {
            return;
        }

        Give(plan, best, 0, true, Why.OddsAndEnds, Group.Centre, home);
        // Set after Give, so the odds and ends keep their reason even when Give would mark a
        // distant chest Spare.
        best.Reason = Why.OddsAndEnds;
        plan.OddsAndEnds++;
        plan.HasCatchAll = true;
    }

    /// <summary>Whether a chest changes, and by how much it would gain.</summary>
    private static void Judge(Result plan, Chest chest) {
        // Fixed and locked chests never change.
        chest.Changes = false;
        if (!chest.Plannable || chest.Locked) {
            return;
        }

        if (chest.Assigned) {
            plan.Given += !chest.NewCatchAll ? 1 : 0;
            // An assigned chest is the same when the settlement already told it this exact
            // catch-all state or this exact mask; a list-set chest never counts as the same.
            var same = chest.Settlements && chest.Told
                                         && (chest.NewCatchAll
                                             ? chest.CatchAll
                                             : !chest.CatchAll && !chest.Listed && chest.Mask == chest.NewMask);
            if (same) {
                return;
            }

            chest.Changes = true;
            if (!chest.Settlements || !chest.Told) {
                // A chest taken for the first time has a benefit of 100 (200 if claimed) plus its
                // slots, always above Stay, so it ranks ahead of reshuffles.
                chest.Benefit = (chest.Claimed ? 200f : 100f) + chest.Slots;
                return;
            }

            // A reshuffle must gain more than Stay: an old cost of 50 against a new 30 changes the
            // chest; against 40 it keeps its rule.
            var before = OldCost(plan, chest);
            var after = chest.NewCatchAll ? 0f : WalkOf(plan.Anchors[chest.Anchor], chest.At) - chest.HoldsTerm;
            chest.Benefit = before - after;
            if (chest.Benefit <= Stay) {
                chest.Changes = false;
                chest.Kept = true;
            }

            return;
        }

        // A chest to be cleared gets the least benefit, so it waits behind every other change when
        // allowance runs short.
        if (chest.Clear) {
            chest.Changes = true;
            chest.Benefit = 1f;
        }
    }

    /// <summary>
    /// The old cost is the walk to the nearest anchor of its current kinds, less the hold bonus;
    /// catch-alls and chests with no anchored kind measure from the stone.
    /// </summary>
    private static float OldCost(Result plan, Chest chest) {
        if (chest.CatchAll) {
            return WalkOf(plan.Anchors[Group.Centre], chest.At);
        }

        var walk = float.MaxValue;
        var held = 0;
        for (var k = 0; k < KindCount; k++) {
            if ((chest.Mask & 1 << k) == 0) {
                continue;
            }

            held += chest.KindSlots[k];
            if (plan.Anchors.TryGetValue(plan.Kinds[k].Anchor, out var at)) {
                walk = Mathf.Min(walk, WalkOf(at, chest.At));
            }
        }

        if (walk == float.MaxValue) {
            walk = WalkOf(plan.Anchors[Group.Centre], chest.At);
        }

        return walk - (chest.Used > 0 ? HoldsMost * held / chest.Used : 0f);
    }

    /// <summary>
    /// Tells the chests of a plan what they hold, as many as today's
    /// allowance or this wave lets; returns how many wait.
    /// </summary>
    private static int Apply(Frithstone stone, ZDO zdo, Result plan, bool full, out int changed, out int pending) {
        changed = 0;
        pending = 0;
        var today = Newcomers.Today;
        // On a new day the change counter restarts at 0.
        if (zdo.GetInt("inn_chest_plan_day", -1) != today) {
            zdo.Set("inn_chest_plan_day", today);
            zdo.Set("inn_chest_plan_changes", 0);
        }

        // A wave may change WaveChests chests; otherwise the rest of today's allowance, so with 1
        // change used today only 1 remains.
        var allowance = full ? WaveChests : Mathf.Max(0, MostChangesADay - zdo.GetInt("inn_chest_plan_changes", 0));
        var changing = new List<Chest>();
        foreach (var chest in plan.Chests) {
            if (chest.Changes) {
                changing.Add(chest);
            }
        }

        // In a wave, claimed chests go first, then kind chests by WaveOrder, and the catch-all
        // last; outside a wave every chest ranks 0 and benefit alone orders them.
        int WaveRank(Chest chest) {
            if (!full || !chest.Assigned) {
                return 0;
            }

            if (chest.Claimed) {
                return -1;
            }

            return chest.NewCatchAll ? 7 : WaveOrder(chest.Anchor);
        }

        changing.Sort((one, other) => WaveRank(one) != WaveRank(other)
            ? WaveRank(one).CompareTo(WaveRank(other))
            : one.Benefit != other.Benefit
                ? other.Benefit.CompareTo(one.Benefit)
                : ByPlace(one, other));
        var waiting = 0;
        var spent = 0;
        foreach (var chest in changing) {
            // Claimed chests never wait for allowance and do not spend it.
            if (allowance <= 0 && !chest.Claimed) {
                waiting++;
                chest.Outcome = full ? "waits for the next wave" : "waits for a later morning";
                continue;
            }

            var outcome = chest.Clear
                ? ChestSortRules.ReleaseBySettlement(chest.Box, true)
                : ChestSortRules.SetBySettlement(chest.Box, chest.NewMask, chest.NewCatchAll, (int)chest.Reason);
            switch (outcome) {
                case ChestSortRules.Outcome.Changed:
                    changed++;
                    if (!chest.Claimed) {
                        allowance--;
                        spent++;
                    }

                    chest.Outcome = "changed";
                    break;
                case ChestSortRules.Outcome.Waiting:
                    pending++;
                    chest.Outcome = "asked of its holder";
                    break;
                case ChestSortRules.Outcome.AlreadySo:
                    chest.Outcome = "already so";
                    break;
                default:
                    chest.Outcome = "refused (open, Private or the player's)";
                    break;
            }
        }

        // A chest that keeps the same rule but now has a different reason is rewritten without
        // spending allowance.
        foreach (var chest in plan.Chests) {
            if (!chest.Changes && chest.Assigned && !chest.Kept && chest.Plannable && !chest.Locked
                && ChestSortRules.WhyOf(chest.Box) != (int)chest.Reason) {
                ChestSortRules.SetBySettlement(chest.Box, chest.NewMask, chest.NewCatchAll, (int)chest.Reason);
            }
        }

        if (changed > 0) {
            // Only steady changes spend the daily allowance; waves are bounded by WaveChests.
            if (!full && spent > 0) {
                zdo.Set("inn_chest_plan_changes", zdo.GetInt("inn_chest_plan_changes", 0) + spent);
            }

            if (ZNet.instance != null) {
                zdo.Set("inn_chest_plan_applied", ZNet.instance.GetTime().Ticks);
            }
        }

        // Counts chests the settlement has told now, after this apply, as Note shows them.
        var kept = 0;
        foreach (var chest in plan.Chests) {
            if (ChestSortRules.BySettlement(chest.Box) && ChestSortRules.WasToldWhatItHolds(chest.Box)) {
                kept++;
            }
        }

        SetIfChanged(zdo, "inn_chest_plan_kept", kept);
        SetIfChanged(zdo, "inn_chest_plan_yours", plan.Fixed);
        SetIfChanged(zdo, "inn_chest_plan_waiting", waiting);
        SetIfChanged(zdo, "inn_chest_plan_short", plan.ShortMask);
        return waiting;
    }

    /// <summary>
    /// Writes only on a change, avoiding a ZDO write each look; a missing key reads as -1, so a
    /// first 0 is still written.
    /// </summary>
    private static void SetIfChanged(ZDO zdo, string key, int value) {
        if (zdo.GetInt(key, -1) != value) {
            zdo.Set(key, value);
        }
    }

    /// <summary>Plans and applies straight away, for the console.</summary>
    internal static string ApplyNow(Frithstone stone, bool full) {
        // Refuses unless this peer owns the stone, the switch is on, a resident is loaded and the
        // settlement is wholly loaded here.
        if (stone == null || !stone.IsNetworkOwner) {
            return "this peer does not hold the stone";
        }

        var zdo = stone.LedgerZdo;
        if (!IsOn(zdo)) {
            return "the settlement's chest switch is off";
        }

        var s = ResidentOf(stone);
        if (s == null) {
            return "no resident of the settlement is loaded";
        }

        var state = StateOf(stone);
        var chests = Scan(stone, s, out var typical);
        if (!WhollyLoaded(stone, ExtentOf(stone, chests))) {
            return "not all of the settlement is loaded here; stand nearer the Frithstone";
        }

        var plan = Compute(stone, s, chests, typical, state.HomelessMask, WorkedAt(state));
        if (plan == null) {
            return "no plan";
        }

        // full is the caller's choice, so the console can run a wave without the ledger's full
        // flag.
        var waiting = Apply(stone, zdo, plan, full, out var changed, out var pending);
        state.Last = plan;
        // Cleared so the sweep re-signs instead of taking this change as one to follow.
        state.Signed = false;
        return $"changed {changed} chest(s), {waiting} waiting, {pending} asked of their holders";
    }

    /// <summary>
    /// Names follow StockCategories.Order, not bit order; an empty mask gives none.
    /// </summary>
    internal static string KindsNamed(int mask, string none) {
        var names = new StringBuilder();
        foreach (var kind in StockCategories.Order) {
            if ((mask & Bit(kind)) == 0) {
                continue;
            }

            if (names.Length > 0) {
                names.Append(", ");
            }

            names.Append(kind);
        }

        return names.Length > 0 ? names.ToString() : none;
    }

    private static string KindsLocalized(int mask) {
        var names = new StringBuilder();
        foreach (var kind in StockCategories.Order) {
            if ((mask & Bit(kind)) == 0) {
                continue;
            }

            if (names.Length > 0) {
                names.Append(", ");
            }

            names.Append(Localization.instance.Localize(StockCategories.TitleKey(kind)));
        }

        return names.ToString();
    }

    /// <summary>
    /// Counts only bits 0 to KindCount − 1.
    /// </summary>
    private static int CountBits(int mask) {
        var count = 0;
        for (var k = 0; k < KindCount; k++) {
            if ((mask & 1 << k) != 0) {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Unknown values, None and InTheYard all map to the yard key.
    /// </summary>
    internal static string WhyKey(int why) => (Why)why switch {
        Why.BesideKitchen => "$inn_chestplan_why_kitchen",
        Why.BesideSmithy => "$inn_chestplan_why_smithy",
        Why.BesideFields => "$inn_chestplan_why_fields",
        Why.ByTheGate => "$inn_chestplan_why_gate",
        Why.AtTheDock => "$inn_chestplan_why_dock",
        Why.Spare => "$inn_chestplan_why_spare",
        Why.OddsAndEnds => "$inn_chestplan_why_odds",
        Why.BesideSmelters => "$inn_chestplan_why_smelters",
        Why.AlreadyHolds => "$inn_chestplan_why_holds",
        _ => "$inn_chestplan_why_yard"
    };

    /// <summary>The name a chest the settlement set shows, from what it holds and why.</summary>
    internal static string ComposedName(Container chest) {
        // Empty unless the settlement set and told the chest with the switch on; a player label
        // wins.
        if (!SetBySettlementNow(chest) || ChestSortRules.LabelOf(chest).Length > 0) {
            return string.Empty;
        }

        if (ChestSortRules.IsCatchAll(chest)) {
            return Localization.instance.Localize("$inn_stores_filter_catch_all");
        }

        var mask = ChestSortRules.KindsOf(chest);
        var names = new List<string>();
        foreach (var kind in StockCategories.Order) {
            if ((mask & Bit(kind)) != 0) {
                names.Add(Localization.instance.Localize(StockCategories.TitleKey(kind)));
            }
        }

        if (names.Count == 0) {
            return string.Empty;
        }

        // One or two kinds are named in full; three or more use the reason's name, or the first
        // kind's name in the "more" format for reasons without one.
        if (names.Count <= 2) {
            return string.Join(", ", names);
        }

        var key = (Why)ChestSortRules.WhyOf(chest) switch {
            Why.BesideKitchen => "$inn_chestplan_name_kitchen",
            Why.BesideSmithy => "$inn_chestplan_name_smithy",
            Why.BesideFields => "$inn_chestplan_name_fields",
            Why.BesideSmelters => "$inn_chestplan_name_smelters",
            Why.AtTheDock => "$inn_chestplan_name_dock",
            Why.ByTheGate => "$inn_chestplan_name_gate",
            _ => null
        };
        return key == null
            ? string.Format(Localization.instance.Localize("$inn_chestplan_name_more"), names[0])
            : Localization.instance.Localize(key);
    }

    /// <summary>The line the chest window shows for a chest the settlement set.</summary>
    internal static string WindowLine(Container chest) {
        // Empty unless the settlement set and told the chest now.
        if (!SetBySettlementNow(chest)) {
            return string.Empty;
        }

        var holds = ChestSortRules.IsCatchAll(chest)
            ? Localization.instance.Localize("$inn_stores_filter_catch_all")
            : KindsLocalized(ChestSortRules.KindsOf(chest));
        return string.Format(Localization.instance.Localize("$inn_stores_filter_by_settlement"), holds,
            Localization.instance.Localize(WhyKey(ChestSortRules.WhyOf(chest))));
    }

    /// <summary>The Frithstone window's note on the settlement's chests.</summary>
    internal static string Note(ZDO zdo) {
        if (zdo == null) {
            return string.Empty;
        }

        if (!IsOn(zdo)) {
            return Localization.instance.Localize("$inn_chestplan_note_off");
        }

        // Shows pending during the first arrangement, or before any apply has stored the kept
        // count.
        if (zdo.GetBool("inn_chest_plan_full", false) || zdo.GetInt("inn_chest_plan_kept", -1) < 0) {
            return Localization.instance.Localize("$inn_chestplan_note_pending");
        }

        var note = new StringBuilder(string.Format(Localization.instance.Localize("$inn_chestplan_note_on"),
            zdo.GetInt("inn_chest_plan_kept", 0), zdo.GetInt("inn_chest_plan_yours", 0)));
        var waiting = zdo.GetInt("inn_chest_plan_waiting", 0);
        if (waiting > 0) {
            note.Append(' ').Append(string.Format(Localization.instance.Localize("$inn_chestplan_note_waiting"), waiting));
        }

        var shortMask = zdo.GetInt("inn_chest_plan_short", 0);
        if (shortMask != 0) {
            note.Append(' ').Append(string.Format(Localization.instance.Localize("$inn_chestplan_note_short"), KindsLocalized(shortMask)));
        }

        return note.ToString();
    }

    /// <summary>The console report of a settlement's plan.</summary>
    internal static List<string> Report(Frithstone stone, bool all = false) {
        var lines = new List<string>();
        if (stone == null) {
            lines.Add("chestplan: stand in a settlement");
            return lines;
        }

        var zdo = stone.LedgerZdo;
        var s = ResidentOf(stone);
        if (s == null) {
            lines.Add("chestplan: " + SettlementName.Of(stone) + " - no resident of it is loaded here, so it has no view of its chests");
            return lines;
        }

        var state = StateOf(stone);
        // Both scans and plans run here even on a peer that does not own the stone; nothing is
        // applied.
        var chests = Scan(stone, s, out var typical, all);
        var plan = Compute(stone, s, chests, typical, state.HomelessMask, WorkedAt(state));
        var otherChests = Scan(stone, s, out var otherTypical, !all);
        var other = Compute(stone, s, otherChests, otherTypical, state.HomelessMask, WorkedAt(state));
        var extent = ExtentOf(stone, chests);
        lines.Add("chestplan: " + plan.Name + " - switch " + (IsOn(zdo) ? "ON" : "off") +
                  (all ? " - AS IF every chest you set (not named, Private or kept out) were handed over" : string.Empty) +
                  (stone.IsNetworkOwner ? string.Empty : " (this peer does not hold the stone; it would not apply anything)") +
                  $"; chests reach {extent:0} m from the stone" +
                  (WhollyLoaded(stone, extent) ? string.Empty : " (not all of the settlement is loaded here: no plan is applied from this far)") +
                  (plan.GroupMode ? "; too few chests for one a kind: by group" : string.Empty) +
                  (plan.ReachIgnored ? "; the reach test was set aside (it said no to everything)" : string.Empty));
        var worked = WorkedAt(state);
        lines.Add($"  strays waiting in the settlement's chests: {StraysIn(chests)}; homeless kinds: {KindsNamed(state.HomelessMask, "none")}; " +
                  "outdoor work seen around " +
                  (worked is { } at ? $"{at.x:0},{at.z:0} ({state.WorkCount:0} sightings)" : "nowhere yet"));
        foreach (var group in new[] { Group.Kitchen, Group.Smelters, Group.Smithy, Group.Fields, Group.Dock, Group.Gate, Group.Centre }) {
            lines.Add(plan.Anchors.TryGetValue(group, out var anchor)
                ? $"  {group}: {anchor.x:0},{anchor.z:0} (y {anchor.y:0}) - {plan.AnchorWhat[group]}"
                : $"  {group}: none");
        }

        lines.Add("  kind: held stacks / need (slots) / producers / fixed slots / demand -> given slots in chests, anchor");
        foreach (var kind in StockCategories.Order) {
            var line = plan.Kinds[(int)kind];
            if (line.HeldStacks == 0 && line.Need == 0 && line.Producers == 0 && line.FixedSlots == 0) {
                continue;
            }

            lines.Add($"  {kind}: {line.HeldStacks} / {line.Need} ({line.NeedSlots}) / {line.Producers} / {line.FixedSlots} / {line.Demand}" +
                      (kind == StockCategories.Kind.Other
                          ? " -> the odds and ends"
                          : $" -> {line.Given} in {line.Chests}, {line.Anchor}{(line.Split ? $" and {line.SplitTo} (2:1)" : string.Empty)}") +
                      (((plan.ShortMask >> (int)kind) & 1) != 0 ? "  SHORT" : string.Empty));
        }

        lines.Add($"  chests: {plan.Chests.Count} the settlement's, {plan.Fixed} the player's, {plan.Drawers} drawer(s), " +
                  $"{plan.Given} given, {plan.OddsAndEnds} odds and ends, {plan.Left} left, {plan.Locked} open or being filled");
        foreach (var chest in plan.Chests) {
            var now = chest.CatchAll
                ? "odds and ends"
                : chest.Mask != 0
                    ? KindsNamed(chest.Mask, "-")
                    : chest.Listed
                        ? "a list"
                        : "untold";
            var by = !chest.Told ? string.Empty : chest.Settlements ? " (settlement's)" : " (player's)";
            var next = !chest.Plannable
                ? chest.Keeps.Length > 0 ? "fixed: " + chest.Keeps : "fixed"
                : chest.Locked
                    ? "kept for now"
                    : chest.Assigned
                        ? (chest.NewCatchAll ? "odds and ends" : KindsNamed(chest.NewMask, "-")) + $" [{chest.Reason}, {chest.Anchor}]" +
                          (chest.Claimed ? " claimed: already mostly " + KindsNamed(chest.NewMask, "-") : string.Empty)
                        : chest.Clear
                            ? "cleared to untold"
                            : chest.Kept
                                ? "keeps its rule"
                                : chest.Reach < 0
                                    ? "left alone (nobody can reach it)"
                                    : chest.ContribMask != 0
                                        ? "left alone (room for " + KindsNamed(chest.ContribMask, "-") + " by habit)"
                                        : "left alone";
            var terms = chest.Assigned ? $" walk {chest.Walk:0} stay {chest.StayTerm:0} holds {chest.HoldsTerm:0}" : string.Empty;
            var reachable = chest.Reach > 0 ? " reachable" : chest.Reach < 0 ? " NOT reachable" : string.Empty;
            lines.Add($"  {chest.Box.m_nview.GetZDO().m_uid} at {chest.At.x:0},{chest.At.z:0} y {chest.At.y:0}, {chest.Slots} slots, " +
                      "holds " + chest.Holds() + "; now " + now + by + " -> " + next + terms + reachable +
                      (chest.Changes
                          ? $" CHANGES (benefit {chest.Benefit:0})"
                          : chest.Kept && chest.Assigned
                              ? " (keeps its old rule: the new one is not better by enough)"
                              : string.Empty) +
                      (chest.Out.Length > 0 ? "; carried out: " + chest.Out : string.Empty));
        }

        if (state.Last != null) {
            foreach (var chest in state.Last.Chests) {
                if (chest.Outcome.Length > 0 && chest.Box != null) {
                    lines.Add($"  last applied: {chest.Box.m_nview.GetZDO().m_uid} - {chest.Outcome}");
                }
            }
        }

        var today = Newcomers.Today;
        // Used changes count only if the stored day is today.
        var used = zdo != null && zdo.GetInt("inn_chest_plan_day", -1) == today ? zdo.GetInt("inn_chest_plan_changes", 0) : 0;
        // The wave wording shows while the first arrangement runs, or while the switch is off.
        var first = zdo != null && (zdo.GetBool("inn_chest_plan_full", false) || !IsOn(zdo));
        lines.Add($"  would change {plan.WouldChange} chest(s); " +
                  (first
                      ? $"as a first arrangement, {WaveChests} a wave, the next wave when no more than {WaveStraysLeft} strays wait or after {WaveMost:0}s" +
                        $" (waves so far {state.Waves})"
                      : $"today's limit is {MostChangesADay} ({used} used)"));
        lines.Add($"  stacks that would be carried: {plan.Evicted + plan.Pulled} ({plan.Evicted} turned out, {plan.Pulled} pulled to a chest now set for them; " +
                  $"{plan.Homeless} with nowhere to go)");
        lines.Add("  " + (all ? "keeping your rules instead" : "handing every set chest over instead (chestplan all)") + ": " +
                  $"{other.WouldChange} chest(s) would change, stacks carried {other.Evicted + other.Pulled} " +
                  $"({other.Evicted} turned out, {other.Pulled} pulled; {other.Homeless} with nowhere to go)");
        return lines;
    }

    private static readonly int OtherBit = 1 << OtherKind;
    // Stack size assumed for a kind no chest holds today.
    private static readonly int[] TypicalStack = { 20, 20, 50, 50, 100, 20, 1, 10, 50, 50, 30 };
    /// <summary>
    /// Sweep memory per stone; StateOf prunes destroyed keys once it grows.
    /// </summary>
    private static readonly Dictionary<Frithstone, State> States = new();
    /// <summary>
    /// Route answers keyed by the chest's instance id, with the time asked; the whole map is
    /// cleared once it passes 1024 entries.
    /// </summary>
    private static readonly Dictionary<int, (float, bool)> ReachKnown = new();
    /// <summary>
    /// Scratch sums for Scan's typical stack sizes, shared by every call.
    /// </summary>
    private static readonly int[] StackSum = new int[KindCount];
    private static readonly int[] StackCount = new int[KindCount];
    /// <summary>
    /// Shared ranking buffer written by Rank and read by Take and ByGroup.
    /// </summary>
    private static readonly List<(float, Chest)> Ranked = new();

    /// <summary>A chest of the settlement, as the plan sees it.</summary>
    internal sealed class Chest {
        internal Container Box;
        internal Vector3 At;
        internal int Slots;
        internal int Used;
        internal int Mask;              // kinds it is told to hold now
        internal bool CatchAll;
        internal bool Told;             // told what it holds
        internal bool Settlements;      // set by the settlement
        internal bool Listed;           // set by a list of items
        internal bool Plannable;        // the settlement may arrange it
        internal bool Locked;           // open now or being filled: left this time
        /// <summary>
        /// NewMask and NewCatchAll are the rule this plan gives; they mean something only while
        /// Assigned is true.
        /// </summary>
        internal int NewMask;
        internal bool NewCatchAll;
        internal bool Clear;            // to be released back to untold
        /// <summary>
        /// Set by Give; unassigned chests keep or leave their rule.
        /// </summary>
        internal bool Assigned;
        internal Why Reason;
        internal Group Anchor;
        /// <summary>
        /// Cost terms from the last CostOf at the chosen anchor, kept for the report and Judge.
        /// </summary>
        internal float Walk, StayTerm, HoldsTerm;
        internal int Reach;             // 0 unknown, 1 reachable, -1 not
        internal bool Claimed;          // keeps a kind it already mostly holds (habit)
        internal int RuleMask;          // the kinds it is told now
        /// <summary>
        /// The kinds this chest offers room for; Count and CanGive read it together with
        /// ContribSlots.
        /// </summary>
        internal int ContribMask;
        internal int ContribSlots;      // the room it leaves for its kinds
        /// <summary>
        /// Whether Apply should write the chest, as Judge decided.
        /// </summary>
        internal bool Changes;
        /// <summary>
        /// Keeps its existing settlement rule rather than a new one, either unassigned or not
        /// better by enough.
        /// </summary>
        internal bool Kept;
        /// <summary>
        /// Orders changes in Apply: larger first.
        /// </summary>
        internal float Benefit;

        /// <summary>the kind holding most of this chest's slots, or none</summary>
        internal string MostlyHolds() {
            // Ties keep the lower kind index; a chest with no sortable stacks reports nothing.
            var kind = -1;
            var most = 0;
            for (var k = 0; k < KindCount; k++) {
                if (KindSlots[k] > most) {
                    kind = k;
                    most = KindSlots[k];
                }
            }

            return kind >= 0
                ? $"{(StockCategories.Kind)kind} ({most}/{Slots})"
                : "nothing";
        }

        /// <summary>What it holds now, for the report: e.g. "Material 12, Metal 30 of 40".</summary>
        internal string Holds() {
            // Lists kinds in index order with their stack counts, then the chest's slots.
            var parts = new StringBuilder();
            for (var k = 0; k < KindCount; k++) {
                if (KindSlots[k] > 0) {
                    parts.Append(parts.Length > 0 ? ", " : string.Empty).Append((StockCategories.Kind)k).Append(' ').Append(KindSlots[k]);
                }
            }

            return parts.Length > 0
                ? $"{parts} of {Slots}"
                : $"nothing of {Slots}";
        }

        internal readonly int[] KindSlots = new int[KindCount];
        internal string Keeps = string.Empty;   // why the player keeps it, or empty
        internal int Habit = -1;                // the kind it holds most of (its habit), or -1
        internal string Out = string.Empty;     // what it would carry to another chest
        internal string Outcome = string.Empty; // what the last applied plan did with it
    }

    /// <summary>One kind's numbers, as the report shows them.</summary>
    internal sealed class KindLine {
        internal StockCategories.Kind Kind;
        internal int HeldStacks;       // in the settlement's chests
        internal int Need;             // the ledger's need
        internal int NeedSlots;
        internal int Producers;
        internal int FixedSlots;       // kept for it already (chests the plan leaves, drawers)
        /// <summary>
        /// Slots still wanted after fixed room: wanted minus FixedSlots, never below 0.
        /// </summary>
        internal int Demand;
        /// <summary>
        /// Slots credited by units; Given and Chests are added up after assignment.
        /// </summary>
        internal int Given;
        internal int Chests;
        internal Group Anchor;
        internal bool Split;           // material: part at the gate, part at the smelters or smithy
        internal Group SplitTo;
    }

    /// <summary>A settlement's computed plan, as the report lays it out.</summary>
    internal sealed class Result {
        internal string Name = string.Empty;
        internal readonly List<Chest> Chests = new();
        internal readonly KindLine[] Kinds = new KindLine[KindCount];
        internal readonly Dictionary<Group, Vector3> Anchors = new();
        internal readonly Dictionary<Group, string> AnchorWhat = new();
        internal readonly List<string> Notes = new();
        /// <summary>
        /// Free room per kind across all chests' current offers; Count and Give keep it up to date.
        /// </summary>
        internal readonly int[] Room = new int[KindCount];
        internal int Fixed;
        internal int Drawers;
        internal int Given;
        internal int OddsAndEnds;
        internal int Left;
        internal int Locked;
        /// <summary>
        /// True when there were too few free chests for one a kind and ByGroup assigned by anchor.
        /// </summary>
        internal bool GroupMode;
        internal bool HasCatchAll;
        internal int ShortMask;
        internal int WouldChange;
        internal bool ReachIgnored;
        internal int Strays;
        internal int Evicted, Pulled, Homeless;
    }

    /// <summary>What the sweep remembers of a settlement between looks.</summary>
    private sealed class State {
        /// <summary>
        /// Time of the next regular look.
        /// </summary>
        internal float NextLook;
        /// <summary>
        /// The last applied plan, whose chest outcomes Report shows.
        /// </summary>
        internal Result Last;
        internal int Signature;
        internal bool Signed;
        internal int HomelessMask;
        /// <summary>
        /// Sum and count of outside work sightings; WorkedAt divides them.
        /// </summary>
        internal Vector3 WorkSum;
        internal float WorkCount;
        internal int Waves;
        internal bool SaidUnloaded;
        internal float PlanAt = -1f;
        // When each kind was first seen with nowhere to go, or -1.
        internal readonly float[] HomelessSince = new float[KindCount];
        /// <summary>
        /// Starts a full gap in the past, so the first homeless trigger is not held back.
        /// </summary>
        internal float LastHomelessPlan = -HomelessReplanGap;
        /// <summary>
        /// The day last seen; -1 makes the first look count as a new morning.
        /// </summary>
        internal int Morning = -1;
        internal string Said = string.Empty;
        /// <summary>
        /// When the last wave changed chests, or -1 outside a wave.
        /// </summary>
        internal float WaveAt = -1f;
    }

    /// <summary>One kind's demand at one anchor.</summary>
    private sealed class Unit {
        internal StockCategories.Kind Kind;
        internal Group Anchor;
        internal int Demand;
        /// <summary>
        /// Slots of the unit to place close to its anchor in rounds 0 to 3.
        /// </summary>
        internal int Near;
        internal int Given;
        internal int Chests;
    }

    /// <summary>Whether a resident can walk to a chest, from the stone or from where the resident stands.</summary>
    private sealed class Reacher {
        private readonly Vector3 _from;
        private readonly Vector3 _alsoFrom;
        private readonly Pathfinding.AgentType _agent;
        private int _asked;
        private int _no;
        private bool _controlled;
        internal bool Ignored;

        /// <summary>
        /// The second start is the resident's position when inside the stone's bounds; otherwise
        /// both starts are the stone.
        /// </summary>
        internal Reacher(Frithstone stone, SettlerController s) {
            _from = stone.transform.position;
            _alsoFrom = stone.CoversPoint(s.Position, 18f) ? s.Position : _from;
            _agent = s.PathAgentType;
        }

        internal bool Reaches(Chest chest) {
            // A chest asked once in this plan reuses its answer; a no still passes if the test was
            // set aside.
            if (chest.Reach != 0) {
                return chest.Reach > 0 || Ignored;
            }

            var key = chest.Box.GetInstanceID();
            bool routable;
            // Answers younger than ReachKeptFor come from the shared cache, so plans within that
            // time skip pathfinding.
            if (ReachKnown.TryGetValue(key, out var known)
&& Time.time - known.Item1 < ReachKeptFor) {
                routable = known.Item2;
            } else {
                routable = CivilPathPlanner.HasRoute(_from, chest.At, _agent)
                           || (_alsoFrom != _from && CivilPathPlanner.HasRoute(_alsoFrom, chest.At, _agent));
                if (ReachKnown.Count > 1024) {
                    ReachKnown.Clear();
                }

                ReachKnown[key] = (Time.time, routable);
            }

            _asked++;
            chest.Reach = routable ? 1 : -1;
            if (!routable) {
                _no++;
                // Five no's and nothing else: unless the resident's own
                // ground is reachable from the stone, the start is wrong
                // and the test is set aside.
                if (_no >= 5 && _no == _asked && !Ignored && !_controlled) {
                    // _controlled makes the check run only once per Reacher, whatever later chests
                    // answer.
                    _controlled = true;
                    // The test is set aside unless the resident's ground is over 4 m from the
                    // stone and reachable from it, in which case the no's stand.
                    if (!(_alsoFrom != _from && Utils.DistanceXZ(_alsoFrom, _from) > 4f
&& CivilPathPlanner.HasRoute(_from, _alsoFrom, _agent))) {
                        Ignored = true;
                        Diagnostics.Log("Innangard[sorting]: the reach test said no to the first chests it asked about, and to a resident's own ground; the plan does not use it this time");
                    }
                }
            }

            return routable || Ignored;
        }
    }

    /// <summary>
    /// Group numbers break ties in the unit and group sorts, and WaveOrder decides the wave order.
    /// </summary>
    internal enum Group {
        Kitchen = 0,
        Smithy = 1,
        Fields = 2,
        Dock = 3,
        Gate = 4,
        Centre = 5,
        Smelters = 6
    }

    /// <summary>
    /// Stored as an int through SetBySettlement and read back with WhyOf; WhyKey and ComposedName
    /// map it to text.
    /// </summary>
    internal enum Why {
        None = 0,
        BesideKitchen = 1,
        BesideSmithy = 2,
        BesideFields = 3,
        ByTheGate = 4,
        AtTheDock = 5,
        InTheYard = 6,
        Spare = 7,
        OddsAndEnds = 8,
        BesideSmelters = 9,
        AlreadyHolds = 10
    }
}
