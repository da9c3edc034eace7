/*
 * Decides whether a routed request really comes from the player it names. The claimed player must
 * be loaded, its ZDO must be owned by the sender, and that ZDO must be the character the network
 * has on record for the sender. Any failure logs a warning through Refuse and returns false with
 * player null.
 */
using System.Collections.Generic;

namespace Innangard
{
    internal static class NetworkRequest
    {
        internal static bool AuthenticatePlayer(long sender, long claimedPlayerId, string action, out Player player)
        {
            player = null;
            // A zero sender or player id is refused before any lookup.
            if (sender == 0L || claimedPlayerId == 0L) { Refuse(action, sender, claimedPlayerId); return false; }
            List<Player> players = Player.GetAllPlayers();
            if (players == null) { Refuse(action, sender, claimedPlayerId); return false; }
            foreach (Player candidate in players)
            {
                if (!candidate || candidate.GetPlayerID() != claimedPlayerId) continue;
                if (candidate.m_nview == null || !candidate.m_nview.IsValid()) continue;
                ZDO zdo = candidate.m_nview.GetZDO();
                // Only the peer that owns the player's ZDO may act for that player.
                if (zdo == null || zdo.GetOwner() != sender) continue;
                // Ownership alone is not enough: the ZDO must also be the character known for this
                // sender.
                if (!MatchesKnownCharacter(sender, zdo.m_uid)) continue;
                player = candidate;
                return true;
            }
            Refuse(action, sender, claimedPlayerId);
            return false;
        }

        internal static bool AuthenticatePlayer(long sender, long claimedPlayerId, string action)
        {
            Player ignored;
            return AuthenticatePlayer(sender, claimedPlayerId, action, out ignored);
        }

        private static bool MatchesKnownCharacter(long sender, ZDOID characterId)
        {
            ZNet net = ZNet.instance;
            if (!net) return false;
            // When the sender is this process, the local character id is the record.
            if (sender == ZNet.GetUID())
                return net.LocalPlayerCharacterID == characterId;
            ZNetPeer peer = net.GetPeer(sender);
            // A character id recorded on the peer decides the match. Only when none is recorded
            // yet does the check fall back to the player roster.
            if (peer != null && !peer.m_characterID.IsNone())
                return peer.m_characterID == characterId;
            // The fallback first requires the ZDO id's user part to equal the sender.
            if (characterId.UserID != sender)
                return false;
            List<ZNet.PlayerInfo> roster = net.GetPlayerList();
            if (roster == null) return false;
            foreach (var player in roster)
                if (player.m_characterID == characterId) return true;
            return false;
        }

        private static void Refuse(string action, long sender, long claimedPlayerId)
        {
            // A null action is logged as "request".
            string safeAction = action ?? "request";
            Jotunn.Logger.LogWarning($"Innangard[security]: refused unauthenticated {safeAction}"
                + $" from peer {sender} claiming player {claimedPlayerId}");
        }
    }
}
