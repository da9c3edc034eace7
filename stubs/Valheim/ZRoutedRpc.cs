// Stand-in for ZRoutedRpc, a type of the game: routed RPCs; with one peer, calls go straight to the handlers
// registered here (or on the target object's ZNetView), their arguments packed and unpacked on the way.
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

    // This peer is the server.
    public long GetServerPeerID() => ZNet.GetUID();

    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(GetServerPeerID(), ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        // Only this peer exists: a call for anyone else reaches nobody.
        if (targetPeerID != Everybody && targetPeerID != ZNet.GetUID())
            return;
        ZPackage pkg = new ZPackage();
        ZRpc.Serialize(parameters, pkg);
        HandleRoutedRPC(ZNet.GetUID(), targetZDO, methodName.GetStableHashCode(), new ZPackage(pkg.GetArray()));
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
