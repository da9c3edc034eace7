/*
 * Turns the settler's persisted state into behaviour and UI text. Pacing properties combine
 * threat, field role, village position and errand timers to decide when the settler must walk.
 * Status, mood, health and chop-search results become localized strings. Request methods compute
 * new settings locally and send them by RPC. CanManageRequest gates those incoming requests by the
 * kind of action. Awake wires components, jobs, body events and RPCs. Update runs local
 * presentation each frame and reaches the owner tick only after ownership is secured, and
 * OnDestroy undoes what Awake attached.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Innangard.Jobs;
using Innangard.UI;
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Besides the level-up log and line, the new level is noted in the Saga with the previous
        /// level as level minus one; reaching 5 notes ("combat", 4, 5).
        /// </summary>
        internal void GainCombatSkill(float amount)
        {
            if (!Valid || !_nview.IsOwner()) return;
            int level;
            // A false result from Gain ends the call with nothing logged or said.
            if (!SettlerSkills.Gain(_nview.GetZDO(), "inn_skill_combat", amount, out level)) return;
            Saga.NoteSkill("combat", level - 1, level);
            Diagnostics.Log($"Innangard[skill]: {PanelName} reached combat level {level}");
            SayMoment("skill_up");
        }

        /// <summary>
        /// Stored values are one above the mode, so 2 casts to mode 1 and 7 is clamped to 2. A
        /// stored 0 or less falls back to the hunter and config defaults.
        /// </summary>
        internal WeaponMode CurrentWeaponMode
        {
            get
            {
                int explicitMode = Valid ? SettlerPersistence.Of(_nview.GetZDO()).WeaponMode : 0;
                if (explicitMode <= 0)
                {
                    if (Role == SettlerRole.Hunter) return WeaponMode.Ranged;
                    return InnConfig.PreferRangedWeapons != null && InnConfig.PreferRangedWeapons.Value
                        ? WeaponMode.Ranged : WeaponMode.Melee;
                }
                return (WeaponMode)Mathf.Clamp(explicitMode - 1, 0, 2);
            }
        }

        internal bool WeaponModeConfigured
        {
            get { return Valid && SettlerPersistence.Of(_nview.GetZDO()).WeaponMode > 0; }
        }

        /// <summary>
        /// Id 0 yields null without a lookup.
        /// </summary>
        internal Player FollowedPlayer
        {
            get { return Follower.FollowerTargetId == 0 ? null : Player.GetPlayer(Follower.FollowerTargetId); }
        }

        /// <summary>The followed player, but only while the follower is actually following.
        /// </summary>
        internal Player ActiveFollowTarget
        {
            get { return Role == SettlerRole.Follower && Follower.CurrentFollowerMode == FollowerMode.Following ? FollowedPlayer : null; }
        }

        /// <summary>
        /// True when any one of the three holds.
        /// </summary>
        internal bool PacingExempt
        {
            get
            {
                return ThreatMovement
                    || Follower.FollowerCopiesPlayerRun
                    || CaravanOf != ZDOID.None;
            }
        }

        /// <summary>
        /// The alert check comes first; it is throttled and cached, so the hostile-target query
        /// runs only when no alert is active.
        /// </summary>
        private bool ThreatMovement
        {
            get
            {
                if (SettlementAlertActive) return true;
                return _ai != null && _ai.HasHostileTarget();
            }
        }

        /// <summary>
        /// Same exclusions as before, with one addition: field roles run only outside the village
        /// or while heading out of it. Inside the village, they walk.
        /// </summary>
        private bool FieldWorkerRunning
        {
            get
            {
                // A caravan pack marches to the destination at a walk.
                if (CaravanOf != ZDOID.None) return false;
                if (Rest._restMovement || IsSneaking) return false;
                switch (EffectiveRole)
                {
                    case SettlerRole.Lumberjack:
                    case SettlerRole.Miner:
                    case SettlerRole.Forager:
                    case SettlerRole.Hunter:
                    // All five field roles share the village rule.
                    case SettlerRole.Farmer:
                        // Field pace only outside the village, or while heading out of it.
                        return !StandsInsideTheVillage || HeadingOutOfTheVillage;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// The village as the walking person feels it: within the unwalled radius of home,
        /// or inside the surveyed settlement footprint.
        /// </summary>
        internal bool InsideTheVillage(Vector3 point)
        {
            // The distance is horizontal, so a point on a roof or walkway above home is judged by
            // its ground distance.
            if (Utils.DistanceXZ(point, Home) <= UnwalledVillageRadius) return true;
            bool inside;
            // When the footprint cannot answer, the point counts as outside the village unless the
            // radius test above already passed.
            return SettlementFootprint.TryContains(Home, point, out inside) && inside;
        }

        /// <summary>
        /// Re-evaluated at most every 0.5 s. Because the old cached value is compared before it is
        /// overwritten, the diagnostic log fires once per actual crossing.
        /// </summary>
        private bool StandsInsideTheVillage
        {
            get
            {
                if (Time.time - _insideVillageCheckedAt < 0.5f) return _insideVillageCached;
                _insideVillageCheckedAt = Time.time;

                bool inside = InsideTheVillage(transform.position);
                if (inside != _insideVillageCached && Diagnostics.Enabled)
                    Diagnostics.Log("Innangard[ai]: " + PanelName + " " + (inside ? "came into the village; walking" : "left the village; field pace"));

                _insideVillageCached = inside;
                return inside;
            }
        }

        internal Player PacedPlayer
        {
            get { return ActiveFollowTarget; }
        }

        /// <summary>
        /// Walking rules still apply, but a long errand lifts the forced walk until the errand
        /// ends.
        /// </summary>
        internal bool ShouldForceWalk
        {
            get { return WalkingPaceRules && !OnALongErrand; }
        }

        private bool WalkingPaceRules
        {
            get { return !ThreatMovement && !FieldWorkerRunning && !Follower.FollowerMatchesPlayerPace; }
        }

        /// <summary>
        /// Both conditions must hold. The jog lasts until its deadline passes or the settler comes
        /// within ErrandJogUntilWithin of the target, measured horizontally.
        /// </summary>
        private bool OnALongErrand
        {
            get { return Time.time < _errandJogUntil && Utils.DistanceXZ(transform.position, _errandJogTo) > ErrandJogUntilWithin; }
        }

        /// <summary>
        /// Separates a real threat (an attack, a clan raid or a raid near home) from an alert that
        /// was merely called at the Frithstone. Both results are cached together every 0.25 s.
        /// </summary>
        internal bool SettlementAlertActive
        {
            get
            {
                if (Time.time - _alertCheckedAt < 0.25f) return _alertCached;
                _alertCheckedAt = Time.time;

                Vector3 raidPoint = Home;
                var fire = Frithstone.FindFor(raidPoint, OwnerId);
                bool threat = (fire != null && (fire.Alarm.UnderAttack || fire.ClanRaidActive)) || SettlementAlarm.RaidNear(raidPoint);
                bool calledAlert = fire != null && fire.Alarm.Alert;

                _alertCached = threat || calledAlert;
                // True when an alert was called but no attack or raid backs it.
                _alertOnlyCalledCached = calledAlert && !threat;
                return _alertCached;
            }
        }

        /// <summary>
        /// Reading SettlementAlertActive first refreshes the cache, so the companion flag is never
        /// staler than the main one.
        /// </summary>
        internal bool SettlementAlertOnlyCalled
        {
            get { return SettlementAlertActive && _alertOnlyCalledCached; }
        }

        /// <summary>
        /// The candidate must be a player, and the settler must be allowed to join the defence,
        /// before the Frithstone is asked.
        /// </summary>
        internal bool IsRaidPlayerThreat(Character candidate)
        {
            var attacker = candidate as Player;
            if (attacker == null || !MayJoinDefence) return false;
            var fire = Frithstone.FindFor(Home, OwnerId);
            return fire != null && fire.IsClanRaidAttacker(attacker);
        }

        private SettlerRole EffectiveRole
        {
            get
            {
                // A followed player outranks even a manned helm.
                if (ActiveFollowTarget != null) return SettlerRole.Follower;
                // At the helm, the standing role holds.
                if (_helmShip != null) return Role;
                // A guard off shift stands down and idles.
                if (Role == SettlerRole.Guard && !Watch.IsGuardOnShift) return SettlerRole.Idle;
                return Role;
            }
        }

        internal string RespawnStatusText
        {
            get
            {
                if (!IsRespawning) return string.Empty;
                // IsRespawning is false without a valid view, so the ZDO is only read here while
                // the view is valid.
                return SettlerPresence.FormatAwayStatus(_nview.GetZDO());
            }
        }

        internal bool LocalPlayerCanManage
        {
            get { return Player.m_localPlayer != null && CanManage(Player.m_localPlayer.GetPlayerID()); }
        }

        /// <summary>
        /// The local peer is responsible when its player owns the settler, the settler has no
        /// owner, or this settler follows that player. Failing that, a server takes over only while
        /// neither the owner nor the followed player is connected. On a server with the owner
        /// offline, the server runs the settler; once the owner connects, the server stands back.
        /// </summary>
        private bool IsLocalPeerResponsible
        {
            get
            {
                var player = Player.m_localPlayer;
                if (player != null)
                {
                    long playerId = player.GetPlayerID();
                    if (OwnerId == 0 || OwnerId == playerId) return true;
                    if (Role == SettlerRole.Follower && Follower.FollowerTargetId == playerId) return true;
                }

                return ZNet.instance != null && ZNet.instance.IsServer() && !HasConnectedResponsibleClient;
            }
        }

        /// <summary>
        /// True when the owner is connected, or when a following settler's target player is
        /// connected.
        /// </summary>
        private bool HasConnectedResponsibleClient
        {
            get
            {
                return (OwnerId != 0 && IsPlayerConnected(OwnerId)) ||
                    (Role == SettlerRole.Follower && Follower.FollowerTargetId != 0 && IsPlayerConnected(Follower.FollowerTargetId));
            }
        }

        /// <summary>
        /// A respawn countdown takes priority; an empty or missing status key gives empty text.
        /// </summary>
        internal string CurrentStatusText
        {
            get
            {
                if (IsRespawning) return RespawnStatusText;
                string key = Valid ? SettlerPersistence.Of(_nview.GetZDO()).Status : string.Empty;
                return string.IsNullOrEmpty(key) ? string.Empty : LocalizeStatus(_nview.GetZDO(), key);
            }
        }

        /// <summary>Status keys that carry a countdown read it off the settler's own ZDO at
        /// the moment they are shown.
        /// </summary>
        private static string LocalizeStatus(ZDO zdo, string statusKey)
        {
            // The localized wounded template supplies the {0} slot that receives the remaining
            // wound time as a clock.
            string template = Localization.instance.Localize(statusKey);
            if (statusKey == "$inn_doing_wounded")
                return string.Format(template, WorkBoardTab.Clock(Utangard.WoundLeft(zdo)));
            return template;
        }

        /// <summary>
        /// Falls back to the localized generic resident name when no name is stored.
        /// </summary>
        internal string DisplayName
        {
            get
            {
                string name = Valid ? SettlerPersistence.Of(_nview.GetZDO()).Name : null;
                return string.IsNullOrEmpty(name) ? Localization.instance.Localize("$inn_resident") : name;
            }
        }

        /// <summary>
        /// Sums armor from helmet, chest, legs and shoulders; empty slots add nothing, and there is
        /// no armor without a body.
        /// </summary>
        internal float EquippedArmor
        {
            get
            {
                if (_body == null) return 0f;
                float armor = 0f;
                if (_body.m_helmetItem != null) armor += _body.m_helmetItem.GetArmor();
                if (_body.m_chestItem != null) armor += _body.m_chestItem.GetArmor();
                if (_body.m_legItem != null) armor += _body.m_legItem.GetArmor();
                if (_body.m_shoulderItem != null) armor += _body.m_shoulderItem.GetArmor();
                return armor;
            }
        }

        internal bool IsSneaking
        {
            get { return Time.time < _sneakUntil; }
        }

        /// <summary>
        /// Results of the last searches, writable only from this class, kept for status text.
        /// </summary>
        internal bool LastMineTierBlocked { get; private set; }
        internal bool LastSearchTierBlocked { get; private set; }
        internal ChopSearchBlock LastChopBlock { get; private set; }

        /// <summary>Why the last chop search found nothing to cut, read off the counts the
        /// scan kept as it walked.
        /// </summary>
        private static ChopSearchBlock ResolveChopBlock(bool found, int seen, int inArea,
            int tierOk, int allowedOk, int wantedOk, int builtOn)
        {
            // The first stage whose counter is zero names the reason. Seen 5, in area 5 and
            // tier-ok 0 gives TierTooLow, even if later counters are also zero.
            if (found) return ChopSearchBlock.None;
            if (seen == 0) return ChopSearchBlock.Nothing;
            if (inArea == 0) return ChopSearchBlock.OutsideArea;
            if (tierOk == 0) return ChopSearchBlock.TierTooLow;
            if (allowedOk == 0) return ChopSearchBlock.MaterialFiltered;
            if (wantedOk == 0) return ChopSearchBlock.WoodNotWanted;
            // BuiltOn is considered only when every earlier stage passed; if nothing was built on,
            // the remaining trees must all have been set aside.
            if (builtOn > 0) return ChopSearchBlock.BuiltOn;
            return ChopSearchBlock.AllBlacklisted;
        }

        /// <summary>The localized key the chopping status should show — the out-of-zone case
        /// gets its own sentence instead of the generic no-tree one.</summary>
        internal string ChopBlockStatusKey()
        {
            // None and Nothing both fall to the generic no-tree sentence.
            switch (LastChopBlock)
            {
                case ChopSearchBlock.OutsideArea: return "$inn_status_tree_outside_area";
                case ChopSearchBlock.TierTooLow: return "$inn_doing_need_better_axe";
                case ChopSearchBlock.MaterialFiltered: return "$inn_status_tree_not_allowed";
                case ChopSearchBlock.WoodNotWanted: return "$inn_status_tree_wood_not_wanted";
                case ChopSearchBlock.BuiltOn: return "$inn_status_tree_built_on";
                case ChopSearchBlock.AllBlacklisted: return "$inn_status_tree_unreachable";
                default: return "$inn_doing_no_tree";
            }
        }

        /// <summary>
        /// Uses network time when ZNet exists and realtime since startup otherwise. These are
        /// different clocks, so stamps taken before and after ZNet appears are not comparable.
        /// </summary>
        internal static long WorldTimeMilliseconds
        {
            get
            {
                return ZNet.instance != null
                    ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0)
                    : (long)(Time.realtimeSinceStartup * 1000f);
            }
        }

        internal static long WorldTimeSeconds
        {
            get
            {
                return ZNet.instance != null
                    ? (long)ZNet.instance.GetTimeSeconds()
                    : (long)Time.realtimeSinceStartup;
            }
        }

        /// <summary>
        /// Without a valid view, this reports 70. The persisted float is rounded, so 79.6 reads as
        /// 80.
        /// </summary>
        internal int Happiness
        {
            get
            {
                if (!Valid) return Mathf.RoundToInt(70f);
                return Mathf.RoundToInt(SettlerPersistence.Of(_nview.GetZDO()).Happiness);
            }
        }

        /// <summary>
        /// Clamped to 0..1, and 1 when there is no body or the maximum is not positive.
        /// </summary>
        internal float HealthFraction
        {
            get { return _body != null && _body.GetMaxHealth() > 0f ? Mathf.Clamp01(_body.GetHealth() / _body.GetMaxHealth()) : 1f; }
        }

        /// <summary>
        /// Both numbers round up, so 0.2 remaining health shows as 1.
        /// </summary>
        internal string HealthText
        {
            get { return _body != null ? string.Format("{0}/{1}", Mathf.CeilToInt(_body.GetHealth()), Mathf.CeilToInt(_body.GetMaxHealth())) : "—"; }
        }

        internal string MoodLabel
        {
            get { return Localization.instance.Localize(MoodKey); }
        }

        /// <summary>
        /// Bands are 80, 60, 40 and 20 and above, with anything lower miserable; 59 is neutral.
        /// </summary>
        private string MoodKey
        {
            get
            {
                int mood = Happiness;
                if (mood >= 80) return "$inn_spirits_very_happy";
                if (mood >= 60) return "$inn_spirits_happy";
                if (mood >= 40) return "$inn_spirits_neutral";
                if (mood >= 20) return "$inn_spirits_unhappy";
                return "$inn_spirits_miserable";
            }
        }

        /// <summary>
        /// The stored reasons are pipe-separated localization keys. Empty entries are dropped, so
        /// "a||b" gives two reasons, shown joined with a middle dot.
        /// </summary>
        internal string MoraleReasonsText
        {
            get
            {
                if (!Valid) return string.Empty;
                string raw = SettlerPersistence.Of(_nview.GetZDO()).MoraleReasons;
                var parts = raw.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                var located = new List<string>();
                foreach (string key in parts) located.Add(Localization.instance.Localize(key));
                return string.Join(" · ", located.ToArray());
            }
        }

        /// <summary>Whether settlers leave their work to rest together.
        /// </summary>
        internal bool SocialRestEnabled
        {
            // Off when the config entry is absent.
            get { return InnConfig.EnableSocialRest != null && InnConfig.EnableSocialRest.Value; }
        }

        /// <summary>
        /// Keeps letters, digits, apostrophes and hyphens, and turns each run of whitespace into
        /// one space. It drops every other character, stops at 24 characters and trims the ends. "
        /// Ragn  ar!! the-Bold " becomes "Ragn ar the-Bold". A dropped character between spaces
        /// does not reopen the gap, so "a ! b" becomes "a b".
        /// </summary>
        internal static string SanitizeName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;

            var text = new System.Text.StringBuilder(LongestName);
            bool previousSpace = false;
            string trimmed = value.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char character = trimmed[i];
                // The length is checked before appending. A space added at the cap is removed by
                // the final Trim.
                if (text.Length >= LongestName) break;
                if (char.IsLetterOrDigit(character) || character == '\'' || character == '-')
                {
                    text.Append(character);
                    previousSpace = false;
                }
                else if (char.IsWhiteSpace(character) && !previousSpace && text.Length > 0)
                {
                    text.Append(' ');
                    previousSpace = true;
                }
            }
            return text.ToString().Trim();
        }

        internal bool FlagEnabled(SettlerFlags flag) { return (Flags & flag) != 0; }
        internal bool CaretakerDutyEnabled(CaretakerDuties task)
        {
            return (EnabledCaretakerDuties & task) != 0;
        }
        internal bool FarmerCropEnabled(CropKind crop)
        {
            return CropCatalog.PermissionEnabled(FarmerCropPermissions, crop);
        }
        /// <summary>
        /// A null marker is never enabled. With markers unconfigured, every marker is allowed;
        /// otherwise the marker's id must be in the resolved list.
        /// </summary>
        internal bool FarmerMarkerEnabled(FarmMarker marker)
        {
            return marker != null && (!FarmerMarkersConfigured || FarmerMarkerIds.Contains(marker.PersistentId));
        }
        /// <summary>
        /// With the ledger on, demand held back for the settlement is added to a positive target. A
        /// target of 50 with 20 held back gives 70, while a target of 0 stays 0.
        /// </summary>
        internal int FarmerStockCeiling(CropKind crop)
        {
            int target = FarmerStockTarget(crop);
            if (target > 0 && SettlementLedger.Enabled)
            {
                // Demand held back for the settlement's own use comes on top of the target.
                string key = CropCatalog.LedgerKey(crop);
                if (!string.IsNullOrEmpty(key))
                    target += SettlementProduction.HeldBackDemand(this, key);
            }
            return target;
        }

        /// <summary>
        /// Crops without a ledger key read as 0 under the ledger.
        /// </summary>
        internal int FarmerStockTarget(CropKind crop)
        {
            // One ledger per settlement, not one per farmer; without the ledger the farmer's
            // own targets apply.
            if (SettlementLedger.Enabled)
            {
                string key = CropCatalog.LedgerKey(crop);
                return string.IsNullOrEmpty(key) ? 0 : SettlementLedger.Target(Frithstone.FindFor(Home, OwnerId), key);
            }
            return CropCatalog.StockTarget(FarmerStockTargets, crop);
        }

        /// <summary>This farmer's own stock targets, keyed for the settlement ledger.</summary>
        internal Dictionary<string, int> LegacyFarmerTargets()
        {
            return CropCatalog.LedgerTargetsFrom(FarmerStockTargets);
        }

        /// <summary>
        /// Sends the whole new mask, not the change: the locally read Flags XOR the flag. Flags
        /// 0b101 toggling 0b100 sends 0b001.
        /// </summary>
        internal void RequestToggleFlag(SettlerFlags flag)
        {
            var player = Player.m_localPlayer;
            if (!Valid || player == null) return;
            _nview.InvokeRPC("inn_SetFlags", new object[] { player.GetPlayerID(), (int)(Flags ^ flag) });
        }
        /// <summary>
        /// Like the flags, the full XORed duty mask is sent.
        /// </summary>
        internal void RequestToggleCaretakerTask(CaretakerDuties task)
        {
            var player = Player.m_localPlayer;
            if (!Valid || player == null) return;
            _nview.InvokeRPC("inn_SetCaretakerTasks", new object[] { player.GetPlayerID(), (int)(EnabledCaretakerDuties ^ task) });
        }

        /// <summary>
        /// Asks only for lumberjacks, and only for defined modes.
        /// </summary>
        internal void RequestLumberjackMode(LumberjackWorkMode mode)
        {
            var player = Player.m_localPlayer;
            if (!Valid || player == null || Role != SettlerRole.Lumberjack || !Enum.IsDefined(typeof(LumberjackWorkMode), mode)) return;
            _nview.InvokeRPC("inn_SetLumberjackMode", new object[] { player.GetPlayerID(), (int)mode });
        }

        /// <summary>
        /// The toggled permission string is built from this peer's current view and sent whole.
        /// </summary>
        internal void RequestToggleFarmerCrop(CropKind crop)
        {
            var player = Player.m_localPlayer;
            if (!Valid || player == null || crop == null) return;
            string permissions = CropCatalog.TogglePermission(FarmerCropPermissions, crop);
            _nview.InvokeRPC("inn_SetFarmerCrops", new object[] { player.GetPlayerID(), permissions });
        }

        /// <summary>
        /// MayAsk supplies the requester id; the request goes only to farmers.
        /// </summary>
        internal void RequestFarmerMode(FarmerDuties mode)
        {
            long me;
            if (!MayAsk(out me) || Role != SettlerRole.Farmer) return;
            _nview.InvokeRPC("inn_SetFarmerMode", new object[] { me, (int)mode });
        }

        /// <summary>
        /// Unconfiguring sends 0 with an empty id list.
        /// </summary>
        internal void RequestSetFarmerMarkers(IEnumerable<ZDOID> markerIds, bool configured)
        {
            var player = Player.m_localPlayer;
            if (!Valid || player == null || Role != SettlerRole.Farmer) return;
            string raw = configured ? SettlementRoutes.EncodeIds(markerIds) : string.Empty;
            _nview.InvokeRPC("inn_SetFarmerMarkers", new object[] { player.GetPlayerID(), configured ? 1 : 0, raw });
        }

        /// <summary>
        /// The target is clamped to 0..MostOfAnyCrop before sending.
        /// </summary>
        internal void RequestFarmerStockTarget(CropKind crop, int target)
        {
            long me;
            if (!MayAsk(out me) || crop == null || Role != SettlerRole.Farmer) return;
            _nview.InvokeRPC("inn_SetFarmerStockTarget", new object[] {
                me, CropCatalog.PermissionKey(crop), Mathf.Clamp(target, 0, MostOfAnyCrop) });
        }

        /// <summary>
        /// Work anchors change rarely, so they are cached for a second instead of being
        /// recomputed on every tick.
        /// </summary>
        private List<WorkAnchor> Anchors()
        {
            // Refreshed once more than a second has passed, so a role or home change shows up
            // within about a second.
            if (_anchors == null || Time.time - _anchorsTime > 1f)
            {
                _anchors = WorkArea.Anchors(Home, OwnerId, Role);
                _anchorsTime = Time.time;
            }
            return _anchors;
        }

        /// <summary>
        /// Anchor 0 is used only when no later anchor is allowed, so at least one anchor must
        /// exist. One anchor is picked per settler, shifting every 30 s. Up to six points around it
        /// are tried, and the first walkable, non-submerged one is returned.
        /// </summary>
        internal bool TryPickWorkPoint(out Vector3 point)
        {
            point = Home;
            var anchors = Anchors();
            var options = new List<WorkAnchor>();
            for (int i = 1; i < anchors.Count; i++) if (!anchors[i].Forbidden) options.Add(anchors[i]);
            if (options.Count == 0) options.Add(anchors[0]);

            // Stable per settler, drifting per cycle: no cross-settler state, yet everyone
            // does not funnel down the same narrow walkways.
            WorkAnchor anchor = options[Mathf.Abs(MyZdoid.GetHashCode() + Mathf.FloorToInt(Time.time / 30f)) % options.Count];
            // Angles step 61° per attempt. Distance cycles through 0.55, 0.75 and 0.95 of the
            // anchor radius, so a 10 m anchor tries 5.5, 7.5 and 9.5 m twice.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                float angle = (Mathf.Abs(MyZdoid.GetHashCode()) + attempt * 61 + Mathf.FloorToInt(Time.time / 30f) * 37) % 360;
                float distance = anchor.Radius * (0.35f + 0.6f * ((attempt % 3) + 1) / 3f);
                Vector3 candidate = anchor.Position + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * distance;
                Vector3 walkable;
                // A failed projection or a submerged result moves on to the next attempt; after
                // six failures the method returns false with point left at Home.
                if (CivilPathPlanner.TryProjectWalkPoint(candidate, transform, out walkable, true)
                    && !WorkArea.Submerged(walkable))
                {
                    point = walkable;
                    return true;
                }
            }
            return false;
        }

        internal bool IsInWorkArea(Vector3 point)
        {
            return WorkArea.Contains(point, Anchors());
        }

        internal bool IsInWorkArea(Vector3 point, float margin)
        {
            return WithinWorkArea(point, Anchors(), margin);
        }

        /// <summary>
        /// The stop distance is at least 1 m, plus 0.35 m of slack; a 0.5 stop accepts 1.35 m.
        /// </summary>
        internal bool ArrivedOnTheFlat(Vector3 point, float stopDistance)
        {
            return DistanceTo(point) <= Mathf.Max(stopDistance, 1f) + 0.35f;
        }

        internal bool CanManage(long requesterId) { return SettlementPermission.Allows(OwnerId, requesterId, Home); }

        /// <summary>
        /// The sender must first authenticate as the requester. Full management rights accept any
        /// action. Otherwise clan rights apply per action: trade rights for stock targets and
        /// settlement rights for the listed settings. Unlisted actions are refused.
        /// </summary>
        internal bool CanManageRequest(long sender, long requesterId, string action)
        {
            if (!NetworkRequest.AuthenticatePlayer(sender, requesterId, action)) return false;
            if (CanManage(requesterId)) return true;
            // Farmer stock targets are open to clan members with trade rights; the other
            // resident settings need settlement rights.
            if (action == "resident farmer stock target change")
                return SettlementPermission.AllowsClanAction(OwnerId, requesterId, Home, ClanRoster.Permission.ManageTrade);
            switch (action)
            {
                case "resident role change":
                case "resident flag change":
                case "resident weapon mode change":
                case "resident farmer crop change":
                case "resident farmer mode change":
                case "resident storage assignment":
                case "resident caretaker task change":
                case "resident guard schedule change":
                case "resident lumberjack mode change":
                case "resident bed assignment":
                case "resident farmer marker change":
                case "resident guard patrol route change":
                    return SettlementPermission.AllowsClanAction(OwnerId, requesterId, Home, ClanRoster.Permission.ManageSettlements);
                default:
                    return false;
            }
        }

        /// <summary>
        /// The order matters. Components are looked up before anything uses them, and the stagger
        /// needs _ai. RegisterRpcs registers only when the view is already valid; if not, Update
        /// retries each frame until it succeeds.
        /// </summary>
        private void Awake()
        {
            Instances.Add(this);
            _nview = GetComponent<ZNetView>();
            _body = GetComponent<Humanoid>();
            _ai = GetComponent<SettlerAI>();
            _container = GetComponent<SettlerInventory>();
            _inv = _body != null ? _body.GetInventory() : null;
            // Record the current authority as already seen.
            _wasNetworkOwner = Valid && _nview.IsOwner();
            StaggerRecurringWork();
            BuildJobs();
            ListenToTheBody();
            MaintainVisualScale();
            MaintainTraitHealth();
            RegisterRpcs();
        }

        /// <summary>
        /// Road crew and caravan jobs are held outside the role table, since no role selects them
        /// directly.
        /// </summary>
        private void BuildJobs()
        {
            _jobs[SettlerRole.Idle] = new IdleJob();
            _jobs[SettlerRole.Lumberjack] = new LumberjackJob();
            _jobs[SettlerRole.Guard] = new GuardJob();
            _jobs[SettlerRole.Caretaker] = new CaretakerJob();
            _jobs[SettlerRole.Miner] = new MinerJob();
            _jobs[SettlerRole.Follower] = new FollowerJob();
            _jobs[SettlerRole.Farmer] = new FarmerJob();
            _jobs[SettlerRole.Cook] = new CookJob();
            _jobs[SettlerRole.Forager] = new ForagerJob();
            _jobs[SettlerRole.Hunter] = new HunterJob();
            _jobs[SettlerRole.Builder] = new BuilderJob();
            _jobs[SettlerRole.Fisherman] = new FisherJob();
            _jobs[SettlerRole.Smith] = new SmithJob();
            _roadCrew = new RoadCrewJob();
            _caravan = new CaravanJob();
        }

        private void ListenToTheBody()
        {
            if (_body != null)
            {
                _body.m_onDeath += OnSettlerDeath;
                _body.m_onDamaged = (Action<float, Character>)Delegate.Combine(_body.m_onDamaged, new Action<float, Character>(OnSettlerDamaged));
            }
        }

        /// <summary>
        /// Health is adjusted only when the maximum differs by at least 0.5. Current health is
        /// capped, not scaled: with a factor of 1.2, a settler at 80/100 becomes 80/120.
        /// </summary>
        private void MaintainTraitHealth()
        {
            if (_body == null || !Valid || !_nview.IsOwner()) return;
            // Maximum health is the larger of 10 and the configured value (100 when none
            // is set), multiplied by the trait factor.
            float maximumHealth = Mathf.Max(10f, InnConfig.SettlerHealth?.Value ?? 100f) * SettlerTraits.MaxHealth(Trait);
            if (Mathf.Abs(_body.GetMaxHealth() - maximumHealth) >= 0.5f)
            {
                float health = _body.GetHealth();
                _body.SetMaxHealth(maximumHealth);
                _body.SetHealth(Mathf.Min(health, maximumHealth));
            }
        }

        // Every new settler would otherwise run its first think, equip and Frithstone checks
        // on the same spawn frame, producing a settlement-wide hitch. The spread is constant
        // per settler, so no cycle gets longer.
        private void StaggerRecurringWork()
        {
            // Casting the hash to uint keeps it non-negative. Modulo 997 gives a fraction in 0..1.
            // A fraction of 0.5 delays the first think by 0.15 s, equipping by 1 s and the
            // Frithstone check by 2.5 s.
            float fraction = (Valid ? (uint)_nview.GetZDO().m_uid.GetHashCode() : (uint)GetInstanceID()) % 997u / 997f;
            _nextThink = Time.time + fraction * ThinkInterval;
            _nextEquip = Time.time + fraction * EquipInterval;
            _nextFrithstoneCheck = Time.time + fraction * FrithstoneCheckInterval;
            if (_ai != null) _ai.StaggerTargetScan(fraction);
        }

        /// <summary>
        /// Work is released before the skill flush, and only the owner flushes. Seats and poses are
        /// freed before the settler leaves Instances.
        /// </summary>
        private void OnDestroy()
        {
            _ai?.CloseOpenedDoors();
            _current?.Exit(this);
            // Skill gains since the last flush must reach the ZDO before it unloads.
            if (_nview != null && _nview.IsValid() && _nview.IsOwner()) SettlerSkills.Flush(_nview.GetZDO());
            SettlerSimulation.Forget(this);
            Company.StopSocialRest();  // releases the held sit / stand pose, if any
            Meals.ReleaseMealSeat();
            if (_body != null)
                _body.m_onDamaged -= OnSettlerDamaged;
            Instances.Remove(this);
        }

        /// <summary>
        /// Runs once per controller. An invalid view returns without setting the flag, so a later
        /// call retries. Several handlers belong to helpers, which these reads construct if needed.
        /// </summary>
        private void RegisterRpcs()
        {
            if (_rpcsRegistered || !Valid) return;
            _nview.Register<long, int>("inn_SetRole", RPC_SetRole);
            _nview.Register<long, ZDOID>("inn_SetStorage", RPC_SetStorage);
            _nview.Register<long, ZDOID>("inn_TransferFrithstone", Follower.RPC_TransferFrithstone);
            _nview.Register<long, int>("inn_SetFlags", RPC_SetFlags);
            _nview.Register<long, int>("inn_SetCaretakerTasks", RPC_SetCaretakerDuties);
            _nview.Register<long, int>("inn_SetLumberjackMode", RPC_SetLumberjackMode);
            _nview.Register<long, string>("inn_SetFarmerCrops", RPC_SetFarmerCrops);
            _nview.Register<long, int>("inn_SetFarmerMode", RPC_SetFarmerMode);
            _nview.Register<long, int, string>("inn_SetFarmerMarkers", RPC_SetFarmerMarkers);
            _nview.Register<long, ZDOID>("inn_AssignBed", RPC_AssignBed);
            _nview.Register<long, string, int>("inn_SetFarmerStockTarget", RPC_SetFarmerStockTarget);
            _nview.Register<long>("inn_Dismiss", Follower.RPC_Dismiss);
            _nview.Register<long, int, int>("inn_SetGuardSchedule", Watch.RPC_SetGuardSchedule);
            _nview.Register<long, int, string>("inn_SetGuardPatrolRoute", Watch.RPC_SetGuardPatrolRoute);
            _nview.Register<long, int>("inn_FollowerCommand", Follower.RPC_FollowerCommand);
            _nview.Register<long, int>("inn_SetFollowerCombatMode", Follower.RPC_SetFollowerCombatMode);
            _nview.Register<long, int>("inn_SetWeaponMode", RPC_SetWeaponMode);
            _nview.Register<long, int, int>("inn_CycleAppearance", Look.RPC_CycleAppearance);
            _nview.Register<long, string>("inn_RenameSettler", Look.RPC_RenameSettler);
            _nview.Register<ZDOID, int>("inn_WorkFx", Cues.RPC_WorkFx);
            _nview.Register<long, string, string, int>("inn_Gift", Emotes.RPC_Gift);
            _rpcsRegistered = true;
        }

        private void Update()
        {
            // The whole frame is timed as one measure, and the inner steps add their own
            // sub-measures.
            using (var whole = Perf.Measure("settler.update")) UpdateInner();
        }

        /// <summary>
        /// Visual scale is kept even while the view is invalid. Everything after needs a valid
        /// view. The owner tick runs only when TakeOwnershipIfNobodyHasIt returns true, so peers
        /// without ownership stop after presentation.
        /// </summary>
        private void UpdateInner()
        {
            MaintainVisualScale();
            if (!Valid) return;
            using (var rpc = Perf.Measure("settler.update/rpc+friendly+hull"))
            {
                RegisterRpcs();
                RepairFriendlyState();
                MaintainHullCollisions();
            }
            using (var look = Perf.Measure("settler.update/look")) Look.MaintainAppearance();
            using (var social = Perf.Measure("settler.update/company")) Company.MaintainSocialPresentation();
            using (var emotes = Perf.Measure("settler.update/emotes"))
            {
                Emotes.MaintainPresentation();
                PlayerEmoteWatch.Tick();
                // After the watch, so thresholds crossed this frame are already written.
                SettlementTidings.Watch();
            }
            if (!TakeOwnershipIfNobodyHasIt()) return;
            using (var owner = Perf.Measure("settler.update/owner")) RunOwnerTick();
        }
    }
}
