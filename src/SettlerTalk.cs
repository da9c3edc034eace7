using System;
using UnityEngine;

namespace Innangard
{
    // Why settlers speak, and how two of them talk rather than announcing at the
    // player. What a settler says is consequence first: "docked" because its bed
    // lies in the open is true reasoning, not flavour pretending to be reasoning.
    // Nothing here draws; when a settler speaks is decided elsewhere.
    internal static class SettlerTalk
    {
        /// <summary>
        /// Not read anywhere in this file.
        /// </summary>
        internal const int Lines = 3;
        /// <summary>
        /// Unit separator control character. Render splits on its first occurrence, so a key must
        /// never contain it.
        /// </summary>
        internal const char NameMark = '\u001F';

        static readonly SettlerRole[] Trades =
        {
            SettlerRole.Lumberjack, SettlerRole.Guard, SettlerRole.Caretaker,
            SettlerRole.Farmer, SettlerRole.Cook, SettlerRole.Forager,
            SettlerRole.Hunter, SettlerRole.Builder, SettlerRole.Fisherman,
            SettlerRole.Smith,
        };

        // Events first, at the highest weight: when a settler has a real story to
        // give, it gives that one. Everything below is the filler that keeps a
        // fortnight's exchanges from going around in circles.
        const int EventWeight = 45, PairWeight = 25, MoodWeight = 20,
                  TraitWeight = 15, RoleWeight = 18, SmallTalkWeight = 8;

        /// <summary>
        /// Returns null when every exchange is rejected. The exchange just spoken, anything either
        /// settler has said, and anything already heard at this home are all refused.
        /// </summary>
        internal static string Choose(
            SettlerController opener, SettlerController answerer, string last)
        {
            LineFacts facts =
                LineFacts.For(opener, opener.CurrentRole, answerer);
            Vector3 home = opener.Home;

            if (!SettlerLines.Choose(
                    SettlerLines.ExchangeBook, facts,
                    exchange => exchange == last ||
                                opener.Voice.Said(exchange) ||
                                answerer.Voice.Said(exchange) ||
                                SettlerLines.HomeHad(home, exchange),
                    out LineChoice chosen))
                return null;

            // Recorded on both voices and on the home, so the next Choose from either side rejects
            // this exchange.
            opener.Voice.Note(chosen.Key);
            answerer.Voice.Note(chosen.Key);
            SettlerLines.HomeNote(home, chosen.Key);
            // The saga entry is marked told only when the line is about one and the opener passes
            // Watched. Otherwise the story stays available. AboutSaga may be null.
            if (chosen.About != null && SettlerSimulation.Watched(opener))
                chosen.AboutSaga?.MarkTold(chosen.About);

            return chosen.Key;
        }

        internal static string Key(string exchange, int line) =>
            "$" + exchange + "_" + (char)('a' + line);

        // A line aimed at a settler's name, sent as one string so both ends can
        // draw the same distinction: "name<mark>target". The mark carries the
        // name unsubstituted, and the substitution happens where the line is
        // spoken.
        internal static string Addressed(string key, string to) =>
            string.IsNullOrEmpty(to) ? key : key + NameMark + to;

        // A sent line may carry its own name, spliced in at this end: the saga's
        // stored words stay in the language they were written in, and changing a
        // name never strands an old entry with a dead key.
        internal static string Render(string published)
        {
            // Everything after the first mark is taken as the target, even if it holds another
            // mark.
            int mark = published.IndexOf(NameMark);
            if (mark < 0)
                return Localization.instance.Localize(published);
            string key = Localization.instance.Localize(published.Substring(0, mark));
            string to = published.Substring(mark + 1);
            // A target starting with "$" is itself a key and gets translated. A plain name passes
            // through unchanged.
            if (to.StartsWith("$", StringComparison.Ordinal))
                to = Localization.instance.Localize(to);
            // Only "{0}" is replaced. "Hail, {0}." with target "the smith" gives "Hail, the
            // smith.".
            return key.Replace("{0}", to);
        }

        internal static void Register()
        {
            // Why a settler is docked: the need it left unmet.
            Event("$inn_because_missed_sleep", "slept_badly", 3, EventWeight);
            Event("$inn_because_no_bed", "no_bed", 3, EventWeight);
            Event("$inn_because_bed_in_open", "bed_in_open", 2, EventWeight);
            Event("$inn_because_crowded_house", "crowded_house", 2, EventWeight);
            Event("$inn_because_scattered_workshop", "scattered_workshop", 2, EventWeight);
            // A good workshop weighs 22, below EventWeight, so any grievance above outweighs it.
            Event("$inn_because_good_workshop", "good_workshop", 1, 22);

            // Why it is home, and what it lived: the event lines.
            Event("$inn_reason_lost_friend", "lost_friend", 4, 70);
            // These two outrank every other event line: 70 and 55 against 45.
            Event("$inn_reason_frithstone_struck", "stone_struck", 3, 55);
            Event("$inn_reason_walls_broken", "walls_broken", 3, EventWeight);
            Event("$inn_reason_held", "held", 3, EventWeight);
            Event("$inn_reason_watchful_night", "watch_night", 3, 22);
            Event("$inn_because_unequipped", "unequipped", 3, EventWeight);

            // How the night went and what the day fed it.
            Event("$inn_because_rested", "rested", 2, 22);
            Event("$inn_because_comfortable", "comfortable", 2, 22);
            // One exchange for either shape of shared table, before either of
            // the meal exchanges: "dinner's on, then" is true either way.
            Event("$inn_because_social_meal", "shared_meal", 2, 22);
            // Either kind of good meal triggers the same exchange.
            SettlerLines.Exchange("good_meal", 2, 22f).When(Facts.AnyReason(
                "$inn_because_mixed_meal", "$inn_because_rich_meal"));
            // Hunger leads: a missed dinner is news whatever breakfast did.
            LineFact hungry = Facts.AnyReason(
                "$inn_because_missed_dinner", "$inn_because_missed_breakfast");
            SettlerLines.Exchange("hungry", 5, EventWeight).When(hungry);
            LineFact fed = Facts.AnyReason(
                "$inn_because_had_dinner", "$inn_because_had_breakfast");
            // Fed is suppressed while hungry holds. A settler who missed dinner but had breakfast
            // can only raise the hungry exchange.
            SettlerLines.Exchange("fed", 3, 22f).When(f => fed(f) && !hungry(f));

            // Self facts.
            SettlerLines.Exchange("newcomer", 4, 50f)
                .When(Facts.ListenerReason("$inn_because_new_home"));
            // The opener must share the listener's trade, with skill 25 or more against the
            // listener's under 10. Idle pairs never qualify.
            SettlerLines.Exchange("veteran", 3, PairWeight).When(f =>
                f.Listener != null && f.Role != SettlerRole.Idle &&
                f.Role == f.ListenerRole &&
                f.SkillLevel >= 25 && f.Listener.SkillLevel(f.Role) < 10);
            // The miserable and content bands do not meet, so a mood between them raises neither.
            SettlerLines.Exchange("miserable", 3, 30f)
                .When(Facts.Mood(int.MinValue, 20));
            SettlerLines.Exchange("content", 3, MoodWeight)
                .When(Facts.Mood(80, int.MaxValue));

            // Lesser fact: personality.
            SettlerLines.Exchange("glutton", 3, TraitWeight)
                .When(Facts.Trait(SettlerTrait.Gluttonous));
            SettlerLines.Exchange("timid", 3, TraitWeight)
                .When(Facts.Trait(SettlerTrait.Timid));
            SettlerLines.Exchange("brave", 3, TraitWeight)
                .When(Facts.Trait(SettlerTrait.Brave));
            // Both conditions are chained, just as friend_raid requires both friendship and a
            // shared raid.
            SettlerLines.Exchange("idler", 3, PairWeight)
                .When(Facts.Trait(SettlerTrait.Diligent))
                .When(Facts.ListenerTrait(SettlerTrait.Sluggard));
            SettlerLines.Exchange("loner", 3, PairWeight)
                .When(Facts.Trait(SettlerTrait.Sociable))
                .When(Facts.ListenerTrait(SettlerTrait.Solitary));
            // This excludes exactly the pairing idler covers, so a diligent opener facing a
            // sluggard gets idler instead. Sociable mirrors this with loner.
            SettlerLines.Exchange("diligent", 2, TraitWeight).When(f =>
                f.Trait == SettlerTrait.Diligent &&
                f.ListenerTrait != SettlerTrait.Sluggard);
            SettlerLines.Exchange("sociable", 2, TraitWeight).When(f =>
                f.Trait == SettlerTrait.Sociable &&
                f.ListenerTrait != SettlerTrait.Solitary);
            SettlerLines.Exchange("sluggard", 2, TraitWeight)
                .When(Facts.Trait(SettlerTrait.Sluggard));
            SettlerLines.Exchange("solitary", 2, TraitWeight)
                .When(Facts.Trait(SettlerTrait.Solitary));
            SettlerLines.Exchange("hardy", 2, TraitWeight)
                .When(Facts.Trait(SettlerTrait.Hardy));

            // Names come from the enum member, so Fisherman gives "work_fisherman". Renaming a
            // member changes its key. Idle is not in Trades and has no work exchange.
            foreach (SettlerRole trade in Trades)
                SettlerLines.Exchange(
                        "work_" + trade.ToString().ToLowerInvariant(), 3, RoleWeight)
                    .When(Facts.Role(trade));

            // Small talk.
            SettlerLines.Exchange("weather", 6, SmallTalkWeight);
            SettlerLines.Exchange("founder", 5, SmallTalkWeight);
            SettlerLines.Exchange("lore", 7, SmallTalkWeight);
            SettlerLines.Exchange("wild", 4, SmallTalkWeight);
            SettlerLines.Exchange("old_home", 4, SmallTalkWeight);
            SettlerLines.Exchange("dreams", 2, SmallTalkWeight);
            // Weighted 16, so night talk outweighs ordinary small talk once Night holds.
            SettlerLines.Exchange("night", 3, 16f).When(Facts.Night);
        }

        // An exchange that speaks when the settler holds the given reason.
        static void Event(string reason, string name, int variants, int weight)
        {
            SettlerLines.Exchange(name, variants, weight).When(Facts.Reason(reason));
        }
    }
}
