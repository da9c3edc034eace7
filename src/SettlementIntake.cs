using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// The player chests that serve this Frithstone's settlement as intake, and which crafts each one takes.
    /// </summary>
    /// <remarks>
    /// A chest ticked for crafts records the Frithstone's id, position and creator. A chest with no crafts
    /// ticked belongs to the settlement it stands in. A ticked chest whose recorded id no longer exists is
    /// adopted. A ticked chest whose recorded position and creator still match is reconnected to this one.
    /// </remarks>
    internal sealed class SettlementIntake
    {
        private readonly Frithstone _frithstone;
        private List<Container> _chests;
        /// <summary>
        /// Seconds a built chest list is reused before the world is scanned again.
        /// </summary>
        private const float CacheFor = 1f;
        private float _cachedUntil;
        /// <summary>
        /// Set before the first report runs, so the claim log is written once per instance even
        /// when it finds nothing.
        /// </summary>
        private bool _reported;

        // A recorded Frithstone position this close to this one's counts as the same place.
        private const float SamePlace = 0.85f;

        // How far from a Frithstone a chest may stand and still be configured through it.
        private const float ClaimRange = 20f;

        internal SettlementIntake(Frithstone frithstone)
        {
            _frithstone = frithstone;
        }

        /// <summary>True when this Frithstone has any intake chest.</summary>
        internal bool Any => Chests().Count > 0;

        /// <summary>
        /// This Frithstone's intake chests, nearest to <paramref name="asker"/> first, or to the Frithstone
        /// itself when nobody is asking.
        /// </summary>
        /// <remarks>
        /// The list is rebuilt from the world at most once per <see cref="CacheFor"/> seconds.
        /// </remarks>
        internal List<Container> Chests(Component asker = null)
        {
            ZNetView view = _frithstone.Net;
            if (view == null || !view.IsValid())
            {
                // An invalid view gets a fresh empty list and leaves the cache as it was.
                return new List<Container>();
            }
            if (_chests == null || Time.time >= _cachedUntil)
            {
                // IsOurs can write to chests and call Forget while this query runs. The assignment
                // here and the timestamp below come after it, so the new list is still kept for
                // the full second.
                _chests = SceneObjectCache
                    .Get<Container>(CacheFor)
                    .Where(chest => chest != null
                        && chest.m_nview != null && chest.m_nview.IsValid()
                        && ChestSortRules.IsStationaryPlayerChest(chest)
                        && IsOurs(chest.m_nview.GetZDO())
                        && !Innangard.Trade.TradeChest.Is(chest)
                        && !ChestSortRules.LeftAlone(chest))
                    .ToList();
                // The linked chest joins even when it fails the filters above, except when it is a
                // trade chest. Contains keeps it from being listed twice.
                Container anchorChest = StorageLink.Resolve(view.GetZDO(), _frithstone);
                if (anchorChest != null && !_chests.Contains(anchorChest) && !Innangard.Trade.TradeChest.Is(anchorChest))
                {
                    _chests.Add(anchorChest);
                }
                _cachedUntil = Time.time + CacheFor;
                ReportOnce();
            }

            // The active check and the sort run on every call and build a new list. Callers may
            // change the result without touching the cache, and a chest deactivated within the
            // second drops out at once.
            Vector3 from = asker != null ? asker.transform.position : _frithstone.transform.position;
            return _chests
                .Where(chest => chest != null && chest.gameObject.activeInHierarchy)
                .OrderBy(chest => Vector3.Distance(from, chest.transform.position))
                .ToList();
        }

        /// <summary>
        /// Only this settlement's chests that are ticked for <paramref name="resident"/>'s own craft.
        /// A caretaker gets every chest.
        /// </summary>
        internal List<Container> ForTrade(SettlerController resident)
        {
            List<Container> chests = Chests(resident);
            // A null resident gets every chest, the same as the caretaker.
            if (resident == null || resident.CurrentRole == SettlerRole.Caretaker)
            {
                return chests;
            }

            // A role FlagFor doesn't map gives None, and None matches no chest, so that resident
            // gets an empty list.
            IntakeRoles wanted = FlagFor(resident.CurrentRole);
            return chests.Where(chest => (RolesOf(chest) & wanted) != 0).ToList();
        }

        /// <summary>
        /// This resident's own chests first, then the rest of the settlement's.
        /// </summary>
        internal List<Container> ForTradeThenTheRest(SettlerController resident)
        {
            List<Container> chests = Chests(resident);
            if (resident == null || resident.CurrentRole == SettlerRole.Caretaker)
            {
                return chests;
            }

            IntakeRoles wanted = FlagFor(resident.CurrentRole);
            // Where keeps the distance order, so each half stays nearest first. Example: chests at
            // 5, 10 and 15 m with only the 15 m one ticked come out as 15, 5, 10.
            List<Container> yours = chests.Where(chest => (RolesOf(chest) & wanted) != 0).ToList();
            yours.AddRange(chests.Where(chest => (RolesOf(chest) & wanted) == 0));
            return yours;
        }

        /// <summary>A chest ticked for this craft, or any chest at all for the caretaker.</summary>
        internal bool AnyFor(SettlerRole role)
        {
            if (role == SettlerRole.Caretaker)
            {
                return Any;
            }

            IntakeRoles wanted = FlagFor(role);
            // An unmapped role is refused outright rather than matched against every chest.
            return wanted != IntakeRoles.None && Chests().Any(chest => (RolesOf(chest) & wanted) != 0);
        }

        /// <summary>
        /// The crafts <paramref name="chest"/> is ticked for.
        /// A chest nobody has chosen for is <see cref="IntakeRoles.All"/>; one the player cleared is
        /// <see cref="IntakeRoles.None"/>.
        /// </summary>
        internal IntakeRoles RolesOf(Container chest)
        {
            if (chest?.m_nview == null || !chest.m_nview.IsValid())
            {
                return IntakeRoles.None;
            }
            ZDO zdo = chest.m_nview.GetZDO();
            if (IsOurs(zdo))
            {
                // 2047 is the low 11 bits; anything above them is dropped before the value is read
                // as crafts.
                IntakeRoles stored = (IntakeRoles)(zdo.GetInt("inn_intake_roles") & 2047);
                if (stored == IntakeRoles.None)
                {
                    // No crafts and never decided means a fresh chest, which takes everything. No
                    // crafts after a decision means the player cleared it.
                    return !zdo.GetBool("inn_intake_decided") ? IntakeRoles.All : IntakeRoles.None;
                }
                // Write stamps version 5, so a current write with one of these bit patterns is
                // read as exactly those crafts.
                int formatVersion = zdo.GetInt("inn_intake_version");
                // Older formats stored "all" as every role that existed at the time; those still mean all.
                if ((stored == IntakeRoles.LegacyAll && formatVersion < 2)
                    || (stored == IntakeRoles.LegacyAllWithFisherman && formatVersion < 3)
                    || (stored == IntakeRoles.LegacyAllWithBuilder && formatVersion < 4)
                    || (stored == IntakeRoles.LegacyAllWithFollower && formatVersion < 5))
                {
                    return IntakeRoles.All;
                }
                return stored;
            }
            // The chest the Frithstone itself links to takes every craft.
            if (StorageLink.GetId(_frithstone.Net.GetZDO()) == zdo.m_uid)
            {
                return IntakeRoles.All;
            }
            return IntakeRoles.None;
        }

        /// <summary>Whether this chest sits inside this Frithstone's settlement, by the map rather than by any link.</summary>
        private bool StandsInTheSettlement(ZDO chest)
        {
            Vector3 anchor = _frithstone.transform.position;
            Vector3 point = chest.GetPosition();

            // The settlement's footprint decides first, where there is one.
            if (SettlementFootprint.TryContains(anchor, point, out bool inside))
            {
                return inside;
            }

            // Without a footprint, a ground circle of the configured work radius.
            float radius = Mathf.Max(8f, InnConfig.WorkRadius?.Value ?? 30f);
            return Utils.DistanceXZ(point, anchor) <= radius;
        }

        /// <summary>
        /// True when a player explicitly cleared this chest from crafting intake ("inn_intake_decided" with
        /// no crafts).
        /// </summary>
        internal static bool RefusesWork(Container chest)
        {
            ZDO zdo = chest != null && chest.m_nview != null && chest.m_nview.IsValid() ? chest.m_nview.GetZDO() : null;
            return zdo != null
                && zdo.GetInt("inn_intake_roles") == 0
                && zdo.GetBool("inn_intake_decided");
        }

        /// <summary>
        /// The reason this chest isn't this Frithstone's settlement's, or null when it is.
        /// </summary>
        internal string WhyNotOurs(Container chest)
        {
            if (chest == null || chest.m_nview == null || !chest.m_nview.IsValid())
            {
                return "gone";
            }
            if (!ChestSortRules.IsStationaryPlayerChest(chest))
            {
                return "not a chest a player placed";
            }
            if (Innangard.Trade.TradeChest.Is(chest))
            {
                return "a trade chest";
            }
            if (ChestSortRules.LeftAlone(chest))
            {
                return "marked the player's own (mine alone)";
            }
            // Same checks IsOurs runs, in the order it runs them, so the log says which one refused.
            ZDO zdo = chest.m_nview.GetZDO();
            if (zdo.GetInt("inn_intake_roles") == 0)
            {
                return StandsInTheSettlement(zdo)
                    ? null
                    : "outside the settlement's footprint";
            }
            if (IsOurs(zdo))
            {
                return null;
            }
            ZDOID recorded = zdo.GetZDOID("inn_intake_frithstone");
            return recorded != ZDOID.None
                ? $"ticked for crafts at another Frithstone ({recorded})"
                : "ticked for crafts, but no Frithstone is recorded on it";
        }

        /// <summary>
        /// Owned by this Frithstone.
        /// </summary>
        /// <remarks>
        /// A chest with no crafts ticked belongs to the settlement it stands in. A ticked chest belongs here
        /// when it records this Frithstone's id; when it records no position it may be adopted; otherwise
        /// the recorded position and creator have to match this Frithstone, and the id is then repaired.
        /// </remarks>
        private bool IsOurs(ZDO chest)
        {
            // An unticked chest carries no claim, so only its place on the map can decide.
            if (chest.GetInt("inn_intake_roles") == 0)
            {
                return StandsInTheSettlement(chest);
            }
            if (chest.GetZDOID("inn_intake_frithstone") == _frithstone.PersistentId)
            {
                return true;
            }
            Vector3 recordedPosition = chest.GetVec3("inn_intake_frithstone_pos", Vector3.zero);
            // A zero position means no claim was ever recorded here, which sends the chest down
            // the adoption path.
            if (recordedPosition == Vector3.zero)
            {
                return Adopt(chest);
            }
            long recordedCreator = chest.GetLong("inn_intake_frithstone_creator", 0L);
            // Recorded positions within 0.85 m count as this Frithstone, even when its id differs.
            if (Vector3.Distance(recordedPosition, _frithstone.transform.position) > SamePlace)
            {
                return false;
            }
            // A creator of 0 on either side skips the creator check, so the position alone
            // decides.
            if (recordedCreator != 0 && _frithstone.OwnerId != 0 && recordedCreator != _frithstone.OwnerId)
            {
                return false;
            }
            // So answering whether a chest is ours can also write to it.
            Heal(chest);
            return true;
        }

        /// <summary>
        /// Rewrites the recorded Frithstone id of a chest whose position and creator already matched this one.
        /// </summary>
        private void Heal(ZDO chest)
        {
            // A write to a ZDO this client doesn't own is dropped.
            if (!chest.IsOwner() || chest.GetZDOID("inn_intake_frithstone") == _frithstone.PersistentId)
            {
                return;
            }
            // Only the id is rewritten; position and creator already matched.
            Jotunn.Logger.LogInfo($"Innangard[storage]: intake chest {chest.m_uid} reconnected to "
                + $"this Frithstone by position ({chest.GetZDOID("inn_intake_frithstone")} -> {_frithstone.PersistentId})");
            chest.Set("inn_intake_frithstone", _frithstone.PersistentId);
            Forget();
        }

        /// <summary>
        /// Adopts a chest whose recorded Frithstone id no longer exists into this Frithstone's settlement,
        /// and writes the claim down. Returns whether the chest now belongs here.
        /// </summary>
        /// <remarks>
        /// Refused when the recorded id still belongs to a live Frithstone, or when another Frithstone of
        /// the same owner also covers the chest.
        /// </remarks>
        private bool Adopt(ZDO chest)
        {
            ZDOID id = chest.GetZDOID("inn_intake_frithstone");
            // No recorded id, a chest owned by another peer (the claim couldn't be written), or an
            // ownerless Frithstone all refuse adoption.
            if (id == ZDOID.None || !chest.IsOwner() || _frithstone.OwnerId == 0)
            {
                return false;
            }
            Vector3 position = chest.GetPosition();
            // The chest has to lie within this Frithstone's cover with an 18 m margin.
            if (!_frithstone.CoversPoint(position, 18f))
            {
                return false;
            }
            foreach (Frithstone other in Frithstone.Instances)
            {
                if (other == null || other.PersistentId == ZDOID.None)
                {
                    continue;
                }
                if (other.PersistentId == id)
                {
                    // The recorded Frithstone is still loaded, so the chest stays its own.
                    return false;
                }
                if (other != _frithstone
                    && other.OwnerId == _frithstone.OwnerId
                    && other.CoversPoint(position, 18f))
                {
                    // Two Frithstones of the same owner both cover the chest, and neither takes
                    // it.
                    return false;
                }
            }

            Jotunn.Logger.LogInfo($"Innangard[storage]: adopted intake chest {chest.m_uid}, "
                + $"assigned to a Frithstone id ({id}) that no longer exists after a world load");
            // All three are written so later reads match by id and never reach this path again.
            chest.Set("inn_intake_frithstone", _frithstone.PersistentId);
            chest.Set("inn_intake_frithstone_pos", _frithstone.transform.position);
            chest.Set("inn_intake_frithstone_creator", _frithstone.OwnerId);
            Forget();
            return true;
        }

        /// <summary>Clears the chest list so the next read goes back to the world rather than the cache.</summary>
        internal void Forget()
        {
            _chests = null;
            _cachedUntil = 0f;
        }

        /// <summary>
        /// Chooses which crafts flow into this chest, as the panel's checkboxes have them.
        /// </summary>
        /// <remarks>
        /// Routed through the Frithstone like the other panel edits.
        /// </remarks>
        internal void Request(Container chest, IntakeRoles roles)
        {
            Player player = Player.m_localPlayer;
            ZNetView view = _frithstone.Net;
            // Only the settlement the chest would be configured through may send the change; any
            // other one drops it silently.
            if (player == null
                || chest?.m_nview == null || !chest.m_nview.IsValid()
                || view == null || !view.IsValid()
                || CandidateFor(chest, player.GetPlayerID()) != this)
            {
                return;
            }
            // Masked to 2047 like every stored value, so no bit above the craft range is sent.
            view.InvokeRPC("inn_SetIntakeStorageRoles", player.GetPlayerID(), chest.m_nview.GetZDO().m_uid, (int)roles & 2047);
        }

        /// <summary>Sets this chest's crafting intake, "none" included.</summary>
        /// <remarks>
        /// The chest the Frithstone linked to before is handed every craft, and the link is cleared.
        /// </remarks>
        internal void Apply(Container chest, IntakeRoles roles)
        {
            if (chest?.m_nview == null || !chest.m_nview.IsValid())
            {
                return;
            }

            // The old link has to be resolved before Clear below, or it can no longer be found.
            Container previousChest = StorageLink.Resolve(_frithstone.Net.GetZDO(), _frithstone);
            if (previousChest?.m_nview != null
                && previousChest.m_nview.IsValid()
                && previousChest != chest)
            {
                // The old chest took every craft only through the link (RolesOf). Stamping All
                // keeps it taking every craft once the link is gone.
                Write(previousChest, IntakeRoles.All);
            }

            StorageLink.Clear(_frithstone.Net.GetZDO());
            bool wrote = Write(chest, roles);

            // The cached chest list still holds the old answer until it is thrown away.
            Forget();
            if (wrote)
            {
                Jotunn.Logger.LogInfo($"Innangard[storage]: intake chest {chest.m_nview.GetZDO().m_uid} roles={(int)roles} Frithstone={_frithstone.PersistentId} persisted");
            }
        }

        /// <summary>
        /// Stamps the intake flags and the claim onto a chest, or clears them for <see cref="IntakeRoles.None"/>.
        /// </summary>
        private bool Write(Container chest, IntakeRoles roles)
        {
            // Without ownership the write would be dropped, so this gives up and reports false.
            if (!chest.m_nview.IsOwner() && !Ownership.Take(chest.m_nview))
            {
                Jotunn.Logger.LogWarning($"Innangard[storage]: intake roles for chest {chest.m_nview.GetZDO().m_uid} not written; "
                    + "the chest is owned by another peer");
                return false;
            }

            ZDO zdo = chest.m_nview.GetZDO();
            // Only a chest held by this settlement is cleared. A chest held elsewhere keeps its
            // claim, and this still returns true.
            if (roles == IntakeRoles.None)
            {
                // Release the claim; the decided flag tells a cleared chest from a fresh one.
                if (IsOurs(zdo))
                {
                    zdo.Set("inn_intake_frithstone", ZDOID.None);
                    zdo.Set("inn_intake_roles", 0);
                    zdo.Set("inn_intake_decided", true);
                    zdo.Set("inn_intake_frithstone_pos", Vector3.zero);
                    zdo.Set("inn_intake_frithstone_creator", 0L);
                }
                return true;
            }

            zdo.Set("inn_intake_frithstone", _frithstone.PersistentId);
            zdo.Set("inn_intake_roles", (int)roles & 2047);
            zdo.Set("inn_intake_decided", true);
            zdo.Set("inn_intake_version", 5);

            // And the claim itself (position and creator), for the Frithstone that's actually here.
            zdo.Set("inn_intake_frithstone_pos", _frithstone.transform.position);
            zdo.Set("inn_intake_frithstone_creator", _frithstone.OwnerId);
            return true;
        }

        /// <summary>
        /// Logs the recorded intake claims of the chests around this Frithstone, once.
        /// </summary>
        private void ReportOnce()
        {
            ZNetView view = _frithstone.Net;
            if (_reported || view == null || !view.IsValid())
            {
                return;
            }
            _reported = true;
            foreach (Container chest in SceneObjectCache.Get<Container>(CacheFor))
            {
                if (chest?.m_nview == null || !chest.m_nview.IsValid())
                {
                    continue;
                }
                ZDO zdo = chest.m_nview.GetZDO();
                int roles = zdo.GetInt("inn_intake_roles");
                // Only ticked chests within 18 m of this Frithstone's cover are logged.
                if (roles == 0 || !_frithstone.CoversPoint(zdo.GetPosition(), 18f))
                {
                    continue;
                }
                Diagnostics.Log(
                    $"Innangard[storage]: chest {zdo.m_uid} carries roles={roles} " +
                    $"Frithstone={zdo.GetZDOID("inn_intake_frithstone")}, this Frithstone is {_frithstone.PersistentId}, " +
                    $"identity={zdo.GetVec3("inn_intake_frithstone_pos", Vector3.zero)}");
            }
        }

        /// <summary>
        /// The settlement <paramref name="chest"/> can be configured through, if <paramref name="ownerId"/> may configure it.
        /// </summary>
        /// <returns>
        /// The settlement's intake handle, or null when the player may not configure the chest or no
        /// Frithstone covers it.
        /// </returns>
        internal static SettlementIntake CandidateFor(Container chest, long ownerId)
            => ChestSortRules.CanConfigure(chest, ownerId, false) ? WithinRange(chest, ownerId) : null;

        /// <summary>
        /// The settlement of the nearest Frithstone whose claim covers <paramref name="chest"/>.
        /// </summary>
        internal static SettlementIntake WithinRange(Container chest, long ownerId)
        {
            if (chest == null)
            {
                return null;
            }
            // Only the nearest Frithstone is considered. If it doesn't cover the chest within 20
            // m, the answer is null even when a farther one would.
            Frithstone near = Frithstone.NearestTo(chest.transform.position, ownerId);
            return near != null && near.CoversPoint(chest.transform.position, ClaimRange)
                ? near.Intake
                : null;
        }

        /// <summary>What a settler doing <paramref name="role"/> takes from a chest.</summary>
        private static IntakeRoles FlagFor(SettlerRole role)
        {
            switch (role)
            {
                case SettlerRole.Lumberjack: return IntakeRoles.Lumberjack;
                case SettlerRole.Miner: return IntakeRoles.Miner;
                case SettlerRole.Farmer: return IntakeRoles.Farmer;
                case SettlerRole.Forager: return IntakeRoles.Forager;
                case SettlerRole.Hunter: return IntakeRoles.Hunter;
                case SettlerRole.Fisherman: return IntakeRoles.Fisherman;
                case SettlerRole.Cook: return IntakeRoles.Cook;
                case SettlerRole.Follower: return IntakeRoles.Follower;
                case SettlerRole.Builder: return IntakeRoles.Builder;
                case SettlerRole.Guard: return IntakeRoles.Guard;
                case SettlerRole.Smith: return IntakeRoles.Smith;
                default: return IntakeRoles.None; // the caretaker wants every craft, which `ForTrade` doesn't filter by anyway
            }
        }
    }
}
