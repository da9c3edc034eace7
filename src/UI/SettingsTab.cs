/*
 * Builds the settings page of a panel as two equal-width columns of titled cards inside a
 * scroller. Every control it creates adds a closure to _live that redraws that control from its
 * config entry or from the given Frithstone. Opened and Refresh run those closures, so shown
 * values change only when the panel refreshes. Steppers and switches write straight to BepInEx
 * config entries, and most of them skip the write when ModSettingsWindow reports the entry as
 * locked.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    internal sealed class SettingsTab : IPanelTab
    {
        public string LabelKey => "$inn_tend_tab_settings";

        private const float MetreStep = 5f;
        private const float ScaleStep = 0.1f;
        private const float ScaleLeast = 0.75f;
        private const float ScaleMost = 2.5f;
        private const float DeedWidth = 250f;

        /// <summary>
        /// Redraw callbacks, one per displayed value, run in build order on every Refresh; each
        /// takes the Frithstone being shown, which may be null.
        /// </summary>
        private readonly List<Action<Frithstone>> _live = new List<Action<Frithstone>>();
        /// <summary>
        /// Objects whose visibility follows a predicate; OnlyWhen fills it and Refresh applies it.
        /// </summary>
        private readonly List<(GameObject Object, Func<bool> Shown)> _conditional =
            new List<(GameObject, Func<bool>)>();

        public bool Available => true;

        public void Build(RectTransform body)
        {
            // Build can run again on a new body, so the old callbacks, which point at the previous
            // widgets, are dropped first.
            _live.Clear();
            _conditional.Clear();

            // Both columns are added to the same page, and cards are placed in each column in the
            // order they are created, so the left/right choice in each Section call sets the
            // layout.
            var page = InnangardGui.Rows(InnangardGui.Scroller(body), 12f);
            var left = Half(page);
            var right = Half(page);

            var recruitment = Section(right, "$inn_panel_settings_recruitment");
            Reading(recruitment, "$inn_panel_recruit_next",
                frithstone => frithstone != null ? frithstone.RecruitCost : 0);
            Reading(recruitment, "$inn_panel_recruit_ladder",
                _ => InnConfig.RecruitmentLadder());
            // Description notes are localized once at build time, unlike Reading lines, which are
            // formatted again on every refresh.
            InnangardGui.Note(recruitment, Localization.instance.Localize("$inn_panel_recruit_desc"));

            var interfaceCard = Section(right, "$inn_panel_settings_interface");
            InnangardGui.Row(interfaceCard, "$inn_settings_all_desc", 34f).Button(
                "$inn_settings_open_all", DeedWidth, () =>
                {
                    // The panel is closed before the full settings window opens.
                    InnangardGui.CloseIfOpen();
                    ModSettingsWindow.Open();
                });
            Scale(interfaceCard, "$inn_panel_ui_scale", InnConfig.UiScale);
            InnangardGui.Note(interfaceCard, Localization.instance.Localize("$inn_panel_ui_scale_desc"));
            Switch(interfaceCard, "$inn_tend_craft_from_chests", InnConfig.CraftFromSettlementChests);
            InnangardGui.Note(interfaceCard, Localization.instance.Localize("$inn_tend_craft_from_chests_desc"));

            var work = Section(left, "$inn_tend_settings_work");
            Metres(work, "$inn_tend_frith_reach", InnConfig.WorkRadius, 8f, 120f);
            Switch(work, "$inn_tend_lumber_replant", InnConfig.LumberjackReplant);
            InnangardGui.Note(work, Localization.instance.Localize("$inn_tend_lumber_replant_desc"));
            // The label counts the stone's configured areas, and the button opens the map editor
            // for whichever stone is open when it is clicked.
            Deed(work, "$inn_area_configured",
                frithstone => frithstone != null ? SettlementAreas.All(frithstone).Count : 0,
                "$inn_area_map_open", frithstone =>
                {
                    SettlementAreaMapEditor.Begin(frithstone);
                    InnangardGui.CloseIfOpen();
                });

            var needs = Section(left, "$inn_tend_settings_needs");
            Switch(needs, "$inn_tend_walking_out", InnConfig.EnableDesertion);

            var lifecycle = Section(right, "$inn_tend_settings_lifecycle");
            Number(lifecycle, "$inn_tend_return_delay", InnConfig.RespawnMinutes, 1, 120, 1, "");

            var guards = Section(left, "$inn_tend_settings_guards");
            Metres(guards, "$inn_tend_patrol_radius", InnConfig.PatrolPointRadius, 10f, 150f);
            Reading(guards, "$inn_round_points_free",
                frithstone => frithstone != null ? frithstone.Rounds.PostCount : 0);
            InnangardGui.Note(guards, Localization.instance.Localize("$inn_round_per_guard_hint"));

            var farming = Section(right, "$inn_tend_settings_farming");
            Metres(farming, "$inn_tend_field_width", InnConfig.FarmRadius, 3f, 20f);
            Metres(farming, "$inn_tend_marker_reach", InnConfig.FarmMarkerMaxRange, 20f, 300f);
            Number(farming, "$inn_tend_seed_corn_held", InnConfig.FarmSeedReserve, 0, 50, 1, "");
            Reading(farming, "$inn_tend_farm_markers", frithstone => frithstone != null
                ? FarmMarker.MarkersFor(frithstone.transform.position, frithstone.OwnerId).Count
                : 0);
        }

        public void Opened(Frithstone frithstone) => Refresh(frithstone);

        public void Refresh(Frithstone frithstone)
        {
            // Callbacks run before visibility is applied, so hidden rows are still brought up to
            // date.
            foreach (var update in _live) update(frithstone);
            foreach (var (obj, shown) in _conditional)
            {
                var show = shown();
                // Destroyed objects compare equal to null and are skipped; SetActive is called
                // only when the state actually changes.
                if (obj != null && obj.activeSelf != show) obj.SetActive(show);
            }
        }

        private static RectTransform Half(RectTransform pair)
        {
            var column = InnangardGui.Stack(pair, 10f);
            // Zero min and preferred widths with flexible 1 make the two columns split the width
            // evenly, whatever their content asks for.
            var sizing = column.gameObject.AddComponent<LayoutElement>();
            sizing.minWidth = 0f;
            sizing.preferredWidth = 0f;
            sizing.flexibleWidth = 1f;
            return column;
        }

        private static RectTransform Section(RectTransform column, string titleKey) =>
            InnangardGui.Card(InnangardGui.Section(column, titleKey));

        private RowWidget Number(RectTransform column, string labelKey, ConfigEntry<int> entry,
            int min, int max, int step = 1, string unit = "")
        {
            var row = InnangardGui.Row(column, labelKey, 32f);
            row.Stepper(direction =>
            {
                if (!ModSettingsWindow.Locked(entry))
                    entry.Value = Mathf.Clamp(entry.Value + direction * step, min, max);
            }, out Text value, 32f, 72f);
            // The label is drawn by the refresh callback, not at click time.
            _live.Add(_ => value.text = entry.Value + unit);
            return row;
        }

        private RowWidget Metres(RectTransform column, string labelKey, ConfigEntry<float> entry,
            float min, float max)
        {
            var row = InnangardGui.Row(column, labelKey, 32f);
            row.Stepper(direction =>
            {
                if (!ModSettingsWindow.Locked(entry))
                    entry.Value = Mathf.Clamp(entry.Value + direction * MetreStep, min, max);
            }, out Text value, 32f, 72f);
            _live.Add(_ => value.text = $"{entry.Value:0} m");
            return row;
        }

        private RowWidget Scale(RectTransform column, string labelKey, ConfigEntry<float> entry)
        {
            var row = InnangardGui.Row(column, labelKey, 32f);
            row.Stepper(direction =>
            {
                // The step is applied without a Locked check. Example: 2.45 + 0.1 clamps to 2.5,
                // shown as "250%".
                entry.Value = Mathf.Clamp(entry.Value + direction * ScaleStep, ScaleLeast, ScaleMost);
            }, out Text value, 32f, 72f);
            _live.Add(_ => value.text = $"{Mathf.RoundToInt(entry.Value * 100f)}%");
            return row;
        }

        private RowWidget Switch(RectTransform column, string labelKey, ConfigEntry<bool> entry)
        {
            var row = InnangardGui.Row(column, labelKey, 32f);
            // The button starts labelled off; the first refresh sets its real state.
            var button = row.Button("$inn_off", 90f, () =>
            {
                if (!ModSettingsWindow.Locked(entry))
                    entry.Value = !entry.Value;
            });
            _live.Add(_ =>
            {
                InnangardGui.Switched(button, entry.Value);
                // Locked entries still show their value, but the button is drawn as not usable.
                InnangardGui.Usable(button, !ModSettingsWindow.Locked(entry));
            });
            return row;
        }

        private void Reading(RectTransform column, string formatKey, Func<Frithstone, object> value)
        {
            // Starts empty and gets its text from the format key and the current value on each
            // refresh; the value lambdas used here return 0 when no stone is given.
            var line = InnangardGui.Note(column, string.Empty);
            _live.Add(frithstone =>
                line.text = string.Format(Localization.instance.Localize(formatKey), value(frithstone)));
        }

        private Button Deed(RectTransform column, string formatKey, Func<Frithstone, object> value,
            string buttonKey, Action<Frithstone> run)
        {
            var row = InnangardGui.Row(column, string.Empty, 34f);
            // A null format key leaves the row's label alone and adds no callback.
            if (formatKey != null)
            {
                _live.Add(frithstone =>
                    row.Say(string.Format(Localization.instance.Localize(formatKey), value(frithstone))));
            }
            return row.Button(buttonKey, DeedWidth, () =>
            {
                // The stone is read when the button is clicked, not at build time; with no stone
                // open, the click does nothing.
                var open = InnangardGui.OpenFor;
                if (open != null) run(open);
            });
        }

        private void OnlyWhen(Func<bool> when, params RowWidget[] rows)
        {
            foreach (var row in rows)
                _conditional.Add((row.Root.gameObject, when));
        }
    }
}
