using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    /// <summary>Which residents are marked on the map (Map.ResidentPins).</summary>
    internal enum ResidentPinMode
    {
        FollowersOnly,
        All,
        None
    }

    /// <summary>
    /// Pins on the game's map: every named settlement whose pin is on (Trade.ShowSettlementPins),
    /// loaded or not, and the residents Map.ResidentPins asks for. The pins are never saved:
    /// they are rebuilt from what exists, so nothing is left behind to tidy up.
    /// </summary>
    internal sealed class MapPins : MonoBehaviour
    {
        /// <summary>Seconds between two refreshes: residents walk, so they are moved often.</summary>
        private const float Every = 1f;

        private readonly Dictionary<ZDOID, Minimap.PinData> _settlements = new Dictionary<ZDOID, Minimap.PinData>();
        private readonly Dictionary<SettlerController, Minimap.PinData> _residents = new Dictionary<SettlerController, Minimap.PinData>();
        private float _next;

        private void Update()
        {
            if (Headless.NoScreen || Time.time < _next) return;
            _next = Time.time + Every;
            Minimap map = Minimap.instance;
            if (map == null)
            {
                // A new map comes with a new world; the old pins went with the old one.
                _settlements.Clear();
                _residents.Clear();
                return;
            }
            PinSettlements(map);
            PinResidents(map);
        }

        private void PinSettlements(Minimap map)
        {
            var seen = new HashSet<ZDOID>();
            if (InnConfig.ShowSettlementPins != null && InnConfig.ShowSettlementPins.Value)
            {
                foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
                {
                    if (record == null || !record.Pinned || string.IsNullOrEmpty(record.Name)) continue;
                    seen.Add(record.Id);
                    Place(map, _settlements, record.Id, record.Position, record.Name, Minimap.PinType.Icon3);
                }
            }
            Drop(map, _settlements, seen);
        }

        private void PinResidents(Minimap map)
        {
            var seen = new HashSet<SettlerController>();
            ResidentPinMode mode = InnConfig.ResidentPins != null ? InnConfig.ResidentPins.Value : ResidentPinMode.FollowersOnly;
            Player me = Player.m_localPlayer;
            if (mode != ResidentPinMode.None && me != null)
            {
                long myId = me.GetPlayerID();
                foreach (SettlerController resident in SettlerController.Instances)
                {
                    if (resident == null || !resident.IsValidSettler) continue;
                    // Followers only: the ones following this player, walking or told to wait.
                    if (mode == ResidentPinMode.FollowersOnly
                        && (resident.Role != SettlerRole.Follower || resident.Follower.FollowerTargetId != myId)) continue;
                    seen.Add(resident);
                    Place(map, _residents, resident, resident.transform.position, resident.DisplayName, Minimap.PinType.Icon2);
                }
            }
            Drop(map, _residents, seen);
        }

        private static void Place<T>(Minimap map, Dictionary<T, Minimap.PinData> pins, T key, Vector3 at, string name,
            Minimap.PinType type)
        {
            if (pins.TryGetValue(key, out Minimap.PinData pin) && map.m_pins.Contains(pin))
            {
                pin.m_pos = at;
                pin.m_name = name;
                return;
            }
            pins[key] = map.AddPin(at, type, name, false, false);
        }

        private static void Drop<T>(Minimap map, Dictionary<T, Minimap.PinData> pins, HashSet<T> kept)
        {
            var gone = new List<T>();
            foreach (KeyValuePair<T, Minimap.PinData> entry in pins)
                if (!kept.Contains(entry.Key)) gone.Add(entry.Key);
            foreach (T key in gone)
            {
                map.RemovePin(pins[key]);
                pins.Remove(key);
            }
        }
    }
}
