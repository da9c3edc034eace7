using System.Collections.Generic;
using Innangard.Jobs;
using Innangard.Trade;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// What the settlement holds, counted live from its stockpile chests.
    ///
    /// The chest list belongs to the Frithstone claim the local player stands in, and is refreshed at most
    /// every half second unless the player has moved. Inventories are tallied separately behind a cheap
    /// sampling key, because they change more often than the chests themselves.
    /// </summary>
    internal static class SettlementSupply
    {
        private const float RefreshEvery = 0.5f;
        private const float ClaimRange = 18f;

        private static readonly List<Container> Chests = new List<Container>();

        private static int _generation;
        private static float _refreshedAt = float.NegativeInfinity;
        /// <summary>
        /// Starts far from any real position so the first call always refreshes.
        /// </summary>
        private static Vector3 _refreshedFor = new Vector3(float.MaxValue, 0f, 0f);

        internal static bool Enabled
        {
            // A missing config entry counts as enabled.
            get { return InnConfig.CraftFromSettlementChests == null || InnConfig.CraftFromSettlementChests.Value; }
        }

        /// <summary>Every stockpile chest that holds local-player supplies for crafting and building.</summary>
        internal static List<Container> ForLocalPlayer()
        {
            Player player = Player.m_localPlayer;
            if (!Enabled || player == null)
            {
                // The shared list is cleared rather than replaced, so callers holding it see it
                // empty.
                Chests.Clear();
                return Chests;
            }

            Vector3 point = player.transform.position;
            // Reused only when both under half a second old and the player moved less than 2
            // units.
            if (Time.time - _refreshedAt < RefreshEvery && Vector3.Distance(point, _refreshedFor) < 2f)
                return Chests;

            _refreshedAt = Time.time;
            _refreshedFor = point;
            // Bumping the generation makes the next tally recount even if weight and slot totals
            // happen to match.
            _generation++;
            Chests.Clear();

            Frithstone stone = StandingIn(point);
            if (stone != null) Chests.AddRange(ChestsOf(stone, player.GetPlayerID()));
            return Chests;
        }

        /// <summary>
        /// The stationary player chests inside a Frithstone's claim that the player may open, leaving out
        /// trade chests and chests a settler job is using.
        /// </summary>
        internal static List<Container> ChestsOf(Frithstone stone, long playerId)
        {
            List<Container> chests = new List<Container>();
            if (stone == null) return chests;
            foreach (Container container in SceneObjectCache.Get<Container>(RefreshEvery))
            {
                if (container == null || !ChestSortRules.IsStationaryPlayerChest(container)) continue;
                if (TradeChest.Is(container)) continue;
                if (!stone.CoversPoint(container.transform.position, ClaimRange)) continue;

                // A player id of 0 skips both access checks.
                if (playerId != 0 &&
                    (!container.CheckAccess(playerId) ||
                     !PrivateArea.CheckAccess(container.transform.position, 0f, false, false))) continue;
                if (SettlementStorage.InUse(container)) continue;
                chests.Add(container);
            }
            return chests;
        }

        private static Frithstone StandingIn(Vector3 point)
        {
            Frithstone best = null;
            float bestDistance = float.MaxValue;
            foreach (Frithstone stone in Frithstone.Instances)
            {
                if (stone == null || !stone.HasLedgerView) continue;
                float distance = Utils.DistanceXZ(point, stone.transform.position);
                // Checked before CoversPoint so farther stones skip the claim test; ties keep the
                // first stone found.
                if (distance >= bestDistance) continue;
                if (!stone.CoversPoint(point, ClaimRange)) continue;
                bestDistance = distance;
                best = stone;
            }
            return best;
        }

        private static readonly Dictionary<string, int> Held = new Dictionary<string, int>(System.StringComparer.Ordinal);
        // Only items made at or above the current world level.
        private static readonly Dictionary<string, int> HeldAtWorldLevel = new Dictionary<string, int>(System.StringComparer.Ordinal);
        // Counts by shared name and exact quality.
        private static readonly Dictionary<(string name, int quality), int> HeldByQuality =
            new Dictionary<(string name, int quality), int>();
        private static readonly Dictionary<(string name, int quality), int> HeldByQualityAtWorldLevel =
            new Dictionary<(string name, int quality), int>();
        private static int _talliedGeneration = -1;
        private static int _talliedWorldLevel = int.MinValue;
        private static float _talliedWeight = float.NaN;
        private static int _talliedSlots = -1;

        /// <summary>
        /// How much of a shared item name the settlement holds.
        ///
        /// A <paramref name="quality"/> of zero or more counts only items of exactly that quality;
        /// <paramref name="matchWorldLevel"/> counts only items made at or above the current world level.
        /// </summary>
        internal static int Count(string sharedName, int quality, bool matchWorldLevel)
        {
            _questions++;
            Tally();

            if (quality >= 0)
            {
                _gradedQuestions++;
                int graded;
                return (matchWorldLevel ? HeldByQualityAtWorldLevel : HeldByQuality)
                    .TryGetValue((sharedName, quality), out graded) ? graded : 0;
            }

            int held;
            return (matchWorldLevel ? HeldAtWorldLevel : Held).TryGetValue(sharedName, out held) ? held : 0;
        }

        /// <summary>
        /// Recounts the settlement's chests, but only when the chest list, the world level, the number of
        /// occupied slots or the total weight changed since the last count.
        /// </summary>
        private static void Tally()
        {
            List<Container> chests = ForLocalPlayer();
            int worldLevel = Game.m_worldLevel;

            float weight = 0f;
            int slots = 0;
            foreach (Container chest in chests)
            {
                Inventory inventory = chest != null ? chest.GetInventory() : null;
                if (inventory == null) continue;
                weight += inventory.GetTotalWeight();
                slots += inventory.m_inventory.Count;
            }

            // Weight and slot totals are a cheap sample; a change that keeps both equal, such as
            // swapping one item for another of the same weight in place, is not noticed until the
            // generation changes or Forget is called.
            if (_talliedGeneration == _generation && _talliedWorldLevel == worldLevel &&
                _talliedSlots == slots && _talliedWeight.Equals(weight))
            {
                return;
            }

            TallyClock.Restart();
            Perf.Scope scope = Perf.Measure("supply.tally");
            try
            {
                _rebuilds++;
                _talliedGeneration = _generation;
                _talliedWorldLevel = worldLevel;
                _talliedWeight = weight;
                _talliedSlots = slots;

                Held.Clear();
                HeldAtWorldLevel.Clear();
                HeldByQuality.Clear();
                HeldByQualityAtWorldLevel.Clear();

                foreach (Container chest in chests)
                {
                    Inventory inventory = chest != null ? chest.GetInventory() : null;
                    if (inventory == null) continue;

                    foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                    {
                        if (item?.m_shared == null || item.m_stack <= 0) continue;
                        string name = item.m_shared.m_name;
                        var exact = (name, item.m_quality);

                        int total;
                        Held.TryGetValue(name, out total);
                        Held[name] = total + item.m_stack;

                        int byQuality;
                        HeldByQuality.TryGetValue(exact, out byQuality);
                        HeldByQuality[exact] = byQuality + item.m_stack;

                        // Items below the world level still count in the plain totals; only the
                        // world-level tables skip them.
                        if (item.m_worldLevel < worldLevel) continue;

                        int atLevel;
                        HeldAtWorldLevel.TryGetValue(name, out atLevel);
                        HeldAtWorldLevel[name] = atLevel + item.m_stack;

                        int exactAtLevel;
                        HeldByQualityAtWorldLevel.TryGetValue(exact, out exactAtLevel);
                        HeldByQualityAtWorldLevel[exact] = exactAtLevel + item.m_stack;
                    }
                }

                TallyClock.Stop();
                float milliseconds = (float)TallyClock.Elapsed.TotalMilliseconds;
                _tallyMilliseconds += milliseconds;
                if (milliseconds > _worstTallyMilliseconds) _worstTallyMilliseconds = milliseconds;
            }
            finally
            {
                scope.Dispose();
            }
        }

        // Counters reported every 15 seconds while diagnostics are enabled.
        private static int _questions;
        private static int _gradedQuestions;
        private static int _rebuilds;
        private static float _nextSummary;
        private static float _tallyMilliseconds;
        private static float _worstTallyMilliseconds;
        private static readonly System.Diagnostics.Stopwatch TallyClock = new System.Diagnostics.Stopwatch();

        internal static void TickSummary()
        {
            if (Time.time < _nextSummary) return;
            // The first call only arms the timer, so the first report covers a full 15 seconds.
            bool first = _nextSummary <= 0f;
            _nextSummary = Time.time + 15f;
            if (!first && Diagnostics.Enabled && _questions > 0)
            {
                Diagnostics.Log(string.Format(
                    "Innangard[supply]: 15s - {0} question(s) over {1} chest(s), ", _questions, Chests.Count) +
                    string.Format("{0} rebuild(s) in {1:0.0}ms, worst {2:0.00}ms, ",
                    _rebuilds, _tallyMilliseconds, _worstTallyMilliseconds) +
                    string.Format("{0} of them by quality", _gradedQuestions));
            }
            _questions = 0;
            _gradedQuestions = 0;
            _rebuilds = 0;
            _tallyMilliseconds = 0f;
            _worstTallyMilliseconds = 0f;
        }

        /// <summary>
        /// Forces the next question to recount the chests.
        /// </summary>
        internal static void Forget()
        {
            // NaN never equals any weight, so the next tally always rebuilds.
            _talliedGeneration = -1;
            _talliedSlots = -1;
            _talliedWeight = float.NaN;
        }

        private static bool Matches(ItemDrop.ItemData item, string sharedName, int quality, bool matchWorldLevel)
        {
            if (item?.m_shared == null || item.m_shared.m_name != sharedName) return false;
            if (quality >= 0 && item.m_quality != quality) return false;
            // The comparison uses the live world level, matching how Tally files items.
            return !matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel;
        }

        /// <summary>
        /// Moves matching items from the settlement's chests into the player's pack, up to the wanted count.
        /// Returns how many moved; a full pack simply stops the draw short without losing anything.
        /// </summary>
        internal static int FetchIntoPack(Player player, string sharedName, int quality, bool matchWorldLevel, int wanted)
        {
            Inventory pack = player != null ? player.GetInventory() : null;
            if (pack == null || wanted <= 0) return 0;

            int moved = 0;
            foreach (Container chest in ForLocalPlayer())
            {
                if (moved >= wanted) break;
                Inventory inventory = chest != null ? chest.GetInventory() : null;
                if (inventory == null) continue;

                bool changed = false;
                // Iterates a copy because RemoveItem changes the chest's item list during the
                // loop.
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
                {
                    if (moved >= wanted || !Matches(item, sharedName, quality, matchWorldLevel)) continue;
                    // Takes at most what is still wanted; e.g. a stack of 30 with 12 still wanted
                    // moves 12.
                    int take = Mathf.Min(item.m_stack, wanted - moved);
                    // The chest loses the items only after the pack has accepted the copy.
                    ItemDrop.ItemData batch = item.Clone();
                    batch.m_stack = take;
                    // Stops on this chest at the first refusal, leaving that stack in the chest;
                    // later chests are still tried.
                    if (!pack.AddItem(batch)) break;
                    inventory.RemoveItem(item, take);
                    moved += take;
                    changed = true;
                }

                // Only chests that actually gave something up are marked changed and saved.
                if (changed)
                {
                    inventory.Changed(false, false);
                    chest.Save();
                }
            }

            if (moved > 0)
            {
                // The counts are forced stale because removing items can leave weight and slots
                // matching the sample.
                Forget();
                if (Diagnostics.Enabled)
                    Diagnostics.Log("Innangard[craft]: drew " + moved + " x " + sharedName +
                        " out of the settlement's chests");
            }
            return moved;
        }
    }
}
