using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Trade;

/// <summary>
/// Trade chests that are not loaded, made enough of for merchants.
///
/// <para>
/// A trade chest nobody is near is unloaded - and <see cref="ChestOps"/> reads,
/// draws and fills through a LOADED container, so on its own a caravan arriving at
/// a settlement would come up empty exactly when its chests are shut away, which
/// is nearly always.
/// </para>
///
/// <para>
/// So here an unloaded chest is read from its stored data, changed, and written back.
/// </para>
///
/// <para>
/// Writing one nobody has loaded is the server's work. So off the server an
/// unloaded chest is read and counted and left for the server to do - which runs
/// the same code, against the same chests.
/// </para>
/// </summary>
internal static class RemoteDock
{
    /// <summary>
    /// Trade chests of a settlement, loaded or not, as ZDOs.
    ///
    /// <para>
    /// Enumerated rather than searched for within a range of the keep: the
    /// settlement's chest may be built anywhere in its grounds.
    /// </para>
    ///
    /// <para>
    /// Two settlements with overlapping grounds both see a chest between them;
    /// it belongs to the nearer keep.
    /// </para>
    /// </summary>
    internal static List<ZDO> ChestsOf(FrithstoneRegistry.Record settlement)
    {
        List<ZDO> chests = new List<ZDO>();
        if (settlement == null || ZDOMan.instance == null)
        {
            // No settlement or no ZDO manager gives an empty list, never null.
            return chests;
        }

        List<FrithstoneRegistry.Record> all = FrithstoneRegistry.All();
        const float ScanAge = 5f;
        foreach (ZDO zdo in ZdoScan.All("Innangard_TradeChest", ScanAge))
        {
            if (zdo == null || !zdo.IsValid())
            {
                continue;
            }

            Vector3 at = zdo.GetPosition();
            // Only chests inside this settlement's grounds are considered.
            if (!Frithstone.CoversPointAt(settlement.Position, at))
            {
                continue;
            }

            // A chest another keep also covers, and which lies nearer that keep,
            // is the other keep's.
            float ours = Utils.DistanceXZ(settlement.Position, at);
            bool another = false;
            foreach (FrithstoneRegistry.Record candidate in all)
            {
                // The test is strictly nearer, so a chest at exactly the same distance from two
                // keeps is counted by both.
                if (candidate != null && candidate.Id != settlement.Id
                    && Utils.DistanceXZ(candidate.Position, at) < ours
                    && Frithstone.CoversPointAt(candidate.Position, at))
                {
                    another = true;
                    break;
                }
            }

            if (!another)
            {
                chests.Add(zdo);
            }
        }

        return chests;
    }

    /// <summary>
    /// What the settlement's chests hold that can travel, as prefab name to
    /// total count.
    /// </summary>
    internal static Dictionary<string, int> Offer(FrithstoneRegistry.Record settlement, bool landedToo = false)
    {
        Dictionary<string, int> offer = new Dictionary<string, int>();
        foreach (ZDO zdo in ChestsOf(settlement))
        {
            // This is a read-only pass, so an unloaded chest may be served from the cache. A null
            // inventory is enough to skip an unreadable chest.
            Inventory inventory = Open(zdo, out bool readable, true);
            if (inventory == null)
            {
                continue;
            }

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || item.m_dropPrefab == null)
                {
                    continue;
                }

                if (!landedToo && Caravan.IsLanded(item))
                {
                    continue;
                }

                if (TradeGoods.Travels(item))
                {
                    // An absent name leaves have at 0, so the first stack starts the total.
                    offer.TryGetValue(item.m_dropPrefab.name, out int have);
                    offer[item.m_dropPrefab.name] = have + item.m_stack;
                }
            }
        }

        return offer;
    }

    /// <summary>
    /// Takes wanted goods out of a settlement's chests, loaded or not, until the
    /// demand is met or the chests are empty. Returns what was taken.
    /// </summary>
    internal static Dictionary<string, int> Take(
        FrithstoneRegistry.Record settlement, Dictionary<string, int> wanted,
        bool unloadedToo = true, bool landedToo = false)
    {
        Dictionary<string, int> taken = new Dictionary<string, int>();
        if (wanted == null || wanted.Count == 0)
        {
            return taken;
        }

        // Works on a copy, so the caller's wanted dictionary is never changed.
        Dictionary<string, int> owing = new Dictionary<string, int>(wanted);
        foreach (ZDO zdo in ChestsOf(settlement))
        {
            // Total ignores negatives, so this stops once every demand is met or over-met.
            if (Total(owing) <= 0)
            {
                break;
            }

            Container loaded = Loaded(zdo);
            if (loaded != null)
            {
                Dictionary<string, int> got = TradeGoods.Collect(owing, new List<Container> { loaded }, landedToo);
                // Settle clamps owing at zero if the loaded chest gave more than was owed.
                Settle(owing, taken, got);
            }
            else if (unloadedToo && MayWriteUnloaded(zdo, settlement, "take from"))
            {
                // Not the read cache: this inventory is changed and written back, and the cache is
                // what readers are served.
                Inventory inventory = Open(zdo, out bool readable, false);
                if (inventory == null || !readable)
                {
                    continue;
                }

                Dictionary<string, int> got = new Dictionary<string, int>();
                // Iterates a copy because RemoveItem changes the inventory's own list.
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
                {
                    if (item == null || item.m_dropPrefab == null)
                    {
                        continue;
                    }

                    if (!landedToo && Caravan.IsLanded(item))
                    {
                        continue;
                    }

                    if (!TradeGoods.Travels(item) || !owing.TryGetValue(item.m_dropPrefab.name, out int want) || want <= 0)
                    {
                        continue;
                    }

                    // Takes no more than is owed. With 30 wanted and a stack of 20, it takes 20
                    // and leaves 10 owing.
                    int amount = Mathf.Min(want, item.m_stack);
                    inventory.RemoveItem(item, amount);
                    owing[item.m_dropPrefab.name] = want - amount;
                    got.TryGetValue(item.m_dropPrefab.name, out int had);
                    got[item.m_dropPrefab.name] = had + amount;
                }

                // Nothing was taken, so nothing is written and the chest's data revision is left
                // as it was.
                if (got.Count == 0)
                {
                    continue;
                }

                ZPackage package = new ZPackage();
                inventory.Save(package);
                // The whole inventory is written back. The new revision makes Open rebuild any
                // cached copy.
                zdo.Set(ZDOVars.s_items, package.GetArray());
                foreach (KeyValuePair<string, int> g in got)
                {
                    taken.TryGetValue(g.Key, out int had);
                    taken[g.Key] = had + g.Value;
                }

                Diagnostics.Log($"Innangard[supply]: took {TradeGoods.Write(got)} out of the unloaded trade chest {zdo.m_uid} at {settlement.Name}");
            }
        }

        return taken;
    }

    /// <summary>
    /// Puts goods into a settlement's chests, loaded or not, until the goods are
    /// stored or the chests are full. Returns what was NOT stored.
    /// </summary>
    internal static Dictionary<string, int> Put(
        FrithstoneRegistry.Record settlement, Dictionary<string, int> goods, bool unloadedToo = true)
    {
        // Only positive rows are carried, so zero or negative entries never reach a chest.
        Dictionary<string, int> left = new Dictionary<string, int>();
        if (goods == null)
        {
            return left;
        }

        foreach (KeyValuePair<string, int> g in goods)
        {
            if (g.Value > 0)
            {
                left[g.Key] = g.Value;
            }
        }

        // ObjectDB is needed to turn names into item prefabs. Without it, everything is reported
        // as not stored.
        if (left.Count == 0 || ObjectDB.instance == null)
        {
            return left;
        }

        foreach (ZDO zdo in ChestsOf(settlement))
        {
            if (Total(left) <= 0)
            {
                break;
            }

            Container loaded = Loaded(zdo);
            if (loaded != null)
            {
                left = TradeGoods.Read(TradeGoods.Deliver(TradeGoods.Write(left), new List<Container> { loaded }, false));
            }
            else if (unloadedToo && MayWriteUnloaded(zdo, settlement, "put into"))
            {
                Inventory inventory = Open(zdo, out bool readable, false);
                if (inventory == null)
                {
                    continue;
                }

                if (!readable)
                {
                    // Deliberately not filled: what is in there now is not what
                    // the version we would write back assumes, and would be lost.
                    continue;
                }

                bool changed = false;
                foreach (string name in new List<string>(left.Keys))
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop == null)
                    {
                        continue;
                    }

                    int remaining = left[name];
                    while (remaining > 0)
                    {
                        // Goods are split into full stacks. 120 with a stack size of 50 goes in as
                        // 50, 50, 20. The Max(1) keeps a zero stack size from looping forever.
                        int amount = Mathf.Min(remaining, Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize));
                        ItemDrop.ItemData item = TradeGoods.NewItem(prefab, amount, 1);
                        bool fits;
                        using (ChestRefusals.Hush())
                        {
                            fits = inventory.AddItem(item);
                        }

                        // The first stack that does not fit ends this item. The rest stays in left
                        // for the next chest.
                        if (!fits)
                        {
                            break;
                        }

                        remaining -= amount;
                        changed = true;
                    }

                    left[name] = remaining;
                }

                // The chest is written only if something was added.
                if (changed)
                {
                    ZPackage package = new ZPackage();
                    inventory.Save(package);
                    zdo.Set(ZDOVars.s_items, package.GetArray());
                }
            }
        }

        // Zero rows are dropped, so an empty result means everything was stored.
        Dictionary<string, int> unstored = new Dictionary<string, int>();
        foreach (KeyValuePair<string, int> row in left)
        {
            if (row.Value > 0)
            {
                unstored[row.Key] = row.Value;
            }
        }

        return unstored;
    }

    private static void Settle(Dictionary<string, int> owing, Dictionary<string, int> taken, Dictionary<string, int> got)
    {
        foreach (KeyValuePair<string, int> g in got)
        {
            owing.TryGetValue(g.Key, out int have);
            owing[g.Key] = Mathf.Max(0, have - g.Value);
            taken.TryGetValue(g.Key, out int had);
            taken[g.Key] = had + g.Value;
        }
    }

    private static int Total(Dictionary<string, int> load)
    {
        int total = 0;
        foreach (int count in load.Values)
        {
            // Negative counts add nothing to the total.
            total += Mathf.Max(0, count);
        }

        return total;
    }

    /// <summary>The loaded instance of the chest, if anyone is near enough to spawn it.</summary>
    private static Container Loaded(ZDO chest)
    {
        GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(chest.m_uid) : null;
        return instance != null ? instance.GetComponent<Container>() : null;
    }

    /// <summary>
    /// A cache keyed by chest id, holding the data revision each inventory was built from.
    /// </summary>
    private static readonly Dictionary<ZDOID, KeyValuePair<uint, Inventory>> Opened = new Dictionary<ZDOID, KeyValuePair<uint, Inventory>>();

    /// <summary>
    /// The chest's inventory: the loaded one if the chest is loaded, otherwise one
    /// built from its stored form (empty if the ZDO holds none yet), or null if it
    /// cannot be read. A built inventory is NOT tied to the chest: it is written
    /// back (or not) by the caller.
    ///
    /// <para>
    /// When <c>reading</c> is set, all that is wanted is what the chest holds, so a
    /// built inventory is cached and served again until the chest's data revision
    /// changes - a filled chest is still seen.
    /// </para>
    /// </summary>
    private static Inventory Open(ZDO chest, out bool readable, bool reading = false)
    {
        readable = true;
        Container shape = Loaded(chest);
        if (shape != null)
        {
            return shape.GetInventory();
        }

        uint stamp = chest.DataRevision;
        // The cached inventory is served only to readers, and only while the revision is
        // unchanged.
        if (reading && Opened.TryGetValue(chest.m_uid, out KeyValuePair<uint, Inventory> seen) && seen.Key == stamp)
        {
            return seen.Value;
        }

        Container prefab = Shape();
        if (prefab == null)
        {
            readable = false;
            return null;
        }

        Inventory inventory = new Inventory(prefab.m_name, prefab.m_bkg, prefab.m_width, prefab.m_height);
        byte[] stored = chest.GetByteArray(ZDOVars.s_items, null);
        // A chest with no stored items opens as an empty but readable inventory, so Put can fill
        // it.
        if (stored == null || stored.Length == 0)
        {
            return inventory;
        }

        try
        {
            inventory.Load(new ZPackage(stored));
        }
        catch (Exception error)
        {
            // Unreadable: callers skip it, and Put never overwrites it.
            readable = false;
            Diagnostics.Log($"Innangard[supply]: could not read trade chest {chest.m_uid}: {error.Message}");
            return null;
        }

        if (reading)
        {
            // Past 256 entries the whole cache is dropped rather than trimmed.
            if (Opened.Count > 256)
            {
                // Bounded: a place's chests are few, but a long session visits
                // many places.
                Opened.Clear();
            }

            Opened[chest.m_uid] = new KeyValuePair<uint, Inventory>(stamp, inventory);
        }

        return inventory;
    }

    private static Container _shape;

    private static float _nextDeclineSaid;

    private static int _declined;

    private static Container Shape()
    {
        // Once found, the prefab is kept. While the scene or prefab is missing, the lookup is
        // retried on every call.
        if (_shape == null && ZNetScene.instance != null)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("Innangard_TradeChest");
            _shape = prefab != null ? prefab.GetComponent<Container>() : null;
        }

        return _shape;
    }

    /// <summary>
    /// Whether this client may write an unloaded trade chest: only the server
    /// does, once it has taken the abandoned chest over. Declines off the server
    /// are counted and reported at most once a minute.
    /// </summary>
    private static bool MayWriteUnloaded(ZDO chest, FrithstoneRegistry.Record settlement, string doing)
    {
        // No network object at all is treated as off the server.
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            _declined++;
            // _declined counts every decline since the last report, including those made while
            // diagnostics are off, and resets only after a report.
            if (Diagnostics.Enabled && Time.time >= _nextDeclineSaid)
            {
                _nextDeclineSaid = Time.time + 60f;
                Diagnostics.Log($"Innangard[dock]: this client did not {doing} the unloaded trade chest {chest.m_uid} at {settlement?.Name}; only the server writes a chest nobody has loaded " +
                    $"({_declined} such step(s) left to the server in the last minute)");
                _declined = 0;
            }

            return false;
        }

        // Even on the server, the chest is written only if ownership of it can be taken. Otherwise
        // it is left untouched.
        return Ownership.TakeAbandoned(chest);
    }
}
