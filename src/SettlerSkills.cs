using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard {
// What a settler has become good at, kept on its ZDO as experience per role plus a combat
// line. Gains accumulate locally and reach the ZDO at a level-up, once WriteEvery has
// passed, or before the world is saved or left.
internal static class SettlerSkills
{
	/// <summary>The highest level experience can reach.</summary>
	internal const int MaxLevel = 100;

	// Level n costs BaseCost + n x CostPerLevel experience.
	private const float BaseCost = 12f;
	/// <summary>
	/// Level 1 costs 12 and level 2 costs 13.6, so reaching level 2 takes 25.6. Reaching level 100
	/// takes 9120 in total.
	/// </summary>
	private const float CostPerLevel = 1.6f;

	/// <summary>Combat, its own skill line apart from the roles' work.</summary>
	internal const string CombatKey = "inn_skill_combat";
	/// <summary>Experience for a blow landed.</summary>
	internal const float BlowWorth = 4f;
	/// <summary>Experience for a blow blocked.</summary>
	internal const float BlockWorth = 6f;
	/// <summary>Experience for a parry.</summary>
	internal const float ParryWorth = 12f;
	// Seconds a gain may wait locally before it is written to the ZDO.
	private const float WriteEvery = 30f;
	private static float _nextDueCheck;

	/// <summary>
	/// The key ends with the role's integer value, so renumbering SettlerRole changes which saved
	/// value a role reads.
	/// </summary>
	internal static string Key(SettlerRole role) => "inn_skill_" + (int)role;

	internal static int Level(ZDO zdo, string key)
	{
		return zdo == null ? 0 : LevelForExperience(Experience(zdo, key));
	}

	internal static float ProgressToNext(ZDO zdo, string key)
	{
		return zdo == null ? 0f : ProgressForExperience(Experience(zdo, key));
	}

	/// <summary>Adds experience, scaled by the configured learn rate, returning whether the
	/// level rose. The gain accumulates locally and is written at once on a level-up or when
	/// it has waited WriteEvery seconds.</summary>
	internal static bool Gain(ZDO zdo, string key, float amount, out int level)
	{
		level = 0;
		// Scaling comes before the zero check, so a learn rate of 0 drops the gain entirely.
		amount *= LearnRate(key);
		if (zdo == null || amount <= 0f)
		{
			return false;
		}
		float before = Experience(zdo, key);
		int was = LevelForExperience(before);
		float after = before + amount;
		level = LevelForExperience(after);
		string accKey = PendingKey(zdo, key);
		// When the key is absent this yields a zeroed struct: Amount 0 and Since unset.
		Pending.TryGetValue(accKey, out Unwritten acc);
		acc.Amount += amount;
		acc.Zdo = zdo.m_uid;
		acc.Key = key;
		// Since marks the oldest unwritten gain. Later gains leave it as is, so WriteEvery counts
		// from the first one.
		if (acc.Since <= 0f)
		{
			acc.Since = Time.time;
		}
		if (level > was || Time.time - acc.Since >= WriteEvery)
		{
			// Level-ups write at once; the rest waits.
			zdo.Set(key, after);
			// after already includes the pending amount, so keeping the accumulator would count it
			// twice.
			Pending.Remove(accKey);
		}
		else
		{
			// Unwritten is a struct, so the changed copy must be stored back.
			Pending[accKey] = acc;
		}
		return level > was;
	}

	private static string PendingKey(ZDO zdo, string key)
	{
		// The format is "uid|skill". Flush finds a body's entries by this prefix.
		return zdo.m_uid.ToString() + "|" + key;
	}

	/// <summary>The stored experience plus what this client has not yet written.</summary>
	private static float Experience(ZDO zdo, string key)
	{
		float value = zdo.GetFloat(key, 0f);
		if (Pending.Count > 0 && Pending.TryGetValue(PendingKey(zdo, key), out Unwritten acc))
		{
			value += acc.Amount;
		}
		return value;
	}

	/// <summary>Writes this body's accumulated skill learning onto its ZDO and drops the accumulator.</summary>
	internal static void Flush(ZDO zdo)
	{
		if (zdo == null || Pending.Count == 0)
		{
			return;
		}
		string prefix = zdo.m_uid.ToString() + "|";
		// The keys are copied because entries are removed during the loop.
		foreach (string key in new List<string>(Pending.Keys))
		{
			if (key.StartsWith(prefix, StringComparison.Ordinal))
			{
				string skillKey = key.Substring(prefix.Length);
				zdo.Set(skillKey, zdo.GetFloat(skillKey, 0f) + Pending[key].Amount);
				Pending.Remove(key);
			}
		}
	}

	/// <summary>Writes every pending skill this client owns; called just before the world's save.</summary>
	internal static void FlushAll()
	{
		int flushed = FlushOlderThan(-1f);
		if (flushed > 0)
		{
			Diagnostics.Log($"Innangard[skill]: wrote {flushed} unwritten skill record(s) before the world save");
		}
	}

	/// <summary>Writes pending skills older than age seconds (negative age flushes all) and returns
	/// how many it wrote.</summary>
	private static int FlushOlderThan(float age)
	{
		if (Pending.Count == 0 || ZDOMan.instance == null)
		{
			return 0;
		}
		int count = 0;
		foreach (string key in new List<string>(Pending.Keys))
		{
			Unwritten acc = Pending[key];
			ZDO zdo = ZDOMan.instance.GetZDO(acc.Zdo);
			// An accumulator whose ZDO is gone is discarded, along with its gain.
			if (zdo == null || string.IsNullOrEmpty(acc.Key))
			{
				Pending.Remove(key);
			}
			else if (zdo.IsOwner() && !(age >= 0f && Time.time - acc.Since < age))
			{
				zdo.Set(acc.Key, zdo.GetFloat(acc.Key, 0f) + acc.Amount);
				Pending.Remove(key);
				count++;
			}
		}
		return count;
	}

	internal static int Level(ZDO zdo, SettlerRole role) => Level(zdo, Key(role));

	/// <summary>The level a body's experience amounts to, each step costing
	/// BaseCost + CostPerLevel x level, up to MaxLevel.</summary>
	internal static int LevelForExperience(float experience)
	{
		int level = 0;
		float remaining = experience;
		// Capped at MaxLevel; experience beyond the level-100 cost adds nothing. Example: 25.6
		// gives level 2, and 25 gives level 1.
		while (level < MaxLevel)
		{
			float step = BaseCost + level * CostPerLevel;
			if (remaining < step)
			{
				break;
			}
			remaining -= step;
			level++;
		}
		return level;
	}

	/// <summary>How near the body is to its next level, 0-1.</summary>
	internal static float ProgressToNext(ZDO zdo, SettlerRole role) =>
		ProgressToNext(zdo, Key(role));

	private static float ProgressForExperience(float experience)
	{
		float remaining = experience;
		for (int level = 0; level < MaxLevel; level++)
		{
			float step = BaseCost + level * CostPerLevel;
			if (remaining < step)
			{
				// Example: 20 experience is level 1 with 8 of 13.6 toward level 2, which is about
				// 0.59.
				return Mathf.Clamp01(remaining / step);
			}
			remaining -= step;
		}
		// At MaxLevel the bar reads full.
		return 1f;
	}

	/// <summary>Adds experience to a role's skill, returning whether the level rose.</summary>
	internal static bool Gain(ZDO zdo, SettlerRole role, float amount, out int level) =>
		Gain(zdo, Key(role), amount, out level);

	/// <summary>Adds experience to a role's skill and writes it onto the ZDO at once, folding in
	/// any pending gain. Returns whether the level rose.</summary>
	internal static bool GainUnseen(ZDO zdo, SettlerRole role, float amount, out int level)
	{
		level = 0;
		amount *= LearnRate(Key(role));
		if (zdo == null || !zdo.IsValid() || amount <= 0f)
		{
			return false;
		}
		string key = Key(role);
		float before = Experience(zdo, key);
		int was = LevelForExperience(before);
		zdo.Set(key, before + amount);
		// The pending gain was part of what was just written.
		Pending.Remove(PendingKey(zdo, key));
		level = LevelForExperience(before + amount);
		return level > was;
	}

	/// <summary>The chance to parry at this level: none below ParryFloor, then rising
	/// linearly to its maximum at level 100.</summary>
	internal const int ParryFloor = 15;
	internal static float ParryChance(int level)
	{
		if (level < ParryFloor)
		{
			return 0f;
		}
		// Level 15 gives 0.12, level 100 gives 0.8, and levels above 100 clamp to 0.8.
		return Mathf.Lerp(0.12f, 0.8f,
			Mathf.InverseLerp(ParryFloor, 100, level));
	}
	// Blows a guard holds off (2 to 5) and seconds between drops of its guard (2.2 down
	// to 0.8), both linear in level.
	internal static int GuardBlows(int level) =>
		Mathf.RoundToInt(Mathf.Lerp(2f, 5f, Mathf.Clamp01(level / 100f)));
	internal static float GuardRecovery(int level) => Mathf.Lerp(2.2f, 0.8f, Mathf.Clamp01(level / 100f));

	internal static float Multiplier(int level)
	{
		float bonus = Mathf.Max(0f, InnConfig.SkillWorkBonus?.Value ?? 0.5f);
		return 1f + Mathf.Clamp01(level / 100f) * bonus;   // Level 100 = 1 + bonus (+50% default), linear in level
	}

	private static float LearnRate(string key)
	{
		var rate = key == CombatKey ? InnConfig.SkillCombatLearnRate : InnConfig.SkillLearnRate;
		return Mathf.Max(0f, rate?.Value ?? 1f);
	}

	/// <summary>How many extra yield units a settler's skill earns on count units of work,
	/// carrying the fractional remainder in owed.</summary>
	internal static int YieldExtra(int level, int count, ref float owed)
	{
		float bonus = Mathf.Max(0f, InnConfig.SkillYieldBonus?.Value ?? 0.5f) * Mathf.Clamp01(level / 100f);   // Linear in level
		if (bonus <= 0f || count <= 0)
		{
			return 0;
		}
		// The fraction carries over between calls. Example: 0.25 per unit with count 3 gives owed
		// 0.75 and no extra; one more unit reaches 1.0, giving 1 extra and owed 0. The 0.0001 lets
		// a float just short of a whole still count.
		owed += bonus * count;
		int host = Mathf.FloorToInt(owed + 0.0001f);
		owed = Mathf.Max(0f, owed - host);
		return host;
	}

	/// <summary>Experience gained on this client but not yet written to the ZDOs, keyed by
	/// ZDO id and skill key.</summary>
	private static readonly Dictionary<string, Unwritten> Pending = new Dictionary<string, Unwritten>();

	private struct Unwritten
	{
		internal float Amount;
		internal float Since;
		internal ZDOID Zdo;
		internal string Key;
	}

	// Writes every pending skill just before the world's own save.
	[HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.PrepareSave))]
	private static class BeforeWorldSave
	{
		[HarmonyPrefix]
		private static void Prefix()
		{
			try { SettlerSkills.FlushAll(); AwayYield.FlushAll(); }
			catch (Exception e) { Jotunn.Logger.LogWarning($"Innangard: could not write skills before the save: {e.Message}"); }
		}
	}
	// Enforces WriteEvery for gains that no later gain writes, checked every 10s.
	[HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.Update))]
	private static class WriteWhenDue
	{
		[HarmonyPostfix]
		private static void Postfix()
		{
			if (Pending.Count == 0 || Time.time < _nextDueCheck)
			{
				return;
			}
			_nextDueCheck = Time.time + 10f;
			try { FlushOlderThan(WriteEvery); }
			catch (Exception e) { Jotunn.Logger.LogWarning($"Innangard: could not write skills: {e.Message}"); }
		}
	}
	// Writes everything pending on leaving the world.
	[HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ShutDown))]
	private static class BeforeLeaving
	{
		[HarmonyPrefix]
		private static void Prefix()
		{
			try { SettlerSkills.FlushOlderThan(-1f); AwayYield.FlushAll(); }
			catch (Exception e) { Jotunn.Logger.LogWarning($"Innangard: could not write skills on leaving: {e.Message}"); }
			Pending.Clear();   // static state outlives the world, and the next session must not carry a departed one's skill
			_nextDueCheck = 0f;
		}
	}
}

/// <summary>Keeps vanilla's skill raises from applying to settlers.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.RaiseSkill))]
internal static class SettlerSkillWarningPatch
{
	// Stops the skill raise only for settlers.
	private static bool Prefix(Character __instance) =>
		__instance == null || __instance.GetComponent<SettlerController>() == null;
}
}
