namespace Innangard
{
    // Bond lines: a settler names a friend it remembers, misses one who is
    // away or greets one who came back, grumbles about a grudge, and talks
    // with a friend about what they shared.
    internal static class BondTopics
    {
        /// <summary>
        /// Missing a friend (50) outranks a returning one (40). Naming a friend (20) sits just
        /// above grumbling (15).
        /// </summary>
        const int Friend = 20, Missing = 50, Back = 40, Grumble = 15,
                  Ask = 30, Shared = 40;

        internal static void Register()
        {
            SettlerLines.Monologue("inn_line_friend", 4, Friend)
                .When(Facts.HasFriend).Filling((f, entry) => f.FriendName);
            SettlerLines.Monologue("inn_line_friend_gone", 3, Missing)
                .When(Facts.FriendAway).Filling((f, entry) => f.FriendAwayName);
            // Only entries with a subject qualify. Filling still guards against a null entry.
            SettlerLines.Monologue("inn_line_friend_back", 3, Back)
                .About(SagaKind.Reunited, 2)
                .Where(entry => !string.IsNullOrEmpty(entry.Subject))
                .Filling((f, entry) => entry == null ? null : entry.Subject);
            SettlerLines.Monologue("inn_line_grudge", 3, Grumble)
                .When(Facts.HasGrudge).Filling((f, entry) => f.DislikedName);
            SettlerLines.Exchange("friend_ask", 3, Ask)
                .When(Facts.FriendOfListener);
            SettlerLines.Exchange("friend_raid", 2, Shared)
                .When(Facts.FriendOfListener).When(Facts.SharedRaid);
            // At 50, a reunion shared with the listener beats a shared raid at 40.
            SettlerLines.Exchange("friend_back", 2, Shared + 10)
                .When(Facts.FriendOfListener).When(Facts.ReunitedWithListener);
            // Grumble + 15 makes 30, so a disliked listener draws this more than a private
            // grumble.
            SettlerLines.Exchange("grudge", 1, Grumble + 15)
                .When(Facts.ListenerDisliked);
        }
    }
}
