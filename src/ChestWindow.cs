using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using Innangard.Trade;
using Innangard.UI;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard
{
    /// <summary>Adds a strip under a stored chest's grid that pins its contents and switches slot frames, frames items by whether they belong there, and titles the chest by its label.</summary>
    /// <remarks>The strip is created once and lives as long as the GUI, so its buttons never pile up under rebuilds.</remarks>
    internal static partial class ChestWindow
    {
        /// <summary>Clear enough that you can't miss it, but not loud.</summary>
        private static readonly Color Belongs = new Color(0.45f, 0.75f, 0.38f, 0.35f);

        /// <summary>The item belongs in another chest.</summary>
        private static readonly Color Leaves = new Color(0.9f, 0.3f, 0.25f, 0.95f);

        /// <summary>The game's text component for the chest's title.</summary>
        private static readonly FieldInfo TitleField = AccessTools.Field(typeof(InventoryGui), "m_containerName");

        /// <summary>The tint decided for each item name in the open chest, kept until the tables are renewed.</summary>
        private static readonly Dictionary<string, Color?> Verdicts = new Dictionary<string, Color?>(StringComparer.Ordinal);
        /// <summary>
        /// Used both to create the frame and to find it again under a slot. A frame under any other
        /// name would not be found, and a second one would be added.
        /// </summary>
        private const string MarkName = "inn_slot_frame";
        #region The strip

        /// <summary>The strip and what it holds. Created once; shown only while a chest the player may set up is open.</summary>
        private static RectTransform _strip;
        private static Button _pinAll;
        private static Text _hint;
        private const float SaidSeconds = 5f;
        private static string _said;
        private static string _saidShown = string.Empty;
        private static float _saidUntil;
        /// <summary>
        /// The chest the remark was made for. Opening another chest ends the remark early.
        /// </summary>
        private static Container _saidFor;

        /// <summary>The button that switches the slot frames on and off.</summary>
        private static Button _framesToggle;
        /// <summary>Height of the button row; the sentence sits under it.</summary>
        private const float ButtonRow = 36f;

        /// <summary>The strip's height: the button row plus the sentence under it.</summary>
        private const float StripHeight = 74f;

        /// <summary>Whether the frames button was last placed beside the pin. Null before the first layout.</summary>
        private static bool? _laidOutWithPin;

        /// <summary>Build the strip once, under the container grid.</summary>
        /// <remarks>Jotunn makes the buttons from the game's own prefab.</remarks>
        private static bool Build(InventoryGui gui)
        {
            // Already built: from here on the strip stays under the container panel and is only
            // shown or hidden.
            if (_strip != null) return true;
            // False tells the caller to keep the strip hidden. The build is tried again on the
            // next call.
            if (gui.m_container == null || GUIManager.Instance == null) return false;

            // Layer 5 is Unity's UI layer.
            _strip = new GameObject("inn_chest_strip", typeof(RectTransform)) { layer = 5 }.GetComponent<RectTransform>();
            _strip.SetParent(gui.m_container, false);
            _strip.localScale = Vector3.one;
            // Under the grid, and no wider than it.
            _strip.anchorMin = new Vector2(0f, 0f);
            _strip.anchorMax = new Vector2(1f, 0f);
            // The pivot is top-centre on the panel's bottom edge, so the strip hangs 4 units below
            // it. It is exactly as wide as the panel because sizeDelta.x is 0.
            _strip.pivot = new Vector2(0.5f, 1f);
            _strip.anchoredPosition = new Vector2(0f, -4f);
            _strip.sizeDelta = new Vector2(0f, StripHeight);

            // Pins everything the chest holds.
            var pinObject = GUIManager.Instance.CreateButton(Localization.instance.Localize("$inn_chest_pin_contents"), _strip, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(112f, -(ButtonRow / 2f)), 210f, 32f);
            InnangardGui.FitLabel(pinObject.GetComponentInChildren<Text>());
            _pinAll = pinObject.GetComponent<Button>();
            _pinAll.onClick.AddListener(PinEverything);
            InnangardGui.MouseOnly(_pinAll);

            // Switches the slot frames on and off; it sits beside the pin in the same row.
            var framesObject = GUIManager.Instance.CreateButton(Localization.instance.Localize("$inn_chest_frames"), _strip, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(276f, -(ButtonRow / 2f)), 100f, 32f);
            InnangardGui.FitLabel(framesObject.GetComponentInChildren<Text>());
            _framesToggle = framesObject.GetComponent<Button>();
            _framesToggle.onClick.AddListener(ToggleFrames);
            InnangardGui.MouseOnly(_framesToggle);
            // The switch shows the saved setting before the first frame is drawn.
            PaintFrames();

            _hint = InnangardGui.Write(_strip, string.Empty, 14, InnangardGui.Muted, TextAnchor.UpperLeft);
            var hintRect = _hint.rectTransform;
            // Under the buttons row, so the sentence and the buttons never land on each other.
            hintRect.anchorMin = new Vector2(0f, 0f);
            hintRect.anchorMax = new Vector2(1f, 1f);
            hintRect.offsetMin = new Vector2(6f, 0f);
            // The sentence starts 36 below the strip's top, which leaves 38 of the 74. Longer text
            // runs past the bottom instead of being cut.
            hintRect.offsetMax = new Vector2(-6f, -ButtonRow);
            // Needed for the colour tag that Say wraps remarks in.
            _hint.supportRichText = true;
            _hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            _hint.verticalOverflow = VerticalWrapMode.Overflow;
            // Matches where the frames button was just placed, so LayOut moves it only once the
            // pin is hidden.
            _laidOutWithPin = true;

            // Null never matches a sentence, so the first pass always writes the text.
            _hintShown = null;
            return true;
        }

        /// <summary>The sentence the strip last showed, so the text is written only when it changes.</summary>
        private static string _hintShown;

        /// <summary>Moves the frames button beside the pin, or to the row's start when the pin is hidden.</summary>
        private static void LayOut(bool pinShown)
        {
            // Nothing moves unless the pin's visibility changed since the last layout. Before
            // Build has made the button, nothing moves at all.
            if (_laidOutWithPin == pinShown || _framesToggle == null || _hint == null) return;
            _laidOutWithPin = pinShown;
            // With the pin shown, the button spans 226 to 326, 9 right of the pin's end at 217.
            // Without the pin, centred at 57 with width 100, it spans 7 to 107 and starts at the
            // pin's own left edge.
            _framesToggle.GetComponent<RectTransform>().anchoredPosition = new Vector2(pinShown ? 276f : 57f, -(ButtonRow / 2f));
        }

        /// <summary>Whether the frames are on. A missing setting counts as on.</summary>
        private static bool FramesOn => InnConfig.ChestSlotFrames?.Value ?? true;

        /// <summary>Whether the switch last showed the frames as on.</summary>
        private static bool _framesShown = true;

        /// <summary>Shows the switch as on or off to match <see cref="InnConfig.ChestSlotFrames"/>.</summary>
        private static void PaintFrames()
        {
            _framesShown = FramesOn;
            if (_framesToggle != null) InnangardGui.Chosen(_framesToggle, _framesShown);
        }

        private static void ToggleFrames()
        {
            // With no setting there is nothing to flip. The frames stay on and the switch keeps
            // showing them as on.
            if (InnConfig.ChestSlotFrames != null) InnConfig.ChestSlotFrames.Value = !InnConfig.ChestSlotFrames.Value;
            PaintFrames();
        }

        /// <summary>The sentence under the buttons when nothing else is being said.</summary>
        private static string _plainHint = string.Empty;

        /// <summary>The chest's label, or the name composed for it.</summary>
        private static string _label = string.Empty;

        /// <summary>Whether the local player may set up this chest's rule.</summary>
        private static bool Settable(Container open)
        {
            var player = Player.m_localPlayer;
            // The null checks come first, so the rule lookups run only for a real chest and
            // player. Settler inventories and chests left alone are never settable.
            return player != null && open != null && !(open is SettlerInventory) && !ChestSortRules.LeftAlone(open) && ChestSortRules.CanConfigure(open, player.GetPlayerID(), true);
        }

        /// <summary>Shows a remark under the buttons for a few seconds, or as a message when the strip is not showing.</summary>
        private static void Say(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Keys starting with "$" are localized here. Text that is already localized, as from
            // Keyed or string.Format, passes through as it is.
            _said = text.StartsWith("$") ? Localization.instance.Localize(text) : text;
            _saidShown = "<color=#E8D8B0>" + _said + "</color>";
            _saidUntil = Time.unscaledTime + SaidSeconds;
            // Tied to the chest open now, so the remark never shows under another chest.
            _saidFor = InventoryGui.instance?.m_currentContainer;
            // With the strip hidden the remark would be lost, so it goes to the top-left message
            // instead.
            if (_strip == null || !_strip.gameObject.activeInHierarchy)
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, _said, 0, null, false);
        }

        private static void PinEverything()
        {
            var open = InventoryGui.instance?.m_currentContainer;
            if (!Settable(open)) return;
            // A chest told its kinds takes no pins, so the button only explains that.
            if (ChestSortRules.IsForKinds(open))
            {
                Say(Keyed("$inn_chest_pin_is_kinds"));
                return;
            }
            if (!ChestSortRules.PinContents(open, out var pinned))
            {
                Say("$inn_chest_pin_nothing");
                return;
            }
            // The localized sentence gets the value of pinned in its {0}.
            Say(string.Format(Localization.instance.Localize("$inn_chest_pinned_all"), pinned));
        }

        /// <summary>Whether the item in <paramref name="name"/> is one this chest is for: by its kinds when it was told some, and by its pinned items when it was not.</summary>
        private static bool BelongsByRule(Container open, int kinds, string name)
        {
            // Each category owns one bit of the mask: category 3 is tested with 1 << 3 = 8. With
            // no kinds, the chest's pinned items decide.
            return kinds != 0
                ? (kinds & (1 << (int)StockCategories.Of(name))) != 0
                : ChestSortRules.ItemsOf(open).Contains(name);
        }

        /// <summary>How long, in seconds, the verdict tables are trusted.</summary>
        private const float VerdictSeconds = 0.5f;
        private static Container _verdictsFor;
        private static float _verdictsUntil;
        private static bool _verdictChestsFound;
        private static SettlerController _verdictAsking;
        private static List<Container> _verdictChests;

        /// <summary>Whether the tables are spent and need writing again.</summary>
        private static bool VerdictsDue(Container open) => open != _verdictsFor || Time.time >= _verdictsUntil;

        /// <summary>The tint for an item in a chest that was told nothing: red when another chest of the settlement should have it, green when this one holds it rightly, null otherwise.</summary>
        private static Color? FromContents(Container open, ItemDrop.ItemData item)
        {
            // Renewed before any lookup, so no verdict from another chest or an older table is
            // ever read.
            if (VerdictsDue(open)) RenewVerdicts(open);

            var name = item.m_shared.m_name;
            // Nulls are stored too, so an item with no verdict is not weighed again for every
            // slot.
            if (Verdicts.TryGetValue(name, out var decided)) return decided;

            // Who lives here and which chests their settlement has: found once per table and read for every slot after it.
            var from = open.transform.position;
            // A flag rather than a null check: when nobody lives here the lookup gives null, and a
            // null check would run it again for every slot.
            if (!_verdictChestsFound)
            {
                _verdictChestsFound = true;
                using (Perf.Measure("chest.window/verdict.chests"))
                {
                    _verdictAsking = ChestLabels.ResidentHere(from);
                    _verdictChests = _verdictAsking != null ? ChestLabels.SettlementChests(_verdictAsking) : null;
                }
            }

            Color? result = null;
            if (_verdictAsking != null && _verdictChests != null)
            {
                using (Perf.Measure("chest.window/verdict.weigh"))
                    result = ChestLabels.Destination(_verdictAsking, item, open, from, _verdictChests, out var held, out _) != null
                        ? Leaves
                        : held ? Belongs : (Color?)null;
            }
            // Keyed by name: every stack of the same item shows the verdict weighed for the first
            // stack reached.
            Verdicts[name] = result;
            return result;
        }

        #endregion

        #region Frames

        /// <summary>How far in from the slot's edge the frame sits.</summary>
        private const float FrameInset = 2f;
        /// <summary>How thick each edge of the frame is drawn.</summary>
        private const float FrameWidth = 1.5f;

        /// <summary>Put the frame on an element that does not have one, and return it.</summary>
        private static SlotFrame FrameOn(InventoryElement square, Transform had)
        {
            if (had != null)
            {
                // Reuses the frame already on the slot, so marking again never adds a second one.
                var existing = had.GetComponent<SlotFrame>();
                if (existing != null) return existing;
            }
            // On the slot's layer, so it draws with the slot.
            var go = new GameObject(MarkName, typeof(RectTransform)) { layer = square.gameObject.layer };
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(square.transform, false);
            rect.localScale = Vector3.one;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // Stretched over the slot and inset 2 from each edge.
            rect.offsetMin = new Vector2(FrameInset, FrameInset);
            rect.offsetMax = new Vector2(-FrameInset, -FrameInset);

            var frame = go.AddComponent<SlotFrame>();
            // Clicks pass through to the slot underneath.
            frame.raycastTarget = false;
            // Left hidden; the caller shows it once it has a colour.
            go.SetActive(false);
            return frame;
        }

        /// <summary>Set the colour only when it changes, so the canvas is not rebuilt for nothing.</summary>
        private static void Colour(SlotFrame frame, Color colour)
        {
            if (frame.color != colour) frame.color = colour;
        }

        /// <summary>Writes the chest's title through the game's text component.</summary>
        private static void Title(InventoryGui gui, string text)
        {
            // Null when the game has no m_containerName field or it holds nothing. No title is
            // written then.
            var field = TitleField?.GetValue(gui);
            if (field == null) return;

            if (!_setTitleTried)
            {
                // Set before trying, so a failed lookup is not repeated every frame. With no
                // writable text property the setter stays null and the title is never written.
                _setTitleTried = true;
                // Resolved once; reflection stands in if the setter cannot be compiled.
                var property = AccessTools.Property(field.GetType(), "text");
                if (property != null && property.CanWrite)
                {
                    try { _setTitle = CompileSetter(property); }
                    catch (Exception ex)
                    { 
                        Diagnostics.Log("Innangard[stores]: the chest title setter could not be compiled - " + ex.Message);
                        // Compiling failed, so each write goes through reflection instead.
                        _setTitle = (target, value) => property.SetValue(target, value, null);
                    }
                }
            }
            _setTitle?.Invoke(field, text);
        }

        /// <summary>What writes the chest's header, resolved once and cached.</summary>
        private static Action<object, string> _setTitle;
        private static bool _setTitleTried;

        /// <summary>Assign a string property from an object, compiled instead of going through reflection every time it is written.</summary>
        private static Action<object, string> CompileSetter(PropertyInfo property)
        {
            var target = Expression.Parameter(typeof(object), "target");
            var value = Expression.Parameter(typeof(string), "value");
            // Casts the object to the property's declaring type. A target of another type throws
            // when the setter runs.
            var assign = Expression.Assign(Expression.Property(Expression.Convert(target, property.DeclaringType), property), value);
            return Expression.Lambda<Action<object, string>>(assign, target, value).Compile();
        }

        /// <summary>Localizes a key, relabels its input prompts, and localizes the result.</summary>
        private static string Keyed(string key) => Localization.instance.Localize(InnInput.Relabel( Localization.instance.Localize(key)));

        #endregion

        #region State

        /// <summary>The chest the state was last computed for, and what it was computed from.</summary>
        private static Container _stateFor;
        private static uint _stateRevision;
        private static float _stateUntil;

        /// <summary>How long, in seconds, a computed state is trusted before it is computed again.</summary>
        private const float StateLasts = 1f;
        private static bool _stateFrames;
        /// <summary>Goes up with every real pass, so the pictures tell a pass that changed what they are computed from apart from every pass that did not.</summary>
        private static int _stateStamp;

        /// <summary>The state for the container, computed when the window asks for it.</summary>
        /// <remarks>Computed again when the chest, its data revision or the frames setting changes, or once <see cref="StateLasts"/> has passed.</remarks>
        private static void Refresh(Container open)
        {
            // Falls to 0 when the chest has no valid network view or data.
            var revision = open != null && open.m_nview != null && open.m_nview.IsValid() && open.m_nview.GetZDO() != null
                ? open.m_nview.GetZDO().DataRevision 
                : 0;
            var frames = FramesOn;
            // The state is kept while the chest, its data revision and the frames setting all
            // match and the second has not run out.
            if (ReferenceEquals(open, _stateFor) && revision == _stateRevision && frames == _stateFrames && Time.unscaledTime < _stateUntil) return;
            using (Perf.Measure("chest.window/state"))
            {
                _stateFor = open;
                _stateRevision = revision;
                _stateFrames = frames;
                _stateUntil = Time.unscaledTime + StateLasts;
                // Marks compare against this, so every recompute redraws the frames once.
                _stateStamp++;

                // With no chest shown, everything is cleared, which makes Show hide the strip.
                if (open == null)
                {
                    _label = string.Empty;
                    _settable = false;
                    _catchAll = false;
                    _kinds = false;
                    _kindsMask = 0;
                    _toldRule = false;
                    return;
                }
                _label = ChestSortRules.LabelOf(open);
                // A chest with no label still gets a title, from its composed name.
                if (_label.Length == 0) _label = ChestPlan.ComposedName(open);
                _settable = Settable(open);
                _catchAll = ChestSortRules.IsCatchAll(open);
                _kindsMask = ChestSortRules.KindsOf(open);
                _kinds = _kindsMask != 0;
                _toldRule = ChestSortRules.WasToldWhatItHolds(open);
                // Kinds come before catch-all, and catch-all before pinning. Each has one wording
                // with frames and one without, and a chest that is not settable gets no sentence.
                _plainHint = _settable
                    ? Keyed(_kinds
                        ? (frames ? "$inn_chest_pin_is_kinds_frames" : "$inn_chest_pin_is_kinds")
                        : _catchAll
                            ? (frames ? "$inn_chest_pin_is_catch_all" : "$inn_chest_pin_is_catch_all_plain")
                            : (frames ? "$inn_chest_pin_hint" : "$inn_chest_pin_hint_plain"))
                    : string.Empty;
            }
        }

        /// <summary>Clears the tables and starts them over for this chest.</summary>
        private static void RenewVerdicts(Container open)
        {
            Verdicts.Clear();
            _verdictsFor = open;
            _verdictsUntil = Time.time + VerdictSeconds;
            // The resident and the settlement's chests are looked up again on the next verdict.
            _verdictChestsFound = false;
            _verdictAsking = null;
            _verdictChests = null;
        }
        private static bool _settable, _catchAll, _kinds, _toldRule;
        #endregion

        private static int _kindsMask;
        private static bool _marked;
        private static Container _markedFor;
        private static Inventory _markedGrid;
        private static InventoryElement _markedFirst;
        private static uint _markedContents;
        /// <summary>
        /// -1 never equals a list count, so the first pass always marks.
        /// </summary>
        private static int _markedCount = -1;
        private static int _markedSlots = -1;
        private static int _markedStamp = -1;

        /// <summary>One frame, drawn as four thin edges inside the slot.</summary>
        internal sealed class SlotFrame : MaskableGraphic
        {
            /// <summary>Draws the frame's four edges into one mesh.</summary>
            protected override void OnPopulateMesh(VertexHelper vh)
            {
                vh.Clear();
                var area = GetPixelAdjustedRect();
                // Uvs stay zero: the white texture is all this draws.
                Color32 colour = color;

                // The top, bottom, left and right edges, each FrameWidth thick. The corners are
                // drawn twice where the edges overlap.
                Quad(vh, colour, area.xMin, area.yMax - FrameWidth, area.xMax, area.yMax);
                Quad(vh, colour, area.xMin, area.yMin, area.xMax, area.yMin + FrameWidth);
                Quad(vh, colour, area.xMin, area.yMin, area.xMin + FrameWidth, area.yMax);
                Quad(vh, colour, area.xMax - FrameWidth, area.yMin, area.xMax, area.yMax);
            }

            private static void Quad(VertexHelper vh, Color32 c, float x0, float y0, float x1, float y1)
            {
                var firstVertex = vh.currentVertCount;
                vh.AddVert(new Vector3(x0, y0), c, Vector4.zero);
                vh.AddVert(new Vector3(x0, y1), c, Vector4.zero);
                vh.AddVert(new Vector3(x1, y1), c, Vector4.zero);
                vh.AddVert(new Vector3(x1, y0), c, Vector4.zero);
                // Two triangles over the corners in the order they were added: bottom-left,
                // top-left, top-right, bottom-right.
                vh.AddTriangle(firstVertex, firstVertex + 1, firstVertex + 2);
                vh.AddTriangle(firstVertex + 2, firstVertex + 3, firstVertex);
            }
        }
    }
}
