/*
 * Keeps a networked ghost of a planned building piece, with all of its state on its own record:
 * the target prefab's hash, the owning site's id, a per-item delivery ledger and a percentage
 * summary. Awake and OnDestroy keep the static Instances list current. OnDestroy also notes in
 * Broken the site of any ghost that vanished, record and all, without being built or removed.
 * Resources come in through Invest, which moves items from an inventory into the ledger and then
 * refreshes the summary. Would and TryBuild check support, station range and carried goods before
 * Raise swaps the ghost for the real prefab, and Remove refunds the ledger as dropped items before
 * destroying the ghost.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Blueprints
{
    /// <summary>
    /// One bit of a planned build. It looks like the real thing as a shell,
    /// holds nothing up, sits on no collider and cannot be damaged. Hammering
    /// at it lets someone put resource into it by hand, and once everything
    /// has been put in it turns into the real piece: the sound, the dust and
    /// the construction belong to the real piece and nothing here.
    /// </summary>
    internal sealed class PlanPiece : MonoBehaviour, Hoverable
    {
        /// <summary>
        /// Every live ghost, added in Awake and dropped in OnDestroy, so the list holds only ghosts
        /// still in the scene.
        /// </summary>
        internal static readonly List<PlanPiece> Instances = new List<PlanPiece>();

        /// <summary>Sites whose plan piece went without being built or
        /// cancelled, and whose record went with it.</summary>
        internal static readonly HashSet<ZDOID> Broken = new HashSet<ZDOID>();
        /// <summary>
        /// The network view whose record carries all of this ghost's state; readers check Valid
        /// before touching it.
        /// </summary>
        private ZNetView _nview;
        /// <summary>
        /// Set by Raise and Remove just before the view is destroyed, so OnDestroy can tell a
        /// deliberate end from any other.
        /// </summary>
        private bool _accountedFor;

        /// <summary>How close someone has to be to see what this is rather
        /// than nothing at all.</summary>
        private const float TellingRange = 8f;

        internal bool AccountedFor { get { return _accountedFor; } }
        /// <summary>
        /// False once the view is gone, which makes every record-backed property read as 0 or None.
        /// </summary>
        internal bool Valid { get { return _nview != null && _nview.IsValid(); } }

        /// <summary>What this will become.</summary>
        internal int TargetHash
        {
            // Stable hash of the target prefab's name as written by Configure; 0 with no view or
            // no configuration, which Target treats as having no target.
            get { return Valid ? _nview.GetZDO().GetInt("inn_plan_prefab", 0) : 0; }
        }
        internal ZDOID SiteId
        {
            // ZDOID.None when the view is gone, so callers can test against None rather than null.
            get { return Valid ? _nview.GetZDO().GetZDOID("inn_plan_site") : ZDOID.None; }
        }
        internal GameObject Target
        {
            get
            {
                // Resolved afresh on every read, so each use of Target is a prefab lookup; null
                // before the scene exists or for an unconfigured ghost.
                if (ZNetScene.instance == null || TargetHash == 0)
                {
                    return null;
                }
                return ZNetScene.instance.GetPrefab(TargetHash);
            }
        }

        private void Awake()
        {
            Instances.Add(this);
            _nview = GetComponent<ZNetView>();
        }

        private void OnDestroy()
        {
            // Removed before logging, so the count in the message excludes this ghost.
            Instances.Remove(this);

            if (_accountedFor)
            {
                return;
            }

            /*
             * It went for another reason. If its record went too, the site is
             * noted so that the missing piece can be dealt with later.
             *
             * Say something either way: an unexplained vanishing is then
             * distinguishable from one that was noticed and resolved.
             */
            ZDO zdo = _nview != null ? _nview.GetZDO() : null;

            // The record counts as kept when the ZDO manager is gone or still knows this id; with
            // no ZDO at all it counts as lost.
            bool recordKept = zdo != null
                      && (ZDOMan.instance == null || ZDOMan.instance.GetZDO(zdo.m_uid) != null);

            Diagnostics.Log(
                "Innangard[plan]: a planned piece went without being built or cancelled at "
                + transform.position + " (record kept: " + recordKept
                + ", " + Instances.Count + " left)");

            // Only a lost record is noted, and only when it names a site; a ghost whose site was
            // never set leaves Broken unchanged.
            if (!recordKept && zdo != null)
            {
                ZDOID site = zdo.GetZDOID("inn_plan_site");
                if (site != ZDOID.None)
                {
                    Broken.Add(site);
                }
            }
        }

        /// <summary>Called when this plan is adopted by a different site.</summary>
        internal void Rebind(ZDOID siteId)
        {
            if (!Valid) return;
            // Ownership is claimed before the write, the same order Remove and Raise follow.
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            _nview.GetZDO().Set("inn_plan_site", siteId);
        }

        /// <summary>
        /// Writes what a newly placed ghost needs on its record: the target's name hash, the site,
        /// and a zero summary; per-item ledger entries are absent and read as 0.
        /// </summary>
        internal static void Configure(ZDO zdo, GameObject target, ZDOID siteId)
        {
            zdo.Set("inn_plan_prefab", target.name.GetStableHashCode());
            zdo.Set("inn_plan_site", siteId);
            zdo.Set("inn_plan_res", 0);
        }

        // --- hover --------------------------------------------------------

        private bool WorthNaming()
        {
            // Both hover methods return empty with no local player or beyond 8 metres, so the
            // ghost shows no text at a distance.
            Player me = Player.m_localPlayer;
            return me != null
                   && Vector3.Distance(me.transform.position, transform.position) <= TellingRange;
        }

        /// <summary>Cursor label: the name of the piece this will become.</summary>
        public string GetHoverName()
        {
            if (!WorthNaming()) return string.Empty;
            // A ghost whose target prefab can't be found still names itself, as a question mark,
            // within range.
            if (Target == null) return "?";
            /*
             * m_name is "$inn_plan_planned" on the shell (PlanPieceDB sets it);
             * the target's friendly Piece.m_name is what this label is for.
             */
            Piece target = Target.GetComponent<Piece>();
            // Falls back to the prefab's object name when the target has no Piece component.
            return Localization.instance.Localize(
                target?.m_name ?? Target.name);
        }

        public float GetHoverOffset() { return 0f; }

        public string GetHoverText()
        {
            if (!WorthNaming()) return string.Empty;
            if (Target == null) return Localization.instance.Localize("$inn_plan_unknown");

            // The label stacks a fixed heading, the target's name, an optional support warning and
            // two fixed lines, one per row.
            string text = Localization.instance.Localize("$inn_plan_planned") + "\n" + GetHoverName();

            if (!Supported())
            {
                text += "\n" + Localization.instance.Localize("$inn_plan_needs_support");
            }

            text += "\n" + Localization.instance.Localize("$inn_plan_at_stake");
            return text + "\n" + Localization.instance.Localize("$inn_plan_remove_all");
        }

        // --- investing ----------------------------------------------------

        /// <summary>
        /// How much of that one resource this plan needs on paper, taken from
        /// the requirement's own amount and never negative.
        /// </summary>
        internal static int Wanted(Piece.Requirement requirement)
        {
            return requirement?.m_resItem?.m_itemData?.m_shared == null
                ? 0
                : Mathf.Max(0, requirement.m_amount);
        }

        /// <summary>Per-resource delivered so far, kept on the ZDO as an int
        /// per <c>m_resItem.gameObject.name</c>.</summary>
        private static string LedgerKey(Piece.Requirement requirement)
        {
            // Keyed by the item prefab's object name, so two requirements for the same item share
            // one entry.
            return "inn_plan_res_" + requirement.m_resItem.gameObject.name;
        }

        internal int Delivered(Piece.Requirement requirement)
        {
            // With no view or no item prefab nothing counts as delivered, and an absent entry
            // reads as 0.
            return Valid && requirement?.m_resItem != null
                ? _nview.GetZDO().GetInt(LedgerKey(requirement), 0)
                : 0;
        }

        /// <summary>What that resource still lacks to supply the wanted count.</summary>
        internal int Outstanding(Piece.Requirement requirement)
        {
            // Example: wanted 5 and delivered 7 gives 0 rather than -2, so an overfilled entry
            // never shows as owing.
            return Mathf.Max(0, Wanted(requirement) - Delivered(requirement));
        }

        /// <summary>
        /// Hands over what this needs from one inventory. Returns whether
        /// anything moved.
        /// </summary>
        internal bool Invest(Inventory from)
        {
            // The target's requirements are what the ledger tracks, since the ghost's own Piece
            // has none.
            Piece target = Target?.GetComponent<Piece>();
            if (target?.m_resources == null || from == null || !Valid)
            {
                return false;
            }

            /*
             * Only the owner of the record may write to it, so ownership is
             * taken first.
             */
            if (!Ownership.Take(_nview))
            {
                return false;
            }

            bool moved = false;

            foreach (Piece.Requirement requirement in target.m_resources)
            {
                int outstanding = Outstanding(requirement);
                if (outstanding <= 0)
                {
                    continue;
                }

                string itemName = requirement.m_resItem.m_itemData.m_shared.m_name;
                int have = from.CountItems(itemName);
                // Example: 6 wanted, 2 delivered and 3 carried gives outstanding 4 and give 3, and
                // the ledger entry then reads 5.
                int give = Mathf.Min(outstanding, have);
                if (give <= 0)
                {
                    continue;
                }

                // Items leave the inventory before the ledger entry rises, both in the same loop
                // pass.
                from.RemoveItem(itemName, give);
                _nview.GetZDO().Set(LedgerKey(requirement), Delivered(requirement) + give);
                moved = true;
            }

            if (moved)
            {
                // The percentage is refreshed only when something moved.
                Summarise(target);
            }

            return moved;
        }

        /// <summary>
        /// Aggregate progress as a percentage, computed from the per-resource
        /// ledger.
        /// </summary>
        private void Summarise(Piece piece)
        {
            // Example: wanted 4 and 6, delivered 4 and 3, gives 7 of 10, stored as 70; a target
            // that wants nothing stores 0 rather than dividing by zero.
            int wanted = 0, invested = 0;
            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                wanted += Wanted(requirement);
                invested += Mathf.Min(Wanted(requirement), Delivered(requirement));
            }

            _nview.GetZDO().Set("inn_plan_res",
                wanted > 0 ? Mathf.RoundToInt(100f * invested / wanted) : 0);
        }

        /// <summary>Whether enough of every resource has been put in.</summary>
        internal bool Stocked
        {
            get
            {
                Piece target = Target?.GetComponent<Piece>();
                if (target?.m_resources == null)
                {
                    return false;
                }

                // An empty requirement list falls through to true, so a target with no cost is
                // stocked at once.
                foreach (Piece.Requirement requirement in target.m_resources)
                {
                    if (Outstanding(requirement) > 0)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>The first resource still missing, for telling someone what
        /// a hand is waiting for.</summary>
        internal Piece.Requirement Missing(Inventory carried)
        {
            Piece target = Target?.GetComponent<Piece>();
            if (target?.m_resources == null)
            {
                return null;
            }

            foreach (Piece.Requirement requirement in target.m_resources)
            {
                int outstanding = Outstanding(requirement);

                // A requirement is missing when the carried stack can't cover all that is
                // outstanding, so a partial carry still counts as missing; with no inventory, the
                // first outstanding requirement is returned.
                if (outstanding > 0
                    && (carried == null
                        || carried.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < outstanding))
                {
                    return requirement;
                }
            }

            return null;
        }

        /// <summary>
        /// Short: something is still missing; NoStation: the required station is out of range;
        /// Airborne: nothing holds it up; Impossible: there is no usable target.
        /// </summary>
        internal enum Outcome { Built, Short, NoStation, Airborne, Impossible }

        /// <summary>What a hit would do to this piece, asked without doing it -
        /// so the hammer can say WHY nothing happened. Checks the station before
        /// consuming anything.</summary>
        internal Outcome Would(Inventory carried)
        {
            GameObject target = Target;
            // The checks run in this order, so a ghost both unsupported and out of station range
            // reports Airborne.
            if (target == null || !Valid)
            {
                return Outcome.Impossible;
            }

            Piece piece = target.GetComponent<Piece>();
            if (piece == null)
            {
                return Outcome.Impossible;
            }

            if (!Supported())
            {
                return Outcome.Airborne;
            }

            if (!InRangeOfStation(piece, transform.position))
            {
                return Outcome.NoStation;
            }

            // Built needs the ledger plus what is carried to cover every requirement.
            return Missing(carried) == null ? Outcome.Built : Outcome.Short;
        }

        /// <summary>
        /// Hitting the ghost. Takes whatever the target piece still lacks from
        /// what is carried and raises the real piece.
        /// </summary>
        internal Outcome TryBuild(Inventory carried, long creator)
        {
            // Would runs first, so nothing is taken from the inventory unless the whole build can
            // go ahead.
            Outcome would = Would(carried);
            if (would != Outcome.Built)
            {
                return would;
            }

            GameObject target = Target;
            Piece piece = target.GetComponent<Piece>();

            // Only the outstanding part is taken; what the ledger already holds goes into the
            // build with no refund.
            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                int outstanding = Outstanding(requirement);
                if (outstanding > 0 && carried != null)
                {
                    carried.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, outstanding);
                }
            }

            return Raise(target, piece, creator);
        }

        /// <summary>
        /// Whether this piece rests on something that is actually there. A
        /// plan may hang in the air, but the real piece will not be made
        /// until it does not - so nobody pays for stone that would have to be
        /// knocked off again.
        ///
        /// Close to the ground counts; otherwise a real piece or terrain has to
        /// be within the reach of the piece's own mesh.
        /// </summary>
        internal bool Supported()
        {
            Vector3 at = transform.position;

            // Example: a ghost 0.5 above ground height counts as supported with no physics query,
            // while one at 0.7 needs the sphere test.
            if (ZoneSystem.instance != null && at.y - ZoneSystem.instance.GetGroundHeight(at) <= 0.6f)
            {
                return true;
            }

            int layers = LayerMask.GetMask("piece", "static_solid", "terrain",
                                           "Default", "Default_small", "vehicle");

            // The sphere radius comes from Reach, so a larger target looks farther for something
            // to rest on.
            foreach (Collider hit in Physics.OverlapSphere(at, Reach(), layers))
            {
                if (hit == null)
                {
                    continue;
                }

                Piece piece = hit.GetComponentInParent<Piece>();
                // Other ghosts carry a Piece as well, so they are skipped; only a piece without a
                // PlanPiece gives support.
                if (piece != null && piece.GetComponent<PlanPiece>() == null)
                {
                    return true;
                }

                if (hit.gameObject.layer == LayerMask.NameToLayer("terrain"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>How far this piece's own mesh reaches, in metres - the
        /// radius within which something has to be there to hold it.</summary>
        private float Reach()
        {
            // With no target, the smallest radius, 1.1, is used.
            GameObject prefab = Target;
            if (prefab == null)
            {
                return 1.1f;
            }

            // Example: a farthest corner 1.5 from the root gives 1.9; small meshes are raised to
            // 1.1, and anything beyond 3.6 stops at 4.
            float reach = 0f;

            foreach (MeshFilter mesh in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh shared = mesh.sharedMesh;
                if (shared == null)
                {
                    continue;
                }

                Bounds bounds = shared.bounds;

                // Bits 0, 1 and 2 of corner pick min or max on x, y and z, covering all eight
                // corners of the bounds.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = new Vector3(
                        (corner & 1) == 0 ? bounds.min.x : bounds.max.x,
                        (corner & 2) == 0 ? bounds.min.y : bounds.max.y,
                        (corner & 4) == 0 ? bounds.min.z : bounds.max.z);

                    // Each corner goes from the child mesh's space into the prefab root's, so a
                    // child placed off-centre counts at its true distance.
                    reach = Mathf.Max(
                        reach,
                        prefab.transform.InverseTransformPoint(
                            mesh.transform.TransformPoint(point)).magnitude);
                }
            }

            // A little longer than the mesh, for the ground it gets set into.
            return Mathf.Clamp(reach + 0.4f, 1.1f, 4f);
        }

        /// <summary>Whether the crafting station the finished piece needs is
        /// in range of <paramref name="where"/>. Always true when the piece
        /// needs none or the configuration says to ignore stations.</summary>
        internal static bool InRangeOfStation(Piece piece, Vector3 where)
        {
            if (piece?.m_craftingStation == null || InnConfig.BuilderIgnoreStation?.Value == true)
            {
                return true;
            }

            /*
             * Where the hit lands, not where the ghost happens to be: a
             * station that reaches the site is enough.
             */
            return CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, where) != null;
        }

        private Outcome Raise(GameObject target, Piece piece, long creator)
        {
            // Position, rotation, scale and site are captured first, so the real piece lands
            // exactly where the ghost stood and at its scale.
            Vector3 at = transform.position;
            Quaternion rot = transform.rotation;
            Vector3 scale = transform.localScale;
            ZDOID siteId = SiteId;

            // Set before the destroy, so OnDestroy treats this as a deliberate end: it logs
            // nothing and notes no broken site.
            _accountedFor = true;

            if (!_nview.IsOwner())
            {
                _nview.ClaimOwnership();
            }

            // The ghost's networked destroy comes before the real piece is created at the same
            // spot.
            _nview.Destroy();

            GameObject piece_go = UnityEngine.Object.Instantiate(target, at, rot);
            piece_go.transform.localScale = scale;

            Piece made = piece_go.GetComponent<Piece>();
            if (made != null)
            {
                /*
                 * The finished block remembers both the file it came from and
                 * where that copy was put - so wrecking the real thing later
                 * is recognised for what it is, and the nearby record can be
                 * put back where it was.
                 */
                SiteStake stake = SiteStake.Find(siteId);
                ZNetView made_view = piece_go.GetComponent<ZNetView>();

                if (stake != null && stake.Valid && made_view != null && made_view.IsValid())
                {
                    ZDO site = stake.GetComponent<ZNetView>().GetZDO();
                    ZDO them = made_view.GetZDO();

                    // Uses the site's inn_site_file string, else its inn_site_bp string, else an
                    // empty string.
                    them.Set("inn_bp_file", site.GetString(
                        "inn_site_file", site.GetString("inn_site_bp", "")));
                    // The ghost's own position and rotation are the defaults when the site stored
                    // none.
                    them.Set("inn_bp_origin", site.GetVec3("inn_site_origin", at));
                    them.Set("inn_bp_rot", site.GetQuaternion("inn_site_rot", rot));
                }

                // The creator is whatever the caller of TryBuild passed.
                made.SetCreator(creator, Splatform.PlatformUserID.None);
                // The real piece's own place effect plays at the captured spot.
                made.m_placeEffect?.Create(at, rot);
            }

            return Outcome.Built;
        }

        /// <summary>Resource invested, as an integer percentage.</summary>
        internal int Invested
        {
            // Read as stored; only the setter clamps, and only below 0.
            get { return Valid ? _nview.GetZDO().GetInt("inn_plan_res", 0) : 0; }
            set
            {
                if (Valid)
                {
                    if (!_nview.IsOwner()) _nview.ClaimOwnership();
                    _nview.GetZDO().Set("inn_plan_res", Mathf.Max(0, value));
                }
            }
        }

        /// <summary>
        /// Takes the ghost away and gives back whatever had been put into it.
        /// </summary>
        internal void Remove()
        {
            if (!Valid)
            {
                return;
            }

            // Refund runs while the view is still valid, because it reads the ledger through the
            // record.
            Refund();

            // Marked before the destroy, so OnDestroy logs nothing and notes no broken site.
            _accountedFor = true;

            if (!_nview.IsOwner())
            {
                _nview.ClaimOwnership();
            }

            _nview.Destroy();
        }

        /// <summary>
        /// Give back what was delivered onto this plan, as dropped items - one
        /// drop per resource, holding the ledger's delivered amount.
        /// </summary>
        private void Refund()
        {
            Piece piece = Target?.GetComponent<Piece>();
            if (piece?.m_resources == null || ZNetScene.instance == null || !Valid)
            {
                return;
            }

            ZDO zdo = _nview.GetZDO();
            int given = 0;

            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                int amount = Delivered(requirement);
                if (amount <= 0)
                {
                    continue;
                }

                // The item prefab is found by the same object name that builds the ledger key.
                GameObject item = ZNetScene.instance.GetPrefab(requirement.m_resItem.gameObject.name);
                if (item != null)
                {
                    GameObject drop = UnityEngine.Object.Instantiate(
                        item, transform.position + Vector3.up * 0.4f, Quaternion.identity);

                    ItemDrop itemdrop = drop.GetComponent<ItemDrop>();
                    if (itemdrop?.m_itemData != null)
                    {
                        // The whole delivered amount goes into one drop as a single stack, with no
                        // cap applied here.
                        itemdrop.m_itemData.m_stack = amount;
                        itemdrop.Save();
                    }

                    given += amount;
                }

                // The entry is cleared even when no prefab was found, so a second refund gives
                // nothing.
                zdo.Set(LedgerKey(requirement), 0);
            }

            // The summary is reset as well, so Invested reads 0 afterwards.
            zdo.Set("inn_plan_res", 0);

            if (given > 0)
            {
                Diagnostics.Log("Innangard[plan]: gave back " + given + " item(s) from a cancelled plan piece");
            }
        }
    }
}
