namespace Innangard
{
    // Personality: a small set of traits assigned once at recruiting and never
    // changed. Each trait is a plain multiplier: small, legible, and stated in
    // the character report. The trait is state, but its numeric effects are
    // pure functions of the trait.
    internal static class SettlerTraits
    {
        internal static readonly SettlerTrait[] Assignable =
            { SettlerTrait.Hardy, SettlerTrait.Brave, SettlerTrait.Timid,
              SettlerTrait.Diligent, SettlerTrait.Sluggard,
              SettlerTrait.Gluttonous, SettlerTrait.Sociable,
              SettlerTrait.Solitary };

        internal static SettlerTrait FromSeed(int seed)
        {
            // Clearing the sign bit keeps the index non-negative. Seed -1 becomes 2147483647, and
            // 2147483647 % 8 = 7, giving Solitary. Reordering Assignable changes which trait every
            // seed yields.
            int positive = seed & int.MaxValue;
            return Assignable[positive % Assignable.Length];
        }

        internal static string NameKey(SettlerTrait trait)
        {
            // Keys follow the enum name, so Gluttonous gives "$inn_trait_gluttonous".
            // DescriptionKey adds "_desc".
            return "$inn_trait_" + trait.ToString().ToLowerInvariant();
        }

        internal static string DescriptionKey(SettlerTrait trait)
        {
            return "$inn_trait_" + trait.ToString().ToLowerInvariant() + "_desc";
        }

        // ── Effects: flat multipliers, inert for a trait that leaves one alone.

        // Work pace, so > 1 works faster: a diligent settler fills his hands
        // sooner, a sluggard later.
        internal static float WorkSpeed(SettlerTrait trait)
        {
            switch (trait)
            {
                case SettlerTrait.Diligent: return 1.15f;
                case SettlerTrait.Sluggard: return 0.88f;
                default: return 1f;
            }
        }

        internal static float MaxHealth(SettlerTrait trait)
        {
            // Hardy raises health by a quarter. Every other trait leaves it at 1.
            return trait == SettlerTrait.Hardy ? 1.25f : 1f;
        }

        // How hurt a settler can be before it quits the fight, as a multiplier
        // on the group's own threshold.
        internal static float RetreatThreshold(SettlerTrait trait)
        {
            // Each branch tests a different trait, so their order does not matter. With a group
            // threshold of 0.3: brave 0.15, timid 0.48, hardy 0.24.
            if (trait == SettlerTrait.Brave) return 0.5f;
            if (trait == SettlerTrait.Timid) return 1.6f;
            if (trait == SettlerTrait.Hardy) return 0.8f;
            return 1f;
        }

        // How much a meal weighs for the settler: a gluttonous settler grows
        // hungrier at the same clock.
        internal static float MealWeight(SettlerTrait trait)
        {
            // A gluttonous settler counts a meal at 1.5. A need of 10 weighs 15.
            return trait == SettlerTrait.Gluttonous ? 1.5f : 1f;
        }

        // How strongly a settler seeks company: sociable twice as much,
        // solitary not at all.
        internal static float SocialWeight(SettlerTrait trait)
        {
            switch (trait)
            {
                case SettlerTrait.Sociable: return 2f;
                // Zero, not merely small: anything multiplied by this vanishes for a solitary
                // settler.
                case SettlerTrait.Solitary: return 0f;
                default: return 1f;
            }
        }

        // How loudly a settler hears a threat: a brave one not at all, a timid
        // one twice as much.
        internal static float ThreatWeight(SettlerTrait trait)
        {
            switch (trait)
            {
                // Brave zeroes the threat weight, just as Solitary zeroes company.
                case SettlerTrait.Brave: return 0f;
                case SettlerTrait.Timid: return 2f;
                default: return 1f;
            }
        }

        // A daily morale bonus some traits grant.
        internal static float DailyMorale(SettlerTrait trait)
        {
            switch (trait)
            {
                // Only these two traits gain daily morale. All others get 0.
                case SettlerTrait.Sluggard: return 1f;
                case SettlerTrait.Solitary: return 3f;
                default: return 0f;
            }
        }
    }
}
