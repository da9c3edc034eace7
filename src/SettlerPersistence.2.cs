/*
 * Wraps one ZDO so each settler property maps to a fixed string key, reading with a per-key
 * default when the key has never been written and writing straight through. The struct holds
 * nothing but the ZDO reference, so callers such as SettlerNeeds call Of afresh on every use and
 * all copies see the same stored values. Most day stamps default to -1 so that comparing them with
 * a real day counts as "not that day". Positions for Home and FollowerWaitPosition go through
 * Place, which refuses values at the world origin. Every accessor except Valid and Raw
 * dereferences the ZDO, so a null one throws.
 */
using System;
using UnityEngine;

namespace Innangard
{
    // Every value a settler keeps in its ZDO, one accessor per key.
    internal readonly struct SettlerPersistence
    {
        // A position this close to the world origin was almost certainly read back
        // as zero rather than chosen; writing it would move the settler there.
        private const float Nowhere = 1f;

        /// <summary>
        /// The only field; because the struct is readonly and holds just this reference, copying it
        /// never copies the stored values.
        /// </summary>
        private readonly ZDO _zdo;
        private SettlerPersistence(ZDO zdo) { _zdo = zdo; }
        /// <summary>
        /// The constructor is private, so this is the way in; a null ZDO is accepted here and only
        /// shows up through Valid.
        /// </summary>
        internal static SettlerPersistence Of(ZDO zdo) { return new SettlerPersistence(zdo); }

        /// <summary>
        /// The one member that can be read without a live ZDO, so it is the check to make before
        /// any other accessor.
        /// </summary>
        internal bool Valid { get { return _zdo != null; } }
        /// <summary>
        /// Exposes the ZDO for calls that have no accessor on this struct.
        /// </summary>
        internal ZDO Raw { get { return _zdo; } }

        // --- what the settler is ---------------------------------------------------
        internal string Name { get { return _zdo.GetString("inn_name", string.Empty); } set { _zdo.Set("inn_name", value); } }
        internal long OwnerId { get { return _zdo.GetLong("inn_owner", 0); } set { _zdo.Set("inn_owner", value); } }
        internal int Role { get { return _zdo.GetInt("inn_role", 0); } set { _zdo.Set("inn_role", value); } }

        // The one rolled temperament this life carries.
        internal int Trait { get { return _zdo.GetInt("inn_trait", 0); } set { _zdo.Set("inn_trait", value); } }
        internal string Identity { get { return _zdo.GetString("inn_identity", string.Empty); } set { _zdo.Set("inn_identity", value); } }
        internal string Status { get { return _zdo.GetString("inn_status", string.Empty); } set { _zdo.Set("inn_status", value); } }

        /// <summary>
        /// An unset home reads as wherever the ZDO currently is, so a settler with no stored home
        /// is treated as already at home; writes go through Place and may be dropped.
        /// </summary>
        internal Vector3 Home { get { return _zdo.GetVec3("inn_home", _zdo.GetPosition()); } set { Place("inn_home", value); } }
        /// <summary>
        /// Lets the caller choose the fallback, unlike Home, which always falls back to the current
        /// position.
        /// </summary>
        internal Vector3 HomeOr(Vector3 fallback) { return _zdo.GetVec3("inn_home", fallback); }
        internal float Radius { get { return _zdo.GetFloat("inn_radius", 0f); } set { _zdo.Set("inn_radius", value); } }
        internal ZDOID Bed { get { return _zdo.GetZDOID("inn_bed"); } set { _zdo.Set("inn_bed", value); } }
        /// <summary>
        /// Unlike most int keys here, this one reads -1 rather than 0 when nothing has been stored.
        /// </summary>
        internal int Flags { get { return _zdo.GetInt("inn_flags", -1); } set { _zdo.Set("inn_flags", value); } }

        // --- caretaker -------------------------------------------------------------
        internal int CaretakerDuties { get { return _zdo.GetInt("inn_caretaker_tasks", 0x3F); } set { _zdo.Set("inn_caretaker_tasks", value); } }
        internal int LumberjackMode { get { return _zdo.GetInt("inn_lumberjack_mode", 0); } set { _zdo.Set("inn_lumberjack_mode", value); } }
        internal int WeaponMode { get { return _zdo.GetInt("inn_weapon_mode", 0); } set { _zdo.Set("inn_weapon_mode", value); } }
        internal ZDOID Workstation { get { return _zdo.GetZDOID("inn_workstation"); } set { _zdo.Set("inn_workstation", value); } }
        /// <summary>
        /// Stored as an int, like Role.
        /// </summary>
        internal int WorkstationPreviousRole { get { return _zdo.GetInt("inn_workstation_prev_role", 0); } set { _zdo.Set("inn_workstation_prev_role", value); } }
        internal ZDOID Claim { get { return _zdo.GetZDOID("inn_claim"); } set { _zdo.Set("inn_claim", value); } }

        /// <summary>
        /// Kept as a string next to the Claim id.
        /// </summary>
        internal string ClaimIdentity { get { return _zdo.GetString("inn_claim_identity", string.Empty); } set { _zdo.Set("inn_claim_identity", value); } }

        /// <summary>
        /// These two read non-empty defaults (3 and "*") until something is stored, unlike most
        /// keys in this struct.
        /// </summary>
        internal int FarmerMode { get { return _zdo.GetInt("inn_farmer_mode", 3); } set { _zdo.Set("inn_farmer_mode", value); } }
        internal string FarmerCrops { get { return _zdo.GetString("inn_farmer_crops", "*"); } set { _zdo.Set("inn_farmer_crops", value); } }
        internal string FarmerMarkers { get { return _zdo.GetString("inn_farmer_markers", string.Empty); } set { _zdo.Set("inn_farmer_markers", value); } }
        /// <summary>
        /// Kept apart from FarmerMarkers, so an empty marker list chosen on purpose can be told
        /// from one never set.
        /// </summary>
        internal bool FarmerMarkersConfigured { get { return _zdo.GetBool("inn_farmer_markers_configured", false); } set { _zdo.Set("inn_farmer_markers_configured", value); } }
        internal string FarmerStockTargets { get { return _zdo.GetString("inn_farmer_stock_targets", string.Empty); } set { _zdo.Set("inn_farmer_stock_targets", value); } }

        // --- guard -----------------------------------------------------------------
        internal int GuardShiftStart { get { return _zdo.GetInt("inn_guard_shift_start", 6); } set { _zdo.Set("inn_guard_shift_start", value); } }
        /// <summary>
        /// GuardShiftStart and GuardShiftEnd return their defaults of 6 and 22 until written;
        /// GuardShiftSet records whether they have been.
        /// </summary>
        internal int GuardShiftEnd { get { return _zdo.GetInt("inn_guard_shift_end", 22); } set { _zdo.Set("inn_guard_shift_end", value); } }
        internal bool GuardShiftSet { get { return _zdo.GetBool("inn_guard_shift_initialized", false); } set { _zdo.Set("inn_guard_shift_initialized", value); } }
        /// <summary>
        /// The same pattern as the shift: a flag beside the route string, so an empty route can be
        /// a real choice.
        /// </summary>
        internal bool GuardRoundConfigured { get { return _zdo.GetBool("inn_guard_patrol_configured", false); } set { _zdo.Set("inn_guard_patrol_configured", value); } }
        internal string GuardRound { get { return _zdo.GetString("inn_guard_patrol_route", string.Empty); } set { _zdo.Set("inn_guard_patrol_route", value); } }

        // --- follower --------------------------------------------------------------
        internal int FollowerMode { get { return _zdo.GetInt("inn_follower_mode", 0); } set { _zdo.Set("inn_follower_mode", value); } }
        internal int FollowerCombatMode { get { return _zdo.GetInt("inn_follower_combat_mode", 0); } set { _zdo.Set("inn_follower_combat_mode", value); } }

        /// <summary>
        /// Zero when no target has been stored.
        /// </summary>
        internal long FollowerTarget { get { return _zdo.GetLong("inn_follower_target", 0); } set { _zdo.Set("inn_follower_target", value); } }
        internal string FollowerTargetName { get { return _zdo.GetString("inn_follower_target_name", string.Empty); } set { _zdo.Set("inn_follower_target_name", value); } }
        /// <summary>
        /// Write-only, going through Place; reads use FollowerWaitPositionOr with a caller-chosen
        /// fallback.
        /// </summary>
        internal Vector3 FollowerWaitPosition { set { Place("inn_follower_wait_position", value); } }
        internal Vector3 FollowerWaitPositionOr(Vector3 fallback) { return _zdo.GetVec3("inn_follower_wait_position", fallback); }

        // --- needs and morale ------------------------------------------------------
        internal float Happiness { get { return _zdo.GetFloat("inn_happiness", 70f); } set { _zdo.Set("inn_happiness", value); } }

        // The reasons, not just the number, are what the dialog explains.
        internal string MoraleReasons { get { return _zdo.GetString("inn_morale_reasons", string.Empty); } set { _zdo.Set("inn_morale_reasons", value); } }

        // Consecutive low days, kept on the settler so the count survives restarts.
        internal int UnhappyDays { get { return _zdo.GetInt("inn_unhappy_days", 0); } set { _zdo.Set("inn_unhappy_days", value); } }
        /// <summary>
        /// EnsureNeedsInitialized sets this once and, in that same pass, writes the starting
        /// happiness, judged day and reason, so none of them is reset later.
        /// </summary>
        internal bool NeedsStarted { get { return _zdo.GetBool("inn_needs_init", false); } set { _zdo.Set("inn_needs_init", value); } }
        internal int NeedsJudgedDay { get { return _zdo.GetInt("inn_needs_eval_day", -1); } set { _zdo.Set("inn_needs_eval_day", value); } }
        /// <summary>
        /// EvaluateNeeds passes today as the fallback, so an unset stamp reads as already judged.
        /// Example: on day 5 with no key, lastDay is 5, 5 &gt;= 5, and it returns without scoring.
        /// </summary>
        internal int NeedsJudgedDayOr(int fallback) { return _zdo.GetInt("inn_needs_eval_day", fallback); }

        // --- routines --------------------------------------------------------------
        internal long MealEnd { get { return _zdo.GetLong("inn_meal_end", 0); } set { _zdo.Set("inn_meal_end", value); } }
        internal int MealKind { get { return _zdo.GetInt("inn_meal_kind", 0); } set { _zdo.Set("inn_meal_kind", value); } }
        internal long MealSearchUntil { get { return _zdo.GetLong("inn_meal_search_until", 0); } set { _zdo.Set("inn_meal_search_until", value); } }
        /// <summary>
        /// Dinner and breakfast each keep separate "had" and "missed" day stamps rather than one
        /// status.
        /// </summary>
        internal int DinnerDay { get { return _zdo.GetInt("inn_dinner_day", -1); } set { _zdo.Set("inn_dinner_day", value); } }
        internal int DinnerMissedDay { get { return _zdo.GetInt("inn_dinner_missed_day", -1); } set { _zdo.Set("inn_dinner_missed_day", value); } }
        internal int BreakfastDay { get { return _zdo.GetInt("inn_breakfast_day", -1); } set { _zdo.Set("inn_breakfast_day", value); } }
        internal int BreakfastMissedDay { get { return _zdo.GetInt("inn_breakfast_missed_day", -1); } set { _zdo.Set("inn_breakfast_missed_day", value); } }

        internal string LastFood { get { return _zdo.GetString("inn_last_food", string.Empty); } set { _zdo.Set("inn_last_food", value); } }

        // --- what the settler likes and is short of --------------------------------
        internal string FavouriteFood { get { return _zdo.GetString("inn_fav_food", string.Empty); } set { _zdo.Set("inn_fav_food", value); } }
        internal bool FavouriteKnown { get { return _zdo.GetBool("inn_fav_known", false); } set { _zdo.Set("inn_fav_known", value); } }
        internal int FavouriteMealDay { get { return _zdo.GetInt("inn_fav_meal_day", -1); } set { _zdo.Set("inn_fav_meal_day", value); } }
        internal int MixedMealDay { get { return _zdo.GetInt("inn_mixed_meal_day", -1); } set { _zdo.Set("inn_mixed_meal_day", value); } }
        /// <summary>
        /// EvaluateNeeds only rewards this when MixedMealDay is the day being judged and the count
        /// is at least 2: 2 gives +3, 3 or more gives +5.
        /// </summary>
        internal int MixedMealIngredients { get { return _zdo.GetInt("inn_mixed_meal_n", 0); } set { _zdo.Set("inn_mixed_meal_n", value); } }
        internal int SeatedMealDay { get { return _zdo.GetInt("inn_seated_meal_day", -1); } set { _zdo.Set("inn_seated_meal_day", value); } }
        /// <summary>
        /// ScoreSleep gives +8 when this equals the day judged; otherwise it goes on to check
        /// ThreatDay and NightLivedDay.
        /// </summary>
        internal int SleptDay { get { return _zdo.GetInt("inn_slept_day", -1); } set { _zdo.Set("inn_slept_day", value); } }
        internal int SleepMissedDay { get { return _zdo.GetInt("inn_sleep_missed_day", -1); } set { _zdo.Set("inn_sleep_missed_day", value); } }
        internal int NightSkippedDay { get { return _zdo.GetInt("inn_night_skipped_day", -1); } set { _zdo.Set("inn_night_skipped_day", value); } }

        // Stamped once the night has actually run for the settler.
        internal int NightLivedDay { get { return _zdo.GetInt("inn_night_lived_day", -1); } set { _zdo.Set("inn_night_lived_day", value); } }

        /// <summary>
        /// SleepStartedAt is a time and SleepStartedDay a day, read as 0 and -1 when unset.
        /// </summary>
        internal long SleepStartedAt { get { return _zdo.GetLong("inn_sleep_started_at", 0); } set { _zdo.Set("inn_sleep_started_at", value); } }
        internal int SleepStartedDay { get { return _zdo.GetInt("inn_sleep_started_day", -1); } set { _zdo.Set("inn_sleep_started_day", value); } }

        internal int HealedDay { get { return _zdo.GetInt("inn_healed_day", -1); } set { _zdo.Set("inn_healed_day", value); } }
        /// <summary>
        /// RunNeedsRoutine stamps this while an alert or hostile target is active, and
        /// EvaluateNeeds treats a match with the judged day as a raided day.
        /// </summary>
        internal int ThreatDay { get { return _zdo.GetInt("inn_threat_day", -1); } set { _zdo.Set("inn_threat_day", value); } }
        internal int SocialisedDay { get { return _zdo.GetInt("inn_socialized_day", -1); } set { _zdo.Set("inn_socialized_day", value); } }
        /// <summary>
        /// Set by meal code that is not shown here; EvaluateNeeds adds 2 times the trait's social
        /// weight when it matches the judged day.
        /// </summary>
        internal int SocialMealDay { get { return _zdo.GetInt("inn_social_meal_day", -1); } set { _zdo.Set("inn_social_meal_day", value); } }
        internal string SocialLine { get { return _zdo.GetString("inn_social_line", string.Empty); } set { _zdo.Set("inn_social_line", value); } }
        /// <summary>
        /// SocialLineSequence and SocialLineTime read 0 when unset.
        /// </summary>
        internal int SocialLineSequence { get { return _zdo.GetInt("inn_social_line_sequence", 0); } set { _zdo.Set("inn_social_line_sequence", value); } }
        internal long SocialLineTime { get { return _zdo.GetLong("inn_social_line_time", 0); } set { _zdo.Set("inn_social_line_time", value); } }

        // --- death and respawn -----------------------------------------------------
        internal bool Respawning { get { return _zdo.GetBool("inn_respawning", false); } set { _zdo.Set("inn_respawning", value); } }
        /// <summary>
        /// A long time value, 0 until a respawn is scheduled.
        /// </summary>
        internal long RespawnAt { get { return _zdo.GetLong("inn_respawn_at", 0); } set { _zdo.Set("inn_respawn_at", value); } }
        internal ZDOID Grave { get { return _zdo.GetZDOID("inn_grave"); } set { _zdo.Set("inn_grave", value); } }
        /// <summary>
        /// Write-only, written directly with no origin check; reads go through GravePositionOr.
        /// </summary>
        internal Vector3 GravePosition { set { _zdo.Set("inn_grave_pos", value); } }
        internal Vector3 GravePositionOr(Vector3 fallback) { return _zdo.GetVec3("inn_grave_pos", fallback); }
        /// <summary>
        /// Reads as Vector3.zero when unset and is written directly, not through Place.
        /// </summary>
        internal Vector3 FellAt { get { return _zdo.GetVec3("inn_fell_at", Vector3.zero); } set { _zdo.Set("inn_fell_at", value); } }

        // --- appearance ------------------------------------------------------------
        internal bool AppearanceSet { get { return _zdo.GetBool("inn_appearance_initialized", false); } set { _zdo.Set("inn_appearance_initialized", value); } }
        internal int AppearanceBody { get { return _zdo.GetInt("inn_appearance_body", 0); } set { _zdo.Set("inn_appearance_body", value); } }
        internal string AppearanceHair { get { return _zdo.GetString("inn_appearance_hair", string.Empty); } set { _zdo.Set("inn_appearance_hair", value); } }
        internal string AppearanceBeard { get { return _zdo.GetString("inn_appearance_beard", string.Empty); } set { _zdo.Set("inn_appearance_beard", value); } }
        internal int AppearanceHairColour { get { return _zdo.GetInt("inn_appearance_hair_color", 0); } set { _zdo.Set("inn_appearance_hair_color", value); } }
        /// <summary>
        /// Reads 1 rather than 0 when unset.
        /// </summary>
        internal int AppearanceSkinTone { get { return _zdo.GetInt("inn_appearance_skin_tone", 1); } set { _zdo.Set("inn_appearance_skin_tone", value); } }

        /// <summary>
        /// The setter path for Home and FollowerWaitPosition; every other Vector3 key is written
        /// directly.
        /// </summary>
        private void Place(string key, Vector3 where)
        {
            // Compares the squared length against Nowhere, so any point less than one unit from
            // the origin is refused. Example: (0.6, 0, 0.6) has a squared length of 0.72 and is
            // dropped; (1, 0, 0) gives exactly 1 and is written.
            if (where.sqrMagnitude < Nowhere)
            {
                // Logs the key and the ZDO's uid and writes nothing, so the key keeps its previous
                // value, or its default if it was never set.
                Diagnostics.Log("Innangard[persistence]: refused to write " + key + " at the world origin for " + _zdo.m_uid + "; keeping what was there.");
                return;
            }
            _zdo.Set(key, where);
        }
    }
}
