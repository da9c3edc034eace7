using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// The foods something in this game can be made fond of, and a choice between them.
    ///
    /// Built from what the world cooks rather than a written list, because a list named "Meals" would
    /// miss a mod food and decorate a turnip - `CropCatalog` already makes the same argument about
    /// crops, and this is that argument applied to eating.
    /// </summary>
    internal static class FavouriteFoods
    {
        /// <summary>
        /// Filled once per ObjectDB and sorted by ordinal name, so every caller sees the same order
        /// and a settler's index points at the same food each time.
        /// </summary>
        private static readonly List<string> Cached = new List<string>();
        private static ObjectDB _builtFor;

        internal static IReadOnlyList<string> All()
        {
            // Before the world's databases exist there is nothing to read; whatever was built
            // earlier, or an empty list, is handed back and nothing is cached.
            if (ObjectDB.instance == null || ZNetScene.instance == null)
            {
                return Cached;
            }
            // A new ObjectDB means a new world or reload, so the list is rebuilt; an empty list is
            // also rebuilt, so a first build that found nothing is tried again.
            if (ReferenceEquals(_builtFor, ObjectDB.instance) && Cached.Count > 0)
            {
                return Cached;
            }
            _builtFor = ObjectDB.instance;
            Cached.Clear();

            // A set, so a food cooked at several stations, or cooked and also a crop drop, appears
            // once.
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);

            // What the world actually cooks: every conversion whose product is a food.
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                CookingStation station = prefab != null ? prefab.GetComponent<CookingStation>() : null;
                if (station?.m_conversion == null)
                {
                    continue;
                }
                foreach (CookingStation.ItemConversion c in station.m_conversion)
                {
                    ItemDrop.ItemData product = c?.m_to?.m_itemData;
                    if (Feeds(product))
                    {
                        names.Add(product.m_shared.m_name);
                    }
                }
            }

            // and every crop's drop, because that is what the field has to ask for.
            Dictionary<string, ItemDrop.ItemData> items = new Dictionary<string, ItemDrop.ItemData>(StringComparer.Ordinal);
            // The first item registered under a shared name wins; a later prefab with the same
            // name is ignored.
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop.ItemData data = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
                if (data?.m_shared != null && !items.ContainsKey(data.m_shared.m_name))
                {
                    items[data.m_shared.m_name] = data;
                }
            }
            // Crop drops are looked up by their shared name, so a drop with no matching item, or
            // one that is raw, adds nothing.
            foreach (CropKind kind in CropCatalog.All())
            {
                foreach (string drop in kind.DropNames)
                {
                    if (items.TryGetValue(drop, out ItemDrop.ItemData data) && Feeds(data))
                    {
                        names.Add(drop);
                    }
                }
            }

            Cached.AddRange(names.OrderBy(name => name, StringComparer.Ordinal));
            return Cached;
        }

        /// <summary>
        /// An edible thing - and not one that is raw, which is the wall `SettlerMeals` keeps: growing
        /// things are food here too, so food alone would decorate a turnip.
        /// </summary>
        internal static bool Feeds(ItemDrop.ItemData item)
        {
            // All four must hold: not a listed raw crop, a consumable, and giving at least one of
            // health, stamina or eitr above zero.
            return item?.m_shared != null
                && !SettlerMeals.RawCrops.Contains(item.m_shared.m_name)
                && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f);
        }

        /// <summary>
        /// What this one will ask for: the identity's own number, down a list of what the settlement
        /// has in stock.
        ///
        /// Returns null when there is nothing edible to choose from.
        /// </summary>
        internal static string Choose(SettlerController settler)
        {
            // Only foods the settlement holds at least one of count, so the choice can change as
            // stock comes and goes.
            List<string> afforded = All().Where(name => SettlementStock.Count(settler, name) > 0).ToList();
            if (afforded.Count == 0)
            {
                return null;
            }
            // The mask clears the sign bit so the modulo is never negative; the same identity and
            // stock always give the same food. With three foods afforded and n = 10, the pick is
            // index 1.
            int n = (settler.StableIdentity.GetHashCode() ^ 0x5F00D) & 0x7FFFFFFF;
            return afforded[n % afforded.Count];
        }
    }
}
