// Stand-in for ZRpc, a type of the game: here only the plumbing that packs RPC arguments into a ZPackage and
// calls a registered handler with them unpacked again.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public partial class ZRpc
{
    public static void Serialize(object[] parameters, ZPackage pkg)
    {
        foreach (object parameter in parameters)
        {
            switch (parameter)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case ulong v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case byte v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case List<string> v:
                    pkg.Write(v.Count);
                    foreach (string s in v) pkg.Write(s);
                    break;
                case null: throw new ArgumentNullException(nameof(parameters), "RPC argument is null");
                default: throw new ArgumentException("RPC argument of unsupported type " + parameter.GetType());
            }
        }
    }

    public static object Read(Type type, ZPackage pkg)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(uint)) return pkg.ReadUInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(ulong)) return pkg.ReadULong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(double)) return pkg.ReadDouble();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(byte)) return pkg.ReadByte();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (type == typeof(List<string>))
        {
            List<string> list = new List<string>();
            for (int n = pkg.ReadInt(); n > 0; n--) list.Add(pkg.ReadString());
            return list;
        }
        throw new ArgumentException("RPC parameter of unsupported type " + type);
    }

    // Calls a handler whose first parameter is the sender's peer id; the rest are read from the package.
    public static void Invoke(Delegate handler, long sender, ZPackage pkg)
    {
        ParameterInfo[] parameters = handler.GetType().GetMethod("Invoke").GetParameters();
        object[] args = new object[parameters.Length];
        args[0] = sender;
        for (int i = 1; i < parameters.Length; i++)
            args[i] = Read(parameters[i].ParameterType, pkg);
        try
        {
            handler.DynamicInvoke(args);
        }
        catch (TargetInvocationException e)
        {
            // Surface the handler's own exception, not the reflection wrapper.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}
