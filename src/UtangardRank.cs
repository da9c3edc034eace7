using System.Collections.Generic;
using UnityEngine;

namespace Innangard;

/// <summary>
/// An outpost's standing, in three steps. The first comes with the ash-stone. The second and third
/// are earned: the second through actual residents, the third through actual trips. A trip is a
/// settler on the charter coming back with goods.
///
/// The steps share the inn's <see cref="SettlementTier"/> grading. Each step raises the haul the
/// outpost's charters carry. A step is won once and recorded on the ash-stone under
/// <see cref="ZdoRank"/>. It is never handed back.
/// </summary>
internal static class UtangardRank
{
    internal const int Lowest  = 1;
    internal const int Highest = 3;

    /// <summary>Residents needed for each step, indexed by rank.</summary>
    private static readonly int[] Residents = { 0, 0, 4, 8 };
    /// <summary>
    /// Trips needed for each step, indexed by rank. Rank 1 needs nothing because it comes with the
    /// stone.
    /// </summary>
    private static readonly int[] Trips     = { 0, 0, 5, 20 };

    /// <summary>Haul bonus in percent for each step, indexed by rank.</summary>
    private static readonly int[] HaulPercent = { 0, 0, 25, 50 };

    private const string ZdoRank  = "inn_utangard_rank";
    private const string ZdoTrips = "inn_utangard_trips";

    /// <summary>
    /// A null stone or a missing key reads as rank 1. Out-of-range stored values are clamped into
    /// 1..3.
    /// </summary>
    internal static int Of(ZDO stone) =>
        stone == null ? Lowest : Mathf.Clamp(stone.GetInt(ZdoRank, Lowest), Lowest, Highest);

    /// <summary>
    /// The ash-stone's side of the settlement's restore (<see cref="SettlementTier.Restore"/>).
    /// The restore never lowers a rank. An outpost missing its stone is left alone.
    /// </summary>
    internal static void Restore(ZDO stone, int rank)
    {
        if (stone != null && rank > Of(stone))
            stone.Set(ZdoRank, Mathf.Clamp(rank, Lowest, Highest));
    }

    internal static string NameKey(int rank) => "$inn_utangard_rank_" + Mathf.Clamp(rank, Lowest, Highest);

    /// <summary>The haul bonus of a rank, in percent.</summary>
    internal static int HaulBonusPercent(int rank) => HaulPercent[Mathf.Clamp(rank, Lowest, Highest)];

    /// <summary>
    /// For example, rank 2 gives 1.25 and rank 3 gives 1.5.
    /// </summary>
    internal static float Haul(ZDO stone) => 1f + HaulBonusPercent(Of(stone)) / 100f;

    /// <summary>
    /// How many trips have been counted on the ash-stone over its whole life.
    /// </summary>
    internal static int TripsOf(ZDO stone) => stone == null ? 0 : stone.GetInt(ZdoTrips, 0);

    /// <summary>
    /// A null stone is ignored. The count only grows here.
    /// </summary>
    internal static void CountTrip(ZDO stone) => stone?.Set(ZdoTrips, TripsOf(stone) + 1);

    /// <summary>
    /// The requirements toward a step, one row each. A row is met when it is ticked. Residents are
    /// the settlers nearby plus the dormant ones (<see cref="DormantSettlerRegistry"/>). Beds are
    /// counted among the nearby settlers. Trips are read from the ash-stone. Returns an empty list
    /// outside the steps that can be earned.
    /// </summary>
    internal static List<SettlementTier.Check> Needs(Frithstone stone, int rank)
    {
        var rows = new List<SettlementTier.Check>();
        // Rank 1 is never earned, so it has no rows.
        if (stone == null || rank <= Lowest || rank > Highest)
            return rows;

        var local = stone.Residents();
        var beds  = 0;
        foreach (var resident in local)
            if (resident.Rest.HasBed) beds++;

        var count  = local.Count +
                     DormantSettlerRegistry.ForFrithstone(stone, local.ConvertAll(p => p.PersistentId))
                         .Count;

        var needed = Residents[rank];
        rows.Add(new SettlementTier.Check
        {
            Text = string.Format(Localization.instance.Localize("$inn_tier_need_residents"),
                count, needed),
            Met  = count >= needed,
        });

        var trips = TripsOf(stone.LedgerZdo);
        rows.Add(new SettlementTier.Check
        {
            Text = string.Format(Localization.instance.Localize("$inn_utangard_need_trips"), trips,
                Trips[rank]),
            Met  = trips >= Trips[rank],
        });

        var bedsText = local.Count > 0
            ? string.Format(Localization.instance.Localize("$inn_tier_need_beds"), beds, local.Count)
            : Localization.instance.Localize(count == 0 ? "$inn_tier_need_beds_nobody" : "$inn_tier_need_beds_away");
        // This row is met only when every nearby settler has a bed. With nobody nearby it is never
        // met, so a rise needs at least one resident present.
        rows.Add(new SettlementTier.Check { Text = bedsText, Met = local.Count > 0 && beds >= local.Count });
        return rows;
    }

    private static readonly Dictionary<ZDOID, float> NextCheck = new();

    /// <summary>Checked every ten seconds at most, and only by the network owner. Other clients see the raised number.</summary>
    private const float BetweenChecks = 10f;

    internal static void Tick(Frithstone stone)
    {
        // Only the network owner writes the rank, so clients never race on the ash-stone.
        if (stone == null || !stone.IsNetworkOwner || stone.LedgerZdo == null) return;

        var key = stone.PersistentId;
        // The throttle is kept per stone. The first call for a stone always runs the check.
        if (NextCheck.TryGetValue(key, out var due) && Time.time < due) return;
        NextCheck[key] = Time.time + BetweenChecks;

        var ledger = stone.LedgerZdo;
        var rank   = Of(ledger);
        // One step per check, so an outpost that qualifies for both steps at once reaches rank 3
        // no sooner than ten seconds after rank 2.
        if (rank >= Highest || !SettlementTier.AllMet(Needs(stone, rank + 1))) return;

        ledger.Set(ZdoRank, rank + 1);
        SettlementTier.Remember(stone);

        var place = Trade.SettlementName.Of(stone);
        var title = Localization.instance.Localize(NameKey(rank + 1));
        Diagnostics.Log($"Innangard[utangard]: {place} rose to outpost rank {rank + 1} ({title})");
        SettlementNews.Tell(stone.OwnerId, MessageHud.MessageType.Center, "$inn_tier_raised",
            place, NameKey(rank + 1));
    }

    /// <summary>The percentage the next step adds over the current one. It is 0 at the top.</summary>
    internal static int NextHaulGain(ZDO stone)
    {
        var rank = Of(stone);
        // For example, rank 1 gains 25 and rank 2 gains 25.
        return rank >= Highest ? 0 : HaulBonusPercent(rank + 1) - HaulBonusPercent(rank);
    }

    internal static int NextTrips(ZDO stone)
    {
        var rank = Of(stone);
        // This is the step's total, not the trips still missing. From rank 1 it returns 5.
        return rank >= Highest ? 0 : Trips[rank + 1];
    }
}
