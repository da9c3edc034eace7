using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Innangard.Blueprints
{
    // Marks where a settlement is being built, and what the place is owed.
    //
    // State lives on the ZDO rather than in component fields, so a blueprint
    // half built does not forget where it got to when the server saves.
    internal sealed class SiteStake : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Filled in Awake and emptied in OnDestroy. Lookups still skip null or invalid entries
        /// rather than trust every element.
        /// </summary>
        internal static readonly List<SiteStake> Instances = new List<SiteStake>();

        private static readonly string NEWLINE = "\n";

        /// <summary>
        /// These numbers are written to the ZDO as ints, so renumbering them changes what sites
        /// already in the world read back as.
        /// </summary>
        internal const int StateActive = 0;
        internal const int StateBlocked = 1;
        internal const int StateDone = 2;
        internal static class States { internal const int Planned = StateActive, Stale = StateDone; }
        private ZNetView _nview;

        // Hold Use to write the blueprint off. Long enough to be deliberate,
        // short enough that nobody wonders whether the key registered.
        private const float HoldToCancel = 0.8f;

        // Two hands on the stake at once is how a blueprint got double-placed:
        // the pouch is read as it was a frame ago by whoever pressed second.
        // A tap waits this long and is answered once.
        private const float TapSettles = 0.3f;
        /// <summary>
        /// Below zero means no tap is waiting. Interact sets it and Update consumes it.
        /// </summary>
        private float _tapAt = -1f;
        private Player _tapBy;

        /// <summary>
        /// Below zero means no hold is being timed. A plain tap resets it.
        /// </summary>
        private float _holdStart = -1f;

        // The needs line is read every frame the stake is hovered. Walking the
        // ghosts and copying every ShareName is the kind of work a blueprint of
        // eighty pieces makes worth not doing sixty times a second.
        private float _needAt = -1f;
        /// <summary>
        /// Null until first built. An empty string means nothing is owed.
        /// </summary>
        private string _needText;
        /// <summary>
        /// Set by Cancel and FinishIfDone. It stops Update and keeps OnDestroy from logging once
        /// the site is settled.
        /// </summary>
        private bool _accountedFor;

        // How many owed materials the hover line and the summary list.
        private const int HoverMaterials = 3;
        private const int PanelMaterials = 8;

        // The key the stake shares with its pieces. Settled once, the first
        // time it is asked for, and kept on the ZDO.
        internal const string KeyName = "inn_site_key";
        private bool _lookChecked;

        internal bool Valid => _nview != null && _nview.IsValid();
        internal ZDOID Id => Valid ? _nview.GetZDO().m_uid : ZDOID.None;
        internal string BlueprintName => Valid ? _nview.GetZDO().GetString("inn_site_bp") : "";
        /// <summary>
        /// Zero means no key has been minted yet.
        /// </summary>
        internal long Key => Valid ? _nview.GetZDO().GetLong(KeyName, 0) : 0;

        // Repairs is a pointer into a place that already stands, with nothing
        // of its own to build.
        internal bool IsRepairs => BlueprintName == RebuildLost.RepairsName;

        // Taking a site up needs the same right as building there: outside
        // no-build zones and wards, and with leave from the nearest stone's
        // owner or their clan.
        internal static bool PlayerMayRemove(Player player, Vector3 at)
        {
            if (player == null)
            {
                return false;
            }
            if (Location.IsInsideNoBuildLocation(at))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_nobuildzone");
                return false;
            }
            if (!PrivateArea.CheckAccess(at))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                return false;
            }
            if (!PlayerMayManage(player.GetPlayerID(), at))
            {
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$inn_site_not_yours"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// With no stone nearby, anyone may manage. Otherwise either the owner's leave or the
        /// clan's ManageSettlements permission is enough.
        /// </summary>
        internal static bool PlayerMayManage(long playerId, Vector3 at)
        {
            var nearest = ZdoWrites.NearestStone(at);
            return nearest == null
                || SettlementPermission.Allows(nearest.OwnerId, playerId, nearest.Position)
                || SettlementPermission.AllowsClanAction(nearest.OwnerId, playerId, nearest.Position, ClanRoster.Permission.ManageSettlements);
        }

        /// <summary>
        /// Returns the key already on the ZDO, or mints one as owner. Returns 0 when the view is
        /// invalid or ownership cannot be taken.
        /// </summary>
        internal long EnsureKey()
        {
            if (!Valid)
            {
                return 0;
            }
            var existing = Key;
            if (existing != 0)
            {
                return existing;
            }
            if (!Ownership.Take(_nview))
            {
                return 0;
            }
            // Read again after taking ownership, because the previous owner may have written a key
            // meanwhile. Minting over it would cut off pieces already carrying the old key.
            existing = Key;
            if (existing != 0)
            {
                return existing;
            }
            var minted = NewKey();
            _nview.GetZDO().Set(KeyName, minted);
            return minted;
        }

        internal static long NewKey()
        {
            var value = 0L;
            // Zero stands for "no key", so a zero draw is drawn again.
            while (value == 0)
            {
                value = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);
            }
            return value;
        }

        internal static SiteStake FindByKey(long key)
        {
            // A key of zero belongs to no stake.
            if (key == 0)
            {
                return null;
            }
            for (var i = 0; i < Instances.Count; i++)
            {
                var candidate = Instances[i];
                if (candidate != null && candidate.Valid && candidate.Key == key)
                {
                    return candidate;
                }
            }
            return null;
        }

        internal static SiteStake Of(PlanPiece plan)
        {
            return plan == null || !plan.Valid ? null : FindByKey(plan.SiteKey);
        }

        internal string Reason
        {
            get => Valid ? _nview.GetZDO().GetString("inn_site_reason") : "";
            set
            {
                // Comparing first avoids claiming ownership and writing the ZDO when nothing
                // changes. A null value is stored as an empty string.
                if (!Valid || Reason == (value ?? string.Empty))
                {
                    return;
                }
                if (!_nview.IsOwner()) { _nview.ClaimOwnership(); }
                _nview.GetZDO().Set("inn_site_reason", value ?? string.Empty);
            }
        }

        internal int State
        {
            // An invalid view reads as active.
            get => Valid ? _nview.GetZDO().GetInt("inn_site_state") : StateActive;
            set
            {
                if (!Valid || State == value) { return; }
                if (!_nview.IsOwner()) { _nview.ClaimOwnership(); }
                _nview.GetZDO().Set("inn_site_state", value);
            }
        }

        private void Awake()
        {
            Instances.Add(this);
            _nview = GetComponent<ZNetView>();
        }

        // A repairs stake has nothing of its own to build, so it is neither
        // seen nor touched. Checked once, from the blueprint name on the ZDO.
        private void HideIfRepairs()
        {
            _lookChecked = true;
            if (BlueprintName != RebuildLost.RepairsName)
            {
                return;
            }
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
            }
            foreach (var collider in GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }
            foreach (var light in GetComponentsInChildren<Light>(true))
            {
                light.enabled = false;
            }
        }

        private void Update()
        {
            if (!Valid || _accountedFor)
            {
                return;
            }

            if (!_lookChecked)
            {
                HideIfRepairs();
            }

            // A single tap settles here. If two players tapped inside the
            // window, only the later one's raise happens - and that raise
            // rereads the pouch and skips anything the first raise took.
            if (_tapAt > 0f && Time.time - _tapAt >= TapSettles)
            {
                // The tap is cleared before Raise runs, so a tap arriving during the raise opens a
                // fresh window.
                var player = _tapBy;
                _tapAt = -1f;
                _tapBy = null;
                Raise(player);
            }
        }

        private void OnDestroy()
        {
            Instances.Remove(this);

            // Finished or cancelled sites go quietly.
            if (_accountedFor)
            {
                return;
            }

            // A stake that goes without being finished or cancelled is worth
            // a line in the log.
            Diagnostics.Log($"Innangard[site]: a stake went without being finished or cancelled at {transform.position} ({Ghosts().Count} piece(s) still planned)");
        }

        internal static SiteStake Find(ZDOID id)
        {
            if (id == ZDOID.None)
            {
                return null;
            }
            for (var i = 0; i < Instances.Count; i++)
            {
                var candidate = Instances[i];
                if (candidate != null && candidate.Valid && candidate.Id == id)
                {
                    return candidate;
                }
            }
            return null;
        }

        // The ghosts still standing that belong to this site.
        internal List<PlanPiece> Ghosts()
        {
            // An invalid stake yields an empty list, so ghosts must be gathered before the view is
            // destroyed.
            var result = new List<PlanPiece>();
            var id = Id;
            if (id == ZDOID.None)
            {
                return result;
            }
            var key = Key;
            for (var i = 0; i < PlanPiece.Instances.Count; i++)
            {
                var piece = PlanPiece.Instances[i];
                if (piece != null && piece.Valid && piece.BelongsTo(id, key))
                {
                    result.Add(piece);
                }
            }
            return result;
        }

        public string GetHoverName()
        {
            return Localization.instance.Localize("$inn_site_name");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            // The remaining count is fresh on every call; only the needs line is cached.
            var ghosts = Ghosts();
            var text = Localization.instance.Localize("$inn_site_name") + NEWLINE
                + BuildersHammer.Readable(BlueprintName) + " · " + string.Format(Localization.instance.Localize("$inn_site_remaining"), ghosts.Count);

            if (State == StateBlocked)
            {
                text += "\n" + Localization.instance.Localize("$inn_site_blocked");
            }

            // What this place is still short of.
            text += Needs();

            text += "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] $inn_site_raise");
            return text + "\n" + string.Format(Localization.instance.Localize("$inn_site_cancel_hold"), Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>]"));
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            var player = user as Player;

            if (hold)
            {
                // Hold to write the blueprint off. A hold that also raised
                // would be worse than the double-tap it replaces.
                _tapAt = -1f;
                _tapBy = null;
                // Timing starts on the first held frame. Until HoldToCancel has passed, the call
                // returns false.
                if (_holdStart < 0f)
                {
                    _holdStart = Time.time;
                }
                if (Time.time - _holdStart < HoldToCancel)
                {
                    return false;
                }
                // Reset so that holding on after a cancel or a refusal starts timing again.
                _holdStart = -1f;

                // A refusal still returns true: the hold was handled and the player has been told
                // why.
                if (!PlayerMayRemove(player, transform.position))
                {
                    return true;
                }
                Cancel();
                if (player != null)
                {
                    player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$inn_site_cancelled"));
                }
                return true;
            }

            // Any tap ends a hold that was being timed.
            _holdStart = -1f;

            // Do not raise here. Use repeats, and a second call would read the
            // pouch as it was a frame ago. The tap is settled in Update.
            _tapAt = Time.time;
            // Each tap overwrites the time and the player. Repeated taps push the settle point
            // back, and the last tapper's pouch is the one used.
            _tapBy = player;
            return true;
        }

        // Raises as many pieces as the player's inventory allows, in a
        // sensible order. Returns whether any went in.
        internal bool Raise(Player player)
        {
            if (player == null)
            {
                return false;
            }

            var placed = 0;
            var inventory = player.GetInventory();

            // At most 16 passes. A piece that could not stand until something in this pass went in
            // gets another chance on the next pass.
            for (var passes = 0; passes < 16; passes++)
            {
                var before = placed;

                // A piece raised in one pass may be what the next one stands
                // on. The passes stop once nothing more goes in.
                foreach (var ghost in InOrder())
                {
                    // A ghost gathered before the pass may be a destroyed
                    // component by now, and Unity's null check says so.
                    if (ghost == null || !ghost.Valid)
                    {
                        continue;
                    }

                    // Only Built counts. Any other outcome leaves the ghost for a later pass or
                    // for Report.
                    if (ghost.TryBuild(inventory, player.GetPlayerID()) == PlanPiece.Outcome.Built)
                    {
                        placed++;
                    }
                }

                if (placed == before)
                {
                    break;
                }
            }

            Report(player, placed);
            return placed > 0;
        }

        // Tells the player what went in, or why nothing did.
        private void Report(Player player, int built)
        {
            // Counted after raising, so the message shows what is still planned.
            var left = Ghosts().Count;

            if (built > 0)
            {
                player.Message(MessageHud.MessageType.TopLeft, string.Format(Localization.instance.Localize("$inn_site_raised"), built, left));
                // Finishing is only checked when something went in; a raise of nothing cannot
                // empty the site.
                FinishIfDone(player);
                return;
            }

            // Why nothing went up is not one thing: short of materials, no
            // station for a piece that needs one, or nothing to stand on.
            // Materials are named first.
            var wouldStation = false;
            var wouldAirborne = false;
            // The first ghost found short ends the loop at once, so materials win over the other
            // reasons.
            foreach (var ghost in InOrder())
            {
                if (ghost == null || !ghost.Valid)
                {
                    continue;
                }
                var outcome = ghost.Would(player.GetInventory());
                if (outcome == PlanPiece.Outcome.Short)
                {
                    player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$inn_site_short"));
                    return;
                }
                if (outcome == PlanPiece.Outcome.NoStation)
                {
                    wouldStation = true;
                }
                else if (outcome == PlanPiece.Outcome.Airborne)
                {
                    wouldAirborne = true;
                }
            }

            if (wouldStation)
            {
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$inn_site_no_station"));
                return;
            }
            if (wouldAirborne)
            {
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$inn_site_airborne"));
                return;
            }

            // Reached only when no ghost reported short, no station or airborne.
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$inn_site_blocked"));
        }

        // The lowest piece first: a wall raised before the floor underneath
        // it has nowhere to stand. Where two ghosts share a level, a crafting
        // station goes first.
        private List<PlanPiece> InOrder()
        {
            var result = Ghosts();
            result.Sort((a, b) =>
            {
                // Heights are compared exactly, so only ghosts at the same y share a level.
                // Comparing b's station value against a's sorts 1 before 0, putting stations
                // first.
                var level = a.transform.position.y.CompareTo(b.transform.position.y);
                return level == 0 ? Station(b).CompareTo(Station(a)) : level;
            });
            return result;
        }

        // 1 for a planned piece that is itself a crafting station.
        private static int Station(PlanPiece plan)
        {
            // A plan with no target counts as 0.
            var target = plan?.Target;
            return target != null && target.GetComponent<CraftingStation>() != null
                ? 1
                : 0;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        internal void Cancel()
        {
            // Set first so that OnDestroy does not log this stake as abandoned.
            _accountedFor = true;
            // Ghosts are gathered before the view is destroyed; after that Ghosts() returns
            // nothing.
            foreach (var ghost in Ghosts())
            {
                ghost.Remove();
            }
            if (Valid)
            {
                if (!_nview.IsOwner()) { _nview.ClaimOwnership(); }
                _nview.Destroy();
            }
        }

        // What the blueprint is short of, read off the ghosts themselves so
        // the line always matches what would actually be taken. A settler
        // should not have to go and look at the structure to find out what
        // it needs, or carry it around and remember.
        private string Needs()
        {
            // Read many times a second while hovered; the line is kept for
            // half a second rather than rebuilt on every frame.
            if (Time.time - _needAt < 0.5f && _needText != null)
            {
                return _needText;
            }
            _needAt = Time.time;

            // Both maps are keyed by the shared item name, so the same material across different
            // pieces adds up.
            var totals = new Dictionary<string, int>();
            var delivered = new Dictionary<string, int>();
            foreach (var ghost in Ghosts())
            {
                var piece = ghost.Target == null ? null : ghost.Target.GetComponent<Piece>();
                if (piece == null || piece.m_resources == null)
                {
                    continue;
                }
                foreach (var req in piece.m_resources)
                {
                    if (req == null || req.m_resItem == null || req.m_resItem.m_itemData == null || req.m_resItem.m_itemData.m_shared == null)
                    {
                        continue;
                    }

                    var needed = PlanPiece.Wanted(req);
                    if (needed <= 0)
                    {
                        continue;
                    }

                    var key = req.m_resItem.m_itemData.m_shared.m_name;
                    totals.TryGetValue(key, out var total);
                    totals[key] = total + needed;
                    delivered.TryGetValue(key, out var done);
                    // Capped per ghost at what that ghost wants, so surplus on one piece cannot
                    // hide a shortfall on another. Example: two ghosts each want 10 wood and hold
                    // 15 and 2. That counts as 10 + 2 and shows 12/20, owing 8.
                    delivered[key] = done + Mathf.Min(needed, ghost.Delivered(req));
                }
            }

            if (totals.Count == 0)
            {
                _needText = string.Empty;
                return _needText;
            }

            var owing = new List<KeyValuePair<string, int>>();
            foreach (var pair in totals)
            {
                delivered.TryGetValue(pair.Key, out var bought);
                if (bought < pair.Value)
                {
                    owing.Add(new KeyValuePair<string, int>(pair.Key, pair.Value - bought));
                }
            }
            if (owing.Count == 0)
            {
                _needText = string.Empty;
                return _needText;
            }

            // Largest amount still owed first.
            owing.Sort((first, second) => second.Value.CompareTo(first.Value));
            // The carried count is the local player's, whoever is reading the line.
            var inventory = Player.m_localPlayer?.GetInventory();
            var sb = new StringBuilder();
            sb.Append(NEWLINE).Append(Localization.instance.Localize("$inn_site_delivered"));
            // At most HoverMaterials lines are listed. With five owed materials, three are listed
            // and the remaining 2 go into the "more" line.
            var count = Mathf.Min(owing.Count, HoverMaterials);
            for (var i = 0; i < count; i++)
            {
                var line = owing[i];
                delivered.TryGetValue(line.Key, out var bought);
                var entry = Localization.instance.Localize(line.Key) + " " + bought + "/" + totals[line.Key];
                var carried = inventory != null ? inventory.CountItems(line.Key) : 0;
                if (carried > 0)
                {
                    entry += string.Format(Localization.instance.Localize("$inn_site_you_carry"), carried);
                }
                sb.Append(NEWLINE).Append("<color=#ff9d9d>" + entry + "</color>");
            }
            if (owing.Count > HoverMaterials)
            {
                sb.Append(NEWLINE).Append(string.Format(Localization.instance.Localize("$inn_site_more"), owing.Count - HoverMaterials));
            }
            _needText = sb.ToString();
            return _needText;
        }

        // Once no ghost is left the site is done: mark it so and take the
        // stake down.
        internal void FinishIfDone(Player player)
        {
            if (!Valid || Ghosts().Count > 0)
            {
                return;
            }
            // State is written before the view goes, and _accountedFor keeps OnDestroy from
            // logging.
            State = StateDone;
            _accountedFor = true;

            if (player != null)
            {
                player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$inn_site_finished"));
            }
            // The destroy is made as owner.
            if (!_nview.IsOwner()) { _nview.ClaimOwnership(); }
            _nview.Destroy();
        }

        // A plain summary to go with the status line: what is still missing,
        // totalled across the whole blueprint rather than per piece.
        internal string Owing()
        {
            var totals = new Dictionary<string, int>();
            foreach (var ghost in Ghosts())
            {
                var piece = ghost.Target == null ? null : ghost.Target.GetComponent<Piece>();
                if (piece == null || piece.m_resources == null)
                {
                    continue;
                }

                foreach (var req in piece.m_resources)
                {
                    // Shortfall per ghost, summed across the whole blueprint.
                    var missing = ghost.Outstanding(req);
                    if (req == null || req.m_resItem == null || req.m_resItem.m_itemData == null || req.m_resItem.m_itemData.m_shared == null || missing <= 0)
                    {
                        continue;
                    }

                    var key = req.m_resItem.m_itemData.m_shared.m_name;
                    totals.TryGetValue(key, out var existing);
                    totals[key] = existing + missing;
                }
            }

            if (totals.Count == 0)
            {
                return string.Empty;
            }

            var list = new List<KeyValuePair<string, int>>(totals);
            // Largest shortfall first. At most PanelMaterials are named and the rest are counted.
            list.Sort((first, second) => second.Value.CompareTo(first.Value));

            var sb = new StringBuilder(Localization.instance.Localize("$inn_site_needs"));
            var count = Mathf.Min(list.Count, PanelMaterials);
            for (var i = 0; i < count; i++)
            {
                sb.Append(i == 0 ? " " : " · ").Append(Localization.instance.Localize(list[i].Key)).Append(' ').Append(list[i].Value);
            }
            if (list.Count > PanelMaterials)
            {
                sb.Append(" · ").Append(string.Format(Localization.instance.Localize("$inn_site_more_short"), list.Count - PanelMaterials));
            }
            return sb.ToString();
        }
    }
}
