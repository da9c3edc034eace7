/*
 * Adds a control strip under the chest grid, tints chest slots, titles the chest and handles
 * pinning, all from Harmony patches on the game's inventory window. The UpdateContainer postfix
 * drives it: it decides whether the open chest may be set up, builds the strip on first need
 * through Build, then shows or hides the strip, lays out its buttons and frames each slot. Frame
 * colour comes either from the chest's own rule (RuleOf) or, for a chest never told what it holds,
 * from FromContents, whose per-name answers are cached for half a second per chest. Static fields
 * are shared by the patches and the button handlers, and so is the single strip.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Innangard.UI;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard
{
    internal static class ChestWindow
    {
        /// <summary>
        /// Child name that marks a slot's frame, so later passes find and reuse it with
        /// Transform.Find instead of adding another.
        /// </summary>
        private const string MarkName = "inn_slot_frame";

        /// <summary>
        /// Faint green tint for an item that is where it should be.
        /// </summary>
        private static readonly Color Belongs = new Color(0.45f, 0.75f, 0.38f, 0.35f);
        /// <summary>
        /// Near-opaque red tint for an item that should go to another chest.
        /// </summary>
        private static readonly Color Leaves = new Color(0.9f, 0.3f, 0.25f, 0.95f);

        private static RectTransform _strip;
        private static Button _pinAll;
        private static Text _hint;

        /// <summary>
        /// The frames setting the switch label last showed, so the label is rewritten only when the
        /// setting changes.
        /// </summary>
        private static bool _framesShown = true;

        private static Button _framesToggle;
        /// <summary>
        /// Null until Build runs; LayOut compares against it so the buttons move only when the
        /// pin's visibility flips.
        /// </summary>
        private static bool? _laidOutWithPin;
        private static Text _framesLabel;

        private const float VerdictSeconds = 0.5f;
        /// <summary>
        /// Per-item-name verdicts for _verdictsFor, held until _verdictsUntil; a null value is
        /// cached too, meaning no frame.
        /// </summary>
        private static readonly Dictionary<string, Color?> Verdicts
            = new Dictionary<string, Color?>(StringComparer.Ordinal);
        private static Container _verdictsFor;
        private static float _verdictsUntil;

        private const float FrameInset = 2f;
        private const float FrameWidth = 1.5f;

        /// <summary>
        /// Private game field holding the title text component, read by reflection; a null result
        /// makes Title do nothing.
        /// </summary>
        private static readonly FieldInfo TitleField
            = AccessTools.Field(typeof(InventoryGui), "m_containerName");
        /// <summary>
        /// Resolved on the first Title call from the runtime type of the title component, then
        /// reused.
        /// </summary>
        private static PropertyInfo _titleText;

        /// <summary>
        /// A chest can be set up only with a local player present, when it is not a settler's
        /// inventory, when the rules do not leave it alone and when this player may configure it.
        /// </summary>
        private static bool Settable(Container open)
        {
            Player me = Player.m_localPlayer;
            return me != null && open != null
                && !(open is SettlerInventory)
                && !ChestSortRules.LeftAlone(open)
                && ChestSortRules.CanConfigure(open, me.GetPlayerID(), allowSettler: true);
        }

        /// <summary>
        /// Localizes the key, lets InnInput.Relabel rewrite the result, then localizes again so any
        /// tokens that step produced are translated too.
        /// </summary>
        private static string Keyed(string key)
            => Localization.instance.Localize(InnInput.Relabel(Localization.instance.Localize(key)));

        private static void Say(string text)
            => Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);

        /// <summary>
        /// Creates the strip once and returns true while it exists; returns false, building
        /// nothing, while the game's container panel or Jotunn's GUIManager is not yet available.
        /// </summary>
        private static bool Build(InventoryGui gui)
        {
            if (_strip != null) return true;
            if (gui.m_container == null || GUIManager.Instance == null) return false;

            var go = new GameObject("inn_chest_strip", typeof(RectTransform)) { layer = 5 };
            _strip = go.GetComponent<RectTransform>();
            _strip.SetParent(gui.m_container, false);
            _strip.localScale = Vector3.one;
            // Anchored across the panel's bottom edge with the pivot at its top, so the 36-unit
            // strip hangs just below the grid, 4 units down.
            _strip.anchorMin = new Vector2(0f, 0f);
            _strip.anchorMax = new Vector2(1f, 0f);
            _strip.pivot = new Vector2(0.5f, 1f);
            _strip.anchoredPosition = new Vector2(0f, -4f);
            _strip.sizeDelta = new Vector2(0f, 36f);

            _pinAll = GUIManager.Instance
                .CreateButton(Localization.instance.Localize("$inn_chest_pin_contents"),
                              _strip,
                              new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(112f, 0f),
                              210f, 32f)
                .GetComponent<Button>();
            // The pin button is the first button in the row; the frames switch and hint are placed
            // to its right.
            _pinAll.onClick.AddListener(PinEverything);

            var frames = GUIManager.Instance
                .CreateButton(FramesLabel(), _strip,
                              new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(276f, 0f),
                              100f, 32f);
            _framesToggle = frames.GetComponent<Button>();
            // The label Text is kept so ToggleFrames and the update pass can rewrite the switch's
            // text.
            _framesLabel = frames.GetComponentInChildren<Text>();
            _framesToggle.onClick.AddListener(ToggleFrames);

            _hint = InnangardGui.Write(_strip, string.Empty, 14, InnangardGui.Muted, TextAnchor.MiddleLeft);
            var t = _hint.rectTransform;
            t.anchorMin = new Vector2(0f, 0f);
            t.anchorMax = new Vector2(1f, 1f);
            // The hint starts to the right of both buttons and wraps inside the remaining width.
            t.offsetMin = new Vector2(334f, 0f);
            t.offsetMax = new Vector2(-6f, 0f);
            _hint.supportRichText = true;
            _hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            _hint.verticalOverflow = VerticalWrapMode.Overflow;

            // Matches the positions set above, so LayOut does nothing until the pin is first
            // hidden.
            _laidOutWithPin = true;
            return true;
        }

        /// <summary>
        /// Both positions shift left by 219 when the pin is hidden (276 to 57 and 334 to 115), so
        /// the switch and the hint take up the space the pin leaves.
        /// </summary>
        private static void LayOut(bool pinShown)
        {
            if (_laidOutWithPin == pinShown || _framesToggle == null || _hint == null) return;
            _laidOutWithPin = pinShown;

            _framesToggle.GetComponent<RectTransform>().anchoredPosition
                = new Vector2(pinShown ? 276f : 57f, 0f);
            _hint.rectTransform.offsetMin = new Vector2(pinShown ? 334f : 115f, 0f);
        }

        /// <summary>
        /// A missing config entry counts as frames on.
        /// </summary>
        private static bool FramesOn
            => InnConfig.ChestSlotFrames == null || InnConfig.ChestSlotFrames.Value;

        private static string FramesLabel()
            => Localization.instance.Localize(FramesOn
                ? "$inn_chest_frames_on"
                : "$inn_chest_frames_off");

        /// <summary>
        /// Flips the stored setting; the update pass reads FramesOn every frame, so frames and hint
        /// follow on the next pass.
        /// </summary>
        private static void ToggleFrames()
        {
            if (InnConfig.ChestSlotFrames != null)
                InnConfig.ChestSlotFrames.Value = !InnConfig.ChestSlotFrames.Value;

            if (_framesLabel != null)
                _framesLabel.text = FramesLabel();
        }

        private static void PinEverything()
        {
            Container chest = InventoryGui.instance?.m_currentContainer;
            if (!Settable(chest)) return;
            // A chest sorted by kinds has no pinned items, so pinning its contents is refused with
            // a message.
            if (ChestSortRules.IsForKinds(chest))
            {
                Say(Keyed("$inn_chest_pin_is_kinds"));
                return;
            }

            // PinContents reports how many names it pinned through pinned, which fills the
            // message's format slot.
            if (!ChestSortRules.PinContents(chest, out int pinned))
            {
                Say("$inn_chest_pin_nothing");
                return;
            }
            Say(string.Format(Localization.instance.Localize("$inn_chest_pinned_all"), pinned));
        }

        /// <summary>
        /// Returns the test the frames use: by category bitmask when the chest was told kinds,
        /// otherwise membership in its stored item names. For example, with kinds = 10 (bits 1 and
        /// 3), an item whose category is 3 gives 10 &amp; 8 = 8, which belongs.
        /// </summary>
        private static Func<string, bool> RuleOf(Container open)
        {
            int kinds = ChestSortRules.KindsOf(open);
            if (kinds != 0)
                return name => (kinds & (1 << (int)StockCategories.Of(name))) != 0;

            // The set is read once here and captured, so every slot in one pass tests against the
            // same list.
            HashSet<string> items = ChestSortRules.ReadItems(open);
            return items.Contains;
        }

        /// <summary>
        /// Judges an item against the settlement rather than this chest's rule: red when a
        /// destination elsewhere is found, green when none is but bedIsSet comes back true,
        /// otherwise null and no frame.
        /// </summary>
        private static Color? FromContents(Container open, ItemDrop.ItemData item)
        {
            // The cache is dropped when another chest is open or the half second is over; opened
            // at time 10.0 it answers from the table until 10.5.
            if (open != _verdictsFor || Time.time >= _verdictsUntil)
            {
                Verdicts.Clear();
                _verdictsFor = open;
                _verdictsUntil = Time.time + VerdictSeconds;
            }

            string name = item.m_shared.m_name;
            // Items with the same name share one verdict, so a chest full of one item is judged
            // once per period.
            if (Verdicts.TryGetValue(name, out Color? known)) return known;

            Color? verdict = null;
            Vector3 here = open.transform.position;
            // Without a resident near the chest there is nothing to ask, and the verdict stays
            // null.
            SettlerController resident = ChestLabels.ResidentHere(here);
            if (resident != null)
            {
                bool bedIsSet;
                bool remembersIt;
                verdict = ChestLabels.Destination(resident, item, open, here,
                                                  out bedIsSet, out remembersIt) != null
                    ? Leaves
                    : (bedIsSet ? Belongs : (Color?)null);
            }

            Verdicts[name] = verdict;
            return verdict;
        }

        /// <summary>
        /// Returns the slot's existing frame or builds a new one: an inset child holding four edge
        /// images, created hidden so the caller decides whether to show it.
        /// </summary>
        private static GameObject FrameOn(InventoryElement square)
        {
            Transform kept = square.transform.Find(MarkName);
            if (kept != null) return kept.gameObject;

            var go = new GameObject(MarkName, typeof(RectTransform))
                { layer = square.gameObject.layer };
            var frame = go.GetComponent<RectTransform>();
            frame.SetParent(square.transform, false);
            frame.localScale = Vector3.one;
            frame.anchorMin = Vector2.zero;
            frame.anchorMax = Vector2.one;
            // The frame sits 2 units inside the slot on every side.
            frame.offsetMin = new Vector2(FrameInset, FrameInset);
            frame.offsetMax = new Vector2(-FrameInset, -FrameInset);

            // Top edge: full width, 1.5 units tall down from the frame's top; the next three lines
            // build the bottom, left and right edges the same way.
            Edge(frame, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -FrameWidth), Vector2.zero);
            Edge(frame, new Vector2(0f, 0f), new Vector2(1f, 0f), Vector2.zero, new Vector2(0f, FrameWidth));
            Edge(frame, new Vector2(0f, 0f), new Vector2(0f, 1f), Vector2.zero, new Vector2(FrameWidth, 0f));
            Edge(frame, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-FrameWidth, 0f), Vector2.zero);

            go.SetActive(false);
            return go;
        }

        private static void Edge(RectTransform frame, Vector2 anchorMin, Vector2 anchorMax,
                                 Vector2 offsetMin, Vector2 offsetMax)
        {
            var go = new GameObject("edge", typeof(RectTransform), typeof(Image))
                { layer = frame.gameObject.layer };
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(frame, false);
            rect.localScale = Vector3.one;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;

            // Edges ignore raycasts so clicks and hovers still reach the slot underneath.
            go.GetComponent<Image>().raycastTarget = false;
        }

        /// <summary>
        /// All edges share one colour, so if the first edge already has it the rest are assumed to
        /// match and no images are touched.
        /// </summary>
        private static void Colour(GameObject frame, Color colour)
        {
            Image first = frame.transform.childCount > 0
                ? frame.transform.GetChild(0).GetComponent<Image>()
                : null;
            if (first != null && first.color == colour) return;

            foreach (Image edge in frame.GetComponentsInChildren<Image>(true))
                edge.color = colour;
        }

        /// <summary>
        /// Sets the chest title through reflection, as the title field is private and its component
        /// type is found only at runtime.
        /// </summary>
        private static void Title(InventoryGui gui, string text)
        {
            object box = TitleField?.GetValue(gui);
            if (box == null) return;

            if (_titleText == null)
                _titleText = AccessTools.Property(box.GetType(), "text");
            _titleText?.SetValue(box, text, null);
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        private static class UpdatePatch
        {
            [HarmonyPostfix]
            private static void Postfix(InventoryGui __instance)
            {
                // A failure is logged and swallowed so the game's own UpdateContainer result is
                // left intact.
                try { Show(__instance); }
                catch (Exception ex)
                {
                    Diagnostics.Log("Innangard[stores]: the chest window's own line failed - " + ex.Message);
                }
            }

            /// <summary>
            /// Runs after each UpdateContainer call. Everything is recomputed on each pass, and
            /// objects are toggled only when their active state differs, to avoid needless UI
            /// changes.
            /// </summary>
            private static void Show(InventoryGui gui)
            {
                Container open = gui.m_currentContainer;
                InventoryGrid grid = gui.m_containerGrid;

                // Only a player's stationary chest gets the title, strip and frames.
                bool chestShown = open != null && gui.IsContainerOpen()
                                  && ChestSortRules.IsStationaryPlayerChest(open);

                if (chestShown)
                {
                    string name = ChestSortRules.LabelOf(open);
                    // A chest without a label keeps the game's title.
                    if (name.Length > 0) Title(gui, name);
                }

                bool settable = chestShown && Settable(open);
                // If Build cannot create the strip yet, the pass behaves as if the chest were not
                // settable.
                if (settable && !Build(gui)) settable = false;

                if (_strip != null && _strip.gameObject.activeSelf != settable)
                    _strip.gameObject.SetActive(settable);

                Inventory inv = open?.GetInventory();
                // Frames only when the grid is showing this chest's own inventory.
                bool framesShown = settable && FramesOn
                                   && grid != null && inv != null && ReferenceEquals(grid.m_inventory, inv);
                bool catchAll = settable && ChestSortRules.IsCatchAll(open);
                // Only a chest told what it holds, and not a catch-all, is judged by its own rule;
                // other framed chests fall back to FromContents.
                bool mutable = framesShown && !catchAll && ChestSortRules.WasToldWhatItHolds(open);

                if (settable)
                {
                    bool kinds = ChestSortRules.IsForKinds(open);
                    // The pin button is hidden for kind-based and catch-all chests, which have no
                    // single items to pin.
                    bool pinShown = !kinds && !catchAll;
                    _pinAll.gameObject.SetActive(pinShown);
                    LayOut(pinShown);
                    if (_framesLabel != null && _framesShown != FramesOn)
                    {
                        _framesShown = FramesOn;
                        _framesLabel.text = FramesLabel();
                    }
                    // The hint sentence depends on the chest's mode (kinds, catch-all or pinned
                    // items) and on whether frames are on, giving six possible keys.
                    _hint.text = Keyed(kinds
                        ? (FramesOn ? "$inn_chest_pin_is_kinds_frames" : "$inn_chest_pin_is_kinds")
                        : catchAll
                            ? (FramesOn ? "$inn_chest_pin_is_catch_all" : "$inn_chest_pin_is_catch_all_plain")
                            : (FramesOn ? "$inn_chest_pin_hint" : "$inn_chest_pin_hint_plain"));
                }

                if (grid?.m_elements == null) return;

                // Built once per pass and only when frames use the chest's rule.
                Func<string, bool> belongs
                    = mutable ? RuleOf(open) : null;

                foreach (InventoryElement square in grid.m_elements)
                {
                    if (square == null) continue;
                    Transform oldFrame = square.transform.Find(MarkName);
                    // With frames off or not allowed, any earlier frame is hidden instead of
                    // destroyed, so it can be reused.
                    if (!framesShown)
                    {
                        if (oldFrame != null && oldFrame.gameObject.activeSelf)
                            oldFrame.gameObject.SetActive(false);
                        continue;
                    }

                    // Each grid element is matched to the item at its own grid position.
                    ItemDrop.ItemData item = inv.GetItemAt(square.Position.x, square.Position.y);
                    GameObject frame = oldFrame != null ? oldFrame.gameObject : FrameOn(square);

                    // Only items the rules can sort get a verdict; empty slots and unsortable
                    // items come out null and their frames are hidden.
                    Color? verdict = item?.m_shared != null && ChestSortRules.IsSortable(item)
                        ? (mutable ? (belongs(item.m_shared.m_name) ? Belongs : Leaves)
                                   : FromContents(open, item))
                        : null;
                    bool wanted = verdict.HasValue;
                    if (frame.activeSelf != wanted) frame.SetActive(wanted);
                    if (wanted) Colour(frame, verdict.Value);
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
        private static class PinPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
            {
                // Returning true lets the game's own right-click handling run; this covers clicks
                // outside the chest grid, clicks without the modifier and chests the player cannot
                // set up.
                if (item?.m_shared == null || grid == null || !ReferenceEquals(grid, __instance.m_containerGrid))
                    return true;
                if (!InnInput.ModifierHeld()) return true;

                Container open = __instance.m_currentContainer;
                if (!ChestSortRules.IsStationaryPlayerChest(open)) return true;
                if (!Settable(open)) return true;

                // Returning false from here on skips the game's handler, so the modified
                // right-click only pins.
                if (!ChestSortRules.IsSortable(item))
                {
                    Say("$inn_chest_pin_not_sortable");
                    return false;
                }

                // A failed toggle is taken to mean a catch-all or kind-based chest, and the
                // message names which.
                if (!ChestSortRules.TogglePin(open, item.m_shared.m_name, out bool pinned))
                {
                    Say(Keyed(ChestSortRules.IsCatchAll(open)
                        ? "$inn_chest_pin_is_catch_all_plain"
                        : "$inn_chest_pin_is_kinds"));
                    return false;
                }
                Say(string.Format(Localization.instance.Localize(
                        pinned ? "$inn_chest_pinned_one" : "$inn_chest_unpinned_one"),
                    ChestLabels.Pretty(item.m_shared.m_name)));
                return false;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new[] { typeof(int) })]
        private static class TooltipPatch
        {
            [HarmonyPostfix]
            private static void Postfix(ItemDrop.ItemData __instance, ref string __result)
            {
                // Appends the item's belongs line to every tooltip built by GetTooltip(int); on an
                // exception the tooltip stays as the game built it.
                try { __result += ChestLabels.BelongsLine(__instance); }
                catch (Exception ex)
                {
                    Diagnostics.Log("Innangard[stores]: could not say where "
                                    + __instance?.m_shared?.m_name + " belongs - " + ex.Message);
                }
            }
        }
    }
}
