/*
 * Keeps a networked ghost of a planned piece, with its state on its own record: the target
 * prefab's hash, the owning site by id and stable key, a rebuild flag, a per-item delivery ledger
 * and a percentage summary. Awake and OnDestroy keep Instances, Objects and a version counter
 * current, and PlannedAs rebuilds its by-target index only when that counter has moved. Invest
 * moves items from an inventory into the ledger. Would checks support, station and carried goods,
 * and TryBuild takes what is still lacking and calls Raise to put the real piece in its place.
 * Remove refunds and destroys on purpose, while a Harmony prefix on ZNetScene.Destroy sends any
 * other destroy of a ghost to DestroyedOutright, which refunds from the record once, on its owner.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Innangard.Blueprints;

/// <summary>
/// A piece that is planned rather than built.
///
/// It stands for the finished thing, at the size the builder set, and keeps
/// a ledger of what has been handed over for it. Building it spawns the real
/// piece in its place; cancelling it gives back what was handed over.
/// </summary>
internal sealed class PlanPiece : MonoBehaviour, Hoverable
{
    /// <summary>
    /// Every live plan registers here in Awake and leaves in OnDestroy, so the list holds only
    /// pieces still in the scene.
    /// </summary>
    internal static readonly List<PlanPiece> Instances = [];
    /// <summary>
    /// Instance ids of plan game objects, so the destroy patch can skip anything else with one set
    /// lookup.
    /// </summary>
    internal static readonly HashSet<int> Objects = [];
    /// <summary>
    /// Bumped whenever a piece appears, disappears or gets a new target; PlannedAs rebuilds its
    /// index only when this differs from _indexed.
    /// </summary>
    private static int _version;

    /// <summary>
    /// Every read of the record goes through Valid first.
    /// </summary>
    private ZNetView _nview;
    /// <summary>
    /// Set by Raise, Remove and DestroyedOutright before the view goes; OnDestroy and
    /// DestroyedOutright both return early on it.
    /// </summary>
    private bool _accountedFor;

    // Planned pieces by what they are going to be. The index is kept here and
    // only rebuilt when a piece is made, configured or destroyed.
    internal static List<PlanPiece> PlannedAs(int targetHash)
    {
        // The returned list is the shared index entry, not a copy, and it is replaced on the next
        // rebuild. Callers must not change it or keep it. The result is null when nothing is
        // planned as that target.
        if (_indexed != _version)
        {
            // The version is noted before the rebuild, so the index counts as current for the set
            // of pieces walked in this pass.
            _indexed = _version;
            ByTarget.Clear();
            foreach (PlanPiece piece in Instances)
            {
                // Destroyed or unconfigured pieces give hash 0 and stay out of the index.
                int hash = piece != null ? piece.TargetHash : 0;
                if (hash == 0) continue;
                // A new list is made the first time a hash is seen, and pieces sharing a target go
                // into it in Instances order.
                if (!ByTarget.TryGetValue(hash, out List<PlanPiece> many)) ByTarget[hash] = many = [];
                many.Add(piece);
            }
        }
        return ByTarget.TryGetValue(targetHash, out List<PlanPiece> found) ? found : null;
    }

    /// <summary>
    /// Starts at -1, which differs from any count reached by incrementing from zero, so the first
    /// call always builds the index.
    /// </summary>
    private static int _indexed = -1;
    /// <summary>
    /// Maps a target hash to every live ghost planned as it; filled only by PlannedAs.
    /// </summary>
    private static readonly Dictionary<int, List<PlanPiece>> ByTarget = [];

    // ``OnDestroy`` also fires when the object is being torn down for other
    // reasons (scene changes, zone unloads), and questioning the pieces there
    // would be wrong. ``DestroyedOutright`` is the one engine path that
    // destroys a piece without being asked to on purpose.
    internal bool AccountedFor => _accountedFor;

    /// <summary>
    /// The ghost joins both the list and the id set, and the version moves so that the next
    /// PlannedAs call rebuilds.
    /// </summary>
    private void Awake()
    {
        Instances.Add(this);
        Objects.Add(gameObject.GetInstanceID());
        _version++;
        _nview = GetComponent<ZNetView>();
    }

    private void OnDestroy()
    {
        // Leaving Objects here means a later destroy-patch call for the same object finds nothing
        // to settle.
        Instances.Remove(this);
        Objects.Remove(gameObject.GetInstanceID());
        _version++;
        // A deliberate end logs nothing; any other departure is logged together with the number of
        // ghosts left.
        if (_accountedFor) return;
        Diagnostics.Log(
            $"Innangard[plan]: a planned piece left the scene without being built or cancelled at {transform.position} ({Instances.Count} left)");
    }

    internal void DestroyedOutright()
    {
        // Setting _accountedFor first makes a second call, or a later Remove or Raise on the same
        // piece, return at once.
        if (_accountedFor || !Valid) return;
        ZDO zdo = _nview.GetZDO();
        // Only the ZDO owner refunds, so materials are given back once and not once per client
        // that sees the destroy.
        if (!zdo.IsOwner()) return;
        _accountedFor = true;
        SiteStake stake = SiteStake.Of(this);
        // Refunds straight from the record and drops the items at the ghost's current position.
        RefundFrom(zdo, transform.position);
        // Counts the stake's other ghosts, excluding this one, and never goes below 0.
        int others = stake != null ? Mathf.Max(0, stake.Ghosts().Count - 1) : 0;
        // Falls back to a question mark when the target prefab can't be found.
        string name = Target?.name ?? "?";
        Diagnostics.Log(
            $"Innangard[plan]: a planned piece ({name}) was destroyed outright at {transform.position}; "
            + "what was carried to it is given back"
            + (stake != null ? $"; the other {others} of '{stake.BlueprintName}' stay planned" : string.Empty));
    }

    // Gives back what the ledger in the ZDO holds, for a piece whose view is
    // already on its way out.
    private static void RefundFrom(ZDO zdo, Vector3 at)
    {
        // Reads straight from the ZDO rather than through Target or Delivered. The ledger is not
        // cleared because the ZDO is about to go.
        GameObject target = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetInt(TargetName)) : null;
        // An unknown target, or one without a requirement list, gives nothing back.
        Piece piece = target?.GetComponent<Piece>();
        if (piece?.m_resources == null) return;
        // Example: a ledger of 3 wood and 0 stone makes one drop of 3 wood, and the total logged
        // is 3.
        int total = 0;
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            // A requirement with no item prefab has no ledger key, so it is skipped.
            if (requirement?.m_resItem == null) continue;
            int delivered = zdo.GetInt(LedgerKey(requirement));
            GameObject prefab = delivered > 0
                ? ZNetScene.instance.GetPrefab(requirement.m_resItem.gameObject.name)
                : null;
            // A prefab is looked up only for a positive delivery, so a null prefab covers both
            // nothing owed and an unknown item.
            if (prefab == null) continue;
            // The drop appears 0.4 above the given point.
            ItemDrop drop = Object.Instantiate(prefab, at + Vector3.up * 0.4f, Quaternion.identity)
                .GetComponent<ItemDrop>();
            if (drop?.m_itemData != null)
            {
                // The whole delivery goes into one stack, with no cap applied here.
                drop.m_itemData.m_stack = delivered;
                drop.Save();
            }
            total += delivered;
        }
        if (total > 0)
            Diagnostics.Log(
                $"Innangard[plan]: gave back {total} item(s) from a planned piece destroyed outside the mod's own removal");
    }

    /// <summary>
    /// False once the view is gone, which makes every record-backed property read as 0, false or
    /// None.
    /// </summary>
    internal bool Valid => _nview != null && _nview.IsValid();

    // What it is going to be, as the prefab's index: the thing a build will
    // spawn, a scrap will refund, and the sizes are defined on.
    internal int TargetHash => Valid ? _nview.GetZDO().GetInt(TargetName) : 0;

    internal ZDOID SiteId
    {
        get
        {
            // Resolves through the stable key, so the id is the stake's current one. StoredSiteId
            // is whatever was written at Configure or Rebind and can lag behind after the stake
            // wakes.
            SiteStake stake = Valid && SiteKey != 0 ? SiteStake.FindByKey(SiteKey) : null;
            // ZDOID.None when the view is gone, the key is 0, or no stake is found for that key.
            return stake != null ? stake.Id : ZDOID.None;
        }
    }

    /// <summary>
    /// Read straight from the record, with no stake lookup.
    /// </summary>
    internal ZDOID StoredSiteId => Valid ? _nview.GetZDO().GetZDOID(SiteName) : ZDOID.None;

    // Stable identity across the stake's packed and awake states, so that
    // ownership encountered while packed doesn't look like a transfer once
    // the stake wakes and switches to a new ZDO with a different id.
    internal long SiteKey => Valid ? _nview.GetZDO().GetLong(SiteKeyName) : 0;

    /// <summary>
    /// Record keys shared by Configure, Rebind and the readers, so writes and reads agree on the
    /// same names.
    /// </summary>
    private const string SiteKeyName = "inn_plan_sitekey";
    /// <summary>
    /// Written only through MarkRebuild and read only by IsRebuild.
    /// </summary>
    private const string RebuildName = "inn_plan_rebuild";
    private const string SiteName = "inn_plan_site";
    private const float TellingRange = 8f;

    /// <summary>
    /// False when the view is gone or the flag was never written.
    /// </summary>
    internal bool IsRebuild => Valid && _nview.GetZDO().GetBool(RebuildName);

    /// <summary>
    /// Works on a bare record rather than a ghost; a null record is ignored.
    /// </summary>
    internal static void MarkRebuild(ZDO zdo) => zdo?.Set(RebuildName, true);

    internal bool BelongsTo(ZDOID stakeId, long stakeKey)
    {
        // Matches on the key alone. stakeId is not compared, and an unbound piece with key 0 never
        // matches.
        if (!Valid) return false;
        long key = SiteKey;
        return key != 0 && key == stakeKey;
    }

    /// <summary>
    /// Resolved through the scene's prefab table on every read; null before the scene exists or for
    /// an unconfigured ghost.
    /// </summary>
    internal GameObject Target =>
        ZNetScene.instance != null && TargetHash != 0 ? ZNetScene.instance.GetPrefab(TargetHash) : null;

    /// <summary>
    /// Claim this piece before changing what it is.
    /// </summary>
    internal bool TakeHold() => Valid && Ownership.Take(_nview);

    /// <summary>
    /// Put an orphaned piece under someone's stake.
    /// </summary>
    internal bool Rebind(SiteStake stake)
    {
        if (!Valid || stake == null || !stake.Valid) return false;
        // The key comes from the stake before anything is written.
        long key = stake.EnsureKey();
        // A zero key would leave the piece looking unbound, so nothing is written.
        if (key == 0) return false;
        // Returns false without writing when ownership can't be taken.
        if (!Ownership.Take(_nview)) return false;
        // The current id and the stable key are both written, so StoredSiteId and SiteKey agree
        // afterwards.
        _nview.GetZDO().Set(SiteName, stake.Id);
        _nview.GetZDO().Set(SiteKeyName, key);
        return true;
    }

    /// <summary>
    /// Works on the bare record and resets the summary to 0; existing ledger entries are left as
    /// they are.
    /// </summary>
    internal static void Configure(ZDO zdo, GameObject target, ZDOID siteId, long siteKey)
    {
        zdo.Set(TargetName, target.name.GetStableHashCode());
        // The target hash changed, so the PlannedAs index has to be rebuilt.
        _version++;
        zdo.Set(SiteName, siteId);
        zdo.Set(SiteKeyName, siteKey);
        zdo.Set(InvestedName, 0);
    }

    // What the eye is told, the same as any other thing's name, and only
    // within telling range of the local player.
    private bool WorthNaming()
    {
        Player player = Player.m_localPlayer;
        return player != null
               && Vector3.Distance(player.transform.position, transform.position) <= TellingRange;
    }

    public string GetHoverName()
    {
        // Beyond 8 m the hover is empty, so nothing is shown.
        if (!WorthNaming()) return string.Empty;
        GameObject target = Target;
        if (target == null) return "?";
        // Falls back to the prefab's object name when the target has no Piece component.
        return Localization.instance.Localize(target.GetComponent<Piece>()?.m_name ?? target.name);
    }

    public float GetHoverOffset() => 0f;

    // The name, whether it still needs support, and the hint.
    public string GetHoverText()
    {
        if (!WorthNaming()) return string.Empty;
        if (Target == null) return Localization.instance.Localize("$inn_plan_unknown");
        string text = GetHoverName();
        if (!Supported()) text += "\n" + Localization.instance.Localize("$inn_plan_needs_support");
        return text + "\n" + Localization.instance.Localize("$inn_plan_hint");
    }

    // What was handed over, kept on the piece in its own ZDO, one entry per
    // item, with a summary of it as a percentage.
    private const string InvestedName = "inn_plan_res";
    /// <summary>
    /// Read by TargetHash and RefundFrom, written by Configure.
    /// </summary>
    private const string TargetName = "inn_plan_prefab";

    /// <summary>
    /// One entry per item prefab name. Two requirements naming the same item share an entry.
    /// </summary>
    private static string LedgerKey(Piece.Requirement requirement) =>
        "inn_plan_res_" + requirement.m_resItem.gameObject.name;

    /// <summary>
    /// A requirement without item data wants 0, so it is never outstanding. The later code reads
    /// m_shared only after Outstanding is positive, which relies on this. Negative amounts count as
    /// 0.
    /// </summary>
    internal static int Wanted(Piece.Requirement requirement) =>
        requirement?.m_resItem?.m_itemData?.m_shared == null ? 0 : Mathf.Max(0, requirement.m_amount);

    /// <summary>
    /// With no view or no item prefab nothing counts as delivered, and an absent entry reads as 0.
    /// </summary>
    internal int Delivered(Piece.Requirement requirement) =>
        !Valid || requirement?.m_resItem == null ? 0 : _nview.GetZDO().GetInt(LedgerKey(requirement));

    /// <summary>
    /// Example: wanted 5 and delivered 7 gives 0 rather than -2, so an overfilled entry never shows
    /// as owing.
    /// </summary>
    internal int Outstanding(Piece.Requirement requirement) =>
        Mathf.Max(0, Wanted(requirement) - Delivered(requirement));

    /// <summary>
    /// Hand over what this carries and the piece still wants.
    /// </summary>
    internal bool Invest(Inventory from)
    {
        // The target's requirements are used, since the ghost's own Piece is given an empty list.
        Piece piece = Target?.GetComponent<Piece>();
        if (piece?.m_resources == null || from == null || !Valid) return false;
        // Nothing leaves the inventory unless ownership of the record is held.
        if (!Ownership.Take(_nview)) return false;
        bool changed = false;
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            int outstanding = Outstanding(requirement);
            if (outstanding <= 0) continue;
            string item = requirement.m_resItem.m_itemData.m_shared.m_name;
            // Worked case: the requirement wants 6, 2 are already delivered and 10 are carried, so
            // 4 are taken and the ledger goes to 6.
            int give = Mathf.Min(outstanding, from.CountItems(item, -1, true));
            if (give <= 0) continue;
            // Items leave the inventory before the ledger entry rises, both in the same loop pass.
            from.RemoveItem(item, give, -1, true);
            _nview.GetZDO().Set(LedgerKey(requirement), Delivered(requirement) + give);
            changed = true;
        }
        // The percentage is refreshed only when something moved.
        if (changed) Summarise(piece);
        return changed;
    }

    private void Summarise(Piece piece)
    {
        int wanted = 0;
        int delivered = 0;
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            wanted += Wanted(requirement);
            // Each delivery is capped at what is wanted, so the summary stays within 100. For
            // example, 10 of 10 wood and 2 of 5 stone give 12/15, which is 80.
            delivered += Mathf.Min(Wanted(requirement), Delivered(requirement));
        }
        // A target that wants nothing stores 0 rather than dividing by zero.
        _nview.GetZDO().Set(InvestedName, wanted > 0 ? Mathf.RoundToInt(100f * delivered / wanted) : 0);
    }

    // Whether nothing the piece asks for is still outstanding.
    internal bool Stocked
    {
        get
        {
            Piece piece = Target?.GetComponent<Piece>();
            // With an empty requirement list the loop finds nothing outstanding, so a target with
            // no cost is stocked at once.
            if (piece?.m_resources == null) return false;
            foreach (Piece.Requirement requirement in piece.m_resources)
                if (Outstanding(requirement) > 0) return false;
            return true;
        }
    }

    /// <summary>
    /// The first of what this piece asks for that is still missing, as far
    /// as ``Outstanding`` says, or nothing.
    /// </summary>
    internal Piece.Requirement Missing(Inventory carried)
    {
        Piece piece = Target?.GetComponent<Piece>();
        if (piece?.m_resources == null) return null;
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            int outstanding = Outstanding(requirement);
            // Requirements the ledger already covers are skipped; for the rest, carrying less than
            // the whole outstanding amount still counts as missing.
            if (outstanding <= 0) continue;
            // With no inventory, the first outstanding requirement counts as missing.
            if (carried == null
                || carried.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name, -1, true) < outstanding)
                return requirement;
        }
        return null;
    }

    /// <summary>
    /// Whether a build of this is allowed, with what is missing spoken too
    /// ---what would fail at the hand, without the cost of doing it.
    /// </summary>
    internal Outcome Would(Inventory carried)
    {
        GameObject target = Target;
        // The order of checks decides which reason is reported when several apply.
        if (target == null || !Valid) return Outcome.Impossible;
        Piece piece = target.GetComponent<Piece>();
        if (piece == null) return Outcome.Impossible;
        // Example: a ghost that is both unsupported and out of station range reports Airborne,
        // because support is checked first.
        if (!Supported()) return Outcome.Airborne;
        if (!InRangeOfStation(piece, transform.position)) return Outcome.NoStation;
        // Built needs the ledger plus what is carried to cover every requirement.
        if (Missing(carried) != null) return Outcome.Short;
        return Outcome.Built;
    }

    internal Outcome TryBuild(Inventory carried, long creator)
    {
        // Would runs first, so nothing leaves the inventory unless the whole build can go ahead.
        Outcome outcome = Would(carried);
        if (outcome != Outcome.Built) return outcome;
        Piece piece = Target.GetComponent<Piece>();
        // Each of what the piece still wants comes out of `carried` once.
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            // Only the part not yet delivered is taken. What the ledger holds is consumed by the
            // build without any refund.
            int outstanding = Outstanding(requirement);
            if (outstanding <= 0 || carried == null) continue;
            carried.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, outstanding, -1, true);
        }
        return Raise(Target, piece, creator);
    }

    /// <summary>
    /// Whether the piece would rest on something: the ground close below it,
    /// or a real piece or terrain within its reach.
    /// </summary>
    internal bool Supported()
    {
        Vector3 where = transform.position;
        // Standing within 0.6 above the ground height counts as support without any physics query.
        if (ZoneSystem.instance != null && where.y - ZoneSystem.instance.GetGroundHeight(where) <= 0.6f) return true;
        // Colliders on all of these layers are gathered, but only a built piece or terrain counts
        // as support; anything else found is passed over.
        int mask = LayerMask.GetMask("piece", "static_solid", "terrain", "Default", "Default_small", "vehicle");
        // The radius comes from Reach, so a larger target searches farther.
        foreach (Collider hit in Physics.OverlapSphere(where, Reach(), mask))
        {
            if (hit == null) continue;
            Piece piece = hit.GetComponentInParent<Piece>();
            // Other plan pieces do not support this one; only built pieces or terrain do.
            if (piece != null && piece.GetComponent<PlanPiece>() == null) return true;
            if (hit.gameObject.layer == LayerMask.NameToLayer("terrain")) return true;
        }
        return false;
    }

    // How far the target's meshes reach from its origin, with a margin,
    // kept between 1.1 and 4.
    private float Reach()
    {
        GameObject target = Target;
        // With no target, the smallest radius, 1.1, is used.
        if (target == null) return 1.1f;
        float reach = 0f;
        foreach (MeshFilter filter in target.GetComponentsInChildren<MeshFilter>(true))
        {
            Mesh mesh = filter.sharedMesh;
            if (mesh == null) continue;
            Bounds bounds = mesh.bounds;
            // The three bits of i pick min or max on each axis, giving the 8 corners of the mesh
            // bounds. They are measured in the target root's space, so child offsets count.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3(
                    (i & 1) == 0 ? bounds.min.x : bounds.max.x,
                    (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                    (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                reach = Mathf.Max(reach, target.transform.InverseTransformPoint(
                    filter.transform.TransformPoint(corner)).magnitude);
            }
        }
        // For example, a farthest corner at 2.0 gives 2.4, a 0.3 mesh is raised to 1.1, and
        // anything past 3.6 stops at 4.
        return Mathf.Clamp(reach + 0.4f, 1.1f, 4f);
    }

    internal static bool InRangeOfStation(Piece piece, Vector3 where)
    {
        // A piece with no station, or a builder set to ignore stations, is always in range.
        return piece?.m_craftingStation == null || (InnConfig.BuilderIgnoreStation?.Value ?? false)
            || CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, where);
    }

    // Replaces the plan with the real piece, at its position, rotation and
    // scale, and notes on the new piece which blueprint and site it came from.
    private Outcome Raise(GameObject target, Piece piece, long creator)
    {
        // Everything needed later is captured before the view is destroyed, since SiteId and the
        // transform cannot be read through it afterwards.
        Vector3 position = transform.position;
        Quaternion rotation = transform.rotation;
        Vector3 scale = transform.localScale;
        ZDOID siteId = SiteId;
        // Marked before the destroy so OnDestroy stays quiet and DestroyedOutright returns without
        // refunding materials already built in.
        _accountedFor = true;
        if (!_nview.IsOwner()) _nview.ClaimOwnership();
        _nview.Destroy();
        // The real piece is created after the ghost's view is destroyed, at the captured position
        // and rotation, and then given the ghost's scale.
        GameObject result = Object.Instantiate(target, position, rotation);
        result.transform.localScale = scale;
        Piece placed = result.GetComponent<Piece>();
        if (placed != null)
        {
            // siteId comes from SiteId, which is resolved through the stable key.
            SiteStake stake = SiteStake.Find(siteId);
            ZNetView resultView = result.GetComponent<ZNetView>();
            if (stake != null && stake.Valid && resultView != null && resultView.IsValid()) {
                ZDO stakeZdo = stake.GetComponent<ZNetView>().GetZDO();
                ZDO resultZdo = resultView.GetZDO();
                // Uses the site's file name if present, then its blueprint name, then empty.
                resultZdo.Set("inn_bp_file", stakeZdo.GetString("inn_site_file", stakeZdo.GetString("inn_site_bp", "")));
                // The ghost's position and rotation are the defaults when the site stored no
                // origin or rotation.
                resultZdo.Set("inn_bp_origin", stakeZdo.GetVec3("inn_site_origin", position));
                resultZdo.Set("inn_bp_rot", stakeZdo.GetQuaternion("inn_site_rot", rotation));
            }
            // The creator is whatever the caller of TryBuild passed.
            placed.SetCreator(creator, Splatform.PlatformUserID.None);
            // The real piece's own place effect plays at the captured spot.
            placed.m_placeEffect?.Create(position, rotation, null, 1f, -1, ZDOID.None);
        }
        return Outcome.Built;
    }

    /// <summary>
    /// How much of what the piece wants has been handed over, 0 to 100,
    /// which is what the hover text counts.
    /// </summary>
    internal int Invested
    {
        // Read as stored; an absent summary reads as 0.
        get => Valid ? _nview.GetZDO().GetInt(InvestedName) : 0;
        set
        {
            if (!Valid) return;
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            // Clamped at 0 only; the upper bound is not enforced here.
            _nview.GetZDO().Set(InvestedName, Mathf.Max(0, value));
        }
    }

    /// <summary>
    /// Clear this spot, giving back everything the builder has handed over.
    /// </summary>
    internal void Remove()
    {
        if (!Valid) return;
        // The refund runs while the view is still valid; the ledger is zeroed so a later read
        // finds nothing owed.
        Refund();
        // Marked before Destroy, so the destroy patch does not give the materials back a second
        // time.
        _accountedFor = true;
        if (!_nview.IsOwner()) _nview.ClaimOwnership();
        _nview.Destroy();
    }

    // Gives back what the ledger holds for each of the target's requirements,
    // and clears it.
    private void Refund()
    {
        Piece piece = Target?.GetComponent<Piece>();
        // Needs the scene for prefab lookups and a live view for the ledger; otherwise nothing is
        // given back and nothing is cleared.
        if (piece?.m_resources == null || ZNetScene.instance == null || !Valid) return;
        int total = 0;
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            int delivered = Delivered(requirement);
            if (delivered <= 0) continue;
            // The item prefab is found by the same object name that builds the ledger key.
            GameObject prefab = ZNetScene.instance.GetPrefab(requirement.m_resItem.gameObject.name);
            if (prefab != null)
            {
                ItemDrop drop = Object.Instantiate(prefab, transform.position + Vector3.up * 0.4f,
                    Quaternion.identity).GetComponent<ItemDrop>();
                if (drop?.m_itemData != null)
                {
                    // The whole delivery goes into one drop, with no cap applied here.
                    drop.m_itemData.m_stack = delivered;
                    drop.Save();
                }
                total += delivered;
            }
            // Cleared even when the item prefab could not be found.
            _nview.GetZDO().Set(LedgerKey(requirement), 0);
        }
        // The summary is reset too, so Invested reads 0 after a refund.
        _nview.GetZDO().Set(InvestedName, 0);
        if (total > 0)
            Diagnostics.Log($"Innangard[plan]: gave back {total} item(s) from a cancelled plan piece");
    }

    /// <summary>
    /// Short: something is still missing; NoStation: the required station is out of range;
    /// Airborne: nothing holds it up; Impossible: there is no usable target.
    /// </summary>
    internal enum Outcome
    {
        Built,
        Short,
        NoStation,
        Airborne,
        Impossible
    }
}

/// <summary>
/// Every destroy through ZNetScene.Destroy passes here first; Remove and Raise set the flag
/// beforehand, so for them DestroyedOutright returns at once.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Destroy))]
internal static class PlanPieceDestroyedPatch
{
    [HarmonyPrefix]
    private static void Prefix(GameObject go)
    {
        // The set check avoids any per-object work for the many destroys that are not plans. This
        // runs before the scene destroys the object, while its ZDO can still be read.
        if (PlanPiece.Objects.Count == 0 || go == null) return;
        try
        {
            // Membership in the id set decides before any component search is made.
            if (go == null || !PlanPiece.Objects.Contains(go.GetInstanceID())) return;
            PlanPiece piece = go.GetComponent<PlanPiece>();
            if (piece != null) piece.DestroyedOutright();
        }
        catch (System.Exception exception)
        {
            // Any failure is logged and swallowed, and the prefix returns nothing, so the scene's
            // own destroy still goes ahead.
            Diagnostics.Log("Innangard[plan]: could not settle a planned piece being destroyed: " + exception.Message);
        }
    }
}
