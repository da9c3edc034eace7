using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// The road can be made to bend: while looking at the large map, <b>ctrl+click</b>
    /// puts a point on the route and <b>ctrl+right‑click</b> takes one off. Every change
    /// resurveys the road through the points.
    ///
    /// The vias are saved on this settlement's own stone and never anywhere else,
    /// one chapter per destination.
    ///
    /// Closing the map leaves the picking and returns to the settlement's trade tab.
    /// </summary>
    internal sealed class RouteVias : MonoBehaviour
    {
        /// <summary>
        /// How many points one road may carry.
        /// </summary>
        internal const int Most = 8;
        private static RouteVias _instance;
        private static ZDOID _stone = ZDOID.None;
        private static string _target = string.Empty;
        private static bool _sawMapOpen;

        /// <summary>
        /// Writes the correction joined as `target=x,z;x,z|target=...`.
        /// </summary>
        private static readonly char[] Between = new char[] { '|' };

        /// <summary>What this is writing for, so another destination's edit in the window
        /// does not draw a pin it has no company for.</summary>
        private static string _pendingFor = string.Empty;

        /// <summary>
        /// What the last click wrote, read back until the write has come around the wire
        /// — the draw looked up at once, so a fresh point got no pin.
        /// </summary>
        private static List<Vector3> _pending;

        private static float _pendingUntil;

        private const float PendingSeconds = 4f;

        /// <summary>How close a right click must be to a point to take it off.</summary>
        private const float Pick = 40f;

        /// <summary>
        /// An empty destination code never counts as armed, even if it was armed that way.
        /// </summary>
        internal static bool IsArmed(ZDOID stone, string targetCode) =>
            _instance != null && _stone != ZDOID.None && _stone == stone && _target == targetCode && targetCode.Length > 0;

        internal static void Arm(ZDOID stone, string targetCode)
        {
            _stone = stone;
            // A null code is stored as empty, so the comparisons in IsArmed and Now never meet a
            // null.
            _target = targetCode ?? string.Empty;
            // This is reset on every arm, so closing the map only disarms after the map has been
            // seen open since this arm. Without it, arming before the map opens would disarm on
            // the next frame.
            _sawMapOpen = false;
        }

        /// <summary>
        /// Opens the map at the given position, even in a world where the map is off.
        /// </summary>
        internal static void OpenMapAt(Vector3 at)
        {
            if (Minimap.instance == null) return;
            // The restore sits in finally, so a world with the map off gets it back off even if
            // ShowPointOnMap throws.
            bool wasNoMap = Game.m_noMap;
            try
            {
                Game.m_noMap = false;
                Minimap.instance.ShowPointOnMap(at);
            }
            finally
            {
                Game.m_noMap = wasNoMap;
            }
        }

        internal static void Disarm()
        {
            _stone = ZDOID.None;
            _target = string.Empty;
        }

        internal static List<Vector3> Read(ZDO stone, string targetCode)
        {
            List<Vector3> points = new List<Vector3>();
            if (stone == null || !stone.IsValid() || string.IsNullOrEmpty(targetCode)) return points;
            // A destination split over several chapters is read as one list, still capped at Most
            // in total.
            foreach (string chapter in stone.GetString("inn_route_vias", string.Empty).Split(Between, System.StringSplitOptions.RemoveEmptyEntries))
            {
                int equal = chapter.IndexOf('=');
                // A chapter with no '=' or with an empty name is skipped.
                if (equal <= 0 || chapter.Substring(0, equal) != targetCode) continue;
                foreach (string pair in chapter.Substring(equal + 1).Split(';'))
                {
                    string[] xy = pair.Split(',');
                    // Malformed pairs are dropped one by one, and the rest of the chapter still
                    // counts. Parsing is invariant, to match how Replace writes.
                    if (xy.Length != 2 ||
                        !float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                        !float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z) ||
                        points.Count >= Most) continue;
                    // Height is not stored, so y is always 0.
                    points.Add(new Vector3(x, 0f, z));
                }
            }
            return points;
        }

        /// <summary>The chapter text with one destination's points swapped — every
        /// other destination's chapter left as it was found, in its own order.</summary>
        internal static string Replace(ZDO stone, string targetCode, List<Vector3> points)
        {
            StringBuilder text = new StringBuilder();
            foreach (string chapter in stone.GetString("inn_route_vias", string.Empty).Split(Between, System.StringSplitOptions.RemoveEmptyEntries))
            {
                int equal = chapter.IndexOf('=');
                // This drops the old chapter for this destination and any unnamed chapter. The new
                // one is appended at the end, e.g. replacing a in "a=1,2|b=3,4" with (5,6) gives
                // "b=3,4|a=5,6".
                if (equal <= 0 || chapter.Substring(0, equal) == targetCode) continue;
                text.Append(text.Length > 0 ? "|" : string.Empty).Append(chapter);
            }
            // An empty list removes the destination's chapter entirely.
            if (points.Count > 0)
            {
                text.Append(text.Length > 0 ? "|" : string.Empty).Append(targetCode).Append('=');
                for (int i = 0; i < points.Count; i++)
                {
                    // Coordinates keep one decimal at most, e.g. 123.46 is written "123.5".
                    text.Append(i > 0 ? ";" : string.Empty)
                        .Append(points[i].x.ToString("0.#", CultureInfo.InvariantCulture)).Append(',')
                        .Append(points[i].z.ToString("0.#", CultureInfo.InvariantCulture));
                }
            }
            return text.ToString();
        }

        internal static List<Vector3> Now(ZDO stone, string targetCode)
        {
            List<Vector3> read = Read(stone, targetCode);
            // The lookahead applies only to the destination it was written for, and only within
            // PendingSeconds of unscaled time, so pausing does not stretch it.
            if (_pending == null || _pendingFor != targetCode || Time.unscaledTime > _pendingUntil) return read;
            // The write has come through and read back as asked: let go of the
            // lookahead rather than holding the broadcast's own late copy.
            if (Replace(stone, targetCode, read) == Replace(stone, targetCode, _pending))
            {
                _pending = null;
                return read;
            }
            // A copy, so callers may add and remove without touching the lookahead.
            return new List<Vector3>(_pending);
        }

        internal static void Save(ZDO stone, string targetCode, List<Vector3> points, long requester)
        {
            // The lookahead is set before the write, so a Now in the same frame already sees the
            // new points.
            _pending = new List<Vector3>(points);
            _pendingFor = targetCode;
            _pendingUntil = Time.unscaledTime + PendingSeconds;
            ZdoWrites.Set(stone, "inn_route_vias", Replace(stone, targetCode, points), requester);
        }

        private void Awake()
        {
            _instance = this;
        }

        private static bool Picking(out ZDO stone)
        {
            stone = null;
            if (_instance == null || _stone == ZDOID.None || Minimap.instance == null || Minimap.instance.m_mode != Minimap.MapMode.Large || ZDOMan.instance == null) return false;
            stone = ZDOMan.instance.GetZDO(_stone);
            return stone != null && stone.IsValid();
        }

        /// <summary>The pins currently standing on the map, and what they stand for — the
        /// points move and are removed rarely, the map is redrawn constantly.</summary>
        private readonly List<Minimap.PinData> _pins = new List<Minimap.PinData>();
        private string _shownFor;

        /// <summary>
        /// A resurvey is due once the one in flight has gone through — it is a
        /// coroutine and two would interleave.
        /// </summary>
        private static bool _resurveyWaiting;

        private void SyncPins(ZDO stone)
        {
            // The target is part of the key, so switching destination redraws even when both
            // chapters are identical.
            string state = stone != null ? Replace(stone, _target, Now(stone, _target)) + "#" + _target : null;
            if (state == _shownFor) return;
            _shownFor = state;
            // Pins are rebuilt only when that text changes, not every frame.
            foreach (Minimap.PinData pin in _pins) Minimap.instance.RemovePin(pin);
            _pins.Clear();
            if (stone == null) return;
            List<Vector3> points = Now(stone, _target);
            for (int i = 0; i < points.Count; i++)
            {
                // Labels count from 1.
                _pins.Add(Minimap.instance.AddPin(points[i], Minimap.PinType.Icon2, (i + 1).ToString(), false, false));
            }
        }

        private void Update()
        {
            if (Headless.NoScreen || Minimap.instance == null) return;
            bool picking = Picking(out ZDO stone);
            // Picking can also fail on a missing stone while the map is still large. The mode
            // check stops that from counting as closing the map.
            if (picking) _sawMapOpen = true;
            else if (_sawMapOpen && _stone != ZDOID.None && Minimap.instance.m_mode != Minimap.MapMode.Large)
            {
                // Closing the map is how you leave this too, back to the settlement's
                // trade tab.
                ZDOID left = _stone;
                // _stone is copied first, because Disarm clears it.
                Disarm();
                ReturnToPanel(left);
            }
            // A queued resurvey uses the points as they are now, not as they were when it was
            // queued, and only while still armed.
            if (_resurveyWaiting && !RouteSurveyor.Working && _stone != ZDOID.None && ZDOMan.instance != null)
            {
                ZDO waiting = ZDOMan.instance.GetZDO(_stone);
                if (waiting != null && waiting.IsValid()) Resurvey(Now(waiting, _target));
            }
            // Passing null when not picking removes every pin.
            SyncPins(picking ? stone : null);
            // Clicks belong to the area editor while it is active.
            if (!picking || SettlementAreaMapEditor.Active || Player.m_localPlayer == null) return;
            // The switch for bending is ctrl held over the open map: ctrl+click places,
            // ctrl+right‑click removes.
            bool bend = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool place = bend && Input.GetMouseButtonDown(0);
            bool take = bend && Input.GetMouseButtonDown(1);
            if (!place && !take) return;
            Vector3 at = Minimap.instance.ScreenToWorldPoint(Input.mousePosition);
            long requester = Player.m_localPlayer.GetPlayerID();
            List<Vector3> vias = Now(stone, _target);
            if (take)
            {
                int nearest = -1;
                // Only points within Pick are candidates. Among equally near points the later one
                // wins.
                float within = Pick;
                for (int i = 0; i < vias.Count; i++)
                {
                    float away = Utils.DistanceXZ(vias[i], at);
                    if (away > within) continue;
                    within = away;
                    nearest = i;
                }
                if (nearest >= 0)
                {
                    vias.RemoveAt(nearest);
                    Save(stone, _target, vias, requester);
                    Resurvey(vias);
                }
                return;
            }
            // The limit is checked before adding, so a road never carries more than Most points.
            if (vias.Count >= Most)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, string.Format(Localization.instance.Localize("$inn_via_full"), Most));
                return;
            }
            // A point on water is refused here, by a cheap height query.
            if (WorldGenerator.instance != null && WorldGenerator.instance.GetHeight(at.x, at.z) < 30.5f)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$inn_via_water"));
                return;
            }
            // Flattened to y 0, like Read.
            vias.Add(new Vector3(at.x, 0f, at.z));
            Save(stone, _target, vias, requester);
            Diagnostics.Log($"Innangard[route]: via point {vias.Count} set at {at.x:0}, {at.z:0} for {_target}");
            Resurvey(vias);
        }

        private static void ReturnToPanel(ZDOID stoneId)
        {
            foreach (Frithstone stone in Frithstone.Instances)
            {
                if (stone != null && stone.PersistentId == stoneId)
                {
                    Innangard.UI.InnangardGui.ShowTab<Innangard.UI.TradeTab>(stone);
                    return;
                }
            }
        }

        private static void Resurvey(List<Vector3> vias)
        {
            Frithstone mine = null;
            // A resurvey needs this settlement's stone loaded and the destination registered.
            // Otherwise nothing happens and nothing is queued.
            foreach (Frithstone stone in Frithstone.Instances) if (stone != null && stone.PersistentId == _stone) { mine = stone; break; }
            FrithstoneRegistry.Record theirs = null;
            foreach (FrithstoneRegistry.Record s in FrithstoneRegistry.All()) if (s != null && s.SettlementCode == _target) { theirs = s; break; }
            if (mine == null || theirs == null) return;
            // A busy surveyor only marks the flag, and Update retries once it is free.
            if (RouteSurveyor.Working) { _resurveyWaiting = true; return; }
            _resurveyWaiting = false;
            // Captured now: the survey is a coroutine and finishes later.
            ZDOID from = mine.PersistentId;
            ZDOID to = theirs.Id;
            Vector3 there = mine.transform.position;
            Vector3 onward = theirs.Position;
            string name = theirs.Name;
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, string.Format(Localization.instance.Localize("$inn_trade_route_working"), name));
            // A failed survey leaves the saved points in place but the road unchanged.
            RouteSurveyor.Begin(mine, there, onward, SettlementName.Of(mine), name, survey =>
            {
                if (survey.Result != RouteSurveyor.Verdict.Ok)
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$inn_via_no_way"));
                    return;
                }
                TradeRoute.Record route = TradeRoute.Between(from, to);
                // An existing road is relined; otherwise a new one is laid. The overlay is
                // forgotten only when that succeeds.
                if (!(route != null
                    ? TradeRoute.Reline(route, survey.Points, survey.Length, survey.Segments)
                    : TradeRoute.Lay(from, to, there, onward, there, survey.Points, survey.Length, survey.Segments))) return;
                // Whatever was drawn belonged to the old line, and the viewer caching the
                // last drawing would keep it until somebody moved.
                RouteMapOverlay.Forget();
            }, vias);
        }

        /// <summary>
        /// Called from the map‑click patches: while picking on the large map, a double
        /// click is always ours, a left or right click only with ctrl held (the placing
        /// and removing happen in <see cref="Update"/>).
        /// </summary>
        internal static bool Swallow(bool needsCtrl)
        {
            // Outside picking, every map click goes through untouched.
            if (!Picking(out _)) return false;
            return !needsCtrl || Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        }
    }

    /// <summary>`Minimap.OnMapDblClick` stole our corner‑click.</summary>
    [HarmonyPatch(typeof(Minimap), "OnMapDblClick")]
    internal static class RouteViasDoubleClickPatch
    {
        /// <summary>
        /// A Harmony prefix returning false skips the game's own handler.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix() => !RouteVias.Swallow(false);
    }

    /// <summary>
    /// `Minimap.OnMapLeftClick` — without this one a ctrl+click still did what a map
    /// click does while adding the point.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
    internal static class RouteViasLeftClickPatch
    {
        [HarmonyPrefix]
        private static bool Prefix() => !RouteVias.Swallow(true);
    }

    /// <summary>
    /// `Minimap.OnMapRightClick` — a ctrl+right‑click takes a point off and nothing else.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "OnMapRightClick")]
    internal static class RouteViasRightClickPatch
    {
        [HarmonyPrefix]
        private static bool Prefix() => !RouteVias.Swallow(true);
    }
}
