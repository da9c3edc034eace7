/*
 * Checks that a network request really comes from the player it names. The sender peer and the
 * claimed player id must be non-zero, and a loaded Player with that id must have a valid ZDO owned
 * by the sender. That ZDO must also be the character the network associates with the sender. Any
 * failure is logged as a warning and returns false.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn;

namespace Innangard
{
    internal static class NetworkRequest
    {
        /// <summary>
        /// Succeeds on the first loaded player that passes every check and returns it through
        /// player; player stays null on failure.
        /// </summary>
        internal static bool AuthenticatePlayer(long sender, long claimedPlayerId,
            string action, out Player player)
        {
            player = null;
            if (sender == 0L || claimedPlayerId == 0L)
            {
                Refuse(action, sender, claimedPlayerId);
                return false;
            }

            List<Player> players = Player.GetAllPlayers();
            if (players == null)
            {
                Refuse(action, sender, claimedPlayerId);
                return false;
            }

            foreach (Player candidate in players)
            {
                if (candidate == null || candidate.GetPlayerID() != claimedPlayerId
                    || candidate.m_nview == null || !candidate.m_nview.IsValid())
                    continue;
                ZDO zdo = candidate.m_nview.GetZDO();
                if (zdo == null || zdo.GetOwner() != sender
                    || !MatchesKnownCharacter(sender, zdo.m_uid))
                    continue;
                player = candidate;
                return true;
            }

            // A valid non-zero peer could otherwise submit the id of a resident
            // (or any other id).
            Refuse(action, sender, claimedPlayerId);
            return false;
        }

        internal static bool AuthenticatePlayer(long sender, long claimedPlayerId,
            string action)
        {
            Player ignored;
            return AuthenticatePlayer(sender, claimedPlayerId, action, out ignored);
        }

        /// <summary>
        /// Consults three sources in order. For this game's own id, it compares the local character
        /// id. For a peer whose character id is known, it compares that id. Otherwise it uses the
        /// player list, and only for a ZDOID whose UserID is the sender.
        /// </summary>
        private static bool MatchesKnownCharacter(long sender, ZDOID characterId)
        {
            ZNet network = ZNet.instance;
            if (network == null)
                return false;

            if (sender == ZNet.GetUID())
                return network.LocalPlayerCharacterID == characterId;

            ZNetPeer peer = network.GetPeer(sender);
            if (peer != null && !peer.m_characterID.IsNone())
                return peer.m_characterID == characterId;

            // The peer table may not hold the character yet. Fall back to
            // ZNet's player list, but only for a character the sender created.
            if (characterId.UserID != sender)
                return false;

            List<ZNet.PlayerInfo> players = network.GetPlayerList();
            if (players == null)
                return false;

            foreach (ZNet.PlayerInfo info in players)
                if (info.m_characterID == characterId)
                    return true;

            return false;
        }

        /// <summary>
        /// A null action is logged as "request".
        /// </summary>
        private static void Refuse(string action, long sender, long claimedPlayerId)
        {
            Logger.LogWarning("Innangard[security]: refused unauthenticated "
                + (action ?? "request") + " from peer " + sender
                + " claiming player " + claimedPlayerId);
        }
    }
}
