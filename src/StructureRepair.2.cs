using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace Innangard
{
    // Picks out damaged building pieces for guards to mend, and remembers the ones they cannot reach.
    internal static class StructureRepair
    {
        /// <summary>
        /// Keyed by instance id and holding the game time after which a piece may be picked again;
        /// a stale entry simply lapses.
        /// </summary>
        private static readonly Dictionary<int, float> RetryAfter = new Dictionary<int, float>();
        /// <summary>
        /// Dry footing and wetness are cached per piece for as long as the cache lives, so a piece
        /// that moves or a water level that changes is not seen until the cache is cleared.
        /// </summary>
        private static readonly Dictionary<int, bool> DryFooting = new Dictionary<int, bool>();
        /// <summary>
        /// Pieces added here stay excluded for the rest of the session; nothing in this class
        /// removes them.
        /// </summary>
        private static readonly HashSet<int> LeftToThePlayer = new HashSet<int>();
        private static readonly Dictionary<int, bool> Wet = new Dictionary<int, bool>();

        // <summary>How far a guard reaches to mend, and how far dry footing is looked for.</summary>
        internal const float MendReach = 2.8f;

        // <summary>How far from the worst piece other damaged pieces are gathered into the same round.</summary>
        internal const float BuildingSpan = 8f;

        // <summary>The most pieces a guard takes on in one go.</summary>
        private const int MostPerRound = 32;

        // <summary>The most pieces each cache keeps before it is cleared.</summary>
        private const int MostRemembered = 8192;

        // <summary>
        // The share of its health below which a piece is mended, between 0 and 1,
        // taken from the config as <c>RepairBelowHealth</c> (0.9 when it is not there).
        // </summary>
        internal static float Threshold =>
            InnConfig.RepairBelowHealth == null ? 0.9f : InnConfig.RepairBelowHealth.Value;

        // <summary>
        // How whole a piece is: its saved health over the health it was built with.
        // A piece without a valid view counts as whole.
        // </summary>
        internal static float Fraction(WearNTear wear)
        {
            ZNetView nview = wear != null ? wear.m_nview : null;
            if (wear == null || nview == null || !nview.IsValid() || wear.m_health <= 0f)
            {
                // A piece with no health to divide by, or with no network state, is treated as
                // whole so it is never chosen.
                return 1f;
            }

            // The saved health is divided by the built health and clamped, so a piece over its
            // built health still reads 1, and 150 of 300 reads 0.5.
            return Mathf.Clamp01(nview.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health) / wear.m_health);
        }

        // <summary>
        // Whether a guard should go and mend this piece.
        // </summary>
        // <remarks>
        // <para>
        // Only an active, player-placed piece inside the settlement that is not part of a ship or
        // a cart and that the ward lets the guard at.
        // </para>
        // <para>
        // Not one whose nearest surface is submerged, that stands in the water, that has no dry
        // footing within reach, or that has been left to the player.
        // </para>
        // <para>
        // And, unless the world needs no workbench, only where its crafting station is in range.
        // </para>
        // </remarks>
        internal static bool IsRepairable(SettlerController s, WearNTear wear)
        {
            // The cheap checks and those on the piece itself come first, before the component
            // lookups and water tests below.
            if (wear == null || !wear.gameObject.activeInHierarchy || !s.InSettlementArea(wear.transform.position) || wear.m_health <= 0f || Fraction(wear) <= 0f)
            {
                return false;
            }
            Piece piece = wear.m_piece ?? wear.GetComponentInParent<Piece>();
            if (piece == null || !piece.IsPlacedByPlayer()
                || wear.GetComponentInParent<Ship>() != null
                || wear.GetComponentInParent<Vagon>() != null
                || !PrivateArea.CheckAccess(piece.transform.position, 0f, false, false)
                || WorkArea.Submerged(Point(wear, s.Position)))
            {
                return false;
            }
            if (InTheWater(wear) || !HasDryFooting(wear) || LeftToThePlayer.Contains(wear.gameObject.GetInstanceID()))
            {
                return false;
            }
            // When the world needs no workbench, a piece with a crafting station passes without
            // any station in range.
            bool noWorkbench = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench);
            return piece.m_craftingStation == null || noWorkbench
                || CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, piece.transform.position) != null;
        }
        private static bool HasDryFooting(WearNTear wear)
        {
            int key = wear.gameObject.GetInstanceID();
            if (DryFooting.TryGetValue(key, out bool dry))
            {
                return dry;
            }
            // Once the cache is full it is dropped whole rather than trimmed, and the lookups
            // start again from empty.
            if (DryFooting.Count >= MostRemembered)
            {
                DryFooting.Clear();
            }
            dry = WorkArea.DryFootingNear(wear.transform.position, MendReach);
            DryFooting[key] = dry;
            return dry;
        }
        internal static void LeaveToThePlayer(GameObject target)
        {
            // Add returns false for a piece already left, so each piece is logged only once.
            if (target != null && LeftToThePlayer.Add(target.GetInstanceID()))
            {
                Diagnostics.Log($"Innangard[build]: {target.name} cannot be reached without swimming; leaving it to the player");
            }
        }

        internal static void SetAside(GameObject target, float seconds)
        {
            if (target != null)
            {
                if (RetryAfter.Count >= MostRemembered)
                {
                    RetryAfter.Clear();
                }

                // A later call replaces the earlier time instead of adding to it.
                RetryAfter[target.GetInstanceID()] = Time.time + seconds;
            }
        }
        private static bool InTheWater(WearNTear wear)
        {
            ZoneSystem zone = ZoneSystem.instance;
            if (zone == null)
            {
                return false;
            }
            int key = wear.gameObject.GetInstanceID();
            if (Wet.TryGetValue(key, out bool known))
            {
                return known;
            }
            if (Wet.Count >= MostRemembered)
            {
                Wet.Clear();
            }
            Bounds? bounds = null;
            foreach (Collider handle in wear.GetComponentsInChildren<Collider>())
            {
                if (handle == null || handle.isTrigger)
                {
                    continue;
                }
                if (bounds == null)
                {
                    // Only solid colliders count; trigger volumes would widen the bounds beyond
                    // the visible piece.
                    bounds = handle.bounds;
                }
                else
                {
                    Bounds grown = bounds.Value;
                    grown.Encapsulate(handle.bounds);
                    bounds = grown;
                }
            }
            // The centre of the combined bounds is compared, not their lowest point, so a piece
            // dipping only its foot below the water level is still treated as dry.
            float lowest = bounds != null ? bounds.Value.center.y : wear.transform.position.y;
            known = lowest < zone.m_waterLevel;
            Wet[key] = known;
            if (known)
            {
                Diagnostics.Log($"Innangard[build]: {wear.gameObject.name} sits in the water at " +
                                $"{lowest:0.0} against a water level of {zone.m_waterLevel:0.0}; " +
                                "it is the player's to mend");
            }
            return known;
        }

        // <summary>The nearest surface of one piece, to walk up to rather than model centre.</summary>
        /// <param name="wear">The piece.</param>
        /// <param name="from">Where the guard stands.</param>
        internal static Vector3 Point(WearNTear wear, Vector3 from)
        {
            Vector3 nearest = wear.transform.position;
            // The pivot is the fallback, so a piece with no solid collider is approached at its
            // transform.
            float reach = Vector3.Distance(from, nearest);
            foreach (Collider handle in wear.GetComponentsInChildren<Collider>())
            {
                if (handle == null || handle.isTrigger)
                {
                    continue;
                }
                Vector3 surface = SettlerController.SurfacePoint(handle, from);
                float across = Vector3.Distance(from, surface);
                if (across < reach)
                {
                    reach = across;
                    nearest = surface;
                }
            }
            return nearest;
        }
        internal static WearNTear Worst(SettlerController s)
        {
            WearNTear worst = null;
            float worstCost = float.MaxValue;
            float threshold = Threshold;
            foreach (WearNTear wear in SceneObjectCache.Get<WearNTear>(1f))
            {
                if (wear == null)
                {
                    continue;
                }
                float fraction = Fraction(wear);
                // A piece set aside is skipped until its retry time passes.
                if (fraction >= threshold || RetryAfter.TryGetValue(wear.gameObject.GetInstanceID(), out float until) && Time.time < until)
                {
                    continue;
                }
                if (IsRepairable(s, wear) && wear.gameObject.GetComponent<Innangard.Blueprints.PlanPiece>() == null)
                {
                    // Distance is weighted so lightly that it only settles ties: 0.5 whole at 100
                    // m costs 0.501 and still beats 0.6 whole at 1 m.
                    float cost = fraction + Vector3.Distance(s.Position, wear.transform.position) * 0.00001f;
                    if (cost < worstCost)
                    {
                        worstCost = cost;
                        worst = wear;
                    }
                }
            }
            return worst;
        }
        // <summary>
        // Gathers the damaged pieces around the worst one into one round, most damaged first,
        // and returns the one nearest the guard to start from.
        // </summary>
        internal static WearNTear Building(SettlerController s, WearNTear worst, List<WearNTear> into)
        {
            into.Clear();
            if (worst == null)
            {
                return null;
            }
            into.Add(worst);
            float threshold = Threshold;
            Vector3 centre = worst.transform.position;
            foreach (WearNTear wear in SceneObjectCache.Get<WearNTear>(1f))
            {
                // Once the round holds the most pieces allowed, the rest of the scan is skipped
                // piece by piece rather than stopped.
                if (wear == worst || wear == null || into.Count >= MostPerRound || Vector3.Distance(wear.transform.position, centre) > BuildingSpan || Fraction(wear) >= threshold
                    || !IsRepairable(s, wear) || wear.gameObject.GetComponent<Innangard.Blueprints.PlanPiece>() != null)
                {
                    continue;
                }
                into.Add(wear);
            }
            // The starting piece is chosen before sorting, so it is the nearest piece whatever its
            // damage.
            WearNTear near = worst;
            float nearestReach = Vector3.Distance(s.Position, worst.transform.position);
            foreach (WearNTear wear in into)
            {
                float reach = Vector3.Distance(s.Position, wear.transform.position);
                if (reach < nearestReach)
                {
                    nearestReach = reach;
                    near = wear;
                }
            }
            // Fraction is recomputed on each comparison, so health that changes during the sort
            // can leave the order inexact.
            into.Sort((WearNTear a, WearNTear b) => Fraction(a).CompareTo(Fraction(b)));
            return near;
        }
    }
}
