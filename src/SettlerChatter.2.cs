/*
 * Chooses a localisation key for a settler's spoken line. Pick fills a static candidate list with
 * weighted topics from recent reasons, mood, trait, role and skill, rolls a weighted random
 * choice, and the chosen topic appends a random variant number to its prefix. The shared list is
 * cleared at the start of each Pick, so calls must not overlap.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
  internal static class SettlerChatter
  {
    private const int EventWeight = 45;
    private const int MoodWeight = 25;
    private const int TraitWeight = 15;
    private const int RoleWeight = 15;

    private static readonly List<Topic> Candidates = new List<Topic>(8);

    /// <summary>
    /// The mood topic is always added, so every call has at least one candidate. The roll walks the
    /// cumulative weights. Example: mood 25, trait 15, role 15 give a total of 55; a roll of 30
    /// leaves 5 after mood and −10 after trait, so the trait topic is picked.
    /// </summary>
    internal static string Pick(int happiness, IReadOnlyList<string> reasons, SettlerTrait trait, SettlerRole role, int skillLevel)
    {
      Candidates.Clear();
      AddEventTopics(reasons);
      Candidates.Add(new Topic(MoodPrefix(happiness), 4, MoodWeight));
      if (trait != SettlerTrait.None)
        Candidates.Add(new Topic("inn_line_trait_" + trait.ToString().ToLowerInvariant(), 2, TraitWeight));
      string rolePrefix = RolePrefix(role);
      if (rolePrefix != null)
        Candidates.Add(new Topic(rolePrefix, 2, RoleWeight));
      // Skill 25 and above adds a veteran topic of weight 12.
      if (skillLevel >= 25)
        Candidates.Add(new Topic("inn_line_veteran", 2, 12));

      if (Candidates.Count == 0)
        return "$inn_line_mood_neutral_1";

      int total = 0;
      for (int i = 0; i < Candidates.Count; i++)
        total += Candidates[i].Weight;

      // Unity's integer Random.Range excludes its upper bound, so the roll is 0 to total − 1.
      int roll = Random.Range(0, total);
      for (int i = 0; i < Candidates.Count; i++)
      {
        roll -= Candidates[i].Weight;
        if (roll < 0)
          return Candidates[i].Pick();
      }
      return Candidates[Candidates.Count - 1].Pick();
    }

    /// <summary>
    /// Each recognised reason adds its own topic, so a reason listed twice is twice as likely;
    /// unrecognised reasons add nothing. Meal reasons are folded into a single hungry or fed topic
    /// afterwards.
    /// </summary>
    private static void AddEventTopics(IReadOnlyList<string> reasons)
    {
      if (reasons == null || reasons.Count == 0)
        return;

      bool hungry = false;
      bool fed = false;
      for (int i = 0; i < reasons.Count; i++)
      {
        switch (reasons[i])
        {
          case "$inn_because_missed_sleep":
            Candidates.Add(new Topic("inn_line_event_missed_sleep", 3, EventWeight));
            break;
          case "$inn_because_no_bed":
            Candidates.Add(new Topic("inn_line_event_no_bed", 3, EventWeight));
            break;
          case "$inn_because_bed_in_open":
            Candidates.Add(new Topic("inn_line_event_bed_in_open", 3, EventWeight));
            break;
          case "$inn_because_crowded_house":
            Candidates.Add(new Topic("inn_line_event_crowded_house", 3, EventWeight));
            break;
          case "$inn_because_scattered_workshop":
            Candidates.Add(new Topic("inn_line_event_scattered_workshop", 3, EventWeight));
            break;
          case "$inn_because_good_workshop":
            Candidates.Add(new Topic("inn_line_event_good_workshop", 2, 22));
            break;
          case "$inn_because_missed_dinner":
          case "$inn_because_missed_breakfast":
            hungry = true;
            break;
          case "$inn_because_had_breakfast":
          case "$inn_because_had_dinner":
            fed = true;
            break;
          case "$inn_reason_lost_friend":
            // A lost friend carries the highest weight, 70.
            Candidates.Add(new Topic("inn_line_event_lost_friend", 3, 70));
            break;
          case "$inn_reason_frithstone_struck":
            Candidates.Add(new Topic("inn_line_event_frithstone_struck", 2, 55));
            break;
          case "$inn_reason_walls_broken":
            Candidates.Add(new Topic("inn_line_event_walls_broken", 3, EventWeight));
            break;
          case "$inn_reason_held":
            Candidates.Add(new Topic("inn_line_event_held", 3, EventWeight));
            break;
          case "$inn_reason_watchful_night":
            Candidates.Add(new Topic("inn_line_event_watchful_night", 2, 22));
            break;
          case "$inn_because_unequipped":
            Candidates.Add(new Topic("inn_line_event_unequipped", 3, EventWeight));
            break;
          case "$inn_because_comfortable":
            Candidates.Add(new Topic("inn_line_event_comfortable", 2, 22));
            break;
          case "$inn_because_new_home":
            Candidates.Add(new Topic("inn_line_event_new_home", 2, EventWeight));
            break;
          case "$inn_because_rested":
            Candidates.Add(new Topic("inn_line_event_rested", 2, 22));
            break;
        }
      }

      // Hunger outranks being fed: if any meal was missed the fed topic is dropped.
      if (hungry)
        Candidates.Add(new Topic("inn_line_event_hungry", 3, EventWeight));
      else if (fed)
        Candidates.Add(new Topic("inn_line_event_fed", 2, 22));
    }

    /// <summary>
    /// Bands of 20 points: 80 and above very happy, 60 to 79 happy, 40 to 59 neutral, 20 to 39
    /// unhappy, anything lower, negatives included, miserable.
    /// </summary>
    private static string MoodPrefix(int happiness)
    {
      if (happiness >= 80)
        return "inn_line_mood_veryhappy";
      if (happiness >= 60)
        return "inn_line_mood_happy";
      if (happiness >= 40)
        return "inn_line_mood_neutral";
      if (happiness >= 20)
        return "inn_line_mood_unhappy";
      return "inn_line_mood_miserable";
    }

    /// <summary>
    /// Only these nine roles have role lines; any other role gives null and adds no role topic.
    /// </summary>
    private static string RolePrefix(SettlerRole role)
    {
      switch (role)
      {
        case SettlerRole.Lumberjack:
        case SettlerRole.Guard:
        case SettlerRole.Caretaker:
        case SettlerRole.Miner:
        case SettlerRole.Farmer:
        case SettlerRole.Cook:
        case SettlerRole.Forager:
        case SettlerRole.Hunter:
        case SettlerRole.Smith:
          return "inn_line_role_" + role.ToString().ToLowerInvariant();
        default:
          return null;
      }
    }

    /// <summary>
    /// Appends variant 1 or 2 at random.
    /// </summary>
    internal static string Moment(string moment)
    {
      return "$inn_line_moment_" + moment + "_" + Random.Range(1, 3).ToString();
    }

    /// <summary>
    /// Count is the number of numbered variants for the prefix and Weight its share in the roll.
    /// </summary>
    private readonly struct Topic
    {
      internal readonly string Prefix;
      internal readonly int Count;
      internal readonly int Weight;

      internal Topic(string prefix, int count, int weight)
      {
        Prefix = prefix;
        Count = count;
        Weight = weight;
      }

      internal string Pick()
      {
        // Variants run from 1 to Count inclusive.
        return "$" + Prefix + "_" + Random.Range(1, Count + 1).ToString();
      }
    }
  }
}
