using HarmonyLib;
using System;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Global keys that carry the clan prefix may only be set by the server itself or by
    /// the server peer; every other sender's request is dropped.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.RPC_SetGlobalKey))]
    internal static class ClanPvpGlobalKeyPatch
    {
        private const string ReservedPrefix = "innangard_clan_";

        /// <summary>
        /// Returning false skips the game's handler, so the key is never set. The prefix is matched
        /// ignoring case, so "INNANGARD_CLAN_x" is guarded too.
        /// </summary>
        private static bool Prefix(long sender, string name)
        {
            if (name == null || !name.StartsWith(ReservedPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // With no network instance the sender cannot be checked, so the request is dropped.
            if (ZNet.instance == null)
            {
                return false;
            }
            // A call from the server itself carries its own UID and has no peer entry.
            if (ZNet.instance.IsServer() && sender == ZNet.GetUID())
            {
                return true;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            return peer != null && peer.m_server;
        }
    }

    /// <summary>
    /// The same guard as ClanPvpGlobalKeyPatch, for removing a clan-prefixed global key.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.RPC_RemoveGlobalKey))]
    internal static class ClanPvpGlobalKeyRemovalPatch
    {
        private const string ReservedPrefix = "innangard_clan_";

        /// <summary>
        /// Same rules as the set guard. Keep the prefix and the checks identical in both.
        /// </summary>
        private static bool Prefix(long sender, string name)
        {
            if (name == null || !name.StartsWith(ReservedPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (ZNet.instance == null)
            {
                return false;
            }
            if (ZNet.instance.IsServer() && sender == ZNet.GetUID())
            {
                return true;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            return peer != null && peer.m_server;
        }
    }
}
