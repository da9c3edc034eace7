using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Blueprints;

/// <summary>
/// A stake is the raising point for one blueprint. Its name, state and blocked reason live on the
/// ZDO, so they are shared by every peer and outlast a reload, while the tap and hold timers are
/// local to this client only.
/// </summary>
internal sealed class SiteStake : MonoBehaviour, Hoverable, Interactable
{
    internal const int StateActive = 0;
    internal const int StateBlocked = 1;
    internal const int StateDone = 2;

    /// <summary>
    /// Every live stake registers here in Awake and leaves in OnDestroy. Find and other lookups
    /// walk this list instead of searching the scene.
    /// </summary>
    internal static readonly List<SiteStake> Instances = new();
    private static readonly string NEWLINE = "\n";

    private ZNetView _nview;
    /// <summary>
    /// Negative means unset. A stored Time.time is a float of zero or more, so a value of -1 can
    /// never be confused with a real timestamp.
    /// </summary>
    private float _tapAt = -1;
    private float _holdStart = -1;
    /// <summary>
    /// Seconds that Use must stay held before the plan is cancelled. It is longer than TapSettles,
    /// so a tap has always settled and been raised well before a hold could reach the cancel point.
    /// </summary>
    private const float HoldToCancel = 0.8f;
    private const float TapSettles = 0.3f;
    private Player _tapBy;
    private string _needText;
    private float _needAt = -1;
    /// <summary>
    /// Set once the stake has been finished or cancelled. After that Update does nothing more, and
    /// OnDestroy does not report the stake as lost.
    /// </summary>
    private bool _accountedFor;

    internal bool Valid => _nview != null && _nview.IsValid();

    internal ZDOID Id => Valid ? _nview.GetZDO().m_uid : ZDOID.None;

    internal string BlueprintName => Valid ? _nview.GetZDO().GetString("inn_site_bp", "") : "";

    internal string Reason
    {
        get => Valid ? _nview.GetZDO().GetString("inn_site_reason", "") : "";
        set
        {
            // A write that would change nothing returns early, so the stake does not claim
            // ownership or dirty the ZDO for no reason. A null value is stored as an empty string.
            if (!Valid || Reason == (value ?? string.Empty))
            {
                return;
            }

            // Only the owner's writes to a ZDO are kept, so this peer claims ownership before it
            // writes.
            if (!_nview.IsOwner())
            {
                _nview.ClaimOwnership();
            }

            _nview.GetZDO().Set("inn_site_reason", value ?? string.Empty);
        }
    }

    internal int State
    {
        // An invalid view reads as 0, which is StateActive, the same value the ZDO default gives.
        get => Valid ? _nview.GetZDO().GetInt("inn_site_state", StateActive) : 0;
        set
        {
            // As with Reason, setting the value it already has does nothing, so the stake takes no
            // ownership.
            if (!Valid || State == value)
            {
                return;
            }

            if (!_nview.IsOwner())
            {
                _nview.ClaimOwnership();
            }

            _nview.GetZDO().Set("inn_site_state", value);
        }
    }

    private void Awake()
    {
        Instances.Add(this);
        _nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (!Valid || _accountedFor)
        {
            return;
        }

        // Pressing Use sets a tap going; it is raised once the tap has
        // settled, so a held Use still reads as a hold.
        if (_tapAt > 0 && Time.time - _tapAt >= TapSettles)
        {
            // The tapper is copied and the tap is cleared before Raise runs, so the same tap
            // cannot fire twice even if Raise throws or destroys the stake.
            Player tapper = _tapBy;
            _tapAt = -1;
            _tapBy = null;
            Raise(tapper);
            // Raise can finish the plan and destroy this stake. In that case nothing after this
            // point may touch it.
            if (!Valid || _accountedFor)
            {
                return;
            }
        }

        // When a piece is destroyed rather than built or cancelled, the rest
        // of the plan comes down rather than stranding ghosts in the world.
        if (PlanPiece.Broken.Count == 0 || !PlanPiece.Broken.Remove(Id))
        {
            return;
        }

        // Ghosts() is counted before Cancel removes them, so the log shows how many pieces came
        // down.
        Diagnostics.Log("Innangard[site]: a piece of '" + BlueprintName +
                        "' was destroyed rather than built " +
                        $"or cancelled; the rest of the plan ({Ghosts().Count} piece(s)) comes down with it");
        Cancel();
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$inn_site_broken"));
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
        // A stake that goes without being finished or cancelled is logged
        // with the pieces it still had planned.
        if (_accountedFor)
        {
            return;
        }

        Diagnostics.Log($"Innangard[site]: a stake went without being finished or cancelled at {transform.position} ({Ghosts().Count} piece(s) still planned)");
    }

    internal static SiteStake Find(ZDOID id)
    {
        // ZDOID.None is the Id of any invalid stake, so matching it would return an arbitrary dead
        // stake instead of none.
        if (id == ZDOID.None)
        {
            return null;
        }

        for (int i = 0; i < Instances.Count; i++)
        {
            // Unity's overloaded != also catches stakes that have been destroyed but are still in
            // the list.
            if (Instances[i] != null && Instances[i].Valid && Instances[i].Id == id)
            {
                return Instances[i];
            }
        }

        return null;
    }

    // The pieces still owed to this stake, found by the id it sponsors them under rather
    // than by holding a list, so they survive a save and a reload with the plan.
    internal List<PlanPiece> Ghosts()
    {
        List<PlanPiece> list = new();
        ZDOID id = Id;
        if (id == ZDOID.None)
        {
            return list;
        }

        for (int i = 0; i < PlanPiece.Instances.Count; i++)
        {
            PlanPiece piece = PlanPiece.Instances[i];
            if (piece != null && piece.Valid && piece.SiteId == id)
            {
                list.Add(piece);
            }
        }

        return list;
    }

    public string GetHoverName() => Localization.instance.Localize("$inn_site_name");
    public float GetHoverOffset() => 0;

    public string GetHoverText()
    {
        List<PlanPiece> ghosts = Ghosts();
        string text = Localization.instance.Localize("$inn_site_name") + NEWLINE + Localization.instance.Localize(BlueprintName);
        // The localized "$inn_site_remaining" text takes the ghost count as its {0} argument.
        text += "\n" + string.Format(Localization.instance.Localize("$inn_site_remaining"), ghosts.Count);
        if (State == StateBlocked)
        {
            text += "\n" + Localization.instance.Localize("$inn_site_blocked");
        }

        // What each resource has paid into the plan, against what the
        // pieces take between them.
        text += Needs();
        text += "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] $inn_site_raise");
        return text + "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] $inn_site_cancel");
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        // Holding Use cancels the plan, whatever state it is in.
        if (hold)
        {
            _tapAt = -1;
            _tapBy = null;
            // The start time is recorded only on the first held frame. Later frames measure from
            // it until HoldToCancel has passed.
            if (_holdStart < 0)
            {
                _holdStart = Time.time;
            }

            // Returning false for a short hold keeps it from counting as a completed interaction.
            if (Time.time - _holdStart < HoldToCancel)
            {
                return false;
            }

            // The hold timer is reset, so another hold must run the full time again before it can
            // cancel anything.
            _holdStart = -1;
            Cancel();
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$inn_site_cancelled"));
            }

            return true;
        }

        // A tap waits a moment rather than building here and now, so a held
        // Use still reads as a hold.
        _holdStart = -1;
        _tapAt = Time.time;
        _tapBy = player;
        return true;
    }

    // Completes as much of the plan as the player's inventory allows. Pieces
    // that cannot be built are passed over rather than waited on, and the
    // rest stays as ghosts.
    internal bool Raise(Player player)
    {
        if (player == null)
        {
            return false;
        }

        // Lower rungs come first and a later pass takes whatever they have set
        // within reach, so a stepped plan sets the lot with one raise.
        int built = 0;
        // At most 16 passes, and it stops early on the first pass that builds nothing. For
        // example, three stacked rungs that each need the one below would take three building
        // passes plus one empty pass.
        for (int pass = 0; pass < 16; pass++)
        {
            int before = built;
            foreach (PlanPiece ghost in InOrder())
            {
                // TryBuild takes materials from the inventory of the player who tapped, and is
                // credited to that player's id.
                if (ghost != null && ghost.Valid && ghost.TryBuild(player.GetInventory(), player.GetPlayerID()) == PlanPiece.Outcome.Done)
                {
                    built++;
                }
            }

            if (built == before)
            {
                break;
            }
        }

        Report(player, built);
        return built > 0;
    }

    private void Report(Player player, int built)
    {
        int left = Ghosts().Count;
        // Anything raised is reported even if it left ghosts behind, because
        // part of the plan going up is progress that needs saying.
        if (built > 0)
        {
            player.Message(MessageHud.MessageType.Center, string.Format(Localization.instance.Localize("$inn_site_raised"), built, left));
            FinishIfDone(player);
            return;
        }

        bool needsStation = false;
        bool needsGround = false;
        foreach (PlanPiece ghost in InOrder())
        {
            if (ghost == null || !ghost.Valid)
            {
                continue;
            }

            PlanPiece.Outcome outcome = ghost.Would(player.GetInventory());
            if (outcome == PlanPiece.Outcome.Short)
            {
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$inn_site_short"));
                return;
            }

            needsStation |= outcome == PlanPiece.Outcome.NoStation;
            needsGround |= outcome == PlanPiece.Outcome.Airborne;
        }

        // Missing stations outrank missing ground. With neither found, the message falls back to
        // the generic blocked text.
        player.Message(MessageHud.MessageType.Center, Localization.instance.Localize(needsStation ? "$inn_site_no_station" :
            needsGround ? "$inn_site_airborne" : "$inn_site_blocked"));
    }

    // Lowest first, and at the same height crafting stations ahead of other
    // pieces. Ghosts may spawn in any order, so the order they are tried in is
    // ours to set, not theirs.
    private List<PlanPiece> InOrder()
    {
        List<PlanPiece> ghosts = Ghosts();
        ghosts.Sort((a, b) =>
        {
            int height = a.transform.position.y.CompareTo(b.transform.position.y);
            // b is compared with a, so stations (1) sort ahead of other pieces (0) at equal
            // height.
            return height != 0 ? height : Station(b).CompareTo(Station(a));
        });
        return ghosts;
    }

    private static int Station(PlanPiece plan)
    {
        return plan?.Target != null && plan.Target.GetComponent<CraftingStation>() != null ? 1 : 0;
    }

    // The stake takes no items; it is only ever used, to raise the plan and
    // to call it off.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    internal void Cancel()
    {
        // This is set before the ghosts are removed and the stake is destroyed, so OnDestroy, and
        // any Update that runs in between, treats the stake as already accounted for.
        _accountedFor = true;
        foreach (PlanPiece ghost in Ghosts())
        {
            ghost.Remove();
        }

        if (Valid)
        {
            if (!_nview.IsOwner())
            {
                _nview.ClaimOwnership();
            }

            _nview.Destroy();
        }
    }

    // What each resource has paid into the ghosts against what they take,
    // summed across them in the order they were first asked for. Cached for
    // half a second, because the cursor asks for it every frame.
    private string Needs()
    {
        // _needAt begins at -1, so the first call always builds the text.
        if (Time.time - _needAt < 0.5f && _needText != null)
        {
            return _needText;
        }

        _needAt = Time.time;
        Dictionary<string, int> total = new();
        Dictionary<string, int> delivered = new();
        foreach (PlanPiece ghost in Ghosts())
        {
            Piece piece = ghost.Target?.GetComponent<Piece>();
            if (piece?.m_resources == null)
            {
                continue;
            }

            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                // A requirement that is malformed or asks for nothing is left out, so it is
                // neither shown nor counted toward a total.
                if (requirement?.m_resItem?.m_itemData?.m_shared == null || PlanPiece.Wanted(requirement) <= 0)
                {
                    continue;
                }

                string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                total.TryGetValue(name, out int wanted);
                total[name] = wanted + PlanPiece.Wanted(requirement);
                delivered.TryGetValue(name, out int paid);
                // Each ghost's delivery is capped at what it asks for, so an overpaid piece cannot
                // hide another piece's shortfall. For example, 5/3 plus 0/3 counts as 3/6, not
                // 5/6.
                delivered[name] = paid + Mathf.Min(PlanPiece.Wanted(requirement), ghost.Delivered(requirement));
            }
        }

        if (total.Count == 0)
        {
            _needText = string.Empty;
            return _needText;
        }

        System.Text.StringBuilder text = new();
        text.Append(NEWLINE).Append(Localization.instance.Localize("$inn_site_delivered"));
        foreach (KeyValuePair<string, int> entry in total)
        {
            delivered.TryGetValue(entry.Key, out int paid);
            string pair = Localization.instance.Localize(entry.Key) + " " + paid + "/" + entry.Value;
            // A resource that is still short is shown in red.
            text.Append(NEWLINE).Append(paid >= entry.Value ? pair : "<color=#ff9d9d>" + pair + "</color>");
        }

        _needText = text.ToString();
        return _needText;
    }

    internal void FinishIfDone(Player player)
    {
        // Only a valid stake with no ghosts left counts as finished. An empty plan is finished on
        // the first call.
        if (!Valid || Ghosts().Count > 0)
        {
            return;
        }

        // State is written before the stake is destroyed. _accountedFor keeps OnDestroy from
        // reporting the stake as lost.
        State = StateDone;
        _accountedFor = true;
        if (player != null)
        {
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$inn_site_finished"));
        }

        if (!_nview.IsOwner())
        {
            _nview.ClaimOwnership();
        }

        _nview.Destroy();
    }

    // What the plan still owes each resource, for the message it gives when
    // there is nothing to raise it with.
    internal string Owing()
    {
        Dictionary<string, int> counts = new();
        foreach (PlanPiece ghost in Ghosts())
        {
            Piece piece = ghost.Target?.GetComponent<Piece>();
            if (piece?.m_resources == null)
            {
                continue;
            }

            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                // Outstanding is called before the null checks below, so it receives requirements
                // that are malformed as well.
                int left = ghost.Outstanding(requirement);
                if (requirement?.m_resItem?.m_itemData?.m_shared != null && left > 0)
                {
                    string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                    counts.TryGetValue(name, out int so_far);
                    counts[name] = so_far + left;
                }
            }
        }

        // An empty string means nothing is owed, and callers can test for that.
        if (counts.Count == 0)
        {
            return string.Empty;
        }

        System.Text.StringBuilder parts = new(Localization.instance.Localize("$inn_site_needs"));
        foreach (KeyValuePair<string, int> entry in counts)
        {
            parts.Append("  ").Append(Localization.instance.Localize(entry.Key)).Append(' ').Append(entry.Value);
        }

        return parts.ToString();
    }
}
