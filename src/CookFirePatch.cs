using System;
using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Keeps food on a cooking station inside a settlement from burning in the catch-up
    /// pass that runs when its area loads again after having been unloaded for a while:
    /// a piece the catch-up burnt is put back as the cooked item instead.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UpdateCooking))]
    internal static class CookFirePatch
    {
        // Only a cooking clock at least this old is treated as a catch-up.
        private const double CatchUpSeconds = 10.0;
        /// <summary>
        /// The distance check never reaches less than this: a work radius of 10 still counts 24
        /// units.
        /// </summary>
        private const float CoreRadius = 24f;
        /// <summary>
        /// Frithstones farther than this are skipped before any footprint test.
        /// </summary>
        private const float FarthestReach = 300f;

        [HarmonyPrefix]
        private static void Prefix(CookingStation __instance, out string[] __state)
        {
            __state = null;
            ZNetView view = __instance.m_nview;
            if (view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null || __instance.m_slots == null)
            {
                return;
            }
            // Only a station that can overcook can burn its food.
            if (!__instance.m_canOvercookItems)
            {
                return;
            }
            long start = view.GetZDO().GetLong(ZDOVars.s_startTime, 0L);
            // The start time is stored as DateTime ticks. Zero or less means no cooking clock to
            // catch up.
            if (start <= 0L || (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds < CatchUpSeconds)
            {
                return;
            }
            if (!InASettlement(__instance))
            {
                return;
            }
            // There is one entry per slot. Null marks an empty slot, or one already burnt before
            // this pass, which is left alone.
            string[] done = new string[__instance.m_slots.Length];
            bool any = false;
            for (int i = 0; i < done.Length; i++)
            {
                __instance.GetSlot(i, out string item, out _, out CookingStation.Status status, out _);
                if (string.IsNullOrEmpty(item) || status == CookingStation.Status.Burnt)
                {
                    continue;
                }
                done[i] = item;
                any = true;
            }
            // A null state tells the postfix there is nothing to restore.
            __state = any ? done : null;
        }

        [HarmonyPostfix]
        private static void Postfix(CookingStation __instance, string[] __state)
        {
            if (__state == null)
            {
                return;
            }
            ZNetView view = __instance.m_nview;
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            int saved = 0;
            for (int i = 0; i < __state.Length && i < __instance.m_slots.Length; i++)
            {
                if (__state[i] == null)
                {
                    continue;
                }
                __instance.GetSlot(i, out string item, out _, out CookingStation.Status status, out bool addedFuel);
                // Only a slot that turned burnt during this call is restored.
                if (status != CookingStation.Status.Burnt)
                {
                    continue; // not burnt by the catch-up
                }
                // Put back the cooked item of the piece that was on before, just past its cook time.
                CookingStation.ItemConversion conversion = __instance.GetItemConversion(__state[i]);
                ItemDrop cooked = conversion?.m_to;
                if (cooked == null)
                {
                    continue;
                }
                // Half a second past the cook time, so the slot reads as done rather than still
                // cooking.
                __instance.SetSlot(i, cooked.name, conversion.m_cookTime + 0.5f, CookingStation.Status.Done, addedFuel, 0L);
                saved++;
            }
            if (saved > 0 && Diagnostics.Enabled)
            {
                Diagnostics.Log($"Innangard[cook]: {saved} piece(s) on {__instance.m_name} came off the fire's catch-up done, " +
                    "not burnt - the area had been unloaded while they cooked");
            }
        }

        /// <summary>
        /// True when a player-placed station lies within the work or core radius of a
        /// registered frithstone, or inside that settlement's footprint.
        /// </summary>
        private static bool InASettlement(CookingStation station)
        {
            // A station marked off keeps the game's own rule.
            if (SettlementMarks.StationOff(station))
            {
                return false;
            }
            // The parent is checked too, for stations whose Piece sits higher in the hierarchy.
            Piece piece = station.GetComponent<Piece>() ?? station.GetComponentInParent<Piece>();
            if (piece == null || !piece.IsPlacedByPlayer())
            {
                return false;
            }
            Vector3 at = station.transform.position;
            // The configured radius is raised to at least 8. A missing config entry counts as 30.
            float work = Mathf.Max(8f, InnConfig.WorkRadius?.Value ?? 30f);
            foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
            {
                float distance = Vector3.Distance(at, record.Position);
                if (distance > FarthestReach)
                {
                    continue;
                }
                // && binds before ||: within the radius, or inside the footprint when TryContains
                // reports that it reaches.
                if (distance <= Mathf.Max(work, CoreRadius) ||
                    SettlementFootprint.TryContains(record.Position, at, out bool reaches) && reaches)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
