using UnityEngine;

namespace Innangard.Blueprints
{
    /// <summary>
    /// Hands MidgardPlus's plans to the builders.
    ///
    /// A MidgardPlus plan made inside a settlement is replaced by one of our plan pieces, keeping the place,
    /// the piece, the rotation and the scale, and bound to a planned stake near it - or to a new one planted
    /// for it. Outside a settlement such a plan is left alone.
    /// </summary>
    internal static class ForeignPlans
    {
        /// <summary>How often the loaded pieces are looked over. A plan is placed by hand, not by the second.</summary>
        private const float LookEvery = 5f;
        /// <summary>How far a planned stake may stand and still take another plan.</summary>
        private const float StakeReach = 40f;
        /// <summary>A cap so one town laying a heap of plans at once cannot stall a frame.</summary>
        private const int MostPerLook = 48;

        /// <summary>
        /// Starts at zero, so the first tick looks at once.
        /// </summary>
        private static float _nextLook;

        /// <summary>
        /// -1 means not yet looked up, 0 means absent, 1 means loaded.
        /// </summary>
        private static int _midgardLoaded = -1;
        private const string MidgardPlanKey = "MP_Plan";
        internal const string PlannedName = "$inn_site_planned";

        /// <summary>Whether MidgardPlus is loaded; looked up once.</summary>
        private static bool MidgardLoaded
        {
            get
            {
                if (_midgardLoaded < 0)
                {
                    _midgardLoaded = HarmonyLib.AccessTools.TypeByName("MidgardPlus.Content.Plans") != null ? 1 : 0;
                    if (_midgardLoaded == 1)
                        Diagnostics.Log("Innangard[plan]: MidgardPlus is loaded; its plans inside a settlement go to the Builders");
                }
                return _midgardLoaded == 1;
            }
        }

        internal static void Tick()
        {
            // The scene checks come before the next look is scheduled, so until the game is up,
            // this is retried every frame.
            if (Time.time < _nextLook || ZNetScene.instance == null || ZNet.instance == null) return;
            _nextLook = Time.time + LookEvery;

            if (!MidgardLoaded) return;

            int taken = 0;
            // Read from the shared scene scan rather than walking every object each call.
            foreach (Piece piece in SceneObjectCache.Get<Piece>(5f))
            {
                // Only successful takeovers count toward the cap.
                if (taken >= MostPerLook) break;
                // Only the owner of a piece's ZDO replaces it, so two clients never both replace
                // the same plan.
                if (piece == null || piece.m_nview == null || !piece.m_nview.IsValid() || !piece.m_nview.IsOwner())
                    continue;

                ZDO zdo = piece.m_nview.GetZDO();
                if (zdo == null || !zdo.GetBool(MidgardPlanKey, false)) continue;
                if (!TakeOver(piece, zdo)) continue;
                taken++;
            }
        }

        private static bool TakeOver(Piece piece, ZDO zdo)
        {
            Vector3 at = piece.transform.position;

            // Only where there is a settlement to have Builders in. A MidgardPlus plan out in the wild stays
            // a MidgardPlus plan.
            if (!RebuildLost.InASettlement(at)) return false;

            // The prefab is found from the ZDO's prefab, not from the object's name.
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            GameObject plan = PlanPieceDB.For(prefab);
            // Without a real prefab or a prepared plan piece, the MidgardPlus plan is left
            // standing.
            if (prefab == null || plan == null) return false;

            // Captured before the original is destroyed, because nothing can be read from it
            // afterward.
            Quaternion rotation = piece.transform.rotation;
            Vector3 scale = piece.transform.localScale;
            string name = prefab.name;

            // Remove the player's own plan first, and only then lay ours on the spot.
            ZNetScene.instance.Destroy(piece.gameObject);

            GameObject obj = Object.Instantiate(plan, at, rotation);
            obj.transform.localScale = scale;

            ZNetView view = obj.GetComponent<ZNetView>();
            PlanPiece ours = obj.GetComponent<PlanPiece>();
            // Reached after the original is gone, so a failure here leaves neither plan. It
            // returns false and does not count toward the cap.
            if (view == null || !view.IsValid() || ours == null)
            {
                Object.Destroy(obj);
                Diagnostics.Log(
                    $"Innangard[plan]: could not lay our plan for MidgardPlus's {name} at {at}; its ghost is gone");
                return false;
            }

            SiteStake built = PlannedStakeNear(at);
            long key = built != null ? built.EnsureKey() : 0L;
            // A stake that cannot give a key is treated as no stake.
            if (key == 0L) built = null;

            // With no stake, the piece is configured unbound with key zero, and Adopt binds it
            // just below.
            PlanPiece.Configure(view.GetZDO(), prefab, built != null ? built.Id : ZDOID.None, key);

            // Without a planned stake close by, one is planted for this plan.
            if (built == null)
                built = BuildSite.Adopt(new System.Collections.Generic.List<PlanPiece> { ours }, PlannedName);

            Diagnostics.Log(
                $"Innangard[plan]: MidgardPlus plan {name} at {at} handed to the Builders under the stake at " +
                (built != null ? built.transform.position.ToString() : "nowhere - no stake could be planted"));
            return true;
        }

        /// <summary>The nearest stake of taken-over plans within reach of a point, if it is not stale.</summary>
        private static SiteStake PlannedStakeNear(Vector3 point)
        {
            SiteStake nearest = null;
            float best = StakeReach;
            foreach (SiteStake stake in SiteStake.Instances)
            {
                if (stake == null || !stake.Valid || stake.State == SiteStake.States.Stale) continue;
                // Only stakes of taken-over plans gather these, so they never join a blueprint
                // site.
                if (stake.BlueprintName != PlannedName) continue;

                float d = Vector3.Distance(stake.transform.position, point);
                // A stake exactly at the reach counts, and a later stake at an equal distance
                // replaces an earlier one.
                if (d <= best) { best = d; nearest = stake; }
            }
            return nearest;
        }
    }
}
