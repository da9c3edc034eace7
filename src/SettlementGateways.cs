using System.Collections.Generic;
using System.Linq;

namespace Innangard
{
    /// The settlement's way-in doors, written on the frithstone.
    ///
    /// Like the patrol route (SettlementRounds): a flag telling whether the doors were chosen, the
    /// list of door identities, and the remembered identity of each door so the choice survives
    /// identity changes. Unchosen, every door of the settlement may serve as a way in.
    internal sealed class SettlementGateways
    {
        /// Far more than a real village has — the cap only bounds a corrupted plot.
        private const int MostDoors = 64;

        private readonly Frithstone _frithstone;

        internal SettlementGateways(Frithstone frithstone)
        {
            _frithstone = frithstone;
        }

        /// The loaded doors that belong to this settlement: within its ground, and nearer to this
        /// stone than to any other of its owner's.
        internal IEnumerable<Door> Doors
        {
            get
            {
                return SceneObjectCache.Get<Door>(1f)
                    .Where(door => door != null && door.m_nview != null && door.m_nview.IsValid()
                        && _frithstone.CoversPoint(door.transform.position)
                        && Frithstone.NearestTo(door.transform.position, _frithstone.OwnerId) == _frithstone)
                    .ToList();
            }
        }

        /// Whether the way-in doors have been chosen for this settlement.
        internal bool Configured
        {
            get
            {
                ZNetView view = _frithstone.Net;
                // A missing or invalid net view reads as not configured.
                return view != null && view.IsValid() && view.GetZDO().GetBool(InnConstants.ZdoGatewayDoorsConfigured, false);
            }
        }

        /// The saved doors as this machine can resolve them against the doors it knows.
        internal List<ZDOID> SavedIds
        {
            get
            {
                return SettlementRoutes.Resolve(_frithstone.Net, InnConstants.ZdoGatewayDoors, InnConstants.ZdoGatewayDoorsIdentity, Doors.Select(SettlementRoutes.Of), "gateway");
            }
        }

        /// Back to automatic: every door of the settlement serves.
        internal void RequestAutomatic()
        {
            Send(0, string.Empty);
        }

        internal void RequestChoice(List<ZDOID> doors)
        {
            Send(1, SettlementRoutes.EncodeIds(doors));
        }

        private void Send(int configured, string encoded)
        {
            ZNetView view = _frithstone.Net;
            Player player = Player.m_localPlayer;
            if (view == null || !view.IsValid() || player == null) return;
            view.InvokeRPC(InnConstants.RpcSetGatewayDoors, player.GetPlayerID(), configured, encoded);
        }

        /// Replaces the chosen doors with the given ones — or clears the plot when configured is
        /// zero. Only ids of this settlement's doors are kept.
        internal void Apply(int configured, string encoded)
        {
            ZDO zdo = _frithstone.Net.GetZDO();
            if (configured == 0)
            {
                zdo.Set(InnConstants.ZdoGatewayDoorsConfigured, false);
                zdo.Set(InnConstants.ZdoGatewayDoors, string.Empty);
                zdo.Set(InnConstants.ZdoGatewayDoorsIdentity, string.Empty);
                return;
            }
            List<Door> doors = Doors.ToList();
            HashSet<ZDOID> known = new HashSet<ZDOID>(doors.Select(door => door.m_nview.GetZDO().m_uid));
            List<ZDOID> ids = SettlementRoutes.DecodeIds(encoded).Where(id => id != ZDOID.None && known.Contains(id)).Distinct().Take(MostDoors).ToList();
            zdo.Set(InnConstants.ZdoGatewayDoors, SettlementRoutes.EncodeIds(ids));
            SettlementRoutes.StoreIdentity(zdo, InnConstants.ZdoGatewayDoorsIdentity, ids, doors.Select(SettlementRoutes.Of));
            zdo.Set(InnConstants.ZdoGatewayDoorsConfigured, true);
            Diagnostics.Log($"Innangard[gateway]: saved {ids.Count} way-in door(s).");
        }
    }
}
