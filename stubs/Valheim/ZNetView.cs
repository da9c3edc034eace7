// Stand-in for ZNetView, a type of the game: ties a GameObject to its ZDO (made on Awake, or handed over by
// ZNetScene.CreateObject) and carries the object's RPCs, which go through ZRoutedRpc.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    public static long Everybody = 0L;
    // Set by ZNetScene.CreateObject so the instance takes an existing ZDO instead of making one.
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;
    // While set, a new instance wakes without a ZDO (the game's placement ghosts and previews).
    public static bool m_forceDisableInit;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;

    public ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (m_forceDisableInit)
            return;
        if (m_useInitZDO)
        {
            m_zdo = m_initZDO;
            m_useInitZDO = false;
            m_initZDO = null;
        }
        else
        {
            if (ZDOMan.instance == null)
                return;
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public void OnDestroy()
    {
        if (m_zdo != null)
            ZNetScene.instance?.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner())
            m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void ResetZDO() => m_zdo = null;

    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    private void Add(string name, Delegate f) => m_functions[name.GetStableHashCode()] = f;

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f);
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => Add(name, f);

    // Sent to the object's owner.
    public void InvokeRPC(string method, params object[] parameters) =>
        InvokeRPC(m_zdo.GetOwner(), method, parameters);

    public void InvokeRPC(long targetID, string method, params object[] parameters) =>
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);

    public void HandleRoutedRPC(int methodHash, long sender, ZPackage pkg)
    {
        if (m_functions.TryGetValue(methodHash, out Delegate f))
            ZRpc.Invoke(f, sender, pkg);
    }
}
