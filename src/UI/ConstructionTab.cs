/*
 * Shows what a settlement still has to build and mend, plus the blueprint library, with no buttons
 * that act. Each Refresh first counts damaged player-placed pieces near the stone, then gathers
 * the building sites on this settlement's ground into _here. It sorts those sites, fills one
 * pooled card per site, and rebuilds the blueprint list. Damage and sites both count only where
 * this stone is the nearest one, so settlements that sit close together do not share entries.
 */
using System.Collections.Generic;
using Innangard.Blueprints;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    // The settlement's construction page: damaged structures, building sites with what they still need, and the
    // saved blueprints. Nothing here is built on command; it only shows the state.
    internal sealed class ConstructionTab : IPanelTab
    {
        // How far from the stone damaged structures are counted.
        private const float RepairReach = 120f;

        // How far from the stone building sites are gathered.
        private const float SiteReach = 200f;

        /// <summary>
        /// Passed to SceneObjectCache.Get as its argument when CountDamaged collects WearNTear
        /// pieces.
        /// </summary>
        private const float CacheFor = 2f;

        private Text _summary;
        private Text _damaged;
        private Text _noBuilder;
        private Text _noSites;
        private RowPool<SiteCard> _sites;
        private Text _noBlueprints;
        private RowPool<BlueprintRow> _blueprints;
        private Frithstone _frithstone;

        /// <summary>
        /// Rebuilt by every Gather and then sorted; card i in _sites always shows _here[i].
        /// </summary>
        private readonly List<SiteStake> _here = new List<SiteStake>();
        /// <summary>
        /// Rebuilt on every refresh from the library's known names, then sorted for display.
        /// </summary>
        private readonly List<BlueprintLibrary.Summary> _saved = new List<BlueprintLibrary.Summary>();

        public string LabelKey { get { return "$inn_panel_tab_construction"; } }
        /// <summary>
        /// A missing config entry counts as enabled, so the tab only hides when the setting is
        /// present and off.
        /// </summary>
        public bool Available { get { return InnConfig.BuilderEnabled == null || InnConfig.BuilderEnabled.Value; } }

        public void Build(RectTransform body)
        {
            var stack = InnangardGui.Stack(body, 6f, false, TextAnchor.UpperLeft, true);

            // Summary and damage count on one row.
            var head = InnangardGui.Row(stack, string.Empty, 30f);
            _summary = head.Label;
            _damaged = head.Value(320f, 16, TextAnchor.MiddleRight);

            // Built hidden-or-shown per refresh; its text is fixed here and never changes.
            _noBuilder = InnangardGui.Note(stack, Localization.instance.Localize("$inn_panel_no_builder"));
            _noBuilder.color = InnangardGui.Warning;

            // The sites and blueprints area takes all height left under the summary and warning; a
            // preferred width of 0 keeps long content from widening the panel.
            var area = InnangardGui.Stack(stack, 0f, false, TextAnchor.UpperLeft, true);
            var fits = area.gameObject.AddComponent<LayoutElement>();
            fits.flexibleWidth = 1f;
            fits.flexibleHeight = 1f;
            fits.minWidth = 0f;
            fits.preferredWidth = 0f;
            var scroll = InnangardGui.Scroller(area, 8f);

            _noSites = InnangardGui.Note(scroll, Localization.instance.Localize("$inn_panel_no_sites"));
            _sites = new RowPool<SiteCard>(InnangardGui.Stack(scroll, 8f, false, TextAnchor.UpperLeft, true), SiteCard.Make, card => card.Root.gameObject);

            // The saved blueprints come last.
            var blueprints = InnangardGui.Card(InnangardGui.Section(scroll, "$inn_panel_blueprints"), 2f);
            _noBlueprints = InnangardGui.Note(blueprints, Localization.instance.Localize("$inn_panel_no_blueprints"));
            _blueprints = new RowPool<BlueprintRow>(InnangardGui.Stack(blueprints, 2f, false, TextAnchor.UpperLeft, true), BlueprintRow.Make, row => row.Root.gameObject);
        }

        /// <summary>
        /// The library is queried with true when the tab opens, while each refresh queries it with
        /// false.
        /// </summary>
        public void Opened(Frithstone frithstone)
        {
            BlueprintLibrary.Known(true);
            Refresh(frithstone);
        }

        public void Refresh(Frithstone frithstone)
        {
            // A null stone leaves whatever the page last showed on screen.
            if (frithstone == null) { return; }
            _frithstone = frithstone;

            int damaged = CountDamaged(frithstone);
            _damaged.text = string.Format(Localization.instance.Localize("$inn_panel_damaged"), damaged);
            _damaged.color = damaged > 0 ? InnangardGui.Warning : InnangardGui.Muted;

            // Must run before anything below reads _here: the warning, the summary, the empty note
            // and the cards.
            Gather(frithstone);
            bool noBuilder = !HasBuilder(frithstone);
            // The warning only shows when there is work; with no builder, 0 damaged and no sites
            // it stays hidden.
            _noBuilder.gameObject.SetActive(noBuilder && (damaged > 0 || _here.Count > 0));

            int missing = 0;
            // For example, two sites with 3 and 5 ghosts left give missing = 8, and the summary
            // reads 2 sites, 8 pieces.
            foreach (SiteStake stake in _here) { missing += stake.Ghosts().Count; }
            _summary.text = string.Format(Localization.instance.Localize("$inn_panel_sites_summary"), _here.Count, missing);

            _noSites.gameObject.SetActive(_here.Count == 0);

            Vector3 home = frithstone.transform.position;
            for (int i = 0; i < _here.Count; i++)
            {
                // The distance is horizontal only, so a site on a hill above the stone reads no
                // farther away. noBuilder is passed so the card can drop its blocked line.
                _sites.At(i).Show(_here[i], Utils.DistanceXZ(_here[i].transform.position, home), noBuilder);
            }
            // Rows left over from a longer earlier list are hidden, not destroyed; with 5 sites
            // before and 3 now, rows 3 and 4 are hidden.
            _sites.HideFrom(_here.Count);

            RefreshBlueprints();
        }

        private void RefreshBlueprints()
        {
            _saved.Clear();

            foreach (string name in BlueprintLibrary.Known(false))
            {
                _saved.Add(BlueprintLibrary.Describe(name));
            }

            // By where it came from first, then alphabetically by its readable name.
            _saved.Sort(delegate (BlueprintLibrary.Summary left, BlueprintLibrary.Summary right)
            {
                // Enum CompareTo orders by underlying value. A tie falls to the readable name,
                // compared case-insensitively in the current culture.
                int order = left.Source.CompareTo(right.Source);
                return order != 0 ? order : string.Compare(BuildersHammer.Readable(left.Name), BuildersHammer.Readable(right.Name), System.StringComparison.CurrentCultureIgnoreCase);
            });

            _noBlueprints.gameObject.SetActive(_saved.Count == 0);
            for (int i = 0; i < _saved.Count; i++) { _blueprints.At(i).Show(_saved[i]); }
            _blueprints.HideFrom(_saved.Count);
        }

        // Player-placed structures on this settlement's ground that are below the repair threshold.
        private static int CountDamaged(Frithstone frithstone)
        {
            int damaged = 0;
            foreach (WearNTear wnt in SceneObjectCache.Get<WearNTear>(CacheFor))
            {
                if (wnt == null) { continue; }
                if (Vector3.Distance(wnt.transform.position, frithstone.transform.position) > RepairReach) { continue; }
                // Pieces at or above the threshold are healthy enough and are not counted.
                if (StructureRepair.Fraction(wnt) >= StructureRepair.Threshold) { continue; }
                // Pieces carrying a PlanPiece are left out, so unbuilt plan pieces do not count as
                // damage.
                if (wnt.GetComponent<PlanPiece>() != null) { continue; }
                Piece piece = wnt.GetComponent<Piece>();
                if (piece == null || !piece.IsPlacedByPlayer()) { continue; }
                // A piece within reach of this stone but nearer another stone belongs to that
                // settlement and is skipped.
                if (!Ours(frithstone, wnt.transform.position)) { continue; }

                // Only what this settlement is allowed to mend.
                long builder = piece.GetCreator();
                // The check uses the settlement owner, the piece's creator and its position; a
                // piece that fails it is not counted.
                if (!SettlementPermission.Allows(frithstone.OwnerId, builder, frithstone.transform.position)) { continue; }
                damaged++;
            }
            return damaged;
        }

        // The settlement's own ground: the point's nearest stone is this one.
        private static bool Ours(Frithstone frithstone, Vector3 point)
        {
            // With two stones 100 apart, a point 40 from this one and 60 from the other is ours;
            // at 60 and 40 it is not.
            return Frithstone.NearestTo(point, 0L) == frithstone;
        }

        private static bool HasBuilder(Frithstone frithstone)
        {
            // True as soon as any non-null resident currently holds the Builder role.
            foreach (SettlerController resident in frithstone.Residents())
            {
                if (resident != null && resident.CurrentRole == SettlerRole.Builder) { return true; }
            }
            return false;
        }

        // The building sites within reach that stand on this settlement's own ground.
        private void Gather(Frithstone frithstone)
        {
            _here.Clear();
            Vector3 home = frithstone.transform.position;

            foreach (SiteStake stake in SiteStake.Instances)
            {
                // Destroyed or invalid stakes can stay in Instances, so they are filtered here.
                if (stake == null || !stake.Valid) { continue; }
                // Sites are gathered farther out (200) than damage is counted (120).
                if (Vector3.Distance(stake.transform.position, home) > SiteReach) { continue; }
                if (!Ours(frithstone, stake.transform.position)) { continue; }
                _here.Add(stake);
            }

            // Blocked first: it is the one a manager has to go and fix. Then nearest.
            _here.Sort(delegate (SiteStake first, SiteStake second)
            {
                // Example: a blocked site 50 away comes before an unblocked one 10 away. Between
                // two of the same state, the nearer one wins.
                bool aBlocked = first.State == 1;
                bool bBlocked = second.State == 1;
                if (aBlocked != bBlocked) { return aBlocked ? -1 : 1; }
                // Horizontal distance, matching the distance printed on each card.
                return Utils.DistanceXZ(first.transform.position, home).CompareTo(Utils.DistanceXZ(second.transform.position, home));
            });
        }

        // One building site. Nothing here is a button: the card says what is left and why it stopped.
        private sealed class SiteCard
        {
            internal RectTransform Root;
            private Text _name;
            private Text _remaining;
            private Text _blocked;
            private Text _owing;
            private Text _where;

            /// <summary>
            /// Head row with the name on the left and the distance on the right, then three notes
            /// under it: remaining, blocked reason and owed materials.
            /// </summary>
            internal static SiteCard Make(RectTransform parent)
            {
                RectTransform card = InnangardGui.Card(parent, 2f);
                var head = InnangardGui.Row(card, string.Empty, 26f);
                return new SiteCard
                {
                    Root = card,
                    _name = head.Label,
                    _where = head.Value(110f, 16, TextAnchor.MiddleRight),
                    _remaining = InnangardGui.Note(card, string.Empty),
                    _blocked = Warned(InnangardGui.Note(card, string.Empty)),
                    _owing = InnangardGui.Note(card, string.Empty)
                };
            }

            private static Text Warned(Text text)
            {
                text.color = InnangardGui.Warning;
                return text;
            }

            internal void Show(SiteStake site, float away, bool noBuilder)
            {
                // The distance is rounded to a whole number, so 37.6 prints as 38.
                _where.text = string.Format(Localization.instance.Localize("$inn_site_where"), Mathf.RoundToInt(away));
                _name.text = BuildersHammer.Readable(site.BlueprintName);
                _remaining.text = string.Format(Localization.instance.Localize("$inn_site_remaining"), site.Ghosts().Count);

                // With no builder, the missing builder warning stands in for the blocked reason.
                bool blocked = site.State == SiteStake.StateBlocked && !noBuilder;
                _blocked.gameObject.SetActive(blocked);
                if (blocked)
                {
                    string why = site.Reason;
                    // A non-empty reason is itself passed to Localize; an empty one falls back to
                    // the generic blocked text.
                    _blocked.text = Localization.instance.Localize(string.IsNullOrEmpty(why) ? "$inn_site_blocked" : why);
                }

                string owing = site.Owing();
                // The owed line is hidden when Owing returns null or empty; the ?? keeps the text
                // non-null in that case.
                _owing.gameObject.SetActive(!string.IsNullOrEmpty(owing));
                _owing.text = owing ?? string.Empty;
            }
        }

        // One saved blueprint: name, size and where it came from.
        private sealed class BlueprintRow
        {
            internal RectTransform Root;
            private Text _name;
            private Text _pieces;
            private Text _source;

            internal static BlueprintRow Make(RectTransform parent)
            {
                var widget = InnangardGui.Row(parent, string.Empty, 30f);
                // Name on the left, then a 120-wide piece count and a 96-wide centred source
                // label.
                var row = new BlueprintRow { Root = widget.Root, _name = widget.Label, _pieces = widget.Value(120f, 14, TextAnchor.MiddleRight), _source = widget.Value(96f, 13, TextAnchor.MiddleCenter) };

                // How to delete a blueprint is explained on the row itself.
                InnangardGui.Hint(row._source, "$inn_bp_delete_hint");
                return row;
            }

            internal void Show(BlueprintLibrary.Summary blueprint)
            {
                _name.text = BuildersHammer.Readable(blueprint.Name);
                _pieces.text = string.Format(Localization.instance.Localize("$inn_blueprint_pieces"), blueprint.Pieces);
                // Any source other than Saved or BuiltIn shows the planbuild label.
                _source.text = Localization.instance.Localize(
                    blueprint.Source == BlueprintLibrary.Source.Saved ? "$inn_bp_source_saved"
                        : blueprint.Source == BlueprintLibrary.Source.BuiltIn ? "$inn_bp_source_builtin" : "$inn_bp_source_planbuild");
            }
        }
    }
}
