using System.Collections.Generic;
using HarmonyLib;
using Jotunn;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Decides which game simulates each settler: claims unowned ones, hands them between peers on
    /// request, and picks up those whose owner has gone.
    /// </summary>
    internal static class Ownership
    {
        /// <summary>
        /// Take a settler we can see, but only if nobody is simulating it
        /// already. Returns false when the owner is somewhere we cannot see.
        /// </summary>
        internal static bool Take(ZNetView view)
        {
            if (view == null || !view.IsValid())
                return false;
            if (view.IsOwner())
                return true;

            // Nobody is simulating it: claim it, unless a dedicated server
            // should leave it to a player nearby. Otherwise ask its owner.
            ZDO zdo = view.GetZDO();
            if (NobodyIsSimulating(zdo))
            {
                // On a dedicated server, a player within 128 m whose active area covers the
                // settler is left to claim it, so the server does not simulate it.
                if (LeaveToNearbyPlayer(zdo))
                    return false;
                view.ClaimOwnership();
                return view.IsOwner();
            }

            Ask(zdo);
            return false;
        }

        private static bool LeaveToNearbyPlayer(ZDO zdo)
        {
            if (ZNet.instance == null || !ZNet.instance.IsDedicated())
                return false;
            Vector3 position = zdo.GetPosition();
            foreach (ZNetPeer connected in ZNet.instance.GetConnectedPeers())
                if (connected != null && Utils.DistanceXZ(connected.m_refPos, position) <= NearbyPlayerReach
                    && ZNetScene.InActiveArea(position, connected.m_refPos))
                    return true;
            return false;
        }

        /// <summary>
        /// Ask whoever owns the ZDO to hand it to us, at most once every
        /// <see cref="AskEvery"/> seconds for each object.
        /// </summary>
        private static void Ask(ZDO zdo)
        {
            if (ZRoutedRpc.instance == null || !_registered)
                return;

            float now;
            // The stored value is the earliest time of the next request, so requests repeat at
            // most every 1.5 s per object.
            if (Asked.TryGetValue(zdo.m_uid, out now) && Time.time < now)
                return;

            // Past 256 entries the whole table is dropped rather than aged out, which can allow
            // one early repeat per object.
            if (Asked.Count > 256)
                Asked.Clear();

            Asked[zdo.m_uid] = Time.time + AskEvery;
            ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), HandOverRpc, zdo.m_uid);
        }

        /// <summary>
        /// Called on every Game.Start because ZRoutedRpc is rebuilt for each world. Until
        /// registration, Ask sends nothing.
        /// </summary>
        internal static void Register()
        {
            if (ZRoutedRpc.instance == null)
                return;
            ZRoutedRpc.instance.Register<ZDOID>(HandOverRpc, RPC_HandOver);
            _registered = true;
            Asked.Clear();
        }

        /// <summary>
        /// Hand a settler ZDO we own to the peer that asked for it.
        /// </summary>
        private static void RPC_HandOver(long sender, ZDOID id)
        {
            ZDOMan zdoMan = ZDOMan.instance;
            ZDO zdo = zdoMan?.GetZDO(id);
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner()
                || sender == ZDOMan.GetSessionID())
                return;

            // Do not hand over anything in use, a player, an open container
            // or a ship with people on board.
            if (zdo.GetInt(ZDOVars.s_inUse, 0) == 1)
                return;

            ZNetView view = ZNetScene.instance?.FindInstance(zdo);
            if (!IsSettler(zdo, view))
                return;
            if (view != null)
            {
                if (view.GetComponent<Player>() != null)
                    return;
                Container container = view.GetComponent<Container>();
                if (container != null && container.IsInUse())
                    return;
                Ship ship = view.GetComponent<Ship>();
                if (ship != null && ship.HasPlayerOnboard())
                    return;
            }

            // Force-send to the new owner so it builds its object straight
            // away, rather than waiting for a nearby player to reveal it.
            zdoMan.ForceSendZDO(sender, id);
            zdo.SetOwner(sender);
        }

        /// <summary>
        /// Whether a ZDO is a settler, from its loaded object or else its prefab.
        /// </summary>
        private static bool IsSettler(ZDO zdo, ZNetView view)
        {
            // A loaded object is judged by its components; otherwise by the prefab, so unloaded
            // settlers can still be handed over.
            if (view != null)
                return view.GetComponent<SettlerController>() != null;
            GameObject prefab = ZNetScene.instance?.GetPrefab(zdo.GetPrefab());
            return prefab != null && prefab.GetComponent<SettlerController>() != null;
        }

        /// <summary>
        /// Take a ZDO only if nobody owns it.
        /// </summary>
        internal static bool Take(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid())
                return false;

            // Only fills an empty owner, and never takes one already owned elsewhere.
            if (!zdo.HasOwner())
                zdo.SetOwner(ZDOMan.GetSessionID());

            return zdo.IsOwner();
        }

        /// <summary>
        /// Take a ZDO whose owner can no longer simulate it at all: already
        /// ours, or belonging to a game that is no longer connected.
        /// </summary>
        internal static bool TakeAbandoned(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid())
                return false;

            if (zdo.IsOwner())
                return true;

            if (!NobodyIsSimulating(zdo))
                return false;

            zdo.SetOwner(ZDOMan.GetSessionID());
            return zdo.IsOwner();
        }

        /// <summary>
        /// Whether the owner of a ZDO is a game that is no longer connected, so
        /// nothing anywhere can simulate it.
        /// </summary>
        internal static bool NobodyIsSimulating(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid())
                return false;

            // The default for a ZDO that has never been owned: whoever runs the
            // world takes it.
            if (!zdo.HasOwner())
                return true;

            long owner = zdo.GetOwner();
            if (owner == ZDOMan.GetSessionID())
                return false;   // already ours to simulate

            // We only know who is in the game on the server.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return false;

            foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
                if (peer != null && peer.m_uid == owner)
                    return false;

            return true;
        }

        /// <summary>When each ZDO's owner may next be asked to hand it over.</summary>
        private static readonly Dictionary<ZDOID, float> Asked = new Dictionary<ZDOID, float>();
        private const float NearbyPlayerReach = 128f;
        private const string HandOverRpc = "Inn_HandOver";
        private const float AskEvery = 1.5f;
        private static bool _registered;
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class OwnershipRpcPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            Ownership.Register();
            ZdoWrites.Register();
            StationClaim.Register();
            ClanNetwork.Register();
        }
    }
}
