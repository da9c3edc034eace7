using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Innangard {

/// <summary>
/// The settler's wellbeing and its consequences.
///
/// Happiness rises or falls once each morning by the account of the day just finished — slept, ate,
/// a night without trouble, sheltered, equipped, warm. A settler who stays miserable for too many
/// mornings leaves the settlement.
/// </summary>
internal sealed class SettlerNeeds {
    /// <summary>
    /// The points a stored reason stands for, read back for display. Each figure must match what
    /// the morning scoring adds, or the tooltip and the real change will disagree. Keys that earn
    /// nothing, such as a watchful night, a night away, having held the line or a new home, fall
    /// through to zero.
    /// </summary>
    internal float ReasonPoints(string key) {
        SettlerTrait trait = _settler.Trait;
        float meal    = SettlerTraits.MealWeight(trait);
        float threat  = SettlerTraits.ThreatWeight(trait);
        switch (key) {
            case "$inn_because_rested":        return +Rested;
            case "$inn_because_missed_sleep":  return -ShortOfSleep;
            // This is ShortOfSleep plus NoBedBesides: 14 + 8 = 22.
            case "$inn_because_no_bed":        return -(ShortOfSleep + NoBedBesides);
            case "$inn_because_had_dinner":    return +MealEaten * meal;
            case "$inn_because_had_breakfast": return +MealEaten * meal;
            case "$inn_because_missed_dinner":    return -MealMissed * meal;
            case "$inn_because_missed_breakfast": return -MealMissed * meal;
            case "$inn_because_sat_to_eat":    return +SatToEat;
            case "$inn_because_mixed_meal":    return +MixedMeal;
            case "$inn_because_rich_meal":     return +RichMeal;
            case "$inn_because_social_meal":   return +InCompany * SettlerTraits.SocialWeight(trait);
            case "$inn_reason_lost_friend":        return -FriendLost * threat;
            case "$inn_reason_frithstone_struck":  return -FrithstoneStruck * threat;
            case "$inn_reason_walls_broken":       return -WallsBroken * threat;
            case "$inn_because_safe": return +Safe;
            case "$inn_because_comfortable": return +Comfortable;
            case "$inn_because_bed_in_open": return -BedInTheOpen;
            case "$inn_because_crowded_house": {
                // This recomputes the crowding that ScoreTheBed charged. For example, 6 sleepers
                // gives crowding 2, which is -4 points, and 9 sleepers gives crowding 5, which is
                // -10 capped to -8. Max(1, ...) keeps the shown value at least -2 even when fewer
                // than five sleep there now or the settler is no longer valid.
                int crowding = (_settler.Valid ? SettlerLodging.SleepingUnderOneRoof(_settler) : 0) - 4;
                return -Mathf.Min(CrowdedAtMost, PerOneTooMany * Mathf.Max(1, crowding));
            }
            case "$inn_because_good_workshop":     return +GoodWorkshop;
            case "$inn_because_scattered_workshop": return -ScatteredWorkshop;
            case "$inn_because_equipped":   return +Equipped;
            case "$inn_because_unequipped": return -Unequipped;
            case "$inn_because_socialized":  return SettlerCompany.SocialBonus(trait);
            case "$inn_because_feasted":     return SettlerFeast.PointsGiven(_settler);
            case GiftReason:    return +4f;
            case StruckReason:  return -8f;
            case "$inn_reason_friend_fell":       return -5f;
            case "$inn_reason_close_friend_fell": return -8f;
            default:
                return key == SettlerTraits.NameKey(trait) ? SettlerTraits.DailyMorale(trait) : 0f;
        }
    }

    /// <summary>
    /// Banks the points on Happiness at once and appends the reason to MoraleReasons (pipe-joined,
    /// the way the morning does it), unless it is already named there. Owner only.
    /// </summary>
    internal void AddPassingReason(string key, float points) {
        // On a non-owner the points are discarded rather than deferred.
        if (!_settler.Valid || !_settler._nview.IsOwner()) {
            return;
        }
        var it = SettlerPersistence.Of(_settler._nview.GetZDO());
        it.Happiness = Mathf.Clamp(it.Happiness + points, 0f, 100f);
        string reasons = it.MoraleReasons ?? string.Empty;
        // A key already named is not listed twice, but its points are still banked each time.
        if (Array.IndexOf(reasons.Split('|'), key) < 0) {
            it.MoraleReasons = string.IsNullOrEmpty(reasons) ? key : reasons + "|" + key;
        }
    }

    /// <summary>A reason's words, localized each time they are read; grief, a gift and a blow
    /// get the name that belongs to them filled in.</summary>
    internal string ReasonText(string key) {
        string text = Localization.instance.Localize(key);
        if (_settler.Valid) {
            if (key == "$inn_reason_friend_fell" || key == "$inn_reason_close_friend_fell") {
                return text.Replace("{0}", _settler.Bonds.GriefName);
            }
        }
        if (_settler.Valid && (key == GiftReason || key == StruckReason)) {
            // A missing name leaves the placeholder empty.
            string name = _settler._nview.GetZDO().GetString(
                key == GiftReason ? "inn_gift_from" : "inn_struck_by",
                string.Empty);
            return text.Replace("{0}", name);
        }
        return text;
    }

    /// <summary>
    /// The reasons stored by the last reckoning, split from MoraleReasons.
    /// </summary>
    internal List<string> MoraleReasonKeys() {
        if (!_settler.Valid) {
            return new List<string>();
        }
        var stored = SettlerPersistence.Of(_settler._nview.GetZDO()).MoraleReasons;
        // An empty or null store gives an empty list.
        return (stored ?? string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    private readonly SettlerController _settler;
    internal SettlerNeeds(SettlerController settler) => _settler = settler;

    /// <summary>
    /// Warnings waiting to be sent, by the owner they are for.
    /// </summary>
    private static readonly Dictionary<long, List<Warning>> Pending = new Dictionary<long, List<Warning>>();

    private sealed class Warning {
        internal string Name;
        internal int Happiness;
        internal bool Miserable;
        internal int DaysLeft;
        internal string Reason;
    }

    private const float DefaultHappiness = 70f;
    private const float WorthWarningAbout = 40f;
    private const float Miserable = 20f;
    /// <summary>
    /// Two minutes of world time at night before the night counts as lived here. ScoreSleep charges
    /// missed sleep only for a lived night.
    /// </summary>
    private const long NightLivedMilliseconds = 120000L;
    private long _nightSince;
    private bool _nightNoted;
    private SettlerFeast _feast;
    internal SettlerFeast Feast => _feast ?? (_feast = new SettlerFeast(_settler));
    private float _eveningUntil;
    private const float EveningEnds = 0.9f;
    private int _nightDay = -1;
    private int _eveningDay = -1;
    private const float EveningSecondsMin = 50f;
    private const float EveningSecondsMax = 110f;
    private bool _eveningSaidEmbers;
    private float _dawnRiseAt;
    private int _dawnRiseDay = -1;
    private const float Rested = 8f;
    private const float ShortOfSleep = 14f;
    private const float NoBedBesides = 8f;
    internal const float MealEaten = 5f;
    internal const float MealMissed = 9f;
    private const float SatToEat = 2f;
    private const float MixedMeal = 3f;
    private const float RichMeal = 5f;
    private const float InCompany = 2f;
    private const float FriendLost = 14f;
    private const float FrithstoneStruck = 10f;
    private const float WallsBroken = 6f;
    private const float Safe = 2f;
    private const float Comfortable = 3f;
    private const float Equipped = 2f;
    private const float Unequipped = 5f;
    private const float BedInTheOpen = 6f;
    private const float PerOneTooMany = 2f;
    private const float CrowdedAtMost = 8f;
    private const float HearthAcross = 12f;
    private const float HearthUpDown = 4f;
    private const float GoodWorkshop = 2f;
    private const float ScatteredWorkshop = 4f;
    private const float GatherSeconds = 5f;
    internal const string GiftReason = "$inn_because_gift";
    internal const string StruckReason = "$inn_reason_struck";

    internal void NoteNightLived() {
        if (EnvMan.instance == null || !EnvMan.IsNight()) {
            // Any daytime call clears the day, so the next night starts its two-minute count
            // afresh.
            _nightDay = -1;
            return;
        }
        int day = _settler.RoutineDay();
        long now = SettlerController.WorldTimeMilliseconds;
        if (_nightDay != day) {
            _nightDay = day;
            _nightSince = now;
            _nightNoted = false;
        }
        // The night is marked once, and only after the first two minutes have passed.
        if (_nightNoted || now - _nightSince < NightLivedMilliseconds) {
            return;
        }
        _nightNoted = true;
        var night = SettlerPersistence.Of(_settler._nview.GetZDO());
        if (night.NightLivedDay != day) {
            night.NightLivedDay = day;
        }
    }

    /// <summary>
    /// Sleep, meals, and the fire. Returns true when the settler's body is already doing what this
    /// tick is for — sleeping, sitting, eating — so the caller stops.
    /// </summary>
    internal bool RunNeedsRoutine(SettlerRole role, bool hasBed, bool requiresSleep) {
        if (EnvMan.instance == null || !_settler.Valid) {
            return false;
        }
        int day = _settler.RoutineDay();
        // On a new settler this stamps today as already judged, so his first morning is not
        // scored. The first account comes the following dawn.
        EnsureNeedsInitialized(day);
        if (_settler.SettlementAlertActive || _settler._ai.HasHostileTarget()) {
            // Under attack he leaves his meal seat and his bed, and the day is marked as a raided one.
            var raided = SettlerPersistence.Of(_settler._nview.GetZDO());
            // A raided day excuses lost sleep and replaces the safe-night bonus with "held".
            raided.ThreatDay = day;
            _settler.Meals.ReleaseMealSeat();
            _settler.Rest.StopSleep();
            return false;
        }
        // A feast takes precedence over meals, sleep and the morning account.
        if (Feast.Tick(role, day)) {
            return true;
        }
        if (EnvMan.IsNight()) {
            return RunNight(role, day, hasBed, requiresSleep);
        }
        return RunDay(role, day, hasBed, requiresSleep);
    }

    private bool RunNight(SettlerRole role, int today, bool hasBed, bool requiresSleep) {
        // Dinner is taken before bed whenever it is still owed.
        if (_settler.Meals.NeedsMeal(MealKind.Dinner, today)) {
            return TakeMeal(MealKind.Dinner, role, today);
        }
        if (!requiresSleep || !InnConfig.NightRest.Value || !hasBed) {
            _settler.Rest.StopSleep();
            return false;
        }
        if (role == SettlerRole.Guard &&
            (_settler.SettlementAlertActive || _settler.Watch.IsGuardOnShift)) {
            _settler.Rest.CompleteSleep(today, false);
            return false;
        }
        if (EveningAtTheFire(today)) {
            return true;
        }
        _settler.Rest.RestTick();
        return true;
    }

    /// <summary>true while he spends the early night at the fire before going to his bed.</summary>
    private bool EveningAtTheFire(int today) {
        float dayFraction = EnvMan.instance.GetDayFraction();
        float eveningEnds = _settler.Quirks.EveningEnds;
        // The evening runs from day fraction 0.75 to the settler's own EveningEnds, and only while
        // he is watched. An unwatched settler goes straight to rest.
        if (dayFraction < 0.75f || dayFraction > eveningEnds || _settler.Rest._sleeping || !SettlerSimulation.Watched(_settler)) {
            return false;
        }
        if (_eveningDay != today) {
            // Once he has lain down tonight, there is no evening left to spend.
            if (SettlerPersistence.Of(_settler._nview.GetZDO()).SleepStartedDay == today) {
                return false;
            }
            _eveningDay = today;
            // A sociable settler lingers by the fire; a surly one has no patience for it.
            float social = Mathf.Clamp(SettlerTraits.SocialWeight(_settler.Trait), 0.5f, 1.4f);
            // Before EveningScale, this is 50–110 seconds times a social factor of 0.5–1.4, so 25
            // to 154 seconds at the fire.
            _eveningUntil = Time.time + Random.Range(EveningSecondsMin, EveningSecondsMax) * social * _settler.Quirks.EveningScale;
            _eveningSaidEmbers = false;
        }
        if (Time.time >= _eveningUntil) {
            // A zero deadline means he could not reach the fire (see below), so the last words at
            // the fire are skipped. They are said at most once per evening.
            if (!_eveningSaidEmbers && _eveningUntil > 0f && _settler.Leisure.FireNow != null) {
                _eveningSaidEmbers = true;
                _settler.Quirks.LastAtTheFire();
            }
            return false;
        }
        if (!_settler.Leisure.EveningAtTheFire()) {
            // Zeroing the deadline ends tonight's evening at once and also suppresses
            // LastAtTheFire.
            _eveningUntil = 0f;
            return false;
        }
        return true;
    }

    /// <summary>Every settler rises on his own clock — early risers and the diligent leave their beds
    /// first at dawn, late risers and sluggards linger.</summary>
    private bool LingerInBedAtDawn(int today) {
        if (!_settler.Rest._sleeping) {
            return false;
        }
        float dayFraction = EnvMan.instance.GetDayFraction();
        // Lingering applies only before day fraction 0.275 and only while watched.
        if (dayFraction >= 0.275f || !SettlerSimulation.Watched(_settler)) {
            return false;
        }
        if (_dawnRiseDay != today) {
            _dawnRiseDay = today;
            Chronotype clock = _settler.Quirks.Clock;
            SettlerTrait trait = _settler.Trait;
            float wait;
            // Early risers and the diligent wait 0–2.2 s, the rest 2.5–6.5 s, late risers and
            // sluggards 6.5–11.5 s. A late sluggard waits 2 s more, up to 13.5 s. Early or
            // diligent is tested first, so it wins over late or sluggard.
            if (clock == Chronotype.Early || trait == SettlerTrait.Diligent) {
                wait = Random.Range(0f, 2.2f);
            } else if (clock == Chronotype.Late || trait == SettlerTrait.Sluggard) {
                wait = Random.Range(6.5f, 11.5f) + (clock == Chronotype.Late && trait == SettlerTrait.Sluggard ? 2f : 0f);
            } else {
                wait = Random.Range(2.5f, 6.5f);
            }
            _dawnRiseAt = Time.time + wait;
        }
        if (Time.time < _dawnRiseAt) {
            _settler.Rest.HoldMorningSleep();
            return true;
        }
        return false;
    }

    private bool RunDay(SettlerRole role, int today, bool hasBed, bool requiresSleep) {
        // Any daytime before fraction 0.75 counts as morning here.
        bool isMorning = EnvMan.instance.GetDayFraction() < 0.75f;
        // A guard coming off his shift sleeps into the day.
        if (requiresSleep && hasBed && InnConfig.NightRest.Value && _settler.Watch.IsGuardRestingAfterShift) {
            _settler.Rest.RestTick();
            return true;
        }
        // Lingering is checked before CompleteSleep, so the night's sleep is not recorded as
        // finished until he actually rises.
        if (isMorning && requiresSleep && LingerInBedAtDawn(today)) {
            return true;
        }
        if (isMorning && requiresSleep) {
            _settler.Rest.CompleteSleep(today, true);
        } else if (isMorning) {
            _settler.Rest.StopSleep();
        }
        if (isMorning) {
            _settler.Quirks.Dawn(today);
        }
        // A wanted pause holds him before breakfast and before the morning account.
        if (isMorning && _settler.Emotes.PauseWanted) {
            _settler.Hold();
            return true;
        }
        // The morning account waits until breakfast no longer needs taking, so a breakfast eaten
        // this morning is already on record when the meals are scored.
        if (_settler.Meals.NeedsMeal(MealKind.Breakfast, today)) {
            return TakeMeal(MealKind.Breakfast, role, today);
        }
        if (isMorning) {
            EvaluateNeeds(today, role, hasBed, requiresSleep);
        }
        // True when the morning sent him away or he is no longer valid, so the caller does nothing
        // further with him.
        return _settler.Follower._leavingSettlement || !_settler.Valid;
    }

    private bool TakeMeal(MealKind kind, SettlerRole role, int today) {
        if (role == SettlerRole.Guard && !_settler.Meals.IsGuardMealTurn()) {
            return false;
        }
        return _settler.Meals.MealTick(kind, today, _settler.Role == SettlerRole.Follower);
    }

    private void EnsureNeedsInitialized(int day) {
        var me = SettlerPersistence.Of(_settler._nview.GetZDO());
        if (me.NeedsStarted) {
            return;
        }
        me.NeedsStarted = true;
        me.Happiness = DefaultHappiness;
        me.NeedsJudgedDay = day;
        me.MoraleReasons = "$inn_because_new_home";
    }

    private void EvaluateNeeds(int day, SettlerRole role, bool hasBed, bool requiresSleep) {
        var me = SettlerPersistence.Of(_settler._nview.GetZDO());
        int judged = me.NeedsJudgedDayOr(day);
        if (judged >= day) {
            // Already judged this dawn — a reload must not double a day's account.
            return;
        }
        // For example, if the last judged day is 5 and today is 8, nothing is scored and 8 is
        // stamped. The missed days are never folded into one account.
        if (day - judged > 1) {
            // He missed a morning: that gap is not judged, only stamped.
            me.NeedsJudgedDay = day;
            return;
        }
        // Saga and Bonds get their morning only on a judged dawn, before scoring. Bonds is told
        // whether he slept the night just ended.
        _settler.Saga.Morning();
        _settler.Bonds.Morning(day, me.SleptDay == day);
        var reasons = new List<string>();
        float delta = 0f;
        bool raided = me.ThreatDay == day;
        if (requiresSleep) {
            ScoreSleep(me, day, hasBed, raided, reasons, ref delta);
        }
        _settler.Meals.ScoreMeal(day, MealKind.Dinner, "$inn_because_had_dinner", "$inn_because_missed_dinner", raided, reasons, ref delta);
        _settler.Meals.ScoreMeal(day, MealKind.Breakfast, "$inn_because_had_breakfast", "$inn_because_missed_breakfast", raided, reasons, ref delta);
        if (me.SeatedMealDay == day) {
            delta += SatToEat;
            reasons.Add("$inn_because_sat_to_eat");
        }
        // Two ingredients give +3 and three or more give +5, never both.
        if (me.MixedMealDay == day && me.MixedMealIngredients >= 2) {
            bool rich = me.MixedMealIngredients >= 3;
            delta += rich ? RichMeal : MixedMeal;
            reasons.Add(rich ? "$inn_because_rich_meal" : "$inn_because_mixed_meal");
        }
        if (me.SocialMealDay == day) {
            delta += InCompany * SettlerTraits.SocialWeight(_settler.Trait);
            reasons.Add("$inn_because_social_meal");
        }
        ScoreTheNight(day, raided, reasons, ref delta);
        ScoreTheLife(role, reasons, ref delta);
        if (SettlerFeast.FeastedOn(_settler, day)) {
            // The feast's points are not added here; it is only named.
            reasons.Add("$inn_because_feasted");
        }
        Settle(me, day, delta, reasons);
    }

    private static void ScoreSleep(SettlerPersistence me, int day, bool hasBed, bool raided,
        List<string> reasons, ref float delta) {
        // Having slept is checked first, so a raided night on which he still slept earns the rest
        // bonus.
        if (me.SleptDay == day) {
            delta += Rested;
            reasons.Add("$inn_because_rested");
            return;
        }
        if (raided) {
            // He was kept up by the alarm: no charge for the lost sleep.
            reasons.Add("$inn_reason_watchful_night");
            return;
        }
        // No record of him sleeping and no night lived here: he was away, and is not charged.
        if (me.NightLivedDay != day) {
            reasons.Add("$inn_because_night_away");
            return;
        }
        // With a bed this is -14, and without one -22.
        delta -= ShortOfSleep;
        reasons.Add(hasBed ? "$inn_because_missed_sleep" : "$inn_because_no_bed");
        if (!hasBed) {
            // Having no bed at all costs more besides.
            delta -= NoBedBesides;
        }
    }

    private void ScoreTheNight(int day, bool raided, List<string> reasons, ref float delta) {
        // A single harm is charged per morning, scaled by his trait's threat weight: death 14, a
        // struck frithstone 10, broken walls 6.
        int harm = _settler.SettlementHarmOn(day);
        if (harm > 0) {
            float loss = harm == (int)SettlementHarm.Died ? FriendLost
                       : harm == (int)SettlementHarm.Struck ? FrithstoneStruck
                       : WallsBroken;
            delta -= loss * SettlerTraits.ThreatWeight(_settler.Trait);
            reasons.Add(harm == (int)SettlementHarm.Died ? "$inn_reason_lost_friend"
                      : harm == (int)SettlementHarm.Struck ? "$inn_reason_frithstone_struck"
                      : "$inn_reason_walls_broken");
        } else if (raided) {
            // He held the line. That does not raise his spirits.
            reasons.Add("$inn_reason_held");
        } else {
            delta += Safe;
            reasons.Add("$inn_because_safe");
        }
    }

    private void ScoreTheLife(SettlerRole role, List<string> reasons, ref float delta) {
        // His trait's daily morale, named only when it moves the number.
        float moraleToday = SettlerTraits.DailyMorale(_settler.Trait);
        // Traits with zero daily morale are never named.
        if (moraleToday != 0f) {
            delta += moraleToday;
            reasons.Add(SettlerTraits.NameKey(_settler.Trait));
        }
        if (WarmByTheBed(_settler.Rest.ClaimedBed)) {
            delta += Comfortable;
            reasons.Add("$inn_because_comfortable");
        }
        ScoreTheBed(reasons, ref delta);
        ScoreTheWorkshop(reasons, ref delta);
        if (_settler.HasRoleEquipment(role)) {
            delta += Equipped;
            reasons.Add("$inn_because_equipped");
        } else {
            delta -= Unequipped;
            reasons.Add("$inn_because_unequipped");
        }
    }

    /// <summary>A lit, player-built fire near his bed that stands under a roof.</summary>
    private static bool WarmByTheBed(Bed bed) {
        if (bed == null) {
            return false;
        }
        Vector3 at = bed.transform.position;
        foreach (Fireplace fire in SceneObjectCache.Get<Fireplace>(2f)) {
            if (fire == null || fire.m_nview == null || !fire.m_nview.IsValid() || !fire.gameObject.activeInHierarchy) {
                continue;
            }
            Vector3 seat = fire.transform.position;
            // The fire must be within 12 m across and 4 m up or down from the bed.
            if (Utils.DistanceXZ(seat, at) > HearthAcross || Mathf.Abs(seat.y - at.y) > HearthUpDown) {
                continue;
            }
            // An unfuelled fire gives no warmth.
            if (fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) <= 0f) {
                continue;
            }
            // A torch is a light, not a hearth.
            if (fire.gameObject.name.IndexOf("torch", StringComparison.OrdinalIgnoreCase) >= 0) {
                continue;
            }
            Piece piece = fire.GetComponent<Piece>() ?? fire.GetComponentInParent<Piece>();
            if (piece == null || !piece.IsPlacedByPlayer()) {
                continue;
            }
            // Measured from the fire's own cover point, not its base.
            Cover.GetCoverForPoint(seat + Vector3.up * fire.m_coverCheckOffset, out _, out bool enclosed);
            if (enclosed) {
                return true;
            }
        }
        return false;
    }

    /// <summary>What the bed itself is sheltered by, and how many sleep under the same roof.</summary>
    private void ScoreTheBed(List<string> reasons, ref float delta) {
        Bed bed = _settler.Rest.ClaimedBed;
        if (bed == null) {
            return;
        }
        // A bed in the open costs 6 and is never also charged for crowding.
        if (!SettlerLodging.Sheltered(bed)) {
            delta -= BedInTheOpen;
            reasons.Add("$inn_because_bed_in_open");
            return;
        }
        // Up to four under one roof nothing is said; past that each one more costs a little, up to a cap.
        int sleepers = SettlerLodging.SleepingUnderOneRoof(_settler);
        if (sleepers > 4) {
            // For example, 5 sleepers cost 2, 7 cost 6, and 8 or more cost the cap of 8.
            delta -= Mathf.Min(CrowdedAtMost, PerOneTooMany * (sleepers - 4));
            reasons.Add("$inn_because_crowded_house");
        }
    }

    /// <summary>How his workshop lies: he is glad of one workshop and grumbles at a scattered one.</summary>
    private void ScoreTheWorkshop(List<string> reasons, ref float delta) {
        // These must stay equal to the workshop figures in ReasonPoints. Any other verdict adds
        // nothing.
        switch (SettlerWorkshop.Judge(_settler)) {
            case SettlerWorkshop.Verdict.OneWorkshop:
                delta += GoodWorkshop;
                reasons.Add("$inn_because_good_workshop");
                break;
            case SettlerWorkshop.Verdict.Scattered:
                delta -= ScatteredWorkshop;
                reasons.Add("$inn_because_scattered_workshop");
                break;
        }
    }

    private void Settle(SettlerPersistence me, int day, float delta, List<string> reasons) {
        float next = Mathf.Clamp(me.Happiness + delta, 0f, 100f);
        // Miserable mornings in a row; a better morning starts the count over.
        int unhappyDays = next < Miserable ? me.UnhappyDays + 1 : 0;
        me.UnhappyDays = unhappyDays;
        // The account these reasons earned, read back by the tooltip.
        me.Happiness = next;
        // This overwrites the list, so reasons added by AddPassingReason during the day are
        // dropped here, although their points stay in Happiness.
        me.MoraleReasons = string.Join("|", reasons);
        me.NeedsJudgedDay = day;
        // The warning is raised before desertion is checked, so the owner still hears about a
        // settler on the morning he leaves.
        NotifyMorale(next, unhappyDays, reasons);
        if (InnConfig.EnableDesertion.Value && next < Miserable &&
            unhappyDays >= Mathf.Max(1, InnConfig.DesertionDays.Value)) {
            _settler.Follower.LeaveSettlement();
        }
    }

    private void NotifyMorale(float happiness, int unhappyDays, List<string> reasons) {
        // Only a settler under 40 is warned about.
        if (happiness >= WorthWarningAbout) {
            // Not low enough to warn about.
            return;
        }
        long ownerId = _settler.OwnerId;
        Player player = Player.GetPlayer(ownerId);
        if (player == null) {
            // The owner is not here to hear it.
            return;
        }
        // The lore entry is shown only on the owner's own machine.
        if (player == Player.m_localPlayer) {
            FrithLore.Tell("inn_lore_mood");
        }
        var warning = new Warning {
            Name = _settler.DisplayName,
            Happiness = Mathf.RoundToInt(happiness),
            Miserable = happiness < Miserable,
            DaysLeft = Mathf.Max(0, InnConfig.DesertionDays.Value - unhappyDays),
            Reason = WorstReason(reasons, _settler.Trait)
        };
        // Only the first warning for an owner starts the gather. Later ones within GatherSeconds
        // join the same list and go out in one message.
        bool firstToLeave = !Pending.TryGetValue(ownerId, out var gathered);
        if (firstToLeave) {
            gathered = new List<Warning>();
            Pending[ownerId] = gathered;
            if (InnangardPlugin.Instance != null) {
                // Every warning for this owner that arrives during the gather is sent as one.
                InnangardPlugin.Instance.StartCoroutine(SendAfterGathering(ownerId));
            }
        }
        gathered.Add(warning);
        // Send removes the owner's entry, so without the plugin every warning is sent on its own.
        if (InnangardPlugin.Instance == null) {
            // Without the plugin to run the gather, the warning is sent now.
            Send(ownerId);
        }
    }

    /// <summary>
    /// The grievances that may be named in a warning, in the order they are looked for.
    /// </summary>
    private static readonly string[] Hurting = {
        "$inn_because_no_bed",
        "$inn_reason_close_friend_fell",
        "$inn_reason_lost_friend",
        "$inn_reason_friend_fell",
        "$inn_because_missed_sleep",
        "$inn_reason_frithstone_struck",
        "$inn_because_crowded_house",
        "$inn_because_missed_dinner",
        "$inn_because_missed_breakfast",
        "$inn_reason_walls_broken",
        "$inn_because_bed_in_open",
        "$inn_because_unequipped",
        "$inn_because_scattered_workshop"
    };

    /// <summary>
    /// True for a listed grievance, or for his trait's own key when that trait's daily morale is
    /// negative.
    /// </summary>
    internal static bool Hurts(string reasonKey, SettlerTrait trait) {
        if (string.IsNullOrEmpty(reasonKey)) {
            return false;
        }
        if (Array.IndexOf(Hurting, reasonKey) >= 0) {
            return true;
        }
        return reasonKey == SettlerTraits.NameKey(trait)
               && SettlerTraits.DailyMorale(trait) < 0f;
    }

    /// <summary>
    /// Null when nothing hurts, and Send then uses the unknown-reason text.
    /// </summary>
    private static string WorstReason(List<string> reasons, SettlerTrait trait) {
        // The first listed grievance he named, then any other reason that hurts.
        foreach (var key in Hurting) {
            if (reasons.Contains(key)) {
                return key;
            }
        }
        foreach (var reason in reasons) {
            if (Hurts(reason, trait)) {
                return reason;
            }
        }
        return null;
    }

    private static IEnumerator SendAfterGathering(long ownerId) {
        // Realtime seconds, so a paused or scaled game clock does not stretch the gather.
        yield return new WaitForSecondsRealtime(GatherSeconds);
        Send(ownerId);
    }

    private static void Send(long ownerId) {
        if (!Pending.TryGetValue(ownerId, out var warnings)) {
            return;
        }
        // The entry is removed before the owner is checked, so warnings for an owner who has gone
        // are dropped, not kept for later.
        Pending.Remove(ownerId);
        Player player = Player.GetPlayer(ownerId);
        if (player == null || warnings.Count == 0) {
            return;
        }
        Localization loc = Localization.instance;
        string text;
        if (warnings.Count == 1) {
            Warning warning = warnings[0];
            string reason = warning.Reason != null ? loc.Localize(warning.Reason) : loc.Localize("$inn_contentment_reason_unknown");
            // The critical text takes name, happiness, days left and reason in that order. The
            // other two texts take no days left.
            if (warning.Miserable && InnConfig.EnableDesertion.Value) {
                text = string.Format(loc.Localize("$inn_contentment_critical"), warning.Name, warning.Happiness, warning.DaysLeft, reason);
            } else if (warning.Miserable) {
                text = string.Format(loc.Localize("$inn_contentment_critical_stays"), warning.Name, warning.Happiness, reason);
            } else {
                text = string.Format(loc.Localize("$inn_contentment_warning"), warning.Name, warning.Happiness, reason);
            }
        } else {
            var miserable = 0;
            foreach (var warning in warnings) {
                miserable += warning.Miserable ? 1 : 0;
            }
            text = miserable > 0 && InnConfig.EnableDesertion.Value
                ? string.Format(loc.Localize("$inn_contentment_many_critical"), warnings.Count, miserable)
                : string.Format(loc.Localize("$inn_contentment_many"), warnings.Count);
        }
        player.Message(MessageHud.MessageType.Center, text, 0, null);
    }
}
}
