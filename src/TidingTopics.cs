/*
 * Registers seven monologue lines whose conditions draw on recent tidings or saga entries. Each
 * line is built by chaining When or About conditions, an optional Where filter and a Filling that
 * supplies the subject spoken in the line. Everyday combines several facts into one that needs all
 * of them, so a single When can carry a whole set of conditions.
 */
using System.Linq;
using static Innangard.Facts;

namespace Innangard
{
    // Line tiers for informed voices: saga gifts, struck history, and village
    // tidings already reach settlers, but not as speakable remarks.
    internal static class TidingTopics
    {
        /// <summary>
        /// These tiers are passed as the third argument to Monologue: Big for the boss line, News
        /// for the named caravan, merchant and building lines, and Small for the rest.
        /// </summary>
        private const int Big = 45;
        private const int News = 30;
        private const int Small = 25;

        internal static void Register()
        {
            SettlerLines.Monologue("inn_line_news_boss", 3, Big)
                .When(Tiding(TidingKind.BossFelled, 2))
                .When(HereFor(new[] { TidingKind.BossFelled }))
                .When(TidingNamed(TidingKind.BossFelled))
                .Filling((f, entry) => f.LatestTiding(TidingKind.BossFelled)?.Subject);
            SettlerLines.Monologue("inn_line_news_caravan_from", 2, News)
                .When(Everyday(
                    Tiding(TidingKind.CaravanArrived, 1),
                    HereFor(new[] { TidingKind.CaravanArrived }),
                    TidingNamed(TidingKind.CaravanArrived)))
                .Filling((f, entry) => f.LatestTiding(TidingKind.CaravanArrived)?.Subject);
            // Unlike the line above, this one does not require TidingNamed, so it can still be
            // said when the caravan has no name to fill in.
            SettlerLines.Monologue("inn_line_news_caravan", 2, Small)
                .When(Everyday(
                    Tiding(TidingKind.CaravanArrived, 1),
                    HereFor(new[] { TidingKind.CaravanArrived })));
            SettlerLines.Monologue("inn_line_news_merchant", 3, News)
                .When(Everyday(
                    Tiding(TidingKind.MerchantArrived, 1),
                    HereFor(new[] { TidingKind.MerchantArrived })));
            SettlerLines.Monologue("inn_line_news_built", 3, News)
                .When(Everyday(
                    AnyTiding(2, new[] { TidingKind.PlanBuilt, TidingKind.PlayerBuilt }),
                    HereFor(new[] { TidingKind.PlanBuilt, TidingKind.PlayerBuilt })));
            SettlerLines.Monologue("inn_line_saga_gift", 2, Small)
                .About(SagaKind.GiftFromPlayer, 2)
                .Where(entry => !string.IsNullOrEmpty(entry.Subject))
                .Filling((f, entry) => entry?.Subject);
            SettlerLines.Monologue("inn_line_saga_struck", 2, Small)
                .About(SagaKind.StruckByPlayer, 3)
                .Where(entry => !string.IsNullOrEmpty(entry.Subject))
                .Filling((f, entry) => entry?.Subject);
        }

        // A fact that holds only when every one of the given facts holds.
        private static LineFact Everyday(params LineFact[] all)
        {
            // Checks the facts in order and stops at the first one that fails; an empty list of
            // facts gives true.
            return new LineFact(f =>
            {
                foreach (LineFact fact in all)
                    if (!fact(f)) return false;
                return true;
            });
        }
    }
}
