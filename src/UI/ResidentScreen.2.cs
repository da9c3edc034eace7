/*
 * Builds and refreshes a Unity UI panel for one settler chosen at a Frithstone, covering status,
 * health, morale, character, role, looks, follower, guard, transfer and dismissal. Build creates
 * every widget once and keeps them in fields. Opened records the chosen ZDOID, resets the per-open
 * toggles and calls Refresh. Refresh rebuilds the living and dormant lists and either calls
 * InnangardGui.Drop when the choice is gone or lets ShowDetail write current values into the
 * stored widgets. Buttons look the settler up again through Picked when clicked and call its
 * Request methods, and the appearance preview lazily owns an offscreen camera and render texture
 * that DropPreview releases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    /// <summary>
    /// The panel screen for one resident of a Frithstone: what they are doing, their health and morale with
    /// its causes, their character and skills, their role, appearance, follower and guard settings,
    /// transfer to another Frithstone and dismissal.
    /// </summary>
    internal sealed class ResidentScreen : IPanelScreen
    {
        public void Build(RectTransform body)
        {
            // Both lists are cleared before they are refilled. ShowRoles pairs _roles[i] with
            // WorkFilters.AssignableRoles[i], so a second Build without this would double the list
            // and index past the role list.
            _roles.Clear();
            _looks.Clear();
            var column = InnangardGui.Stack(body, gap: 6, center: true);
            // The header row's label carries the settler's name and its right-aligned value
            // carries the role, both written by ShowDetail, followed by the back button.
            var header = InnangardGui.Row(column, string.Empty, 32f);
            _name = header.Label;
            _role = header.Value(200f, size: 16, anchor: TextAnchor.MiddleRight);
            header.Button(key: "$inn_round_editor_back", width: 130f, onClick: InnangardGui.Drop);
            // Everything below the header goes through BuildDetail into one scrolling stack.
            BuildDetail(column);
        }

        private void BuildDetail(RectTransform column)
        {
            // The managed detail fills the rest, and the whole stays inside the card — scroll, don't grow.
            var holder = InnangardGui.Stack(column);
            var flex = holder.gameObject.AddComponent<LayoutElement>();
            flex.flexibleWidth = 1f;
            flex.flexibleHeight = 1f;
            flex.minWidth = 0f;
            flex.preferredWidth = 0f;
            _detail = InnangardGui.Scroller(holder, gap: 6);
            // The note, the dead card and the live stack are the three states ShowDetail switches
            // between: no choice, dormant or respawning, and active. Exactly one of them is
            // visible after each ShowDetail.
            _pickSomebody = InnangardGui.Note(_detail, Localization.instance.Localize("$inn_tend_choose_somebody"));
            var dead = InnangardGui.Card(_detail, gap: 2);
            _deadBox = dead.gameObject;
            InnangardGui.Title(dead, Localization.instance.Localize("$inn_doing_dead"));
            _deadFor = InnangardGui.Note(dead, string.Empty);
            // Every control that acts on an active settler lives under this stack, so hiding it
            // turns them all off at once for a dead or dormant pick.
            var live = InnangardGui.Stack(_detail, gap: 6);
            _liveBox = live.gameObject;

            BuildRoles(live);
            // Two columns where the card allows it. What a settler is doing, and what is wrong with them,
            // become something you read beside each other rather than something you scroll past.
            var pair = InnangardGui.Rows(live, gap: 12, center: true);
            // The left half holds the activity and condition cards and the right half holds the
            // character card.
            var left = Half(pair);
            var right = Half(pair);
            var doing = InnangardGui.Card(left, gap: 2);
            InnangardGui.Title(doing, Localization.instance.Localize("$inn_tend_doing_now"));
            _doing = InnangardGui.Note(doing, string.Empty);
            var condition = InnangardGui.Card(left, gap: 2);
            InnangardGui.Title(condition, Localization.instance.Localize("$inn_tend_health_section"));
            _health = ProgressBar.Make(condition);
            InnangardGui.Title(condition, Localization.instance.Localize("$inn_tend_morale_section"));
            _morale = ProgressBar.Make(condition);
            _moraleWhy = InnangardGui.Note(condition, string.Empty);
            BuildCharacter(right);
            // The order of these calls is the top-to-bottom order on screen: looks, follower and
            // storage, work, guard, transfer, dismissal.
            BuildLook(live);
            BuildFollower(live);
            // ResidentWork builds its own section here, and ShowDetail feeds it the settler on
            // each refresh through _work.Show.
            _work = new ResidentWork();
            _work.Build(live);
            BuildGuard(live);
            BuildTransfer(live);
            BuildDismiss(live);
        }

        /// <summary>Who this settler is, beside what they are doing about it.</summary>
        private void BuildCharacter(RectTransform column)
        {
            var card = InnangardGui.Card(column, gap: 2);
            InnangardGui.Title(card, Localization.instance.Localize("$inn_panel_character_section"));
            // The trait name and description rows are hidden by ShowCharacter when the settler has
            // no trait.
            _trait = InnangardGui.Note(card, string.Empty);
            _traitWhat = InnangardGui.Note(card, string.Empty);
            _favourite = InnangardGui.Note(card, string.Empty);
            _skillName = InnangardGui.Note(card, string.Empty);
            _skill = ProgressBar.Make(card, 12f, false);
            // The label on the left shows the combat level and the right-aligned value shows
            // whether parrying is available; the bar beneath it shows progress.
            var combat = InnangardGui.Row(card, string.Empty, height: 24);
            _combatName = combat.Label;
            _combatParry = combat.Value(200f, size: 16, anchor: TextAnchor.MiddleRight);
            _combat = ProgressBar.Make(card, 12f, false);
        }

        private static RectTransform Half(RectTransform pair)
        {
            // The detail is a vertical stack. Its children take the column's width unless each of them
            // declares an equal, flexible width — which is what makes two columns two columns rather
            // than one column of two.
            var half = InnangardGui.Stack(pair, gap: 6);
            var flex = half.gameObject.AddComponent<LayoutElement>();
            // Zero minimum and preferred widths mean content size adds nothing, so two halves with
            // flexibleWidth 1 each get exactly half the row, whatever they hold.
            flex.minWidth = 0f;
            flex.preferredWidth = 0f;
            flex.flexibleWidth = 1f;
            return half;
        }

        private void BuildRoles(RectTransform live)
        {
            InnangardGui.Title(live, Localization.instance.Localize("$inn_tend_role_section"));
            var grid = InnangardGui.Grid(live, RolesAcross, RoleWidth, 28f);
            // One button is made per assignable role, in list order, so each button's index
            // matches the role's index in WorkFilters.AssignableRoles.
            foreach (var offered in WorkFilters.AssignableRoles)
            {
                // A per-iteration copy, so each button's lambda requests its own role and not
                // whichever role the loop ended on.
                var role = offered;
                // Whether a button gets a click action is decided here, once; roles not offered
                // get none. ShowRoles later changes only how the buttons read. Picked() returns
                // null for a dormant or vanished pick, so a click then does nothing.
                _roles.Add(InnangardGui.Press(grid, SettlerController.RoleLabel(offered), RoleWidth, 28f,
                    SettlerRoles.Offered(offered) ? () => Picked()?.RequestRole(role) : (Action)null));
            }
            InnangardGui.Note(live, Localization.instance.Localize("$inn_tend_role_not_offered"));
        }

        /// <summary>What the settler looks like — a toggle opens the editor: the rename and a cycler for each look.</summary>
        private void BuildLook(RectTransform live)
        {
            var toggle = InnangardGui.Row(live, string.Empty, 32f);
            _lookToggle = toggle.Button(key: "$inn_tend_appearance_customize", width: 260f, onClick: () =>
            {
                // Hiding the editor also destroys the preview camera and texture, so nothing
                // renders while the card is closed; Preview recreates them when it is shown again.
                _showLook = !_showLook;
                if (!_showLook) DropPreview();
            });

            var look = InnangardGui.Card(live, gap: 4);
            _lookBox = look.gameObject;
            InnangardGui.Title(look, Localization.instance.Localize("$inn_tend_appearance_section"));
            InnangardGui.Note(look, Localization.instance.Localize("$inn_tend_appearance_desc"));
            var rename = InnangardGui.Row(look, "$inn_look_name");
            var field = GUIManager.Instance.CreateInputField(rename.Controls, new Vector2(0f, 0.5f),
                new Vector2(0f, 0.5f), Vector2.zero, InputField.ContentType.Standard, string.Empty, 16,
                width: 220f, height: 28f);
            // A fixed 220 width with no flexible width keeps the row layout from stretching or
            // squeezing the field.
            var fieldLayout = field.AddComponent<LayoutElement>();
            fieldLayout.preferredWidth = 220f;
            fieldLayout.minWidth = 220f;
            fieldLayout.flexibleWidth = 0f;
            _newName = field.GetComponent<InputField>();
            // Typed names are capped at NameLimit, 24 characters.
            _newName.characterLimit = NameLimit;
            // The rename sends whatever the field holds. ShowLook seeds the field only when the
            // chosen settler changes, so text being typed survives refreshes.
            rename.Button(key: "$inn_look_name_apply", width: 110f, onClick: () => Picked()?.Look.RequestRename(_newName.text));
            // The five cyclers are created in this order and kept in _looks, which ShowLook walks
            // to update each value.
            _looks.Add(Appearance.Make(look, "$inn_look_body", SettlerAppearanceField.Body, this));
            _looks.Add(Appearance.Make(look, "$inn_look_hair", SettlerAppearanceField.Hair, this));
            _looks.Add(Appearance.Make(look, "$inn_look_beard", SettlerAppearanceField.Beard, this));
            _looks.Add(Appearance.Make(look, "$inn_look_hair_color", SettlerAppearanceField.HairColor, this));
            _looks.Add(Appearance.Make(look, "$inn_look_skin_tone", SettlerAppearanceField.SkinTone, this));
            var shake = InnangardGui.Row(look, string.Empty);
            // Randomize goes through the same cycle request as the cyclers, with a step of 1.
            shake.Button(key: "$inn_look_randomize", width: 200f, onClick: () => Picked()?.Look.RequestCycleAppearance(SettlerAppearanceField.Randomize, 1));
            // The preview: a RawImage fed by an offscreen camera render, sized for the standing settler;
            // if the render fails, the note below it takes its place.
            var preview = new GameObject("inn_look_preview", typeof(RectTransform));
            // Layer 5 is Unity's built-in UI layer, which the other panel widgets use.
            preview.layer = 5;
            var previewRect = preview.GetComponent<RectTransform>();
            previewRect.SetParent(look, worldPositionStays: false);
            previewRect.localScale = Vector3.one;
            var previewSize = preview.AddComponent<LayoutElement>();
            // A 190 by 250 box has the same 0.76 aspect as the 380 by 500 render texture Preview
            // creates, so the image fills it without distortion.
            previewSize.preferredWidth = 190f;
            previewSize.flexibleWidth = 0f;
            previewSize.preferredHeight = 250f;
            // The minimum height keeps the box 250 tall even when the layout is short of space.
            previewSize.minHeight = 250f;
            _preview = preview.AddComponent<RawImage>();
            _previewFailed = InnangardGui.Note(look, Localization.instance.Localize("$inn_look_preview_unavailable"));
        }

        private void BuildFollower(RectTransform live)
        {
            // This card is shown only while the settler's role is Follower. The storage note built
            // below is its counterpart and is shown in every other role.
            var card = InnangardGui.Card(live, gap: 4);
            _followerBox = card.gameObject;
            InnangardGui.Title(card, Localization.instance.Localize("$inn_tend_follower_section"));
            InnangardGui.Note(card, Localization.instance.Localize("$inn_tend_follower_desc"));
            _followerState = InnangardGui.Note(card, string.Empty);
            var recall = InnangardGui.Row(card, string.Empty);
            recall.Button(key: "$inn_alongside_recall", width: 220f,
                onClick: () => Picked()?.Follower.RequestFollowerReturnHome());
            InnangardGui.Title(card, Localization.instance.Localize("$inn_alongside_combat_mode"));
            _combatWhat = InnangardGui.Note(card, string.Empty);
            // Each mode is a separate press cell; ShowDetail marks the current mode as chosen.
            var fight = InnangardGui.Grid(card, columns: 3, cellWidth: RoleWidth, cellHeight: 28f);
            _fightDefensive = InnangardGui.Press(fight, Localization.instance.Localize("$inn_alongside_combat_defensive"),
                RoleWidth, 28f, () => Picked()?.Follower.RequestFollowerCombatMode(FollowerCombatMode.Defensive));
            _fightAggressive = InnangardGui.Press(fight, Localization.instance.Localize("$inn_alongside_combat_aggressive"),
                RoleWidth, 28f, () => Picked()?.Follower.RequestFollowerCombatMode(FollowerCombatMode.Aggressive));
            _fightPassive = InnangardGui.Press(fight, Localization.instance.Localize("$inn_alongside_combat_passive"),
                RoleWidth, 28f, () => Picked()?.Follower.RequestFollowerCombatMode(FollowerCombatMode.Passive));

            var storage = InnangardGui.Stack(live, gap: 4);
            _storageBox = storage.gameObject;
            InnangardGui.Title(storage, Localization.instance.Localize("$inn_tend_storage_section"));
            InnangardGui.Note(storage, Localization.instance.Localize("$inn_tend_pick_the_chest_note"));
        }

        private void BuildGuard(RectTransform live)
        {
            var card = InnangardGui.Card(live, gap: 4);
            _guardBox = card.gameObject;
            InnangardGui.Title(card, Localization.instance.Localize("$inn_watch_schedule"));
            InnangardGui.Note(card, Localization.instance.Localize("$inn_watch_schedule_desc"));
            // The row shows the shift as "start – end". The first -/+ pair moves the start hour
            // and the second pair moves the end hour, each through Shift.
            var row = InnangardGui.Row(card, "$inn_watch_shift", 30f);
            _shift = row.Value(RoleWidth, size: 16, anchor: TextAnchor.MiddleRight);
            row.Button(key: "-", width: 32f, onClick: () => Shift(-1, 0));
            row.Button(key: "+", width: 32f, onClick: () => Shift(1, 0));
            row.Button(key: "-", width: 32f, onClick: () => Shift(0, -1));
            row.Button(key: "+", width: 32f, onClick: () => Shift(0, 1));
            _onShift = InnangardGui.Note(card, string.Empty);
            _roundMode = InnangardGui.Note(card, string.Empty);
            var edit = InnangardGui.Row(card, string.Empty);
            // The Rounds tab receives the settler itself as its subject, and only a living pick
            // opens it.
            edit.Button(key: "$inn_round_editor_open_guard", width: 240f,
                onClick: () =>
                {
                    var settler = Picked();
                    if (settler != null) InnangardGui.Raise(PanelTabs.Rounds, settler);
                });
        }

        /// <summary>
        /// Both current values are read at click time and the unchanged end is sent back as it is.
        /// For example, with a 8 to 16 shift the end "+" sends (8, 17). No range check happens
        /// here; the sums go out unmodified.
        /// </summary>
        private void Shift(int startBy, int endBy)
        {
            var settler = Picked();
            settler?.Watch.RequestSetGuardSchedule(settler.Watch.GuardShiftStart + startBy, settler.Watch.GuardShiftEnd + endBy);
        }

        /// <summary>
        /// The card only toggles and hosts a pooled list of destination buttons; ShowTransfer fills
        /// and rewires them on each refresh.
        /// </summary>
        private void BuildTransfer(RectTransform live)
        {
            var card = InnangardGui.Card(live, gap: 4);
            _transferBox = card.gameObject;
            InnangardGui.Title(card, Localization.instance.Localize("$inn_tend_transfer_section"));
            var toggle = InnangardGui.Row(card, string.Empty);
            _transferToggle = toggle.Button(key: "$inn_tend_transfer", width: 260f, onClick: () => _showTransfer = !_showTransfer);
            InnangardGui.Note(card, Localization.instance.Localize("$inn_tend_transfer_desc"));
            _noTransfer = InnangardGui.Note(card, Localization.instance.Localize("$inn_tend_transfer_none"));
            var list = InnangardGui.Stack(card, gap: 3);
            // Pooled rows start with empty labels and no action; they get their text and listener
            // in ShowTransfer.
            _transfers = new RowPool<Button>(list,
                parent => InnangardGui.Press(parent, string.Empty, 420f, 26f, null),
                button => button.gameObject);
        }

        private void BuildDismiss(RectTransform live)
        {
            var card = InnangardGui.Card(live, gap: 4);
            InnangardGui.Title(card, Localization.instance.Localize("$inn_tend_sending_away"));
            InnangardGui.Note(card, Localization.instance.Localize("$inn_tend_dismiss_desc"));
            var row = InnangardGui.Row(card, string.Empty);
            _dismiss = row.Button(key: "$inn_tend_dismiss", width: 200f, onClick: Dismiss);
        }

        /// <summary>
        /// Dismissal takes two clicks on the same settler within ConfirmHolds seconds. Clicking at
        /// t=10 arms it until 14; a second click at 13 sends the request, while one at 15 arms it
        /// again until 19. Clicking a different settler arms that one instead.
        /// </summary>
        private void Dismiss()
        {
            var settler = Picked();
            if (settler == null) return;
            // A settler that cannot be dismissed gets a centre-screen message, and any pending
            // confirmation is left as it was.
            if (!settler.Follower.CanDismiss)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$inn_sendaway_still_carrying");
                return;
            }
            if (_confirmingDismissal != settler.PersistentId || Time.realtimeSinceStartup > _confirmUntil)
            {
                _confirmingDismissal = settler.PersistentId;
                _confirmUntil = Time.realtimeSinceStartup + ConfirmHolds;
                return;
            }
            // The pick is cleared only when the request succeeds. The next Refresh then finds
            // nobody and drops the panel. A refused request leaves the confirmation armed, so a
            // quick further click retries.
            if (settler.Follower.RequestDismiss())
            {
                _confirmingDismissal = ZDOID.None;
                _picked = ZDOID.None;
            }
        }

        public void Opened(Frithstone frithstone, object about)
        {
            // Only a ZDOID subject changes the choice; any other value keeps the previous one.
            if (about is ZDOID id) _picked = id;
            // Per-open state is reset. Clearing _renaming makes ShowLook reseed the name field,
            // and clearing the confirmation means a dismissal armed before closing must be clicked
            // twice again.
            _showLook = false;
            _renaming = ZDOID.None;
            _confirmingDismissal = ZDOID.None;
            Refresh(frithstone);
            // The lore line fires only when, after the refresh, the choice is a living settler.
            if (Picked() != null) FrithLore.Tell("inn_lore_kin");
        }

        public void Refresh(Frithstone frithstone)
        {
            // With no Frithstone, the lists and widgets keep their last contents.
            if (frithstone == null) return;
            _living.Clear();
            _living.AddRange(frithstone.Residents());
            _sleeping.Clear();
            // Dormant records come from the registry for this stone, with the ids of the living
            // residents passed along.
            _sleeping.AddRange(DormantSettlerRegistry.ForFrithstone(frithstone,
                _living.ConvertAll(settler => settler.PersistentId)));
            // A pick counts as still present if it is either living or dormant. Either one keeps
            // the panel, and only when both lists miss it is the panel dropped.
            var stillThere = _living.Exists(settler => settler.PersistentId == _picked)
                || _sleeping.Exists(record => record.Id == _picked);
            // Details that stop pointing at anybody leave with them; the previous pick's mood must not linger.
            if (!stillThere) { InnangardGui.Drop(); return; }
            ShowDetail();
        }

        /// <summary>
        /// Identity is by ZDOID, not by object reference, so the pick survives each rebuild of
        /// _living. The lookup is linear over the residents, and dormant settlers are never
        /// returned.
        /// </summary>
        private SettlerController Picked() => _living.Find(settler => settler.PersistentId == _picked);

        private void ShowDetail()
        {
            var settler = Picked();
            // A living match takes precedence; the dormant list is searched only when no living
            // settler has the id.
            var sleeping = settler == null ? _sleeping.Find(record => record.Id == _picked) : null;
            _pickSomebody.gameObject.SetActive(settler == null && sleeping == null);
            if (settler == null && sleeping == null) { _deadBox.SetActive(false); _liveBox.SetActive(false); return; }
            if (sleeping != null)
            {
                _name.text = sleeping.Name;
                _role.text = SettlerController.RoleLabel(sleeping.Role);
                _deadFor.text = sleeping.StatusText;
                _deadBox.SetActive(true);
                _liveBox.SetActive(false);
                return;
            }
            _name.text = settler.PanelName;
            _role.text = SettlerController.RoleLabel(settler.CurrentRole);
            // A respawning settler is treated like a dormant one: the dead card shows the respawn
            // status and the live stack is hidden.
            var dead = settler.IsRespawning;
            _deadBox.SetActive(dead);
            _liveBox.SetActive(!dead);
            if (dead) { _deadFor.text = settler.RespawnStatusText; return; }
            var doing = settler.CurrentStatusText;
            // An empty status shows a dash rather than a blank card.
            _doing.text = string.IsNullOrEmpty(doing) ? "—" : doing;

            ShowBars(settler);
            ShowCharacter(settler);
            ShowRoles(settler);
            ShowLook(settler);

            var follower = settler.CurrentRole == SettlerRole.Follower;
            _followerBox.SetActive(follower);
            _storageBox.SetActive(!follower);
            if (follower)
            {
                _followerState.text = FollowerLine(settler);
                var mode = settler.Follower.CurrentFollowerCombatMode;
                // Any mode other than Aggressive or Passive shows the defensive description, while
                // only an exact match highlights a button.
                _combatWhat.text = Localization.instance.Localize(mode == FollowerCombatMode.Aggressive
                    ? "$inn_alongside_combat_aggressive_desc"
                    : mode == FollowerCombatMode.Passive ? "$inn_alongside_combat_passive_desc"
                        : "$inn_alongside_combat_defensive_desc");
                InnangardGui.Chosen(_fightDefensive, mode == FollowerCombatMode.Defensive);
                InnangardGui.Chosen(_fightAggressive, mode == FollowerCombatMode.Aggressive);
                InnangardGui.Chosen(_fightPassive, mode == FollowerCombatMode.Passive);
            }
            _work.Show(settler);
            var guard = settler.CurrentRole == SettlerRole.Guard;
            _guardBox.SetActive(guard);
            if (guard)
            {
                // Start and end are shown as raw numbers joined by an en dash.
                _shift.text = settler.Watch.GuardShiftStart + " – " + settler.Watch.GuardShiftEnd;
                _onShift.text = Localization.instance.Localize(settler.Watch.IsGuardOnShift ? "$inn_watch_on_shift" : "$inn_watch_off_shift");
                _roundMode.text = Localization.instance.Localize(settler.Watch.GuardPatrolConfigured
                    ? "$inn_round_mode_manual" : "$inn_round_mode_automatic");
            }
            ShowTransfer(settler);
            _dismiss.interactable = !settler.IsRespawning;
            // Time is checked again on every refresh, so the button's confirm label reverts by
            // itself once the ConfirmHolds window has passed, even without a click.
            var confirming = _confirmingDismissal == settler.PersistentId && Time.realtimeSinceStartup <= _confirmUntil;
            var label = _dismiss.GetComponentInChildren<Text>();
            if (label != null) label.text = Localization.instance.Localize(confirming ? "$inn_tend_dismiss_confirm" : "$inn_tend_dismiss");
        }

        private void ShowBars(SettlerController settler)
        {
            // Health uses three bands: 0.6 and above, 0.3 to below 0.6, and below 0.3. For
            // example, 0.45 falls in the middle, orange band.
            var health = Mathf.Clamp01(settler.HealthFraction);
            _health.Set(health,
                health >= 0.6f ? new Color(0.72f, 0.24f, 0.22f)
                    : health >= 0.3f ? new Color(0.85f, 0.45f, 0.2f) : new Color(0.95f, 0.75f, 0.2f),
                settler.HealthText);
            // Happiness is read on a 0 to 100 scale and divided by 100 as a float. A happiness of
            // 55 gives 0.55, which falls in the middle band (0.4 to below 0.7), and the label
            // reads "55/100 — " followed by the mood label.
            var morale = Mathf.Clamp01(settler.Happiness / 100f);
            _morale.Set(morale,
                morale >= 0.7f ? new Color(0.42f, 0.72f, 0.28f)
                    : morale >= 0.4f ? new Color(0.88f, 0.65f, 0.2f) : new Color(0.78f, 0.25f, 0.18f),
                $"{settler.Happiness}/100 — {settler.MoodLabel}");
            var causes = settler.MoraleReasonsText;
            // The causes note is hidden when there are none, and null becomes an empty string so
            // no stale text remains.
            _moraleWhy.gameObject.SetActive(!string.IsNullOrEmpty(causes));
            _moraleWhy.text = causes ?? string.Empty;
        }

        private void ShowCharacter(SettlerController settler)
        {
            var trait = settler.Trait;
            var left = trait != SettlerTrait.None;
            _trait.gameObject.SetActive(left);
            _traitWhat.gameObject.SetActive(left);
            if (left)
            {
                _trait.text = Localization.instance.Localize(SettlerTraits.NameKey(trait));
                _traitWhat.text = Localization.instance.Localize(SettlerTraits.DescriptionKey(trait));
            }
            _favourite.gameObject.SetActive(false);
            var role = settler.CurrentRole;
            // Auto has no role skill of its own, so the skill name and bar are hidden for it.
            var skilled = role != SettlerRole.Auto;
            _skillName.gameObject.SetActive(skilled);
            _skill.Root.SetActive(skilled);
            if (skilled)
            {
                var level = settler.SkillLevel(role);
                _skillName.text = SettlerController.RoleLabel(role) + "  "
                    + string.Format(Localization.instance.Localize("$inn_panel_skill_level"), level, 100);
                _skill.Set(settler.SkillProgress(role), Full(level));
            }
            var combat = settler.CombatLevel;
            _combatName.text = Localization.instance.Localize("$inn_panel_combat") + "  "
                + string.Format(Localization.instance.Localize("$inn_panel_skill_level"), combat, 100);
            // Parry availability turns on at level 15: level 14 shows the no-parry text and level
            // 15 shows the parry text.
            _combatParry.text = Localization.instance.Localize(combat < 15 ? "$inn_panel_combat_noparry" : "$inn_panel_combat_parry");
            _combat.Set(settler.CombatProgress, Full(combat));
        }

        /// <summary>
        /// Any level of 100 or more takes the second (gold) colour, and anything below it takes the
        /// blue one.
        /// </summary>
        private static Color Full(int level) => level < 100
            ? new Color(0.45f, 0.75f, 1f) : new Color(1f, 0.82f, 0.35f);

        private void ShowRoles(SettlerController settler)
        {
            // Indexing relies on BuildRoles having created _roles from the same list in the same
            // order.
            for (var i = 0; i < _roles.Count; i++)
            {
                var role = WorkFilters.AssignableRoles[i];
                InnangardGui.Chosen(_roles[i], role == settler.CurrentRole);
                // A role nobody at this settlement can do reads dim — it is being offered (so it can be named),
                // but it is not a choice.
                InnangardGui.Usable(_roles[i], SettlerRoles.Offered(role));
            }
        }

        private void ShowLook(SettlerController settler)
        {
            // The toggle's label states the next action.
            var toggleLabel = _lookToggle.GetComponentInChildren<Text>();
            if (toggleLabel != null) toggleLabel.text = Localization.instance.Localize(_showLook ? "$inn_tend_appearance_hide" : "$inn_tend_appearance_customize");
            _lookBox.SetActive(_showLook);
            if (!_showLook) return;
            // The name field is seeded only when the pick differs from the last seeded one. This
            // stops refreshes from overwriting text being typed.
            if (_renaming != settler.PersistentId) { _renaming = settler.PersistentId; _newName.text = settler.PanelName; }
            // Each cycler is updated and re-rendered only while the editor is open.
            foreach (var look in _looks) look.Show(settler);
            Preview(settler);
        }

        /// <summary>Renders the settler from the side they face, with the camera looking back toward them. A failed
        /// render disables the preview for good and shows the note instead.</summary>
        private void Preview(SettlerController settler)
        {
            // Once a render has failed, the preview stays off for the rest of this screen's life,
            // even across settlers and reopenings.
            if (_previewBroken) { _preview.gameObject.SetActive(false); _previewFailed.gameObject.SetActive(true); return; }
            if (_previewCamera == null || _previewTexture == null)
            {
                // Partial state is cleared first, for instance a camera left without a texture,
                // before both are created together.
                DropPreview();
                // A taller-than-wide target so the figure spans the box.
                _previewTexture = new RenderTexture(380, 500, 16, RenderTextureFormat.ARGB32)
                { name = "Innangard appearance preview", hideFlags = HideFlags.HideAndDontSave, antiAliasing = 2 };
                _previewTexture.Create();
                var rig = new GameObject("Innangard appearance preview camera") { hideFlags = HideFlags.HideAndDontSave };
                _previewCamera = rig.AddComponent<Camera>();
                // A disabled camera renders only on the explicit Render call below, once per
                // refresh, instead of every frame.
                _previewCamera.enabled = false;
                _previewCamera.targetTexture = _previewTexture;
                _previewCamera.clearFlags = CameraClearFlags.SolidColor;
                _previewCamera.backgroundColor = new Color(0.08f, 0.07f, 0.055f, 1f);
                _previewCamera.fieldOfView = 34f;
                _previewCamera.nearClipPlane = 0.05f;
                _previewCamera.farClipPlane = 14f;
                _previewCamera.allowHDR = false;
                _previewCamera.allowMSAA = true;
                _preview.texture = _previewTexture;
            }
            try
            {
                var self = settler.transform;
                // Facing is flattened to the horizontal plane. A near-vertical or zero forward
                // (squared length of 0.01 or less) falls back to world forward so normalizing
                // never divides by nearly nothing.
                var facing = self.forward; facing.y = 0f; facing = facing.sqrMagnitude > 0.01f ? facing.normalized : Vector3.forward;
                var center = self.position + Vector3.up * 1.05f;
                // For a settler at the origin facing +z, center is (0, 1.05, 0) and the eye is (0,
                // 1.17, 3.6): 3.6 in front and slightly above, looking back at the face.
                var eye = center + facing * 3.6f + Vector3.up * 0.12f;
                _previewCamera.transform.position = eye;
                _previewCamera.transform.rotation = Quaternion.LookRotation(center - eye, Vector3.up);
                // The preview copies the main camera's layers so it sees what the game sees; with
                // no main camera, it renders all layers.
                _previewCamera.cullingMask = Camera.main != null ? Camera.main.cullingMask : ~0;
                _previewCamera.Render();
            }
            catch (Exception e)
            {
                _previewBroken = true; // the note stays; the rest of the panel keeps working
                Diagnostics.Log("Innangard[appearance]: preview disabled: " + e.Message);
            }
            _preview.gameObject.SetActive(!_previewBroken);
            _previewFailed.gameObject.SetActive(_previewBroken);
        }

        private void DropPreview()
        {
            // The camera is detached from its target before being destroyed, and the texture is
            // released before destruction. Setting both fields to null is what makes Preview
            // rebuild them next time.
            if (_previewCamera != null) { _previewCamera.targetTexture = null; UnityEngine.Object.Destroy(_previewCamera.gameObject); _previewCamera = null; }
            if (_previewTexture != null) { _previewTexture.Release(); UnityEngine.Object.Destroy(_previewTexture); _previewTexture = null; }
        }

        private static string FollowerLine(SettlerController settler)
        {
            var target = settler.Follower.FollowerTargetName;
            if (string.IsNullOrEmpty(target)) return Localization.instance.Localize("$inn_alongside_target_none");
            // The target name fills the {0} slot of either the waiting or the following text.
            return string.Format(Localization.instance.Localize(settler.Follower.CurrentFollowerMode == FollowerMode.Waiting
                ? "$inn_alongside_target_waiting" : "$inn_alongside_target_following"), target);
        }

        private void ShowTransfer(SettlerController settler)
        {
            _transferToggle.interactable = settler.Follower.CanTransfer;
            var toggleLabel = _transferToggle.GetComponentInChildren<Text>();
            if (toggleLabel != null) toggleLabel.text = Localization.instance.Localize(_showTransfer ? "$inn_tend_transfer_close" : "$inn_tend_transfer");
            // Closing the list hides every pooled row and re-arms the empty-list log, so the next
            // opening may log once again.
            if (!_showTransfer) { _transferEmptyLogged = false; _noTransfer.gameObject.SetActive(false); _transfers.HideFrom(0); return; }

            // Destinations come from the settler's home and its owner, not only from where the settler stands.
            var here = settler.HomePosition;
            var at = FrithstoneRegistry.OwnerAt(here);
            // The lookup is keyed on the settler's settlement owner, the home position and the
            // owner of the stone at that position.
            var destinations = FrithstoneRegistry.ManagedBy(settler.SettlementOwnerId, here, at);
            _noTransfer.gameObject.SetActive(destinations.Count == 0);
            if (destinations.Count == 0 && !_transferEmptyLogged)
            {
                // Once per open, on purpose: an every-frame line here would bury the log.
                _transferEmptyLogged = true;
                // The line records the resident's owner, the home stone's owner, the number of
                // known Frithstones and their distinct owners, which is enough to see why no
                // destination matched.
                Jotunn.Logger.LogInfo("Innangard[transfer]: no destination listed for " + settler.PanelName
                    + "; " + $"resident owner {settler.SettlementOwnerId}, home stone owner {at}, "
                    + $"{FrithstoneRegistry.All().Count} Frithstone(s) known here, owners "
                    + string.Join(", ", FrithstoneRegistry.All().Select(record => record.OwnerId).Distinct()));
            }
            for (var i = 0; i < destinations.Count; i++)
            {
                var destination = destinations[i];
                // Row i is taken from the pool, so buttons are reused across refreshes.
                var button = _transfers.At(i);
                var label = button.GetComponentInChildren<Text>();
                if (label != null) label.text = destination.Label(here);
                // This refresh runs repeatedly, so old listeners are removed first. Without that,
                // one click would fire a transfer request once for every refresh since the list
                // opened.
                button.onClick.RemoveAllListeners();
                // A successful request closes the list; a failed one leaves it open.
                button.onClick.AddListener(() => { if (settler.Follower.RequestTransfer(destination.Id)) _showTransfer = false; });
            }
            // Leftover rows from a longer earlier list are hidden. Going from 5 destinations to 2,
            // for example, hides rows 2 to 4.
            _transfers.HideFrom(destinations.Count);
        }

        /// <summary>
        /// The confirmation window is in seconds of real time. The name limit is in characters. The
        /// role grid is five cells across, and RoleWidth also sizes the combat-mode cells and the
        /// shift value.
        /// </summary>
        private const float ConfirmHolds = 4f;
        private const int NameLimit = 24;
        private const int RolesAcross = 5;
        private const float RoleWidth = 150f;

        /// <summary>
        /// This is compared with Time.realtimeSinceStartup, which runs in real time regardless of
        /// the game's time scale.
        /// </summary>
        private float _confirmUntil;
        private bool _showLook;
        private RectTransform _detail;
        private Text _name;
        private Text _role;
        private Text _deadFor;
        private GameObject _deadBox;
        private GameObject _liveBox;
        private Text _doing;
        private ProgressBar _health;
        private ProgressBar _morale;
        private Text _moraleWhy;
        private Text _trait;
        private Text _traitWhat;
        private Text _favourite;
        private Text _skillName;
        private ProgressBar _skill;
        private Text _combatName;
        private Text _combatParry;
        private ProgressBar _combat;
        private Button _lookToggle;
        private GameObject _lookBox;
        private InputField _newName;
        private RawImage _preview;
        private Text _previewFailed;
        private RenderTexture _previewTexture;
        private Camera _previewCamera;
        private bool _previewBroken;
        private GameObject _followerBox;
        private Text _followerState;
        private Text _combatWhat;
        private Button _fightDefensive;
        private Button _fightAggressive;
        private Button _fightPassive;
        private GameObject _storageBox;
        private ResidentWork _work;
        private GameObject _guardBox;
        private Text _shift;
        private Text _onShift;
        private Text _roundMode;
        private GameObject _transferBox;
        private Button _transferToggle;
        private Text _noTransfer;
        private RowPool<Button> _transfers;
        private bool _showTransfer;
        private bool _transferEmptyLogged;
        private Button _dismiss;
        private Text _pickSomebody;

        /// <summary>
        /// Both lists are rebuilt on each Refresh and hold only the current Frithstone's residents.
        /// </summary>
        private readonly List<SettlerController> _living = new List<SettlerController>();
        private readonly List<DormantSettlerRegistry.Record> _sleeping = new List<DormantSettlerRegistry.Record>();
        /// <summary>
        /// ZDOID.None means no choice. Dismissal resets it to None, and a None choice makes the
        /// next Refresh drop the panel.
        /// </summary>
        private ZDOID _picked = ZDOID.None;
        /// <summary>
        /// This is the settler for whom dismissal is armed; it is only valid together with
        /// _confirmUntil.
        /// </summary>
        private ZDOID _confirmingDismissal = ZDOID.None;
        /// <summary>
        /// This is the settler the name field was last seeded from.
        /// </summary>
        private ZDOID _renaming = ZDOID.None;

        private readonly List<Button> _roles = new List<Button>();
        private readonly List<Appearance> _looks = new List<Appearance>();

        /// <summary>One cyclable look, as a row inside the shared Appearance card: a ‹ value › cycler that asks the
        /// settler to cycle that field.</summary>
        private sealed class Appearance
        {
            private RowWidget _row;
            private Text _value;
            private SettlerAppearanceField _field;
            private Button _back;
            private Button _on;

            /// <summary>
            /// The tab and field are captured, so each click looks the settler up when it happens.
            /// "&lt;" cycles by -1 and "&gt;" by +1.
            /// </summary>
            internal static Appearance Make(RectTransform column, string labelKey, SettlerAppearanceField field, ResidentScreen tab)
            {
                var option = new Appearance { _field = field, _row = InnangardGui.Row(column, labelKey, 30f) };
                option._value = option._row.Value(220f, size: 16, anchor: TextAnchor.MiddleRight);
                option._back = option._row.Button(key: "<", width: 34f, onClick: () => tab.Picked()?.Look.RequestCycleAppearance(field, -1));
                option._on = option._row.Button(key: ">", width: 34f, onClick: () => tab.Picked()?.Look.RequestCycleAppearance(field, 1));
                return option;
            }

            /// <summary>The beard greys out when the body does not support one.</summary>
            internal void Show(SettlerController settler)
            {
                _value.text = Label(settler);
                // Only the beard row can be disabled, when the current look does not support a
                // beard; every other field's arrows stay enabled.
                var offered = _field != SettlerAppearanceField.Beard || settler.Look.AppearanceSupportsBeard;
                _back.interactable = offered;
                _on.interactable = offered;
            }

            private string Label(SettlerController settler)
            {
                // Any field not listed, SkinTone included, falls to the skin tone label.
                switch (_field)
                {
                    case SettlerAppearanceField.Body: return settler.Look.AppearanceBodyLabel;
                    case SettlerAppearanceField.Hair: return settler.Look.AppearanceHairLabel;
                    case SettlerAppearanceField.Beard: return settler.Look.AppearanceBeardLabel;
                    case SettlerAppearanceField.HairColor: return settler.Look.AppearanceHairColorLabel;
                    default: return settler.Look.AppearanceSkinToneLabel;
                }
            }
        }
    }
}
