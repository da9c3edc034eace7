namespace Innangard;

// The small, lasting differences between one settler and the next. Each changes one
// consequential number - and no more.
internal static class SettlerTraits
{
    // The traits a new settler is drawn from.
    internal static readonly SettlerTrait[] Assignable = new[]
    {
        SettlerTrait.Hardy,
        SettlerTrait.Brave,
        SettlerTrait.Timid,
        SettlerTrait.Diligent,
        SettlerTrait.Sluggard,
        SettlerTrait.Gluttonous,
        SettlerTrait.Sociable,
        SettlerTrait.Solitary,
    };

    internal static SettlerTrait FromSeed(int seed)
    {
        // Clearing the sign bit keeps the index non-negative for negative seeds, where a plain %
        // would give a negative result.
        int index = seed & int.MaxValue;
        // The order of Assignable decides which trait a seed gives, so reordering or extending it
        // changes the traits of existing seeds.
        return Assignable[index % Assignable.Length];
    }

    /// <summary>
    /// The key is built from the enum name, so renaming a trait breaks its localization.
    /// </summary>
    internal static string NameKey(SettlerTrait trait) => "$inn_trait_" + trait.ToString().ToLowerInvariant();
    internal static string DescriptionKey(SettlerTrait trait) => "$inn_trait_" + trait.ToString().ToLowerInvariant() + "_desc";

    // Scales the settler's working-progress steps and its gathered haul.
    internal static float WorkSpeed(SettlerTrait trait) => trait switch
    {
        SettlerTrait.Diligent => 1.15f,
        SettlerTrait.Sluggard => 0.88f,
        _ => 1f,
    };

    // Scales the settler's wound clock - how long a lost fight lasts. A hardy settler can
    // take a deal more punishment.
    internal static float MaxHealth(SettlerTrait trait) => trait == SettlerTrait.Hardy ? 1.25f : 1f;

    // Scales the point at which a wounded settler turns for home: below 1 it endures longer,
    // above 1 it seeks safety sooner. A brave or hardy settler fights past the usual point
    // of retreat, a timid one gives up earlier.
    internal static float RetreatThreshold(SettlerTrait trait) => trait switch
    {
        SettlerTrait.Brave => 0.5f,
        SettlerTrait.Timid => 1.6f,
        SettlerTrait.Hardy => 0.8f,
        _ => 1f,
    };

    // How much a good meal matters to this settler next to a neutral one.
    internal static float MealWeight(SettlerTrait trait) => trait == SettlerTrait.Gluttonous ? 1.5f : 1f;

    // How much company matters to this settler.
    internal static float SocialWeight(SettlerTrait trait) => trait switch
    {
        SettlerTrait.Sociable => 2f,
        SettlerTrait.Solitary => 0f,
        _ => 1f,
    };

    // How strongly the settler weighs threat: a brave one ignores it, a timid one doubles it.
    internal static float ThreatWeight(SettlerTrait trait) => trait switch
    {
        SettlerTrait.Brave => 0f,
        SettlerTrait.Timid => 2f,
        _ => 1f,
    };

    // Daily morale the trait brings.
    internal static float DailyMorale(SettlerTrait trait) => trait switch
    {
        SettlerTrait.Sluggard => 1f,
        SettlerTrait.Solitary => 3f,
        _ => 0f,
    };
}
