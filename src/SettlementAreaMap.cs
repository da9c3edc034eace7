using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// The settlement's map areas on the world map: a translucent texture overlay
    /// drawn through Jotunn's map overlays.
    ///
    /// A single point-filtered overlay is drawn for the nearest settlement: its work
    /// radius, its drawn areas and its field discs.
    ///
    /// This costs nothing while the editor is closed: the overlay is switched off
    /// outright (<see cref="Jotunn.Managers.MinimapManager.MapOverlay.Enabled"/>),
    /// and the texture is left untouched rather than rewritten on a fixed timer.
    /// Only when something that would paint has changed (a settlement's ledger
    /// revision, the home in range, the work radius, the fields) is the texture
    /// rewritten and uploaded.
    /// </summary>
    internal static class SettlementAreaMap
    {
        /// <summary>Overlay key; unique to Innangard within the process (Jotunn's uniqueness rule).</summary>
        private const string OverlayName = "inn_work_areas";
        private const float RefreshInterval = 1f;

        private static bool _hooked;
        /// <summary>
        /// The last painting's signature. A revision counted up from 0 never equals int.MinValue,
        /// so the first Tick always paints.
        /// </summary>
        private static int _lastRevision = int.MinValue;
        private static int _lastCount = -1;
        private static int _lastFields = -1;
        private static float _lastRadii = -1f;
        private static Vector3 _lastHome;
        private static float _nextRefresh;
        private static Color32[] _pixels;
        /// <summary>
        /// -1 means unknown, 0 off and 1 on. -1 never equals wanted, so the next SyncVisibility
        /// always acts.
        /// </summary>
        private static int _applied = -1;
        /// <summary>
        /// Whether GetMapOverlay has been called since the last Invalidate. While this is false,
        /// closing the editor skips that call.
        /// </summary>
        private static bool _overlayMade;

        /// <summary>Once, when the mod builds its caches after the world has loaded (MinimapAwake).</summary>
        internal static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            // A fresh vanilla map makes the old overlay state and pixels meaningless. Invalidate
            // makes the next tick re-query and repaint.
            MinimapManager.OnVanillaMapAvailable += Invalidate;
        }

        /// <summary>
        /// Flip the overlay on or off as the editor opens and closes, without
        /// touching the texture -- a flag write, not a texture write. Switching it off
        /// also drops the working pixels; switching it back on forces a repaint on
        /// the next tick.
        /// </summary>
        private static void SyncVisibility()
        {
            int wanted = SettlementAreaMapEditor.Active ? 1 : 0;
            if (wanted == _applied) return;
            if (wanted == 0)
            {
                // Shed the working pixels too; they are re-allocated lazily.
                _pixels = null;
                // The overlay was never asked for, so there is nothing to switch off and no call
                // is made.
                if (!_overlayMade) { _applied = 0; return; }
            }
            MinimapManager.MapOverlay overlay = MinimapManager.Instance.GetMapOverlay(OverlayName);
            // Set before the null check, because the request has been made either way. A later
            // close still goes through the switch-off path.
            _overlayMade = true;
            if (overlay == null) return;  // Jotunn refused yet; retry next tick
            // Recorded only once the flag is really written. A null overlay leaves _applied
            // unequal to wanted, so the next tick retries.
            _applied = wanted;
            overlay.Enabled = wanted == 1;
            // Coming back on with stale pixels would show an outdated picture --
            // repaint once it is looked at again.
            if (wanted == 1) ForgetPainting();
        }

        /// <summary>
        /// Forget the change-detection and the on/off decision, so the next
        /// <see cref="Tick"/> repaints against fresh state and re-queries the
        /// overlay's state rather than trusting a memory from before.
        /// </summary>
        internal static void Invalidate()
        {
            _applied = -1;
            _overlayMade = false;
            _pixels = null;
            ForgetPainting();
        }

        /// <summary>
        /// Force a repaint on the next tick.
        /// </summary>
        private static void ForgetPainting()
        {
            _lastRevision = int.MinValue;
            _lastCount = -1;
            _lastRadii = -1f;
            _nextRefresh = 0f;
        }

        internal static void Tick()
        {
            if (Minimap.instance == null || MinimapManager.Instance == null) return;
            SyncVisibility();
            // Overlay hidden or the refresh interval not yet elapsed: nothing to paint.
            if (!SettlementAreaMapEditor.Active || Time.time < _nextRefresh) return;
            // ForgetPainting zeroes _nextRefresh, so a change just committed paints on the next
            // tick rather than after the interval.
            _nextRefresh = Time.time + RefreshInterval;

            Player player = Player.m_localPlayer;
            if (player == null) return;
            Frithstone frithstone = Frithstone.NearestTo(player.transform.position, 0L);
            if (frithstone == null || frithstone.LedgerZdo == null) return;

            // ApplySet bumps this on every accepted write, so a new value means the areas changed.
            int rev = frithstone.LedgerZdo.GetInt("inn_areas_rev", 0);
            Vector3 home = frithstone.transform.position;
            IReadOnlyList<SettlementArea> areas = SettlementAreas.All(frithstone);
            // Field discs ride the same texture: any change a field writes (position,
            // size) flips the signature below and repaints.
            List<FarmMarker> fields = FarmMarker.MarkersFor(home, frithstone.OwnerId);
            int fieldMark = FieldMark(fields);
            // This is a change mark, not the painted radius. Scaling the configured value by 1000
            // before adding the default radius lets a change in either input move it: a value of
            // 40 gives 40000 plus the default radius.
            float workRadius = InnConfig.WorkRadius.Value * 1000f + WorkArea.DefaultRadius;
            // Repaint only if something differs: the revision, the area count, the field mark, the
            // radius mark, or the home has moved a metre or more on the ground plane.
            if (rev == _lastRevision && _lastCount == areas.Count
                && _lastFields == fieldMark
                && Mathf.Approximately(workRadius, _lastRadii)
                && Utils.DistanceXZ(home, _lastHome) < 1f) return;

            _lastRevision = rev;
            _lastCount = areas.Count;
            _lastFields = fieldMark;
            _lastRadii = workRadius;
            _lastHome = home;
            Paint(frithstone, areas, fields);
        }

        /// <summary>A cheap change-detection mark for the field discs being painted.</summary>
        private static int FieldMark(List<FarmMarker> fields)
        {
            // Seeded with the count, so null entries, which are skipped below, still change the
            // mark.
            int mark = fields.Count;
            for (int i = 0; i < fields.Count; i++)
            {
                FarmMarker field = fields[i];
                if (field == null) continue;
                Vector3 at = field.Position;
                // Positions and radius are rounded to whole metres, so sub-metre drift does not
                // repaint, and height is ignored. unchecked lets the ×31 mix wrap instead of
                // throwing in a checked build. One field at x 10.4, z 20.6, radius 5 gives 1 → 41
                // → 1292 → 40057.
                mark = unchecked(mark * 31 + Mathf.RoundToInt(at.x));
                mark = unchecked(mark * 31 + Mathf.RoundToInt(at.z));
                mark = unchecked(mark * 31 + Mathf.RoundToInt(field.Radius));
            }
            return mark;
        }

        /// <summary>
        /// Rewrite the overlay texture from scratch -- the work radius first, then the
        /// areas, then the fields -- and upload it. Only called when something has changed.
        /// </summary>
        private static void Paint(Frithstone frithstone, IReadOnlyList<SettlementArea> areas,
                                  List<FarmMarker> fields)
        {
            MinimapManager.MapOverlay overlay = MinimapManager.Instance.GetMapOverlay(OverlayName);
            _overlayMade = true;
            if (overlay == null || overlay.OverlayTex == null) return;  // Jotunn refused yet; retry next tick
            // Point filtering keeps the thin rings sharp when the map scales the texture.
            overlay.OverlayTex.filterMode = FilterMode.Point;

            int size = overlay.TextureSize;
            int count = size * size;
            // A reused array must be cleared, because PaintArea writes only over equal-or-fainter
            // pixels. Leftovers from the last painting would otherwise win over the new fills.
            if (_pixels == null || _pixels.Length != count) _pixels = new Color32[count];
            else Array.Clear(_pixels, 0, count);

            Vector3 home = frithstone.transform.position;
            Color gold = new Color(1.0f, 0.82f, 0.35f, 1.0f);
            // The configured work radius, never drawn smaller than eight metres.
            float workRadius = Mathf.Max(8f, InnConfig.WorkRadius.Value);
            float coreRadius = WorkArea.DefaultRadius;
            // The core reach first, dimmer and unfilled -- only where it differs
            // visibly from the work radius.
            if (Mathf.Abs(coreRadius - workRadius) >= 4f)
                PaintArea(_pixels, size, home, coreRadius, new Color(gold.r, gold.g, gold.b, 0.4f), 0f);
            // Alpha sets the stacking, since a later disc replaces a pixel only at equal or higher
            // alpha. Rings are full alpha (the core ring 0.4). Fills are 0.08 here, 0.2 for work
            // areas, 0.26 for forbidden areas and 0.3 for fields. So no fill ever covers a ring,
            // and of two full rings the later one wins.
            PaintArea(_pixels, size, home, workRadius, gold, 0.08f);
            for (int i = 0; i < areas.Count; i++)
            {
                SettlementArea area = areas[i];
                Color color = AreaColour(area);
                PaintArea(_pixels, size, area.Center, area.Radius, color, area.Forbidden ? 0.26f : 0.2f);
            }
            // Field discs last: a disc sits over its own claim inside a work area.
            for (int i = 0; i < fields.Count; i++)
            {
                FarmMarker field = fields[i];
                if (field != null && field.IsValid)
                    PaintArea(_pixels, size, field.Position, field.Radius,
                              RoleColour(SettlerRole.Farmer), 0.3f);
            }

            // SetPixels32 needs exactly size × size entries, which the allocation above
            // guarantees. Apply uploads the texture, and that upload is what an unchanged tick
            // avoids.
            overlay.OverlayTex.SetPixels32(_pixels);
            overlay.OverlayTex.Apply();
            Diagnostics.Log(
                $"Innangard[map]: painted {areas.Count} work area(s) and {fields.Count} field(s) " +
                $"onto the world map (texture {size}px)");
        }

        /// <summary>
        /// A world-space radius's half-width in overlay-texture pixels. Reads the map's
        /// own conversion, so the circle is the same distance on the ground whichever
        /// way its texture happens to be wound.
        /// </summary>
        private static float PixelRadius(Vector3 center, float radius, int textureSize,
                                         out Vector2 pixelCenter)
        {
            pixelCenter = MinimapManager.Instance.WorldToOverlayCoords(center, textureSize);
            Vector2 edge = MinimapManager.Instance.WorldToOverlayCoords(
                center + new Vector3(radius, 0f, 0f), textureSize);
            // At least one pixel, so a disc smaller than a map pixel still shows.
            return Mathf.Max(1f, Vector2.Distance(pixelCenter, edge));
        }

        /// <summary>
        /// A disc: a faint fill across its whole area plus a crisp outline ring, written
        /// into the pixel array over anything no more opaque. The fill is faint enough
        /// that the outline carries the circle.
        /// </summary>
        private static void PaintArea(Color32[] pixels, int textureSize, Vector3 center,
                                      float radius, Color color, float fillAlpha)
        {
            float r = PixelRadius(center, radius, textureSize, out Vector2 pixelCenter);

            // The outline half-width is 6% of the radius, held between 0.7 and 1.6 px. r 10 gives
            // 0.7, r 20 gives 1.2 and r 50 gives 1.6.
            float ring = Mathf.Clamp(r * 0.06f, 0.7f, 1.6f);
            // The box is padded 2 px past the radius to cover the outline band outside the rim,
            // then clipped to the texture. A disc wholly off the texture gets an empty range and
            // writes nothing.
            int from = Mathf.Max(0, Mathf.FloorToInt(pixelCenter.x - r - 2f));
            int to = Mathf.Min(textureSize - 1, Mathf.CeilToInt(pixelCenter.x + r + 2f));
            int yFrom = Mathf.Max(0, Mathf.FloorToInt(pixelCenter.y - r - 2f));
            int yTo = Mathf.Min(textureSize - 1, Mathf.CeilToInt(pixelCenter.y + r + 2f));

            for (int y = yFrom; y <= yTo; y++)
            {
                for (int x = from; x <= to; x++)
                {
                    float dist = Mathf.Sqrt((x - pixelCenter.x) * (x - pixelCenter.x)
                                          + (y - pixelCenter.y) * (y - pixelCenter.y));
                    float fill = dist <= r ? 1f : 0f;
                    // Solid across the whole band, so the rim reads as a crisp circle.
                    float edge = Mathf.Abs(dist - r) <= ring ? 1f : 0f;
                    float opacity = Mathf.Max(fillAlpha * fill, color.a * edge);
                    // Pixels outside both the fill and the ring are left as they are.
                    if (opacity <= 0.01f) continue;
                    int index = y * textureSize + x;
                    byte a = (byte)Mathf.Clamp(Mathf.RoundToInt(opacity * 255f), 0, 255);
                    // Draw over anything fainter already there, never under it.
                    if (a >= pixels[index].a)
                        pixels[index] = new Color32(
                            (byte)Mathf.RoundToInt(Mathf.Clamp01(color.r) * 255f),
                            (byte)Mathf.RoundToInt(Mathf.Clamp01(color.g) * 255f),
                            (byte)Mathf.RoundToInt(Mathf.Clamp01(color.b) * 255f), a);
                }
            }
        }

        /// <summary>
        /// What a settlement's relationship to an area is, in colour: forbidden is
        /// red; a work area is its role's own colour, or gold for "any work".
        /// </summary>
        internal static Color AreaColour(SettlementArea area)
        {
            if (area.Forbidden) return new Color(0.95f, 0.30f, 0.24f, 1.0f);
            if (area.Role == -1) return new Color(0.98f, 0.84f, 0.40f, 1.0f);  // Any work
            return RoleColour((SettlerRole)area.Role);
        }

        /// <summary>
        /// One colour per role, so a player can match a drawn area to its trade.
        /// </summary>
        internal static Color RoleColour(SettlerRole role)
        {
            switch (role)
            {
                case SettlerRole.Lumberjack: return new Color(0.45f, 0.85f, 0.35f, 1.0f);
                case SettlerRole.Miner:      return new Color(0.60f, 0.72f, 0.95f, 1.0f);
                case SettlerRole.Forager:    return new Color(0.98f, 0.55f, 0.88f, 1.0f);
                case SettlerRole.Hunter:     return new Color(0.98f, 0.52f, 0.22f, 1.0f);
                case SettlerRole.Farmer:     return new Color(0.95f, 0.88f, 0.35f, 1.0f);
                case SettlerRole.Guard:      return new Color(0.98f, 0.32f, 0.30f, 1.0f);
                case SettlerRole.Cook:       return new Color(1.00f, 0.78f, 0.50f, 1.0f);
                case SettlerRole.Caretaker:  return new Color(0.42f, 0.88f, 0.88f, 1.0f);
                // Roles without a case here, Builder among them, share this colour.
                default:                     return new Color(0.85f, 0.82f, 0.70f, 1.0f);
            }
        }
    }

    /// <summary>
    /// The brush: with the editor begun and the world map open, hold Ctrl and
    /// left-click to place an area, or right-click one on the map to remove it.
    /// The Frithstone is re-found by its persistent id every frame.
    /// </summary>
    internal sealed class SettlementAreaMapEditor : MonoBehaviour
    {
        private const float BoxWidth = 420f;
        private const float SideMargin = 24f;
        private const float TopMargin = 72f;
        private const int TradesAcross = 3;
        private const float TradeWidth = 120f;
        private const float BoxHeight = 360f;

        /// <summary>
        /// Set in Awake; every static entry point checks it for null first.
        /// </summary>
        private static SettlementAreaMapEditor _instance;

        /// <summary>The role a placed area blocks; -1 for any work (blocks them all).</summary>
        internal static int BrushRole = -1;
        /// <summary>Radius of the next area placed, metres.</summary>
        internal static float BrushRadius = 60.0f;
        internal static bool BrushForbidden;

        private bool _active;
        /// <summary>
        /// Which ledger to edit while the menu is up -- the Frithstone's persistent
        /// id; the Frithstone itself is re-found by it each frame.
        /// </summary>
        private ZDOID _frithstoneId = ZDOID.None;

        private GameObject _box;
        private UnityEngine.UI.Button _allowed;
        private UnityEngine.UI.Button _forbidden;
        private readonly List<KeyValuePair<int, UnityEngine.UI.Button>> _roles =
            new List<KeyValuePair<int, UnityEngine.UI.Button>>();
        private UI.RowWidget _sizeRow;
        private UnityEngine.UI.Text _count;

        internal static bool Active =>
            _instance != null && _instance._active;

        internal static void Begin(Frithstone frithstone)
        {
            if (_instance == null || frithstone == null || Minimap.instance == null
                || Player.m_localPlayer == null) return;
            _instance._frithstoneId = frithstone.PersistentId;
            _instance._active = true;
            // Showing the settlement gets it on screen and centres it, which is
            // exactly what an editor wants; the no-map setting is lifted only for
            // that call.
            bool previous = Game.m_noMap;
            // finally restores the setting even if the call throws, so the no-map rule is never
            // left lifted.
            try
            {
                Game.m_noMap = false;
                Minimap.instance.ShowPointOnMap(frithstone.transform.position);
            }
            finally { Game.m_noMap = previous; }
        }

        /// <summary>Turn the brush off from the outside, e.g. when the station menu closes.</summary>
        internal static void End()
        {
            if (_instance != null) _instance._active = false;
        }

        private void Awake() => _instance = this;

        private Frithstone NearestFrithstone()
        {
            // Found by persistent id, not by distance. The result is null once that settlement is
            // no longer loaded, and Update then ends the editor.
            if (_frithstoneId == ZDOID.None) return null;
            IReadOnlyList<Frithstone> all = Frithstone.Instances;
            for (int i = 0; i < all.Count; i++)
            {
                Frithstone f = all[i];
                if (f != null && f.PersistentId == _frithstoneId) return f;  // the scene's copy
            }
            return null;
        }

        private void Update()
        {
            if (!_active) return;
            Minimap minimap = Minimap.instance;
            Frithstone frithstone = NearestFrithstone();
            // Closed: the map, or a destroyed or unloaded settlement's last stones.
            if (minimap == null || frithstone == null || minimap.m_mode != Minimap.MapMode.Large)
            { _active = false; return; }

            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            // Without Ctrl, clicks on the map do nothing here.
            if (!ctrl) return;
            bool place = Input.GetMouseButtonDown(0);
            bool erase = Input.GetMouseButtonDown(1);
            if (!place && !erase) return;

            Vector3 world = minimap.ScreenToWorldPoint(Input.mousePosition);
            // A copy, because All returns the parse cache's own list, which must not be edited.
            List<SettlementArea> areas = new List<SettlementArea>(SettlementAreas.All(frithstone));
            if (erase)
            {
                // Walked from the end, so where areas overlap, the last-placed one, painted on
                // top, is removed first. Each click removes at most one area.
                for (int i = areas.Count - 1; i >= 0; i--)
                {
                    if (Utils.DistanceXZ(areas[i].Center, world) > areas[i].Radius) continue;
                    areas.RemoveAt(i);
                    Commit(frithstone, areas, "removed an area");
                    return;
                }
                return;  // nothing where the right-click landed
            }
            // Checked here so the player gets a message; Serialize would drop areas past MaxAreas
            // without one.
            if (areas.Count >= SettlementAreas.MaxAreas)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize("$inn_area_full"));
                return;
            }
            areas.Add(new SettlementArea(BrushForbidden, BrushRole, world, BrushRadius));
            Commit(frithstone, areas, "placed an area");
        }

        private void Commit(Frithstone frithstone, List<SettlementArea> areas, string what)
        {
            SettlementAreas.RequestSet(frithstone, areas);
            // The ledger write reaches the map overlay through its revision; reset the
            // throttle so the change shows quickly.
            SettlementAreaMap.Invalidate();
            Diagnostics.Log("Innangard[map]: " + what + " from the world map");
        }

        // -------- the brush menu, pinned to the map's top-right corner --------

        private bool BuildBox()
        {
            if (_box != null) return true;
            // Jotunn's front GUI layer, so the box draws above the large map.
            Transform panel = GUIManager.CustomGUIFront != null ? GUIManager.CustomGUIFront.transform : null;
            // Returns false until Jotunn's GUI exists; LateUpdate retries every frame.
            if (panel == null || GUIManager.Instance == null) return false;
            // Anchored at the top-right corner, inset by the side and top margins.
            _box = GUIManager.Instance.CreateWoodpanel(panel, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-(BoxWidth / 2f + SideMargin), -(BoxHeight / 2f + TopMargin)),
                BoxWidth, BoxHeight, true);
            if (_box == null) return false;
            _box.name = "inn_area_map_editor";
            RectTransform column = Column(_box.transform);
            UI.InnangardGui.Write(column, Localization.instance.Localize("$inn_area_editor_title"), 18,
                GUIManager.Instance.ValheimOrange, TextAnchor.UpperLeft);
            UI.InnangardGui.Note(column, Localization.instance.Localize("$inn_area_map_help"));
            // Shared with the brush: switching role or kind here is what the next
            // area is -- no separate "on the map" setting to keep in step with this one.
            UI.RowWidget kind = UI.InnangardGui.Row(column, string.Empty, 34f);
            _allowed = kind.Button("$inn_area_kind_work", 160f, () => BrushForbidden = false);
            _forbidden = kind.Button("$inn_area_kind_forbidden", 160f, () => BrushForbidden = true);
            _sizeRow = UI.InnangardGui.Row(column, string.Empty, 34f);
            // Steps of 10 m, clamped to the same 5–200 m range that SettlementAreas stores.
            _sizeRow.Button("-", 34f, () => BrushRadius = Mathf.Clamp(BrushRadius - 10.0f, 5f, 200f));
            _sizeRow.Button("+", 34f, () => BrushRadius = Mathf.Clamp(BrushRadius + 10.0f, 5f, 200f));
            // Built once: the labels are fixed, and the chosen one is marked each frame.
            RectTransform grid = UI.InnangardGui.Grid(column, TradesAcross, TradeWidth, 30f);
            // -1 is "any work", which AreaColour paints gold.
            AddRole(grid, -1, "$inn_area_role_all");
            AddRole(grid, (int)SettlerRole.Lumberjack, "$inn_trade_lumberjack");
            AddRole(grid, (int)SettlerRole.Miner, "$inn_trade_miner");
            AddRole(grid, (int)SettlerRole.Forager, "$inn_trade_forager");
            AddRole(grid, (int)SettlerRole.Hunter, "$inn_trade_hunter");
            AddRole(grid, (int)SettlerRole.Builder, "$inn_role_builder");
            AddRole(grid, (int)SettlerRole.Farmer, "$inn_trade_farmer");
            UI.RowWidget bottom = UI.InnangardGui.Row(column, string.Empty, 34f);
            _count = bottom.Value(160f, 16, TextAnchor.MiddleRight);
            // This only hides the brush; areas already placed stay committed.
            bottom.Button("$inn_area_map_done", 100f, () => _active = false);
            return true;
        }

        /// <summary>
        /// A full-panel column with 18px margins.
        /// </summary>
        private static RectTransform Column(Transform panel)
        {
            GameObject go = new GameObject("inn_area_map_column", typeof(RectTransform));
            // Layer 5 is Unity's built-in UI layer.
            go.layer = 5;
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(panel, false);
            rect.localScale = Vector3.one;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(18f, 18f);
            rect.offsetMax = new Vector2(-18f, -18f);
            UnityEngine.UI.VerticalLayoutGroup group = go.AddComponent<UnityEngine.UI.VerticalLayoutGroup>();
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandHeight = false;
            group.spacing = 4f;
            return rect;
        }

        private void AddRole(RectTransform grid, int role, string labelKey)
        {
            // role is this call's own parameter, so each button's lambda keeps its own value.
            _roles.Add(new KeyValuePair<int, UnityEngine.UI.Button>(role, UI.InnangardGui.Press(
                grid, Localization.instance.Localize(labelKey), TradeWidth, 30f,
                () => BrushRole = role)));
        }

        private void RefreshBox(Frithstone frithstone)
        {
            UI.InnangardGui.Chosen(_allowed, !BrushForbidden);
            UI.InnangardGui.Chosen(_forbidden, BrushForbidden);
            for (int i = 0; i < _roles.Count; i++)
                UI.InnangardGui.Chosen(_roles[i].Value, _roles[i].Key == BrushRole);
            _sizeRow.Say(string.Format(Localization.instance.Localize("$inn_area_radius"),
                Mathf.RoundToInt(BrushRadius)));
            _count.text = string.Format(Localization.instance.Localize("$inn_area_count"),
                SettlementAreas.All(frithstone).Count, SettlementAreas.MaxAreas);
        }

        /// <summary>
        /// Runs after Update, so the box reflects an editor that Update may have just ended this
        /// frame.
        /// </summary>
        private void LateUpdate()
        {
            Minimap minimap = Minimap.instance;
            Frithstone frithstone = _active && minimap != null && minimap.m_mode == Minimap.MapMode.Large
                ? NearestFrithstone() : null;
            // BuildBox runs only when the box would show, so nothing is created before the editor
            // is first used.
            bool visible = frithstone != null && BuildBox();
            if (_box != null && _box.activeSelf != visible) _box.SetActive(visible);
            if (visible) RefreshBox(frithstone);
        }
    }
}
