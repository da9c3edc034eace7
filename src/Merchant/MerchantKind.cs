namespace Innangard.Merchant;

/// <summary>Who comes to the stall. Stored and sent as the int; the wanderer is last and is the
/// clamp maximum.</summary>
internal enum MerchantKind
{
    Butcher,
    Woodsman,
    Miner,
    Grocer,
    Wanderer,
}

/// <summary>What kind of thing a piece of goods is, for who sells and who buys it.</summary>
internal enum GoodsKind
{
    Wood,
    Stone,
    Ore,
    Metal,
    Meat,
    Hide,
    Forage,
    Farm,
    Food,
    Monster,
    Valuable,
}
