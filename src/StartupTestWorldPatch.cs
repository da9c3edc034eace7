/*
 * When the main menu starts and a config value names a world, drives the menu's own handlers to
 * load that world: open character selection, choose the character, confirm the selected world,
 * then start it. Load runs as a coroutine on the menu and yields a frame between steps, so each
 * handler's UI change lands before the next step reads menu state. The selected world is read
 * through reflection on private menu fields, and a local save of the same name replaces it when
 * one exists. Each failing step, and the final start attempt, calls
 * StartupIntroSkipPatch.ClearOneShot, which ends the one-shot request there.
 */
using System.Collections;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using Logger = Jotunn.Logger;
using Object = UnityEngine.Object;

namespace Innangard
{
    // Startup visible-window automation lives in its own patch/execution path.
    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.Start))]
    static class StartupTestWorldPatch
    {
        [HarmonyPostfix]
        static void Postfix(FejdStartup __instance)
        {
            // A missing config entry, a missing value, or a whitespace-only name trims to null or
            // empty, and the menu then starts normally.
            string target = InnConfig.AutoLoadTestWorldOnce?.Value?.Trim();
            if (!string.IsNullOrEmpty(target))
                __instance.StartCoroutine(Load(__instance, target));
        }

        /// <summary>
        /// Steps run strictly in this order. A false return from either helper ends the coroutine,
        /// because that helper has already logged the failure and cleared the one-shot.
        /// </summary>
        static IEnumerator Load(FejdStartup startup, string target)
        {
            // Wait for menu + world-list initialization before touching UI state.
            yield return new WaitForSeconds(3f);

            if (!OpenCharacterSelection(startup, target)) yield break;

            yield return null;
            if (!SelectCharacter(startup, target)) yield break;

            yield return null;
            // m_world is private, so it is read by reflection. A missing field or a non-World
            // value leaves selected null, which fails the check below.
            World selected = AccessTools.Field(typeof(FejdStartup), "m_world")?.GetValue(startup) as World;
            World preferred = PreferLocalCopy(startup, target, selected);
            if (preferred != null) selected = preferred;
            // Names compare case-insensitively, so a config value of "testworld" accepts a world
            // named "TestWorld".
            if (selected == null || !string.Equals(selected.m_name, target, System.StringComparison.OrdinalIgnoreCase))
            {
                // Enabling one config key must never substitute another world.
                Logger.LogError("Innangard[navtest]: auto-load stopped; selected world was " + (selected?.m_name ?? "none") + ", expected " + target);
                StartupIntroSkipPatch.ClearOneShot();
                yield break;
            }

            TryStartWorld(startup, selected);
        }

        // Pick the local save over a same-named world from another source.
        static World PreferLocalCopy(FejdStartup startup, string target, World selected)
        {
            try
            {
                // Returning null on any lookup failure tells Load to keep the world it already
                // had.
                var worlds = AccessTools.Field(typeof(FejdStartup), "m_worlds")?.GetValue(startup) as System.Collections.Generic.List<World>;
                if (worlds == null) return null;
                var sourceField = AccessTools.Field(typeof(World), "m_fileSource");
                World local = null;
                foreach (World w in worlds)
                {
                    if (w == null || !string.Equals(w.m_name, target, System.StringComparison.OrdinalIgnoreCase)) continue;
                    // The source is compared by its string form. A missing field counts as an
                    // empty source, so no world matches and nothing changes.
                    string source = sourceField?.GetValue(w)?.ToString() ?? string.Empty;
                    // The first local world with the target name wins, and later duplicates are
                    // ignored.
                    if (source == "Local") { local = w; break; }
                }
                if (local == null || local == selected) return null;

                // Sets the private field, then calls SetSelectedWorld so the menu's own selection
                // matches. The field is read back afterward in case that call replaced it, falling
                // back to the local copy.
                AccessTools.Field(typeof(FejdStartup), "m_world")?.SetValue(startup, local);
                int index = worlds.IndexOf(local);
                if (index >= 0) startup.SetSelectedWorld(index, true);
                Logger.LogInfo("Innangard[navtest]: auto-load prefers the local copy of " + target + " over the " + (sourceField?.GetValue(selected)?.ToString() ?? "?") + " one");
                return AccessTools.Field(typeof(FejdStartup), "m_world")?.GetValue(startup) as World ?? local;
            }
            catch (System.Exception e)
            {
                Logger.LogWarning($"Innangard[navtest]: could not prefer the local world copy: {e.Message}");
                return null;
            }
        }

        static bool OpenCharacterSelection(FejdStartup startup, string target)
        {
            try
            {
                Logger.LogInfo("Innangard[navtest]: one-shot auto-load requested for world " + target);
                startup.OnStartGame(); // The native start path advances from the intro itself.
                return true;
            }
            catch (System.Exception e)
            {
                Logger.LogError($"Innangard[navtest]: could not open character selection: {e}");
                StartupIntroSkipPatch.ClearOneShot();
                return false;
            }
        }

        static bool SelectCharacter(FejdStartup startup, string target)
        {
            try
            {
                // Records the target under the "world" preference before the world list is shown.
                // Load then verifies by name which world the menu actually selected.
                PlatformPrefs.SetString("world", target);
                string profile = InnConfig.AutoLoadTestCharacter?.Value?.Trim();
                if (!string.IsNullOrEmpty(profile))
                {
                    startup.SetSelectedProfile(profile);
                    Logger.LogInfo("Innangard[navtest]: auto-load plays as " + profile);
                }
                startup.OnCharacterStart(); // Never call the private StartGame() helper directly.
                return true;
            }
            catch (System.Exception e)
            {
                Logger.LogError($"Innangard[navtest]: could not select the character: {e}");
                StartupIntroSkipPatch.ClearOneShot();
                return false;
            }
        }

        static void TryStartWorld(FejdStartup startup, World selected)
        {
            try
            {
                startup.OnWorldStart(); // The native world-start path owns host/client checks.
                Logger.LogInfo("Innangard[navtest]: native world-start flow invoked for " + selected.m_name);
            }
            catch (System.Exception e)
            {
                Logger.LogError($"Innangard[navtest]: native world-start flow failed: {e}");
            }
            finally
            {
                StartupIntroSkipPatch.ClearOneShot();
            }
        }

    }
}
