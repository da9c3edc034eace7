/*
 * Registers settler talk lines with SettlerLines. It adds one origin monologue for each id in
 * SettlerQuirks.OriginIds, then saga monologues and exchanges about the listener's saga, each with
 * a variant count and a weight. Lines that name someone are gated by HasSubject and filled by
 * Subject.
 */
namespace Innangard
{
    // Heritage: what a settler kept from who it was before it came here.
    internal static class QuirkTopics
    {
        // Small talk: the settler's old home.
        const int OldHome = 10;

        internal static void Register()
        {
            // The index i is cast straight to SettlerOrigin, so OriginIds must follow the enum's
            // order: the id at position 2 gets the line for origin value 2.
            for (int i = 0; i < SettlerQuirks.OriginIds.Length; i++)
                SettlerLines.Monologue(
                        "inn_line_origin_" + SettlerQuirks.OriginIds[i], 2, OldHome)
                    .When(Facts.Origin((SettlerOrigin)i));
        }
    }

    // Sagas: a settler's own past and its village's, and the listener's past
    // brought up in an exchange.
    //
    // inn_line_saga_arrived fills age from SagaEntry.Age, the count of days
    // roofed here.
    internal static class SagaTopics
    {
        /// <summary>
        /// The lost-friend line uses Grave + 10 = 60, which outranks death (50) and fresh fights
        /// (40).
        /// </summary>
        const int Fresh = 40, Grave = 50, Quiet = 30, LongAgo = 12, HomeName = 10;
        const int LongHereDays = 20;

        internal static void Register()
        {
            SettlerLines.Monologue("inn_line_saga_raid", 3, Fresh)
                .About(SagaKind.FoughtRaid, 3);
            SettlerLines.Monologue("inn_line_saga_raid_guard", 2, Fresh)
                .When(Facts.Role(SettlerRole.Guard))
                .About(SagaKind.FoughtRaid, 3);
            SettlerLines.Monologue("inn_line_saga_wounded", 2, Fresh)
                .About(SagaKind.Wounded, 3);
            SettlerLines.Monologue("inn_line_saga_died", 2, Grave)
                .About(SagaKind.Died, 5);
            SettlerLines.Monologue("inn_line_saga_died_by", 2, Grave)
                .About(SagaKind.Died, 5)
                .Where(HasSubject).Filling(Subject);
            SettlerLines.Monologue("inn_line_saga_grave", 2, Quiet)
                .About(SagaKind.RecoveredGrave, 2);
            SettlerLines.Monologue("inn_line_saga_skill", 2, Quiet)
                .About(SagaKind.SkillMilestone, 5);
            // This line needs a LostFriend entry with a named subject and a Number of exactly 1;
            // any other Number leaves the line unused.
            SettlerLines.Monologue("inn_line_saga_lost_friend", 3, Grave + 10)
                .About(SagaKind.LostFriend, 6)
                .Where(entry => HasSubject(entry) && entry.Number == 1).Filling(Subject);
            SettlerLines.Monologue("inn_line_saga_feast", 2, Quiet)
                .About(SagaKind.Feast, 2);
            SettlerLines.Monologue("inn_line_saga_tier", 2, Quiet)
                .About(SagaKind.TierRaised, 4);
            SettlerLines.Monologue("inn_line_saga_felled", 3, Fresh)
                .About(SagaKind.Felled, 4)
                .Where(HasSubject).Filling(Subject);
            SettlerLines.Monologue("inn_line_saga_built", 2, Quiet)
                .About(SagaKind.BuiltPlan, 3);
            SettlerLines.Monologue("inn_line_saga_job", 2, Quiet)
                .About(SagaKind.JobChanged, 3);
            // The line is filled with entry.Age at f.Today as a decimal string, so an age of 25
            // renders as "25".
            SettlerLines.Monologue("inn_line_saga_arrived", 2, LongAgo)
                .About(SagaKind.Arrived, 0)
                .Aged(LongHereDays)
                .Filling((f, entry) => entry.Age(f.Today).ToString());
            SettlerLines.Monologue("inn_line_home_name", 3, HomeName)
                .When(Facts.Named).Filling((f, entry) => f.SettlementName);
            // These exchanges draw on the listener's saga and reuse the weights of the matching
            // monologues.
            SettlerLines.Exchange("saga_wound", 2, Fresh)
                .AboutListenerSaga(SagaKind.Wounded, 3);
            SettlerLines.Exchange("saga_died", 2, Grave)
                .AboutListenerSaga(SagaKind.Died, 5);
            SettlerLines.Exchange("saga_skill", 1, Quiet)
                .AboutListenerSaga(SagaKind.SkillMilestone, 5);
            SettlerLines.Exchange("saga_felled", 1, Fresh)
                .AboutListenerSaga(SagaKind.Felled, 4);
        }

        /// <summary>
        /// This is the Where filter for lines that splice in a name, so a null or empty Subject
        /// never yields a line with a blank name.
        /// </summary>
        static bool HasSubject(SagaEntry entry) =>
            !string.IsNullOrEmpty(entry.Subject);

        /// <summary>
        /// A null entry yields null instead of throwing.
        /// </summary>
        static string Subject(LineFacts facts, SagaEntry entry) =>
            entry == null ? null : entry.Subject;
    }
}
