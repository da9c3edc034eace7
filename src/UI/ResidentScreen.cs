using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
namespace Innangard.UI {
internal sealed class ResidentScreen : IPanelScreen {
private const int NameLimit = 24;
#region the picked resident
private readonly List<SettlerController> _living = new List<SettlerController>();
private readonly List<DormantSettlerRegistry.Record> _sleeping =
    new List<DormantSettlerRegistry.Record>();
private float _pickedSeenAt;
/// <summary>How long a picked resident may be missing from the refresh before the screen gives
/// up on them.</summary>
private const float PickedGoneAfter = 2f;
private ZDOID _picked = ZDOID.None;
private ZDOID _renaming = ZDOID.None, _previewOf = ZDOID.None;
private string _shownName = string.Empty;
/// <summary>
/// int.MinValue marks that nothing has been drawn yet, so the first ShowArrived on a new screen
/// sets the line.
/// </summary>
private int _arrivedShown = int.MinValue;
private bool _showLook;
#endregion
#region widgets
private const int RolesAcross = 5;
private const float RoleWidth = 150f;
private Text _name, _role, _deadFor;
private GameObject _deadBox, _liveBox;
private Text _doing, _arrived, _origin;
private string _originShown;
private Text _saga;
private string _sagaShown;
private Text _bonds;
private string _bondsShown;
private const int FriendsShown = 3;
private const int SagaShown = 5;
private static readonly Color HealthRed = new Color(0.72f, 0.24f, 0.22f);
private ProgressBar _health;
private Text _healthValue;
private ProgressBar _morale;
private Text _moraleValue, _moraleHelps, _moraleHurts, _moraleNeutral, _moraleNet;
private Text _trait, _traitWhat;
private Text _skillName, _skillNext;
private ProgressBar _skill;
private Text _combatName, _combatParry;
private ProgressBar _combat;
private GameObject _lookBox;
private InputField _newName;
private RawImage _preview;
private Text _previewFailed;
private readonly List<Button> _roles = new List<Button>();
private readonly List<Appearance> _looks = new List<Appearance>();
private RenderTexture _previewTexture;
private Camera _previewCamera;
private bool _previewBroken;
/// <summary>
/// Seconds after RetakePortrait at which the portrait is rendered again. A retake at 10.0 s renders
/// at 10.0, 10.15, 10.5 and 11.2 s; an index equal to the length means no render is due.
/// </summary>
private static readonly float[] PortraitShots = { 0f, 0.15f, 0.5f, 1.2f };
private float _portraitFrom;      // when this portrait of this resident began to be taken
private int _portraitShot = PortraitShots.Length; // the next moment of it not yet taken
private GameObject _followerBox, _transferBox;
private Text _followerState, _combatWhat, _transferWhy;
private Button _fightDefensive, _fightAggressive, _fightPassive;
    private ResidentWork _work;
private GameObject _guardBox;
private Text _shiftFrom, _shiftUntil, _onShift, _roundMode;
private Button _transferToggle, _dismiss;
private Text _dismissWhy;
private Text _noTransfer;
#endregion
#region transfer destinations
private RowPool<Button> _transfers;
private bool _showTransfer;
private bool _transferEmptyLogged;
private readonly List<FrithstoneRegistry.Record> _destinations =
    new List<FrithstoneRegistry.Record>();
#endregion
#region pages
/// <summary>
/// Must match the order in which BuildDetail calls Page(): overview 0, work 1, look 2, move 3. It
/// also matches the order of PageKeys.
/// </summary>
private const int LookPage = 2;
private PageStrip _pageStrip;
private readonly List<RectTransform> _pages = new List<RectTransform>();
private int _page;
// The overview split into pages by what a decision takes together rather than into a column
// taller than the panel: people and needs, work here, look and portrait, working elsewhere and
// dismissing.
private static readonly string[] PageKeys =
{ "$inn_resident_page_overview", "$inn_resident_page_work", "$inn_resident_page_look", "$inn_resident_page_move" };
private GameObject _rolesBlock;
private Text _rolesElsewhere;
private Text _deadTitle;
private GameObject _caravanBox;
private Button _caravanSwitch;
#endregion
#region building
public void Build(RectTransform body) {
    // Build can run again on the same screen, so rows from an earlier build are dropped first.
    _roles.Clear();
    _looks.Clear();
    _arrivedShown = int.MinValue; // the screen is new each time it opens
    // Null never equals a built key, which is always a non-null string, so the first show after a
    // build always draws.
    _originShown = null;
    _sagaShown = null;

    // A back button, the name and the role on one row above the detail.
    RectTransform column = InnangardGui.Stack(body, spacing: 6f);
    RowWidget nav = InnangardGui.Row(column, string.Empty, 32f);
    Component back = nav.Button("$inn_round_editor_back", 130f, InnangardGui.Drop);
    back.transform.SetParent(nav.Root, false);
    back.transform.SetAsFirstSibling();
    _name = nav.Label;
    _role = nav.Value(200f);
    BuildDetail(column);
}

/// <summary>Shows one of the overview's pages and nothing else of it.</summary>
private void SelectPage(int index) {
    _page = index;
    for (int i = 0; i < _pages.Count; i++) {
        _pages[i].gameObject.SetActive(i == index);
    }
    // The strip is told only when it disagrees, so a call that came from the strip itself does not
    // go round again.
    if (_pageStrip != null && _pageStrip.Selected != index) {
        _pageStrip.Select(index);
    }
    // ShowLook, TakeDuePortrait and the portrait's rendering all do nothing while this is false.
    _showLook = index == LookPage;
    // The portrait texture is for the page that shows it; a picked resident is taken for real
    // next time the page is seen.
    if (!_showLook) {
        DropPreview();
    }
}

/// <summary>One page of the overview: a list which scrolls when there is more of it than fits.</summary>
private RectTransform Page(RectTransform live) {
    RectTransform holder = InnangardGui.Stack(live, spacing: 0f);
    // The page takes whatever it is given and lets its list scroll.
    LayoutElement grows = holder.gameObject.AddComponent<LayoutElement>();
    grows.flexibleWidth = 1f;
    grows.flexibleHeight = 1f;
    // Keeps a page visible when the panel is squeezed.
    grows.minHeight = 60f;
    _pages.Add(holder);
    return InnangardGui.Scroller(holder, spacing: 6f);
}

private void BuildDetail(RectTransform column) {
    // Emptied before Page() adds to it, so page indexes start again at 0.
    _pages.Clear();
    // A resident who has died or is away is named here with what has become of them.
    RectTransform deadCard = InnangardGui.Card(column, spacing: 2f);
    _deadBox = deadCard.gameObject;
    _deadTitle = InnangardGui.Title(deadCard, Localization.instance.Localize("$inn_doing_dead"));
    _deadFor = InnangardGui.Note(deadCard, string.Empty);

    RectTransform live = InnangardGui.Stack(column, spacing: 6f);
    // The live area takes what room is left and adds nothing of its own to the panel's width.
    LayoutElement liveSize = live.gameObject.AddComponent<LayoutElement>();
    liveSize.flexibleWidth = 1f;
    liveSize.flexibleHeight = 1f;
    liveSize.minWidth = 0f;
    liveSize.preferredWidth = 0f;
    _liveBox = live.gameObject;

    // What they are doing, how they are and what they are like: the overview page.
    _pageStrip = InnangardGui.Pages(live, PageKeys, SelectPage);
    RectTransform pair = InnangardGui.Rows(Page(live), spacing: 12f);
    RectTransform overview = Half(pair);
    RectTransform decisions = Half(pair);

    RectTransform status = InnangardGui.Card(overview);
    InnangardGui.Title(status, Localization.instance.Localize("$inn_tend_doing_now"));
    _doing = InnangardGui.Note(status, string.Empty);
    _arrived = InnangardGui.Note(status, string.Empty);
    _arrived.fontSize = 13;
    _arrived.gameObject.SetActive(false);
    _origin = InnangardGui.Note(status, string.Empty);
    _origin.fontSize = 13;
    _origin.gameObject.SetActive(false);
    _saga = InnangardGui.Note(status, string.Empty);
    _saga.fontSize = 13;
    _saga.gameObject.SetActive(false);
    _bonds = InnangardGui.Note(status, string.Empty);
    _bonds.fontSize = 13;
    _bonds.gameObject.SetActive(false);

    RectTransform wellBeing = InnangardGui.Card(overview);
    _healthValue = Heading(wellBeing, "$inn_tend_health_section");
    _health = ProgressBar.Make(wellBeing, 14f);
    _moraleValue = Heading(wellBeing, "$inn_tend_morale_section");
    _morale = ProgressBar.Make(wellBeing, 14f);
    // The change over the last day, said as such beneath the bar.
    _moraleNet = InnangardGui.Note(wellBeing, string.Empty);
    _moraleHurts = InnangardGui.Note(wellBeing, string.Empty);
    _moraleHurts.supportRichText = true; // the classes below carry a colour
    _moraleHelps = InnangardGui.Note(wellBeing, string.Empty);
    _moraleHelps.supportRichText = true;
    _moraleNeutral = InnangardGui.Note(wellBeing, string.Empty);
    _moraleNeutral.supportRichText = true;

    BuildCharacter(decisions);

    RectTransform jobs = Page(live);
    BuildRoles(jobs);
    BuildFollower(jobs);
    BuildCaravan(jobs);
    _work = new ResidentWork();
    _work.Build(jobs);
    BuildGuard(jobs);

    RectTransform looks = Page(live);
    BuildLook(looks);

    RectTransform dismissal = Page(live);
    BuildTransfer(dismissal);
    BuildDismiss(dismissal);

    // Run after every page exists, so only the overview is left showing.
    SelectPage(0);
}

/// <summary>What a resident is like: their name, their trait and their skills, each skill with a
/// bar for how far it has come.</summary>
private void BuildCharacter(RectTransform column) {
    RectTransform card = InnangardGui.Card(column);
    InnangardGui.Title(card, Localization.instance.Localize("$inn_panel_character_section"));
    BuildRename(card);
    _trait = InnangardGui.Note(card, string.Empty);
    _traitWhat = InnangardGui.Note(card, string.Empty);
    RowWidget skill = InnangardGui.Row(card, string.Empty, 24f);
    _skillName = skill.Label;
    _skillNext = skill.Value(200f);
    _skill = ProgressBar.Make(card, 12f);
    RowWidget combatRow = InnangardGui.Row(card, string.Empty, 24f);
    _combatName = combatRow.Label;
    _combat = ProgressBar.Make(card, 12f);
    _combatParry = InnangardGui.Note(card, string.Empty);
    _combatParry.fontSize = 13;
}

/// <summary>A heading that names the kind of value it shows — health, morale — beside that value.</summary>
private static Text Heading(RectTransform card, string titleKey) {
    RowWidget row = InnangardGui.Row(card, titleKey, 26f);
    row.Label.fontSize = 18;
    row.Label.resizeTextMaxSize = 18;
    Text value = row.Value(240f, 14);
    value.color = GUIManager.Instance.ValheimBeige;
    return value;
}

/// <summary>Names the resident rather than only showing the name they have got.</summary>
private void BuildRename(RectTransform card) {
    RowWidget nameRow = InnangardGui.Row(card, "$inn_look_name", 32f);
    GameObject box = GUIManager.Instance.CreateInputField(nameRow.Controls,
        new Vector2(0, 0.5f), new Vector2(0, 0.5f), Vector2.zero,
        InputField.ContentType.Standard, string.Empty, 16, 200f, 28f);
    LayoutElement boxSize = box.AddComponent<LayoutElement>();
    boxSize.preferredWidth = 200f; boxSize.minWidth = 200f; boxSize.flexibleWidth = 0f;
    boxSize.preferredHeight = 28f; boxSize.minHeight = 28f;
    InnangardGui.Placeholder(box, string.Empty);
    _newName = box.GetComponent<InputField>();
    // Input stops at NameLimit characters; the text is sent as typed when applied.
    _newName.characterLimit = NameLimit;
    nameRow.Button("$inn_look_name_apply", 140f, () => { Picked()?.Look.RequestRename(_newName.text); });
    InnangardGui.Note(card, Localization.instance.Localize("$inn_look_name_rule")).fontSize = 13;
}

/// <summary>A growing half of the overview's pair — it fills what it is given and gives an equal
/// share to the other, so the two never overlap whatever of their content does.</summary>
private static RectTransform Half(RectTransform pair) {
    RectTransform column = InnangardGui.Stack(pair, spacing: 6f);
    LayoutElement grows = column.gameObject.AddComponent<LayoutElement>();
    grows.minWidth = 0f; grows.preferredWidth = 0f; grows.flexibleWidth = 1f;
    return column;
}

/// <summary>Work they do. Each role button is shown every time and is active or greyed by
/// whether the role is offered.</summary>
private void BuildRoles(RectTransform page) {
    _rolesElsewhere = InnangardGui.Note(page, Localization.instance.Localize("$inn_utangard_crafts_note"));

    // Everything about what they do as one block of the page, hidden for those living at an
    // Utangard, where the note above is shown instead.
    RectTransform block = InnangardGui.Stack(page, 4f);
    _rolesBlock = block.gameObject;

    InnangardGui.Title(block, Localization.instance.Localize("$inn_tend_role_section"));
    // Five buttons to a row, each of a fixed width.
    RectTransform roleGrid = InnangardGui.Grid(block, 5, RoleWidth, 28f);
    foreach (SettlerRole role in WorkFilters.AssignableRoles) {
        SettlerRole r = role;
        _roles.Add(InnangardGui.Press(roleGrid, SettlerController.RoleLabel(role), RoleWidth, 28f,
            SettlerRoles.Offered(role) ? () => Picked()?.RequestRole(r) : (Action)null));
    }
    InnangardGui.Note(block, Localization.instance.Localize("$inn_tend_role_not_offered"));
}

/// <summary>How they look, and a portrait of them beside the choices.</summary>
private void BuildLook(RectTransform live) {
    RectTransform card = InnangardGui.Card(live, spacing: 4f);
    _lookBox = card.gameObject;
    InnangardGui.Title(card, Localization.instance.Localize("$inn_tend_appearance_section"));
    InnangardGui.Note(card, Localization.instance.Localize("$inn_tend_appearance_desc"));

    RectTransform pair = InnangardGui.Rows(card, 12f, TextAnchor.UpperLeft, false);
    RectTransform choices = InnangardGui.Stack(pair, spacing: 4f);
    LayoutElement choicesSize = choices.gameObject.AddComponent<LayoutElement>();
    choicesSize.flexibleWidth = 1f; choicesSize.minWidth = 0f;
    _looks.Add(Appearance.Make(choices, "$inn_look_body", SettlerAppearanceField.Body, this));
    _looks.Add(Appearance.Make(choices, "$inn_look_hair", SettlerAppearanceField.Hair, this));
    _looks.Add(Appearance.Make(choices, "$inn_look_beard", SettlerAppearanceField.Beard, this));
    _looks.Add(Appearance.Make(choices, "$inn_look_hair_color", SettlerAppearanceField.HairColor, this));
    _looks.Add(Appearance.Make(choices, "$inn_look_skin_tone", SettlerAppearanceField.SkinTone, this));
    RowWidget shuffle = InnangardGui.Row(choices, string.Empty, 32f);
    shuffle.Button("$inn_look_randomize", 260f,
        () => { Picked()?.Look.RequestCycleAppearance(SettlerAppearanceField.Randomize, +1); RetakePortrait(); });

    // A fixed width for the portrait, and taller than it is wide, since faces stand upright.
    RectTransform portrait = InnangardGui.Stack(pair, spacing: 0f);
    LayoutElement portraitSize = portrait.gameObject.AddComponent<LayoutElement>();
    portraitSize.preferredWidth = 228f; portraitSize.minWidth = 228f; portraitSize.flexibleWidth = 0f;
    GameObject image = new GameObject("inn_look_preview", typeof(RectTransform));
    image.layer = 5; // UI
    RectTransform imageRect = image.GetComponent<RectTransform>();
    imageRect.SetParent(portrait, false);
    imageRect.localScale = Vector3.one;
    LayoutElement imageSize = image.AddComponent<LayoutElement>();
    imageSize.preferredWidth = 228f; imageSize.minWidth = 228f; imageSize.flexibleWidth = 0f;
    imageSize.preferredHeight = 300f; imageSize.minHeight = 300f; imageSize.flexibleHeight = 0f;
    _preview = image.AddComponent<RawImage>();
    // A clock on the picture itself takes the portrait at its moments while the picture is shown.
    PortraitClock clock = image.AddComponent<PortraitClock>();
    clock.Owner = this;
    clock.Picture = _preview;
    _preview.enabled = false;
    _previewFailed = InnangardGui.Note(card, Localization.instance.Localize("$inn_look_preview_unavailable"));
}
#endregion

#region followers
private void BuildFollower(RectTransform live) {
    RectTransform card = InnangardGui.Card(live, spacing: 4f);
    _followerBox = card.gameObject;
    InnangardGui.Title(card, Localization.instance.Localize("$inn_tend_follower_section"));
    InnangardGui.Note(card, string.Format(Localization.instance.Localize("$inn_tend_follower_desc"), Localization.instance.Localize(InnInput.MenuKeys)));
    _followerState = InnangardGui.Note(card, string.Empty);
    RowWidget row = InnangardGui.Row(card, string.Empty, 32f);
    row.Button("$inn_alongside_recall", 220f, () => Picked()?.Follower.RequestFollowerReturnHome());

    InnangardGui.Title(card, Localization.instance.Localize("$inn_alongside_combat_mode"));
    _combatWhat = InnangardGui.Note(card, string.Empty);
    // The same fixed cell as the roles, three to a row.
    RectTransform fights = InnangardGui.Grid(card, 3, RoleWidth, 28f);
    _fightDefensive = InnangardGui.Press(fights, Localization.instance.Localize("$inn_alongside_combat_defensive"),
        RoleWidth, 28f, () => Picked()?.Follower.RequestFollowerCombatMode(FollowerCombatMode.Defensive));
    _fightAggressive = InnangardGui.Press(fights, Localization.instance.Localize("$inn_alongside_combat_aggressive"),
        RoleWidth, 28f, () => Picked()?.Follower.RequestFollowerCombatMode(FollowerCombatMode.Aggressive));
    _fightPassive = InnangardGui.Press(fights, Localization.instance.Localize("$inn_alongside_combat_passive"),
        RoleWidth, 28f, () => Picked()?.Follower.RequestFollowerCombatMode(FollowerCombatMode.Passive));
}

/// <summary>Excludes a resident from the business's caravan work and its purse.</summary>
private void BuildCaravan(RectTransform live) {
    RectTransform card = InnangardGui.Card(live, 4f);
    _caravanBox = card.gameObject;
    InnangardGui.Title(card, Localization.instance.Localize("$inn_tend_caravan_section"));
    InnangardGui.Note(card, Localization.instance.Localize("$inn_tend_caravan_desc"));
    RowWidget row = InnangardGui.Row(card, string.Empty, 32f);
    _caravanSwitch = row.Button("$inn_tend_caravan_off", 220f, () => {
        SettlerController settler = Picked();
        Player player = Player.m_localPlayer;
        ZDO z = settler != null && settler.Valid
            ? settler.GetComponent<ZNetView>()?.GetZDO() : null;
        if (z == null || player == null) return;
        // Flips the stored flag to the opposite of its current value and records the local
        // player's id with the write. Nothing is written without a local player or the settler's
        // ZDO.
        ZdoWrites.Set(z, "inn_no_caravan",
            !Innangard.Trade.CaravanCrew.Excluded(z), player.GetPlayerID());
    });
}
#endregion

#region guards
// A Guard's shift and rounds — shown only to a Guard.
private void BuildGuard(RectTransform live) {
    RectTransform card = InnangardGui.Card(live, spacing: 4f);
    _guardBox = card.gameObject;
    InnangardGui.Title(card, Localization.instance.Localize("$inn_watch_schedule"));
    InnangardGui.Note(card, Localization.instance.Localize("$inn_watch_schedule_desc"));
    InnangardGui.Row(card, "$inn_watch_from", 30f).Stepper(by => Shift(by, 0), out _shiftFrom, 32f, RoleWidth);
    InnangardGui.Row(card, "$inn_watch_until", 30f).Stepper(by => Shift(0, by), out _shiftUntil, 32f, RoleWidth);
    _onShift = InnangardGui.Note(card, string.Empty);
    _roundMode = InnangardGui.Note(card, string.Empty);
    InnangardGui.Row(card, string.Empty, 32f).Button("$inn_round_editor_open_guard", 360f, () => {
        SettlerController settler = Picked();
        if (settler != null) InnangardGui.Raise(PanelTabs.Rounds, settler);
    });
}

private void Shift(int startBy, int endBy) {
    SettlerController settler = Picked();
    // Steps from the hours stored now. No wrap or clamp is applied here.
    settler?.Watch.RequestSetGuardSchedule(settler.Watch.GuardShiftStart + startBy,
        settler.Watch.GuardShiftEnd + endBy);
}
#endregion

#region moving
// Move them to another settlement, chosen from a list of fixed-width destination buttons.
private void BuildTransfer(RectTransform live) {
    RectTransform card = InnangardGui.Card(live, spacing: 4f);
    _transferBox = card.gameObject;
    InnangardGui.Title(card, Localization.instance.Localize("$inn_tend_transfer_section"));
    InnangardGui.Note(card, Localization.instance.Localize("$inn_tend_transfer_desc"));
    RowWidget row = InnangardGui.Row(card, string.Empty, 32f);
    _transferToggle = row.Button("$inn_tend_transfer", 380f, () => { _showTransfer = !_showTransfer; });
    _transferWhy = InnangardGui.Note(card, string.Empty);
    _transferWhy.color = InnangardGui.Warning;
    _noTransfer = InnangardGui.Note(card, Localization.instance.Localize("$inn_tend_transfer_nowhere"));
    RectTransform column = InnangardGui.Stack(card, spacing: 3f);
    _transfers = new RowPool<Button>(column, MakeDestination, b => b.gameObject);
}

/// <summary>One transfer destination; its text and what it does change as the list does.</summary>
private static Button MakeDestination(RectTransform parent) {
    return InnangardGui.Press(parent, string.Empty, 520f, 26f, null);
}
#endregion

#region dismissing
// Sending them away, and the one message for why it is not offered.
private void BuildDismiss(RectTransform live) {
    RectTransform card = InnangardGui.Card(live, 4f);
    InnangardGui.Title(card, Localization.instance.Localize("$inn_tend_sending_away"));
    InnangardGui.Note(card, Localization.instance.Localize("$inn_tend_dismiss_desc"));
    RowWidget row = InnangardGui.Row(card, string.Empty, 32f);
    _dismiss = row.Button("$inn_tend_dismiss", 200f, Dismiss);
    _dismissWhy = InnangardGui.Note(card, string.Empty);
    _dismissWhy.color = InnangardGui.Warning;
}

private void Dismiss() {
    // Refused at the click and again at the confirmation, since either may have changed in between.
    SettlerController settler = Picked();
    if (settler == null) return;
    if (!settler.Follower.CanDismiss) { InnangardGui.Notice(DismissRefusal(settler), true); return; }

    // The person is asked for and not their row, because both can move under the panel between
    // the click and the ok without the panel having noticed.
    ZDOID asked = settler.PersistentId;
    void Ask() {
        SettlerController now = Picked();
        if (now == null || now.PersistentId != asked) return;
        if (!now.Follower.CanDismiss) { InnangardGui.Notice(DismissRefusal(now), true); return; }
        // Once they are sent away the panel no longer picks them.
        if (now.Follower.RequestDismiss()) _picked = ZDOID.None;
    }

    InnangardGui.Confirm(string.Format(Localization.instance.Localize("$inn_tend_dismiss_ask"), settler.PanelName), "$inn_tend_dismiss", Ask);
}

/// <summary>Why this resident cannot be sent away, phrased for the panel's notice.</summary>
private static string DismissRefusal(SettlerController settler) {
    return Localization.instance.Localize(settler.IsRespawning
        ? "$inn_tend_dismiss_away"
        : "$inn_sendaway_still_carrying");
}
#endregion

#region showing
/// <summary>Taking up what the panel shows of this settlement, and whom.</summary>
public void Opened(Frithstone frithstone, object about) {
    // Anything other than a ZDOID leaves the previous pick in place.
    if (about is ZDOID pick) _picked = pick;
    // The grace period starts from the opening, so a resident not yet listed is not judged against
    // an old timestamp.
    _pickedSeenAt = Time.unscaledTime;
    SelectPage(0);
    _renaming = ZDOID.None;
    _shownName = string.Empty;
    _showTransfer = false;
    Refresh(frithstone);
    // The resident screen is the first place that says "yours", so the first tip — who is
    // yours — is told from behind it rather than only in chat.
    if (Picked() != null) FrithLore.Tell("inn_lore_kin");
    // The living resident's ZDO or the sleeper's. When neither is found, null is passed.
    Newcomers.Seen((Picked() != null && Picked().Valid
        ? Picked()._nview.GetZDO()
        : _sleeping.Find(sleeper => sleeper.Id == _picked)?.Zdo));
}

/// <summary>Keeps the lists it draws from up to date and puts what they contain on screen.
/// Cheap enough to be asked often.</summary>
public void Refresh(Frithstone frithstone) {
    if (frithstone == null) return;
    _living.Clear();
    _living.AddRange(frithstone.Residents());
    _sleeping.Clear();
    // The living are gathered first because their ids are handed to the dormant lookup.
    _sleeping.AddRange(DormantSettlerRegistry.ForFrithstone(frithstone,
        _living.ConvertAll(s => s.PersistentId)));

    // The resident the screen was opened for may no longer be listed here, and then the screen
    // closes rather than sit on nobody.
    if (_picked != ZDOID.None &&
        (_living.Exists(s => s.PersistentId == _picked) ||
         _sleeping.Exists(record => record.Id == _picked))) {
        _pickedSeenAt = Time.unscaledTime;
    } else {
        // Judged only once it has been so for a beat and not on the first refresh on which they
        // are gone, since a resident can be missing from the lists for a moment.
        if (_picked == ZDOID.None || Time.unscaledTime - _pickedSeenAt > PickedGoneAfter) {
            Diagnostics.Log($"Innangard[panel]: the resident screen closed - {_picked} is no longer " +
                            "listed at this settlement");
            InnangardGui.Drop();
        }
        return;
    }
    ShowDetail();
}

/// <summary>The resident selected, or null where there is no selection or they are no longer there.</summary>
private SettlerController Picked() {
    return _living.Find(settler => settler.PersistentId == _picked);
}

private void ShowDetail() {
    SettlerController settler = Picked();
    DormantSettlerRegistry.Record sleeper = settler == null
        ? _sleeping.Find(record => record.Id == _picked) : null;
    if (settler == null && sleeper == null) {
        _deadBox.SetActive(false);
        _liveBox.SetActive(false);
        return;
    }
    // A sleeper is only looked up when no living resident matches, so a living resident always
    // takes precedence.
    if (sleeper != null) {
        // A sleeper is shown by the record kept of them.
        _name.text = sleeper.Name;
        _role.text = SettlerController.RoleLabel(sleeper.Role);
        _deadTitle.text = Localization.instance.Localize(sleeper.StateKey);
        _deadFor.text = sleeper.StatusText;
        _deadBox.SetActive(true);
        _liveBox.SetActive(false);
        return;
    }
    _name.text = settler.PanelName;
    _role.text = SettlerController.RoleLabel(settler.CurrentRole);

    // A resident who is away or waiting to come back is shown only by where they are.
    bool gone = settler.IsRespawning;
    _deadBox.SetActive(gone);
    _liveBox.SetActive(!gone);
    if (gone) {
        // The away kind decides the heading: 2 is on the road, 1 is on an expedition, and anything
        // else, 0 included, reads as dead.
        int kind = settler._nview.GetZDO().GetInt("inn_away_kind", 0);
        _deadTitle.text = Localization.instance.Localize(
            kind == 2 ? "$inn_away_on_road"
            : kind == 1 ? "$inn_away_on_expedition" : "$inn_doing_dead");
        _deadFor.text = settler.RespawnStatusText;
        return;
    }

    // What they are doing now, or a dash.
    string doing = settler.CurrentStatusText;
    _doing.text = string.IsNullOrEmpty(doing) ? "—" : doing;

    // When they arrived, where from, what they have lived through and whom they hold dear.
    ShowArrived(settler.Valid ? settler._nview.GetZDO() : null);
    ShowOrigin(settler);
    ShowSaga(settler);
    ShowBonds(settler);

    ShowBars(settler);
    ShowCharacter(settler);
    ShowName(settler);
    ShowRoles(settler);
    ShowLook(settler);

    bool follower = settler.CurrentRole == SettlerRole.Follower;
    _followerBox.SetActive(follower);
    if (follower) {
        _followerState.text = FollowerLine(settler);
        FollowerCombatMode stance = settler.Follower.CurrentFollowerCombatMode;
        _combatWhat.text = Localization.instance.Localize(
            stance == FollowerCombatMode.Aggressive ? "$inn_alongside_combat_aggressive_desc"
            : stance == FollowerCombatMode.Passive ? "$inn_alongside_combat_passive_desc"
            : "$inn_alongside_combat_defensive_desc");
        InnangardGui.Chosen(_fightDefensive, stance == FollowerCombatMode.Defensive);
        InnangardGui.Chosen(_fightAggressive, stance == FollowerCombatMode.Aggressive);
        InnangardGui.Chosen(_fightPassive, stance == FollowerCombatMode.Passive);
    }
    _work.Show(settler);
    // Caravan exclusion is offered only with trade enabled, and never to a Guard, a Cook or a
    // Follower.
    bool caravanOffered = Innangard.Trade.TradeFeature.Enabled
        && settler.CurrentRole != SettlerRole.Guard && settler.CurrentRole != SettlerRole.Cook
        && settler.CurrentRole != SettlerRole.Follower;
    _caravanBox.SetActive(caravanOffered);
    if (caravanOffered)
        InnangardGui.Chosen(_caravanSwitch, Innangard.Trade.CaravanCrew.Excluded(settler));

    bool guard = settler.CurrentRole == SettlerRole.Guard;
    _guardBox.SetActive(guard);
    if (guard) {
        int from = settler.Watch.GuardShiftStart;
        int until = settler.Watch.GuardShiftEnd;
        _shiftFrom.text = Hour(from);
        // Equal start and end hours mean the guard is always on shift; for example 8 to 8 reads as
        // "always".
        _shiftUntil.text = from == until ? Localization.instance.Localize("$inn_watch_always") : Hour(until);
        _onShift.text = Localization.instance.Localize(settler.Watch.IsGuardOnShift
            ? "$inn_watch_on_shift" : "$inn_watch_off_shift");
        _roundMode.text = Localization.instance.Localize(settler.Watch.GuardPatrolConfigured
            ? "$inn_round_mode_manual" : "$inn_round_mode_automatic");
    }

    ShowTransfer(settler);

    bool canDismiss = settler.Follower.CanDismiss;
    InnangardGui.Usable(_dismiss, canDismiss);
    _dismissWhy.text = canDismiss ? string.Empty : DismissRefusal(settler);
    _dismissWhy.gameObject.SetActive(!canDismiss);
}

/// <summary>The day they were brought in.</summary>
private void ShowArrived(ZDO zdo) {
    int day = Newcomers.ArrivedDay(zdo);
    if (day == _arrivedShown) return;
    _arrivedShown = day;
    // A negative day hides the arrival line.
    _arrived.gameObject.SetActive(day >= 0);
    _arrived.text = day >= 0 ? string.Format(Localization.instance.Localize("$inn_tend_arrived_day"), day) : string.Empty;
}

/// <summary>Where they came from, shown in words rather than as the key that stores it.</summary>
private void ShowOrigin(SettlerController settler) {
    // Redrawn when the language changes too.
    string key = settler.Valid ? settler.Quirks.OriginKey : null;
    // A null key joins as an empty string, so "no origin" still has a stable key of its own.
    string show = InnangardLocalization.Revision + "|" + key;
    if (show == _originShown) return;
    _originShown = show;
    _origin.gameObject.SetActive(key != null);
    _origin.text = key != null
        ? string.Format(Localization.instance.Localize("$inn_origin_label"), Localization.instance.Localize(key))
        : string.Empty;
}

/// <summary>Their latest saga entries, described in words, newest first; arrivals are left out.</summary>
private void ShowSaga(SettlerController settler) {
    ZDO z = settler.Valid ? settler._nview.GetZDO() : null;
    string now = z != null ? z.GetString("inn_saga", string.Empty) : string.Empty;
    // Only the stored saga string and the language decide a redraw. Entries are not read until one
    // of them changes.
    string show = InnangardLocalization.Revision + "|" + now;
    if (show == _sagaShown) return;
    _sagaShown = show;

    // Only the last SagaShown entries, a line each.
    IReadOnlyList<SagaEntry> all = settler.Saga.Entries;
    List<string> shown = new List<string>(SagaShown);
    // Walks from the newest entry and stops at SagaShown lines or at the oldest entry. With eight
    // entries, two of them arrivals, the five newest non-arrivals are shown.
    for (int i = all.Count - 1; i >= 0 && shown.Count < SagaShown; i--)
        if (all[i].Kind != SagaKind.Arrived) shown.Add(SettlerSaga.Describe(all[i]));
    _saga.text = string.Join("\n", shown);
    _saga.gameObject.SetActive(shown.Count > 0);
}

/// <summary>Who they are close to, and whom they have taken against.</summary>
private void ShowBonds(SettlerController settler) {
    ZDO z = settler.Valid ? settler._nview.GetZDO() : null;
    // What is stored of their bonds, so the lines are redrawn only when it or the language changes.
    string now = z != null ? z.GetString("inn_bonds", string.Empty) + "|"
        + z.GetString("inn_bond_grudge", string.Empty) : string.Empty;
    List<string> friends = new List<string>(FriendsShown);
    foreach (Bond bond in settler.Bonds.Friends()) {
        if (friends.Count >= FriendsShown) break;
        friends.Add(SettlerBonds.NameOf(bond));
    }
    string dislikes = settler.Bonds.DislikedName;
    // The friends' names go into the key as well as the stored strings, because the lines show
    // names looked up through NameOf rather than what is stored.
    string show = InnangardLocalization.Revision + "|" + now + "|" + string.Join(",", friends);
    if (show == _bondsShown) return;
    _bondsShown = show;

    List<string> lines = new List<string>(2);
    if (friends.Count > 0)
        lines.Add(string.Format(Localization.instance.Localize("$inn_bonds_close_to"), string.Join(", ", friends)));
    if (!string.IsNullOrEmpty(dislikes))
        lines.Add(string.Format(Localization.instance.Localize("$inn_bonds_grudge"), dislikes));
    _bonds.text = string.Join("\n", lines);
    _bonds.gameObject.SetActive(lines.Count > 0);
}

/// <summary>
/// Two digits and ":00", so 7 reads as "07:00".
/// </summary>
private static string Hour(int hour) { return hour.ToString("00") + ":00"; }

private void ShowBars(SettlerController settler) {
    // Health as a bar and in words, in the warning colour below three tenths.
    float full = Mathf.Clamp01(settler.HealthFraction);
    _health.Set(full, HealthRed);
    _healthValue.text = settler.HealthText;
    // A fraction of 0.25 shows the health text in the warning colour; 0.3 and up shows it in
    // beige.
    _healthValue.color = full < 0.3f ? InnangardGui.Warning : GUIManager.Instance.ValheimBeige;

    // Morale, and why it is where it is: the reasons that are hurting and the ones that are
    // helping, separately, most pressing first — since "what is worst" is what is done about.
    float fraction = Mathf.Clamp01(settler.Happiness / 100f);
    // Bar colour by morale: 70 and up is good, 40 to 69 is amber, below 40 is red. A Happiness of
    // 55 gives 0.55, which is amber.
    _morale.Set(fraction, fraction >= 0.7f ? InnangardGui.Good
        : fraction >= 0.4f ? new Color(0.88f, 0.65f, 0.20f) : new Color(0.78f, 0.25f, 0.18f));
    _moraleValue.text = $"{settler.Happiness}/100 · {settler.MoodLabel}";
    var helping = new List<KeyValuePair<string, float>>();
    var hurting = new List<KeyValuePair<string, float>>();
    var neutral = new List<KeyValuePair<string, float>>();
    float net = 0f;
    foreach (string key in settler.Needs.MoraleReasonKeys()) {
        float points = settler.Needs.ReasonPoints(key);
        net += points;
        var entry = new KeyValuePair<string, float>(settler.Needs.ReasonText(key), points);
        // Reasons worth exactly zero go to the neutral line, which is shown without points.
        if (points < 0f) hurting.Add(entry); else if (points > 0f) helping.Add(entry); else neutral.Add(entry);
    }
    // Ascending, so -5 comes before -2.
    hurting.Sort((a, b) => a.Value.CompareTo(b.Value)); // the most damaging first
    helping.Sort((a, b) => b.Value.CompareTo(a.Value)); // the happiest first
    ShowReasons(_moraleHurts, "$inn_tend_morale_hurts", hurting, "#ff9d9d", true);
    ShowReasons(_moraleHelps, "$inn_tend_morale_helps", helping, "#8fd16a", true);
    ShowReasons(_moraleNeutral, "$inn_tend_morale_neutral", neutral, "#b8ad99", false);
    // The net line is shown only when some reason moved morale. Neutral reasons alone leave it
    // hidden. Reasons of +3 and -5 give "-2".
    bool any = hurting.Count + helping.Count > 0;
    _moraleNet.gameObject.SetActive(any);
    if (any) _moraleNet.text = string.Format(Localization.instance.Localize("$inn_tend_morale_last_day"), Points(net));
}

/// <summary>Points with their sign, to one decimal at most.</summary>
private static string Points(float points) {
    // The three sections are positive, negative and zero. For example 3 gives "+3", -0.5 gives
    // "-0.5", and -0.04, which rounds to zero, gives "0". The invariant culture keeps the point as
    // the decimal mark.
    return points.ToString("+0.#;-0.#;0", CultureInfo.InvariantCulture);
}

/// <summary>One line of morale reasons under a coloured heading, hidden when there are none.</summary>
private static void ShowReasons(Text line, string headKey, List<KeyValuePair<string, float>> reasons,
    string colour, bool withPoints) {
    bool any = reasons.Count > 0;
    line.gameObject.SetActive(any);
    if (!any) return;
    IEnumerable<string> parts = reasons.Select(r => withPoints
        ? Points(r.Value) + " " + Localization.instance.Localize(r.Key)
        : Localization.instance.Localize(r.Key));
    line.text = "<color=" + colour + ">" + Localization.instance.Localize(headKey) + "</color>  "
        + string.Join(" · ", parts);
}

/// <summary>Keeps the name box on the resident's name, but not while the player is typing in it.</summary>
private void ShowName(SettlerController settler) {
    if (_renaming != settler.PersistentId) {
        // A new resident clears what was shown, so their name is always written into the box.
        _renaming = settler.PersistentId;
        _shownName = string.Empty;
    }
    // The box is not written while focused, so typing is not overwritten. Text typed and left
    // unapplied stays until the stored name or the resident changes.
    if (!_newName.isFocused && settler.PanelName != _shownName) {
        _shownName = settler.PanelName;
        _newName.text = _shownName;
    }
}

private void ShowCharacter(SettlerController settler) {
    SettlerTrait trait = settler.Trait;
    bool has = trait != SettlerTrait.None;
    _trait.gameObject.SetActive(has);
    _traitWhat.gameObject.SetActive(has);
    if (has) {
        _trait.text = Localization.instance.Localize(SettlerTraits.NameKey(trait));
        _traitWhat.text = Localization.instance.Localize(SettlerTraits.DescriptionKey(trait));
    }
    // What it reads for depends on what they are doing.
    SettlerRole role = settler.CurrentRole;
    bool shows = role != SettlerRole.Idle;
    // The label's parent is the row itself, so the whole skill row hides with its bar.
    _skillName.transform.parent.gameObject.SetActive(shows);
    _skill.Root.SetActive(shows);
    if (shows) {
        int level = settler.SkillLevel(role);
        float progress = settler.SkillProgress(role);
        _skillName.text = SettlerController.RoleLabel(role) + "  "
            + string.Format(Localization.instance.Localize("$inn_panel_skill_level"), level, 100);
        _skillNext.text = ToNext(level, progress);
        _skill.Set(progress, Full(level));
    }
    int combat = settler.CombatLevel;
    float fighting = settler.CombatProgress;
    _combatName.text = Localization.instance.Localize("$inn_panel_combat") + "  "
        + string.Format(Localization.instance.Localize("$inn_panel_skill_level"), combat, 100)
        + "  ·  " + ToNext(combat, fighting);
    // Combat level 15 is the first level that reads as able to parry.
    _combatParry.text = Localization.instance.Localize(combat < 15
        ? "$inn_panel_combat_noparry" : "$inn_panel_combat_parry");
    _combat.Set(fighting, Full(combat));
}

/// <summary>How far it is to the next level, or that there is none.</summary>
private static string ToNext(int level, float progress) {
    // Level 100 or above reads as mastered and has no next level.
    if (level >= 100)
        return Localization.instance.Localize("$inn_panel_mastered");
    return string.Format(Localization.instance.Localize("$inn_panel_to_next"),
        Mathf.FloorToInt(Mathf.Clamp01(progress) * 100f), level + 1);
}

/// <summary>Learning reads as one colour and mastery as another, since someone mastered has
/// nowhere further to go and should not stand there as if they were nearly done.</summary>
private static Color Full(int level) {
    return level >= 100 ? new Color(1f, 0.82f, 0.35f) : new Color(0.45f, 0.75f, 1f);
}

private void ShowRoles(SettlerController settler) {
    bool onUtangard = Utangard.HomeIs(settler.Home);
    _rolesBlock.SetActive(!onUtangard);
    _rolesElsewhere.gameObject.SetActive(onUtangard);
    for (int i = 0; i < _roles.Count; i++) {
        // This relies on _roles being built in the same order as AssignableRoles, one button per
        // role. Any role skipped in BuildRoles would shift every later index.
        SettlerRole role = WorkFilters.AssignableRoles[i];
        InnangardGui.Chosen(_roles[i], role == settler.CurrentRole);
        InnangardGui.Usable(_roles[i], SettlerRoles.Offered(role));
    }
}

/// <summary>The appearance rows, and a new portrait when any of them or the resident changes.</summary>
private void ShowLook(SettlerController settler) {
    _lookBox.SetActive(_showLook);
    if (!_showLook) return;
    bool changed = false;
    foreach (Appearance look in _looks) changed |= look.Show(settler);
    // A different resident always gets a new portrait, even when every label matches the last one.
    if (_previewOf != settler.PersistentId) {
        _previewOf = settler.PersistentId;
        changed = true;
    }
    if (changed) RetakePortrait();
    _preview.gameObject.SetActive(!_previewBroken);
    _previewFailed.gameObject.SetActive(_previewBroken);
}

/// <summary>Starts the portrait over: it is taken at a few moments over about a second, as the
/// look settles.</summary>
private void RetakePortrait() {
    _portraitFrom = Time.unscaledTime;
    _portraitShot = 0;
}

/// <summary>Takes the portrait when it is shown and a moment is due.</summary>
private void TakeDuePortrait() {
    if (_portraitShot >= PortraitShots.Length || !_showLook || _previewBroken) return;
    float since = Time.unscaledTime - _portraitFrom;
    if (since < PortraitShots[_portraitShot]) return;
    while (_portraitShot < PortraitShots.Length && since >= PortraitShots[_portraitShot]) _portraitShot++;
    SettlerController settler;
    // A failure to find the resident ends this round rather than throwing out of Update every
    // frame.
    try { settler = Picked(); } catch (Exception) { settler = null; }
    // If the pick has moved to someone else since the portrait began, this round of shots ends.
    // ShowLook starts a new one when it sees the new resident.
    if (settler == null || settler.PersistentId != _previewOf) { _portraitShot = PortraitShots.Length; return; }
    Preview(settler);
}

private void Preview(SettlerController settler) {
    // A picture failing does not take the panel with it, and is not retried every frame either.
    if (_previewBroken) {
        _preview.gameObject.SetActive(false);
        _previewFailed.gameObject.SetActive(true);
        return;
    }
    try {
        // A camera and texture of its own, made once and kept while the portrait is shown.
        if (_previewCamera == null || _previewTexture == null) {
            // Clears any half of the pair that survived, so a camera and texture are always made
            // together.
            ReleasePreview();
            // 380 by 500 has the same 0.76 aspect as the 228 by 300 image, so the picture is not
            // stretched.
            _previewTexture = new RenderTexture(380, 500, 16, RenderTextureFormat.ARGB32) {
                name = "Innangard appearance preview",
                hideFlags = HideFlags.HideAndDontSave,
                antiAliasing = 2
            };
            _previewTexture.Create();
            GameObject eye = new GameObject("Innangard appearance preview camera") { hideFlags = HideFlags.HideAndDontSave };
            _previewCamera = eye.AddComponent<Camera>();
            // Disabled so it renders only on the explicit Render call below, never every frame.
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
        _preview.enabled = true;

        Transform t = settler.transform;
        // From ahead of them, a little above chest height, looking level at them.
        Vector3 facing = t.forward; facing.y = 0f;
        // Falls back to world forward when the resident's horizontal facing is shorter than 0.1,
        // where normalising would be unreliable.
        facing = facing.sqrMagnitude > 0.01f ? facing.normalized : Vector3.forward;
        Vector3 target = t.position + Vector3.up * 1.05f;
        // The eye sits 3.6 m ahead, at 1.17 m above the feet, against a target at 1.05 m.
        Vector3 eyePosition = target + facing * 3.6f + Vector3.up * 0.12f;
        _previewCamera.transform.position = eyePosition;
        _previewCamera.transform.rotation = Quaternion.LookRotation(target - eyePosition, Vector3.up);

        // The settler's own layers, so they are what is photographed; the main camera's mask
        // where they have none.
        int mask = 0;
        foreach (Renderer renderer in settler.GetComponentsInChildren<Renderer>())
            mask |= 1 << renderer.gameObject.layer;
        // Only the layers the resident's renderers use. Anything else on those layers within the
        // 14 m far plane is photographed too. With no renderers, the main camera's mask is used,
        // or every layer.
        _previewCamera.cullingMask = mask != 0 ? mask
            : Camera.main != null ? Camera.main.cullingMask : ~0;
        // No shadows in a picture of one person.
        float shadowDistance = QualitySettings.shadowDistance;
        QualitySettings.shadowDistance = 0f;
        // The finally puts shadows back even when Render throws.
        try { _previewCamera.Render(); }
        finally { QualitySettings.shadowDistance = shadowDistance; }
    } catch (Exception problem) {
        // Once set, nothing here clears it, so this screen shows the unavailable note from then
        // on.
        _previewBroken = true;
        Diagnostics.Log($"Innangard[appearance]: preview disabled: {problem.Message}");
    }
    _preview.gameObject.SetActive(!_previewBroken);
    _previewFailed.gameObject.SetActive(_previewBroken);
}

/// <summary>Frees the portrait when it is no longer shown: a portrait of one person is not kept
/// for the next.</summary>
private void DropPreview() {
    _previewOf = ZDOID.None;
    _portraitShot = PortraitShots.Length;
    ReleasePreview();
}

private void ReleasePreview() {
    if (_preview != null) { _preview.texture = null; _preview.enabled = false; }
    if (_previewCamera != null) {
        // The target is detached before the camera goes, so the texture is not left assigned to a
        // dying camera.
        _previewCamera.targetTexture = null;
        UnityEngine.Object.Destroy(_previewCamera.gameObject);
        _previewCamera = null;
    }
    // The GPU copy is released before the texture object itself is destroyed.
    if (_previewTexture != null) { _previewTexture.Release(); UnityEngine.Object.Destroy(_previewTexture); _previewTexture = null; }
}

private static string FollowerLine(SettlerController settler) {
    string target = settler.Follower.FollowerTargetName;
    if (string.IsNullOrEmpty(target)) return Localization.instance.Localize("$inn_alongside_target_none");
    return string.Format(Localization.instance.Localize(settler.Follower.CurrentFollowerMode == FollowerMode.Waiting
        ? "$inn_alongside_target_waiting" : "$inn_alongside_target_following"), target);
}

private void ShowTransfer(SettlerController settler) {
    bool allowed = settler.Follower.CanTransfer;
    // The list is closed when transfer is refused, so it does not reappear on its own if transfer
    // becomes allowed again.
    if (!allowed) _showTransfer = false;
    InnangardGui.Chosen(_transferToggle, _showTransfer);
    InnangardGui.Usable(_transferToggle, allowed);
    _transferWhy.text = allowed ? string.Empty
        : Localization.instance.Localize(settler.IsRespawning ? "$inn_tend_transfer_away" : "$inn_tend_transfer_not_yours");
    _transferWhy.gameObject.SetActive(!allowed);

    if (!_showTransfer) {
        // Reset while the list is closed, so the next opening with nowhere to go logs again.
        _transferEmptyLogged = false;
        _noTransfer.gameObject.SetActive(false);
        _transfers.HideFrom(0);
        return;
    }
    // Stones within six metres of their home are their home stone and are left out, as are Utangards.
    Vector3 here = settler.HomePosition;
    long stone = FrithstoneRegistry.OwnerAt(here);
    // Only the stones managed by the resident's own settlement owner.
    var known = FrithstoneRegistry.ManagedBy(settler.SettlementOwnerId, here, stone);
    _destinations.Clear();
    foreach (FrithstoneRegistry.Record record in known)
        if (Utils.DistanceXZ(record.Position, here) > 6f && !Utangard.Is(record.Id)) _destinations.Add(record);
    _noTransfer.gameObject.SetActive(_destinations.Count == 0);
    // Said once rather than every refresh, with the owners each stone was seen under.
    if (_destinations.Count == 0 && !_transferEmptyLogged) {
        _transferEmptyLogged = true;
        Jotunn.Logger.LogInfo($"Innangard[transfer]: no destination listed for {settler.PanelName}; "
            + $"resident owner {settler.SettlementOwnerId}, home stone owner {stone}, "
            + $"{known.Count} of their own (home and Utangards left out), "
            + $"{FrithstoneRegistry.All().Count} Frithstone(s) known here, owners "
            + string.Join(", ", FrithstoneRegistry.All().Select(record => record.OwnerId).Distinct()));
    }
    for (int i = 0; i < _destinations.Count; i++) {
        FrithstoneRegistry.Record other = _destinations[i];
        Button button = _transfers.At(i);
        Text label = button.GetComponentInChildren<Text>();
        if (label != null) label.text = other.Label(here);
        // Re-pointed each time, since the row is reused for whatever else is known by now.
        button.onClick.RemoveAllListeners();
        // `other` is a fresh local each pass, so each button confirms its own destination.
        button.onClick.AddListener(() => AskTransfer(other));
    }
    // Pooled rows beyond the current destinations are hidden rather than destroyed.
    _transfers.HideFrom(_destinations.Count);
}

/// <summary>Asks before setting the party out on the road.</summary>
private void AskTransfer(FrithstoneRegistry.Record other) {
    SettlerController settler = Picked();
    if (settler == null || other == null) return;
    // The person, not the row: confirming must not move whoever is at that index by then.
    ZDOID asked = settler.PersistentId;
    // A stone with an empty name is described by where it lies relative to the resident's home.
    string where = other.Name.Length > 0 ? other.Name : other.Where(settler.HomePosition);

    void Do() {
        SettlerController s = Picked();
        if (s == null || s.PersistentId != asked) return;
        // It may have become an Utangard since this was offered.
        if (Utangard.Is(other.Id)) {
            InnangardGui.Notice(string.Format(Localization.instance.Localize("$inn_tend_transfer_now_utangard"), where), true);
            return;
        }
        // Refused if it is no longer possible.
        if (s.Follower.RequestTransfer(other.Id)) {
            // After a transfer the list is closed.
            _showTransfer = false;
            InnangardGui.Notice(string.Format(Localization.instance.Localize("$inn_tend_transfer_done"), s.PanelName, where), false);
        } else InnangardGui.Notice(s.IsRespawning
            ? "$inn_tend_transfer_away" : "$inn_tend_transfer_not_yours", true);
    }

    InnangardGui.Confirm(string.Format(Localization.instance.Localize("$inn_tend_transfer_ask"), settler.PanelName, where), "$inn_tend_transfer_yes", Do);
}
#endregion

/// <summary>The portrait's clock, parented to the picture itself — hidden together and gone with
/// it, so a hidden panel never takes a picture and no loose object outlives the screen.</summary>
private sealed class PortraitClock : MonoBehaviour {
    internal ResidentScreen Owner;
    internal RawImage Picture;
    /// <summary>
    /// Update runs only while the picture is active, so no portrait is taken on another page or
    /// with the panel hidden.
    /// </summary>
    private void Update() { Owner?.TakeDuePortrait(); }
    /// <summary>
    /// Hiding the picture, by a page change or by the panel closing, frees the camera and texture.
    /// </summary>
    private void OnDisable() { Owner?.PictureHidden(Picture); }
}

/// <summary>Stops the picture once its own part of the screen is gone, but not the one that has
/// replaced it.</summary>
private void PictureHidden(RawImage picture) {
    // Only the picture this screen now uses is dropped; an earlier one being hidden leaves the
    // current one alone.
    if (_preview == null || _preview == picture) DropPreview();
}

/// <summary>One appearance the player decides about, shown and offered as a row: its name, what it
/// is for now, and an arrow either side running through the styles it has.</summary>
private sealed class Appearance {
    private RowWidget _row;
    private Text _value;
    private SettlerAppearanceField _field;
    private Button _back, _on;
    private string _shown;
    private bool _allowed;

    internal static Appearance Make(RectTransform column, string labelKey, SettlerAppearanceField field, ResidentScreen tab) {
        Appearance appearance = new Appearance { _field = field, _row = InnangardGui.Row(column, labelKey, 30f) };
        appearance._value = appearance._row.Value(220f);
        // Each press restarts the portrait at once rather than waiting for the next refresh to
        // notice the new label.
        appearance._back = appearance._row.Button("<", 34f, () => { tab.Picked()?.Look.RequestCycleAppearance(field, -1); tab.RetakePortrait(); });
        appearance._on = appearance._row.Button(">", 34f, () => { tab.Picked()?.Look.RequestCycleAppearance(field, +1); tab.RetakePortrait(); });
        return appearance;
    }

    internal bool Show(SettlerController settler) {
        string label = Label(settler);
        bool allowed = _field != SettlerAppearanceField.Beard || settler.Look.AppearanceSupportsBeard;
        // Returning true on any change is what makes ShowLook retake the portrait.
        if (label == _shown && allowed == _allowed) return false;
        _shown = label;
        _allowed = allowed;
        _value.text = label;
        // A settler with no beard to grow is not offered one, and the portrait is retaken either
        // way.
        _back.interactable = allowed;
        _on.interactable = allowed;
        return true;
    }

    private string Label(SettlerController settler) {
        return _field switch {
            SettlerAppearanceField.Body => settler.Look.AppearanceBodyLabel,
            SettlerAppearanceField.Hair => settler.Look.AppearanceHairLabel,
            SettlerAppearanceField.Beard => settler.Look.AppearanceBeardLabel,
            SettlerAppearanceField.HairColor => settler.Look.AppearanceHairColorLabel,
            _ => settler.Look.AppearanceSkinToneLabel,
        };
    }
}
}
}
