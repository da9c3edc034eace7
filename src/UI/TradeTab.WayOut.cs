/*
 * Lets a manager mark a way-out point for a stone by walking to it. SetWayOut checks the right,
 * arms the stone in a static field and closes the panel; each call to TickWayOut then prompts and
 * waits for the Use button, and writes the player's position to the stone's ZDO once they press it
 * close enough. CancelWayOut drops the arming with a message, and ClearWayOut writes Vector3.zero
 * under the same key from the panel.
 */
using Innangard.Trade;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    internal sealed partial class TradeTab
    {
        private const float WayWidth = 190f;
        private const float WayClearWidth = 100f;
        /// <summary>
        /// The player must be within 150 units of the stone, measured flat, to set the point.
        /// </summary>
        private const float WayReach = 150f;

        /// <summary>
        /// The armed stone; static, so the arming outlives the panel that set it.
        /// </summary>
        private static Frithstone _armedWayStone;
        /// <summary>
        /// Unscaled time of the next reminder; 0 makes the first tick show it at once.
        /// </summary>
        private static float _nextWayPrompt;

        /// <summary>
        /// True while a way-out point is waiting to be set.
        /// </summary>
        internal static bool WayOutArmed => _armedWayStone != null;

        /// <summary>
        /// Cancelling with nothing armed does nothing and shows no message.
        /// </summary>
        internal static void CancelWayOut()
        {
            if (_armedWayStone == null)
            {
                return;
            }
            _armedWayStone = null;
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                Localization.instance.Localize("$inn_trade_way_cancelled"), 0, null, false, true);
        }

        /// <summary>Arms marking the way out: the panel closes and the player's next use,
        /// near the stone, sets the point.</summary>
        private static void SetWayOut()
        {
            Frithstone stone = InnangardGui.OpenFor;
            Player player = Player.m_localPlayer;
            ZDO zdo = Zdo(stone);
            if (stone == null || player == null || zdo == null)
            {
                return;
            }
            if (!RouteAccess.CanManage(player.GetPlayerID(), stone.PersistentId))
            {
                Say(Localization.instance.Localize("$inn_trade_route_not_yours"), true);
                return;
            }
            // Arming replaces any stone armed before, and the reminder is due at once.
            _armedWayStone = stone;
            _nextWayPrompt = 0f;
            InnangardGui.CloseIfOpen();
        }

        /// <summary>
        /// Returns at once when nothing is armed; otherwise reminds the player and watches for the
        /// Use button.
        /// </summary>
        internal static void TickWayOut()
        {
            if (_armedWayStone == null)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            ZDO zdo = Zdo(_armedWayStone);
            if (player == null || zdo == null)
            {
                _armedWayStone = null; // the stone or the player is gone; the arming ends with it
                return;
            }

            // Nothing is asked while a panel, the chat, a text box, the inventory, the map or
            // the menu is up.
            if (InnangardGui.OpenFor != null
                || (Chat.instance != null && Chat.instance.HasFocus())
                || (TextInput.instance != null && TextInput.instance.m_panel != null && TextInput.instance.m_panel.activeSelf)
                || InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible())
            {
                return;
            }
            // The reminder repeats every 2.5 seconds of unscaled time, so it keeps its pace
            // whatever the game's time scale.
            if (Time.unscaledTime >= _nextWayPrompt)
            {
                _nextWayPrompt = Time.unscaledTime + 2.5f;
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    Localization.instance.Localize("$inn_trade_way_armed"), 0, null, false, true);
            }
            // Only the frame the Use button goes down sets the point.
            if (!ZInput.GetButtonDown("Use"))
            {
                return;
            }

            Vector3 mine = player.transform.position;
            float metres = Utils.DistanceXZ(mine, _armedWayStone.transform.position);
            // Too far away leaves the arming in place, so the player can walk closer and press
            // again.
            if (metres > WayReach)
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    string.Format(Localization.instance.Localize("$inn_trade_way_far"), Mathf.RoundToInt(WayReach)),
                    0, null, false, true);
                return;
            }
            // The point stored is where the player stands, not the stone; the arming ends only
            // after the write.
            ZdoWrites.Set(zdo, "inn_way_out", mine, player.GetPlayerID());
            _armedWayStone = null;
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                string.Format(Localization.instance.Localize("$inn_trade_way_done"), Mathf.RoundToInt(metres)),
                0, null, false, true);
        }

        /// <summary>
        /// Resets the way out from the panel; with nothing set, no stone or no player it returns
        /// without a message. The reset writes Vector3.zero under the same key.
        /// </summary>
        private static void ClearWayOut()
        {
            Frithstone stone = InnangardGui.OpenFor;
            Player player = Player.m_localPlayer;
            ZDO zdo = Zdo(stone);
            if (stone == null || player == null || zdo == null || !Trade.SettlementPicture.ReadWayOut(zdo).HasValue)
            {
                return;
            }
            if (!RouteAccess.CanManage(player.GetPlayerID(), stone.PersistentId))
            {
                Say(Localization.instance.Localize("$inn_trade_route_not_yours"), true);
                return;
            }
            ZdoWrites.Set(zdo, "inn_way_out", Vector3.zero, player.GetPlayerID());
            Say(Localization.instance.Localize("$inn_trade_way_cleared"));
        }
    }
}
