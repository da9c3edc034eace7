using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// A settler's evening at a fire. He finds a burning, player-built hearth in walking
    /// reach inside the settlement, then claims a seat on a ring around it. Seats are kept
    /// apart by bearing, and a seat near a friend already at the fire is preferred. Claims
    /// lapse unless renewed.
    /// </summary>
    internal static class SettlerFireside
    {
        /// <summary>How long a claim on a seat lasts without being renewed.</summary>
        private const float ClaimLapse = 5f;
        private const float MinGapDegrees = 28f;
        /// <summary>
        /// Also the eye height for the sight line in InSightOf.
        /// </summary>
        private const float ClearOfFlames = 1.1f;
        private const float NearestRing = 1.9f;
        internal const float KeepBack = 2.5f;
        /// <summary>How far a man will walk for the evening's fire.</summary>
        private const float WalksFor = 45f;

        internal const float ChairAtTheFire = 4f;

        /// <summary>
        /// The burning radius from which a prefab no word list knows counts as a fire to
        /// sit at.
        /// </summary>
        private const float FireSizedFlames = 0.6f;

        /// <summary>
        /// How much further round the ring a man will go, beyond his first seat, to sit
        /// near a friend.
        /// </summary>
        private const float BesideAFriendMargin = 2.5f;

        /// <summary>
        /// The fire's prefab name without Unity's "(Clone)" instantiation suffix.
        /// </summary>
        internal static string PrefabName(Fireplace fire)
        {
            string raw = fire.gameObject.name;
            // "fire_pit(Clone)" and "fire_pit (Clone)" both give "fire_pit".
            int clonePos = raw.IndexOf("(Clone)", System.StringComparison.Ordinal);
            return (clonePos >= 0 ? raw.Substring(0, clonePos) : raw).Trim();
        }

        /// <summary>
        /// Is this a fire a man sits at? The mod's own prefabs and lights never are, and
        /// known fire words always are. Any other prefab counts by the size of its flame.
        /// The verdict is cached per prefab.
        /// </summary>
        internal static bool IsHearth(Fireplace fire)
        {
            if (fire == null) return false;
            string name = PrefabName(fire);
            // The first fire of a prefab name decides for every fire of that name for the life of
            // the process, including its measured flame.
            if (Verdicts.TryGetValue(name, out bool known)) return known;

            // The word lists are lower case, so matching ignores case.
            string lower = name.ToLowerInvariant();
            bool hearth;
            // Order matters: own prefabs, then light words, then fire words. A name matching both
            // a light word and a fire word counts as a light.
            if (name.StartsWith("Innangard_", System.StringComparison.Ordinal))
            {
                // The mod's own pieces are not fires to sit at.
                hearth = false;
            }
            else if (System.Array.Exists(LightWords, (string word) => lower.Contains(word)))
            {
                // A light is never a fire to sit at, whatever it measures.
                hearth = false;
            }
            else if (System.Array.Exists(FireWords, (string word) => lower.Contains(word)))
            {
                hearth = true;
            }
            else
            {
                // Past every word list: a fire is judged by the size of its flame.
                hearth = CivilPathPlanner.BurningRadius(fire) >= FireSizedFlames;
            }
            Verdicts[name] = hearth;
            Diagnostics.Log($"Innangard[leisure]: {name} is {(hearth ? "a fire to sit at" : "a light, not a fire to sit at")}");
            return hearth;
        }

        /// <summary>
        /// The ring a man sits on around a fire: the fire's scaled flame plus a clearance,
        /// never nearer than NearestRing. With keepBack it lies KeepBack further out.
        /// </summary>
        internal static float RingRadius(Fireplace fire, bool keepBack)
        {
            // At least 1, so a shrunk fire never pulls the ring inward; the larger of the x and z
            // scales counts.
            float scale = Mathf.Max(1f, Mathf.Max(fire.transform.lossyScale.x, fire.transform.lossyScale.z));
            // A burning radius of 0.5 at scale 2 gives 1.0 + 1.1 = 2.1, above NearestRing; with
            // keepBack it is 4.6.
            float inner = Mathf.Max(CivilPathPlanner.BurningRadius(fire) * scale + ClearOfFlames, NearestRing);
            return keepBack ? inner + KeepBack : inner;
        }

        /// <summary>
        /// The best fire for this man: a burning hearth within walking reach, inside the
        /// settlement and placed by a player. Nearer fires win, and each live claim by
        /// another man counts 4 units further.
        /// </summary>
        internal static Fireplace FindFire(SettlerController s)
        {
            Fireplace best = null;
            float bestScore = float.MaxValue;
            Vector3 home = s.Position;
            float now = Time.time;
            foreach (Fireplace candidate in SceneObjectCache.Get<Fireplace>(2f))
            {
                if (candidate == null || candidate.m_nview == null || !candidate.m_nview.IsValid()) continue;
                if (!candidate.gameObject.activeInHierarchy) continue;
                Vector3 at = candidate.transform.position;
                float dist = Vector3.Distance(home, at);
                // Distance is checked before IsHearth, so verdicts are formed only for fires in
                // walking reach.
                if (dist > WalksFor) continue;
                if (!candidate.IsBurning()) continue;
                if (!IsHearth(candidate)) continue;
                if (!s.InSettlementArea(at)) continue;

                // Never a stray fire nobody built.
                Piece pieceOfFire = candidate.gameObject.GetComponent<Piece>()
                    ?? candidate.gameObject.GetComponentInParent<Piece>();
                // The piece is looked for on the fire or a parent. No piece, or one not placed by
                // a player, skips the fire.
                if (pieceOfFire == null || !pieceOfFire.IsPlacedByPlayer()) continue;

                // A fire 10 m off with two live claims scores 18 and beats an unclaimed fire 19 m
                // off.
                float score = dist + 4f * Taken(candidate, s.MyZdoid, now);
                if (score < bestScore) { bestScore = score; best = candidate; }
            }
            return best;
        }

        /// <summary>How many live claims other men hold on this fire.</summary>
        private static int Taken(Fireplace fire, ZDOID me, float now)
        {
            if (!Claims.TryGetValue(fire.GetInstanceID(), out List<Claim> list)) return 0;
            int taken = 0;
            foreach (Claim claim in list)
            {
                // His own claim and lapsed claims are not counted.
                if (claim.Who != me && claim.Until >= now) taken++;
            }
            return taken;
        }

        /// <summary>
        /// Claims a seat on the fire's ring for this man. Bearings are tried outward from
        /// his own side in 22.5-degree steps, the widest gap to other claims first. A seat
        /// near a friend that is not much further round is preferred.
        /// </summary>
        internal static bool TryTakePlace(SettlerController s, Fireplace fire, bool keepBack, bool roofed,
            out Vector3 spot, out float bearing)
        {
            spot = s.Position;
            bearing = 0f;
            float now = Time.time;
            ZDOID me = s.MyZdoid;
            int key = fire.GetInstanceID();
            // Past 64 fires every claim is dropped; claims come back as men call again or renew.
            if (Claims.Count > 64) Claims.Clear();
            if (!Claims.TryGetValue(key, out List<Claim> list))
            {
                list = new List<Claim>();
                Claims[key] = list;
            }
            // His own old claim goes too, so it cannot narrow his own gaps. A failed call leaves
            // him with no claim here.
            list.RemoveAll((Claim claim) => claim.Until < now || claim.Who == me);

            Vector3 centre = fire.transform.position;
            float ring = RingRadius(fire, keepBack);
            Vector3 away = s.Position - centre;
            // Atan2(x, z) is the bearing clockwise from +z, matching Sin/Cos in TryPoint. A man
            // standing on the centre starts at a random bearing.
            float start = away.sqrMagnitude > 0.01f
                ? Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg
                : Random.Range(0f, 360f);

            for (int i = 0; i < Candidates.Length; i++)
            {
                // Steps run 0, -1, +1, -2, +2 ... -8, so the 16 bearings cover the circle every
                // 22.5 degrees, nearest his side first.
                int step = (i + 1) / 2 * (i % 2 == 0 ? 1 : -1);
                float candidate = Mathf.Repeat(start + step * 22.5f, 360f);
                Candidates[i] = candidate;
                // With no claims, index 0 gets 360 and index 1 gets 359.99, so once sorted, equal
                // gaps favour bearings nearer his side.
                Gaps[i] = GapTo(list, candidate) - i * 0.01f;
            }
            // Sorts Candidates along with Gaps, ascending; the scan below runs from the widest gap
            // down.
            System.Array.Sort(Gaps, Candidates);

            bool found = false;
            for (int i = Candidates.Length - 1; i >= 0; i--)
            {
                // The gaps are sorted, so once one is under 27 degrees every later one is too.
                if (Gaps[i] < 27f) break;
                if (TryPoint(s, fire, centre, Candidates[i], ring, roofed, out Vector3 point))
                {
                    spot = point;
                    bearing = Candidates[i];
                    found = true;
                    break;
                }
            }
            if (!found) return false;

            // The friend search sees the list without his own claim and uses Candidates in their
            // sorted order.
            if (BesideAFriend(s, fire, list, centre, start, bearing, ring, roofed,
                out Vector3 friendSpot, out float friendBearing))
            {
                spot = friendSpot;
                bearing = friendBearing;
            }
            // The claim lapses after ClaimLapse seconds unless Renew is called.
            list.Add(new Claim { Who = me, Bearing = bearing, Until = now + ClaimLapse });
            return true;
        }

        /// <summary>
        /// A free seat within 51 degrees of a friend's claim. It may lie no further round
        /// the ring from the man's side than his chosen seat plus BesideAFriendMargin. The
        /// nearest such seat wins.
        /// </summary>
        private static bool BesideAFriend(SettlerController s, Fireplace fire, List<Claim> list, Vector3 centre,
            float start, float chosen, float ring, bool roofed, out Vector3 spot, out float bearing)
        {
            spot = Vector3.zero;
            bearing = chosen;
            List<float> friends = null;
            foreach (Claim claim in list)
            {
                SettlerController other = ByZdoid(claim.Who);
                if (other != null && s.Bonds.IsFriend(other))
                {
                    if (friends == null) friends = new List<float>();
                    friends.Add(claim.Bearing);
                }
            }
            if (friends == null) return false;

            // This is the arc length per degree on the ring. A ring of 2.1 gives about 0.0367 m. A
            // chosen seat 45 degrees round allows 1.65 + 2.5 = 4.15 m, about 113 degrees from his
            // side.
            float metresPerDegree = ring * Mathf.Deg2Rad;
            float limit = Mathf.Abs(Mathf.DeltaAngle(start, chosen)) * metresPerDegree + BesideAFriendMargin;
            float bestWalk = float.MaxValue;
            bool found = false;
            for (int i = 0; i < Candidates.Length; i++)
            {
                float candidate = Candidates[i];
                // The same 27-degree spacing as the first choice.
                if (GapTo(list, candidate) < 27f) continue;
                bool nearFriend = false;
                foreach (float friend in friends)
                {
                    if (Mathf.Abs(Mathf.DeltaAngle(friend, candidate)) <= 51f)
                    {
                        nearFriend = true;
                        break;
                    }
                }
                float walk = Mathf.Abs(Mathf.DeltaAngle(start, candidate)) * metresPerDegree;
                // TryPoint runs only after the angle and walk tests pass. A nearer seat replaces
                // an earlier find.
                if (nearFriend && walk <= limit && walk < bestWalk
                    && TryPoint(s, fire, centre, candidate, ring, roofed, out Vector3 point))
                {
                    bestWalk = walk;
                    spot = point;
                    bearing = candidate;
                    found = true;
                }
            }
            return found;
        }

        private static SettlerController ByZdoid(ZDOID id)
        {
            foreach (SettlerController settler in SettlerController.Instances)
            {
                // A claim whose settler is not loaded or not valid gives null and is never a
                // friend.
                if (settler != null && settler.Valid && settler.MyZdoid == id) return settler;
            }
            return null;
        }

        /// <summary>Keeps this man's claim on the fire alive for another ClaimLapse.</summary>
        internal static void Renew(SettlerController s, Fireplace fire, float bearing)
        {
            if (fire == null) return;
            int key = fire.GetInstanceID();
            // Adds the list when it is missing, as after the clear at 64 fires.
            if (!Claims.TryGetValue(key, out List<Claim> list))
            {
                list = new List<Claim>();
                Claims[key] = list;
            }
            ZDOID me = s.MyZdoid;
            float until = Time.time + ClaimLapse;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Who == me)
                {
                    // Claim is a struct, so it is replaced whole in the list.
                    list[i] = new Claim { Who = me, Bearing = bearing, Until = until };
                    return;
                }
            }
            // With no claim of his on the list, a new one is added.
            list.Add(new Claim { Who = me, Bearing = bearing, Until = until });
        }

        /// <summary>Drops this man's claim on the fire.</summary>
        internal static void Release(SettlerController s, Fireplace fire)
        {
            // Does nothing when the fire is null or untracked.
            if (fire == null || !Claims.TryGetValue(fire.GetInstanceID(), out List<Claim> list)) return;
            ZDOID me = s.MyZdoid;
            list.RemoveAll((Claim claim) => claim.Who == me);
        }

        /// <summary>The smallest angle between a bearing and any claim on the list (360 when none).</summary>
        private static float GapTo(List<Claim> list, float bearing)
        {
            // 360 on an empty list, so every bearing clears the 27-degree gap.
            float gap = 360f;
            foreach (Claim claim in list)
            {
                gap = Mathf.Min(gap, Mathf.Abs(Mathf.DeltaAngle(claim.Bearing, bearing)));
            }
            return gap;
        }

        /// <summary>
        /// A walkable seat on the ring at this bearing. It must lie level with the fire,
        /// near the ring, dry and inside the settlement. It must not be in flames, must be
        /// roofed when asked, and must be in sight of the fire.
        /// </summary>
        private static bool TryPoint(SettlerController s, Fireplace fire, Vector3 centre, float bearing, float ring,
            bool roofed, out Vector3 point)
        {
            float radians = bearing * Mathf.Deg2Rad;
            Vector3 dir = new Vector3(Mathf.Sin(radians), 0f, Mathf.Cos(radians));
            // The projected walk point may move off the ring, hence the checks below.
            if (!CivilPathPlanner.TryProjectWalkPoint(centre + dir * ring, s.transform, out point, true)) return false;
            float across = Utils.DistanceXZ(point, centre);
            // With a ring of 2.1, the seat must lie 1.4 to 3.3 m from the centre and within 1.2 m
            // of the fire's height.
            if (Mathf.Abs(point.y - centre.y) > 1.2f || across < ring - 0.7f || across > ring + 1.2f
                || WorkArea.Submerged(point) || !s.InSettlementArea(point)) return false;
            Vector3 toFire = centre - point;
            toFire.y = 0f;
            // Probes 0.5 m towards the fire for burning ground.
            if (toFire.sqrMagnitude > 0.01f && CivilPathPlanner.IsBurning(point + toFire.normalized * 0.5f)) return false;
            if (roofed && !SettlerShelter.UnderRoof(point)) return false;
            return InSightOf(fire, point);
        }

        /// <summary>Whether nothing but the fire's own piece stands between the seat and the flame.</summary>
        private static bool InSightOf(Fireplace fire, Vector3 point)
        {
            // The eye is ClearOfFlames above the seat and the target is FireSizedFlames above the
            // fire's origin; both are used as heights here.
            Vector3 eye = point + Vector3.up * ClearOfFlames;
            Vector3 toFlame = fire.transform.position + Vector3.up * FireSizedFlames - eye;
            float length = toFlame.magnitude;
            // Too short to cast a ray, so it counts as in sight.
            if (length < 0.05f) return true;
            Piece piece = fire.GetComponentInParent<Piece>();
            Transform own = piece != null ? piece.transform : fire.transform;
            int hits = Physics.RaycastNonAlloc(eye, toFlame / length, Hits, length,
                CivilPathPlanner.ObstacleMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                Collider collider = Hits[i].collider;
                // Any collider outside the fire's own piece blocks the view.
                if (collider != null && !collider.transform.IsChildOf(own)) return false;
            }
            return true;
        }

        /// <summary>The seat claims at each fire, keyed by the Fireplace's instance id.</summary>
        private static readonly Dictionary<int, List<Claim>> Claims = new Dictionary<int, List<Claim>>();

        /// <summary>IsHearth's verdict per prefab name.</summary>
        private static readonly Dictionary<string, bool> Verdicts = new Dictionary<string, bool>();

        private static readonly string[] LightWords =
            { "torch", "sconce", "lantern", "candle", "ceiling", "lamp", "jackoturn", "walllight" };

        private static readonly string[] FireWords =
            { "fire_pit", "firepit", "hearth", "bonfire", "campfire", "brazierfloor", "fireplace" };

        private static readonly float[] Candidates = new float[16];
        private static readonly float[] Gaps = new float[16];
        private static readonly RaycastHit[] Hits = new RaycastHit[16];

        private struct Claim
        {
            internal ZDOID Who;
            internal float Bearing;
            /// <summary>
            /// Until is in Time.time seconds.
            /// </summary>
            internal float Until;
        }
    }
}
