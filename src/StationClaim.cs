using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Innangard
{
    // Advisory lease on a single-user station so several settlers don't crowd it.
    // The claim and its expiry live in ZDO keys the game already syncs, so the holder need not loiter at
    // the station to hold it.
    internal static class StationClaim
    {
        const string ClaimKey = "inn_station_claim";
        const string ExpiryKey = "inn_station_claim_until";
        const string LeaseRpc = "Inn_StationLease";
        const float RetakeWithin = 15f;
        const float ReleaseGrace = 1f;

        internal static bool IsFree(ZNetView station, ZDOID claimant)
        {
            // A missing or invalid view is never free, so callers will not claim it.
            if (station == null || !station.IsValid()) return false;
            if (Shared(station)) return true;
            ZDO zdo = station.GetZDO();
            if (zdo == null) return false;

            long now = DateTime.UtcNow.Ticks;
            // A lease another claimant asked for on this peer blocks until it expires, even before
            // the owner writes it into the ZDO.
            if (Asked.TryGetValue(zdo.m_uid, out var ask) && ask.claimant != claimant && now <= ask.until) return false;

            ZDOID holder = zdo.GetZDOID(ClaimKey);
            // Free when nobody holds it, the caller already holds it, or the stored expiry has
            // passed. A missing expiry reads as 0, which counts as expired.
            return holder == ZDOID.None || holder == claimant || now > zdo.GetLong(ExpiryKey, 0L);
        }

        internal static bool Take(ZNetView station, ZDOID claimant, float seconds)
        {
            if (station == null || !station.IsValid()) return false;
            if (Shared(station)) return true;
            if (!IsFree(station, claimant)) return false;
            ZDO zdo = station.GetZDO();
            if (zdo == null) return false;

            PendingRelease.Remove(zdo.m_uid); // taking the lease supersedes a release queued behind it
            // Re-asking for a lease with plenty of time left is a no-op; Renew() extends it.
            if (Remaining(zdo, claimant) > RetakeWithin) return true;
            Write(station, zdo, claimant, DateTime.UtcNow.AddSeconds(seconds).Ticks);
            return true;
        }

        // Push the expiry out so the holder can ride out a long job. A holder who stops renewing loses
        // it at expiry, so a settler who walks away still frees the station.
        internal static void Renew(ZNetView station, ZDOID claimant, float seconds)
        {
            if (station == null || !station.IsValid() || Shared(station)) return;
            ZDO zdo = station.GetZDO();
            if (zdo == null || !Holds(station, claimant)) return;
            // Only write once the lease runs low, so frequent calls stay reads.
            if (Remaining(zdo, claimant) > Mathf.Min(seconds * 0.5f, RetakeWithin)) return;
            Write(station, zdo, claimant, DateTime.UtcNow.AddSeconds(seconds).Ticks);
        }

        // Whether the claimant currently holds the lease.
        internal static bool Holds(ZNetView station, ZDOID claimant)
        {
            if (station == null || !station.IsValid()) return false;
            if (Shared(station)) return true;
            ZDO zdo = station.GetZDO();
            return zdo != null && Remaining(zdo, claimant) > 0f;
        }

        // Hand the station back after a short grace period; taking it again within that period
        // cancels the release.
        internal static void Release(ZNetView station, ZDOID claimant)
        {
            if (station == null || !station.IsValid() || Shared(station)) return;
            ZDO zdo = station.GetZDO();
            // Only a claimant with time left can queue a release; other callers are ignored.
            if (zdo == null || Remaining(zdo, claimant) <= 0f) return;
            // A second Release on the same station replaces the queued entry and restarts the 1 s
            // grace period.
            PendingRelease[zdo.m_uid] = (station, claimant, Time.time + ReleaseGrace);
        }

        // Writes through the releases whose grace period has passed.
        internal static void Tick()
        {
            if (PendingRelease.Count == 0) return;

            // Due keys are collected first so the dictionary is not changed while it is being
            // enumerated.
            Due.Clear();
            foreach (var pending in PendingRelease)
                if (Time.time >= pending.Value.due) Due.Add(pending.Key);
            foreach (ZDOID uid in Due)
            {
                var entry = PendingRelease[uid];
                PendingRelease.Remove(uid);
                if (entry.station == null || !entry.station.IsValid()) continue;
                ZDO zdo = entry.station.GetZDO();
                // Only the holder may write its own release through.
                if (zdo != null && Remaining(zdo, entry.claimant) > 0f) Write(entry.station, zdo, entry.claimant, 0L);
            }
            Due.Clear();
        }

        static float Remaining(ZDO zdo, ZDOID claimant)
        {
            long now = DateTime.UtcNow.Ticks;
            ZDOID holder = zdo.GetZDOID(ClaimKey);
            long until = zdo.GetLong(ExpiryKey, 0L);
            // Ticks are 100 ns units; TimeSpan turns the difference into seconds.
            if (holder == claimant && until > now) return (float)TimeSpan.FromTicks(until - now).TotalSeconds;
            // A live lease in someone else's hand governs.
            if (holder != ZDOID.None && holder != claimant && until > now) return 0f;
            // A lease this settler just asked for counts until the owner's answer lands.
            if (Asked.TryGetValue(zdo.m_uid, out var ask) && ask.claimant == claimant && ask.until > now)
                return (float)TimeSpan.FromTicks(ask.until - now).TotalSeconds;
            return 0f;
        }

        static void Write(ZNetView station, ZDO zdo, ZDOID claimant, long until)
        {
            // Remember the write locally until the owner's echo arrives, so racing claimants see it.
            if (until > 0) Asked[zdo.m_uid] = (claimant, until);
            else Asked.Remove(zdo.m_uid);
            // Clearing drops every unconfirmed local ask, not only stale ones. Racing claimants
            // may then briefly see a station as free.
            if (Asked.Count > 512) Asked.Clear(); // covers a station that vanishes before its echo lands

            // The owner, or a peer taking over a ZDO no one simulates, writes directly; every
            // other peer routes the change to the owner.
            if (zdo.IsOwner() || Ownership.NobodyIsSimulating(zdo))
            {
                if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID()); // claim the abandoned husk
                Apply(zdo, claimant, until);
                return;
            }
            // Before Register has run, a non-owner's write stays only in the local Asked entry and
            // is never sent.
            if (ZRoutedRpc.instance == null || !_registered) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), LeaseRpc, zdo.m_uid, claimant, until);
        }

        static void Apply(ZDO zdo, ZDOID claimant, long until)
        {
            ZDOID holder = zdo.GetZDOID(ClaimKey);
            long now = DateTime.UtcNow.Ticks;
            // Never overwrite a live lease held by another claimant.
            bool busy = holder != ZDOID.None && holder != claimant && zdo.GetLong(ExpiryKey, 0L) > now;

            // An until of 0 or less means release, and only the current holder's release clears
            // the keys.
            if (until <= 0L)
            {
                if (holder == claimant) { zdo.Set(ClaimKey, ZDOID.None); zdo.Set(ExpiryKey, 0L); }
                return;
            }
            // A live lease held by another claimant wins, so the later of two racing claims is
            // dropped at the owner.
            if (busy) return;

            zdo.Set(ClaimKey, claimant);
            zdo.Set(ExpiryKey, until);
        }

        internal static void Register()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<ZDOID, ZDOID, long>(LeaseRpc, RPC_Lease);
            _registered = true;
            // A session reuses ZDO uids, so anything remembered from the last one has to go.
            Asked.Clear();
            PendingRelease.Clear();
        }

        // Any peer may receive this; only the station's owner applies the write.
        static void RPC_Lease(long sender, ZDOID station, ZDOID claimant, long until)
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(station);
            // Peers that do not own the ZDO ignore the call, so only one peer writes the lease.
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner()) return;
            Apply(zdo, claimant, until);
        }

        static bool Shared(ZNetView station)
        {
            // Containers are shared and need no lease.
            return station.GetComponent<Container>() != null;
        }

        static bool _registered;
        static readonly Dictionary<ZDOID, (ZDOID claimant, long until)> Asked = new Dictionary<ZDOID, (ZDOID, long)>();
        static readonly Dictionary<ZDOID, (ZNetView station, ZDOID claimant, float due)> PendingRelease =
            new Dictionary<ZDOID, (ZNetView, ZDOID, float)>();
        static readonly List<ZDOID> Due = new List<ZDOID>();
    }

    // Category buckets for the storehouse, classified from the item's shared data:
    //   Meat -- fish items and names that read as meat or fish
    //   Food -- kitchen ingredients and consumables that feed
    //   Seed -- seeds the crop catalog knows
    //   Skin / Metal -- materials named as hides or metals
    //   Brew -- consumables that give no food
    //   Material / Ammunition / Trophy / Equipment / Other -- by item type
    internal static class StockCategories
    {
        internal enum Kind { Meat, Food, Seed, Material, Ammunition, Trophy, Equipment, Brew, Other, Skin, Metal }

        /// <summary>
        /// Shelf display order; it differs from the enum's declaration order.
        /// </summary>
        internal static readonly Kind[] Order =
        {
            Kind.Meat, Kind.Food, Kind.Seed, Kind.Skin, Kind.Metal, Kind.Material, Kind.Trophy, Kind.Brew,
            Kind.Ammunition, Kind.Equipment, Kind.Other
        };

        internal static string TitleKey(Kind kind)
        {
            switch (kind)
            {
                case Kind.Meat: return "$inn_stock_cat_meat";
                case Kind.Food: return "$inn_stock_cat_food";
                case Kind.Seed: return "$inn_stock_cat_seed";
                case Kind.Material: return "$inn_stock_cat_material";
                case Kind.Ammunition: return "$inn_stock_cat_ammo";
                case Kind.Trophy: return "$inn_stock_cat_trophy";
                case Kind.Equipment: return "$inn_stock_cat_equipment";
                case Kind.Brew: return "$inn_stock_cat_brew";
                case Kind.Skin: return "$inn_stock_cat_skin";
                case Kind.Metal: return "$inn_stock_cat_metal";
                default: return "$inn_stock_cat_other";
            }
        }

        // Results are cached per shared name until the item database is replaced.
        internal static Kind Of(string sharedName)
        {
            EnsureIndex();
            // The cache also keeps Other for names missing from the database, until the next
            // rebuild.
            if (Resolved.TryGetValue(sharedName, out var kind)) return kind;
            Kind classified = Classify(sharedName);
            Resolved[sharedName] = classified;
            return classified;
        }

        static readonly Dictionary<string, Kind> Resolved = new Dictionary<string, Kind>(StringComparer.Ordinal);
        static readonly Dictionary<string, ItemDrop.ItemData.SharedData> Shared = new Dictionary<string, ItemDrop.ItemData.SharedData>(StringComparer.Ordinal);
        static readonly HashSet<string> Seeds = new HashSet<string>(StringComparer.Ordinal);
        static ObjectDB _builtFrom;

        // Rebuilds the name index from ObjectDB.m_items and the crop catalog whenever ObjectDB is replaced.
        static void EnsureIndex()
        {
            ObjectDB db = ObjectDB.instance;
            // The index is rebuilt only when ObjectDB.instance is a different object, not when the
            // same database gains items.
            if (db == null || _builtFrom == db) return;
            _builtFrom = db;

            Resolved.Clear();
            Shared.Clear();
            Seeds.Clear();
            var items = db.m_items;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop drop = items[i] != null ? items[i].GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                    Shared[drop.m_itemData.m_shared.m_name] = drop.m_itemData.m_shared;
            }
            foreach (CropKind crop in CropCatalog.All())
                if (crop != null && !string.IsNullOrEmpty(crop.SeedName)) Seeds.Add(crop.SeedName);
        }

        static bool IsMeatOrFish(string sharedName)
        {
            string key = sharedName.ToLowerInvariant();
            for (int i = 0; i < MeatKeys.Length; i++)
                if (key.Contains(MeatKeys[i])) return true;
            return false;
        }

        // Ores and names holding a metal word.
        static bool IsMetal(string sharedName)
        {
            string key = sharedName.ToLowerInvariant();
            if (key.EndsWith("ore", StringComparison.Ordinal)) return true;
            for (int i = 0; i < MetalKeys.Length; i++)
                if (key.Contains(MetalKeys[i])) return true;
            return false;
        }

        // Kitchen and pantry goods such as flours, doughs and eggs.
        static bool IsKitchenIngredient(string sharedName)
        {
            string key = sharedName.ToLowerInvariant();
            // Exclusions are checked first, so a name containing both "dragonegg" and "egg" is not
            // Food.
            for (int i = 0; i < NotKitchenKeys.Length; i++)
                if (key.Contains(NotKitchenKeys[i])) return false;
            for (int i = 0; i < KitchenKeys.Length; i++)
                if (key.Contains(KitchenKeys[i])) return true;
            return false;
        }

        // Hides, pelts, leathers and scales.
        static bool IsSkin(string sharedName)
        {
            string key = sharedName.ToLowerInvariant();
            for (int i = 0; i < SkinKeys.Length; i++)
                if (key.Contains(SkinKeys[i])) return true;
            return false;
        }

        static Kind Classify(string sharedName)
        {
            Shared.TryGetValue(sharedName, out var shared);

            // A catalog seed counts as Seed unless it is a consumable that feeds; an edible seed
            // falls through to Food below.
            if (Seeds.Contains(sharedName) && (shared == null || shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable
                || (shared.m_food <= 0f && shared.m_foodStamina <= 0f && shared.m_foodEitr <= 0f)))
                return Kind.Seed;

            // No item data for the name at all: say Other rather than guessing a shelf.
            if (shared == null) return Kind.Other;
            // The checks run in priority order: equipment, then meat/fish, kitchen goods, skin,
            // metal, then item type.
            if (IsEquipment(shared.m_itemType)) return Kind.Equipment;
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Fish || IsMeatOrFish(sharedName)) return Kind.Meat;
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Material || shared.m_itemType == ItemDrop.ItemData.ItemType.Misc)
                if (IsKitchenIngredient(sharedName)) return Kind.Food;
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Material && IsSkin(sharedName)) return Kind.Skin;
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Material && IsMetal(sharedName)) return Kind.Metal;

            switch (shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Material: return Kind.Material;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return Kind.Ammunition;
                case ItemDrop.ItemData.ItemType.Trophy: return Kind.Trophy;
                case ItemDrop.ItemData.ItemType.Consumable:
                    if (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f) return Kind.Food;
                    return Kind.Brew;
                default: return Kind.Other;
            }
        }

        internal static bool IsEquipment(ItemDrop.ItemData.ItemType type)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        // Matched as substrings of the lowercased name.
        static readonly string[] MeatKeys = { "meat", "chop", "sausage", "jerky", "necktail", "steak", "entrails", "fishcooked", "fishraw" };
        static readonly string[] SkinKeys = { "hide", "pelt", "leather", "jute", "scale", "fur", "trollhide", "lox_pelt" };
        static readonly string[] MetalKeys = { "_tin", "_copper", "_bronze", "_iron", "_silver", "_blackmetal", "_flametal", "metal", "ingot" };
        static readonly string[] KitchenKeys = { "flour", "dough", "uncooked", "egg" };
        static readonly string[] NotKitchenKeys = { "gold", "staff", "orb", "dragonegg" };
    }
}
