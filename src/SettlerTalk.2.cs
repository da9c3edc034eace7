/*
 * Builds a weighted list of conversation topics afresh on each Choose call, then draws one and
 * returns its key with a variant number, such as "inn_talk_weather_4". The topics come from the
 * opener's morale reasons, the answerer's reasons and skill, the opener's mood, traits and role,
 * and fixed small talk. Candidates is a shared static list that every Choose clears and refills,
 * so one draw must finish before the next Choose starts. Key turns an exchange into per-line
 * localization keys, Addressed appends a listener's name after NameMark, and Render splits that
 * string back apart and puts the name into {0}.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Innangard;

// What one settler says to another when they stop to talk. A topic is chosen from what is
// true about the opener's last day, the pair, the opener's mood, traits and role, plus some
// small talk; each topic has a few authored variants, each spoken over three lines.
internal static class SettlerTalk
{
    internal const int Lines = 3;

    // A published line can name the person it is spoken to, separated by this mark in a
    // single chat event; Render fills the name into the localized line's {0}.
    internal const char NameMark = '\u001F';

    /// <summary>
    /// Variants are numbered from 1 to Variants, and Weight is the topic's share of the draw
    /// relative to the other candidates.
    /// </summary>
    private readonly struct Topic
    {
        internal readonly string Name;
        internal readonly int Variants;
        internal readonly int Weight;

        internal Topic(string name, int variants, int weight)
        {
            Name = name;
            Variants = variants;
            Weight = weight;
        }
    }

    /// <summary>
    /// A shared static buffer that holds only the topics of the current Choose call.
    /// </summary>
    private static readonly List<Topic> Candidates = new List<Topic>(16);

    /// <summary>
    /// Weights are relative: a topic's chance is its weight over the sum of all candidates. With
    /// only the six small-talk topics (6 x 8 = 48) and one event at 45, the event is drawn 45 times
    /// in 93.
    /// </summary>
    private const int EventWeight = 45;
    private const int PairWeight = 25;
    private const int MoodWeight = 20;
    private const int TraitWeight = 15;
    private const int RoleWeight = 18;
    private const int SmallTalkWeight = 8;

    // Picks a topic variant for the opener to raise with the answerer, avoiding a repeat of
    // the last one where a redraw allows.
    internal static string Choose(SettlerController opener, SettlerController answerer, string last)
    {
        // This must run first, or topics from the previous conversation would stay in the draw.
        Candidates.Clear();
        AddEvents(opener.Needs.MoraleReasonKeys());
        AddAnswerer(opener, answerer);
        AddMood(opener.Happiness);
        AddTrait(opener.Trait, answerer.Trait);
        AddRole(opener.CurrentRole);
        AddSmallTalk();
        // Two redraws at most; after that a repeat is accepted.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // A draw counts as a repeat only if both topic and variant match last, so another
            // variant of the same topic is accepted at once.
            string pick = Pick();
            if (pick != last) return pick;
        }
        // The third draw is returned even if it repeats last.
        return Pick();
    }

    // The localization key of one line of an exchange: lines are lettered a, b, c.
    internal static string Key(string exchange, int line) => "$" + exchange + "_" + (char)('a' + line);

    /// <summary>
    /// With no name, the bare key is returned, and Render then only localizes it.
    /// </summary>
    internal static string Addressed(string key, string to)
    {
        if (string.IsNullOrEmpty(to)) return key;
        return key + NameMark + to;
    }

    internal static string Render(string published)
    {
        // The split is at the first mark. For example, key + mark + "Arn" localizes the key and
        // replaces every "{0}" with "Arn". If the localized line has no {0}, the name is dropped.
        int mark = published.IndexOf(NameMark);
        if (mark < 0) return Localization.instance.Localize(published);
        return Localization.instance.Localize(published.Substring(0, mark)).Replace("{0}", published.Substring(mark + 1));
    }

    private static string Pick()
    {
        // Random.Range with ints excludes its upper bound, so the roll falls in 0..total-1. With
        // weights 45 then 8, rolls 0..44 pick the first topic and 45..52 the second.
        int total = 0;
        foreach (Topic topic in Candidates)
            total += topic.Weight;
        int roll = Random.Range(0, total);
        foreach (Topic topic in Candidates)
        {
            roll -= topic.Weight;
            if (roll < 0)
                return "inn_talk_" + topic.Name + "_" + Random.Range(1, topic.Variants + 1);
        }
        // Reached only when the candidates hold no weight. Choose always adds small talk first, so
        // it does not get null from here.
        return null;
    }

    /// <summary>
    /// Meal reasons only set flags, so at most one hunger-or-fed topic is added after the loop.
    /// </summary>
    private static void AddEvents(IReadOnlyList<string> reasons)
    {
        if (reasons == null) return;
        bool hungry = false;
        bool fed = false;
        // A reason that shows up twice, or both meal reasons leading to "good_meal", adds its
        // topic again and so raises that topic's weight.
        foreach (string reason in reasons)
        {
            switch (reason)
            {
                case "$inn_because_missed_dinner":
                case "$inn_because_missed_breakfast":
                    hungry = true;
                    break;
                case "$inn_because_had_breakfast":
                case "$inn_because_had_dinner":
                    fed = true;
                    break;
                case "$inn_because_missed_sleep":
                    Candidates.Add(new Topic("slept_badly", 3, EventWeight));
                    break;
                case "$inn_because_no_bed":
                    Candidates.Add(new Topic("no_bed", 3, EventWeight));
                    break;
                case "$inn_because_bed_in_open":
                    Candidates.Add(new Topic("bed_in_open", 2, EventWeight));
                    break;
                case "$inn_because_crowded_house":
                    Candidates.Add(new Topic("crowded_house", 2, EventWeight));
                    break;
                case "$inn_because_scattered_workshop":
                    Candidates.Add(new Topic("scattered_workshop", 2, EventWeight));
                    break;
                case "$inn_because_good_workshop":
                    Candidates.Add(new Topic("good_workshop", 1, 22));
                    break;
                case "$inn_reason_lost_friend":
                    Candidates.Add(new Topic("lost_friend", 4, 70));
                    break;
                case "$inn_reason_frithstone_struck":
                    Candidates.Add(new Topic("stone_struck", 3, 55));
                    break;
                case "$inn_reason_walls_broken":
                    Candidates.Add(new Topic("walls_broken", 3, EventWeight));
                    break;
                case "$inn_reason_held":
                    Candidates.Add(new Topic("held", 3, EventWeight));
                    break;
                case "$inn_reason_watchful_night":
                    Candidates.Add(new Topic("watch_night", 3, 22));
                    break;
                case "$inn_because_unequipped":
                    Candidates.Add(new Topic("unequipped", 3, EventWeight));
                    break;
                case "$inn_because_rested":
                    Candidates.Add(new Topic("rested", 2, 22));
                    break;
                case "$inn_because_comfortable":
                    Candidates.Add(new Topic("comfortable", 2, 22));
                    break;
                case "$inn_because_social_meal":
                    Candidates.Add(new Topic("shared_meal", 2, 22));
                    break;
                case "$inn_because_mixed_meal":
                case "$inn_because_rich_meal":
                    Candidates.Add(new Topic("good_meal", 2, 22));
                    break;
            }
        }
        // A missed meal outweighs a had one, so a day with both gives "hungry" and not "fed".
        if (hungry)
            Candidates.Add(new Topic("hungry", 5, EventWeight));
        else if (fed)
            Candidates.Add(new Topic("fed", 3, 22));
    }

    /// <summary>
    /// Adds topics that depend on both settlers. The answerer's new-home reason adds "newcomer"
    /// once, because the loop breaks on the first match.
    /// </summary>
    private static void AddAnswerer(SettlerController opener, SettlerController answerer)
    {
        IReadOnlyList<string> reasons = answerer.Needs.MoraleReasonKeys();
        if (reasons != null)
        {
            foreach (string reason in reasons)
            {
                if (reason == "$inn_because_new_home")
                {
                    Candidates.Add(new Topic("newcomer", 4, 50));
                    break;
                }
            }
        }
        // A role equal to the enum default never counts as shared work. For "veteran", the opener
        // needs level 25 or more in the shared role and the answerer less than 10.
        SettlerRole role = opener.CurrentRole;
        if (role != default(SettlerRole) && role == answerer.CurrentRole
            && opener.SkillLevel(role) >= 25 && answerer.SkillLevel(role) < 10)
            Candidates.Add(new Topic("veteran", 3, PairWeight));
    }

    private static void AddMood(int happiness)
    {
        // Happiness from 20 to 79 adds no mood topic. "miserable" weighs more than "content", 30
        // against 20.
        if (happiness < 20)
            Candidates.Add(new Topic("miserable", 3, 30));
        else if (happiness >= 80)
            Candidates.Add(new Topic("content", 3, MoodWeight));
    }

    private static void AddTrait(SettlerTrait opener, SettlerTrait answerer)
    {
        // Diligent and Sociable openers check the answerer, and a matching opposite gives a pair
        // topic at PairWeight in place of their own. Traits not listed add nothing.
        switch (opener)
        {
            case SettlerTrait.Gluttonous:
                Candidates.Add(new Topic("glutton", 3, TraitWeight));
                break;
            case SettlerTrait.Timid:
                Candidates.Add(new Topic("timid", 3, TraitWeight));
                break;
            case SettlerTrait.Brave:
                Candidates.Add(new Topic("brave", 3, TraitWeight));
                break;
            case SettlerTrait.Diligent:
                if (answerer == SettlerTrait.Sluggard)
                    Candidates.Add(new Topic("idler", 3, PairWeight));
                else
                    Candidates.Add(new Topic("diligent", 2, TraitWeight));
                break;
            case SettlerTrait.Sociable:
                if (answerer == SettlerTrait.Solitary)
                    Candidates.Add(new Topic("loner", 3, PairWeight));
                else
                    Candidates.Add(new Topic("sociable", 2, TraitWeight));
                break;
            case SettlerTrait.Sluggard:
                Candidates.Add(new Topic("sluggard", 2, TraitWeight));
                break;
            case SettlerTrait.Solitary:
                Candidates.Add(new Topic("solitary", 2, TraitWeight));
                break;
            case SettlerTrait.Hardy:
                Candidates.Add(new Topic("hardy", 2, TraitWeight));
                break;
        }
    }

    // Work chatter exists for the working roles: the first three and the seven from the sixth on.
    private static void AddRole(SettlerRole role)
    {
        // Indexes 0, 4, 5 and anything above 12 add no work topic. The topic name is the role's
        // enum name in lower case, prefixed with "work_".
        int index = (int)role;
        if ((index >= 1 && index <= 3) || (index >= 6 && index <= 12))
            Candidates.Add(new Topic("work_" + role.ToString().ToLowerInvariant(), 3, RoleWeight));
    }

    private static void AddSmallTalk()
    {
        // These six are always added, which keeps the total weight above zero for Pick.
        Candidates.Add(new Topic("weather", 6, SmallTalkWeight));
        Candidates.Add(new Topic("founder", 5, SmallTalkWeight));
        Candidates.Add(new Topic("lore", 7, SmallTalkWeight));
        Candidates.Add(new Topic("wild", 4, SmallTalkWeight));
        Candidates.Add(new Topic("old_home", 4, SmallTalkWeight));
        Candidates.Add(new Topic("dreams", 2, SmallTalkWeight));
        // The instance is checked before IsNight is called. At night, "night" enters at weight 16,
        // twice that of each small-talk topic.
        if (EnvMan.instance != null && EnvMan.IsNight())
            Candidates.Add(new Topic("night", 3, 16));
    }
}
