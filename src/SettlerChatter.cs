/*
 * Picks what a settler says to itself and registers the monologue lines it can pick from. Register
 * fills SettlerLines' monologue book with weighted line sets, each gated by a fact test over event
 * reasons, mood band, trait, role or skill. Pick builds the speaker's facts and lets SettlerLines
 * choose a line given the speaker's record of lines already said. It then notes the key and
 * returns the addressed text. Moment builds a key for a line tied to a named moment.
 */
using System;

namespace Innangard
{
    internal static class SettlerChatter
    {
        /// <summary>
        /// Relative weights: event lines outrank mood, trait, role and veteran lines, and single
        /// events may carry their own weight, such as 70 for a lost friend.
        /// </summary>
        private const int EventWeight = 45;

        private const int MoodWeight = 25;

        private const int TraitWeight = 15;

        private const int RoleWeight = 15;

        private const int VeteranWeight = 12;

        /// <summary>
        /// Returned when no line qualifies; it is already a complete key with $ and a variant
        /// number, unlike the bare prefixes passed to Monologue.
        /// </summary>
        private const string Fallback = "$inn_line_mood_neutral_1";

        internal static string Pick(SettlerController speaker, SettlerRole role)
        {
            LineFacts facts = LineFacts.For(speaker, role, null);
            // A failed choice returns the fallback without noting anything on the speaker's voice.
            if (!SettlerLines.Choose(SettlerLines.MonologueBook, facts, speaker.Voice.Said,
                    out LineChoice choice))
            {
                return Fallback;
            }

            speaker.Voice.Note(choice.Key);
            // A line about a subject is marked told only when the speaker is watched and the
            // choice carries a saga; AboutSaga?. skips the mark when the saga is null.
            if (choice.About != null && SettlerSimulation.Watched(speaker))
            {
                choice.AboutSaga?.MarkTold(choice.About);
            }

            return SettlerTalk.Addressed(choice.Key, choice.Fill);
        }

        /// <summary>
        /// Registers variants lines under prefix that apply when the facts include the given reason
        /// key.
        /// </summary>
        private static void Event(string reason, string prefix, int variants, int weight)
        {
            SettlerLines.Monologue(prefix, variants, weight).When(Facts.Reason(reason));
        }

        private static readonly SettlerRole[] Trades =
        {
            SettlerRole.Lumberjack, SettlerRole.Guard, SettlerRole.Caretaker, SettlerRole.Miner,
            SettlerRole.Farmer, SettlerRole.Cook, SettlerRole.Forager, SettlerRole.Hunter, SettlerRole.Smith
        };

        internal static void Register()
        {
            Event("$inn_because_missed_sleep", "inn_line_event_missed_sleep", 3, EventWeight);
            Event("$inn_because_no_bed", "inn_line_event_no_bed", 3, EventWeight);
            Event("$inn_because_bed_in_open", "inn_line_event_bed_in_open", 3, EventWeight);
            Event("$inn_because_crowded_house", "inn_line_event_crowded_house", 3, EventWeight);
            Event("$inn_because_scattered_workshop", "inn_line_event_scattered_workshop", 3, EventWeight);
            Event("$inn_because_good_workshop", "inn_line_event_good_workshop", 2, 22);
            Event("$inn_reason_lost_friend", "inn_line_event_lost_friend", 3, 70);
            Event("$inn_reason_frithstone_struck", "inn_line_event_frithstone_struck", 2, 55);
            Event("$inn_reason_walls_broken", "inn_line_event_walls_broken", 3, EventWeight);
            Event("$inn_reason_held", "inn_line_event_held", 3, EventWeight);
            Event("$inn_reason_watchful_night", "inn_line_event_watchful_night", 2, 22);
            Event("$inn_because_unequipped", "inn_line_event_unequipped", 3, EventWeight);
            Event("$inn_because_comfortable", "inn_line_event_comfortable", 2, 22);

            Event("$inn_because_new_home", "inn_line_event_new_home", 2, EventWeight);
            Event("$inn_because_rested", "inn_line_event_rested", 2, 22);

            // Either missed meal counts as hungry, and fed lines need a meal with no missed one,
            // so a settler who had dinner but skipped breakfast gets hungry lines, not fed ones.
            LineFact hungry = Facts.AnyReason("$inn_because_missed_dinner",
                "$inn_because_missed_breakfast");
            SettlerLines.Monologue("inn_line_event_hungry", 3, EventWeight).When(hungry);
            LineFact fed = Facts.AnyReason("$inn_because_had_dinner", "$inn_because_had_breakfast");
            SettlerLines.Monologue("inn_line_event_fed", 2, 22f)
                .When(f => fed(f) && !hungry(f));

            // Mood bands split at 20, 40, 60 and 80, with the outer bands left open through
            // int.MinValue and int.MaxValue.
            SettlerLines.Monologue("inn_line_mood_veryhappy", 4, MoodWeight).When(Facts.Mood(80, int.MaxValue));
            SettlerLines.Monologue("inn_line_mood_happy", 4, MoodWeight).When(Facts.Mood(60, 80));
            SettlerLines.Monologue("inn_line_mood_neutral", 4, MoodWeight).When(Facts.Mood(40, 60));
            SettlerLines.Monologue("inn_line_mood_unhappy", 4, MoodWeight).When(Facts.Mood(20, 40));
            SettlerLines.Monologue("inn_line_mood_miserable", 4, MoodWeight).When(Facts.Mood(int.MinValue, 20));

            // Every trait except None gets lines keyed by its lower-cased enum name.
            foreach (SettlerTrait trait in (SettlerTrait[])Enum.GetValues(typeof(SettlerTrait)))
            {
                if (trait != SettlerTrait.None)
                {
                    SettlerLines.Monologue("inn_line_trait_" + trait.ToString().ToLowerInvariant(), 2, TraitWeight)
                        .When(Facts.Trait(trait));
                }
            }


            // Only the nine roles in Trades get role lines; for example SettlerRole.Lumberjack
            // yields the prefix inn_line_role_lumberjack.
            foreach (SettlerRole role in Trades)
            {
                SettlerLines.Monologue("inn_line_role_" + role.ToString().ToLowerInvariant(), 2, RoleWeight)
                    .When(Facts.Role(role));
            }

            SettlerLines.Monologue("inn_line_veteran", 2, VeteranWeight).When(Facts.SkillAtLeast(25));
        }

        /// <summary>
        /// Random.Range with int bounds excludes the maximum, so the suffix is 1 or 2: Moment("x")
        /// gives $inn_line_moment_x_1 or $inn_line_moment_x_2.
        /// </summary>
        internal static string Moment(string moment)
        {
            return "$inn_line_moment_" + moment + "_" + UnityEngine.Random.Range(1, 3);
        }
    }
}
