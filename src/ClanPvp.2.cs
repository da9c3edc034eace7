using System;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Innangard's PvP flags are ZoneSystem global keys named innangard_clan_<id>.
    /// Only the server may set those reserved keys; every other key passes through.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), "RPC_SetGlobalKey")]
    internal static class ClanPvpGlobalKeyPatch
    {
        private const string ReservedPrefix = "innangard_clan_";

        private static bool Prefix(long sender, string name)
        {
            // Null names and keys outside the reserved prefix are not this patch's concern, so the
            // original RPC runs unchanged.
            if (name is null || !name.StartsWith(ReservedPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // With no network instance there is no way to tell who sent the request, so a reserved
            // key is refused.
            if (ZNet.instance == null)
            {
                return false;
            }

            // The host's own call arrives with its own UID as the sender; on a dedicated or listen
            // server that is the authority.
            if (ZNet.instance.IsServer() && sender == ZNet.GetUID())
            {
                return true;
            }

            // Otherwise the sender must be a known peer flagged as the server; an unknown sender
            // yields a null peer and is refused.
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            return peer is not null && peer.m_server;
        }
    }

    /// <summary>
    /// The same guard for removing reserved clan keys: only the server may clear them.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), "RPC_RemoveGlobalKey")]
    internal static class ClanPvpGlobalKeyRemovalPatch
    {
        private const string ReservedPrefix = "innangard_clan_";

        private static bool Prefix(long sender, string name)
        {
            // Same rule as the set patch: only reserved clan keys are guarded, and matching
            // ignores case so a differently cased name cannot slip past.
            if (name is null || !name.StartsWith(ReservedPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // No network instance means no sender can be verified, so removal of a reserved key is
            // refused.
            if (ZNet.instance == null)
            {
                return false;
            }

            if (ZNet.instance.IsServer() && sender == ZNet.GetUID())
            {
                return true;
            }

            // An unknown sender has no peer and is refused; only a peer marked as the server may
            // clear the key.
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            return peer is not null && peer.m_server;
        }
    }
}
