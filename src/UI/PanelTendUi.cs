/*
 * Builds the resident work-settings panel, a map editor for a guard's patrol round, and a pool
 * that reuses UI rows by index. ResidentWork.Build runs once to create every section's widgets,
 * registering each as a Section with a visibility test and a refresh action. Show then hides or
 * shows each section for a given settler and repaints the visible ones. Buttons only send requests
 * to the settler held at click time, and the next Show repaints what changed. RoundEditor keeps a
 * local ordered draft of patrol point ids: Opened loads it, map clicks edit it, Refresh prunes and
 * redraws it, and only Save or the automatic button reach the guard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    // The tending subpanel's sections, one per kind of work.
    // Sections the resident cannot use stay hidden.
    internal sealed class ResidentWork
    {
        /// <summary>
        /// Set by Show and read by every button handler when it is clicked, not when it is built,
        /// so clicks act on the settler last shown. While it is null, the handlers'
        /// null-conditional calls do nothing.
        /// </summary>
        private SettlerController _settler;

        /// <summary>
        /// One entry per section, in the order Build creates them; Show walks this list.
        /// </summary>
        private readonly List<Section> _sections = new List<Section>();

        private const float ModeWidth = 150f;

        /// <summary>
        /// The stepper's count is multiplied by CropStep and the result is clamped to
        /// 0..CropCeiling. For example, a target of 5 stepped by -1 gives 5 - 10 = -5, which clamps
        /// to 0 and displays as unlimited.
        /// </summary>
        private const int CropStep = 10;
        private const int CropCeiling = 10000;

        private const int FlagsAcross = 4;

        /// <summary>
        /// Must run once before Show. The call order here sets the order of the sections down the
        /// column, and each call adds exactly one Section. Every section except weapons is keyed to
        /// one role, so at most one of those shows at a time. The weapons section uses its own
        /// test, so it can show alongside a role section.
        /// </summary>
        internal void Build(RectTransform column)
        {
            Lumberjack(column);
            Flags(column, SettlerRole.Miner, "$inn_tend_may_mine", null, WorkFilters.RockFilters);
            Flags(column, SettlerRole.Forager, "$inn_tend_may_pick", null, WorkFilters.ForageFilters);
            Flags(column, SettlerRole.Hunter, "$inn_tend_may_hunt", "$inn_tend_may_hunt_note", WorkFilters.PreyFilters);
            Farmer(column);
            Caretaker(column);
            Weapons(column);
        }

        /// <summary>
        /// Passing null hides every section, and clicks become no-ops until a settler is shown
        /// again.
        /// </summary>
        internal void Show(SettlerController settler)
        {
            _settler = settler;
            foreach (Section section in _sections)
            {
                bool wanted = settler != null && section.Wanted(settler);
                // SetActive is only called when the state actually changes, so sections that stay
                // as they are are not toggled on every refresh.
                if (section.Root.activeSelf != wanted)
                {
                    section.Root.SetActive(wanted);
                }
                // Hidden sections are not refreshed, so their widgets keep whatever they showed
                // last until the section is wanted again.
                if (wanted)
                {
                    section.Refresh(settler);
                }
            }
        }

        // Felling: cut trees or plant seeds, the replant switch, and which trees may be cut.
        private void Lumberjack(RectTransform column)
        {
            RectTransform body = InnangardGui.Stack(column, 4f, emptyOnHide: false);

            InnangardGui.Title(body, Localization.instance.Localize("$inn_tend_lumber_mode_section"));
            RectTransform modes = InnangardGui.Grid(body, 2, ModeWidth);
            // Each mode button stays highlighted only as the refresh paints it; pressing one just
            // sends the request and waits for the settler's mode to change.
            Button cut = InnangardGui.Press(modes, Localization.instance.Localize("$inn_felling_mode_cut"),
                ModeWidth, onPress: () => _settler?.RequestLumberjackMode(LumberjackWorkMode.CutTrees));
            Button plant = InnangardGui.Press(modes, Localization.instance.Localize("$inn_felling_mode_plant"),
                ModeWidth, onPress: () => _settler?.RequestLumberjackMode(LumberjackWorkMode.PlantSeeds));
            InnangardGui.Note(body, Localization.instance.Localize("$inn_tend_lumber_mode_hint"));

            // The replanting rule is its own switch rather than part of the mode.
            RectTransform extra = InnangardGui.Grid(body, 2, ModeWidth);
            Button replant = InnangardGui.Press(extra, Localization.instance.Localize("$inn_felling_replant"),
                ModeWidth, onPress: () => _settler?.RequestToggleFlag(SettlerFlags.Replant));
            InnangardGui.Note(body, Localization.instance.Localize("$inn_tend_lumber_replant_hint"));

            InnangardGui.Title(body, Localization.instance.Localize("$inn_tend_may_cut"));
            List<Button> trees = Toggles(body, WorkFilters.TreeFilters);
            // The refresh marks the mode button matching the settler's current mode, reads the
            // replant switch from the Replant flag, and paints the tree toggles from the settler's
            // flags.
            _sections.Add(new Section(body, settler => settler.CurrentRole == SettlerRole.Lumberjack, settler =>
            {
                InnangardGui.Chosen(cut, settler.LumberjackMode == LumberjackWorkMode.CutTrees);
                InnangardGui.Chosen(plant, settler.LumberjackMode == LumberjackWorkMode.PlantSeeds);
                InnangardGui.Chosen(replant, settler.FlagEnabled(SettlerFlags.Replant));
                PaintFlags(trees, WorkFilters.TreeFilters, settler);
            }));
        }

        /// <summary>
        /// Shared by the miner, forager and hunter sections, whose settings are only flag toggles.
        /// noteKey is optional: a null or empty key adds no note, so only the hunter gets one here.
        /// </summary>
        private void Flags(RectTransform column, SettlerRole role, string titleKey, string noteKey,
            (SettlerFlags, string)[] filters)
        {
            RectTransform body = InnangardGui.Stack(column, 4f, emptyOnHide: false);
            InnangardGui.Title(body, Localization.instance.Localize(titleKey));
            if (!string.IsNullOrEmpty(noteKey))
            {
                InnangardGui.Note(body, Localization.instance.Localize(noteKey));
            }

            List<Button> buttons = Toggles(body, filters);
            _sections.Add(new Section(body, settler => settler.CurrentRole == role,
                settler => PaintFlags(buttons, filters, settler)));
        }

        private void Farmer(RectTransform column)
        {
            RectTransform body = InnangardGui.Stack(column, 4f, emptyOnHide: false);
            InnangardGui.Title(body, Localization.instance.Localize("$inn_tend_farmer_mode_section"));

            RectTransform modes = InnangardGui.Grid(body, 3, ModeWidth);
            Button both = InnangardGui.Press(modes, Localization.instance.Localize("$inn_tillage_mode_full"),
                ModeWidth, onPress: () => _settler?.RequestFarmerMode(FarmerDuties.Both));
            Button sow = InnangardGui.Press(modes, Localization.instance.Localize("$inn_tillage_mode_plant"),
                ModeWidth, onPress: () => _settler?.RequestFarmerMode(FarmerDuties.Sowing));
            Button reap = InnangardGui.Press(modes, Localization.instance.Localize("$inn_tillage_mode_harvest"),
                ModeWidth, onPress: () => _settler?.RequestFarmerMode(FarmerDuties.Reaping));

            // Which fields the resident tills.
            InnangardGui.Title(body, Localization.instance.Localize("$inn_tend_farmer_fields_section"));
            // The empty label is filled in by ShowFields with whether every field or a custom
            // choice is in use.
            RowWidget fields = InnangardGui.Row(body, string.Empty, rowHeight: 30f);
            // Null with markersConfigured false returns the settler to the every-field mode.
            fields.Button("$inn_tillage_fields_use_all", width: 110f,
                onPress: () => _settler?.RequestSetFarmerMarkers(null, markersConfigured: false));
            // An empty set with markersConfigured true is a custom choice of no fields. It differs
            // from the every-field mode above.
            fields.Button("$inn_tillage_fields_use_none", width: 110f,
                onPress: () => _settler?.RequestSetFarmerMarkers(Array.Empty<ZDOID>(), markersConfigured: true));
            Text noFields = InnangardGui.Note(body, Localization.instance.Localize("$inn_tillage_fields_none"));
            RectTransform markerList = InnangardGui.Stack(body, 2f, emptyOnHide: false);
            // Rows are made on demand by Marked.Make and reused across refreshes, and the pool
            // shows or hides their game objects.
            RowPool<Marked> markers = new RowPool<Marked>(markerList, Marked.Make, row => row.Root.gameObject);

            // Stock targets and whether each crop is grown.
            InnangardGui.Title(body, Localization.instance.Localize("$inn_tend_farmer_crops_section"));
            InnangardGui.Note(body, Localization.instance.Localize("$inn_tend_farmer_targets_hint"));
            Text noCrops = InnangardGui.Note(body, Localization.instance.Localize("$inn_field_no_crops"));
            // The two headings use the CropRow column widths so they sit above the stepper and the
            // grow switch.
            RowWidget heads = InnangardGui.Row(body, string.Empty, rowHeight: 22f);
            Text keepHead = heads.Value(CropRow.StepperWidth, 13, TextAnchor.MiddleCenter);
            keepHead.text = Localization.instance.Localize("$inn_tend_farmer_keep_head");
            Text growHead = heads.Value(CropRow.SwitchWidth, 13, TextAnchor.MiddleCenter);
            growHead.text = Localization.instance.Localize("$inn_tend_farmer_grow_head");
            RectTransform cropList = InnangardGui.Stack(body, 2f, emptyOnHide: false);
            RowPool<CropRow> crops = new RowPool<CropRow>(cropList, CropRow.Make, row => row.Root.gameObject);

            _sections.Add(new Section(body, settler => settler.CurrentRole == SettlerRole.Farmer, settler =>
            {
                InnangardGui.Chosen(both, settler.FarmerMode == FarmerDuties.Both);
                InnangardGui.Chosen(sow, settler.FarmerMode == FarmerDuties.Sowing);
                InnangardGui.Chosen(reap, settler.FarmerMode == FarmerDuties.Reaping);
                ShowFields(settler, fields, noFields, markers);
                ShowCrops(settler, noCrops, heads, crops);
            }));
        }

        // Every field of the holding, with the tick saying whether the resident tills it.
        // Listing all of them rather than only what the resident tills lets a field that
        // was switched off be switched on again.
        private void ShowFields(SettlerController settler, RowWidget heading, Text none, RowPool<Marked> markers)
        {
            heading.Say(Localization.instance.Localize(settler.FarmerMarkersConfigured
                ? "$inn_tillage_fields_custom"
                : "$inn_tillage_fields_all"));

            List<FarmMarker> belonging = FarmMarker.MarkersFor(settler.Home, settler.SettlementOwnerId);
            none.gameObject.SetActive(belonging.Count == 0);

            // In the every-field mode no ids are stored, so every belonging field counts as
            // tilled. For example, with fields A and B unconfigured, both rows show ticked.
            // Clicking A then saves {B} as a custom choice.
            HashSet<ZDOID> tilled = settler.FarmerMarkersConfigured
                ? new HashSet<ZDOID>(settler.FarmerMarkerIds)
                : new HashSet<ZDOID>(belonging.Select(marker => marker.PersistentId));

            for (int i = 0; i < belonging.Count; i++)
            {
                FarmMarker marker = belonging[i];
                ZDOID id = marker.PersistentId;
                // All rows share one set, so clicks on several rows before the list is redrawn
                // build on one another. A click flips only this row's field and then saves the
                // whole set. The click handler does not redraw the list.
                HashSet<ZDOID> after = tilled;
                // The label's arguments are the 1-based row number, the field's crop label or "?"
                // when it has none, and the distance from the settler's home rounded to a whole
                // number.
                markers.At(i).Show(
                    string.Format(
                        Localization.instance.Localize("$inn_tillage_field_label"),
                        i + 1,
                        marker.Crop?.Label ?? "?",
                        Vector3.Distance(settler.Home, marker.Position).ToString("0")),
                    tilled.Contains(id),
                    () =>
                    {
                        // Remove returns false when the id was absent, so one click either takes
                        // the field out or puts it in.
                        if (!after.Remove(id))
                        {
                            after.Add(id);
                        }
                        // A copy is sent, so later flips on the shared set do not change the set
                        // already handed to the settler.
                        settler.RequestSetFarmerMarkers(new HashSet<ZDOID>(after), markersConfigured: true);
                    });
            }
            // Rows left over from a longer earlier list are hidden, not destroyed.
            markers.HideFrom(belonging.Count);
        }

        private void ShowCrops(SettlerController settler, Text none, RowWidget heads, RowPool<CropRow> crops)
        {
            List<CropKind> grown = Available();
            none.gameObject.SetActive(grown.Count == 0);
            // The column headings are hidden along with the list when no crop is available,
            // leaving only the "no crops" note.
            heads.Root.gameObject.SetActive(grown.Count > 0);

            for (int i = 0; i < grown.Count; i++)
            {
                crops.At(i).Show(settler, grown[i]);
            }
            crops.HideFrom(grown.Count);
        }

        // The crop options, narrowed to those available to the local player when there is one.
        private static List<CropKind> Available()
        {
            // Without a local player the whole catalogue is offered unfiltered.
            List<CropKind> catalogue = CropCatalog.PermissionOptions();
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return catalogue;
            }

            // Crops are matched by permission key with ordinal comparison. The catalogue's own
            // order is kept, since the filter walks the catalogue rather than the available set.
            HashSet<string> met = new HashSet<string>(
                CropCatalog.AvailableTo(player).Select(CropCatalog.PermissionKey), StringComparer.Ordinal);
            return catalogue.Where(crop => met.Contains(CropCatalog.PermissionKey(crop))).ToList();
        }

        // Caretaker chores, one switch each.
        private void Caretaker(RectTransform column)
        {
            RectTransform body = InnangardGui.Stack(column, 4f, emptyOnHide: false);
            InnangardGui.Title(body, Localization.instance.Localize("$inn_tend_caretaker_tasks_section"));
            RectTransform block = InnangardGui.Stack(body, 2f, emptyOnHide: false);

            // Buttons are stored in the order of WorkFilters.CaretakerTaskFilters. The refresh
            // below relies on button i matching filter i.
            List<Button> buttons = new List<Button>();
            foreach ((CaretakerDuties duty, string labelKey) in WorkFilters.CaretakerTaskFilters)
            {
                CaretakerDuties held = duty;
                InnangardGui.Switch(block, labelKey, () => _settler?.RequestToggleCaretakerTask(held), out Button button);
                buttons.Add(button);
            }

            _sections.Add(new Section(body, settler => settler.CurrentRole == SettlerRole.Caretaker, settler =>
            {
                for (int i = 0; i < buttons.Count; i++)
                {
                    // Indexing back into the same filter array reads each duty again rather than
                    // storing it alongside the button.
                    InnangardGui.Switched(buttons[i], settler.CaretakerDutyEnabled(WorkFilters.CaretakerTaskFilters[i].Item1));
                }
            }));
        }

        // Melee, ranged, or mixed, for residents that carry weapons.
        private void Weapons(RectTransform column)
        {
            RectTransform body = InnangardGui.Stack(column, 4f, emptyOnHide: false);
            InnangardGui.Title(body, Localization.instance.Localize("$inn_tend_weapon_section"));
            RectTransform modes = InnangardGui.Grid(body, 3, ModeWidth);
            Button melee = InnangardGui.Press(modes, Localization.instance.Localize("$inn_arms_mode_melee"),
                ModeWidth, onPress: () => _settler?.RequestWeaponMode(WeaponMode.Melee));
            Button ranged = InnangardGui.Press(modes, Localization.instance.Localize("$inn_arms_mode_ranged"),
                ModeWidth, onPress: () => _settler?.RequestWeaponMode(WeaponMode.Ranged));
            Button mixed = InnangardGui.Press(modes, Localization.instance.Localize("$inn_arms_mode_mixed"),
                ModeWidth, onPress: () => _settler?.RequestWeaponMode(WeaponMode.Mixed));
            InnangardGui.Note(body, Localization.instance.Localize("$inn_tend_weapon_hint"));
            // Visibility comes from WorkFilters.CarriesWeapons rather than a single role check.
            _sections.Add(new Section(body, WorkFilters.CarriesWeapons, settler =>
            {
                InnangardGui.Chosen(melee, settler.CurrentWeaponMode == WeaponMode.Melee);
                InnangardGui.Chosen(ranged, settler.CurrentWeaponMode == WeaponMode.Ranged);
                InnangardGui.Chosen(mixed, settler.CurrentWeaponMode == WeaponMode.Mixed);
            }));
        }

        // Four to a row.
        private List<Button> Toggles(RectTransform block, (SettlerFlags flag, string labelKey)[] filters)
        {
            // Each flag button is 200 wide in a grid FlagsAcross columns wide. The hint note is
            // placed after the grid.
            RectTransform row = InnangardGui.Grid(block, FlagsAcross, 200f);

            List<Button> buttons = new List<Button>();
            foreach ((SettlerFlags flag, string labelKey) in filters)
            {
                SettlerFlags held = flag;
                buttons.Add(InnangardGui.Press(row, Localization.instance.Localize(labelKey), 200f,
                    onPress: () => _settler?.RequestToggleFlag(held)));
            }
            InnangardGui.Note(block, Localization.instance.Localize("$inn_tend_flags_hint"));
            return buttons;
        }

        private static void PaintFlags(List<Button> buttons, (SettlerFlags flag, string labelKey)[] filters,
            SettlerController settler)
        {
            // The loop stops at the shorter of the two lists, so a count mismatch leaves extra
            // buttons unpainted instead of indexing past either list.
            for (int i = 0; i < buttons.Count && i < filters.Length; i++)
            {
                InnangardGui.Chosen(buttons[i], settler.FlagEnabled(filters[i].Item1));
            }
        }

        // One section: its root, when it is shown, and how it is refreshed.
        private sealed class Section
        {
            /// <summary>
            /// The GameObject of the section's root stack, which Show activates and deactivates.
            /// </summary>
            internal readonly GameObject Root;
            private readonly Func<SettlerController, bool> _wanted;
            private readonly Action<SettlerController> _refresh;

            internal Section(RectTransform root, Func<SettlerController, bool> wanted, Action<SettlerController> refresh)
            {
                Root = root.gameObject;
                _wanted = wanted;
                _refresh = refresh;
            }

            internal bool Wanted(SettlerController settler)
            {
                return _wanted(settler);
            }

            internal void Refresh(SettlerController settler)
            {
                _refresh(settler);
            }
        }

        // One field row, pooled; its click handler is replaced each time it is shown.
        private sealed class Marked
        {
            internal RectTransform Root;
            private RowWidget _row;
            private Button _state;

            internal static Marked Make(RectTransform parent)
            {
                Marked marked = new Marked();
                // The switch is made with no handler, and Show installs one each time the row is
                // reused.
                marked._row = InnangardGui.Switch(parent, string.Empty, null, out marked._state);
                marked.Root = marked._row.Root;
                return marked;
            }

            internal void Show(string name, bool on, Action pressed)
            {
                _row.Say(name);
                InnangardGui.Switched(_state, on);
                // Clearing first means a reused row runs only the handler from its latest Show,
                // not handlers left from fields it showed before.
                _state.onClick.RemoveAllListeners();
                _state.onClick.AddListener(() => pressed());
            }
        }

        // One crop row, pooled: a stepper for the stock target and a grow switch.
        private sealed class CropRow
        {
            /// <summary>
            /// Also used by the farmer section's "keep" heading, so the two must stay equal for the
            /// heading to line up.
            /// </summary>
            internal const float StepperWidth = 212f;
            /// <summary>
            /// Matches the grow button's width below and the "grow" heading's width.
            /// </summary>
            internal const float SwitchWidth = 90f;
            private const float StepWidth = 40f;
            private const float ValueWidth = 120f;

            internal RectTransform Root;
            private RowWidget _row;
            private Text _value;
            private Button _grow;
            private SettlerController _settler;
            private CropKind _crop;
            /// <summary>
            /// The stock target read at the last Show. Set steps from this value, so it changes
            /// only when Show runs again.
            /// </summary>
            private int _held;

            internal static CropRow Make(RectTransform parent)
            {
                CropRow crop = new CropRow();
                crop._row = InnangardGui.Row(parent, string.Empty, rowHeight: 28f);
                crop.Root = crop._row.Root;
                // The stepper's count is scaled by CropStep before Set adds it to the held target.
                crop._row.Stepper(by => crop.Set(by * CropStep), out crop._value,
                    stepWidth: StepWidth, valueWidth: ValueWidth);
                crop._grow = crop._row.Button("$inn_off", width: SwitchWidth, onPress: () => crop.Toggle());
                return crop;
            }

            private void Set(int by)
            {
                // For example, a held target of 9995 stepped up by 10 gives 10005, which is
                // clamped to CropCeiling and sent as 10000.
                _settler?.RequestFarmerStockTarget(_crop, Mathf.Clamp(_held + by, 0, CropCeiling));
            }

            private void Toggle()
            {
                // A row that has never been shown has no settler or crop, so its switch does
                // nothing.
                if (_settler == null || _crop == null)
                {
                    return;
                }
                _settler.RequestToggleFarmerCrop(_crop);
            }

            internal void Show(SettlerController settler, CropKind crop)
            {
                _settler = settler;
                _crop = crop;
                _held = settler.FarmerStockTarget(crop);

                _row.Say(crop.Label);
                // Zero or less is shown as unlimited, which is also where stepping down past zero
                // lands.
                _value.text = _held <= 0
                    ? Localization.instance.Localize("$inn_tillage_target_unlimited")
                    : _held.ToString();
                InnangardGui.Switched(_grow, settler.FarmerCropEnabled(crop));
            }
        }
    }

    // A guard's patrol round drawn over the holding, with the stone at the middle.
    // Clicking a patrol point adds it to the round or takes it out again.
    internal sealed class RoundEditor : IPanelScreen
    {
        /// <summary>
        /// Wider pads the map's half-span past the patrol radius. Reach is the click tolerance in
        /// pixels. The zoom constants bound the displayed zoom factor, and SaidFor is how many
        /// seconds the saved note stays visible.
        /// </summary>
        private const float Wider = 1.15f;
        private const float LeastRadius = 10f;
        private const float Reach = 16f;
        private const float ZoomStep = 1.25f;
        private const float ZoomLeast = 0.6f;
        private const float ZoomMost = 3f;
        private const float SaidFor = 2.5f;

        /// <summary>
        /// Colour of the frame drawn around the map.
        /// </summary>
        private static readonly Color Ours = new Color(0.85f, 0.68f, 0.38f, 0.9f);

        private MapView _map;
        private Text _who;
        private Text _mode;
        private Text _count;
        private Text _zoom;
        private Text _saved;
        private Button _undo;
        private Button _clear;
        private Button _save;
        /// <summary>
        /// A Time.realtimeSinceStartup deadline; Refresh shows the saved note only while the clock
        /// is below it.
        /// </summary>
        private float _savedUntil;
        private Frithstone _frithstone;
        private SettlerController _guard;
        /// <summary>
        /// Patrol point ids in patrol order; list position plus one is the number drawn on the map.
        /// </summary>
        private readonly List<ZDOID> _draft = new List<ZDOID>();
        /// <summary>
        /// The holding's patrol points, re-read on every Refresh and used by Touch for hit tests.
        /// </summary>
        private readonly List<PatrolPoint> _posts = new List<PatrolPoint>();

        /// <summary>
        /// Builds the widgets once. Opened fills them for a particular guard, and Refresh keeps
        /// them current.
        /// </summary>
        public void Build(RectTransform body)
        {
            RectTransform column = InnangardGui.Stack(body, gap: 6f, emptyOnHide: false);

            RowWidget title = InnangardGui.Row(column, string.Empty, rowHeight: 32f);
            Component back = title.Button("$inn_round_editor_back", width: 130f, onPress: InnangardGui.Drop);
            back.transform.SetParent(title.Root, false);
            // The back button is moved to be the row's first child, putting it ahead of the guard
            // label in the row's layout order.
            back.transform.SetAsFirstSibling();
            _who = title.Label;
            _mode = title.Value(280f, 16, TextAnchor.MiddleRight);
            InnangardGui.Note(column, Localization.instance.Localize("$inn_round_editor_desc"));

            RowWidget zoom = InnangardGui.Row(column, string.Empty, rowHeight: 30f);
            _count = zoom.Label;
            _zoom = zoom.Value(110f, 16, TextAnchor.MiddleRight);
            zoom.Stepper(Zoom, width: 34f);

            RectTransform stage = InnangardGui.Stack(column, gap: 0f, emptyOnHide: false, TextAnchor.MiddleCenter, false);
            // A flexible height of 1 lets the map stage take the column's leftover vertical space.
            stage.gameObject.AddComponent<LayoutElement>().flexibleHeight = 1f;
            _map = MapView.Make(stage, 460f);
            // Only the world position of the click is used.
            _map.Clicked = (world, _) => Touch(world);

            RowWidget buttons = InnangardGui.Row(column, string.Empty, 32f);
            // Undo drops the last added point. Like Clear, it changes only the local draft until
            // Save.
            _undo = buttons.Button("$inn_round_undo", width: 100f, onPress: () => { if (_draft.Count > 0) _draft.RemoveAt(_draft.Count - 1); });
            _clear = buttons.Button("$inn_round_clear", width: 100f, onPress: () => _draft.Clear());
            // This switches the guard back to the automatic route and empties the draft, so no
            // manual point stays selected.
            buttons.Button("$inn_round_use_automatic", width: 150f, onPress: () =>
            {
                _guard?.Watch.RequestAutomaticGuardPatrolRoute();
                _draft.Clear();
                _savedUntil = Time.realtimeSinceStartup + SaidFor;
            });
            _saved = buttons.Value(90f, 16, TextAnchor.MiddleRight);
            // An empty draft is never saved; the automatic button is the way to leave the manual
            // mode.
            _save = buttons.Button("$inn_round_save", width: 110f, onPress: () =>
            {
                if (_guard == null || _draft.Count == 0)
                {
                    return;
                }
                _guard.Watch.RequestSetGuardPatrolRoute(_draft);
                _savedUntil = Time.realtimeSinceStartup + SaidFor;
            });
        }

        /// <summary>
        /// Called each time the editor opens, with the settler in about. The draft is cleared first
        /// so a previous guard's points never carry over.
        /// </summary>
        public void Opened(Frithstone frithstone, object about)
        {
            _frithstone = frithstone;
            _guard = about as SettlerController;
            _draft.Clear();

            // Anything other than a guard of a frithstone closes the editor at once.
            if (frithstone == null || _guard == null || _guard.CurrentRole != SettlerRole.Guard)
            {
                InnangardGui.Drop();
                return;
            }

            // In the automatic mode the draft starts empty rather than showing the computed route.
            if (_guard.Watch.GuardPatrolConfigured)
            {
                _draft.AddRange(_guard.Watch.GuardPatrolRouteIds);
            }
            _savedUntil = 0f;

            _map.Centre = frithstone.transform.position;
            // For example, a configured radius of 40 gives a half-span of 46, which the zoom label
            // reports as 1.0x.
            _map.HalfSpan = Base() * Wider;
            Refresh(frithstone);
        }

        /// <summary>
        /// The patrol radius from config, but never under LeastRadius; a configured 4 gives 10.
        /// </summary>
        private static float Base()
        {
            return Mathf.Max(LeastRadius, InnConfig.PatrolPointRadius.Value);
        }

        /// <summary>
        /// A positive direction divides the half-span by ZoomStep to zoom in. With Base 40 the
        /// half-span moves within 15.33..76.67, so the label stays between 3.0x and 0.6x. One step
        /// in from 46 gives 36.8, shown as 1.3x.
        /// </summary>
        private void Zoom(int direction)
        {
            float lo = Base() * Wider / ZoomLeast;
            float hi = Base() * Wider / ZoomMost;
            _map.HalfSpan = Mathf.Clamp(direction > 0 ? _map.HalfSpan / ZoomStep : _map.HalfSpan * ZoomStep, hi, lo);
        }

        /// <summary>
        /// Hit-testing is done in canvas pixels, so the tolerance stays the same size on screen at
        /// any zoom. The change shows on the next Refresh.
        /// </summary>
        private void Touch(Vector3 world)
        {
            Vector2 at = _map.Canvas.ToPixel(world);
            PatrolPoint best = null;
            float reach = Reach;
            foreach (PatrolPoint post in _posts)
            {
                float d = Vector2.Distance(at, _map.Canvas.ToPixel(post.Position));
                // Each hit shrinks the reach to its own distance, so the nearest point within
                // Reach wins; on a tie the later point in the list wins.
                if (d <= reach)
                {
                    reach = d;
                    best = post;
                }
            }
            if (best == null)
            {
                return;
            }
            // Removing a point closes the gap, so every later point's number drops by one. Adding
            // always appends it as the last stop.
            int at2 = _draft.IndexOf(best.PersistentId);
            if (at2 >= 0)
            {
                _draft.RemoveAt(at2);
            }
            else
            {
                _draft.Add(best.PersistentId);
            }
        }

        /// <summary>
        /// Closes the editor once the guard is gone or no longer a valid settler.
        /// </summary>
        public void Refresh(Frithstone frithstone)
        {
            if (frithstone == null || _guard == null || !_guard.IsValidSettler)
            {
                InnangardGui.Drop();
                return;
            }
            _frithstone = frithstone;

            _posts.Clear();
            _posts.AddRange(PatrolPoint.PointsFor(frithstone));
            HashSet<ZDOID> standing = new HashSet<ZDOID>();
            foreach (PatrolPoint post in _posts)
            {
                standing.Add(post.PersistentId);
            }
            // Ids of points that no longer exist are dropped from the draft, so counts, numbering
            // and Save only use standing points.
            _draft.RemoveAll(id => !standing.Contains(id));

            _who.text = string.Format(Localization.instance.Localize("$inn_round_editor_guard_title"), _guard.PanelName);
            _mode.text = Localization.instance.Localize(_guard.Watch.GuardPatrolConfigured
                ? "$inn_round_mode_manual"
                : "$inn_round_mode_automatic");
            _count.text = string.Format(Localization.instance.Localize("$inn_round_editor_count"), _posts.Count, _draft.Count);
            // The zoom factor is the opening half-span over the current one.
            _zoom.text = Localization.instance.Localize("$inn_round_zoom") + ": "
                         + (Base() * Wider / _map.HalfSpan).ToString("0.0") + "x";
            _saved.text = Time.realtimeSinceStartup < _savedUntil
                ? Localization.instance.Localize("$inn_round_saved")
                : string.Empty;

            // Undo, clear and save are only usable with at least one point in the draft; the
            // automatic button always stays usable.
            InnangardGui.Usable(_undo, _draft.Count > 0);
            InnangardGui.Usable(_clear, _draft.Count > 0);
            InnangardGui.Usable(_save, _draft.Count > 0);

            Draw(frithstone);
        }

        /// <summary>
        /// Begin and End bracket every drawing call for the frame.
        /// </summary>
        private void Draw(Frithstone frithstone)
        {
            _map.Begin();

            Vector3 at = frithstone.transform.position;
            _map.Footprint(at);

            Vector2 centre = _map.Canvas.ToPixel(at);
            // The ring marks the patrol radius, with metres converted to pixels at the current
            // zoom.
            _map.Canvas.Ring(centre, Base() * _map.Canvas.PixelsPerMetre, 2f,
                new Color(1f, 0.78f, 0.28f, 0.75f));

            // The points are looked up by id so the arrows follow the draft's order rather than
            // _posts order.
            Dictionary<ZDOID, PatrolPoint> standing = new Dictionary<ZDOID, PatrolPoint>();
            foreach (PatrolPoint post in _posts)
            {
                standing[post.PersistentId] = post;
            }
            List<PatrolPoint> chosen = new List<PatrolPoint>();
            foreach (ZDOID id in _draft)
            {
                if (standing.TryGetValue(id, out PatrolPoint post))
                {
                    chosen.Add(post);
                }
            }
            // The modulo closes the loop from the last stop back to the first. For example, three
            // stops draw 1→2, 2→3 and 3→1, and two stops draw an arrow each way.
            if (chosen.Count > 1)
            {
                Color32 ink = new Color(1f, 0.74f, 0.2f, 0.95f);
                for (int i = 0; i < chosen.Count; i++)
                {
                    PatrolPoint next = chosen[(i + 1) % chosen.Count];
                    _map.Canvas.Arrow(_map.Canvas.ToPixel(chosen[i].Position), _map.Canvas.ToPixel(next.Position), 1.5f, 8f, ink);
                }
            }

            _map.Canvas.Disc(centre, 6f, new Color(1f, 0.72f, 0.15f, 1f));
            _map.Say(Localization.instance.Localize("$inn_area_legend_frithstone"), at, 120f);

            foreach (PatrolPoint post in _posts)
            {
                // Points in the draft get a brighter disc and their 1-based stop number; the rest
                // are drawn dimmer without a number.
                int order = _draft.IndexOf(post.PersistentId);
                Vector2 point = _map.Canvas.ToPixel(post.Position);
                _map.Canvas.Disc(point, 8f, order >= 0
                    ? new Color(1f, 0.82f, 0.4f, 0.95f)
                    : new Color(0.82f, 0.68f, 0.48f, 0.7f));
                _map.Canvas.Ring(point, 9f, 1.5f, new Color(0.1f, 0.09f, 0.07f, 0.9f));
                if (order >= 0)
                {
                    _map.Say((order + 1).ToString(), post.Position, 30f);
                }
            }

            _map.Rings(at);
            _map.ScaleBar();
            // The frame is drawn in fixed canvas pixels, so it does not scale with zoom.
            _map.Canvas.Frame(new Vector2(1f, 1f), new Vector2(510f, 510f), 2f, Ours);
            _map.End();
        }
    }

    // Rows reused by position: At(i) returns the i-th row, making and showing it as needed,
    // and HideFrom hides every row past those in use.
    internal sealed class RowPool<TRow>
    {
        private readonly RectTransform _parent;
        private readonly Func<RectTransform, TRow> _make;
        private readonly Func<TRow, GameObject> _objectOf;
        /// <summary>
        /// Rows are only ever added to this list, never removed or destroyed.
        /// </summary>
        private readonly List<TRow> _rows = new List<TRow>();

        internal RowPool(RectTransform parent, Func<RectTransform, TRow> make, Func<TRow, GameObject> objectOf)
        {
            _parent = parent;
            _make = make;
            _objectOf = objectOf;
        }

        internal int Count
        {
            get { return _rows.Count; }
        }

        /// <summary>
        /// Missing rows up to index are made in order, so At(5) on an empty pool creates six. A row
        /// hidden earlier is reactivated before it is returned.
        /// </summary>
        internal TRow At(int index)
        {
            while (_rows.Count <= index)
            {
                _rows.Add(_make(_parent));
            }
            GameObject gameObject = _objectOf(_rows[index]);
            if (gameObject != null && !gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
            return _rows[index];
        }

        /// <summary>
        /// For example, with five rows made, showing three and calling HideFrom(3) hides rows 3 and
        /// 4. A later At(3) shows row 3 again.
        /// </summary>
        internal void HideFrom(int used)
        {
            for (int i = used; i < _rows.Count; i++)
            {
                GameObject gameObject = _objectOf(_rows[i]);
                if (gameObject != null && gameObject.activeSelf)
                {
                    gameObject.SetActive(false);
                }
            }
        }
    }
}
