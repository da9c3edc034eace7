/*
 * Gives one settler's ZDO a typed set of named properties. Each property reads or writes a single
 * "inn_" key and returns a fixed default when that key is absent. The keys cover ownership, role
 * and job settings, guard shifts, follower state, meals, sleep, morale, respawn and appearance.
 * The home, follower wait spot and favourite seat positions are written through Place, which drops
 * any vector within one unit of the world origin and logs the refusal instead. The struct holds
 * only the ZDO reference, so every copy reads and writes the same stored values. The key strings
 * are what saved data is read back by, so renaming one orphans values already written under the
 * old key.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Marked readonly because the only field is the ZDO reference, which never changes after
    /// construction. The setters still work because they change the referenced ZDO, not the struct.
    /// </summary>
    internal readonly struct SettlerPersistence
    {
        /// <summary>
        /// Compared against sqrMagnitude, so this squared threshold means a distance of one unit
        /// from the origin.
        /// </summary>
        private const float Nowhere = 1f;
        private readonly ZDO _zdo;

        /// <summary>
        /// Private, so Of is the only way to build one.
        /// </summary>
        private SettlerPersistence(ZDO zdo) => _zdo = zdo;

        /// <summary>
        /// Does no null check, so a null ZDO yields a wrapper whose Valid is false.
        /// </summary>
        internal static SettlerPersistence Of(ZDO zdo) => new SettlerPersistence(zdo);

        /// <summary>
        /// Check this before touching any key-backed member; each of them dereferences _zdo and
        /// throws on a null one.
        /// </summary>
        internal bool Valid => _zdo != null;

        /// <summary>
        /// Hands out the wrapped ZDO for calls this struct does not cover, such as reading its
        /// position or id directly.
        /// </summary>
        internal ZDO Raw => _zdo;

        internal string Name
        {
            // Reads as an empty string when the key has never been written.
            get => _zdo.GetString("inn_name", string.Empty);
            set => _zdo.Set("inn_name", value);
        }

        internal long OwnerId
        {
            // Reads 0 while unset.
            get => _zdo.GetLong("inn_owner", 0L);
            set => _zdo.Set("inn_owner", value);
        }

        internal int Role
        {
            get => _zdo.GetInt("inn_role", 0);
            set => _zdo.Set("inn_role", value);
        }

        internal int Trait
        {
            get => _zdo.GetInt("inn_trait", 0);
            set => _zdo.Set("inn_trait", value);
        }

        internal string Identity
        {
            get => _zdo.GetString("inn_identity", string.Empty);
            set => _zdo.Set("inn_identity", value);
        }

        internal string Status
        {
            get => _zdo.GetString("inn_status", string.Empty);
            set => _zdo.Set("inn_status", value);
        }

        internal Vector3 Home
        {
            // Falls back to the ZDO's current position, so a settler with no stored home reads as
            // being home wherever it stands.
            get => _zdo.GetVec3("inn_home", _zdo.GetPosition());
            // Goes through Place, so a write near the origin is dropped and the previous home is
            // kept.
            set => Place("inn_home", value);
        }

        /// <summary>
        /// Lets the caller pick the fallback, for example a sentinel that shows no home was ever
        /// stored, which the Home getter cannot reveal.
        /// </summary>
        internal Vector3 HomeOr(Vector3 fallback) => _zdo.GetVec3("inn_home", fallback);

        internal float Radius
        {
            get => _zdo.GetFloat("inn_radius", 0f);
            set => _zdo.Set("inn_radius", value);
        }

        internal ZDOID Bed
        {
            get => _zdo.GetZDOID("inn_bed");
            set => _zdo.Set("inn_bed", value);
        }

        internal int Flags
        {
            // Defaults to -1, whose two's-complement form has every bit set, so an unset value
            // reads with all flag bits on.
            get => _zdo.GetInt("inn_flags", -1);
            set => _zdo.Set("inn_flags", value);
        }

        internal int CaretakerDuties
        {
            // Defaults to 63, binary 111111, so only the low six bits are set while the key is
            // unwritten.
            get => _zdo.GetInt("inn_caretaker_tasks", 63);
            set => _zdo.Set("inn_caretaker_tasks", value);
        }

        internal int LumberjackMode
        {
            get => _zdo.GetInt("inn_lumberjack_mode", 0);
            set => _zdo.Set("inn_lumberjack_mode", value);
        }

        internal int WeaponMode
        {
            get => _zdo.GetInt("inn_weapon_mode", 0);
            set => _zdo.Set("inn_weapon_mode", value);
        }

        internal ZDOID Workstation
        {
            get => _zdo.GetZDOID("inn_workstation");
            set => _zdo.Set("inn_workstation", value);
        }

        internal int WorkstationPreviousRole
        {
            get => _zdo.GetInt("inn_workstation_prev_role", 0);
            set => _zdo.Set("inn_workstation_prev_role", value);
        }

        internal ZDOID Claim
        {
            get => _zdo.GetZDOID("inn_claim");
            set => _zdo.Set("inn_claim", value);
        }

        internal string ClaimIdentity
        {
            get => _zdo.GetString("inn_claim_identity", string.Empty);
            set => _zdo.Set("inn_claim_identity", value);
        }

        internal int FarmerMode
        {
            // Unwritten, this reads as 3 rather than 0.
            get => _zdo.GetInt("inn_farmer_mode", 3);
            set => _zdo.Set("inn_farmer_mode", value);
        }

        internal string FarmerCrops
        {
            // An unwritten value reads as "*", not as an empty string.
            get => _zdo.GetString("inn_farmer_crops", "*");
            set => _zdo.Set("inn_farmer_crops", value);
        }

        internal string FarmerMarkers
        {
            get => _zdo.GetString("inn_farmer_markers", string.Empty);
            set => _zdo.Set("inn_farmer_markers", value);
        }

        internal bool FarmerMarkersConfigured
        {
            // Stored under its own key, separate from FarmerMarkers, so an empty marker string and
            // this flag are read independently.
            get => _zdo.GetBool("inn_farmer_markers_configured", false);
            set => _zdo.Set("inn_farmer_markers_configured", value);
        }

        internal string FarmerStockTargets
        {
            get => _zdo.GetString("inn_farmer_stock_targets", string.Empty);
            set => _zdo.Set("inn_farmer_stock_targets", value);
        }

        internal int GuardShiftStart
        {
            // Defaults to 6 while unset; the end hour defaults to 22.
            get => _zdo.GetInt("inn_guard_shift_start", 6);
            set => _zdo.Set("inn_guard_shift_start", value);
        }

        internal int GuardShiftEnd
        {
            get => _zdo.GetInt("inn_guard_shift_end", 22);
            set => _zdo.Set("inn_guard_shift_end", value);
        }

        internal bool GuardShiftSet
        {
            // The stored key is "inn_guard_shift_initialized", not a name matching the property.
            get => _zdo.GetBool("inn_guard_shift_initialized", false);
            set => _zdo.Set("inn_guard_shift_initialized", value);
        }

        internal bool GuardRoundConfigured
        {
            // Stored as "inn_guard_patrol_configured", with the route string under
            // "inn_guard_patrol_route".
            get => _zdo.GetBool("inn_guard_patrol_configured", false);
            set => _zdo.Set("inn_guard_patrol_configured", value);
        }

        internal string GuardRound
        {
            get => _zdo.GetString("inn_guard_patrol_route", string.Empty);
            set => _zdo.Set("inn_guard_patrol_route", value);
        }

        internal int FollowerMode
        {
            get => _zdo.GetInt("inn_follower_mode", 0);
            set => _zdo.Set("inn_follower_mode", value);
        }

        internal int FollowerCombatMode
        {
            get => _zdo.GetInt("inn_follower_combat_mode", 0);
            set => _zdo.Set("inn_follower_combat_mode", value);
        }

        internal long FollowerTarget
        {
            get => _zdo.GetLong("inn_follower_target", 0L);
            set => _zdo.Set("inn_follower_target", value);
        }

        internal string FollowerTargetName
        {
            get => _zdo.GetString("inn_follower_target_name", string.Empty);
            set => _zdo.Set("inn_follower_target_name", value);
        }

        /// <summary>
        /// Write-only; reads go through FollowerWaitPositionOr, which needs a caller-supplied
        /// fallback. Writes pass through Place, so a position near the origin is ignored.
        /// </summary>
        internal Vector3 FollowerWaitPosition { set => Place("inn_follower_wait_position", value); }

        internal Vector3 FollowerWaitPositionOr(Vector3 fallback) => _zdo.GetVec3("inn_follower_wait_position", fallback);

        internal float Happiness
        {
            // A settler whose happiness was never written reads as 70.
            get => _zdo.GetFloat("inn_happiness", 70f);
            set => _zdo.Set("inn_happiness", value);
        }

        internal string MoraleReasons
        {
            get => _zdo.GetString("inn_morale_reasons", string.Empty);
            set => _zdo.Set("inn_morale_reasons", value);
        }

        internal int UnhappyDays
        {
            get => _zdo.GetInt("inn_unhappy_days", 0);
            set => _zdo.Set("inn_unhappy_days", value);
        }

        internal bool NeedsStarted
        {
            get => _zdo.GetBool("inn_needs_init", false);
            set => _zdo.Set("inn_needs_init", value);
        }

        internal int NeedsJudgedDay
        {
            // Day markers like this one default to -1, so an unset value never equals day 0 or any
            // later day.
            get => _zdo.GetInt("inn_needs_eval_day", -1);
            set => _zdo.Set("inn_needs_eval_day", value);
        }

        /// <summary>
        /// Same key as NeedsJudgedDay, but the caller picks the fallback instead of -1.
        /// </summary>
        internal int NeedsJudgedDayOr(int fallback) => _zdo.GetInt("inn_needs_eval_day", fallback);

        internal long MealEnd
        {
            // The long timestamps in this struct, MealEnd and the others, read as 0 until written.
            get => _zdo.GetLong("inn_meal_end", 0L);
            set => _zdo.Set("inn_meal_end", value);
        }

        internal int MealKind
        {
            get => _zdo.GetInt("inn_meal_kind", 0);
            set => _zdo.Set("inn_meal_kind", value);
        }

        internal long MealSearchUntil
        {
            get => _zdo.GetLong("inn_meal_search_until", 0L);
            set => _zdo.Set("inn_meal_search_until", value);
        }

        internal int DinnerDay
        {
            get => _zdo.GetInt("inn_dinner_day", -1);
            // Kept apart from DinnerMissedDay, so eating and missing dinner are tracked under
            // separate keys, each with its own -1 default.
            set => _zdo.Set("inn_dinner_day", value);
        }

        internal int DinnerMissedDay
        {
            get => _zdo.GetInt("inn_dinner_missed_day", -1);
            set => _zdo.Set("inn_dinner_missed_day", value);
        }

        internal int BreakfastDay
        {
            get => _zdo.GetInt("inn_breakfast_day", -1);
            set => _zdo.Set("inn_breakfast_day", value);
        }

        internal int BreakfastMissedDay
        {
            get => _zdo.GetInt("inn_breakfast_missed_day", -1);
            set => _zdo.Set("inn_breakfast_missed_day", value);
        }

        internal string LastFood
        {
            get => _zdo.GetString("inn_last_food", string.Empty);
            set => _zdo.Set("inn_last_food", value);
        }

        internal int MixedMealDay
        {
            get => _zdo.GetInt("inn_mixed_meal_day", -1);
            set => _zdo.Set("inn_mixed_meal_day", value);
        }

        internal int MixedMealIngredients
        {
            // Reads 0 while unset and pairs with MixedMealDay, which defaults to -1.
            get => _zdo.GetInt("inn_mixed_meal_n", 0);
            set => _zdo.Set("inn_mixed_meal_n", value);
        }

        internal int SeatedMealDay
        {
            get => _zdo.GetInt("inn_seated_meal_day", -1);
            set => _zdo.Set("inn_seated_meal_day", value);
        }

        internal int SleptDay
        {
            get => _zdo.GetInt("inn_slept_day", -1);
            set => _zdo.Set("inn_slept_day", value);
        }

        internal int SleepMissedDay
        {
            get => _zdo.GetInt("inn_sleep_missed_day", -1);
            set => _zdo.Set("inn_sleep_missed_day", value);
        }

        internal int NightSkippedDay
        {
            get => _zdo.GetInt("inn_night_skipped_day", -1);
            set => _zdo.Set("inn_night_skipped_day", value);
        }

        internal int NightLivedDay
        {
            get => _zdo.GetInt("inn_night_lived_day", -1);
            set => _zdo.Set("inn_night_lived_day", value);
        }

        internal long SleepStartedAt
        {
            get => _zdo.GetLong("inn_sleep_started_at", 0L);
            set => _zdo.Set("inn_sleep_started_at", value);
        }

        internal int SleepStartedDay
        {
            get => _zdo.GetInt("inn_sleep_started_day", -1);
            set => _zdo.Set("inn_sleep_started_day", value);
        }

        internal int HealedDay
        {
            get => _zdo.GetInt("inn_healed_day", -1);
            set => _zdo.Set("inn_healed_day", value);
        }

        internal int ThreatDay
        {
            get => _zdo.GetInt("inn_threat_day", -1);
            set => _zdo.Set("inn_threat_day", value);
        }

        internal int SocialisedDay
        {
            get => _zdo.GetInt("inn_socialized_day", -1);
            set => _zdo.Set("inn_socialized_day", value);
        }

        internal int SocialMealDay
        {
            get => _zdo.GetInt("inn_social_meal_day", -1);
            set => _zdo.Set("inn_social_meal_day", value);
        }

        internal int GreetedPlayerDay
        {
            get => _zdo.GetInt("inn_greeted_player_day", -1);
            set => _zdo.Set("inn_greeted_player_day", value);
        }

        internal int GreetedDay
        {
            get => _zdo.GetInt("inn_greeted_day", -1);
            set => _zdo.Set("inn_greeted_day", value);
        }

        internal string SocialLine
        {
            get => _zdo.GetString("inn_social_line", string.Empty);
            set => _zdo.Set("inn_social_line", value);
        }

        internal int SocialLineSequence
        {
            get => _zdo.GetInt("inn_social_line_sequence", 0);
            set => _zdo.Set("inn_social_line_sequence", value);
        }

        internal long SocialLineTime
        {
            get => _zdo.GetLong("inn_social_line_time", 0L);
            set => _zdo.Set("inn_social_line_time", value);
        }

        internal bool Respawning
        {
            get => _zdo.GetBool("inn_respawning", false);
            set => _zdo.Set("inn_respawning", value);
        }

        internal long RespawnAt
        {
            // Reads 0 until set; Respawning is a separate boolean key.
            get => _zdo.GetLong("inn_respawn_at", 0L);
            set => _zdo.Set("inn_respawn_at", value);
        }

        internal ZDOID Grave
        {
            get => _zdo.GetZDOID("inn_grave");
            set => _zdo.Set("inn_grave", value);
        }

        internal ZDOID FavouriteSeat
        {
            get => _zdo.GetZDOID("inn_fav_seat");
            set => _zdo.Set("inn_fav_seat", value);
        }

        internal Vector3 FavouriteSeatAt
        {
            // Reads Vector3.zero when unset. Because the setter refuses positions near the origin,
            // a zero result here always means no seat position was ever written.
            get => _zdo.GetVec3("inn_fav_seat_at", Vector3.zero);
            set => Place("inn_fav_seat_at", value);
        }

        /// <summary>
        /// Writes straight to the ZDO rather than through Place, so an origin position is stored as
        /// given.
        /// </summary>
        internal Vector3 GravePosition { set => _zdo.Set("inn_grave_pos", value); }

        internal Vector3 GravePositionOr(Vector3 fallback) => _zdo.GetVec3("inn_grave_pos", fallback);

        internal Vector3 FellAt
        {
            // Defaults to Vector3.zero, and the setter also writes directly without the origin
            // check.
            get => _zdo.GetVec3("inn_fell_at", Vector3.zero);
            set => _zdo.Set("inn_fell_at", value);
        }

        internal bool AppearanceSet
        {
            get => _zdo.GetBool("inn_appearance_initialized", false);
            set => _zdo.Set("inn_appearance_initialized", value);
        }

        internal int AppearanceBody
        {
            get => _zdo.GetInt("inn_appearance_body", 0);
            set => _zdo.Set("inn_appearance_body", value);
        }

        internal string AppearanceHair
        {
            get => _zdo.GetString("inn_appearance_hair", string.Empty);
            set => _zdo.Set("inn_appearance_hair", value);
        }

        internal string AppearanceBeard
        {
            get => _zdo.GetString("inn_appearance_beard", string.Empty);
            set => _zdo.Set("inn_appearance_beard", value);
        }

        internal int AppearanceHairColour
        {
            get => _zdo.GetInt("inn_appearance_hair_color", 0);
            set => _zdo.Set("inn_appearance_hair_color", value);
        }

        internal int AppearanceSkinTone
        {
            // Unlike the other appearance integers, this one defaults to 1 rather than 0.
            get => _zdo.GetInt("inn_appearance_skin_tone", 1);
            set => _zdo.Set("inn_appearance_skin_tone", value);
        }

        /// <summary>
        /// Shared by the Home, FollowerWaitPosition and FavouriteSeatAt setters. It keeps a
        /// near-origin vector from overwriting a stored position.
        /// </summary>
        private void Place(string key, Vector3 where)
        {
            // For example, (0.5, 0, 0.5) has sqrMagnitude 0.5 and is refused, while (1, 0, 0) has
            // sqrMagnitude 1, which is not less than Nowhere, so it is written.
            if (where.sqrMagnitude < Nowhere)
            {
                // Logs the key and the ZDO's m_uid so the refused write can be traced to one
                // settler.
                Diagnostics.Log($"Innangard[persistence]: refused to write {key} at the world " +
                    $"origin for {_zdo.m_uid}; keeping what was there.");
                // Returning without a write leaves whatever value the key already held, or its
                // absence, unchanged.
                return;
            }
            _zdo.Set(key, where);
        }
    }
}
