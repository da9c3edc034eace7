/*
 * Summarises building work around a frithstone. It counts player-built pieces within 120 metres
 * that are worn below the repair threshold, and warns when no builder lives there to mend them. It
 * also lists the site stakes within 200 metres that still have ghost pieces to place. Refresh
 * counts damage first, then Gather collects and sorts the nearby sites into _here. Their ghosts
 * are summed for the summary, and each site goes to a pooled SiteCard together with its flat
 * distance from the stone.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Innangard.Blueprints;

namespace Innangard.UI;

// What still needs building near the frithstone and why it is waiting.
internal sealed class ConstructionTab : IPanelTab
{
    /// <summary>
    /// Both reaches are full 3D distances from the stone, while the distances shown and used for
    /// sorting ignore height.
    /// </summary>
    private const float RepairReach = 120f;
    private const float SiteReach = 200f;
    private const float CacheFor = 2f;

    private Text _summary;
    private Text _damaged;
    private Text _noBuilder;
    private Text _noSites;
    private RowPool<SiteCard> _sites;
    /// <summary>
    /// Reused list of the sites last gathered, kept in display order.
    /// </summary>
    private readonly List<SiteStake> _here = new();

    public string LabelKey => "$inn_panel_tab_construction";
    /// <summary>
    /// A missing setting counts as enabled; only an explicit false hides the tab.
    /// </summary>
    public bool Available => InnConfig.BuilderEnabled?.Value is not false;

    public void Build(RectTransform body)
    {
        var content = InnangardGui.Stack(body, 6f, scroll: false);
        var top = InnangardGui.Row(content, string.Empty, 30f);
        _summary = top.Label;
        _damaged = top.Value(320f, 16, TextAnchor.MiddleRight);
        _noBuilder = InnangardGui.Note(content, Localization.instance.Localize("$inn_panel_no_builder"));
        _noBuilder.color = InnangardGui.Warning;
        var listArea = InnangardGui.Stack(content, 0f, scroll: false);
        var listLayout = listArea.gameObject.AddComponent<LayoutElement>();
        listLayout.flexibleWidth = 1f;
        listLayout.flexibleHeight = 1f;
        listLayout.minWidth = 0f;
        listLayout.preferredWidth = 0f;
        var list = InnangardGui.Scroller(listArea, 8f);
        // The no-sites note sits inside the scrolling list above the cards and is shown only when
        // nothing was gathered.
        _noSites = InnangardGui.Note(list, Localization.instance.Localize("$inn_panel_no_sites"));
        _sites = new RowPool<SiteCard>(list, SiteCard.Make, card => card.Root.gameObject);
    }

    public void Opened(Frithstone frithstone) => Refresh(frithstone);

    public void Refresh(Frithstone frithstone)
    {
        if (frithstone == null)
        {
            return;
        }
        var damaged = CountDamaged(frithstone);
        _damaged.text = string.Format(Localization.instance.Localize("$inn_panel_damaged"), damaged);
        _damaged.color = damaged > 0 ? InnangardGui.Warning : InnangardGui.Muted;
        // The missing-builder warning appears only when something needs repair and no resident
        // currently holds the builder role.
        _noBuilder.gameObject.SetActive(damaged > 0 && !HasBuilder(frithstone));

        Gather(frithstone);
        var ghosts = 0;
        foreach (var site in _here)
        {
            ghosts += site.Ghosts().Count;
        }
        _summary.text = string.Format(
            Localization.instance.Localize("$inn_panel_sites_summary"), _here.Count, ghosts);
        _noSites.gameObject.SetActive(_here.Count == 0);
        var home = frithstone.transform.position;
        for (int i = 0; i < _here.Count; i++)
        {
            _sites.At(i).Show(_here[i], Utils.DistanceXZ(_here[i].transform.position, home));
        }
        _sites.HideFrom(_here.Count);
    }

    /// <summary>
    /// Counts pieces within RepairReach whose StructureRepair fraction is below the threshold,
    /// leaving out plan pieces and anything not placed by a player.
    /// </summary>
    private static int CountDamaged(Frithstone frithstone)
    {
        int damaged = 0;
        foreach (var w in SceneObjectCache.Get<WearNTear>(CacheFor))
        {
            if (w == null ||
                Vector3.Distance(w.transform.position, frithstone.transform.position) > RepairReach ||
                StructureRepair.Fraction(w) >= StructureRepair.Threshold ||
                w.GetComponent<PlanPiece>() != null)
            {
                continue;
            }
            var piece = w.GetComponent<Piece>();
            if (piece != null && piece.IsPlacedByPlayer())
            {
                damaged++;
            }
        }
        return damaged;
    }

    private static bool HasBuilder(Frithstone frithstone)
    {
        foreach (var resident in frithstone.Residents())
        {
            if (resident != null && resident.CurrentRole == SettlerRole.Builder)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Keeps valid stakes within SiteReach, puts blocked sites first, and orders each group by flat
    /// distance, so a blocked site 150 m away comes before an open one 10 m away.
    /// </summary>
    private void Gather(Frithstone frithstone)
    {
        _here.Clear();
        var home = frithstone.transform.position;
        foreach (var site in SiteStake.Instances)
        {
            if (site != null && site.Valid &&
                Vector3.Distance(site.transform.position, home) <= SiteReach)
            {
                _here.Add(site);
            }
        }
        _here.Sort((first, second) =>
        {
            var firstBlocked = first.State == SiteStake.StateBlocked;
            var secondBlocked = second.State == SiteStake.StateBlocked;
            if (firstBlocked != secondBlocked)
            {
                return firstBlocked ? -1 : 1;
            }
            return Utils.DistanceXZ(first.transform.position, home)
                .CompareTo(Utils.DistanceXZ(second.transform.position, home));
        });
    }

    private sealed class SiteCard
    {
        internal RectTransform Root;
        private Text _name;
        private Text _remaining;
        private Text _blocked;
        private Text _owing;
        private Text _where;

        internal static SiteCard Make(RectTransform parent)
        {
            var root = InnangardGui.Card(parent, 2f);
            var top = InnangardGui.Row(root, string.Empty, 26f);
            return new SiteCard
            {
                Root = root,
                _name = top.Label,
                _where = top.Value(160f, 16, TextAnchor.MiddleRight),
                _remaining = InnangardGui.Note(root, string.Empty),
                _blocked = Warned(InnangardGui.Note(root, string.Empty)),
                _owing = InnangardGui.Note(root, string.Empty)
            };
        }

        private static Text Warned(Text text)
        {
            text.color = InnangardGui.Warning;
            return text;
        }

        internal void Show(SiteStake site, float away)
        {
            // The flat distance is rounded to whole metres, so 12.6 shows as 13.
            _where.text = string.Format(
                Localization.instance.Localize("$inn_site_where"), Mathf.RoundToInt(away));
            _name.text = Localization.instance.Localize(site.BlueprintName);
            _remaining.text = string.Format(
                Localization.instance.Localize("$inn_site_remaining"), site.Ghosts().Count);
            var blocked = site.State == SiteStake.StateBlocked;
            _blocked.gameObject.SetActive(blocked);
            if (blocked)
            {
                // The stored reason goes through Localize, so it may be a key or plain text; an
                // empty reason falls back to the generic blocked message.
                var reason = site.Reason;
                _blocked.text = Localization.instance.Localize(string.IsNullOrEmpty(reason)
                    ? "$inn_site_blocked"
                    : reason);
            }
            // The owing line is hidden when Owing returns null or an empty string.
            var owing = site.Owing();
            _owing.gameObject.SetActive(!string.IsNullOrEmpty(owing));
            _owing.text = owing ?? string.Empty;
        }
    }
}
