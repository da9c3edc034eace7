using System.Collections.Generic;
using UnityEngine;

namespace Innangard;

// A settler's practiced aptitude for its working role, gained while it actually works.
// Each role has its own track, keyed by the role, plus a separate combat track.
// Levels follow a small quadratic curve over a float experience balance, so the balance
// serializes as a plain ZDO float and is shared by every viewer.
internal static class SettlerSkills
{
    /// <summary>
    /// Levels stop here; experience past the cost of level 100 still accrues but no longer raises
    /// the level.
    /// </summary>
    internal const int MaxLevel = 100;
    /// <summary>
    /// Level n costs BaseCost + n * CostPerLevel: level 1 takes 12 experience and level 2 takes a
    /// further 13.6, so 25.6 in total.
    /// </summary>
    private const float BaseCost = 12f;
    private const float CostPerLevel = 1.6f;

    internal const string CombatKey = "inn_skill_combat";
    internal const float BlowWorth = 4f;
    internal const float BlockWorth = 6f;
    // A parry is rare, so it is worth as much experience as three blows: defending well
    // outpaces attacking.
    internal const float ParryWorth = 12f;
    /// <summary>
    /// Seconds since the first unwritten gain on a track before the batch is written even without a
    /// level-up.
    /// </summary>
    private const float WriteEvery = 30f;
    internal const int ParryFloor = 15;

    /// <summary>
    /// Since is the Time.time of the first gain in the batch, and stays 0 when nothing is pending.
    /// </summary>
    private struct Unwritten
    {
        internal float Amount;
        internal float Since;
    }

    // Experience not yet written to the ZDO, keyed by ZDO uid and track. Every write
    // broadcasts the ZDO to nearby clients, so progress accrues here at full rate (the bar
    // and any level-up stay immediate) and is written out when a level is crossed, on the
    // write interval, and when the settler's ZDO is flushed.
    private static readonly Dictionary<string, Unwritten> Pending = new Dictionary<string, Unwritten>();

    internal static string Key(SettlerRole role) => "inn_skill_" + (int)role;

    internal static int Level(ZDO zdo, string key)
    {
        if (zdo == null) return 0;
        return LevelForExperience(Experience(zdo, key));
    }

    // Progress through the current level, 0..1 - for the skills page.
    internal static float ProgressToNext(ZDO zdo, string key)
    {
        if (zdo == null) return 0f;
        return ProgressForExperience(Experience(zdo, key));
    }

    // Grants experience on a track and reports whether it crossed into a new level, so the
    // settler can say one single, noticeable thing about it rather than narrate a trickle.
    internal static bool Gain(ZDO zdo, string key, float amount, out int level)
    {
        level = 0;
        // A zero or negative amount changes nothing and never reports a level-up.
        if (zdo == null || amount <= 0f) return false;
        // This includes the unwritten amount, so the level comparison and the write below see the
        // real total.
        float before = Experience(zdo, key);
        int previous = LevelForExperience(before);
        float experience = before + amount;
        level = LevelForExperience(experience);
        string pendingKey = PendingKey(zdo, key);
        Pending.TryGetValue(pendingKey, out Unwritten unwritten);
        unwritten.Amount += amount;
        // Starts the write clock on the first gain of a batch only, so a steady trickle still gets
        // written every WriteEvery seconds.
        if (unwritten.Since <= 0f) unwritten.Since = Time.time;
        if (level > previous || Time.time - unwritten.Since >= WriteEvery)
        {
            // This writes the whole total, which already holds the pending amount, so the pending
            // entry must be dropped rather than added again.
            zdo.Set(key, experience);
            Pending.Remove(pendingKey);
        }
        else
        {
            Pending[pendingKey] = unwritten;
        }
        return level > previous;
    }

    /// <summary>
    /// One entry per settler and track; Flush relies on the "uid|" prefix to find a settler's
    /// entries.
    /// </summary>
    private static string PendingKey(ZDO zdo, string key) => zdo.m_uid + "|" + key;

    // The ZDO's balance plus whatever is still unwritten, so the bar and the levels read the
    // real total while the write goes out in batches.
    private static float Experience(ZDO zdo, string key)
    {
        float experience = zdo.GetFloat(key, 0f);
        // Checking the count first skips building the key string when nothing is pending.
        if (Pending.Count > 0 && Pending.TryGetValue(PendingKey(zdo, key), out Unwritten unwritten))
            experience += unwritten.Amount;
        return experience;
    }

    // Writes a settler's unwritten experience out to its ZDO.
    internal static void Flush(ZDO zdo)
    {
        if (zdo == null || Pending.Count == 0) return;
        string prefix = zdo.m_uid + "|";
        // Iterates a copy of the keys because entries are removed inside the loop.
        foreach (string pendingKey in new List<string>(Pending.Keys))
        {
            if (!pendingKey.StartsWith(prefix, System.StringComparison.Ordinal)) continue;
            string key = pendingKey.Substring(prefix.Length);
            // Adds onto the stored balance, since pending amounts were never written.
            zdo.Set(key, zdo.GetFloat(key, 0f) + Pending[pendingKey].Amount);
            Pending.Remove(pendingKey);
        }
    }

    internal static int Level(ZDO zdo, SettlerRole role) => Level(zdo, Key(role));

    // Recomputed from the balance rather than stored, so the cost of a level can be retuned
    // without rewriting the ZDOs that already hold experience.
    internal static int LevelForExperience(float experience)
    {
        int level = 0;
        float remaining = experience;
        while (level < MaxLevel)
        {
            // The same cost curve as ProgressForExperience; both must change together.
            float cost = BaseCost + level * CostPerLevel;
            if (remaining < cost) break;
            remaining -= cost;
            level++;
        }
        return level;
    }

    internal static float ProgressToNext(ZDO zdo, SettlerRole role) => ProgressToNext(zdo, Key(role));

    private static float ProgressForExperience(float experience)
    {
        float remaining = experience;
        for (int level = 0; level < MaxLevel; level++)
        {
            float cost = BaseCost + level * CostPerLevel;
            // For example, 20 experience is level 1 with 8 of 13.6 toward level 2, which gives
            // about 0.59.
            if (remaining < cost) return Mathf.Clamp01(remaining / cost);
            remaining -= cost;
        }
        // Only reached at MaxLevel, so a full bar shows there.
        return 1f;
    }

    internal static bool Gain(ZDO zdo, SettlerRole role, float amount, out int level)
        => Gain(zdo, Key(role), amount, out level);

    // Chance a combat-skilled settler parries a blow. Zero below the floor; rising from 12%
    // at the floor to 80% at the top level.
    internal static float ParryChance(int level)
    {
        if (level < ParryFloor) return 0f;
        // Halfway between the floor and the top level, at about 57.5, this gives 0.46.
        return Mathf.Lerp(0.12f, 0.8f, Mathf.InverseLerp(ParryFloor, 100f, level));
    }

    // Consecutive blocks a guard sustains, from 2 untrained to 5 at the top level.
    internal static int GuardBlows(int level)
        => Mathf.RoundToInt(Mathf.Lerp(2f, 5f, Mathf.Clamp01(level / 100f)));

    // Guard recovery by skill: 2.2 untrained, down to 0.8 at the top level.
    internal static float GuardRecovery(int level)
        => Mathf.Lerp(2.2f, 0.8f, Mathf.Clamp01(level / 100f));

    // Output multiplier from skill, up to +50% at the top level.
    internal static float Multiplier(int level) => 1f + Mathf.Clamp01(level / 100f) * 0.5f;
}
