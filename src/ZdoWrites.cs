using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    // Changes to a ZDO go through this, so that any peer may make them.
    //
    // Only the owner of a ZDO may write it. If this peer owns the ZDO, or nobody is simulating it, the
    // write is made here, taking ownership first if needed. Otherwise the key and value are sent to the
    // owner with ZRoutedRpc.InvokeRoutedRPC.
    //
    // The owner only applies known keys: settlement keys from anyone, and player keys only from a
    // sender the settlement permission of the nearest station stone allows.
    internal static class ZdoWrites
    {
        const string Rpc = "Inn_WriteZdo";

        static bool _registered;
        const float MarkReach = 120f;

        enum Kind
        {
            Bool,
            Long,
            Vec3,
            Text
        }

        // The RPC can only be registered once the routed RPC instance exists.
        internal static void Register()
        {
            if (ZRoutedRpc.instance == null)
                return;
            ZRoutedRpc.instance.Register<ZDOID, long, ZPackage>(Rpc, RPC_Write);
            // Send refuses to forward until this is set, so writes to ZDOs owned elsewhere are
            // dropped before registration.
            _registered = true;
        }

        internal static void Set(ZDO zdo, string key, bool value, long requesterId = 0L)
        {
            Send(zdo, key, requesterId, package =>
            {
                package.Write((int)Kind.Bool);
                package.Write(value);
            }, target => target.Set(key, value));
        }

        internal static void Set(ZDO zdo, string key, long value, long requesterId = 0L)
        {
            Send(zdo, key, requesterId, package =>
            {
                package.Write((int)Kind.Long);
                package.Write(value);
            }, target => target.Set(key, value));
        }

        // Unquantised, so no peer reads a rounded position instead of the real one.
        internal static void Set(ZDO zdo, string key, Vector3 value, long requesterId = 0L)
        {
            Send(zdo, key, requesterId, package =>
            {
                package.Write((int)Kind.Vec3);
                package.Write(value);
            }, target => target.Set(key, value));
        }

        internal static void Set(ZDO zdo, string key, string value, long requesterId = 0L)
        {
            Send(zdo, key, requesterId, package =>
            {
                package.Write((int)Kind.Text);
                package.Write(value ?? string.Empty);
            }, target => target.Set(key, value ?? string.Empty));
        }

        // Keys any peer may write.
        static readonly HashSet<string> SettlementKeys = new HashSet<string>
        {
            "inn_guard_fell",
            "inn_watch_call_at",
            "inn_watch_call_until",
            "inn_defense_threat_until"
        };

        // Player-set station flags, and a settlement's way out and route vias. They change what a
        // station or a settlement does for everyone in it, so the settlement permission must allow
        // the sender.
        static readonly HashSet<string> PlayerKeys = new HashSet<string>
        {
            "inn_never_cut",
            "inn_station_off",
            "inn_way_out",
            "inn_route_vias"
        };

        static void Send(ZDO zdo, string key, long requesterId, System.Action<ZPackage> pack, System.Action<ZDO> apply)
        {
            if (zdo == null || !zdo.IsValid())
                return;
            if (zdo.IsOwner() || Ownership.NobodyIsSimulating(zdo))
            {
                if (!zdo.IsOwner())
                    zdo.SetOwner(ZDOMan.GetSessionID());
                apply(zdo);
                return;
            }
            if (ZRoutedRpc.instance == null || !_registered)
                return; // multiplayer not initialized
            ZPackage pkg = new ZPackage();
            // The key comes first and the kind tag after it, the order RPC_Write reads them in.
            pkg.Write(key);
            pack(pkg);
            // The requester id travels beside the routed sender and is checked against it by
            // AuthenticatePlayer.
            ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), Rpc, new object[] { zdo.m_uid, requesterId, pkg });
        }

        static void RPC_Write(long sender, ZDOID id, long requesterId, ZPackage package)
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(id);
            // Ownership may have passed on while the message was in flight; a non-owner's write
            // would not stand.
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner())
                return; // not ours (any more)
            string key = package.ReadString();
            bool settlement = SettlementKeys.Contains(key);
            if (!settlement && !PlayerKeys.Contains(key))
                return; // not a key this mod writes
            if (!settlement && !MayMark(sender, requesterId, zdo.GetPosition()))
                return; // a player key from a sender the settlement permission does not allow
            // An unknown kind tag writes nothing.
            Kind kind = (Kind)package.ReadInt();
            if (kind == Kind.Bool)
                zdo.Set(key, package.ReadBool());
            else if (kind == Kind.Long)
                zdo.Set(key, package.ReadLong());
            else if (kind == Kind.Vec3)
                zdo.Set(key, package.ReadVector3());
            else if (kind == Kind.Text)
                zdo.Set(key, package.ReadString());
        }

        // The settlement permission: the nearest station stone within reach speaks for the settlement at
        // the written position; without one, no permission is given.
        internal static bool MayMark(long sender, long requesterId, Vector3 where)
        {
            if (!NetworkRequest.AuthenticatePlayer(sender, requesterId, "settlement mark"))
                return false;
            FrithstoneRegistry.Record stone = NearestStone(where);
            // The stone's owner decides, or a clan rank allowed to manage settlements.
            return stone != null &&
                   (SettlementPermission.Allows(stone.OwnerId, requesterId, stone.Position) ||
                    SettlementPermission.AllowsClanAction(stone.OwnerId, requesterId, stone.Position,
                        ClanRoster.Permission.ManageSettlements));
        }

        // The registered stone nearest to a position by horizontal distance, within MarkReach.
        internal static FrithstoneRegistry.Record NearestStone(Vector3 where)
        {
            FrithstoneRegistry.Record nearest = null;
            // Starting at MarkReach means stones beyond 120 m are never chosen; a tie goes to the
            // later stone in the list.
            float best = MarkReach;
            foreach (FrithstoneRegistry.Record stone in FrithstoneRegistry.All())
            {
                float distance = Utils.DistanceXZ(stone.Position, where);
                if (distance <= best)
                {
                    best = distance;
                    nearest = stone;
                }
            }
            return nearest;
        }
    }
}
