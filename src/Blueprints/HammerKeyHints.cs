/*
 * Adds two rows to the game's key hints panel, naming the capture and delete chords, and shows
 * them only while the build hints are active and the Builder's Hammer is held. A Harmony postfix
 * on KeyHints.UpdateHints calls Update each time the game updates its hints. Update rebuilds the
 * copies when the KeyHints instance changes or a copy has been destroyed, then fills in the label
 * and key name and shows each row only if its config entry exists. Build walks up from one of the
 * game's key texts to find a row to clone, and Copy makes the two clones. Fit shrinks the parent
 * row when the rows first appear, and Hide puts its saved scale back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.Blueprints {
    /// <summary>
    /// The two chords, written into the panel the client already uses to say what
    /// the keys do while the Hammer is in hand.
    ///
    /// Rather than build a second panel, one of the game's rows is copied, so the
    /// key keeps its panel, font and size. Shown and hidden with the build hints.
    /// </summary>
    internal static class HammerKeyHints {
        /// <summary>
        /// Private KeyHints fields read by reflection; the first of them that yields a Component is
        /// the key text whose row is copied, in the order cycle snap, alternative placing, rotate.
        /// </summary>
        private static readonly FieldInfo CycleSnapField = AccessTools.Field(typeof(KeyHints), "m_cycleSnapKey");
        private static readonly FieldInfo RotateField = AccessTools.Field(typeof(KeyHints), "m_buildRotateKey");
        private static readonly FieldInfo AltPlaceField = AccessTools.Field(typeof(KeyHints), "m_buildAlternativePlacingKey");

        /// <summary>
        /// The KeyHints the copies were made for; any other instance causes a rebuild.
        /// </summary>
        private static KeyHints _builtFor;
        private static Entry _capture;
        private static Entry _delete;
        /// <summary>
        /// The template's parent, which Fit scales; _rowScale is its scale when the copies were
        /// built, restored by Hide and before each Fit.
        /// </summary>
        private static RectTransform _row;
        private static Vector3 _rowScale = Vector3.one;
        /// <summary>
        /// Shared by the build warning and the postfix warning, so at most one of the two messages
        /// is ever logged.
        /// </summary>
        private static bool _warned;

        /// <summary>
        /// One copy of the row the game lists a key and what it does in.
        /// </summary>
        private sealed class Entry {
            internal GameObject Root;
            internal Component Key;
            internal Component Label;
        }

        private static void Update(KeyHints hints) {
            Player player = Player.m_localPlayer;
            bool holding = hints != null && hints.m_buildHints != null && hints.m_buildHints.activeInHierarchy &&
                player != null && HammerCapture.HoldingTheHammer(player);
            if (!holding) {
                Hide();
                return;
            }

            // Root uses Unity's null comparison, so a copy destroyed with the hints also counts as
            // missing.
            if (_builtFor != hints || _capture?.Root == null || _delete?.Root == null) {
                Build(hints);
            }
            // Build found no template; both entries stay null and nothing is shown.
            if (_capture == null || _delete == null) {
                return;
            }

            Fill(_capture, "$inn_bp_capture_hint", InnConfig.CaptureKey?.Value);
            Fill(_delete, "$inn_bp_delete_key_hint", InnConfig.DeleteBlueprintKey?.Value);
            // Read before SetActive, so Fit runs only on the update where a row goes from hidden
            // to shown, not on every update.
            bool newlyShown = !_capture.Root.activeSelf || !_delete.Root.activeSelf;
            _capture.Root.SetActive(InnConfig.CaptureKey != null);
            _delete.Root.SetActive(InnConfig.DeleteBlueprintKey != null);
            if (newlyShown) {
                Fit();
            }
        }

        private static void Hide() {
            if (_capture?.Root != null && _capture.Root.activeSelf) {
                _capture.Root.SetActive(false);
            }
            if (_delete?.Root != null && _delete.Root.activeSelf) {
                _delete.Root.SetActive(false);
            }
            // The scale Fit may have shrunk the row to is put back.
            if (_row != null && _row.localScale != _rowScale) {
                _row.localScale = _rowScale;
            }
        }

        /// <summary>
        /// The entries are cleared first, so a failed build leaves both null and Update returns
        /// early.
        /// </summary>
        private static void Build(KeyHints hints) {
            _builtFor = hints;
            _capture = null;
            _delete = null;

            Component keyText = Field(CycleSnapField, hints) ?? Field(AltPlaceField, hints) ?? Field(RotateField, hints);
            // EntryOf stops at m_buildHints, so a row is never taken from outside the build hints.
            Transform template = keyText != null ? EntryOf(keyText.transform, hints.m_buildHints.transform) : null;
            if (template == null) {
                if (!_warned) {
                    _warned = true;
                    Jotunn.Logger.LogWarning("Innangard: found no entry to copy in the game's build hints; " +
                        "the Builder's Hammer keys are not shown there.");
                }
                return;
            }

            // Relative path from the template to the key text, used to find the same text in each
            // copy; empty when the key text sits on the template itself.
            string keyPath = PathFrom(template, keyText.transform);
            _row = template.parent as RectTransform;
            _rowScale = _row != null ? _row.localScale : Vector3.one;
            // Each copy is placed as the last sibling, so the capture row ends up above the delete
            // row.
            _capture = Copy(template, keyPath, "Innangard_CaptureBlueprintHint");
            _delete = Copy(template, keyPath, "Innangard_DeleteBlueprintHint");

            // Says which texts were found in the copied row.
            List<string> found = new List<string>();
            // Only diagnostics: every text in the template, with the key text marked.
            foreach (Component component in Texts(template)) {
                found.Add(PathFrom(template, component.transform) +
                    (component.transform == keyText.transform ? " (key)" : string.Empty));
            }
            Diagnostics.Log("Innangard[bp]: hammer key hints copied from '" + template.name +
                "' in '" + template.parent?.name + "'; texts: " + string.Join(", ", found));
        }

        private static Component Field(FieldInfo field, KeyHints hints) {
            return (field != null ? field.GetValue(hints) : null) as Component;
        }

        /// <summary>
        /// The part of the build hints' tree that is the game's row, however deep:
        /// the child of the first layout group found going up from the key.
        /// </summary>
        private static Transform EntryOf(Transform key, Transform stop) {
            for (Transform parent = key; parent != null && parent != stop; parent = parent.parent) {
                // For a key at Row/KeyBox/Text, where Row's parent has a VerticalLayoutGroup, this
                // returns Row.
                if (parent.parent != null && parent.parent.GetComponent<HorizontalOrVerticalLayoutGroup>() != null) {
                    return parent;
                }
            }
            return null;
        }

        private static string PathFrom(Transform root, Transform child) {
            List<string> parts = new List<string>();
            // For root Row and child Row/Key/Text the result is "Key/Text"; a child equal to root
            // gives an empty string.
            for (Transform current = child; current != null && current != root; current = current.parent) {
                parts.Insert(0, current.name);
            }
            return string.Join("/", parts);
        }

        /// <summary>
        /// Copies the row, strips its localization and input hint components, and
        /// finds the key text and the label text in the copy.
        /// </summary>
        private static Entry Copy(Transform template, string keyPath, string name) {
            // Cloned under the template's own parent so the layout group places it like the game's
            // rows.
            GameObject copy = UnityEngine.Object.Instantiate(template.gameObject, template.parent, false);
            copy.name = name;
            copy.transform.SetAsLastSibling();

            // Localize and UIInputHint are matched by type name and removed at once, not at the
            // end of the frame, so they are already gone before Fill writes the texts.
            foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true)) {
                string type = behaviour != null ? behaviour.GetType().Name : string.Empty;
                if (type == "Localize" || type == "UIInputHint") {
                    UnityEngine.Object.DestroyImmediate(behaviour);
                }
            }

            Transform keyTransform = string.IsNullOrEmpty(keyPath) ? copy.transform : copy.transform.Find(keyPath);
            Component keyText = keyTransform != null ? TextOn(keyTransform) : null;
            Component label = null;
            // The label is the first text other than the key, in GetComponentsInChildren order,
            // with the copy's root first; it stays null if the row has only one text.
            foreach (Component text in Texts(copy.transform)) {
                if (text != keyText) {
                    label = text;
                    break;
                }
            }
            // Copies start hidden; Update activates them.
            copy.SetActive(false);
            return new Entry { Root = copy, Key = keyText, Label = label };
        }

        private static Component TextOn(Transform transform) {
            foreach (Component component in transform.GetComponents<Component>()) {
                if (IsText(component)) {
                    return component;
                }
            }
            return null;
        }

        /// <summary>
        /// Includes inactive children, so a text that is hidden at the time is still found.
        /// </summary>
        private static IEnumerable<Component> Texts(Transform root) {
            foreach (Component component in root.GetComponentsInChildren<Component>(true)) {
                if (IsText(component)) {
                    yield return component;
                }
            }
        }

        // UnityEngine.UI.Text or its TMP counterpart - both carry `text`.
        private static bool IsText(Component component) {
            if (component == null) {
                return false;
            }
            if (component is Text) {
                return true;
            }
            // Matches TMP_Text and its subclasses by name, so TextMeshPro is recognised without
            // referencing its types.
            for (Type type = component.GetType(); type != null; type = type.BaseType) {
                if (type.Name == "TMP_Text") {
                    return true;
                }
            }
            return false;
        }

        private static void Fill(Entry entry, string label, KeyboardShortcut? shortcut) {
            SetText(entry.Label, Localization.instance.Localize(label));
            SetText(entry.Key, KeyName(shortcut));
        }

        private static string KeyName(KeyboardShortcut? shortcut) {
            // Modifiers come first, then the main key: LeftControl with Delete gives "LeftControl
            // + Delete". No shortcut or a None main key gives an empty string.
            if (!shortcut.HasValue || shortcut.Value.MainKey == KeyCode.None) {
                return string.Empty;
            }
            List<string> parts = new List<string>();
            if (shortcut.Value.Modifiers != null) {
                foreach (KeyCode modifier in shortcut.Value.Modifiers) {
                    parts.Add(modifier.ToString());
                }
            }
            parts.Add(shortcut.Value.MainKey.ToString());
            return string.Join(" + ", parts);
        }

        // The `text` property of non-UI.Text components, cached per type.
        private static readonly Dictionary<Type, PropertyInfo> TextProperties = new Dictionary<Type, PropertyInfo>();

        /// <summary>
        /// Writes only when the value differs, so an unchanged text is not reassigned on every
        /// update.
        /// </summary>
        private static void SetText(Component text, string value) {
            if (text == null) {
                return;
            }
            if (text is Text uiText) {
                if (uiText.text != value) {
                    uiText.text = value;
                }
                return;
            }
            Type type = text.GetType();
            // A missing property is cached as null too, so the lookup is not repeated for that
            // type.
            if (!TextProperties.TryGetValue(type, out PropertyInfo property)) {
                property = AccessTools.Property(type, "text");
                TextProperties[type] = property;
            }
            if (property != null && !Equals(property.GetValue(text, null), value)) {
                property.SetValue(text, value, null);
            }
        }

        /// Shrinks the row, down to half its size, so that it stays within the
        /// canvas less a 1% margin on each side.
        private static void Fit() {
            if (_row == null) {
                return;
            }
            // The scale is reset and the layout rebuilt first, so the corners measured below are
            // those of the row at full size.
            _row.localScale = _rowScale;
            LayoutRebuilder.ForceRebuildLayoutImmediate(_row);
            Canvas canvas = _row.GetComponentInParent<Canvas>();
            RectTransform area = canvas != null ? canvas.rootCanvas.transform as RectTransform : null;
            if (area == null) {
                return;
            }

            Vector3[] corners = new Vector3[4];
            _row.GetWorldCorners(corners);
            Vector3[] bounds = new Vector3[4];
            area.GetWorldCorners(bounds);
            // For a canvas 1920 wide the margin is 19.2, so the row must lie between 19.2 and
            // 1900.8 from the left edge.
            float sliver = (bounds[2].x - bounds[0].x) * 0.01f;
            float fits = bounds[0].x + sliver;
            float edge = bounds[2].x - sliver;
            float anchored = _row.position.x;
            float scale = 1f;

            // Scaling shrinks the row towards its pivot, so the ratio of the allowed to the actual
            // distance from the pivot gives the scale: right corner 2100, pivot 1500, edge 1900.8
            // gives 400.8 / 600, about 0.67.
            if (corners[2].x > edge && corners[2].x > anchored) {
                scale = Mathf.Min(scale, (edge - anchored) / (corners[2].x - anchored));
            }
            // Same ratio for the left edge; the smaller of the two scales wins.
            if (corners[0].x < fits && corners[0].x < anchored) {
                scale = Mathf.Min(scale, (anchored - fits) / (anchored - corners[0].x));
            }
            if (scale >= 1f) {
                return;
            }
            // Never below half, so a row that needs more shrinking than that still reaches past
            // the margin.
            scale = Mathf.Clamp(scale, 0.5f, 1f);
            _row.localScale = _rowScale * scale;
        }

        [HarmonyPatch(typeof(KeyHints), "UpdateHints")]
        private static class UpdateHintsPatch {
            [HarmonyPostfix]
            private static void Postfix(KeyHints __instance) {
                // Any exception from Update is caught so the game's own hint update is not
                // interrupted; only its message is logged, once.
                try {
                    Update(__instance);
                } catch (Exception ex) {
                    if (!_warned) {
                        _warned = true;
                        Jotunn.Logger.LogWarning("Innangard: could not show the Builder's Hammer key hints: " + ex.Message);
                    }
                }
            }
        }
    }
}
