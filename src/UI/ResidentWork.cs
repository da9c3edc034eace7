/*
 * Builds the work settings panel as a list of blocks, each stored as a Section that pairs a test
 * for when the block applies with an action that repaints its buttons from a settler. Build must
 * run once before Show, and each call adds another full set of blocks. Show stores the settler in
 * _settler, and every button action reads that field only when pressed. So a press goes to the
 * settler last shown, or does nothing if that was null. Buttons never change what they display;
 * they send Request calls, and the new state appears only when Show runs again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    // The work settings for each kind of resident; each block sends its choices
    // to the settler as requests.

    internal sealed class ResidentWork
    {
        /// <summary>
        /// Used both as the grid cell width and as each mode button's width, so a mode button fills
        /// its cell.
        /// </summary>
        private const float ModeWidth = 150f;
        /// <summary>
        /// Stock target step and upper bound used by CropTarget: a target of 9995 raised by one
        /// step is clamped to 10000.
        /// </summary>
        private const int CropStep = 10;
        private const int CropCeiling = 10000;

        /// <summary>
        /// Filled by Build in creation order; Show walks it in that same order.
        /// </summary>
        private readonly List<Section> _sections = new();
        /// <summary>
        /// Set by Show and read inside button actions at press time; the null-conditional calls
        /// make presses do nothing when Show was given null.
        /// </summary>
        private SettlerController _settler;

        /// <summary>
        /// The helpers each add a block to the column and register its Section.
        /// </summary>
        internal void Build(RectTransform column)
        {
            Lumberjack(column);
            // The miner and forager blocks share a title key and have no note; only the hunter
            // block passes a note key.
            Flags(column, SettlerRole.Miner, "$inn_tend_may_handle", null, WorkFilters.RockFilters);
            Flags(column, SettlerRole.Forager, "$inn_tend_may_handle", null, WorkFilters.ForageFilters);
            Flags(column, SettlerRole.Hunter, "$inn_tend_may_hunt", "$inn_tend_may_hunt_note", WorkFilters.PreyFilters);
            Farmer(column);
            Caretaker(column);
            Weapons(column);
        }

        // Each block is shown only while it applies to the settler.
        // `wanted` says when each one should be on screen.
        internal void Show(SettlerController settler)
        {
            _settler = settler;
            foreach (Section section in _sections)
            {
                // A null settler hides every block, because the test is skipped and wanted stays
                // false.
                bool wanted = settler != null && section.Wanted(settler);
                // SetActive is called only when the state actually changes.
                if (section.Root.activeSelf != wanted) section.Root.SetActive(wanted);
                // Only blocks on screen are repainted; a hidden block keeps whatever it showed
                // last until it is wanted again.
                if (wanted) section.Refresh(settler);
            }
        }

        // The lumberjack chooses between cutting trees and planting seeds.
        private void Lumberjack(RectTransform column)
        {
            RectTransform block = InnangardGui.Stack(column, spacing: 4f);
            InnangardGui.Title(block, Localization.instance.Localize("$inn_tend_lumber_mode_section"));
            RectTransform modes = InnangardGui.Grid(block, 2, ModeWidth, 28f);
            // The action reads _settler when pressed, not when built, so one button serves every
            // settler shown later.
            Button cut = InnangardGui.Press(modes, Localization.instance.Localize("$inn_felling_mode_cut"), ModeWidth, 28f,
                () => _settler?.RequestLumberjackMode(LumberjackWorkMode.CutTrees));
            Button plant = InnangardGui.Press(modes, Localization.instance.Localize("$inn_felling_mode_plant"), ModeWidth, 28f,
                () => _settler?.RequestLumberjackMode(LumberjackWorkMode.PlantSeeds));
            InnangardGui.Note(block, Localization.instance.Localize("$inn_tend_lumber_mode_hint"));

            InnangardGui.Title(block, Localization.instance.Localize("$inn_tend_may_handle"));
            List<Button> trees = Toggles(block, WorkFilters.TreeFilters);
            // The repaint action holds the cut, plant and tree buttons, lighting the mode that
            // matches the settler and setting each tree switch.
            _sections.Add(new Section(block, s => s.CurrentRole == SettlerRole.Lumberjack, s =>
            {
                InnangardGui.Chosen(cut, s.LumberjackMode == LumberjackWorkMode.CutTrees);
                InnangardGui.Chosen(plant, s.LumberjackMode == LumberjackWorkMode.PlantSeeds);
                PaintFlags(trees, WorkFilters.TreeFilters, s);
            }));
        }

        // The miner, the forager, and the hunter are the same block.
        private void Flags(RectTransform column, SettlerRole role, string titleKey, string noteKey,
            (SettlerFlags Flag, string NameKey)[] filters)
        {
            RectTransform block = InnangardGui.Stack(column, spacing: 4f);
            InnangardGui.Title(block, Localization.instance.Localize(titleKey));
            // A null or empty note key adds no note row, which is why the miner and forager blocks
            // have none.
            if (!string.IsNullOrEmpty(noteKey)) InnangardGui.Note(block, Localization.instance.Localize(noteKey));
            List<Button> buttons = Toggles(block, filters);
            // role is held by the test, so each of the three blocks shows only for its own role.
            _sections.Add(new Section(block, s => s.CurrentRole == role,
                s => PaintFlags(buttons, filters, s)));
        }

        private void Farmer(RectTransform column)
        {
            RectTransform block = InnangardGui.Stack(column, spacing: 4f);
            InnangardGui.Title(block, Localization.instance.Localize("$inn_tend_farmer_settings_section"));
            InnangardGui.Title(block, Localization.instance.Localize("$inn_tend_farmer_mode_section"));
            RectTransform modes = InnangardGui.Grid(block, 3, ModeWidth, 28f);
            Button both = InnangardGui.Press(modes, Localization.instance.Localize("$inn_tillage_mode_full"), ModeWidth, 28f,
                () => _settler?.RequestFarmerMode(FarmerDuties.Both));
            Button sow = InnangardGui.Press(modes, Localization.instance.Localize("$inn_tillage_mode_plant"), ModeWidth, 28f,
                () => _settler?.RequestFarmerMode(FarmerDuties.Sowing));
            Button reap = InnangardGui.Press(modes, Localization.instance.Localize("$inn_tillage_mode_harvest"), ModeWidth, 28f,
                () => _settler?.RequestFarmerMode(FarmerDuties.Reaping));

            // "Use all" clears the field choice; "use none" sets an empty list.
            InnangardGui.Title(block, Localization.instance.Localize("$inn_tend_farmer_fields_section"));
            // Built with an empty label; ShowFields writes the heading text into it on each
            // repaint.
            RowWidget fields = InnangardGui.Row(block, string.Empty, height: 30f);
            fields.Button("$inn_tillage_fields_use_all", 130f, () => _settler?.RequestSetFarmerMarkers(null, false));
            fields.Button("$inn_tillage_fields_use_none", 130f, () => _settler?.RequestSetFarmerMarkers(Array.Empty<ZDOID>(), true));
            Text noFields = InnangardGui.Note(block, Localization.instance.Localize("$inn_tillage_fields_none"));
            RectTransform markerList = InnangardGui.Stack(block, spacing: 2f);
            // Field rows are reused across repaints; the last lambda gives the pool the GameObject
            // to show or hide for a row.
            RowPool<Marked> markers = new(markerList, Marked.Make, row => row.Root.gameObject);

            InnangardGui.Title(block, Localization.instance.Localize("$inn_tend_farmer_crops_section"));
            Text noCrops = InnangardGui.Note(block, Localization.instance.Localize("$inn_field_no_crops"));
            RectTransform cropList = InnangardGui.Stack(block, spacing: 2f);
            // The crop list reuses the Marked row type with its own pool.
            RowPool<Marked> crops = new(cropList, Marked.Make, row => row.Root.gameObject);

            // How much of each crop the farmer keeps in stock.
            InnangardGui.Title(block, Localization.instance.Localize("$inn_tend_farmer_targets_section"));
            InnangardGui.Note(block, Localization.instance.Localize("$inn_tend_farmer_targets_hint"));
            RectTransform targetList = InnangardGui.Stack(block, spacing: 2f);
            // Target row i is filled for the same crop as crop row i in ShowCrops.
            RowPool<CropTarget> targets = new(targetList, CropTarget.Make, row => row.Root.gameObject);

            // Lights the matching farmer mode button, then rebuilds the field and crop lists from
            // the settler.
            _sections.Add(new Section(block, s => s.CurrentRole == SettlerRole.Farmer, s =>
            {
                InnangardGui.Chosen(both, s.FarmerMode == FarmerDuties.Both);
                InnangardGui.Chosen(sow, s.FarmerMode == FarmerDuties.Sowing);
                InnangardGui.Chosen(reap, s.FarmerMode == FarmerDuties.Reaping);
                ShowFields(s, fields, noFields, markers);
                ShowCrops(s, noCrops, crops, targets);
            }));
        }

        // The tillage field choice, for a farmer at this stone.
        private void ShowFields(SettlerController settler, RowWidget heading, Text none, RowPool<Marked> markers)
        {
            // The heading names which case applies: a field choice has been set, or all fields are
            // used.
            heading.Say(Localization.instance.Localize(settler.FarmerMarkersConfigured ? "$inn_tillage_fields_custom" : "$inn_tillage_fields_all"));
            // Markers are looked up from the settler's Home and its settlement owner id.
            List<FarmMarker> all = FarmMarker.MarkersFor(settler.Home, settler.SettlementOwnerId);
            none.gameObject.SetActive(all.Count == 0);
            // With no choice set, every marker counts as held, so every switch shows on. Example:
            // with fields A, B and C and no choice, pressing B sends {A, C} marked as set.
            HashSet<ZDOID> held = settler.FarmerMarkersConfigured
                ? new HashSet<ZDOID>(settler.FarmerMarkerIds)
                : new HashSet<ZDOID>(all.Select(marker => marker.PersistentId));
            for (int i = 0; i < all.Count; i++)
            {
                FarmMarker marker = all[i];
                ZDOID id = marker.PersistentId;
                // All rows share the held set taken at refresh time, so presses on several rows
                // before the next refresh build on one another; each press sends the whole choice
                // with that field flipped. The first press on an "all fields" farmer turns the
                // implicit full list into an explicit one minus that field.
                HashSet<ZDOID> after = held;
                // The label gets the 1-based row number, the crop label or "?" when the marker has
                // no crop, and the distance from Home to whole metres, so 12.6 shows as 13.
                markers.At(i).Show(
                    string.Format(Localization.instance.Localize("$inn_tillage_field_label"),
                        i + 1, marker.Crop?.Label ?? "?", Vector3.Distance(settler.Home, marker.Position).ToString("0")),
                    held.Contains(id),
                    () =>
                    {
                        // Remove fails only when the id is absent, in which case it is added, so
                        // each press flips that one field.
                        if (!after.Remove(id)) after.Add(id);
                        settler.RequestSetFarmerMarkers(after, true);
                    });
            }
            // Hides rows left over from an earlier repaint that listed more markers.
            markers.HideFrom(all.Count);
        }

        private void ShowCrops(SettlerController settler, Text none, RowPool<Marked> crops, RowPool<CropTarget> targets)
        {
            // The list is rebuilt on every repaint, so crop rows follow what the local player has
            // at that moment.
            List<CropKind> available = Available();
            none.gameObject.SetActive(available.Count == 0);
            for (int i = 0; i < available.Count; i++)
            {
                CropKind crop = available[i];
                // crop is declared inside the loop, so each row's action holds its own crop.
                crops.At(i).Show(crop.Label, settler.FarmerCropEnabled(crop),
                    () => settler.RequestToggleFarmerCrop(crop));
                // The target row pulls the settler's current stock target for this crop.
                targets.At(i).Show(settler, crop);
            }
            // Both pools are cut to the same count, keeping crop rows and target rows in step.
            crops.HideFrom(available.Count);
            targets.HideFrom(available.Count);
        }

        // Only crops available to the local player are offered.
        private static List<CropKind> Available()
        {
            // Without a local player nothing is filtered and the full option list comes back.
            List<CropKind> all = CropCatalog.PermissionOptions();
            Player player = Player.m_localPlayer;
            if (player == null) return all;
            // Crops are matched by their PermissionKey strings, compared ordinally, rather than by
            // object identity.
            HashSet<string> met = new(CropCatalog.AvailableTo(player).Select(CropCatalog.PermissionKey), StringComparer.Ordinal);
            // Keeps the order of PermissionOptions, dropping the crops whose key was not found.
            return all.Where(crop => met.Contains(CropCatalog.PermissionKey(crop))).ToList();
        }

        // A row with a label and a switch, for the field and crop lists: the
        // switch shows the state, and pressing it runs the given action.
        private sealed class Marked
        {
            /// <summary>
            /// Handed to RowPool, which shows or hides this GameObject.
            /// </summary>
            internal RectTransform Root;
            private RowWidget _row;
            private Button _state;

            internal static Marked Make(RectTransform parent)
            {
                Marked row = new();
                // The switch is made with no action; Show attaches the press action each time the
                // row is filled.
                row._row = InnangardGui.Switch(parent, string.Empty, null, out row._state);
                row.Root = row._row.Root;
                return row;
            }

            internal void Show(string name, bool on, Action pressed)
            {
                _row.Say(name);
                InnangardGui.Switched(_state, on);
                // A pooled row is refilled on every repaint, so the listener added by the previous
                // Show is removed first; otherwise one press would run the actions of every
                // earlier fill.
                _state.onClick.RemoveAllListeners();
                _state.onClick.AddListener(() => pressed());
            }
        }

        private void Caretaker(RectTransform column)
        {
            RectTransform block = InnangardGui.Stack(column, spacing: 4f);
            InnangardGui.Title(block, Localization.instance.Localize("$inn_tend_caretaker_tasks_section"));
            RectTransform taskList = InnangardGui.Stack(block, spacing: 2f);
            List<Button> buttons = new();
            // Each switch's action holds its own duty and asks the settler to toggle it.
            foreach ((CaretakerDuties duty, string nameKey) in WorkFilters.CaretakerTaskFilters)
            {
                CaretakerDuties held = duty;
                InnangardGui.Switch(taskList, nameKey, () => _settler?.RequestToggleCaretakerTask(held), out Button button);
                buttons.Add(button);
            }
            _sections.Add(new Section(block, s => s.CurrentRole == SettlerRole.Caretaker, s =>
            {
                // Button i matches CaretakerTaskFilters[i] because both come from the same array
                // in the same order.
                for (int i = 0; i < buttons.Count; i++)
                    InnangardGui.Switched(buttons[i], s.CaretakerDutyEnabled(WorkFilters.CaretakerTaskFilters[i].Item1));
            }));
        }

        // The weapon choice, shown to any settler that carries weapons.
        private void Weapons(RectTransform column)
        {
            RectTransform block = InnangardGui.Stack(column, spacing: 4f);
            InnangardGui.Title(block, Localization.instance.Localize("$inn_tend_weapon_section"));

            RectTransform modes = InnangardGui.Grid(block, 3, ModeWidth, 28f);
            Button melee = InnangardGui.Press(modes, Localization.instance.Localize("$inn_arms_mode_melee"), ModeWidth, 28f,
                () => _settler?.RequestWeaponMode(WeaponMode.Melee));
            Button ranged = InnangardGui.Press(modes, Localization.instance.Localize("$inn_arms_mode_ranged"), ModeWidth, 28f,
                () => _settler?.RequestWeaponMode(WeaponMode.Ranged));
            Button mixed = InnangardGui.Press(modes, Localization.instance.Localize("$inn_arms_mode_mixed"), ModeWidth, 28f,
                () => _settler?.RequestWeaponMode(WeaponMode.Mixed));
            InnangardGui.Note(block, Localization.instance.Localize("$inn_tend_weapon_hint"));

            // The test here is WorkFilters.CarriesWeapons rather than a role check, so this block
            // can show together with a role block.
            _sections.Add(new Section(block, WorkFilters.CarriesWeapons, s =>
            {
                InnangardGui.Chosen(melee, s.CurrentWeaponMode == WeaponMode.Melee);
                InnangardGui.Chosen(ranged, s.CurrentWeaponMode == WeaponMode.Ranged);
                InnangardGui.Chosen(mixed, s.CurrentWeaponMode == WeaponMode.Mixed);
            }));
        }

        // A column of switches, one per flag; pressing one asks the settler to
        // toggle that flag.
        private List<Button> Toggles(RectTransform block, (SettlerFlags Flag, string NameKey)[] filters)
        {
            // Buttons are returned in filter order; PaintFlags relies on that order to pair button
            // i with filters[i].
            RectTransform list = InnangardGui.Stack(block, spacing: 2f);
            List<Button> buttons = new();
            foreach ((SettlerFlags flag, string nameKey) in filters)
            {
                // flag is a fresh variable on each pass, so each switch toggles its own flag.
                InnangardGui.Switch(list, nameKey, () => _settler?.RequestToggleFlag(flag), out Button button);
                buttons.Add(button);
            }
            return buttons;
        }

        private static void PaintFlags(List<Button> buttons, (SettlerFlags Flag, string NameKey)[] filters, SettlerController settler)
        {
            // The loop stops at the shorter of the two lengths, so a mismatch never reads past
            // either one.
            for (int i = 0; i < buttons.Count && i < filters.Length; i++)
                InnangardGui.Switched(buttons[i], settler.FlagEnabled(filters[i].Flag));
        }

        // One block of the panel: whether it applies to a settler, and how its
        // buttons are brought up to date for that settler.
        private sealed class Section
        {
            /// <summary>
            /// The block's GameObject, which Show turns on and off.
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

            internal bool Wanted(SettlerController settler) => _wanted(settler);

            internal void Refresh(SettlerController settler) => _refresh(settler);
        }

        // A crop's stock target row, stepped by ten between zero and the ceiling;
        // zero means no limit.
        private sealed class CropTarget
        {
            /// <summary>
            /// Handed to RowPool, which shows or hides this row.
            /// </summary>
            internal RectTransform Root;
            private Text _label;
            private SettlerController _settler;
            private CropKind _crop;
            /// <summary>
            /// The target read at the last Show; both step buttons work from this value until Show
            /// runs again.
            /// </summary>
            private int _held;

            internal static CropTarget Make(RectTransform parent)
            {
                CropTarget target = new();
                RowWidget row = InnangardGui.Row(parent, string.Empty, height: 28f);
                target.Root = row.Root;
                target._label = row.Label;
                // The labels are fixed text, while the step itself comes from CropStep.
                row.Button("-10", 48f, () => target.Set(-CropStep));
                row.Button("+10", 48f, () => target.Set(CropStep));
                return target;
            }

            /// <summary>
            /// The new target is clamped before it is sent. Example: at 0, the minus button sends
            /// 0; at 9995, the plus button sends 10000.
            /// </summary>
            private void Set(int by) => _settler?.RequestFarmerStockTarget(_crop, Mathf.Clamp(_held + by, 0, CropCeiling));

            internal void Show(SettlerController settler, CropKind crop)
            {
                _settler = settler;
                _crop = crop;
                // The stored target is read back from the settler so the next step starts from it.
                _held = settler.FarmerStockTarget(crop);
                // A target of zero or less reads as unlimited; any other value is shown as its
                // number.
                _label.text = crop.Label + ": " + (_held <= 0
                    ? Localization.instance.Localize("$inn_tillage_target_unlimited")
                    : _held.ToString());
            }
        }
    }
}
