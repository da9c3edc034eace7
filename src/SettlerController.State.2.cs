/*
 * Holds the settler's readable state for panels and sheets (status, name, armour, health, mood),
 * name cleaning, and the permission check that gates incoming management requests. It also holds
 * the client-side request helpers that send RPCs, the work-point picker, and the Unity lifecycle.
 * Awake wires the sibling components, spreads the timers, builds the job table, hooks body events
 * and registers the RPCs. Update runs presentation upkeep on every peer, but only the peer that
 * owns the ZDO goes on to the owner tick. That tick refreshes equipment every 2 seconds and runs
 * the job every 0.3 seconds. Most persistent values are read from and written to the ZDO through
 * SettlerPersistence.
 */
using Innangard.Jobs;
using Innangard.Trade;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// The settler's brain. One of these per settler, hosted on the same object
    /// that carries the humanoid body, the personal file and the network view.
    /// </summary>
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Decides whether this peer may claim ownership of an unowned settler. A local player
        /// qualifies when they own it, when it has no owner at all, or when it is a follower
        /// assigned to them. Failing that, only the server qualifies, and only while neither the
        /// owner nor the follower target is connected. For example, if the owner logs off and the
        /// server sees nobody responsible online, it returns true there.
        /// </summary>
        private bool IsLocalPeerResponsible
        {
            get
            {
                Player local = Player.m_localPlayer;
                if (local != null)
                {
                    long playerID = local.GetPlayerID();
                    // An OwnerId of zero marks an unowned settler, so any local player is
                    // responsible for it.
                    if (OwnerId == 0L || OwnerId == playerID)
                    {
                        return true;
                    }

                    // A follower's current assignment is the authority.
                    if (Role == SettlerRole.Follower && Follower.FollowerTargetId == playerID)
                    {
                        return true;
                    }
                }
                // Server fallback, so a settler left far from its players still has one peer
                // simulating it.
                return ZNet.instance != null && ZNet.instance.IsServer() && !HasConnectedResponsibleClient;
            }
        }

        /// <summary>
        /// Zero ids are skipped so that no connection lookup is made for an absent owner or an
        /// unset follower target.
        /// </summary>
        private bool HasConnectedResponsibleClient
        {
            get
            {
                return (OwnerId != 0 && IsPlayerConnected(OwnerId)) ||
                    (Role == SettlerRole.Follower && Follower.FollowerTargetId != 0 &&
                     IsPlayerConnected(Follower.FollowerTargetId));
            }
        }
        /// <summary>What the settler is busy with, localized.</summary>
        internal string CurrentStatusText
        {
            get
            {
                // While respawning, the respawn text replaces whatever status is stored.
                if (IsRespawning)
                {
                    return RespawnStatusText;
                }

                // The stored status is a localization key. It is localized only when present, and
                // reads as empty while the view is invalid.
                string stored = Valid ? SettlerPersistence.Of(_nview.GetZDO()).Status : string.Empty;
                return string.IsNullOrEmpty(stored) ? string.Empty : Localization.instance.Localize(stored);
            }
        }
        /// <summary>The figure's sheet name: the given name once set, else the generic word.</summary>
        internal string DisplayName
        {
            get
            {
                // Both an invalid view and a blank stored name fall back to the localized generic
                // word.
                string claimed = Valid ? SettlerPersistence.Of(_nview.GetZDO()).Name : null;
                return string.IsNullOrEmpty(claimed) ? Localization.instance.Localize("$inn_resident") : claimed;
            }
        }
        /// <summary>Total armour of the pieces the settler is wearing.</summary>
        internal float EquippedArmor
        {
            get
            {
                // No body means no worn items to count.
                if (_body == null)
                {
                    return 0f;
                }
                // Sums the four worn slots and skips empty ones. For example, a helmet worth 4 and
                // a chest piece worth 10 give 14.
                float total = 0f;
                if (_body.m_helmetItem != null) total += _body.m_helmetItem.GetArmor();
                if (_body.m_chestItem != null) total += _body.m_chestItem.GetArmor();
                if (_body.m_legItem != null) total += _body.m_legItem.GetArmor();
                if (_body.m_shoulderItem != null) total += _body.m_shoulderItem.GetArmor();
                return total;
            }
        }
        /// <summary>Whether the settler is currently sneaking.</summary>
        internal bool IsSneaking
        {
            // _sneakUntil is a deadline in Time.time seconds, so sneaking ends on its own once the
            // clock passes it.
            get { return Time.time < _sneakUntil; }
        }
        internal bool LastMineTierBlocked { get; private set; }
        internal bool LastSearchTierBlocked { get; private set; }

        /// <summary>Whether no tree came out of the last search, and why.</summary>
        internal ChopSearchBlock LastChopBlock { get; private set; }

        /// <summary>
        /// Reads the counters from a tree search as a funnel and names the first stage that dropped
        /// to zero. Order matters. With seen 5, inArea 3 and tierOk 0, the result is TierTooLow
        /// even though allowedOk is also 0. Once every stage has survivors, a positive builtOn
        /// count wins over AllBlacklisted.
        /// </summary>
        private static ChopSearchBlock ResolveChopBlock(bool found, int seen, int inArea,
            int tierOk, int allowedOk, int builtOn)
        {
            if (found)
            {
                return ChopSearchBlock.None;
            }
            if (seen == 0)
            {
                return ChopSearchBlock.Nothing;
            }
            if (inArea == 0)
            {
                return ChopSearchBlock.OutsideArea;
            }
            if (tierOk == 0)
            {
                return ChopSearchBlock.TierTooLow;
            }
            if (allowedOk == 0)
            {
                return ChopSearchBlock.MaterialFiltered;
            }
            if (builtOn > 0)
            {
                return ChopSearchBlock.BuiltOn;
            }
            return ChopSearchBlock.AllBlacklisted;
        }
        /// <summary>
        /// Turns the last search result into a status key. None and Nothing both fall to the
        /// default "no tree" key.
        /// </summary>
        internal string ChopBlockStatusKey()
        {
            switch (LastChopBlock)
            {
                case ChopSearchBlock.OutsideArea: return "$inn_status_tree_outside_area";
                case ChopSearchBlock.TierTooLow: return "$inn_doing_need_better_axe";
                case ChopSearchBlock.MaterialFiltered: return "$inn_status_tree_not_allowed";
                case ChopSearchBlock.BuiltOn: return "$inn_status_tree_built_on";
                case ChopSearchBlock.AllBlacklisted: return "$inn_status_tree_unreachable";
                default: return "$inn_doing_no_tree";
            }
        }
        /// <summary>
        /// Uses the network's world clock when it exists, otherwise time since startup. The cast
        /// truncates, so 12.3456 s becomes 12345 ms.
        /// </summary>
        internal static long WorldTimeMilliseconds
        {
            get
            {
                if (ZNet.instance != null)
                {
                    return (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
                }
                return (long)(Time.realtimeSinceStartup * 1000f);
            }
        }
        internal static long WorldTimeSeconds
        {
            get
            {
                // Same source as the milliseconds property, truncated to whole seconds.
                return ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : (long)Time.realtimeSinceStartup;
            }
        }

        /// <summary>How cheerful the settler is, 0..100.</summary>
        internal int Happiness
        {
            // Rounds the stored float. Without a valid view it reads as 70, which lands in the
            // "happy" band.
            get { return Valid ? Mathf.RoundToInt(SettlerPersistence.Of(_nview.GetZDO()).Happiness) : Mathf.RoundToInt(70f); }
        }
        /// <summary>Current health over maximum, 0..1.</summary>
        internal float HealthFraction
        {
            // A missing body or a zero maximum reads as full health instead of dividing by zero.
            // Clamp01 caps any overheal at 1.
            get { return _body != null && _body.GetMaxHealth() > 0f ? Mathf.Clamp01(_body.GetHealth() / _body.GetMaxHealth()) : 1f; }
        }
        /// <summary>The number read off the sheet, as Valheim writes it: 87/100.</summary>
        internal string HealthText
        {
            get
            {
                // Both numbers round up, so 86.1 of 100 shows as "87/100" and a sliver of health
                // never shows as 0. Without a body the text is a dash.
                return _body != null
                    ? string.Format("{0}/{1}", Mathf.CeilToInt(_body.GetHealth()), Mathf.CeilToInt(_body.GetMaxHealth()))
                    : "\u2014";
            }
        }
        /// <summary>"Happy", "Miserable" and so on, localized for the sheet.</summary>
        internal string MoodLabel
        {
            get { return Localization.instance.Localize(MoodKey); }
        }
        private string MoodKey
        {
            get
            {
                // Bands are 80 and up, 60–79, 40–59, 20–39, then below 20. For example, 59 gives
                // neutral.
                int h = Happiness;
                if (h >= 80) return "$inn_spirits_very_happy";
                if (h >= 60) return "$inn_spirits_happy";
                if (h >= 40) return "$inn_spirits_neutral";
                if (h >= 20) return "$inn_spirits_unhappy";
                return "$inn_spirits_miserable";
            }
        }
        /// <summary>Why their mood sits where it does, for the sheet.</summary>
        internal string MoraleReasonsText
        {
            get
            {
                if (!Valid)
                {
                    return string.Empty;
                }
                // Reasons are stored as '|'-separated keys, and empty pieces are dropped. For
                // example, "a||b" becomes the two localized texts joined with " · ".
                string keys = SettlerPersistence.Of(_nview.GetZDO()).MoraleReasons;
                return string.Join(" · ", keys.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(key => Localization.instance.Localize(key)));
            }
        }
        /// <summary>Whether social rest is switched on in the configuration.</summary>
        internal bool SocialRestEnabled
        {
            // A missing configuration entry counts as switched off.
            get { return InnConfig.EnableSocialRest != null && InnConfig.EnableSocialRest.Value; }
        }
        /// <summary>An empty name restores the generic default.</summary>
        internal static string SanitizeName(string value)
        {
            // Null, empty or whitespace-only input yields empty, which DisplayName then shows as
            // the generic word.
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            // LongestName caps the result, and the loop stops once the cap is reached.
            var clean = new StringBuilder(LongestName);
            bool space = false;
            string candidate = value.Trim();
            for (int i = 0; i < candidate.Length; i++)
            {
                char c = candidate[i];
                if (clean.Length >= LongestName) break;
                // Keeps letters, digits, apostrophes and hyphens. A run of whitespace becomes one
                // space, and none is added before the first kept character. Other characters are
                // dropped without ending a whitespace run, so "Ulf  !the-Red" becomes "Ulf
                // the-Red".
                if (char.IsLetterOrDigit(c) || c == '\'' || c == '-') { clean.Append(c); space = false; }
                else if (char.IsWhiteSpace(c) && !space && clean.Length > 0) { clean.Append(' '); space = true; }
            }
            // Trims a space left at the end, for example by "ab !", where the "!" is dropped after
            // the space was added.
            return clean.ToString().Trim();
        }
        /// <summary>
        /// True when any bit of the given mask is set, so a combined mask passes if even one of its
        /// flags is on.
        /// </summary>
        internal bool FlagEnabled(SettlerFlags flag) { return (Flags & flag) != 0; }
        internal bool CaretakerDutyEnabled(CaretakerDuties task) { return (EnabledCaretakerDuties & task) != 0; }
        internal bool FarmerCropEnabled(CropKind crop)
        {
            return CropCatalog.PermissionEnabled(FarmerCropPermissions, crop);
        }
        internal bool FarmerMarkerEnabled(FarmMarker marker)
        {
            // A null marker is never enabled. Until a marker list is configured, every marker
            // counts as enabled. After that, only listed ids do.
            return marker != null && (!FarmerMarkersConfigured ||
                FarmerMarkerIds.Contains(marker.PersistentId));
        }
        /// <summary>Ledger line for a crop, or zero when that crop has none.</summary>
        internal int FarmerStockTarget(CropKind crop)
        {
            // With the ledger on, the target comes from the ledger of the Frithstone that serves
            // this home and owner. It is keyed by the crop's ledger item, and a crop without such
            // an item gives 0. With the ledger off, the settler's own stored targets answer.
            if (SettlementLedger.Enabled)
            {
                string item = CropCatalog.LedgerKey(crop);
                return !string.IsNullOrEmpty(item)
                    ? SettlementLedger.Target(Frithstone.FindFor(Home, OwnerId), item)
                    : 0;
            }
            return CropCatalog.StockTarget(FarmerStockTargets, crop);
        }
        internal Dictionary<string, int> LegacyFarmerTargets()
        {
            // Converts the settler's own stored targets into ledger form.
            return CropCatalog.LedgerTargetsFrom(FarmerStockTargets);
        }

        /// <summary>
        /// Request helpers compute the desired new value locally and send it, along with the local
        /// player's id, to the registered handler. CanManageRequest checks that id against the
        /// sender.
        /// </summary>
        internal void RequestToggleFlag(SettlerFlags flag)
        {
            Player local = Player.m_localPlayer;
            if (Valid && local != null)
            {
                // XOR flips only the requested bits. For example, flags 0b101 with flag 0b001 send
                // 0b100.
                _nview.InvokeRPC("inn_SetFlags", local.GetPlayerID(), (int)Flags ^ (int)flag);
            }
        }
        internal void RequestToggleCaretakerTask(CaretakerDuties task)
        {
            Player local = Player.m_localPlayer;
            if (Valid && local != null)
            {
                _nview.InvokeRPC("inn_SetCaretakerTasks", local.GetPlayerID(), (int)EnabledCaretakerDuties ^ (int)task);
            }
        }
        internal void RequestLumberjackMode(LumberjackWorkMode mode)
        {
            Player local = Player.m_localPlayer;
            // Enum.IsDefined blocks out-of-range values cast into the enum. The request is only
            // sent for a lumberjack.
            if (Valid && local != null && Role == SettlerRole.Lumberjack && Enum.IsDefined(typeof(LumberjackWorkMode), mode))
            {
                _nview.InvokeRPC("inn_SetLumberjackMode", local.GetPlayerID(), (int)mode);
            }
        }
        internal void RequestToggleFarmerCrop(CropKind crop)
        {
            Player local = Player.m_localPlayer;
            if (Valid && local != null && crop != null)
            {
                // The whole new permission string is built here, so the handler receives the
                // complete set and not just a toggle.
                string permissions = CropCatalog.TogglePermission(FarmerCropPermissions, crop);
                _nview.InvokeRPC("inn_SetFarmerCrops", local.GetPlayerID(), permissions);
            }
        }
        internal void RequestFarmerMode(FarmerDuties mode)
        {
            long requester;
            // Sent only when MayAsk succeeds and the settler is a farmer.
            if (MayAsk(out requester) && Role == SettlerRole.Farmer)
            {
                _nview.InvokeRPC("inn_SetFarmerMode", requester, (int)mode);
            }
        }
        internal void RequestSetFarmerMarkers(IEnumerable<ZDOID> markerIds, bool configured)
        {
            Player local = Player.m_localPlayer;
            if (Valid && local != null && Role == SettlerRole.Farmer)
            {
                // Switching the list off sends an empty list with a 0, and FarmerMarkerEnabled
                // then treats every marker as allowed.
                string list = configured ? SettlementRoutes.EncodeIds(markerIds) : string.Empty;
                _nview.InvokeRPC("inn_SetFarmerMarkers", local.GetPlayerID(),
                    configured ? 1 : 0, list);
            }
        }
        internal void RequestFarmerStockTarget(CropKind crop, int target)
        {
            long requester;
            if (MayAsk(out requester) && crop != null && Role == SettlerRole.Farmer)
            {
                // The crop travels as its permission key string, and the target is clamped to
                // 0..MostOfAnyCrop before sending.
                _nview.InvokeRPC("inn_SetFarmerStockTarget", requester,
                    CropCatalog.PermissionKey(crop), Mathf.Clamp(target, 0, MostOfAnyCrop));
            }
        }
        // ------------------------------------------------------------------
        // Working ground

        private List<WorkAnchor> Anchors()
        {
            // Anchors are cached for one second of game time, so changes to the work area are
            // picked up within about a second without a lookup every call.
            if (_anchors == null || Time.time - _anchorsTime > 1f)
            {
                _anchors = WorkArea.Anchors(Home, OwnerId, Role);
                _anchorsTime = Time.time;
            }
            return _anchors;
        }
        /// <summary>
        /// Where in the crew's ground the next piece of work should happen.
        /// </summary>
        internal bool TryPickWorkPoint(out Vector3 point)
        {
            // Defaults to Home, so a false return still leaves a usable point.
            point = Home;
            List<WorkAnchor> anchors = Anchors();
            // Anchors past the first that are not forbidden; the first only as a fallback.
            List<WorkAnchor> candidates = new List<WorkAnchor>();
            for (int i = 1; i < anchors.Count; i++)
            {
                if (!anchors[i].Forbidden)
                {
                    candidates.Add(anchors[i]);
                }
            }
            // Falls back to the first anchor even when it is forbidden. This relies on Anchors
            // returning at least one entry.
            if (candidates.Count == 0)
            {
                candidates.Add(anchors[0]);
            }
            // The seed mixes the settler's ZDO hash with a 30-second window. Each settler
            // therefore keeps one anchor for that window, and different settlers tend to spread.
            // For example, hash 100 at time 95 gives window 3, and 103 % 4 candidates picks index
            // 3.
            int seed = Mathf.Abs(MyZdoid.GetHashCode() + Mathf.FloorToInt(Time.time / 30f));
            WorkAnchor chosen = candidates[seed % candidates.Count];
            for (int i = 0; i < 6; i++)
            {
                // The bearing moves 61° per attempt and shifts 37° per 30-second window. For
                // example, hash 100 in window 3 gives 211° on the first try and 272° on the
                // second.
                float bearing = (Mathf.Abs(MyZdoid.GetHashCode()) + i * 61 +
                    Mathf.FloorToInt(Time.time / 30f) * 37) % 360;
                // Distance cycles through three rings with i % 3, so the six tries use the
                // multipliers 1/3, 2/3, 1, 1/3, 2/3 and 1 on UnreachedPostRadius.
                float distance = chosen.Radius * (0.35f + UnreachedPostRadius * (i % 3 + 1) / 3f);
                Vector3 spot = chosen.Position + Quaternion.Euler(0f, bearing, 0f) *
                    Vector3.forward * distance;
                Vector3 ground;
                // The first candidate that projects onto walkable ground above water wins. Six
                // failures return false with point left at Home.
                if (CivilPathPlanner.TryProjectWalkPoint(spot, transform, out ground, true) &&
                    !WorkArea.Submerged(ground))
                {
                    point = ground;
                    return true;
                }
            }
            return false;
        }
        internal bool IsInWorkArea(Vector3 point)
        {
            return WorkArea.Contains(point, Anchors());
        }

        /// <summary>Same question, measured from a tighter line (or a looser one).</summary>
        internal bool IsInWorkArea(Vector3 point, float margin)
        {
            // Same anchors as the plain overload, tested through WithinWorkArea with the given
            // margin.
            return WithinWorkArea(point, Anchors(), margin);
        }

        /// <summary>
        /// Whether the settler is within stopping distance of the point, with a
        /// small allowance.
        /// </summary>
        internal bool ArrivedOnTheFlat(Vector3 point, float stopDistance)
        {
            // Stop distance is floored at 1 and given 0.35 of slack. For example, 0.5 becomes 1.35
            // and 3 becomes 3.35.
            return DistanceTo(point) <= Mathf.Max(stopDistance, 1f) + 0.35f;
        }
        /// <summary>
        /// Whether the requester may manage this settler outright.
        /// </summary>
        internal bool CanManage(long requesterId)
        {
            return SettlementPermission.Allows(OwnerId, requesterId, Home);
        }
        /// <summary>
        /// Authenticates the sender as the claimed requester first. Full managers then pass. A
        /// farmer stock-target change needs the clan ManageTrade right, each listed settlement
        /// action needs ManageSettlements, and any other action string is refused. The strings must
        /// match exactly what the RPC handlers pass.
        /// </summary>
        internal bool CanManageRequest(long sender, long requesterId, string action)
        {
            if (!NetworkRequest.AuthenticatePlayer(sender, requesterId, action))
            {
                return false;
            }
            if (CanManage(requesterId))
            {
                return true;
            }
            // Handled before the switch because it needs a different clan right from the other
            // actions.
            if (action == "resident farmer stock target change")
            {
                return SettlementPermission.AllowsClanAction(OwnerId, requesterId, Home,
                    ClanRoster.Permission.ManageTrade);
            }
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
                    return SettlementPermission.AllowsClanAction(OwnerId, requesterId, Home,
                        ClanRoster.Permission.ManageSettlements);
                default:
                    return false;
            }
        }

        // ------------------------------------------------------------------
        // Lifecycle

        private void Awake()
        {
            // Registered before anything else, and removed at the end of OnDestroy.
            Instances.Add(this);

            _nview = GetComponent<ZNetView>();
            _body = GetComponent<Humanoid>();
            _ai = GetComponent<SettlerAI>();
            _container = GetComponent<SettlerInventory>();
            // Stays null when the object has no Humanoid.
            _inv = _body?.GetInventory();
            // Records ownership at spawn. TakeOwnershipIfNobodyHasIt re-spreads the timers only
            // when ownership is gained later.
            _wasNetworkOwner = Valid && _nview.IsOwner();
            StaggerRecurringWork();
            BuildJobs();

            ListenToTheBody();
            MaintainVisualScale();
            MaintainTraitHealth();
            // Does nothing while the view is still invalid. UpdateInner retries every frame.
            RegisterRpcs();
        }

        private void BuildJobs()
        {
            // One reused instance per role. RunJob indexes this table by EffectiveRole, so every
            // role it can return needs an entry. Road crew and caravan are kept apart because
            // trade assignments choose them, not the role.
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

        // ------------------------------------------------------------------
        // Own body

        private void ListenToTheBody()
        {
            if (_body == null)
            {
                return;
            }
            // Combined rather than assigned, so handlers already registered on the body stay.
            _body.m_onDeath = (Action)Delegate.Combine(_body.m_onDeath, new Action(OnSettlerDeath));
            _body.m_onDamaged = (Action<float, Character>)Delegate.Combine(_body.m_onDamaged, new Action<float, Character>(OnSettlerDamaged));
        }

        /// <summary>
        /// Keeps maximum health at the configured value scaled by the settler's
        /// trait, with current health kept within it.
        /// </summary>
        private void MaintainTraitHealth()
        {
            // Only the owner writes health, so peers do not fight over it.
            if (_body == null || !Valid || !_nview.IsOwner())
            {
                return;
            }
            // The configured value is floored at 10, defaults to 100 when the entry is missing,
            // and is scaled by the trait. For example, 100 with a trait factor of 1.2 gives 120.
            float wanted = Mathf.Max(10f, InnConfig.SettlerHealth?.Value ?? 100f) *
                SettlerTraits.MaxHealth(Trait);
            // A 0.5 tolerance avoids rewriting the maximum on every call over float noise.
            if (Mathf.Abs(_body.GetMaxHealth() - wanted) >= 0.5f)
            {
                float health = _body.GetHealth();
                _body.SetMaxHealth(wanted);
                // Current health is capped at the new maximum but never raised.
                _body.SetHealth(Mathf.Min(health, wanted));
            }
        }

        /// <summary>
        /// Spreads the recurring timers so settlers that spawn together do not
        /// all decide on the same frame.
        /// </summary>
        private void StaggerRecurringWork()
        {
            // The phase lies in [0,1) from the ZDO uid hash modulo 997, or the instance id before
            // the view is valid. The uint cast keeps negative hashes positive. Each offset is
            // scaled to its timer's period of 0.3, 2 or 5 seconds. For example, phase 0.5 delays
            // thinking 0.15 s, equipment 1 s and the Frithstone check 2.5 s.
            float phase = (float)((uint)(Valid ? _nview.GetZDO().m_uid.GetHashCode() : GetInstanceID()) % 997u) / 997f;
            _nextThink = Time.time + phase * 0.3f;
            _nextEquip = Time.time + phase * 2f;
            _nextFrithstoneCheck = Time.time + phase * 5f;
            _ai?.StaggerTargetScan(phase);
        }

        private void OnDestroy()
        {
            // Doors are closed and the current job is exited, so whatever the job held is released
            // before the object goes away.
            _ai?.CloseOpenedDoors();
            _current?.Exit(this);
            if (_nview != null && _nview.IsValid() && _nview.IsOwner())
            {
                // Saved against the ZDO while this peer still owns it.
                SettlerSkills.Flush(_nview.GetZDO());
            }
            // Clears the settler from the simulation registry and releases its social-rest and
            // meal-seat claims.
            SettlerSimulation.Forget(this);
            Company.StopSocialRest();
            Meals.ReleaseMealSeat();
            if (_body != null)
            {
                _body.m_onDamaged -= OnSettlerDamaged;
            }
            Instances.Remove(this);
        }

        /// <summary>
        /// Registers the RPCs once the view is valid; retried from the update
        /// until then.
        /// </summary>
        private void RegisterRpcs()
        {
            // The flag guards against double registration. Every name and type list here must
            // match what InvokeRPC sends; for example, inn_SetFlags takes a long and an int, as
            // RequestToggleFlag sends.
            if (!_rpcsRegistered && Valid)
            {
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
                _rpcsRegistered = true;
            }
        }

        // ------------------------------------------------------------------
        // Update

        private void Update()
        {
            // The whole update is timed under one profiling label, with sub-labels inside.
            using (Perf.Measure("settler.update"))
            {
                UpdateInner();
            }
        }

        private void UpdateInner()
        {
            // Scale is kept even before the view is valid.
            MaintainVisualScale();
            if (!Valid)
            {
                return;
            }
            // These steps run on every peer, owner or not.
            using (Perf.Measure("settler.update/rpc+friendly+hull"))
            {
                RegisterRpcs();
                RepairFriendlyState();
                MaintainHullCollisions();
            }
            using (Perf.Measure("settler.update/look"))
            {
                Look.MaintainAppearance();
            }
            using (Perf.Measure("settler.update/company"))
            {
                Company.MaintainSocialPresentation();
            }
            // Only the owning peer goes on to simulate.
            if (!TakeOwnershipIfNobodyHasIt())
            {
                return;
            }
            using (Perf.Measure("settler.update/owner"))
            {
                RunOwnerTick();
            }
        }

        /// <summary>
        /// Exactly one peer writes a settler's ZDO; everyone else repositions the
        /// copy they received. Returns false when another peer holds it.
        /// </summary>
        private bool TakeOwnershipIfNobodyHasIt()
        {
            if (!_nview.IsOwner())
            {
                // Only pick up what nobody has.
                if (!_nview.GetZDO().HasOwner() && IsLocalPeerResponsible)
                {
                    // A throttled log follows, at most once every 30 seconds.
                    _nview.ClaimOwnership();
                    if (Time.time >= _nextReclaimLog)
                    {
                        _nextReclaimLog = Time.time + 30f;
                        Diagnostics.Log("Innangard[net]: reclaimed ownership of " + PanelName + " (far from players)");
                    }
                }
                // Checked again because the claim may not have taken effect. A non-owner clears
                // the flag so that regaining ownership later re-spreads the timers.
                if (!_nview.IsOwner())
                {
                    _wasNetworkOwner = false;
                    return false;
                }
            }

            ZDO zdo = _nview.GetZDO();
            // Forces the default replication type, logging each time it has to change it.
            if (zdo.Type != ZDO.ObjectType.Default)
            {
                zdo.SetType(ZDO.ObjectType.Default);
                Diagnostics.Log("Innangard[net]: " + PanelName + " now uses normal replication priority");
            }
            // Newly gained ownership re-spreads the timers, so settlers handed over together do
            // not tick in lockstep.
            if (!_wasNetworkOwner)
            {
                _wasNetworkOwner = true;
                StaggerRecurringWork();
            }
            return true;
        }

        private void RunOwnerTick()
        {
            // Identity, raid memory, Frithstone membership, regeneration and the night count run
            // even while respawning. Everything after the respawn check does not.
            EnsureStableIdentity();
            MaintainRaidMemory();
            MaintainFrithstoneMembership();
            MaintainHealthRegen();
            Needs.NoteNightLived();
            if (IsRespawning)
            {
                Presence.MaintainRespawn();
                return;
            }
            MigrateLegacyWorkstation();
            // Without bound storage there is nowhere to put the work, so wait until it binds.
            if (_container != null && !_container.Bound)
            {
                // Binding is retried each frame until it succeeds.
                _container.TryBind();
                if (!_container.Bound)
                {
                    return;
                }
            }

            // Poses are held before the job runs, so a pose set up on an earlier tick survives
            // into this one.
            HoldWhateverPoseItIsIn();
            ReportIfRooted();
            MaintainFacing();
            MaintainSneak();
            Watch.MaintainGuard();
            // Normalization runs once per component lifetime. Later changes are left to the
            // periodic sync.
            if (!_equipmentNormalized)
            {
                NormalizeEquipment();
                _equipmentNormalized = true;
            }
            // Equipment sync runs every 2 seconds, and the job every 0.3 seconds after the
            // blacklist is pruned.
            if (Time.time >= _nextEquip)
            {
                _nextEquip = Time.time + 2f;
                using (Perf.Measure("settler.update/equip"))
                {
                    SyncEquipment();
                }
            }
            if (Time.time >= _nextThink)
            {
                _nextThink = Time.time + 0.3f;
                PruneBlacklist();
                using (Perf.Measure("settler.update/think"))
                using (Perf.Measure(Perf.NameOf(_current, "settler.update/think/")))
                {
                    RunJob();
                }
            }
        }

        private bool AnyPoseStillWanted
        {
            get
            {
                // Sleep and meal sitting are each wanted only until their deadline. The helm pose
                // is wanted for as long as a ship is set.
                return (Rest._sleeping && Time.time <= Rest._sleepWantedUntil) ||
                    (Meals._mealSitting && Time.time <= Seats._sittingWantedUntil) ||
                    _helmShip != null;
            }
        }
        /// <summary>
        /// Keep each wanted pose in place and stand the settler up from any pose
        /// nobody still wants.
        /// </summary>
        private void HoldWhateverPoseItIsIn()
        {
            if (Rest._sleeping && Time.time <= Rest._sleepWantedUntil)
            {
                Rest.MaintainSleep();
            }
            if (Meals._mealSitting && Time.time <= Seats._sittingWantedUntil)
            {
                Meals.MaintainMealPose();
            }
            if (_helmShip != null)
            {
                MaintainHelm();
            }
            // Deck upkeep runs whether or not any pose is wanted.
            MaintainDeck();
            // Once nothing wants a pose, any leftover sleep or sitting is ended and logged, and
            // the stale pose is cleared.
            if (!AnyPoseStillWanted)
            {
                if (Rest._sleeping)
                {
                    Diagnostics.Log("Innangard[pose]: " + PanelName + " was still asleep with nothing " +
                        "asking it to; stood it up (status \"" + CurrentStatusText + "\")");
                    Rest.StopSleep();
                }
                if (Meals._mealSitting)
                {
                    Diagnostics.Log("Innangard[pose]: " + PanelName + " was still sitting with nothing " +
                        "asking it to; stood it up (status \"" + CurrentStatusText + "\")");
                    Seats.StopWaitingSit();
                    Meals.ReleaseMealSeat();
                }
                ClearStalePose();
            }
        }
        /// <summary>
        /// One tick of the crew's own job. Kept away from <see cref="UpdateInner"/>
        /// so the pose latches and the rest of the update get to run whatever the job is.
        /// </summary>
        private void RunJob()
        {
            // Reset every think tick.
            Rest._restMovement = false;
            SettlerRole assigned = EffectiveRole;
            ISettlerJob wanted = _jobs[assigned];
            // With trade on, a caravan assignment wins over a road crew, and either one wins over
            // the role's own job.
            if (TradeFeature.Enabled)
            {
                if (CaravanOf != ZDOID.None)
                {
                    wanted = _caravan;
                }
                else if (RoadCrewOf != 0)
                {
                    wanted = _roadCrew;
                }
            }
            // A switch needs the same wanted job on two think ticks in a row. For example,
            // Lumberjack is current and Guard is first wanted: it is stored as proposed and the
            // tick ends. If Guard is still wanted 0.3 s later, the switch happens. A brief flicker
            // of role never changes jobs.
            if (_current == wanted)
            {
                _proposedJob = null;
            }
            else
            {
                if (_proposedJob != wanted)
                {
                    _proposedJob = wanted;
                    return;
                }
            }

            if (_current != wanted)
            {
                ISettlerJob previousJob = _current;
                _current?.Exit(this);
                _current = wanted;
                // The patrol point goes back to Home, and a real switch resets state before the
                // new job's Enter.
                _ai.SetPatrolPoint(Home);
                // Only for a real job change, not for the first job a settler takes.
                if (previousJob != null)
                {
                    ResetForNewJob();
                }
                _current.Enter(this);
                Diagnostics.Log("Innangard[job]: " + PanelName + " role -> " +
                    (wanted == _roadCrew ? "work party" : wanted == _caravan ? "caravan" : assigned.ToString()));
            }

            // Diagnostic snapshot at most once every 2 seconds.
            if (Diagnostics.Enabled && Time.time >= _nextDiag)
            {
                _nextDiag = Time.time + 2f;
                Diagnostics.Log($"Innangard[job]: role={assigned} owner={_nview.IsOwner()} bound={_container?.Bound} " +
                    $"axe={(FindAxe() != null)} broken={HasBrokenTool()} " +
                    $"right={_body.m_rightItem?.m_shared?.m_name ?? "empty"}:{HandDurability(_body.m_rightItem)} " +
                    $"left={_body.m_leftItem?.m_shared?.m_name ?? "empty"}:{HandDurability(_body.m_leftItem)} " +
                    $"distHome={DistanceTo(Home):0.0} hostile={_ai.HasHostileTarget()} " +
                    $"vel={_body.m_currentVel.magnitude:0.00} moveDir={_body.m_moveDir.magnitude:0.00} " +
                    $"canMove={_body.CanMove()} swim={_body.IsSwimming()} onground={_body.IsOnGround()}");
            }

            // Followers skip bed reservation. For other roles, a bed blocks work only when the
            // configuration requires one.
            bool provisioningRole = Role != SettlerRole.Follower;
            bool hasReservedBed = provisioningRole && Rest.EnsureBed();
            bool hasRequiredBed = !provisioningRole || !InnConfig.RequireBed.Value || hasReservedBed;

            // With intents on, the intent tick replaces everything below.
            if (IntentsEnabled)
            {
                RunIntentTick(assigned, hasRequiredBed, provisioningRole);
                return;
            }

            // A true result means the needs routine took this tick.
            if (!Needs.RunNeedsRoutine(assigned, hasRequiredBed, provisioningRole))
            {
                if (provisioningRole && !hasRequiredBed)
                {
                    Hold();
                    ReturnHomeIfIdle();
                    SetStatus("$inn_doing_need_bed");
                    return;
                }
                // Recovering a grave, restocking gear and unloading after a meal are tried in that
                // order. The first that returns true takes the tick. Only when all decline does
                // the job itself tick.
                if (!Presence.TryRecoverGrave() &&
                    !TryRestockGear() &&
                    !TryUnloadAfterMeal())
                {
                    _current.Tick(this);
                }
            }
        }
        // ------------------------------------------------------------------
        // Situation

        private void MaintainRaidMemory()
        {
            // Speaks only on the change from alerted to calm, not on every calm tick.
            bool alerted = SettlementAlertActive;
            if (_wasAlerted && !alerted)
            {
                // One moment when the settlement stands down after a raid.
                SayMoment("raid_over");
            }
            _wasAlerted = alerted;
        }

        private void EnsureStableIdentity()
        {
            if (!Valid || !_nview.IsOwner())
            {
                return;
            }
            SettlerPersistence file = SettlerPersistence.Of(_nview.GetZDO());
            // The owner creates the identity once. Format "N" gives 32 hex digits without hyphens,
            // and a stored value is never replaced.
            if (string.IsNullOrEmpty(file.Identity))
            {
                file.Identity = Guid.NewGuid().ToString("N");
            }
        }

        private void MaintainFrithstoneMembership()
        {
            // Runs for the owner only, every 5 seconds.
            if (!Valid || !_nview.IsOwner() || Time.time < _nextFrithstoneCheck)
            {
                return;
            }
            _nextFrithstoneCheck = Time.time + 5f;
            Vector3 home = Home;
            // Only when no Frithstone serves this home and owner does it look for one to adopt and
            // join.
            if (Frithstone.FindFor(home, OwnerId) == null)
            {
                Frithstone replacement = Frithstone.AdoptionCandidateFor(home, OwnerId);
                if (replacement != null)
                {
                    JoinFrithstone(replacement, "rebuilt", 0L);
                }
            }
        }

        /// <summary>True while the owner's Frithstone still stands.</summary>
        internal bool HasAFrithstone
        {
            // Looks up the Frithstone on every read. Nothing is cached.
            get { return Valid && Frithstone.FindFor(Home, OwnerId) != null; }
        }
    }
}
