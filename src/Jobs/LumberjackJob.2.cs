using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Innangard.Jobs
{
    /// <summary>
    /// <para>
    /// Fells trees within the settler's work area and gathers the wood.  Felled areas are
    /// remembered as harvest sites (<see cref="HarvestSites"/>), so wood that drops there is
    /// collected too, and felled standing trees are replanted after a while.
    /// </para>
    /// <list type="bullet">
    /// <item>Without a usable axe the settler hands in broken gear or walks to a crafting
    /// station to repair it, and otherwise rests.</item>
    /// <item>A full inventory is hauled to storage before anything else.</item>
    /// <item>When the work mode is seed planting, sowing replaces chopping.</item>
    /// </list>
    /// </summary>
    internal sealed class LumberjackJob : ISettlerJob
    {
        /// <summary>
        /// Each ISettlerJob reports one role, and this job is always the woodcutter's.
        /// </summary>
        public SettlerRole Role { get { return SettlerRole.Lumberjack; } }

        // How many swings that show no damage the settler puts into a tree before giving up
        // on it.  A single swing can fail to register without the tree being protected, so
        // one is too few.
        private const int SwingsBeforeGivingUp = 3;

        /// <summary>
        /// The tree being worked. Null when there is none; FindTree fills it and LetGoOfTree or
        /// GiveUpOnTree empties it.
        /// </summary>
        private ChopTarget _tree;
        private ItemDrop _loose;

        // The areas the settler has felled in; wood lying there is his to collect.
        private readonly HarvestSites _sites =
            new HarvestSites(HarvestSiteRadius, HarvestSiteLifetime, MostHarvestSites);
        private readonly SeedSowing _sowing = new SeedSowing();

        /// <summary>Trees the lumberjack pulled down himself, to be put back in the ground.</summary>
        private readonly List<Felled> _toReplant = new List<Felled>();
        /// <summary>
        /// Set together with _replantSpot, so _replantSpot has a value whenever this does.
        /// </summary>
        private Felled? _replanting;
        private Vector3? _replantSpot;
        private float _replantSince;
        /// <summary>
        /// ReplantAfter counts seconds from when a felling was noted. ReplantGiveUp counts from
        /// when a spot was chosen, and includes the walk there.
        /// </summary>
        private const float ReplantAfter = 20f;
        private const float ReplantGiveUp = 60f;
        /// <summary>
        /// When the list is full the oldest entry is dropped, so a thirteenth felling pushes out
        /// the first.
        /// </summary>
        private const int MostRemembered = 12;

        /// <summary>
        /// These are constants, so the _sites initializer above can use them even though they are
        /// declared after it. Radius is in metres and lifetime in seconds.
        /// </summary>
        private const float HarvestSiteRadius = 8f;
        // How close a swing has to come to count as a hit on this tree.
        private const float SwingRange = 3.5f;

        private const float HarvestSiteLifetime = 180f;
        private const int MostHarvestSites = 4;

        /// <summary>
        /// How far the tree may move from where the approach was taken before the approach
        /// is taken again.
        /// </summary>
        private const float TargetDriftAllowed = 0.5f;
        /// <summary>
        /// The approach point held while walking. _frozenAgainst is the tree centre at the moment
        /// it was taken; null means take a fresh one.
        /// </summary>
        private Vector3? _frozenApproach;
        private Vector3 _frozenAgainst;

        // Whether the last swing did damage is judged on the next one.
        private int _swingsWithoutEffect;
        /// <summary>
        /// Tree health read just before the swing. The next judgement needs a drop of more than
        /// 0.01 to count as a hit.
        /// </summary>
        private float _healthAtSwing;
        /// <summary>
        /// True from a swing until it is judged at the next tick that can swing.
        /// </summary>
        private bool _swingInFlight;

        // Where the tree was when the settler last saw it standing.  Once it is gone, this
        // is where the harvest site is marked and the replanting starts.
        private Vector3? _treeLastSeenAt;

        /// <summary>
        /// Unlike the other ranges, this one is measured in 3D (DistanceTo3D), so height counts.
        /// </summary>
        private const float PickupReach = 2.5f;

        // How close the settler has to be to a crafting station to use it.
        private const float StationReach = 2.5f;

        // Time at a workbench before a tool comes back repaired.
        private const float RepairDwell = 2.5f;

        // How long to leave repairs alone after the workbench turned out to be out of reach.
        private const float StationRetryAfter = 3f;

        /// <summary>
        /// Zero means no repair dwell is running.
        /// </summary>
        private float _repairDoneAt;
        /// <summary>
        /// Until this time MendTools returns false at once.
        /// </summary>
        private float _repairPausedUntil;

        /// <summary>
        /// The replant list and any replant in progress are not touched here or in Exit, so they
        /// survive a change of job.
        /// </summary>
        public void Enter(SettlerController s)
        {
            DropEverything();
            _sites.Clear();
            _sowing.Reset();
        }

        public void Exit(SettlerController s)
        {
            DropEverything();
            _sites.Clear();
            _sowing.Forget();
            s.Seats.StopWaitingSit();
        }

        private void DropEverything()
        {
            // Switching away from chopping must not strand the settler with a swing in
            // flight or a target half found.
            _tree = null;
            _loose = null;
            _treeLastSeenAt = null;
            _swingInFlight = false;
            _swingsWithoutEffect = 0;
        }

        public void Tick(SettlerController s)
        {
            // Seed planting takes precedence over chopping and gathering.
            if (s.LumberjackMode == LumberjackWorkMode.PlantSeeds)
            {
                _tree = null;
                _loose = null;
                _swingInFlight = false;
                _sowing.Tick(s, Rest);
                return;
            }
            // Called on every chopping tick, so sowing state never carries over once the mode
            // leaves seed planting.
            _sowing.Forget();

            var axe = s.FindAxe();
            if (axe == null)
            {
                _tree = null;
                _loose = null;

                // A broken axe is handed in or mended at a station; otherwise he rests.
                if (s.HasBrokenTool() && (s.HandInBrokenGear() || MendTools(s)))
                {
                    return;
                }
                Rest(s, "$inn_doing_need_axe");
                return;
            }

            s.EquipTool(axe);
            // Forget sites that are gone before a drop is weighed against them.
            _sites.ForgetStale();
            s.CollectNearbyWood();
            // Wood dropped at a site of his own is collected too: see CameFromMyFelling.
            if (_sites.Count > 0)
            {
                s.CollectNearbyWhere(CameFromMyFelling);
            }

            // _tree is kept, so after the haul the settler goes back to the same tree.
            if (s.ShouldHaulNow())
            {
                _loose = null;
                if (!s.HaulToStorage())
                {
                    Rest(s, "$inn_doing_carrying_all_it_can");
                }
                return;
            }

            // Loose wood comes before the next tree.
            if (GatherLoose(s))
            {
                return;
            }

            // Replanting runs only while no usable tree is held, so a tree he is working on is
            // finished first.
            if (!HoldingUsableTree(s))
            {
                LetGoOfTree(s);

                // A felled spot waiting to be replanted comes before a new tree.
                if (Replant(s))
                {
                    return;
                }

                FindTree(s, axe);
            }

            if (_tree == null)
            {
                // No tree to fell: take what he carries to storage instead, if anything.
                if (s.DepositableCount() <= 0 || !s.HaulToStorage("$inn_status_haul_no_tree"))
                {
                    Rest(s, s.ChopBlockStatusKey());
                }
                return;
            }

            Chop(s, axe);
        }

        private void NoteFelled(ChopTarget tree, Vector3 where)
        {
            // Only standing trees are replanted, not logs or stumps, and only when the config
            // entry exists and is on.
            if (tree == null || !tree.IsStandingTree || InnConfig.LumberjackReplant == null || !InnConfig.LumberjackReplant.Value)
            {
                return;
            }

            TreeKind kind = null;
            // The first kind that lists the exact prefab name wins.
            foreach (var known in TreeCatalog.All())
            {
                if (known.GrownForms.Contains(tree.TreeName))
                {
                    kind = known;
                    break;
                }
            }

            // A felled tree may not be listed among any kind's grown forms; fall back to a
            // kind whose grown forms share its species prefix.
            if (kind == null)
            {
                string species = Species(tree.TreeName);
                foreach (var known in TreeCatalog.All())
                {
                    foreach (string form in known.GrownForms)
                    {
                        // A species of fewer than 3 letters never matches. This also keeps an
                        // empty species from matching every form that starts with a non-letter.
                        if (species.Length >= 3 && Species(form) == species)
                        {
                            kind = known;
                            break;
                        }
                    }
                    if (kind != null)
                    {
                        break;
                    }
                }
            }
            if (kind == null)
            {
                Diagnostics.Log("Innangard[lumber]: no sapling grows into " + tree.TreeName + "; not replanting it");
                return;
            }

            // Capped at MostRemembered, oldest first out.
            if (_toReplant.Count >= MostRemembered)
            {
                _toReplant.RemoveAt(0);
            }
            // The time is taken when the tree is let go of, so ReplantAfter counts from then.
            _toReplant.Add(new Felled(where, kind, Time.time));
        }

        /// <summary>
        /// Returns the leading letters, lowercased: "Birch2_old" gives "birch". Null or empty gives
        /// an empty string, and so does a name that starts with a non-letter.
        /// </summary>
        private static string Species(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return string.Empty;
            }
            int n = 0;
            while (n < prefab.Length && char.IsLetter(prefab[n]))
            {
                n++;
            }
            return prefab.Substring(0, n).ToLowerInvariant();
        }

        /// <summary>
        /// Returns true while walking to a spot or on the tick a sapling is set. Returns false when
        /// nothing is due or the attempt is dropped, so the caller looks for a tree instead.
        /// </summary>
        private bool Replant(SettlerController s)
        {
            if (InnConfig.LumberjackReplant == null || !InnConfig.LumberjackReplant.Value)
            {
                // Turning replanting off throws away every remembered spot.
                _toReplant.Clear();
                _replanting = null;
                return false;
            }

            // Start on a felled spot once the tree has had time to go.
            if (_replanting == null)
            {
                // Entries are kept in the order they were noted, so this takes the oldest one that
                // is due.
                int due = _toReplant.FindIndex(f => Time.time - f.At >= ReplantAfter);
                if (due < 0)
                {
                    return false;
                }
                Felled felled = _toReplant[due];
                // The entry is removed before the spot is checked, so a felled place with no room
                // is dropped for good, not retried.
                _toReplant.RemoveAt(due);

                // Keep the ground around home clear of new trees.
                var spotFound = TreeCatalog.FindPlantPoint(felled.Where, felled.Kind);
                // Falls back to 15 when the config entry is missing.
                float clearance = InnConfig.LumberjackFrithstoneClearance != null
                    ? InnConfig.LumberjackFrithstoneClearance.Value : 15f;
                // Measured in XZ, so height differences around home do not count.
                if (!spotFound.HasValue || Utils.DistanceXZ(spotFound.Value, s.HomePosition) < clearance)
                {
                    Diagnostics.Log("Innangard[lumber]: no room to replant " + felled.Kind.SaplingPrefabName
                        + " at " + felled.Where.x.ToString("0") + "," + felled.Where.z.ToString("0"));
                    return false;
                }
                _replanting = felled;
                _replantSpot = spotFound;
                _replantSince = Time.time;
            }

            Vector3 spot = _replantSpot.Value;
            if (Time.time - _replantSince > ReplantGiveUp)
            {
                Diagnostics.Log("Innangard[lumber]: gave up replanting at " + spot.x.ToString("0") + ","
                    + spot.z.ToString("0") + " - could not get there");
                _replanting = null;
                return false;
            }

            // GoTo is given 1.1, inside the 1.7 arrival check, so the walk stops where planting
            // can happen. He runs when more than 8 away.
            if (s.DistanceTo(spot) > 1.7f)
            {
                s.GoTo(spot, 1.1f, run: s.DistanceTo(spot) > 8f, kind: SettlerWork.TargetKind.FelledTimber, file: "/src/Innangard.Jobs/LumberjackJob.cs", method: "Replant");
                if (s.Ai.PathBlocked)
                {
                    Diagnostics.Log("Innangard[lumber]: replant spot at " + spot.x.ToString("0") + ","
                        + spot.z.ToString("0") + " out of reach");
                    _replanting = null;
                    return false;
                }
                s.SetStatus("$inn_doing_lumber_replant");
                return true;
            }

            // Once in reach the attempt ends this tick whether the ground takes the sapling or
            // not, so a refused spot is never tried twice.
            s.Hold();
            Felled done = _replanting.Value;
            _replanting = null;
            // A seed from his own inventory is used when he carries one; the sapling goes in
            // either way, and nothing is spent unless it was planted.
            if (TreeCatalog.Create(done.Kind, spot, s.SettlementOwnerId))
            {
                // The seed count is read only after Create succeeded, so a seed is spent only for
                // a sapling that went in.
                bool usedSeed = s.InventoryItemCount(done.Kind.SeedName) > 0;
                if (usedSeed)
                {
                    s.ConsumeInventoryItem(done.Kind.SeedName);
                }
                s.PlayInteractionGesture();
                Diagnostics.Log("Innangard[lumber]: " + s.PanelName + " replanted " + done.Kind.SaplingPrefabName +
                    " where it felled a tree" + (usedSeed ? " (used a " + done.Kind.SeedName + ")" : " (no seed carried)"));
            }
            else
            {
                Diagnostics.Log("Innangard[lumber]: the ground refused a " + done.Kind.SaplingPrefabName
                    + " at " + spot.x.ToString("0") + "," + spot.z.ToString("0"));
            }
            s.SetStatus("$inn_doing_lumber_replant");
            return true;
        }

        private static void Rest(SettlerController s, string status)
        {
            s.Leisure.PassTheTime(status);
        }

        private bool HoldingUsableTree(SettlerController s)
        {
            return _tree != null && _tree.IsValid() && s.IsInWorkArea(_tree.Center, 12f);
        }

        private void LetGoOfTree(SettlerController s)
        {
            if (_tree == null)
            {
                return;
            }
            // Only a tree that ceased to exist is recorded. One dropped for leaving the work area
            // leaves no site and no replant.
            if (!_tree.IsValid() && _treeLastSeenAt.HasValue)
            {
                // A tree that is gone leaves a harvest site behind, and a spot to replant.
                _sites.Mark(_treeLastSeenAt.Value);
                NoteFelled(_tree, _treeLastSeenAt.Value);
            }
            _tree = null;
            _treeLastSeenAt = null;
            // Both scans are forced so the wood from this tree and the next target are looked for
            // straight away.
            s.ForceDropScan();
            s.ForceChopScan();
        }

        private void FindTree(SettlerController s, ItemDrop.ItemData axe)
        {
            // TryFindChopTarget writes _tree directly through the out parameter.
            if (!s.TryFindChopTarget(axe, out _tree))
            {
                _tree = null;
                return;
            }
            _swingInFlight = false;
            _swingsWithoutEffect = 0;
            _treeLastSeenAt = _tree == null ? (Vector3?)null : _tree.Center;

            s.Seats.StopWaitingSit();
            s.Hold();  // plant feet for the swing
        }

        /// <summary>One step of the chop loop: walk to the tree, and swing when in range.</summary>
        private void Chop(SettlerController s, ItemDrop.ItemData axe)
        {
            // Refreshed every chop tick, so the site is marked where the tree last stood, even if
            // it has moved since the search.
            _treeLastSeenAt = _tree.Center;

            // Aim at the closest point of the trunk.
            Vector3 aim = _tree.ClosestPoint(s.Position);
            float dist = s.DistanceTo(aim);
            bool inRange = dist <= SwingRange;
            // Stopping at 2.3 is inside SwingRange 3.5, so the walk ends within swing range.
            s.GoTo(SteadyApproach(inRange, aim), 2.3f, run: !inRange, kind: SettlerWork.TargetKind.FelledTimber, file: "/src/Innangard.Jobs/LumberjackJob.cs", method: "Chop");

            if (!inRange)
            {
                if (s.Ai.PathBlocked)
                {
                    Vector3 c = _tree.Center;
                    Diagnostics.Log("Innangard[lumber]: unreachable target at " +
                        c.x.ToString("0") + "," + c.y.ToString("0") + "," + c.z.ToString("0") +
                        " (dist=" + dist.ToString("0.0") + ", " + s.Ai.PathBlockedWhy + "), blacklisting");
                    GiveUpOnTree(s);
                    s.SetStatus("$inn_doing_no_tree");
                    return;
                }
                s.SetStatus("$inn_doing_move_tree");
                return;
            }

            // The previous swing is judged only when a new one could start, so its hit has had
            // time to land.
            if (s.CanSwing() && !s.Char.InAttack())
            {
                // The previous swing is judged by whether the tree lost health.
                if (_swingInFlight)
                {
                    // False means no new swing this tick: the axe is worn out, the tree is gone,
                    // or it was given up on.
                    if (!SwingLanded(s, axe, aim))
                    {
                        return;
                    }
                }

                _healthAtSwing = _tree.ReadHealth();
                s.FaceAndSwing(aim);
                // Durability is spent for every swing started, whether or not it lands.
                s.SpendDurability(axe);
                _swingInFlight = true;
                Diagnostics.Log("Innangard[lumber]: chop " + (_tree.IsLog ? "LOG" : (_tree.IsStump ? "STUMP" : "tree")) +
                    " dist=" + dist.ToString("0.0") + " hp=" + _healthAtSwing.ToString("0.0"));
            }
            s.SetStatus("$inn_doing_chopping");
        }

        private bool SwingLanded(SettlerController s, ItemDrop.ItemData axe, Vector3 aim)
        {
            // An axe worn down to nothing chops nothing.
            if (axe != null && axe.m_shared.m_useDurability && axe.m_durability <= 0f)
            {
                _swingInFlight = false;
                return false;
            }

            float health = _tree.ReadHealth();
            // The 0.01 margin keeps float noise from passing for a hit.
            if (health < _healthAtSwing - 0.01f)
            {
                _swingsWithoutEffect = 0;
                _swingInFlight = false;
                return true;
            }

            s.ApplyManualChop(_tree, axe, aim);
            // The manual hit can destroy the tree. _treeLastSeenAt is kept, so the next tick's
            // LetGoOfTree still marks the site and the replant.
            if (!_tree.IsValid())
            {
                _swingInFlight = false;
                return false;
            }

            if (_tree.ReadHealth() < health - 0.01f)
            {
                // The manual hit did land.
                _swingsWithoutEffect = 0;
            }
            else if (++_swingsWithoutEffect >= SwingsBeforeGivingUp)
            {
                Diagnostics.Log("Innangard[lumber]: target takes no damage (tier/protection), blacklisting");
                GiveUpOnTree(s);
                s.SetStatus("$inn_doing_need_better_axe");
                return false;
            }

            _swingInFlight = false;
            return true;
        }

        // The closest point of a trunk changes with where the settler stands, so the
        // approach is held while walking until the tree itself has moved.
        private Vector3 SteadyApproach(bool inRange, Vector3 aim)
        {
            if (inRange)
            {
                // Cleared in range, so the next walk starts from a fresh aim.
                _frozenApproach = null;
                return aim;
            }
            // A tree centre that moved 0.6 from where the aim was taken gives a new aim; one that
            // moved 0.4 keeps the old one.
            if (_frozenApproach == null
                || Vector3.Distance(_frozenAgainst, _tree.Center) > TargetDriftAllowed)
            {
                _frozenApproach = aim;
                _frozenAgainst = _tree.Center;
            }
            return _frozenApproach.Value;
        }

        /// <summary>
        /// Blacklists a target that is unreachable or takes no damage and clears everything
        /// the chop loop held about it.
        /// </summary>
        private void GiveUpOnTree(SettlerController s)
        {
            s.BlacklistTarget(_tree);
            _tree = null;
            _treeLastSeenAt = null;
            _frozenApproach = null;
            _swingInFlight = false;
            _swingsWithoutEffect = 0;
        }

        // Drops

        private bool GatherLoose(SettlerController s)
        {
            // A drop that was picked up or despawned since the last tick is replaced by a fresh
            // search.
            if (_loose == null || _loose.m_nview == null || !_loose.m_nview.IsValid())
            {
                _loose = s.FindNearestWoodDrop(CameFromMyFelling);
                if (_loose != null)
                {
                    s.Seats.StopWaitingSit();  // loose wood found: the wait is over
                    s.Hold();
                }
            }
            if (_loose == null)
            {
                return false;
            }

            Vector3 at = _loose.transform.position;
            if (s.DistanceTo3D(at) <= PickupReach)
            {
                s.Hold();
                if (!s.TryPickup(_loose, false))
                {
                    Diagnostics.Log("Innangard[lumber]: pickup failed, blacklisting drop");
                    // A failed pickup is blacklisted so the same drop is not chosen again.
                    s.BlacklistDrop(_loose);
                }
                _loose = null;
                s.ForceDropScan();
                // The tick is spent on the pickup attempt, whether or not it worked.
                return true;
            }

            // Standing under the drop on the flat without reaching it means it is out of
            // reach from the ground.
            if (s.ArrivedOnTheFlat(at, 1.2f))
            {
                Diagnostics.Log("Innangard[lumber]: wood drop out of reach from the ground, skipping");
                s.BlacklistDrop(_loose);
                _loose = null;
                return false;
            }
            s.GoTo(at, 1.2f, run: s.DistanceTo(at) > 8f, kind: SettlerWork.TargetKind.Drop, file: "/src/Innangard.Jobs/LumberjackJob.cs", method: "GatherLoose");
            if (s.Ai.PathBlocked)
            {
                Diagnostics.Log("Innangard[lumber]: wood drop at " + at.x.ToString("0") + "," +
                    at.y.ToString("0") + "," + at.z.ToString("0") +
                    " unreachable (" + s.Ai.PathBlockedWhy + "), skipping");
                s.BlacklistDrop(_loose);
                _loose = null;
                return false;
            }

            s.SetStatus("$inn_doing_gathering_timber");
            return true;
        }

        // Tools

        /// <summary>
        /// Walks to the nearest crafting station and repairs his tools there.  Returns true
        /// while walking there or repairing, and false when there is no station or it cannot
        /// be reached; an unreachable station pauses repairs for a few seconds.
        /// </summary>
        private bool MendTools(SettlerController s)
        {
            if (Time.time < _repairPausedUntil)
            {
                return false;
            }

            CraftingStation station = s.FindNearestCraftingStation();
            if (station == null)
            {
                return false;
            }

            if (!s.CanReachStation(station.gameObject, StationReach))
            {
                s.ApproachStation(station.gameObject, StationReach, true);
                if (s.Ai.PathBlocked)
                {
                    s.StationOutOfReach(station);
                    _repairPausedUntil = Time.time + StationRetryAfter;
                    return false;
                }
                // Any dwell is reset while walking, so it starts fresh on arrival.
                _repairDoneAt = 0f;
                s.SetStatus("$inn_doing_repair");
                return true;
            }

            s.Hold();
            // The first tick at the station starts the dwell, and the repair comes at or after
            // RepairDwell. Arriving at 100 gives a repair at 102.5 or later; another dwell follows
            // if the tool is still broken.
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

        /// <summary>
        /// Whether a drop is material lying within one of his own harvest sites.
        /// </summary>
        private bool CameFromMyFelling(ItemDrop drop)
        {
            // Only material items count, so other loot lying in a site is left alone.
            if (drop == null || drop.m_itemData == null
                || drop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material)
            {
                return false;
            }
            return _sites.Covers(drop.transform.position);
        }

        // State

        // A tree the lumberjack felled: where, what kind, and when.
        private struct Felled
        {
            internal readonly Vector3 Where;
            internal readonly TreeKind Kind;
            internal readonly float At;

            internal Felled(Vector3 where, TreeKind kind, float at)
            {
                Where = where;
                Kind = kind;
                At = at;
            }
        }
    }
}
