using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Innangard;

// Remembers which chests refused which items, and can keep HUD messages quiet for a while.
internal static class ChestRefusals
{
    // How long a noted refusal is remembered.
    private const float RememberFor = 900f;

    // (chest, what they asked about) -> the refusal's own deadline. Plain Unity time,
    // so nothing lives on across a restart.
    private static readonly Dictionary<string, float> Until =
        new Dictionary<string, float>(StringComparer.Ordinal);

    // While above zero, HUD messages are not shown.
    private static int _quiet;

    private static string Key(Container storage, string sharedName)
    {
        // The network ID stays the same for one chest even if its Unity object changes, so a
        // refusal keeps matching. Chests without a valid view fall back to their instance ID.
        ZDOID id = storage.m_nview != null && storage.m_nview.IsValid()
            ? storage.m_nview.GetZDO().m_uid : ZDOID.None;
        return (id.IsNone() ? storage.GetInstanceID().ToString() : id.ToString())
               + "|" + sharedName;
    }

    // Two answers: a barrel's ruleset, asked of the mod that wrote it, and the refusals
    // noted through Note().
    internal static bool Refused(Container storage, string sharedName)
    {
        if (storage == null || string.IsNullOrEmpty(sharedName)) return false;
        if (BarrelForbids(storage, sharedName)) return true;
        if (Until.Count == 0) return false;

        string key = Key(storage, sharedName);
        if (!Until.TryGetValue(key, out float deadline)) return false;
        // Expired entries are removed only here, when they are looked up again.
        if (Time.time < deadline) return true;

        Until.Remove(key);
        return false;
    }

    internal static void Note(Container storage, string sharedName)
    {
        if (storage == null || string.IsNullOrEmpty(sharedName)) return;
        // Clearing also drops refusals that have not expired, so those items can be offered again
        // early.
        if (Until.Count > 4096) Until.Clear();      // dict is tiny in practice
        // A refusal noted at Time.time 100 holds until 1000. Noting it again restarts the 900
        // seconds.
        Until[Key(storage, sharedName)] = Time.time + RememberFor;
    }

    // Odin's Food Barrels restricts by container NAME. Its rule is asked by reflection,
    // and each answer is cached for ten seconds.
    private const string OdinBarrelsType = "OdinsFoodBarrels.RestrictContainers";
    private static MethodInfo _barrelRule;
    private static bool _barrelRuleLooked;
    private static readonly Dictionary<string, KeyValuePair<bool, float>> BarrelAnswers =
        new Dictionary<string, KeyValuePair<bool, float>>(StringComparer.Ordinal);

    private static bool BarrelForbids(Container storage, string sharedName)
    {
        if (!_barrelRuleLooked)
        {
            _barrelRuleLooked = true;
            _barrelRule = FindBarrelRule();
        }
        if (_barrelRule == null) return false;

        string container = storage.GetInventory()?.m_name;
        if (string.IsNullOrEmpty(container)) return false;

        string key = container + "|" + sharedName;
        if (BarrelAnswers.TryGetValue(key, out var held) && Time.time < held.Value)
            return held.Key;

        bool forbidden = AskBarrelRule(container, sharedName);

        if (BarrelAnswers.Count > 2048) BarrelAnswers.Clear();  // tiny; cleared like our own memory
        // "Allowed" answers are cached too. An answer given at Time.time 50 is reused until 60.
        BarrelAnswers[key] = new KeyValuePair<bool, float>(forbidden, Time.time + 10f);
        return forbidden;
    }

    // The rule lists prefab names, ours travels in shared names, so the shared name is
    // turned into its prefab first. If asking fails, the barrel is not asked again.
    private static bool AskBarrelRule(string container, string sharedName)
    {
        // The second slot stands for the out HashSet. Invoke writes it back into args[1], which is
        // read below.
        var args = new object[] { container, null };
        bool restricted;
        try { restricted = (bool)_barrelRule.Invoke(null, args); }
        catch (Exception e)
        {
            Diagnostics.Log(
                $"Innangard[storage]: Odin's Food Barrels could not be asked about " +
                $"{container} ({e.GetType().Name}); learning its refusals instead");
            _barrelRule = null;   // asking is broken (needs updating), not each chest
            return false;
        }
        if (!restricted || args[1] is not HashSet<string> listed) return false;

        string prefab = PrefabOf(sharedName);
        // An item is forbidden only when the container is restricted and its prefab is missing
        // from the list. An item with no known prefab is never forbidden.
        return prefab != null && !listed.Contains(prefab);
    }

    private static MethodInfo FindBarrelRule()
    {
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type type;
            // Some assemblies throw when searched for types, so they are skipped.
            try { type = asm.GetType(OdinBarrelsType, false); }
            catch (Exception) { continue; }
            if (type == null) continue;

            var m = type.GetMethod("IsRestrictedContainer",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null,
                new[] { typeof(string), typeof(HashSet<string>).MakeByRefType() }, null);
            Diagnostics.Log(m != null
                ? "Innangard[storage]: Odin's Food Barrels found; residents ask its barrels what they take"
                : "Innangard[storage]: Odin's Food Barrels found without IsRestrictedContainer; its refusals are learnt instead");
            return m != null && m.ReturnType == typeof(bool) ? m : null;
        }
        return null;
    }

    private static Dictionary<string, string> _prefabByShared;
    private static ObjectDB _prefabsFrom;

    private static string PrefabOf(string sharedName)
    {
        var odb = ObjectDB.instance;
        if (odb == null) return null;
        // The map is rebuilt whenever ObjectDB.instance is a different object.
        if (_prefabByShared == null || _prefabsFrom != odb)
        {
            _prefabsFrom = odb;
            _prefabByShared = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var go in odb.m_items)
            {
                string shared = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name : null;
                // If two prefabs share a name, the first one listed wins.
                if (!string.IsNullOrEmpty(shared) && !_prefabByShared.ContainsKey(shared))
                    _prefabByShared[shared] = go.name;
            }
        }
        return _prefabByShared.TryGetValue(sharedName, out var prefab) ? prefab : null;
    }

    internal static IDisposable Hush()
    {
        _quiet++;
        return Hushed.Instance;
    }

    private sealed class Hushed : IDisposable
    {
        internal static readonly Hushed Instance = new Hushed();
        /// <summary>
        /// Every Hush hands out the same instance, so each Dispose undoes one Hush. The count never
        /// drops below zero.
        /// </summary>
        public void Dispose()
        {
            if (_quiet > 0) _quiet--;
        }
    }

    [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.ShowMessage))]
    private static class ShowMessagePatch
    {
        /// <summary>
        /// Returning false skips ShowMessage entirely.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix() => _quiet <= 0;
    }
}
