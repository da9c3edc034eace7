/*
 * Runs a one-order-at-a-time job that reads a settlement's network order from the frithstone's
 * ZDO, fetches up to ten of one matching item from storage, and deposits it in the trade chest.
 * Tick is polled each frame. While idle it calls Choose, which looks at most once every LookEvery
 * seconds, and otherwise it runs Fetch or Stock for the current phase. Both movement phases share
 * one progress watcher, StillGetting. Reset clears the order and the watcher but leaves _nextLook,
 * so any wait set around a Reset still holds.
 */
using System.Linq;
using Innangard.Trade;
using UnityEngine;

namespace Innangard.Jobs;

/// <summary>
/// Carrying this settlement's part of a network trade order from its storage to the trade chest.
/// </summary>
internal sealed class NetStage
{
    /// <summary>
    /// Idle holds no order, Fetch gathers the item from storage, and Stock carries what is held to
    /// the trade chest.
    /// </summary>
    private enum Phase { Idle, Fetch, Stock }
    private Phase _phase = Phase.Idle;

    private const float LookEvery = 10f;
    /// <summary>
    /// After a deposit places nothing, Choose waits this long before looking again.
    /// </summary>
    private const float FullBackoff = 120f;
    /// <summary>
    /// Caps one trip, so an order for 25 is carried as 10 and the rest is left for later trips.
    /// </summary>
    private const int MostCarried = 10;

    private float _nextLook;
    private string _prefab;   // the order key
    /// <summary>
    /// Differs from _prefab when the key is a "#" or "@" form or is mapped through NetNeeds.
    /// </summary>
    private string _shared;   // the item actually carried
    private int _wanted;

    internal bool Busy => _phase != Phase.Idle;

    internal void Reset()
    {
        _phase = Phase.Idle;
        _prefab = null;
        _shared = null;
        _wanted = 0;
        _walkingTo = null;
        _bestLeft = float.MaxValue;
    }

    private const float StallSeconds = 45f;
    private const float AfterStall = 90f;
    private float _bestLeft = float.MaxValue;
    private float _lastGain;
    private Container _walkingTo;

    /// <summary>
    /// A new target restarts tracking. Only getting more than 0.5 m nearer than the best distance
    /// so far counts as progress, so a best of 20 m improved to 19.7 m is not progress but 19.4 m
    /// is. After 45 s without progress the job resets and waits AfterStall before Choose looks
    /// again.
    /// </summary>
    private bool StillGetting(SettlerController s, Container chest)
    {
        float left = Vector3.Distance(s.Position, chest.transform.position);
        if (!ReferenceEquals(_walkingTo, chest))
        {
            _walkingTo = chest;
            _bestLeft = left;
            _lastGain = Time.time;
            return true;
        }
        if (left < _bestLeft - 0.5f)
        {
            _bestLeft = left;
            _lastGain = Time.time;
            return true;
        }
        if (Time.time - _lastGain < StallSeconds) return true;

        Diagnostics.Log(
            $"Innangard[net]: {s.PanelName} got no nearer {chest.name} for {StallSeconds:0}s " +
            $"({left:0.0}m off, chest at {chest.transform.position:F0}, standing at {s.Position:F0}) " +
            "carrying for the network; leaving it for now");
        Reset();
        _nextLook = Time.time + AfterStall;
        return false;
    }

    /// <summary>True while this job has the settler.</summary>
    internal bool Tick(SettlerController s)
    {
        // Returns false when there is nothing to do, so the caller can give the settler other
        // work.
        if (_phase == Phase.Idle && !Choose(s)) return false;
        return _phase == Phase.Fetch ? Fetch(s) : Stock(s);
    }

    private static ZDO OrderZdo(SettlerController s, out Frithstone stone)
    {
        stone = Frithstone.FindFor(s.Home, s.OwnerId);
        return stone != null && ZDOMan.instance != null
            ? ZDOMan.instance.GetZDO(stone.PersistentId) : null;
    }

    private bool Choose(SettlerController s)
    {
        if (Time.time < _nextLook) return false;
        _nextLook = Time.time + LookEvery;

        ZDO zdo = OrderZdo(s, out Frithstone stone);
        if (zdo == null || TradeChest.Of(stone).FirstOrDefault() == null) return false;

        foreach (var order in TradeGoods.Read(zdo.GetString("inn_net_stage", string.Empty)))
        {
            string shared = SharedFor(s, order.Key);
            // Entries asking for zero or less, or with no item this settlement can supply, are
            // skipped. Entries whose item is in no storage are skipped by the next check.
            if (order.Value <= 0 || shared == null) continue;

            var store = s.ResolveStorageHolding(shared);
            if (store == null || SettlerController.CountIn(store, shared) <= 0) continue;

            _prefab = order.Key;
            _shared = shared;
            _wanted = Mathf.Min(order.Value, MostCarried);
            // A settler who already carries the full amount goes straight to Stock without
            // visiting storage.
            _phase = s.InventoryItemCount(_shared) >= _wanted ? Phase.Stock : Phase.Fetch;
            Diagnostics.Log(
                $"Innangard[net]: {s.PanelName} will carry {_wanted} x {_shared} to the trade chest " +
                $"for the network ({order.Value} asked for)");
            return true;
        }
        return false;
    }

    // A "#" key names the item itself; an "@" key names a category, filled with
    // whichever matching item this settlement holds most of.
    private static string SharedFor(SettlerController s, string key)
    {
        if (key.StartsWith("#")) return key.Substring(1);
        if (key.StartsWith("@"))
        {
            // An unknown category name yields null, so Choose skips that entry. Because the
            // comparison below is strict, a tie keeps the item seen first.
            if (!System.Enum.TryParse(key.Substring(1), out Innangard.StockCategories.Kind kind))
                return null;
            string best = null;
            int bestN = 0;
            foreach (var kv in SettlementStock.Held(s))
                if (kv.Value > bestN && NetNeeds.CountsAs(kv.Key, kind)) { bestN = kv.Value; best = kv.Key; }
            return best;
        }
        return NetNeeds.SharedOf(key);
    }

    private bool Fetch(SettlerController s)
    {
        if (s.InventoryItemCount(_shared) >= _wanted) { _phase = Phase.Stock; return true; }

        var store = s.ResolveStorageHolding(_shared);
        if (store == null || SettlerController.CountIn(store, _shared) <= 0)
        {
            // Carrying any, take what we have.
            if (s.InventoryItemCount(_shared) > 0) { _wanted = s.InventoryItemCount(_shared); _phase = Phase.Stock; return true; }
            Reset();
            return false;
        }
        if (!s.CanReachStorage(store.gameObject))
        {
            s.ApproachStorage(store.gameObject);
            // Both a blocked path and a stall drop the order entirely rather than retrying the
            // same store.
            if (s.Ai.PathBlocked || !StillGetting(s, store)) { Reset(); return false; }
            s.SetStatus("$inn_doing_net_fetch");
            return true;
        }
        s.Hold();
        // Withdraws only the shortfall. Any positive amount moves on to Stock, even if it is less
        // than _wanted.
        int taken = s.WithdrawFromStorage(store, _shared, _wanted - s.InventoryItemCount(_shared));
        if (taken <= 0) { Reset(); return false; }
        SettlementStock.Invalidate(s);
        _phase = Phase.Stock;
        return true;
    }

    private bool Stock(SettlerController s)
    {
        ZDO zdo = OrderZdo(s, out Frithstone stone);
        Container chest = stone != null ? TradeChest.Of(stone).FirstOrDefault() : null;
        if (chest == null || zdo == null || s.InventoryItemCount(_shared) <= 0)
        {
            Reset();
            return false;
        }
        if (!s.CanReachStorage(chest.gameObject))
        {
            s.ApproachStorage(chest.gameObject);
            if (s.Ai.PathBlocked || !StillGetting(s, chest))
            {
                // StillGetting already resets on a stall, so this only resets when the path was
                // blocked.
                if (_phase != Phase.Idle) Reset();
                return false;
            }
            s.SetStatus("$inn_doing_net_stock");
            return true;
        }
        s.Hold();
        int put = s.DepositNamedInto(chest, _shared);
        if (put <= 0)
        {
            // The order stays unchanged and is tried again after the backoff.
            _nextLook = Time.time + FullBackoff;
        }
        else
        {
            // The order count is lowered only when TakeAbandoned returns true for the ZDO. With 25
            // asked and 10 put, 15 remain; putting 30 against 25 leaves 0, and Choose then skips
            // that entry.
            if (Ownership.TakeAbandoned(zdo))
            {
                var left = TradeGoods.Read(zdo.GetString("inn_net_stage", string.Empty));
                left.TryGetValue(_prefab, out int have);
                left[_prefab] = Mathf.Max(0, have - put);
                zdo.Set("inn_net_stage", TradeGoods.Write(left));
            }
            Diagnostics.Log(
                $"Innangard[net]: {s.PanelName} put {put} x {_shared} in the trade chest for the network");
        }
        // Every deposit attempt ends the trip, so each trip serves at most one order entry.
        Reset();
        return true;
    }
}
