/* Stand-in for the game's ZRoutedRpc: RPCs by name sent to a peer (or everybody), optionally for one object. The one
   peer here is this machine: a call to it, to everybody or to the server is handled at once by the registered
   handler (or by the target object's ZNetView); a call to any other peer reaches nobody. */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance => s_instance;
    static ZRoutedRpc s_instance;

    readonly bool m_server;
    readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        s_instance = this;
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;

    /// <summary>Sent to the server, which is this machine.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(ZDOMan.GetSessionID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        if (targetPeerID != Everybody && targetPeerID != ZDOMan.GetSessionID()) return;
        if (!targetZDO.IsNone())
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(targetZDO);
            ZNetView view = zdo != null ? ZNetScene.instance?.FindInstance(zdo) : null;
            if (view != null) view.InvokeRPC(Everybody, methodName, parameters);
            return;
        }
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate f))
            RpcCall.Deliver(f, ZDOMan.GetSessionID(), methodName, parameters);
    }

    internal static void ResetStatics() => s_instance = null;
}
