using HarmonyLib;
using Jotunn.Managers;
using System.Collections.Generic;
using UnityEngine;
using Innangard.UI;

namespace Innangard
{
    /// <summary>
    /// Gets a shared object into the hands of whoever can act on it.
    ///
    /// An object nobody simulates is claimed here, except that a dedicated server leaves it to a
    /// player standing near it. An object another peer simulates is asked for instead, at most
    /// once every few seconds.
    /// </summary>
    internal static class Ownership
    {
        /// <summary>Within this of a connected player, a ZDO nobody simulates is left to them.</summary>
        private const float NearbyPlayerReach = 128f;

        /// <summary>
        /// Both sides must use this same name: Ask sends it, and Register binds it to RPC_HandOver.
        /// </summary>
        private const string HandOverRpc = "Inn_HandOver";
        /// <summary>
        /// Seconds before the same ZDO may be asked for again.
        /// </summary>
        private const float AskEvery = 1.5f;

        /// <summary>
        /// Until Register has run, Ask sends nothing.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// Keep or claim an object this client has loaded; otherwise ask its owner for it.
        /// </summary>
        internal static bool Take(ZNetView view)
        {
            if (view == null || !view.IsValid()) return false;
            if (view.IsOwner()) return true;

            ZDO zdo = view.GetZDO();
            if (NobodyIsSimulating(zdo))
            {
                // On a dedicated server, leave it to a player who is near it.
                if (LeaveToNearbyPlayer(zdo)) return false;
                // Returns whether the claim took effect, not only that it was attempted.
                view.ClaimOwnership();
                return view.IsOwner();
            }

            // False for now. If the owner agrees, ownership arrives later through RPC_HandOver.
            Ask(zdo);
            return false;
        }

        private static bool LeaveToNearbyPlayer(ZDO zdo)
        {
            // Only a dedicated server leaves objects to players, since it has no player of its own
            // there.
            if (ZNet.instance == null || !ZNet.instance.IsDedicated()) return false;
            Vector3 at = zdo.GetPosition();
            foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
            {
                if (peer == null) continue;
                // The horizontal distance check filters out far peers before the active-area test.
                if (Utils.DistanceXZ(peer.m_refPos, at) > NearbyPlayerReach) continue;
                if (ZNetScene.InActiveArea(at, peer.m_refPos)) return true;
            }
            return false;
        }

        private static readonly Dictionary<ZDOID, float> Asked = new Dictionary<ZDOID, float>();

        private static void Ask(ZDO zdo)
        {
            if (ZRoutedRpc.instance == null || !_registered) return;
            float next;
            // Each ZDO stores the earliest time it may be asked for again.
            if (Asked.TryGetValue(zdo.m_uid, out next) && Time.time < next) return;
            // The table is kept small by forgetting every entry once it passes 256, so some
            // objects may be asked for again early.
            if (Asked.Count > 256) Asked.Clear();
            Asked[zdo.m_uid] = Time.time + AskEvery;
            // The request goes only to the current owner.
            ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), HandOverRpc, zdo.m_uid);
        }

        internal static void Register()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<ZDOID>(HandOverRpc, RPC_HandOver);
            _registered = true;
            // Runs on each Game.Start, so waits from an earlier session never block asks in a new
            // one.
            Asked.Clear();
        }

        private static void RPC_HandOver(long sender, ZDOID id)
        {
            ZDOMan zdoMan = ZDOMan.instance;
            ZDO zdo = zdoMan?.GetZDO(id);
            // Only the current owner can give an object away, so everyone else ignores the
            // request.
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner()) return;
            // Requests from this process itself are ignored.
            if (sender == ZDOMan.GetSessionID()) return;

            // A player using it is the authority on it until they let go.
            if (zdo.GetInt(ZDOVars.s_inUse, 0) == 1) return;
            // When the object is not instantiated here, only the in-use flag above guards it.
            ZNetView view = ZNetScene.instance?.FindInstance(zdo);
            if (view != null)
            {
                // Player characters are never handed over.
                if (view.GetComponent<Player>() != null) return;
                Container container = view.GetComponent<Container>();
                if (container != null && container.IsInUse()) return;
                Ship ship = view.GetComponent<Ship>();
                if (ship != null && ship.HasPlayerOnboard()) return;
            }

            // The ZDO is sent before the owner changes, so the requester holds its current state
            // when it becomes theirs.
            zdoMan.ForceSendZDO(sender, id);
            zdo.SetOwner(sender);
        }

        /// <summary>
        /// Claim an owner-less object outright.
        /// </summary>
        internal static bool Take(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid()) return false;
            // An existing owner is left alone, so this returns false when someone else holds the
            // object.
            if (!zdo.HasOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            return zdo.IsOwner();
        }

        /// <summary>
        /// Claim a ZDO only when this process already owns it or nobody is simulating it.
        /// False when a connected peer still owns it.
        /// </summary>
        internal static bool TakeAbandoned(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid()) return false;
            if (zdo.IsOwner()) return true;
            if (!NobodyIsSimulating(zdo)) return false;
            zdo.SetOwner(ZDOMan.GetSessionID());
            return zdo.IsOwner();
        }

        /// <summary>
        /// True when the ZDO has no owner, or, on the server, when its owner is no longer
        /// connected. An object whose owner has left the game stays frozen until someone takes it.
        /// </summary>
        internal static bool NobodyIsSimulating(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid()) return false;
            if (!zdo.HasOwner()) return true;
            long owner = zdo.GetOwner();
            // This process counts as simulating whatever it owns.
            if (owner == ZDOMan.GetSessionID()) return false;
            // A client cannot see who else is connected, so any other owner counts as active.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return false;
            // On the server, an owner missing from the connected peers has left, and the object is
            // free to take.
            foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
                if (peer != null && peer.m_uid == owner) return false;
            return true;
        }

    }

    /// <summary>
    /// Registers the routed RPCs when a game starts, on the server as well as on clients.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class OwnershipRpcPatch
    {
        /// <summary>
        /// Runs on every game start, on servers and clients alike, so every side registers the same
        /// routed RPCs.
        /// </summary>
        private static void Postfix()
        {
            Ownership.Register();
            ZdoWrites.Register();
            StationClaim.Register();
            ClanNetwork.Register();
            Trade.Deals.Register();
            Innangard.SettlementNews.Register();
            Innangard.Merchant.MerchantVisit.Register();
        }
    }
}
