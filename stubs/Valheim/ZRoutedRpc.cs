// Stand-in for ZRoutedRpc, a type of the game: routed RPCs between the games held in this process (the server's and
// its peers', see ZNet.RunAs). A call goes out from the running game's peer and goes straight to the handlers
// registered here (or on the target object's ZNetView), run in each game it is for; its arguments are packed and
// unpacked on the way.
using System;
using System.Collections.Generic;

public partial class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public static long Everybody = 0L;

    private readonly bool m_server;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    private void Add(string name, Delegate f) => m_functions[name.GetStableHashCode()] = f;

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f);
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => Add(name, f);

    public long GetServerPeerID() => ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer().m_uid;

    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(GetServerPeerID(), ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        ZPackage pkg = new ZPackage();
        ZRpc.Serialize(parameters, pkg);
        long sender = ZNet.GetUID();
        // Everybody is every game, the sender's own too; a call for a peer that no game here has reaches nobody.
        List<long> games = ZNet.instance.m_peers.ConvertAll(peer => peer.m_uid);
        games.Insert(0, GetServerPeerID());
        foreach (long game in games)
        {
            if (targetPeerID == Everybody || targetPeerID == game)
                ZNet.instance.RunAs(game, () =>
                    HandleRoutedRPC(sender, targetZDO, methodName.GetStableHashCode(), new ZPackage(pkg.GetArray())));
        }
    }

    private void HandleRoutedRPC(long sender, ZDOID targetZDO, int methodHash, ZPackage pkg)
    {
        if (targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(methodHash, out Delegate f))
                ZRpc.Invoke(f, sender, pkg);
            return;
        }
        ZDO zdo = ZDOMan.instance?.GetZDO(targetZDO);
        if (zdo != null && ZNetScene.instance != null && ZNetScene.instance.m_instances.TryGetValue(zdo, out ZNetView view))
            view.HandleRoutedRPC(methodHash, sender, pkg);
    }
}
