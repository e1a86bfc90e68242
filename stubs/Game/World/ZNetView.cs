/* Stand-in for the game's ZNetView: ties a GameObject to its ZDO. On wake it takes the ZDO that ZNetScene is
   spawning it for, or makes a new one at its position for its prefab (Utils.GetPrefabName + stable hash); with no
   world running it stays without one. RPCs registered on it are delivered on this machine to the handler, with the
   sender set to this session, when the target is the ZDO's owner (this peer) or everybody. */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    /// <summary>Set by ZNetScene while it spawns an object for an existing ZDO.</summary>
    public static ZDO m_initZDO;
    public static bool m_useInitZDO;

    /// <summary>Whether the ZDO is kept when the world is saved (stand-in default: true; the player's body sets false).</summary>
    public bool m_persistent = true;
    public bool m_distant;
    public bool m_syncInitialScale;

    public ZDO m_zdo;
    readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    void Awake()
    {
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
        }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        else
        {
            m_zdo = null;
            return;
        }
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    /// <summary>Keeps the ZDO's position and rotation with the transform, as the owner's sync does.</summary>
    void LateUpdate()
    {
        if (!IsValid() || !m_zdo.IsOwner()) return;
        if (m_zdo.GetPosition() != transform.position) m_zdo.SetPosition(transform.position);
        if (m_zdo.GetRotation() != transform.rotation) m_zdo.SetRotation(transform.rotation);
    }

    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ResetZDO() => m_zdo = null;

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    /// <summary>Destroys the object and its ZDO, through ZNetScene.</summary>
    public void Destroy()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    // ---- RPCs ----
    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>Sends to the ZDO's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) { Debug.LogWarning("ZNetView " + name + ": RPC " + method + " on an object without a ZDO"); return; }
        InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) { Debug.LogWarning("ZNetView " + name + ": RPC " + method + " on an object without a ZDO"); return; }
        if (targetID != Everybody && targetID != ZDOMan.GetSessionID()) return; // no such peer on this machine
        HandleRPC(method, parameters);
    }

    void HandleRPC(string method, object[] parameters)
    {
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) return;
        RpcCall.Deliver(f, ZDOMan.GetSessionID(), method, parameters);
    }
}

/// <summary>Calls an RPC handler with the sender and the sent values, as the game's serialization hands them over:
/// each value must be of the handler's parameter type, or nothing is called and the error is logged.</summary>
internal static class RpcCall
{
    public static void Deliver(Delegate f, long sender, string method, object[] parameters)
    {
        parameters = parameters ?? new object[0];
        Type[] types = f.GetType().IsGenericType ? f.GetType().GetGenericArguments() : new[] { typeof(long) };
        if (types.Length - 1 != parameters.Length)
        {
            Debug.LogError($"RPC {method}: {parameters.Length} values sent, the handler takes {types.Length - 1}");
            return;
        }
        var args = new object[parameters.Length + 1];
        args[0] = sender;
        for (int i = 0; i < parameters.Length; i++)
        {
            Type want = types[i + 1];
            object value = parameters[i];
            if (value == null ? want.IsValueType : !want.IsInstanceOfType(value))
            {
                Debug.LogError($"RPC {method}: value {i + 1} is {value?.GetType().Name ?? "null"}, the handler takes {want.Name}");
                return;
            }
            args[i + 1] = value;
        }
        try { f.DynamicInvoke(args); }
        catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}
