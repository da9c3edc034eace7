/*
 * Picks settlers from a settlement to crew a chartered ship and drives them until the voyage ends.
 * Board writes crew marks onto each settler's ZDO: a voyage token, a post, and an aboard state of
 * 0 (ashore), 1 (walked) or 2 (put aboard). Of reads those marks back. Tick then runs every tick
 * for each rendered crew member. While the voyage is boarding, it walks the settler to a landing
 * and then seats it at the helm (post 0) or on deck. Landings come from raycast footings around
 * the hull and toward home, are checked by humanoid pathfinding from the stone, and are cached per
 * voyage. Carry moves unrendered crew with the hull. Release and Disband clear the marks and set
 * the crew ashore.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// Settlers crewing a chartered ship: the first post takes the helm, the others stand on
    /// deck beside it. Before the ship casts off each crew member walks from the settlement
    /// to a dry footing beside the hull and is taken aboard there.
    /// </summary>
    internal static class SeaCrew
    {
        /// <summary>
        /// How long a settler whose voyage cannot be found holds still before it is let go.
        /// </summary>
        private const float GoneAfter = 20f;

        /// <summary>
        /// The Time.time at which each settler first found that its voyage token no longer
        /// resolves. The entry is dropped when the voyage is found again, or when the settler is
        /// let go after GoneAfter seconds.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> LostSince =
            new Dictionary<ZDOID, float>();

        /// <summary>
        /// For each voyage token, the Time.time before which Carry does nothing. Disband and
        /// Release remove the entry when the voyage ends.
        /// </summary>
        private static readonly Dictionary<long, float> NextCarry =
            new Dictionary<long, float>();

        // Two crew standing on the one foothold would be two bodies wedged in the same place.
        private const float SpotsApart = 1f;

        /// <summary>Ground a crew can stand on: terrain, statics and built pieces.</summary>
        private static int _footingMask;

        /// <summary>The same without terrain, for the headroom above a footing.</summary>
        private static int _roomMask;

        /// <summary>Rings inside this distance from the hull are searched more densely and
        /// count as the near search.</summary>
        private const float EmbarkWithin = 40f;

        /// <summary>First ring asked for footing: just outside the hull.</summary>
        private const float EmbarkFirstRing = 6f;

        /// <summary>Spacing of the rings inside the near search.</summary>
        private const float EmbarkRingStep = 2f;
        /// <summary>
        /// Arc length between probe points on the rings of the near search; rings beyond
        /// EmbarkWithin use 3 m. At radius 6 this gives max(12, ceil(2π·6/2)) = 19 probes, and at
        /// radius 40 it gives 126.
        /// </summary>
        private const float EmbarkSpacing = 2f;

        /// <summary>How much a spot is preferred for being closer to the settlement.</summary>
        private const float TowardHome = 0.25f;
        /// <summary>
        /// Farthest ring radius searched, and the farthest distance sampled along the line toward
        /// home. It is also the figure quoted when no landing is found.
        /// </summary>
        private const float EmbarkFallback = 80f;

        /// <summary>
        /// Footholds found per voyage token, reused only while the stored Ship is the same object.
        /// SpotsFor empties the whole cache once it holds more than 16 entries.
        /// </summary>
        private static readonly Dictionary<long, Footholds> Spots =
            new Dictionary<long, Footholds>();
        /// <summary>
        /// One path buffer reused by every WalkableFrom call. It is cleared before each query, so
        /// its contents are only good until the next call.
        /// </summary>
        private static readonly List<Vector3> RoutePoints = new List<Vector3>();

        /// <summary>The rings asked for footing out from the hull's float collider.</summary>
        private static readonly float[] LandingRings = new[] { 0.6f, 1.4f, 2.4f, 3.6f, 5f };

        /// <summary>How many paths pathfinding is asked for at most while picking a landing.</summary>
        private const int MostRouteQuestions = 16;

        /// <summary>
        /// A candidate lying within this horizontal distance of a spot that already failed
        /// pathfinding is skipped without spending a route question.
        /// </summary>
        private const float SkipNearFailed = 3f;

        /// <summary>Spare stepping spots asked of pathfinding beside the chosen landing.</summary>
        private const int MostNeighbourQuestions = 6;

        /// <summary>
        /// The footing ray starts this far above water level and reaches 8 m down, so it can hit
        /// ground from 2 m below the water to 6 m above it.
        /// </summary>
        private const float LandingRayFrom = 6f;
        /// <summary>
        /// Of the ground the ray can hit, only ground between these two heights above water counts.
        /// With water at 30, a hit at 30.2 is too low and one at 34.5 too high.
        /// </summary>
        private const float LandingAboveWater = 0.4f;
        private const float LandingAtMost = 4f;
        /// <summary>
        /// Within this distance of its landing, a walking settler counts as having stepped aboard.
        /// </summary>
        private const float StepAboardWithin = 1.6f;

        private const float StillFor = 25f;   // not moved for this long while the path is blocked...
        private const float MovedFar = 1.5f;  // ...where moving this far resets the still count.

        /// <summary>
        /// Within this distance of the landing, the walk ends at once.
        /// </summary>
        private const float AtTheMark = 3f;
        /// <summary>
        /// Within HailFromMark of the landing, or within HailFromHull of the hull, standing still
        /// for NoHeadwayFor seconds also counts as reaching the waterfront.
        /// </summary>
        private const float HailFromMark = 12f;
        private const float HailFromHull = 20f;
        private const float NoHeadwayFor = 8f;

        /// <summary>The walk of each settler heading for the ship.</summary>
        private static readonly Dictionary<ZDOID, Walk> Walking =
            new Dictionary<ZDOID, Walk>();

        /// <summary>How and when each settler got aboard, for the voyage's story.</summary>
        private static readonly Dictionary<ZDOID, Boarded> Stories =
            new Dictionary<ZDOID, Boarded>();

        /// <summary>
        /// HOW MANY go onto a ship: three for a hull of more than four slots, two otherwise.
        /// </summary>
        internal static int Wanted(string hull)
        {
            // A hull of exactly four slots still gets two.
            return Harbour.SlotsOf(hull) > 4 ? 3 : 2;
        }

        /// <summary>
        /// The settlement's own people, most suited first (a fisher takes a post before a
        /// hand does, a cook or caretaker after), then nearest. Followers, guards, the
        /// respawning, the away, the wounded and those already on a caravan or voyage are
        /// left out.
        /// </summary>
        internal static List<ZDO> Candidates(FrithstoneRegistry.Record town)
        {
            // Each entry carries a suitability rank (0 is best) and its horizontal distance from
            // the stone, for the sort below.
            var scored = new List<(ZDO who, int suited, float distance)>();
            if (town == null) return new List<ZDO>();

            foreach (var zdo in Utangard.PeopleOf(town))
            {
                if (zdo == null || !zdo.IsValid()) continue;
                // The role is stored on the ZDO as an int and cast back; a missing value reads as
                // 0.
                var role = (SettlerRole)zdo.GetInt("inn_role", 0);
                // A settler carrying a mark from another errand is left out: a caravan link, a
                // road crew id, or an earlier voyage token. This stops one body from being picked
                // for two jobs through these marks.
                if (role == SettlerRole.Follower
                    || role == SettlerRole.Guard
                    || zdo.GetBool("inn_respawning", false)
                    || zdo.GetInt("inn_away_kind", 0) != 0
                    || Utangard.Wounded(zdo)
                    || CaravanCrew.Excluded(zdo)
                    || zdo.GetZDOID("inn_caravan_of") != ZDOID.None
                    || zdo.GetLong("inn_road_crew", 0L) != 0L
                    || zdo.GetLong("inn_crew_voyage", 0L) != 0L)
                {
                    continue;
                }

                float distance = Utils.DistanceXZ(zdo.GetPosition(), town.Position);
                // Anyone more than 150 m from the stone horizontally is skipped, whatever their
                // role.
                if (distance > 150f) continue;

                // Fisherman ranks 0, cook and caretaker rank 2, every other remaining role ranks
                // 1.
                int suited = role == SettlerRole.Fisherman ? 0
                    : role == SettlerRole.Cook || role == SettlerRole.Caretaker ? 2 : 1;
                scored.Add((zdo, suited, distance));
            }

            // Rank decides first, then distance. A fisher 90 m away therefore comes before a hand
            // 10 m away. List.Sort is not stable, so equal entries may come out in any order.
            scored.Sort((one, other) => one.suited != other.suited
                ? one.suited.CompareTo(other.suited)
                : one.distance.CompareTo(other.distance));

            var result = new List<ZDO>();
            foreach (var (zdo, _, _) in scored) result.Add(zdo);
            return result;
        }

        /// <summary>
        /// The wanted number of candidates whose ownership this peer can take.
        /// </summary>
        internal static List<ZDO> Pick(FrithstoneRegistry.Record town, string hull)
        {
            // Candidates are taken in their sorted order, so the first one owned becomes post 0,
            // the helm.
            var crew = new List<ZDO>();
            int wanted = Wanted(hull);
            foreach (var zdo in Candidates(town))
            {
                if (crew.Count >= wanted) break;

                // A settler rendered here is taken through its ZNetView; otherwise its bare ZDO is
                // claimed if no one owns it. A candidate that cannot be taken is passed over for
                // the next one, so the crew can come out shorter than Wanted.
                var render = ZNetScene.instance != null
                    ? ZNetScene.instance.FindInstance(zdo.m_uid) : null;
                var render_nview = render != null ? render.GetComponent<ZNetView>() : null;
                bool ours = render_nview != null && render_nview.IsValid()
                    ? Ownership.Take(render_nview)
                    : Ownership.TakeAbandoned(zdo);
                if (ours) crew.Add(zdo);
            }

            return crew;
        }

        /// <summary>
        /// Marks each picked settler as crew of the voyage. Its index in the list becomes its post,
        /// so the list order decides who takes the helm.
        /// </summary>
        internal static void Board(
            List<ZDO> crew,
            SeaRoute.Record route,
            Caravan.Lane lane,
            long token,
            string destination)
        {
            // A null crew leaves everything unmarked.
            if (crew == null) return;

            var status = string.Format(Localization.instance.Localize("$inn_status_sailing"), destination);
            for (int post = 0; post < crew.Count; post++)
            {
                var zdo = crew[post];
                // Candidates, Of, Tick and Story read these marks back. Aboard starts at 0 so that
                // Tick begins a walk to the landing.
                zdo.Set("inn_caravan_lane", (int)lane);
                zdo.Set("inn_caravan_of", route.Id);
                zdo.Set("inn_crew_voyage", token);
                zdo.Set("inn_crew_post", post);
                zdo.Set("inn_crew_aboard", 0);
                // Remember keeps only the first story per settler, so an entry from an earlier
                // voyage is dropped here to let this voyage's boarding be recorded.
                Stories.Remove(zdo.m_uid);

                // The status is shown on the settler's persisted record until Unmark clears it.
                var persistence = SettlerPersistence.Of(zdo);
                persistence.Status = status;
            }

            Diagnostics.Log(
                $"Innangard[sea]: {crew.Count} of {FrithstoneRegistry.NameOf(SeaVoyage.SentBy(route, lane))} " +
                $"crew the ship (token {token}): {Names(crew)}");
        }

        /// <summary>
        /// The crew of a voyage, in post order.
        /// </summary>
        internal static List<ZDO> Of(long token)
        {
            var crew = new List<ZDO>();
            // Token 0 is the unmarked value Unmark writes, so it never names a crew.
            if (token == 0L || ZDOMan.instance == null) return crew;

            // Every settler ZDO the scan returns is checked for this voyage's token.
            foreach (var zdo in ZdoScan.AllNow("Innangard_Settler", 5f))
            {
                if (zdo == null || !zdo.IsValid()) continue;
                if (zdo.GetLong("inn_crew_voyage", 0L) == token) crew.Add(zdo);
            }

            // Sorted by post so that index 0 is the helm; settlers with the same post keep no set
            // order.
            crew.Sort((one, other) => one.GetInt("inn_crew_post", 0)
                .CompareTo(other.GetInt("inn_crew_post", 0)));
            return crew;
        }

        /// <summary>How many of the crew are aboard, walked or put there.</summary>
        internal static int AboardCount(List<ZDO> crew)
        {
            // Both 1 (walked) and 2 (put aboard) count; only 0 means ashore.
            int count = 0;
            foreach (var zdo in crew)
            {
                if (zdo != null
                    && zdo.IsValid()
                    && zdo.GetInt("inn_crew_aboard", 0) != 0) count++;
            }
            return count;
        }

        internal static string Names(List<ZDO> crew)
        {
            var names = new List<string>();
            // A settler with no stored name shows as "?".
            foreach (var zdo in crew) names.Add(zdo.GetString("inn_name", "?"));
            return string.Join(", ", names);
        }

        /// <summary>
        /// Who the crew is and where each body is right now.
        /// </summary>
        internal static string Describe(long token)
        {
            var crew = Of(token);
            if (crew.Count == 0) return "no crew";

            var parts = new List<string>();
            foreach (var zdo in crew)
            {
                // A settler with no instance in this scene exists here only as ZDO data, reported
                // as "as a number".
                bool scene = ZNetScene.instance != null
                    && ZNetScene.instance.FindInstance(zdo.m_uid) != null;
                // Any aboard value other than 0 or 1 reads as put aboard.
                int aboard = zdo.GetInt("inn_crew_aboard", 0);
                parts.Add($"{zdo.GetString("inn_name", "?")} ("
                    + $"{(zdo.GetInt("inn_crew_post", 0) == 0 ? "helm" : "deck")}, "
                    + $"{(aboard == 1 ? "walked aboard" : aboard == 0 ? "ashore" : "put aboard")}, "
                    + $"{(scene ? "in the scene" : "as a number")} at "
                    + $"{zdo.GetPosition().x:0},{zdo.GetPosition().z:0})");
            }
            return string.Join("; ", parts);
        }

        /// <summary>
        /// Keeps a crew that no peer is rendering at the ship: ZDOs no peer owns are adopted
        /// and moved along with the hull, and marked as put aboard.
        /// </summary>
        internal static void Carry(long token, ZDO ship)
        {
            // Nothing is carried without a ship ZDO, a real token, or a scene to check for
            // instances.
            if (ship == null || token == 0L || ZNetScene.instance == null) return;

            // At most every two seconds per voyage.
            if (NextCarry.TryGetValue(token, out float next) && Time.time < next) return;
            // The throttle is set before any settler is looked at, so a pass that moves nobody
            // still waits two seconds.
            NextCarry[token] = Time.time + 2f;

            // Target point: 1.5 m above the ship ZDO's position.
            var at = ship.GetPosition() + Vector3.up * 1.5f;
            foreach (var zdo in Of(token))
            {
                // A rendered settler is left to Tick on its owning peer. An unrendered one is
                // moved only if no other peer owns it.
                bool rendered = ZNetScene.instance.FindInstance(zdo.m_uid) != null;
                if (rendered || !Ownership.TakeAbandoned(zdo)) continue;

                // A ZDO is moved only when it is 3 m or more off horizontally, so one already at
                // the ship is not rewritten each pass.
                if (Utils.DistanceXZ(zdo.GetPosition(), at) >= 3f) zdo.SetPosition(at);
                // Only an ashore settler (0) is changed to 2, so one that walked aboard keeps its
                // 1 and its first story.
                if (zdo.GetInt("inn_crew_aboard", 0) == 0)
                {
                    zdo.Set("inn_crew_aboard", 2);
                    Remember(zdo.m_uid, 2, "not built here, carried as a number");
                }
            }
        }

        internal static void Disband(long token, Vector3 home)
        {
            // Without a moored ship there are no footholds, so every settler goes to the ring
            // around home.
            Disband(token, home, null);
        }

        /// <summary>
        /// The voyage is over: the crew's posts are cleared and each is set down on a
        /// foothold beside the moored ship, or else in a ring around home. A crew that is
        /// not rendered is moved as a number.
        /// </summary>
        internal static void Disband(long token, Vector3 home, Ship moored)
        {
            // Token 0 names no crew; without ZDOMan there is no crew to scan.
            if (token == 0L || ZDOMan.instance == null) return;

            // Footholds are searched afresh here rather than taken from the SpotsFor cache. The
            // wanted count comes from the ship's prefab name.
            var footholds = moored != null
                ? FindFootholds(moored, home, Wanted(Utils.GetPrefabName(moored.gameObject)))
                : Footholds.None;
            var jetty = footholds.Spots;

            int placed = 0;
            int landed = 0;
            foreach (var zdo in Of(token))
            {
                // A settler owned by another peer is skipped and keeps all its crew marks.
                if (!Ownership.TakeAbandoned(zdo)) continue;

                Unmark(zdo);
                // A spiral around home: placed 0 stands 2.5 m along +z; placed 1 at 2.4 rad and
                // 3.1 m; placed 2 at 4.8 rad and 3.7 m. This keeps bodies apart.
                float angle = placed * 2.4f;
                var beside = home + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle))
                    * (2.5f + placed * 0.6f);
                var render = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo.m_uid) : null;
                var controller = render != null ? render.GetComponent<SettlerController>() : null;
                // A rendered settler leaves its post through its controller and is placed 0.35 m
                // above the chosen spot, so it is not set inside the ground.
                if (controller != null && controller.Valid)
                {
                    controller.LeaveCrewPost("the voyage is over");
                    if (jetty.Count > 0)
                    {
                        // Spots are shared out in turn. With three crew and two spots, the third
                        // lands on the first spot again.
                        controller.Follower.PlaceFollowerAt(jetty[placed % jetty.Count] + Vector3.up * 0.35f);
                        landed++;
                    }
                    else
                    {
                        controller.Follower.PlaceFollowerAt(beside + Vector3.up * 0.35f);
                    }
                }
                else
                {
                    // An unrendered settler only has its ZDO position moved to the spiral point;
                    // jetty spots are not used for it.
                    zdo.SetPosition(beside);
                }
                placed++;
            }

            // The throttle and the cached footholds belong to this voyage only and are dropped
            // with it.
            NextCarry.Remove(token);
            Spots.Remove(token);
            Diagnostics.Log($"Innangard[sea]: the crew of voyage {token} is ashore"
                + (landed > 0
                    ? $" ({landed} {(footholds.Close ? "stepped off onto the jetty" : $"were set down on the shore {footholds.FromHull:0}m from the hull")} and walk home)"
                    : string.Empty));
        }

        /// <summary>
        /// Lets the crew go back to their day: posts are cleared, and each settler that was
        /// aboard (or in the water) is set down on a landing spot beside the ship, or beside
        /// the stone when no dry ground is near. Settlers never aboard go nowhere.
        /// </summary>
        internal static void Release(long token, string why, Ship moored)
        {
            if (token == 0L || ZDOMan.instance == null) return;

            // Home is the sending settlement's stone, or Vector3.zero when the voyage or
            // settlement cannot be found.
            var home = SettlementOf(token, moored);
            // Uses the cached footholds, so the spots the crew walked to are the ones they are set
            // down on.
            var footholds = moored != null ? SpotsFor(token, moored, home) : Footholds.None;
            var spots = footholds.Spots;

            int released = 0;
            int ashore = 0;
            foreach (var zdo in Of(token))
            {
                bool ours = Ownership.TakeAbandoned(zdo);
                if (!ours) continue;

                // Read before Unmark resets it. It decides whether an unrendered settler gets
                // moved.
                int wasAboard = zdo.GetInt("inn_crew_aboard", 0);
                Unmark(zdo);
                var render = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo.m_uid) : null;
                var controller = render != null ? render.GetComponent<SettlerController>() : null;
                if (controller != null && controller.Valid)
                {
                    // && binds before ||, so a swimming settler counts as aboard even when no
                    // moored ship is given.
                    bool aboard = moored != null
                        && (controller.HelmShip == moored
                            || controller.OnCrewDeck(moored)
                            || controller.IsAboard(moored))
                        || controller.Swimming;
                    controller.LeaveCrewPost(why);
                    // The walk is dropped so a later Tick does not carry on toward the old
                    // landing.
                    Walking.Remove(controller.PersistentId);
                    if (aboard)
                    {
                        // the shore beside the ship, so the walk home starts from dry ground
                        if (spots.Count > 0 || home != Vector3.zero)
                        {
                            // Spots are used in turn by how many have been set down so far.
                            // Without spots, the same home spiral as Disband is used. With no
                            // spots and an unknown home (zero), nobody is moved.
                            var step = spots.Count > 0
                                ? spots[ashore % spots.Count]
                                : home + new Vector3(Mathf.Sin(ashore * 2.4f), 0f, Mathf.Cos(ashore * 2.4f))
                                    * (2.5f + ashore * 0.6f);
                            controller.Follower.PlaceFollowerAt(step + Vector3.up * 0.35f);
                            Diagnostics.Log(
                                $"Innangard[sea]: {controller.PanelName} was set down off the ship at "
                                + $"{step.x:0},{step.z:0} "
                                + $"({(spots.Count == 0 ? "beside the stone: no dry ground near the ship" : footholds.Close ? "the jetty beside it" : $"the shore, {footholds.FromHull:0}m from the hull")})");
                            // Counts only those set down, so rendered and unrendered settlers
                            // share one sequence of spots.
                            ashore++;
                        }
                    }
                }
                else if (wasAboard != 0 && (spots.Count > 0 || home != Vector3.zero))
                {
                    // An unrendered settler that was marked aboard has only its ZDO moved. One
                    // never marked aboard stays where it is.
                    var step = spots.Count > 0
                        ? spots[ashore % spots.Count]
                        : home + new Vector3(Mathf.Sin(ashore * 2.4f), 0f, Mathf.Cos(ashore * 2.4f))
                            * (2.5f + ashore * 0.6f);
                    zdo.SetPosition(step);
                    ashore++;
                }
                // Counts every settler this peer could take, moved or not.
                released++;
            }

            NextCarry.Remove(token);
            Spots.Remove(token);
            Diagnostics.Log($"Innangard[sea]: {released} of the crew of "
                + $"voyage {token} went back to their day - {why}");
        }

        /// <summary>
        /// Puts all four crew marks back to their unmarked values and clears the shown status. The
        /// caravan lane written by Board is left as it is.
        /// </summary>
        private static void Unmark(ZDO zdo)
        {
            zdo.Set("inn_crew_voyage", 0L);
            zdo.Set("inn_crew_post", 0);
            zdo.Set("inn_crew_aboard", 0);
            zdo.Set("inn_caravan_of", ZDOID.None);

            var persistence = SettlerPersistence.Of(zdo);
            persistence.Status = string.Empty;
        }

        /// <summary>
        /// Dry footings in rings around the hull's float collider, nearest ring first, at
        /// least a step apart, up to the wanted number.
        /// </summary>
        internal static List<Vector3> Landings(Ship ship, int wanted)
        {
            // Empty when there is no ship or no zone system to give the water level.
            var found = new List<Vector3>();
            var zones = ZoneSystem.instance;
            if (ship == null || zones == null) return found;

            // Probes are built in the float collider's local space, around its center, so they
            // follow the hull's turn and scale.
            var box = ship.m_floatCollider;
            var frame = box != null ? box.transform : ship.transform;
            var center = box != null ? box.center : Vector3.zero;
            // Without a float collider, a 3 m by 10 m box around the ship's own transform is
            // assumed.
            var half = box != null ? box.size * 0.5f : new Vector3(1.5f, 1f, 5f);
            float water = zones.m_waterLevel;
            foreach (float ring in LandingRings)
            {
                var probes = new List<Vector3>();
                // Probes run along both long sides every 1.5 m. A half length of 4.5 gives -4.5,
                // -3, ..., 4.5, seven points per side; the 0.01 keeps the far end despite float
                // drift.
                for (float along = -half.z; along <= half.z + 0.01f; along += 1.5f)
                {
                    probes.Add(new Vector3(half.x + ring, 0f, along));
                    probes.Add(new Vector3(-half.x - ring, 0f, along));
                }
                // Probes across both ends, every 1 m.
                for (float across = -half.x; across <= half.x + 0.01f; across++)
                {
                    probes.Add(new Vector3(across, 0f, half.z + ring));
                    probes.Add(new Vector3(across, 0f, -half.z - ring));
                }

                // Probes are taken in order and the search returns as soon as enough are found.
                // Nearer rings fill first, and within a ring the sides come before the ends.
                foreach (var probe in probes)
                {
                    // The probe's height is only that of the collider center. Footing uses just
                    // its x and z.
                    var world = frame.TransformPoint(center + probe);
                    if (Footing(world.x, world.z, water, out var spot) && Apart(found, spot))
                    {
                        found.Add(spot);
                        if (found.Count >= wanted) return found;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Distance is horizontal only: a spot 0.8 m from one already kept is refused, even if it
        /// is on a higher level.
        /// </summary>
        private static bool Apart(List<Vector3> found, Vector3 spot)
        {
            foreach (var other in found)
            {
                if (Utils.DistanceXZ(other, spot) < SpotsApart) return false;
            }
            return true;
        }

        /// <summary>
        /// Level, solid ground a little above the water at this point, with room to stand.
        /// </summary>
        private static bool Footing(float x, float z, float water, out Vector3 spot)
        {
            spot = Vector3.zero;
            // The masks are built on first use. A zero footing mask means they have not been built
            // yet.
            if (_footingMask == 0)
            {
                _footingMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
                _roomMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            }

            // No hit within the ray's 8 m reach means no ground in the usable band.
            if (!Physics.Raycast(new Vector3(x, water + LandingRayFrom, z), Vector3.down, out RaycastHit hit,
                    8f, _footingMask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            // Hits on a collider with a rigidbody, such as a hull, are refused, so a moving body
            // is not taken as ground. So are slopes whose normal has y below 0.7, about 46
            // degrees.
            if (hit.collider == null || hit.collider.attachedRigidbody != null || hit.normal.y < 0.7f)
            {
                return false;
            }

            float ground = hit.point.y;
            // With water at 30, ground at 30.2 is too low to be dry and ground at 35 too high to
            // step from.
            if (ground < water + LandingAboveWater || ground > water + LandingAtMost) return false;

            spot = new Vector3(x, ground, z);
            // Headroom is a capsule from 0.7 m to 1.6 m above the ground, radius 0.3. Terrain is
            // left out of its mask, so the ground itself does not count as blocking.
            return !Physics.CheckCapsule(spot + Vector3.up * 0.7f, spot + Vector3.up * 1.6f, 0.3f,
                _roomMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>The footholds of a voyage's ship, asked once and kept.</summary>
        internal static Footholds SpotsFor(long token, Ship ship, Vector3 settlement)
        {
            if (ship == null) return Footholds.None;
            // A hit needs the very same Ship object. A different ship under the same token is
            // searched again.
            if (Spots.TryGetValue(token, out var known) && known.Ship == ship) return known;

            // The cache is bounded by clearing it whole once it holds more than 16 voyages.
            if (Spots.Count > 16) Spots.Clear();
            // Wanted is worked out from the ship's prefab name, the same way as in Disband.
            var found = FindFootholds(ship, settlement, Wanted(Utils.GetPrefabName(ship.gameObject)));
            Spots[token] = found;
            return found;
        }

        internal static Footholds SpotsFor(long token, Ship ship)
        {
            // Used when the caller does not have the settlement's position.
            return SpotsFor(token, ship, SettlementOf(token, ship));
        }

        private static Vector3 SettlementOf(long token, Ship ship)
        {
            // Zero comes back when the voyage or its sending settlement is gone. FindFootholds
            // reads zero as home unknown.
            var voyage = SeaVoyage.Find(token);
            var town = voyage == null ? null : FrithstoneRegistry.Find(SeaVoyage.SentBy(voyage.Route, voyage.Lane));
            return town == null ? Vector3.zero : town.Position;
        }

        /// <summary>
        /// The landing the crew walks to: footings beside the hull first, then along the way
        /// home and in rings around the hull, each scored by its distance from the hull and
        /// (a little) from the settlement. The first one pathfinding can reach from the stone
        /// without going through the water is taken, with spare spots around it for the rest
        /// of the crew.
        /// </summary>
        internal static Footholds FindFootholds(Ship ship, Vector3 settlement, int wanted)
        {
            // The ship is recorded even on the empty result, so SpotsFor can still match it in its
            // cache.
            var result = new Footholds { Ship = ship };
            if (ship == null || ZoneSystem.instance == null) return result;

            float water = ZoneSystem.instance.m_waterLevel;
            var hull = ship.transform.position;
            // A settlement at exactly the origin is read as unknown.
            bool homeKnown = settlement != Vector3.zero;

            var beside = new List<(Vector3 spot, float score)>();
            // Up to 12 footings right beside the hull form the first list tried.
            foreach (var spot in Landings(ship, 12))
            {
                beside.Add((spot, Score(spot, hull, settlement, homeKnown)));
            }

            var inside = new List<(Vector3 spot, float score)>();
            var beyond = new List<(Vector3 spot, float score)>();
            // The line toward home is sampled every 1 m, from 3 m out to the nearer of 80 m and
            // home. With home 50 m away that is 48 samples: 38 from 3 to 40 go to the near list,
            // 10 from 41 to 50 to the far list.
            if (homeKnown)
            {
                var toHome = settlement - hull;
                toHome.y = 0f;
                float reach = Mathf.Min(EmbarkFallback, toHome.magnitude);
                // When home sits almost on the hull there is no direction, so +z is used.
                toHome = toHome.sqrMagnitude > 0.01f ? toHome.normalized : Vector3.forward;
                for (float along = 3f; along <= reach; along++)
                {
                    Sample(hull + toHome * along, hull, settlement, homeKnown, water,
                        along <= EmbarkWithin ? inside : beyond);
                }
            }

            // Rings at 6, 8, ..., 40 m, then 44, 48, ..., 80 m. Near rings are denser: 19 probes
            // at 6 m, 126 at 40 m, and 168 at 80 m with 3 m spacing.
            float radius = EmbarkFirstRing;
            while (radius <= EmbarkFallback)
            {
                float spacing = radius <= EmbarkWithin ? EmbarkSpacing : 3f;
                int count = Mathf.Max(12, Mathf.CeilToInt(2f * Mathf.PI * radius / spacing));
                for (int i = 0; i < count; i++)
                {
                    float bearing = i * (2f * Mathf.PI / count);
                    Sample(hull + new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing)) * radius,
                        hull, settlement, homeKnown, water, radius <= EmbarkWithin ? inside : beyond);
                }
                radius += radius < EmbarkWithin ? EmbarkRingStep : 4f;
            }

            // Lowest score first. Each list keeps its own order, and the lists are tried in turn.
            beside.Sort((one, other) => one.score.CompareTo(other.score));
            inside.Sort((one, other) => one.score.CompareTo(other.score));
            beyond.Sort((one, other) => one.score.CompareTo(other.score));

            var chosen = Vector3.zero;
            bool found = false;
            bool close = false;
            int asked = 0;
            int wet = 0;
            var failed = new List<Vector3>();
            // The first reachable spot ends the search. A spot from the beside list is preferred
            // over any other, whatever their scores.
            foreach (var list in new[] { beside, inside, beyond })
            {
                foreach (var (spot, _) in list)
                {
                    // The cap of 16 counts across all three lists together. Once reached, each
                    // remaining list breaks at once and nothing is found.
                    if (asked >= MostRouteQuestions) break;

                    // With no home or no navmesh, the best-scored spot of the first non-empty list
                    // is taken without asking pathfinding.
                    if (!homeKnown || Pathfinding.instance == null)
                    {
                        chosen = spot;
                        found = true;
                        result.How = homeKnown
                            ? "nearest footing (no navmesh to ask)"
                            : "nearest footing (the stone is not known here)";
                        break;
                    }

                    bool nearFailed = false;
                    foreach (var miss in failed)
                    {
                        if (Utils.DistanceXZ(miss, spot) < SkipNearFailed)
                        {
                            nearFailed = true;
                            break;
                        }
                    }
                    // Skipped spots do not use up a route question.
                    if (nearFailed) continue;

                    asked++;
                    if (WalkableFrom(settlement, spot, water, out float length, out bool throughWater))
                    {
                        chosen = spot;
                        found = true;
                        result.How = $"reachable from the Frithstone by a {length:0}m path";
                        break;
                    }
                    // Counts spots refused only for a path under water, for the message below.
                    if (throughWater) wet++;
                    failed.Add(spot);
                }

                if (found)
                {
                    // Close is true only when the spot came from the beside list.
                    close = list == beside;
                    break;
                }
            }

            // The result keeps its empty Spots, so callers fall back to putting the crew aboard or
            // setting them down near home.
            if (!found)
            {
                result.How = $"no spot within {EmbarkFallback:0}m reachable from the Frithstone ({beside.Count + inside.Count + beyond.Count} "
                    + $"with footing, {asked} asked, {wet} only through the water)";
                return result;
            }

            result.Close = close;
            result.Spots.Add(chosen);

            // Spare spots for the rest of the crew: rings of 1.2, 2.4 and 3.6 m around the chosen
            // spot, eight bearings 45 degrees apart, until Wanted is met. When pathfinding is
            // used, the count goes up before each path question; after six questions every further
            // neighbour is refused. The crew may end up with fewer spots than posts.
            int neighbourQuestions = 0;
            for (float ring = 1.2f; ring <= 3.6f && result.Spots.Count < wanted; ring += 1.2f)
            {
                for (int i = 0; i < 8 && result.Spots.Count < wanted; i++)
                {
                    float bearing = i * (Mathf.PI / 4f);
                    if (!Footing(chosen.x + Mathf.Cos(bearing) * ring, chosen.z + Mathf.Sin(bearing) * ring,
                            water, out var near)
                        || !Apart(result.Spots, near))
                    {
                        continue;
                    }

                    if (homeKnown && Pathfinding.instance != null
                        && (neighbourQuestions++ >= MostNeighbourQuestions
                            || !WalkableFrom(settlement, near, water, out _, out _)))
                    {
                        continue;
                    }

                    result.Spots.Add(near);
                }
            }

            // Measured from the chosen spot only, not from the spares.
            result.FromHull = FromHull(ship, chosen);
            result.How += $" ({asked} asked)";
            return result;
        }

        /// <summary>Whether a humanoid path from the stone ends at the spot without
        /// dipping under the water.</summary>
        private static bool WalkableFrom(Vector3 from, Vector3 spot, float water, out float length, out bool wet)
        {
            // The out values are set first, so a failed call reports zero length and no water.
            length = 0f;
            wet = false;
            RoutePoints.Clear();
            // A failed query, or one with no points, counts as unreachable.
            if (!Pathfinding.instance.GetPath(from, spot, RoutePoints, Pathfinding.AgentType.Humanoid, true, true, false)
                || RoutePoints.Count == 0)
            {
                return false;
            }

            // The path must end within 1.5 m of the spot, both across and up. Otherwise the path
            // stopped short of it.
            var end = RoutePoints[RoutePoints.Count - 1];
            if (Utils.DistanceXZ(end, spot) > 1.5f || Mathf.Abs(end.y - spot.y) > 1.5f) return false;

            // Any point below water level fails the whole path. Length is summed point to point
            // and is only complete when the path passes.
            for (int i = 0; i < RoutePoints.Count; i++)
            {
                if (RoutePoints[i].y < water)
                {
                    wet = true;
                    return false;
                }
                if (i > 0) length += Vector3.Distance(RoutePoints[i - 1], RoutePoints[i]);
            }
            return true;
        }

        private static float Score(Vector3 spot, Vector3 hull, Vector3 settlement, bool homeKnown)
        {
            // Lower is better. A spot 5 m from the hull and 60 m from home scores 5 + 15 = 20. One
            // 8 m from the hull and 20 m from home scores 8 + 5 = 13, so it wins.
            return Utils.DistanceXZ(spot, hull)
                + (homeKnown ? TowardHome * Utils.DistanceXZ(spot, settlement) : 0f);
        }

        private static void Sample(Vector3 at, Vector3 hull, Vector3 settlement, bool homeKnown, float water,
            List<(Vector3 spot, float score)> into)
        {
            // Points without footing are dropped. The spot stored is the ground hit, not the probe
            // point.
            if (Footing(at.x, at.z, water, out var spot))
            {
                into.Add((spot, Score(spot, hull, settlement, homeKnown)));
            }
        }

        /// <summary>Distance from the spot to the nearest point of the hull's float collider.</summary>
        private static float FromHull(Ship ship, Vector3 spot)
        {
            var box = ship.m_floatCollider;
            // Without a float collider, the distance is taken from the ship's origin.
            if (box == null) return Utils.DistanceXZ(ship.transform.position, spot);

            // The spot is moved into the box's local space and clamped to the box. The nearest box
            // point is then turned back to world space. A spot inside the box gives 0.
            var local = box.transform.InverseTransformPoint(spot) - box.center;
            var half = box.size * 0.5f;
            local = new Vector3(
                Mathf.Clamp(local.x, -half.x, half.x),
                Mathf.Clamp(local.y, -half.y, half.y),
                Mathf.Clamp(local.z, -half.z, half.z));
            return Utils.DistanceXZ(box.transform.TransformPoint(box.center + local), spot);
        }

        /// <summary>
        /// Drives a crew member for one tick: walks it to the ship while she is boarding,
        /// then takes the helm or a place on deck. Returns false when the settler is not crew.
        /// </summary>
        internal static bool Tick(SettlerController s)
        {
            long token = s.CrewVoyage;
            // False tells the caller the settler is not crew, so its other work can go on.
            if (token == 0L) return false;

            var voyage = SeaVoyage.Find(token);
            ZDOID id = s.PersistentId;
            // The voyage may turn up again, so the settler holds still for up to GoneAfter
            // seconds. First missed at 100 s, it holds until 120 s and is let go on the first tick
            // after that.
            if (voyage == null)
            {
                if (!LostSince.TryGetValue(id, out float since)) LostSince[id] = since = Time.time;
                s.Hold();
                if (Time.time - since < GoneAfter) return true;

                LostSince.Remove(id);
                // Standing means not at a helm, not swimming, and not standing on a ship. Such a
                // settler is let go where it is; any other is placed at home.
                bool standing = s.HelmShip == null
                    && !s.Swimming
                    && (s.Body == null || s.Body.GetStandingOnShip() == null);
                Diagnostics.Log($"Innangard[sea]: {s.PanelName} has no voyage to crew (token {token}); "
                    + (standing ? "let go where it stands" : "set down at home"));
                Leave(s);
                // The controller's marks are cleared here, and the aboard flag on the ZDO only
                // while the view is valid.
                s.CrewVoyage = 0L;
                s.CaravanOf = ZDOID.None;
                if (s.Valid) s._nview.GetZDO().Set("inn_crew_aboard", 0);
                if (!standing) s.Follower.PlaceFollowerAt(s.Home + Vector3.up * 0.35f);
                return true;
            }

            LostSince.Remove(id);
            // Rewritten only when it differs, so a settler adopted by this voyage points at its
            // route and lane.
            if (s.CaravanOf != voyage.Route.Id)
            {
                s.CaravanLane = voyage.Lane;
                s.CaravanOf = voyage.Route.Id;
            }

            // Returning names the sending stone; any other phase names the stone at the far end of
            // the route.
            var phase = SeaVoyage.PhaseOf(voyage.Route, voyage.Lane);
            string heading = FrithstoneRegistry.NameOf(phase == SeaVoyage.Phase.Returning
                ? SeaVoyage.SentBy(voyage.Route, voyage.Lane)
                : SeaVoyage.SentBy(voyage.Route, Caravan.Other(voyage.Lane)));
            var shipZdo = SeaVoyage.ShipZdo(token);
            var render = shipZdo != null && ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(shipZdo.m_uid) : null;
            var ship = render != null ? render.GetComponent<Ship>() : null;
            // Built means the hull is instantiated on this peer and has a helm attach point to
            // take posts against.
            bool built = ship != null
                && ship.m_shipControlls != null
                && ship.m_shipControlls.m_attachPoint != null;

            // WalkAboard returns false once the settler is aboard or put aboard. Control then
            // falls through to taking a post.
            if (built && SeaVoyage.IsBoarding(token) && WalkAboard(s, ship, heading)) return true;

            Walking.Remove(id);
            // A sleeping crew member is woken before being held at its post.
            if (s.Rest._sleeping) s.Rest.StopSleep();
            s.SetStatus(string.Format(Localization.instance.Localize(
                phase == SeaVoyage.Phase.Unloading ? "$inn_status_at_harbour" : "$inn_status_sailing"),
                heading));
            s.Hold();

            // With no built hull, the settler leaves any post and is moved to the ship ZDO if more
            // than 6 m off. It is then marked put aboard.
            if (!built)
            {
                Leave(s);
                if (shipZdo != null && Utils.DistanceXZ(s.Position, shipZdo.GetPosition()) > 6f)
                {
                    s.Follower.PlaceFollowerAt(shipZdo.GetPosition() + Vector3.up * 1.5f);
                }
                MarkAboard(s, 2, "the hull is not built here");
                return true;
            }

            if (s.CrewPost == 0)
            {
                // StartHelm is called only when this settler is not already at this ship's helm.
                if (s.HelmShip != ship) s.StartHelm(ship);
            }
            else if (!s.OnCrewDeck(ship))
            {
                // The deck place is taken in the ship's local space from the helm. On a small hull
                // (4 slots or fewer) it is 2 m along z, on the centre line. On a larger one it is
                // 3.5 m along z: post 1 at +0.9 x, posts 2 and up at -0.9 x.
                var helm = ship.m_shipControlls.m_attachPoint;
                var local = ship.transform.InverseTransformPoint(helm.position);
                bool small = Harbour.Slots(ship) <= 4;
                local.x = small ? 0f : s.CrewPost == 1 ? 0.9f : -0.9f;
                local.z += small ? 2f : 3.5f;
                s.BoardCrew(ship, local);
            }

            // Marked only once actually at its post. MarkAboard keeps an earlier value, so a
            // settler who walked keeps 1.
            if (s.HelmShip == ship || s.OnCrewDeck(ship))
            {
                MarkAboard(s, 2, SeaVoyage.IsBoarding(token) ? "at its post" : "the ship cast off");
            }
            return true;
        }

        internal static void Leave(SettlerController s)
        {
            // Null is ignored, so callers can pass a settler that may be missing.
            if (s == null) return;
            Walking.Remove(s.PersistentId);
            s.LeaveCrewPost("not at the ship");
        }

        private static double WorldNow()
        {
            // Network world seconds, the same clock Story compares against when a voyage began.
            // Without ZNet it is 0.
            return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
        }

        private static void Remember(ZDOID who, int how, string why)
        {
            // The first record wins, so later marks do not overwrite how a settler first got
            // aboard.
            if (Stories.ContainsKey(who)) return;
            // The store is bounded by clearing it whole once it holds more than 64 settlers.
            if (Stories.Count > 64) Stories.Clear();
            Stories[who] = new Boarded { How = how, At = WorldNow(), Why = why };
        }

        /// <summary>
        /// How each of the crew got aboard, and after how long since the voyage began.
        /// </summary>
        internal static string Story(long token, List<ZDO> crew, long began, Ship ship)
        {
            // Null when this peer has no cached footholds for the voyage; then no distance is
            // given.
            var footholds = Spots.TryGetValue(token, out var known) ? known : null;
            double now = WorldNow();
            var lines = new List<string>();
            for (int i = 0; i < crew.Count; i++)
            {
                var zdo = crew[i];
                string name = zdo.GetString("inn_name", "?");
                int aboard = zdo.GetInt("inn_crew_aboard", 0);
                if (aboard == 0)
                {
                    string where = string.Empty;
                    if (footholds != null && footholds.Spots.Count > 0)
                    {
                        // The spot is chosen by post and clamped: post 2 with one spot measures to
                        // spot 0.
                        var mark = footholds.Spots[Mathf.Clamp(zdo.GetInt("inn_crew_post", 0), 0, footholds.Spots.Count - 1)];
                        where = $", {Utils.DistanceXZ(zdo.GetPosition(), mark):0}m from the {(footholds.Close ? "landing" : "shore")}";
                    }
                    lines.Add($"{name} put aboard at {now - began:0}s (still walking{where})");
                }
                else if (Stories.TryGetValue(zdo.m_uid, out var boarded))
                {
                    // Seconds from the voyage start, floored at 0 in case the record came before
                    // it.
                    double after = System.Math.Max(0d, boarded.At - began);
                    lines.Add(boarded.How == 1
                        ? $"{name} walked {after:0}s"
                        : $"{name} put aboard at {after:0}s ({boarded.Why})");
                }
                else
                {
                    // Marked aboard but with no record here, which happens when another peer
                    // marked it.
                    lines.Add(name + " " + (aboard == 1 ? "walked aboard" : "put aboard") + " (seen by another peer)");
                }
            }
            return string.Join(", ", lines);
        }

        private static void MarkAboard(SettlerController s, int how, string why = "at its post")
        {
            // Only the owning peer writes the flag.
            if (!s.Valid || !s._nview.IsOwner()) return;

            var zdo = s._nview.GetZDO();
            // Only an ashore settler is changed, so the first way aboard sticks.
            if (zdo.GetInt("inn_crew_aboard", 0) == 0)
            {
                zdo.Set("inn_crew_aboard", how);
                Remember(zdo.m_uid, how, why);
            }
        }

        /// <summary>
        /// Walks a settler to its landing beside the ship. It is taken aboard on reaching the
        /// landing or the waterfront, and put aboard when there is no landing, it fell in the
        /// water, or its path stays blocked. Returns true while the walk goes on.
        /// </summary>
        private static bool WalkAboard(SettlerController s, Ship ship, string heading)
        {
            if (!s.Valid) return false;

            ZDOID id = s.PersistentId;
            // Already marked aboard: the walk ends and Tick goes on to the post.
            if (s._nview.GetZDO().GetInt("inn_crew_aboard", 0) != 0)
            {
                Walking.Remove(id);
                return false;
            }

            // A new walk starts when there is none, or when the ship is now a different Ship
            // object.
            if (!Walking.TryGetValue(id, out var walk) || walk.Ship != ship)
            {
                walk = new Walk
                {
                    Ship = ship,
                    Began = Time.time,
                    Anchor = s.Position,
                    AnchorAt = Time.time,
                };
                // Footholds are cached per voyage, so the whole crew shares one landing search.
                var footholds = SpotsFor(s.CrewVoyage, ship);
                var jetty = footholds.Spots;
                walk.HasLanding = jetty.Count > 0;
                walk.NoLanding = footholds.How;

                if (walk.HasLanding)
                {
                    // The landing is picked by post and clamped. The helm gets the chosen best
                    // spot, and with two spots posts 1 and 2 share the second.
                    walk.Landing = jetty[Mathf.Clamp(s.CrewPost, 0, jetty.Count - 1)];
                    // A spot not beside the hull is a shore landing; it is logged with its
                    // distance from the hull.
                    walk.Shore = !footholds.Close;
                    walk.FromHull = footholds.FromHull;

                    Diagnostics.Log(
                        $"Innangard[sea]: {s.PanelName} walks down to the "
                        + $"{Utils.GetPrefabName(ship.gameObject)} "
                        + $"({s.DistanceTo(walk.Landing):0}m to the "
                        + $"{(walk.Shore ? "shore" : "landing")} "
                        + $"at {walk.Landing.x:0},{walk.Landing.z:0}"
                        + $"{(walk.Shore ? $", {walk.FromHull:0}m from the hull" : string.Empty)}, "
                        + $"{(s.CrewPost == 0 ? "helm" : "deck")})");
                }

                Walking[id] = walk;
            }

            // Walk time and still time use Time.time, which is local to this peer.
            float walking = Time.time - walk.Began;
            string putAboard = null;

            if (s.Rest._sleeping)
            {
                s.Rest.StopSleep();
                Diagnostics.Log($"Innangard[sea]: {s.PanelName} was woken to walk down to the ship");
            }

            // With no landing, the search's explanation is given. The fixed text is used when the
            // search gave none.
            if (!walk.HasLanding)
            {
                putAboard = string.IsNullOrEmpty(walk.NoLanding)
                    ? $"no dry footing within {EmbarkFallback:0}m of the hull"
                    : walk.NoLanding;
            }
            else if (s.Swimming)
            {
                // A swimming settler is not walked on; it is put aboard.
                putAboard = "fell in the water";
            }
            else
            {
                // Within 1.6 m of the landing, or already standing aboard, the settler is marked
                // as walked aboard.
                if (s.DistanceTo(walk.Landing) <= StepAboardWithin || s.IsAboard(ship))
                {
                    Walking.Remove(id);
                    MarkAboard(s, 1, "at its post");
                    if (walk.Shore && !s.IsAboard(ship))
                    {
                        Diagnostics.Log(
                            $"Innangard[sea]: {s.PanelName} walked to the shore at "
                            + $"{walk.Landing.x:0},{walk.Landing.z:0}, {walk.FromHull:0}m from the hull, "
                            + $"and was taken aboard after a {walking:0}s walk");
                    }
                    else
                    {
                        Diagnostics.Log($"Innangard[sea]: {s.PanelName} stepped aboard after a {walking:0}s walk");
                    }
                    return false;
                }

                // The still count restarts whenever the settler gets more than 1.5 m from the last
                // anchor.
                if (Utils.DistanceXZ(s.Position, walk.Anchor) > MovedFar)
                {
                    walk.Anchor = s.Position;
                    walk.AnchorAt = Time.time;
                }

                float still = Time.time - walk.AnchorAt;
                float marked = Utils.DistanceXZ(s.Position, walk.Landing);
                // Below, && binds before ||. Within 3 m of the mark the walk ends at once.
                // Otherwise it ends only after 8 s still within 12 m of the mark or 20 m of the
                // hull. At 10 m from the mark after 9 s still it ends; while moving it does not.
                float fromHull = FromHull(ship, s.Position);

                // At the mark, or stopped near the mark or the hull: the waterfront is reached.
                if (marked <= AtTheMark
                    || (marked <= HailFromMark || fromHull <= HailFromHull) && still >= NoHeadwayFor)
                {
                    Walking.Remove(id);
                    MarkAboard(s, 1, "walked to the waterfront");
                    Diagnostics.Log(
                        $"Innangard[sea]: {s.PanelName} walked to the waterfront, {marked:0}m from the mark "
                        + $"({fromHull:0}m from the hull), and was taken aboard after a {walking:0}s walk");
                    return false;
                }

                // A settler far from the mark is put aboard only after 25 s still and with its
                // path reported blocked.
                if (still >= StillFor && s.Ai != null && s.Ai.PathBlocked)
                {
                    putAboard = $"blocked {marked:0}m from the shore ({s.Ai.PathBlockedWhy}, not moved for {still:0}s, "
                        + $"after {walking:0}s)";
                }
            }

            if (putAboard != null)
            {
                Walking.Remove(id);
                // A blocked reason is shortened to its distance for the story; any other reason is
                // kept whole.
                MarkAboard(s, 2, putAboard.StartsWith("blocked")
                    ? $"blocked {Utils.DistanceXZ(s.Position, walk.Landing):0}m from the shore"
                    : putAboard);
                Diagnostics.Log($"Innangard[sea]: {s.PanelName} was put aboard - {putAboard}");
                return false;
            }

            // The walk order is issued again every tick while the walk goes on.
            s.GoTo(walk.Landing, 1f, true, SettlerWork.TargetKind.Escort);
            s.SetStatus(string.Format(Localization.instance.Localize("$inn_status_boarding"), heading));
            return true;
        }

        /// <summary>Where a ship's crew steps off and on, and how the spot was found.</summary>
        internal sealed class Footholds
        {
            /// <summary>
            /// One shared empty result, returned when there is no ship.
            /// </summary>
            internal static readonly Footholds None = new Footholds();

            /// <summary>
            /// True when the spot came from the footings right beside the hull.
            /// </summary>
            internal bool Close;
            /// <summary>
            /// Distance from the chosen spot to the hull's float collider.
            /// </summary>
            internal float FromHull;
            /// <summary>
            /// The ship the spots were found for; SpotsFor checks it before reusing them.
            /// </summary>
            internal Ship Ship;
            /// <summary>
            /// The chosen spot first, then any spares around it.
            /// </summary>
            internal readonly List<Vector3> Spots = new List<Vector3>();
            /// <summary>
            /// How the spot was found or why none was, for the log and for the reason a settler was
            /// put aboard.
            /// </summary>
            internal string How = string.Empty;
        }

        /// <summary>
        /// One settler's walk to the ship, kept in Walking under its id.
        /// </summary>
        private sealed class Walk
        {
            internal Ship Ship;
            /// <summary>
            /// The spot this settler walks to, picked by its post.
            /// </summary>
            internal Vector3 Landing;
            internal bool HasLanding;
            /// <summary>
            /// True when the landing is on the shore rather than right beside the hull.
            /// </summary>
            internal bool Shore;
            internal float FromHull;
            /// <summary>
            /// Time.time when the walk began; AnchorAt is when the settler last moved more than
            /// MovedFar.
            /// </summary>
            internal float Began;
            internal Vector3 Anchor;
            internal float AnchorAt;
            /// <summary>
            /// The footholds' How text, shown when there is no landing.
            /// </summary>
            internal string NoLanding = string.Empty;
        }

        /// <summary>
        /// How one settler first got aboard, kept for Story.
        /// </summary>
        private sealed class Boarded
        {
            /// <summary>
            /// 1 for walked aboard, 2 for put aboard.
            /// </summary>
            internal int How;
            /// <summary>
            /// World seconds from WorldNow, compared against the voyage start.
            /// </summary>
            internal double At;
            internal string Why;
        }
    }
}
