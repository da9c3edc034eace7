namespace Innangard.Merchant;

using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One tradeable item: its prefab name, base price in coins, the world tier it belongs to and its kind.
/// </summary>
internal sealed class Goods
{
    internal readonly string Prefab;
    internal readonly int Base;
    internal readonly int Tier;
    internal readonly GoodsKind Kind;

    internal Goods(string prefab, int basePrice, int tier, GoodsKind kind)
    {
        Prefab = prefab;
        Base = basePrice;
        Tier = tier;
        Kind = kind;
    }
}

internal static class MerchantGoods
{
    internal const int KindCount = 5;

    /// <summary>The global keys that mark world progress; the index of the last one set is the world
    /// tier, and index 0 (no key) is the start of the game.</summary>
    internal static readonly string[] TierKeys =
    { "", "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
        "defeated_goblinking", "defeated_queen", "defeated_fader" };

    /// <summary>
    /// The goods that exist, with their base price, tier and kind.
    /// </summary>
    private static readonly Goods[] Table =
    [
        new("Wood", 1, 0, GoodsKind.Wood), new("Stone", 1, 0, GoodsKind.Stone), new("Flint", 1, 0, GoodsKind.Stone),
        new("Resin", 1, 0, GoodsKind.Monster), new("LeatherScraps", 1, 0, GoodsKind.Hide), new("Feathers", 1, 0, GoodsKind.Meat),
        new("BoneFragments", 1, 0, GoodsKind.Monster), new("Raspberry", 1, 0, GoodsKind.Forage), new("Mushroom", 1, 0, GoodsKind.Forage),
        new("Dandelion", 1, 0, GoodsKind.Forage), new("RawMeat", 2, 0, GoodsKind.Meat), new("NeckTail", 2, 0, GoodsKind.Meat),
        new("Fish1", 2, 0, GoodsKind.Meat), new("DeerHide", 2, 0, GoodsKind.Hide), new("DeerMeat", 3, 0, GoodsKind.Meat),
        new("Honey", 3, 0, GoodsKind.Forage), new("CookedMeat", 4, 0, GoodsKind.Food), new("CookedDeerMeat", 5, 0, GoodsKind.Food),
        new("FishCooked", 4, 0, GoodsKind.Food),
        new("FineWood", 2, 1, GoodsKind.Wood), new("RoundLog", 2, 1, GoodsKind.Wood), new("Coal", 2, 1, GoodsKind.Stone),
        new("CopperOre", 2, 1, GoodsKind.Ore), new("TinOre", 2, 1, GoodsKind.Ore), new("Blueberries", 1, 1, GoodsKind.Forage),
        new("Thistle", 2, 1, GoodsKind.Forage), new("MushroomYellow", 2, 1, GoodsKind.Forage), new("GreydwarfEye", 1, 1, GoodsKind.Monster),
        new("CarrotSeeds", 2, 1, GoodsKind.Farm), new("Carrot", 2, 1, GoodsKind.Farm), new("Copper", 4, 1, GoodsKind.Metal),
        new("Tin", 4, 1, GoodsKind.Metal), new("TrollHide", 6, 1, GoodsKind.Hide), new("Bronze", 8, 1, GoodsKind.Metal),
        new("SurtlingCore", 8, 1, GoodsKind.Monster), new("QueensJam", 8, 1, GoodsKind.Food), new("CarrotSoup", 10, 1, GoodsKind.Food),
        new("Guck", 3, 2, GoodsKind.Monster), new("Bloodbag", 2, 2, GoodsKind.Monster), new("Entrails", 2, 2, GoodsKind.Meat),
        new("Ooze", 2, 2, GoodsKind.Monster), new("Chitin", 4, 2, GoodsKind.Monster), new("TurnipSeeds", 3, 2, GoodsKind.Farm),
        new("Turnip", 3, 2, GoodsKind.Farm), new("ElderBark", 4, 2, GoodsKind.Wood), new("IronScrap", 4, 2, GoodsKind.Ore),
        new("SerpentMeat", 6, 2, GoodsKind.Meat), new("Iron", 10, 2, GoodsKind.Metal), new("TurnipStew", 12, 2, GoodsKind.Food),
        new("Obsidian", 3, 3, GoodsKind.Stone), new("OnionSeeds", 4, 3, GoodsKind.Farm), new("Onion", 4, 3, GoodsKind.Farm),
        new("WolfMeat", 5, 3, GoodsKind.Meat), new("WolfPelt", 6, 3, GoodsKind.Hide), new("Crystal", 6, 3, GoodsKind.Stone),
        new("SilverOre", 6, 3, GoodsKind.Ore), new("CookedWolfMeat", 9, 3, GoodsKind.Food), new("Silver", 15, 3, GoodsKind.Metal),
        new("Cloudberry", 2, 4, GoodsKind.Forage), new("Barley", 3, 4, GoodsKind.Farm), new("Flax", 3, 4, GoodsKind.Farm),
        new("Needle", 4, 4, GoodsKind.Monster), new("Tar", 5, 4, GoodsKind.Monster), new("BarleyFlour", 5, 4, GoodsKind.Farm),
        new("LoxMeat", 8, 4, GoodsKind.Meat), new("LinenThread", 8, 4, GoodsKind.Hide), new("LoxPelt", 12, 4, GoodsKind.Hide),
        new("CookedLoxMeat", 14, 4, GoodsKind.Food), new("Bread", 15, 4, GoodsKind.Food), new("BlackMetalScrap", 8, 4, GoodsKind.Ore),
        new("BlackMetal", 20, 4, GoodsKind.Metal),
        new("MushroomMagecap", 6, 5, GoodsKind.Forage), new("MushroomJotunPuffs", 6, 5, GoodsKind.Forage), new("BugMeat", 6, 5, GoodsKind.Meat),
        new("RoyalJelly", 8, 5, GoodsKind.Monster), new("YggdrasilWood", 8, 5, GoodsKind.Wood), new("JuteRed", 8, 5, GoodsKind.Hide),
        new("Carapace", 10, 5, GoodsKind.Monster), new("Softtissue", 10, 5, GoodsKind.Monster), new("Sap", 10, 5, GoodsKind.Monster),
        new("ScaleHide", 12, 5, GoodsKind.Hide), new("Eitr", 25, 5, GoodsKind.Monster),
        new("Grausten", 8, 6, GoodsKind.Stone), new("MushroomSmokePuff", 8, 6, GoodsKind.Forage), new("Fiddleheadfern", 8, 6, GoodsKind.Forage),
        new("Vineberry", 8, 6, GoodsKind.Forage), new("AsksvinMeat", 10, 6, GoodsKind.Meat), new("VoltureMeat", 10, 6, GoodsKind.Meat),
        new("Blackwood", 10, 6, GoodsKind.Wood), new("FlametalOreNew", 14, 6, GoodsKind.Ore), new("AskHide", 15, 6, GoodsKind.Hide),
        new("Flametal", 40, 6, GoodsKind.Metal),
        new("Frostwood", 12, 7, GoodsKind.Wood),
        new("Amber", 5, 0, GoodsKind.Valuable), new("AmberPearl", 10, 0, GoodsKind.Valuable), new("Ruby", 20, 0, GoodsKind.Valuable),
        new("SilverNecklace", 30, 0, GoodsKind.Valuable),
    ];

    /// <summary>
    /// Keys are case-sensitive. If a prefab were listed twice, the later entry would win.
    /// </summary>
    private static readonly Dictionary<string, Goods> ByPrefab = BuildIndex();

    private static Dictionary<string, Goods> BuildIndex()
    {
        Dictionary<string, Goods> index = new(StringComparer.Ordinal);
        foreach (Goods goods in Table)
        {
            index[goods.Prefab] = goods;
        }

        return index;
    }

    internal static IReadOnlyList<Goods> All => Table;

    /// <summary>
    /// A null or unknown prefab gives null instead of throwing.
    /// </summary>
    internal static Goods Of(string prefab) => prefab != null && ByPrefab.TryGetValue(prefab, out Goods goods) ? goods : null;

    /// <summary>What kinds of goods a merchant sells. The butcher sells meat and hide, the woodsman
    /// wood and stone, the miner ore, metal and stone, the grocer farm produce, forage and food;
    /// any other merchant sells everything but valuables.</summary>
    internal static bool Sells(MerchantKind kind, GoodsKind goods) => kind switch
    {
        MerchantKind.Butcher => goods is GoodsKind.Meat or GoodsKind.Hide,
        MerchantKind.Woodsman => goods is GoodsKind.Wood or GoodsKind.Stone,
        MerchantKind.Miner => goods is GoodsKind.Ore or GoodsKind.Metal or GoodsKind.Stone,
        MerchantKind.Grocer => goods is GoodsKind.Farm or GoodsKind.Forage or GoodsKind.Food,
        _ => goods != GoodsKind.Valuable,
    };

    /// <summary>Whether a merchant buys a kind of goods from the player. Every merchant buys
    /// valuables.</summary>
    internal static bool Wants(MerchantKind kind, GoodsKind goods)
    {
        // Checked before the switch, so every merchant, including the fallback kind, buys
        // valuables.
        if (goods == GoodsKind.Valuable)
        {
            return true;
        }

        // Each of the four named merchants buys only kinds it does not sell. The fallback sells
        // and buys Monster, Ore and Forage alike.
        return kind switch
        {
            MerchantKind.Butcher => goods is GoodsKind.Food or GoodsKind.Forage or GoodsKind.Farm,
            MerchantKind.Woodsman => goods is GoodsKind.Ore or GoodsKind.Monster or GoodsKind.Hide,
            MerchantKind.Miner => goods is GoodsKind.Meat or GoodsKind.Hide or GoodsKind.Food,
            MerchantKind.Grocer => goods is GoodsKind.Wood or GoodsKind.Meat or GoodsKind.Hide,
            _ => goods is GoodsKind.Monster or GoodsKind.Ore or GoodsKind.Forage,
        };
    }

    /// <summary>How far along in the game the world is: the index of the last progress key that is
    /// set, or 0 when none is.</summary>
    internal static int WorldTier()
    {
        int tier = 0;
        // Outside a loaded world there is no zone system, and the tier stays 0.
        if (ZoneSystem.instance == null)
        {
            return tier;
        }

        // The loop does not stop early, so the highest index that is set wins even when earlier
        // keys are missing.
        for (int i = 1; i < TierKeys.Length; i++)
        {
            if (ZoneSystem.instance.GetGlobalKey(TierKeys[i]))
            {
                tier = i;
            }
        }

        return tier;
    }

    /// <summary>The sell price: the base times the configured sell multiplier, discounted per
    /// settlement rank above the first (up to three ranks), and never below the base plus one.</summary>
    internal static int AskPrice(Goods goods, int rank)
    {
        // Ranks of 1 or less get no discount, and any rank above 4 counts as 4. With the default
        // 0.05, rank 3 takes 10% off. A null config entry falls back to the default shown.
        float discount = Mathf.Clamp(rank - 1, 0, 3) * Mathf.Max(0f, InnConfig.MerchantRankDiscount?.Value ?? 0.05f);
        // The sell multiplier never drops below 1.
        float sellPrice = Mathf.Max(1f, InnConfig.MerchantSellPrice?.Value ?? 2f);
        // Base 10, multiplier 2, rank 3 gives round(10 × 2 × 0.9) = 18. The factor is held at 0
        // even if the discount exceeds 100%.
        int price = Mathf.RoundToInt(goods.Base * sellPrice * Mathf.Max(0f, 1f - discount));
        // A merchant always asks at least one coin above the base.
        return Mathf.Max(goods.Base + 1, price);
    }

    /// <summary>What a merchant pays for an item at the configured buy rate, dropping towards half
    /// once more than half the cap has been sold.</summary>
    internal static int PayPrice(int basePrice, int sold, int cap, bool wanderer, GoodsKind kind)
    {
        // The buy rate is held at 0.01 or more, so a zero or negative setting still pays
        // something.
        float price = basePrice * Mathf.Max(0.01f, InnConfig.MerchantBuyPrice?.Value ?? 1f);
        if (wanderer && kind == GoodsKind.Valuable)
        {
            // Wanderers pay 20% more for valuables only.
            price *= 1.2f;
        }

        // With a cap of 20, the price holds until 10 are sold. At 15 it pays 75%, and from 20 on
        // it pays 50%.
        int floor = Mathf.Max(1, cap / 2);
        if (sold > floor)
        {
            // With a cap of 1, cap - floor is 0, and the Max keeps the division defined.
            float fraction = Mathf.Clamp01((sold - floor) / (float)Mathf.Max(1, cap - floor));
            price *= 1f - (0.5f * fraction);
        }

        // Never pays less than one coin.
        return Mathf.Max(1, Mathf.RoundToInt(price));
    }

    /// <summary>
    /// What the game itself values an item at; falls back to the table's base price where the item
    /// is missing or has no value.
    /// </summary>
    internal static int ValuableBase(Goods goods)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(goods.Prefab) : null;
        // A game value of 0 counts as "no value" and falls back to the table.
        int game = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_value ?? 0 : 0;
        return game > 0 ? game : goods.Base;
    }

    /// <summary>Whether the prefab resolves in this install.</summary>
    internal static bool Exists(string prefab)
        => ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(prefab) != null;

    /// <summary>The item's shared game data, or null if absent.</summary>
    internal static ItemDrop.ItemData.SharedData Shared(string prefab)
    {
        GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        return item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
    }

    /// <summary>Units per lot: cheap goods in bundles.</summary>
    internal static int LotOf(Goods goods) => Mathf.Clamp(Mathf.RoundToInt(12f / goods.Base), 1, 20);

    /// <summary>How many of an item a merchant will take, scaled by the configured buy amount.</summary>
    internal static int CapOf(Goods goods)
    {
        float rate = Mathf.Max(0.01f, InnConfig.MerchantBuysAmount?.Value ?? 1f);
        // Before the rate, base 1 gives 60 (80 clamped), base 10 gives 8, and base 40 gives 2. The
        // result is never below 1.
        return Mathf.Max(1, Mathf.RoundToInt(Mathf.Clamp(Mathf.RoundToInt(80f / goods.Base), 2, 60) * rate));
    }
}

/// <summary>
/// The body of a merchant: a humanoid whose hover name and text show the kind of merchant stored on it.
/// </summary>
internal sealed class MerchantBody : Humanoid
{
    public override string GetHoverName()
        => Title(Kind());

    public override string GetHoverText()
        => "<color=orange>" + Title(Kind()) + "</color>\n"
        + Localization.instance.Localize("$inn_merchant_kind_" + Kind() + "_desc")
        + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $inn_merchant_trade");

    /// <summary>
    /// The localized title template takes the localized kind name in place of {0}.
    /// </summary>
    internal static string Title(int kind)
        => Localization.instance.Localize("$inn_merchant_titled").Replace("{0}", Localization.instance.Localize("$inn_merchant_kind_" + kind));

    private int Kind()
    {
        ZNetView view = GetComponent<ZNetView>();
        // Without a valid network view the kind reads as 0.
        return view != null && view.IsValid() ? view.GetZDO().GetInt("inn_merchant_kind", 0) : 0;
    }
}

/// <summary>
/// A simple brain: walks to its goal if it has one and, once there, faces the given point.
/// </summary>
internal sealed class MerchantAI : BaseAI
{
    internal Vector3? Goal;
    internal Vector3? FaceTowards;
    internal bool Arrived;

    public override bool UpdateAI(float dt)
    {
        // When the base AI declines this update, Arrived keeps its previous value.
        if (!base.UpdateAI(dt))
        {
            return false;
        }

        // With no goal he stands still and never turns to face anything.
        if (!Goal.HasValue)
        {
            StopMoving();
            return true;
        }

        // Only reaching the goal turns him to face the given point.
        Arrived = MoveTo(dt, Goal.Value, 0.8f, false);
        if (Arrived)
        {
            StopMoving();
            if (FaceTowards.HasValue)
            {
                LookAt(FaceTowards.Value);
            }
        }

        return true;
    }
}
