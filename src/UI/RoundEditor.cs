/*
 * Edits a guard's patrol round on a map of the settlement's patrol posts. Build runs once, Opened
 * loads one guard and starts the draft from any round already set, and Refresh is called again and
 * again to reload posts, prune the draft, update the text and button states, and redraw. Map taps,
 * undo and clear change only the local _draft list of post ids. Save sends the draft, and the
 * automatic button sends its own request; both start a short "saved" message. The zoom changes the
 * map's half-span within bounds based on the patrol radius.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Innangard.UI
{
    // Sets a guard's patrol route, made by touching the plan: a touch on a post
    // adds it to the route, a second touch on the same post takes it off, and the
    // arrowed line is the round.

    internal sealed class RoundEditor : IPanelScreen
    {
        /// <summary>
        /// The opening half-span is the patrol radius times this, leaving a margin around the
        /// radius ring.
        /// </summary>
        private const float Wider = 1.15f;
        private const float LeastRadius = 10f;
        /// <summary>
        /// Greatest pixel distance from a tap to a post for the tap to pick that post.
        /// </summary>
        private const float Reach = 16f;
        /// <summary>
        /// Example with a patrol radius of 40: the opening half-span is 46, and zoom keeps it
        /// between 46/3 ≈ 15.3 and 46/0.6 ≈ 76.7.
        /// </summary>
        private const float ZoomStep = 1.25f;
        private const float ZoomLeast = 0.6f;
        private const float ZoomMost = 3f;
        /// <summary>
        /// Seconds the "saved" message stays up after a save or an automatic-route request.
        /// </summary>
        private const float SaidFor = 2.5f;
        private static readonly Color Ours = new(0.85f, 0.68f, 0.38f, 0.9f);

        /// <summary>
        /// Post ids in round order; the order is the order in which posts will be numbered and
        /// joined by arrows.
        /// </summary>
        private readonly List<ZDOID> _draft = new();
        private readonly List<PatrolPoint> _posts = new();
        private MapView _map;
        private Text _who, _mode, _count, _zoom, _saved;
        private Button _undo, _clear, _save;
        /// <summary>
        /// A realtimeSinceStartup deadline; the message shows while the clock is below it.
        /// </summary>
        private float _savedUntil;
        private Frithstone _frithstone;
        private SettlerController _guard;

        public void Build(RectTransform body)
        {
            RectTransform block = InnangardGui.Stack(body, spacing: 6f);
            RowWidget header = InnangardGui.Row(block, string.Empty, height: 32f);
            header.Button("$inn_round_editor_back", 130f, InnangardGui.Drop);
            _who = header.Label;
            _mode = header.Value(240f, align: TextAnchor.MiddleRight);
            InnangardGui.Note(block, Localization.instance.Localize("$inn_round_editor_desc"));
            RowWidget zoom = InnangardGui.Row(block, string.Empty, height: 30f);
            _count = zoom.Label;
            _zoom = zoom.Value(110f, align: TextAnchor.MiddleRight);
            // The stepper passes a direction to Zoom.
            zoom.Stepper(Zoom);

            RectTransform well = InnangardGui.Stack(block, 0f, false, TextAnchor.MiddleCenter, false);
            // Lets the map's container take the leftover height of the block.
            well.gameObject.AddComponent<LayoutElement>().flexibleHeight = 1f;
            _map = MapView.Make(well, 460f);
            // Only the world position of a click is used; the second argument is ignored.
            _map.Clicked = (world, _) => Touch(world);
            RowWidget commands = InnangardGui.Row(block, string.Empty, height: 32f);
            // Takes off the last post added, which is the end of the round.
            _undo = commands.Button("$inn_round_undo", 130f, () => { if (_draft.Count > 0) _draft.RemoveAt(_draft.Count - 1); });
            _clear = commands.Button("$inn_round_clear", 130f, () => _draft.Clear());
            // Hands the guard back to the automatic route.
            commands.Button("$inn_round_use_automatic", 200f, () =>
            {
                _guard?.Watch.RequestAutomaticGuardPatrolRoute();
                _draft.Clear();
                // Also starts the "saved" message, although the draft is now empty.
                _savedUntil = Time.realtimeSinceStartup + SaidFor;
            });
            _saved = commands.Value(90f, align: TextAnchor.MiddleRight);
            _save = commands.Button("$inn_round_save", 140f, () =>
            {
                // Only the draft is sent; it stays in the editor after saving. An empty draft has
                // nothing to send, and the guard's round is left as it was.
                if (_draft.Count == 0) return;
                _guard?.Watch.RequestSetGuardPatrolRoute(_draft);
                _savedUntil = Time.realtimeSinceStartup + SaidFor;
            });
        }

        public void Opened(Frithstone frithstone, object about)
        {
            _frithstone = frithstone;
            _guard = about as SettlerController;
            // Cleared before the checks, so nothing from a previous guard survives even when the
            // screen closes.
            _draft.Clear();
            // The screen closes unless it was opened from a stone for a settler whose role is
            // Guard.
            if (frithstone == null || _guard == null || _guard.CurrentRole != SettlerRole.Guard)
            {
                InnangardGui.Drop();
                return;
            }
            // The route drawn starts from the one already set.
            if (_guard.Watch.GuardPatrolConfigured) _draft.AddRange(_guard.Watch.GuardPatrolRouteIds);
            // Clears any message left from a previous guard.
            _savedUntil = 0f;
            _map.Centre = frithstone.transform.position;
            // Zoom is reset to the opening view each time the screen opens.
            _map.HalfSpan = Base() * Wider;
            Refresh(frithstone);
        }

        /// <summary>
        /// The patrol radius from config, but never under 10: a setting of 6 gives 10.
        /// </summary>
        private static float Base() => Mathf.Max(LeastRadius, InnConfig.PatrolPointRadius.Value);

        private void Zoom(int direction)
        {
            float ceiling = Base() * Wider / ZoomLeast;
            float floor = Base() * Wider / ZoomMost;
            // A positive direction zooms in by dividing the half-span by 1.25, for example from 46
            // to 36.8, and the result is clamped to the bounds above.
            _map.HalfSpan = Mathf.Clamp(direction > 0 ? _map.HalfSpan / ZoomStep : _map.HalfSpan * ZoomStep, floor, ceiling);
        }

        private void Touch(Vector3 world)
        {
            // Distances are measured in pixels, so a tap's reach stays the same on screen at any
            // zoom.
            Vector2 tapped = _map.Canvas.ToPixel(world);
            PatrolPoint near = null;
            float best = Reach;
            foreach (PatrolPoint post in _posts)
            {
                float d = Vector2.Distance(tapped, _map.Canvas.ToPixel(post.Position));
                // Using <= means that of two posts at exactly the same distance, the later one in
                // _posts wins.
                if (d <= best) { best = d; near = post; }
            }
            if (near == null) return;
            // A post already in the round is removed, closing the gap; a new one goes to the end,
            // so tapping a removed post again puts it last.
            int have = _draft.IndexOf(near.PersistentId);
            if (have >= 0) _draft.RemoveAt(have);
            else _draft.Add(near.PersistentId);
        }

        public void Refresh(Frithstone frithstone)
        {
            // Closes the screen once the guard is no longer a valid settler.
            if (frithstone == null || _guard == null || !_guard.IsValidSettler)
            {
                InnangardGui.Drop();
                return;
            }
            _frithstone = frithstone;
            _posts.Clear();
            // Posts are reloaded on each refresh, so new or removed posts appear without
            // reopening.
            _posts.AddRange(PatrolPoint.PointsFor(frithstone));
            // A post pulled up while this was open drops out of the draft too.
            HashSet<ZDOID> standing = new();
            foreach (PatrolPoint post in _posts) standing.Add(post.PersistentId);
            _draft.RemoveAll(id => !standing.Contains(id));

            _who.text = string.Format(Localization.instance.Localize("$inn_round_editor_guard_title"), _guard.PanelName);
            _mode.text = Localization.instance.Localize(_guard.Watch.GuardPatrolConfigured ? "$inn_round_mode_manual" : "$inn_round_mode_automatic");
            _count.text = string.Format(Localization.instance.Localize("$inn_round_editor_count"), _posts.Count, _draft.Count);
            // Shows the zoom relative to the opening view: 1.0x when opened, 3.0x at the closest
            // zoom and 0.6x at the widest.
            _zoom.text = Localization.instance.Localize("$inn_round_zoom") + ": " + (Base() * Wider / _map.HalfSpan).ToString("0.0") + "x";
            // Depends on Refresh being called repeatedly for the message to clear once the
            // deadline passes.
            _saved.text = Time.realtimeSinceStartup < _savedUntil ? Localization.instance.Localize("$inn_round_saved") : string.Empty;
            // Undo, clear and save are all disabled while the draft is empty.
            _undo.interactable = _draft.Count > 0;
            _clear.interactable = _draft.Count > 0;
            _save.interactable = _draft.Count > 0;
            Draw(frithstone);
        }

        // The plan as it stands: the radius, the stone, the posts numbered in the
        // order of the round, and the arrows between them.
        private void Draw(Frithstone frithstone)
        {
            _map.Begin();
            Vector3 settlement = frithstone.transform.position;
            _map.Footprint(settlement);
            Vector2 hub = _map.Canvas.ToPixel(settlement);
            // Rings the patrol radius, scaled to pixels using the canvas's pixels per metre.
            _map.Canvas.Ring(hub, Base() * _map.Canvas.PixelsPerMetre, 2f, new Color(1f, 0.78f, 0.28f, 0.75f));
            Dictionary<ZDOID, PatrolPoint> byId = new();
            foreach (PatrolPoint post in _posts) byId[post.PersistentId] = post;
            List<PatrolPoint> along = new();
            // Draft ids with no matching post are skipped, so only standing posts are joined.
            foreach (ZDOID id in _draft) if (byId.TryGetValue(id, out PatrolPoint post)) along.Add(post);
            if (along.Count > 1)
            {
                Color32 line = new Color(1f, 0.74f, 0.2f, 0.95f);
                for (int i = 0; i < along.Count; i++)
                {
                    // The modulo joins the last post back to the first: with three posts the
                    // arrows go 1→2, 2→3 and 3→1, and with two posts one arrow goes each way.
                    PatrolPoint next = along[(i + 1) % along.Count];
                    _map.Canvas.Arrow(_map.Canvas.ToPixel(along[i].Position), _map.Canvas.ToPixel(next.Position), 1.5f, 8f, line);
                }
            }
            _map.Canvas.Disc(hub, 6f, new Color32(255, 184, 38, 255));
            _map.Say(Localization.instance.Localize("$inn_area_legend_frithstone"), settlement, 120f);
            foreach (PatrolPoint post in _posts)
            {
                int at = _draft.IndexOf(post.PersistentId);
                Vector2 px = _map.Canvas.ToPixel(post.Position);
                // Posts in the draft are drawn brighter than the ones left out.
                _map.Canvas.Disc(px, 8f, (Color32)(at >= 0 ? new Color(1f, 0.82f, 0.4f, 0.95f) : new Color(0.82f, 0.68f, 0.48f, 0.7f)));
                _map.Canvas.Ring(px, 9f, 1.5f, new Color(0.1f, 0.09f, 0.07f, 0.9f));
                // The label is the post's place in the round, counting from 1.
                if (at >= 0) _map.Say((at + 1).ToString(), post.Position, 30f);
            }
            _map.Rings(settlement);
            _map.ScaleBar();
            _map.Canvas.Frame(new Vector2(1f, 1f), new Vector2(510f, 510f), 2f, Ours);
            _map.End();
        }
    }
}
