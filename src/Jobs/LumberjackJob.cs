using System;
using System.Collections.Generic;


using Jotunn.Managers;

using UnityEngine;


namespace Innangard.Jobs;

/// <summary>
/// Felling timber.
///
/// A swing is launched once the settler is free to attack and judged on a
/// later beat, once the hit has had time to land.  A swing that did no damage
/// is followed by <c>ApplyManualChop</c> directly.
/// </summary>
internal sealed class LumberjackJob : ISettlerJob
{
    public SettlerRole Role => SettlerRole.Lumberjack;

    /// <summary>After this many swings that take NO damage, the target's tier
    /// is worse than the axe's (or something else is wrong).  It is blacklisted
    /// so the settler says so instead of staring at it.</summary>
    private const int SwingsBeforeGivingUp = 3;

    /// <summary>A logger working a clearing means the whole clearing is theirs:
    /// the wood lying about within this radius of a felled tree.</summary>
    private const float HarvestSiteRadius = 8f;

    /// <summary>How long a harvest site is remembered.</summary>
    private const float HarvestSiteLifetime = 180f;

    /// <summary>How many harvest sites are remembered at once.</summary>
    private const int MostHarvestSites = 4;

    /// <summary>
    /// Sites are kept per settler: each mark covers 8 units around a felled tree, lasts 180 s, and
    /// at most 4 are held at once.
    /// </summary>
    private readonly HarvestSites _sites
        = new(HarvestSiteRadius, HarvestSiteLifetime, MostHarvestSites);

    /// <summary>A swing is only useful within this distance.  We stop walking
    /// from HERE, not from the trunk's centre.</summary>
    private const float SwingRange = 3.5f;

    /// <summary>We re-anchor our approach only when the target has really
    /// moved, not every time its collider bends.</summary>
    private const float TargetDriftAllowed = 0.5f;

    /// <summary>A log within this distance is picked up directly rather than walked to.</summary>
    private const float PickupReach = 2.5f;

    /// <summary>How close the settler must stand to a workbench or forge to repair there.</summary>
    private const float StationReach = 2.5f;

    /// <summary>How long the repair takes once the settler stands at the station.</summary>
    private const float RepairDwell = 2.5f;

    /// <summary>How long a station found out of reach is left alone.</summary>
    private const float StationRetryAfter = 3f;

    private ChopTarget         _tree;
    private ItemDrop           _loose;

    /// <summary>Where the tree we are chopping stood when we last saw it.</summary>
    private Vector3?           _treeLastSeenAt;

    /// <summary>A swing that has been LAUNCHED but not yet judged: the target's health
    /// is read on the first beat we are free again, once the hit has actually landed.</summary>
    private bool               _swingInFlight;
    /// <summary>
    /// Health read just before the swing; a later reading lower by more than 0.01 counts as a hit.
    /// </summary>
    private float              _healthAtSwing;

    /// <summary>Swings in a row that changed nothing.</summary>
    private int                _swingsWithoutEffect;

    /// <summary>Where we walk to while approaching a tree: held still while the
    /// tree stays where it is, so the settler does not chase a moving aim.</summary>
    private Vector3?           _frozenApproach;
    /// <summary>
    /// The tree's centre when _frozenApproach was set; drift is measured from here, not from the
    /// previous beat.
    /// </summary>
    private Vector3            _frozenAgainst;

    /// <summary>When the current repair finishes, or <c>0</c> (not started).</summary>
    private float              _repairDoneAt;

    /// <summary>After a repair finds no reachable workbench/forge: stop re-hunting
    /// for one every beat.</summary>
    private float              _repairPausedUntil;

    private const string WoodName = "$item_wood";

    /// <summary>A tree this settler felled, remembered so a sapling can go back where it stood.</summary>
    /// <param name="Where">Its foot: where the sapling goes back in.</param>
    /// <param name="Kind">Which tree it is.</param>
    /// <param name="At">Game time the tree went down.</param>
    private readonly struct Felled
    {
        internal readonly Vector3                                    Where;
        internal readonly TreeKind                                   Kind;
        internal readonly float                                      At;

        internal Felled(Vector3 where, TreeKind kind, float at)
        {
            Where = where;
            Kind  = kind;
            At    = at;
        }
    }

    /// <summary>Trees this settler felled, less the ones already replanted, newest last.</summary>
    private readonly System.Collections.Generic.List<Felled> _toReplant = new();

    /// <summary>How many felled trees are remembered for replanting.</summary>
    private const int MostRemembered = 12;

    /// <summary>The one it is walking to with its sapling, and where.</summary>
    private Felled?                                          _replanting;
    /// <summary>
    /// Set together with _replanting and read only while it is set.
    /// </summary>
    private Vector3?                                         _replantSpot;
    /// <summary>
    /// Start of the replanting trip; ReplantGiveUp counts from here.
    /// </summary>
    private float                                            _replantSince;

    /// <summary>After this long without reaching the spot, a replanting trip is over.</summary>
    private const float ReplantGiveUp = 60f;

    /// <summary>How long after the tree went down a sapling may be set in its place.</summary>
    private const float ReplantAfter = 20f;

    /// <inheritdoc />
    public void Enter(SettlerController s)
    {
        // The replant memory and any trip under way are not cleared here or in Exit, so they carry
        // across leaving and re-entering the job.
        DropEverything();
        _sites.Clear();
        _sowing.Reset();
    }

    /// <inheritdoc />
    public void Exit(SettlerController s)
    {
        DropEverything();
        _sites.Clear();
        _sowing.Forget();
        s.Seats.StopWaitingSit();
    }

    /// <summary>
    /// Only the target state is reset here; the frozen approach and the repair timers keep their
    /// values.
    /// </summary>
    private void DropEverything()
    {
        _tree = null;
        _loose = null;
        _treeLastSeenAt = null;
        _swingInFlight = false;
        _swingsWithoutEffect = 0;
    }

    /// <inheritdoc />
    public void Tick(SettlerController s)
    {
        // While the settler is set to plant seeds, nothing is felled: the
        // settler sows instead and the axe sits idle.
        if (s.LumberjackMode == LumberjackWorkMode.PlantSeeds)
        {
            _tree = null;
            _loose = null;
            // A swing left in flight would otherwise be judged against a stale health reading once
            // felling resumes.
            _swingInFlight = false;
            _sowing.Tick(s, Rest);
            return;
        }

        // Called on every felling beat, so sowing state never outlives a switch out of PlantSeeds
        // mode.
        _sowing.Forget();

        // Sharpest AXE the pack holds, not the first item that says it chops.
        ItemDrop.ItemData axe = s.FindAxe();
        if (axe == null)
        {
            _tree = null;
            _loose = null;
            // Nothing to chop with -- but a tool that is merely worn out can be
            // handed in or mended.  Only with nothing broken, or no way to mend
            // it, do they rest.
            if (!s.HasBrokenTool() || (!s.HandInBrokenGear() && !MendTools(s))) { Rest(s, "$inn_doing_need_axe"); }
            return;
        }
        s.EquipTool(axe);

        // Keep the sites in step before anything reads them.
        _sites.ForgetStale();

        // Wood lying about the settlement gets fetched first.
        s.CollectNearbyWood();

        // Wood from this settler's own harvest sites.
        if (_sites.Count > 0)
        {
            // Skipped while no site is held, since CameFromMyFelling could match nothing.
            s.CollectNearbyWhere(CameFromMyFelling);
        }

        // A full pack is the only thing that interrupts the tree-felling job.
        if (s.ShouldHaulNow())
        {
            // The log chosen before the haul may be gone or far away afterwards, so it is picked
            // again.
            _loose = null;
            if (!s.HaulToStorage())
            {
                Rest(s, "$inn_doing_carrying_all_it_can");
            }
            return;
        }

        // No order for TIMBER: stop before the axe swings, otherwise the axe
        // outruns the order.
        if (s.WantedWoods().Count == 0)
        {
            _loose = null;
            // Letting go first records a tree that came down, so it becomes a harvest site and a
            // replant entry even when the order ran out.
            LetGoOfTree(s);

            // Set a sapling where a tree was felled.
            if (Replant(s)) { return; }

            // Holding logs: still take them to the store, and loiter only when the
            // store is closed or there is nothing left to carry (Rest).
            if (s.DepositableCount() > 0 && s.HaulToStorage())
            {
                return;
            }

            // Passing the wood item name lets the idle status refer to wood specifically.
            s.IdleForStores(WoodName, status => Rest(s, status));
            return;
        }

        // A log where we are standing gets picked up before anything else.
        if (GatherLoose(s))
        {
            return;
        }

        // The tree is gone or out of bounds: let it go, replant if due, then
        // look for the next one.
        if (!HoldingUsableTree(s))
        {
            // Order matters: LetGoOfTree adds the felled tree to the replant list, Replant may
            // start a trip and end the beat, and only then is a new tree sought.
            LetGoOfTree(s);
            if (Replant(s)) { return; }
            FindTree(s, axe);
        }

        if (_tree == null)
        {
            // With no tree, carried wood is taken home first; rest only when the pack is empty or
            // the haul is refused.
            if (s.DepositableCount() <= 0
                || !s.HaulToStorage("$inn_status_haul_no_tree"))
            {
                Rest(s, s.ChopBlockStatusKey());
            }
            return;
        }
        Chop(s, axe);
    }

    /// <summary>
    /// A tree has just come down under the axe at <paramref name="where"/>: remember the sapling
    /// that grows into it.  The match is on the sapling's GROWN FORMS rather than its own name,
    /// because a grown tree is a different prefab from the sapling it came from.
    /// </summary>
    private void NoteFelled(ChopTarget tree, Vector3 where)
    {
        // Only a standing tree gets a sapling back; logs and stumps are never noted.
        if (tree == null || !tree.IsStandingTree || InnConfig.LumberjackReplant == null
            || !InnConfig.LumberjackReplant.Value)
        {
            return;
        }

        // Exact prefab match first; the species fallback below runs only when this finds nothing.
        TreeKind kind = null;
        foreach (TreeKind k in TreeCatalog.All())
        {
            if (k.GrownForms.Contains(tree.TreeName)) { kind = k; break; }
        }

        // Or by its SPECIES prefix, when the exact prefab is not one the
        // catalogue lists.
        if (kind == null)
        {
            string wanted = Species(tree.TreeName);
            foreach (TreeKind k in TreeCatalog.All())
            {
                foreach (string form in k.GrownForms)
                {
                    // The 3-letter minimum stops a short or empty prefix from matching unrelated
                    // trees; an empty name gives "" and never matches.
                    if (wanted.Length >= 3 && Species(form) == wanted) { kind = k; break; }
                }
                if (kind != null) { break; }
            }
        }

        if (kind == null)
        {
            Diagnostics.Log($"Innangard[lumber]: no sapling grows into {tree.TreeName}; not replanting it");
            return;
        }

        // Full at 12: the oldest entry is dropped, so the 13th felled tree evicts the first.
        if (_toReplant.Count >= MostRemembered) { _toReplant.RemoveAt(0); }
        _toReplant.Add(new Felled(where, kind, Time.time));
    }

    /// <summary>
    /// The leading letters of a tree prefab's NAME, lower-cased: <c>Beech_medium</c> and
    /// <c>beech_small3</c> both say "beech".
    /// </summary>
    private static string Species(string prefab)
    {
        if (string.IsNullOrEmpty(prefab)) { return string.Empty; }
        int end = 0;
        // Stops at the first non-letter: "Beech_medium" gives "beech", "Pine2" gives "pine".
        while (end < prefab.Length && char.IsLetter(prefab[end])) { end++; }
        return prefab.Substring(0, end).ToLowerInvariant();
    }

    /// <summary>
    /// Set a sapling where a tree stood: <c>true</c> while the settler is walking
    /// to one and when it plants it.
    /// </summary>
    private bool Replant(SettlerController s)
    {
        // With replanting off globally or for this settler, the memory is wiped so stale entries
        // never fire when it is switched back on.
        if (InnConfig.LumberjackReplant == null || !InnConfig.LumberjackReplant.Value
            || !s.FlagEnabled(SettlerFlags.Replant))
        {
            _toReplant.Clear();
            _replanting = null;
            return false;
        }

        if (_replanting == null)
        {
            // One that has been down a while.
            int ready = _toReplant.FindIndex(
                felled => Time.time - felled.At >= ReplantAfter);
            if (ready < 0) { return false; }
            Felled felled = _toReplant[ready];
            // The entry is removed before the spot is checked, so a tree with no room is never
            // tried again.
            _toReplant.RemoveAt(ready);
            Vector3? spot = TreeCatalog.FindPlantPoint(felled.Where, felled.Kind);

            // Too close to the frithstone: no tree is planted there.
            float clearance = InnConfig.LumberjackFrithstoneClearance != null
                ? InnConfig.LumberjackFrithstoneClearance.Value : 15f;
            if (spot == null || Utils.DistanceXZ(spot.Value, s.HomePosition) < clearance)
            {
                Diagnostics.Log($"Innangard[lumber]: no room to replant "
                    + $"{felled.Kind.SaplingPrefabName} at {felled.Where.x:0},{felled.Where.z:0}");
                return false;
            }
            _replanting   = felled;
            _replantSpot  = spot;
            _replantSince = Time.time;
        }

        Vector3 target = _replantSpot.Value;
        // After 60 s without arriving the trip ends, and that tree is not retried because its
        // entry is already gone.
        if (Time.time - _replantSince > ReplantGiveUp)
        {
            Diagnostics.Log($"Innangard[lumber]: gave up replanting at {target.x:0},{target.z:0} "
                + "- could not get there");
            _replanting = null;
            return false;
        }

        // Walks until within 1.7 units, aiming to arrive at 1.1, and runs only when more than 8
        // units away.
        if (s.DistanceTo(target) > 1.5f + 0.2f)
        {
            s.GoTo(target, 1.1f, run: s.DistanceTo(target) > 8f,
                kind: SettlerWork.TargetKind.FelledTimber);
            if (s.Ai.PathBlocked)
            {
                Diagnostics.Log($"Innangard[lumber]: replant spot at {target.x:0},{target.z:0} out of reach");
                _replanting = null;
                return false;
            }
            s.SetStatus("$inn_doing_lumber_replant");
            return true;
        }

        s.Hold();

        TreeKind kind     = _replanting.Value.Kind;
        // Cleared before planting, so a refused planting is not attempted again.
        _replanting       = null;

        if (TreeCatalog.Create(kind, target, s.SettlementOwnerId))
        {
            // A seed carried for this tree is used up by the planting.
            bool seeded = s.InventoryItemCount(kind.SeedName) > 0;
            if (seeded)
            {
                s.ConsumeInventoryItem(kind.SeedName);
            }

            s.PlayInteractionGesture();
            Diagnostics.Log("Innangard[lumber]: " + s.PanelName + " replanted " + kind.SaplingPrefabName
                + " where it felled a tree"
                + (seeded ? " (used a " + kind.SeedName + ")" : " (no seed carried)"));
        }
        else
        {
            Diagnostics.Log($"Innangard[lumber]: the ground refused a {kind.SaplingPrefabName} "
                + $"at {target.x:0},{target.z:0}");
        }

        // True even when the ground refused, so this beat is spent here rather than on felling.
        s.SetStatus("$inn_doing_lumber_replant");
        return true;
    }

    // ----- helpers -------------------------------------------------------

    /// <summary>Nothing to do right now: pass the time with the given status.</summary>
    private static void Rest(SettlerController s, string status)
    {
        s.Leisure.PassTheTime(status);
    }

    /// <summary>
    /// The tree we are already chopping is still there, still valid, still
    /// inside the work area -- keep going on the same one instead of
    /// grabbing a different tree.
    /// </summary>
    private bool HoldingUsableTree(SettlerController s)
    {
        // The 12-unit allowance lets a tree near the work-area edge be finished.
        return _tree != null
            && _tree.IsValid()
            && s.IsInWorkArea(_tree.Center, 12f);
    }

    /// <summary>
    /// Drops the current tree.  A tree that has come down marks a harvest site
    /// where it was last seen and is remembered for replanting.
    /// </summary>
    private void LetGoOfTree(SettlerController s)
    {
        if (_tree == null)
        {
            return;
        }

        // Only a tree that has gone invalid marks a site; a tree dropped while still standing,
        // because the order ended, is neither a site nor a replant entry.
        if (!_tree.IsValid() && _treeLastSeenAt != null)
        {
            _sites.Mark(_treeLastSeenAt.Value);
            s.Cues.Line(SettlerRole.Lumberjack, "a tree down");

            if (s.FlagEnabled(SettlerFlags.Replant))
            {
                NoteFelled(_tree, _treeLastSeenAt.Value);
            }
        }
        _tree = null;
        _treeLastSeenAt = null;
        // Forced rescans let the drops from the fall and the next tree be found on the next beat.
        s.ForceDropScan();
        s.ForceChopScan();
    }

    private void FindTree(SettlerController s, ItemDrop.ItemData axe)
    {
        if (s.TryFindChopTarget(axe, out _tree))
        {
            _swingInFlight = false;
            _swingsWithoutEffect = 0;
            // Seeds the last-seen position at once, so a tree that falls before Chop runs still
            // leaves a site.
            _treeLastSeenAt = _tree?.Center;
            s.Seats.StopWaitingSit();
            s.Hold();
        }
        else
        {
            _tree = null;
        }
    }

    private void Chop(SettlerController s, ItemDrop.ItemData axe)
    {
        // Refreshed every chop beat; once the tree disappears this is where its site and sapling
        // go.
        _treeLastSeenAt = _tree.Center;
        // Range is measured to the nearest point of the trunk, not to its centre.
        Vector3 aim = _tree.ClosestPoint(s.Position);

        float dist   = s.DistanceTo(aim);
        bool  inRange = dist <= SwingRange;

        // Arrival at 2.3 is inside SwingRange (3.5), so the settler stops already in range; it
        // runs only while out of range.
        s.GoTo(SteadyApproach(inRange, aim), stopDistance: 2.3f, run: !inRange,
            kind: SettlerWork.TargetKind.FelledTimber);

        if (!inRange)
        {
            // A blocked path blacklists the tree, so the next scan does not choose it again.
            if (s.Ai.PathBlocked)
            {
                Vector3 at = _tree.Center;
                Diagnostics.Log(
                    $"Innangard[lumber]: unreachable target at {at.x:0},{at.y:0},{at.z:0} "
                    + $"(dist={dist:0.0}, {s.Ai.PathBlockedWhy}), "
                    + "blacklisting");
                GiveUpOnTree(s);
                s.SetStatus("$inn_doing_no_tree");
            }
            else
            {
                s.SetStatus("$inn_doing_move_tree");
            }
            return;
        }

        if (s.CanSwing() && !s.Char.InAttack())
        {
            // Judge the swing LAUNCHED earlier now that it has had time to land --
            // never BEFORE it lands, which reads as a miss and swings again.
            if (_swingInFlight && !SwingLanded(s, axe, aim))
            {
                return;
            }

            _healthAtSwing    = _tree.ReadHealth();
            s.FaceAndSwing(aim, true);
            // Durability is spent on every launched swing, whether or not it lands.
            s.SpendDurability(axe);
            _swingInFlight = true;
            Diagnostics.Log(
                $"Innangard[lumber]: chop {(_tree.IsLog ? "LOG" : _tree.IsStump ? "STUMP" : "tree")} "
                + $"dist={dist:0.0} hp={_healthAtSwing:0.0}");
        }

        s.SetStatus("$inn_doing_chopping");
    }

    /// <summary>
    /// Reads out the swing launched earlier, once it has had time to land.
    /// <c>false</c> when there is nothing worth swinging at this beat --
    /// the caller swings no further.
    /// </summary>
    private bool SwingLanded(SettlerController s, ItemDrop.ItemData axe, Vector3 aim)
    {
        // The axe broke on that swing.
        if (axe != null && axe.m_shared.m_useDurability && axe.m_durability <= 0f)
        {
            _swingInFlight = false;
            return false;
        }

        float health = _tree.ReadHealth();
        // The 0.01 margin ignores rounding: 100 to 99.995 counts as no damage.
        if (health < _healthAtSwing - 0.01f)
        {
            _swingsWithoutEffect = 0;   // this one landed
            _swingInFlight = false;
            return true;
        }

        // No damage: apply the hit directly.
        s.ApplyManualChop(_tree, axe, aim);

        // The manual hit brought the target down.
        if (!_tree.IsValid())
        {
            _swingInFlight = false;
            return false;
        }

        // Compared against the reading after the swing, so only the manual hit's own damage
        // counts.
        if (_tree.ReadHealth() < health - 0.01f)
        {
            _swingsWithoutEffect = 0;   // the manual hit landed
        }
        else if (++_swingsWithoutEffect >= SwingsBeforeGivingUp)
        {
            Diagnostics.Log("Innangard[lumber]: target takes no damage "
                + "(tier/protection), blacklisting");
            GiveUpOnTree(s);
            s.SetStatus("$inn_doing_need_better_axe");
            return false;
        }

        _swingInFlight = false;
        return true;
    }

    /// <summary>
    /// The point the settler walks to while approaching the tree: in range it is
    /// the aim itself; out of range the first aim is held until the tree's centre
    /// drifts by more than <see cref="TargetDriftAllowed"/>.
    /// </summary>
    private Vector3 SteadyApproach(bool inRange, Vector3 aim)
    {
        if (inRange)
        {
            _frozenApproach = null;
            return aim;
        }

        // A tree whose centre moves 0.4 keeps the old aim; a move of 0.6 renews it.
        if (_frozenApproach == null || Vector3.Distance(_frozenAgainst, _tree.Center) > TargetDriftAllowed)
        {
            _frozenApproach  = aim;
            _frozenAgainst   = _tree.Center;
        }
        return _frozenApproach.Value;
    }

    private void GiveUpOnTree(SettlerController s)
    {
        // Blacklisted before _tree is cleared, because the blacklist needs the target.
        s.BlacklistTarget(_tree);
        _tree = null;
        _treeLastSeenAt = null;
        _frozenApproach = null;
        _swingInFlight = false;
        _swingsWithoutEffect = 0;
    }

    /// <summary>
    /// A log within reach gets picked up straight away; otherwise we walk to
    /// the nearest wood drop from our own harvest sites that is still there.
    /// </summary>
    private bool GatherLoose(SettlerController s)
    {
        // A drop that is gone is replaced by the next nearest one.
        if (_loose == null || _loose.m_nview == null
            || !_loose.m_nview.IsValid())
        {
            _loose = s.FindNearestWoodDrop(CameFromMyFelling);
            if (_loose != null)
            {
                s.Seats.StopWaitingSit();
                s.Hold();
            }
        }

        if (_loose == null)
        {
            return false;
        }

        // A log can lie above or below the settler, so the pickup gauge is
        // the 3-D distance.
        Vector3 at = _loose.transform.position;
        if (s.DistanceTo3D(at) <= PickupReach)
        {
            s.Hold();
            // A refused pickup blacklists the drop.
            if (!s.TryPickup(_loose))
            {
                Diagnostics.Log("Innangard[lumber]: pickup failed, blacklisting drop");
                s.BlacklistDrop(_loose);
            }
            // Whatever the answer was, this drop is settled NOW, so the next
            // one can be found straight away.
            _loose = null;
            s.ForceDropScan();
            return true;
        }

        // Standing beneath it on the flat, yet more than 2.5 away in 3-D, means the log lies above
        // or below reach; waiting would never bring it closer.
        if (s.ArrivedOnTheFlat(at, 1.2f))
        {
            // Arrived beneath it but still out of reach: skip it.
            Diagnostics.Log("Innangard[lumber]: wood drop out of reach from the ground, skipping");
            s.BlacklistDrop(_loose);
            _loose = null;
            return false;
        }

        // Runs only when more than 8 units away.
        s.GoTo(at, stopDistance: 1.2f, run: s.DistanceTo(at) > 8f,
            kind: SettlerWork.TargetKind.Drop);
        if (s.Ai.PathBlocked)
        {
            Diagnostics.Log($"Innangard[lumber]: wood drop at {at.x:0},{at.y:0},{at.z:0} "
                + $"unreachable ({s.Ai.PathBlockedWhy}), skipping");
            s.BlacklistDrop(_loose);
            _loose = null;
            return false;
        }

        s.SetStatus("$inn_doing_gathering_timber");
        return true;
    }

    /// <summary>
    /// A broken implement is worth more than an empty hand: with a workbench or
    /// forge in reach the settler goes there and repairs its tools.
    /// <c>false</c> when there is no reachable station.
    /// </summary>
    private bool MendTools(SettlerController s)
    {
        // For 3 s after a station proved out of reach, mending reports false without searching.
        if (Time.time < _repairPausedUntil) { return false; }
        CraftingStation station = s.FindNearestCraftingStation();
        if (station == null)
        {
            return false;
        }
        if (!s.CanReachStation(station.gameObject, StationReach))
        {
            s.ApproachStation(station.gameObject, StationReach, run: true);
            if (s.Ai.PathBlocked)
            {
                s.StationOutOfReach(station);
                _repairPausedUntil = Time.time + StationRetryAfter;
                return false;
            }
            // Resetting while walking makes the 2.5 s dwell start only once the settler stands at
            // the station.
            _repairDoneAt = 0f;
            s.SetStatus("$inn_doing_repair");
            return true;
        }

        s.Hold();
        // First beat at the station sets the deadline: arriving at t=50 repairs on the first beat
        // at or after t=52.5.
        if (_repairDoneAt <= 0f)
        {
            _repairDoneAt = Time.time + RepairDwell;
        }
        else if (Time.time >= _repairDoneAt)
        {
            s.RepairAllTools(station);
            _repairDoneAt = 0f;
        }
        s.SetStatus("$inn_doing_repair");
        return true;
    }

    /// <summary>True for material drops on the ground within one of this
    /// settler's harvest sites.</summary>
    private bool CameFromMyFelling(ItemDrop drop)
    {
        // Only Material items count; tools or food lying in a site are not gathered this way.
        if (drop == null || drop.m_itemData == null ||
            drop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material)
        {
            return false;
        }
        return _sites.Covers(drop.transform.position);
    }

    private readonly SeedSowing _sowing = new();
}
