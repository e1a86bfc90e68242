/* Stand-in for the game's ZDOMan: the world's table of ZDOs by id, this session's peer id, making and destroying
   ZDOs. One machine: the local peer is the only one, so each frame it takes ownership of every ZDO that has no owner
   or an owner that isn't connected (the game's "release nearby ZDOs" with everything nearby). Destroyed ZDOs leave the
   table on SendDestroyed (also run every frame), and their instances are destroyed with them. */
using System.Collections.Generic;
using UnityEngine;

public partial class ZDOMan
{
    public static ZDOMan instance => s_instance;
    static ZDOMan s_instance;
    static long s_sessionID;
    /// <summary>Ids are counted over one Boot, so ZDOs of every world stay distinct.</summary>
    static uint s_nextUid = 1;

    public Dictionary<ZDOID, ZDO> m_objectsByID;
    public readonly List<ZDOID> m_destroySendList = new List<ZDOID>();

    /// <summary>Opens a world's ZDO table (kept by the host across logins) for a new session.</summary>
    public ZDOMan(Dictionary<ZDOID, ZDO> objects, long sessionID)
    {
        m_objectsByID = objects ?? new Dictionary<ZDOID, ZDO>();
        s_sessionID = sessionID;
        s_instance = this;
        ClaimUnowned();
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, s_nextUid++), position) { m_prefab = prefabHash };
        zdo.SetOwnerInternal(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>Only the owner destroys a ZDO; it leaves the table on the next SendDestroyed.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner()) return;
        if (!m_destroySendList.Contains(zdo.m_uid)) m_destroySendList.Add(zdo.m_uid);
    }

    /// <summary>Hands the destroyed ids to every peer; here the one peer removes them and their instances.</summary>
    public void SendDestroyed()
    {
        if (m_destroySendList.Count == 0) return;
        List<ZDOID> ids = new List<ZDOID>(m_destroySendList);
        m_destroySendList.Clear();
        foreach (ZDOID id in ids) HandleDestroyedZDO(id);
    }

    void HandleDestroyedZDO(ZDOID id)
    {
        if (!m_objectsByID.TryGetValue(id, out ZDO zdo)) return;
        m_objectsByID.Remove(id);
        zdo.m_destroyed = true;
        if (ZNetScene.instance != null) ZNetScene.instance.OnZDODestroyed(zdo);
    }

    /// <summary>The one peer takes every ZDO without a connected owner.</summary>
    public void ClaimUnowned()
    {
        foreach (ZDO zdo in m_objectsByID.Values)
            if (zdo.GetOwner() != s_sessionID) zdo.SetOwnerInternal(s_sessionID);
    }

    /// <summary>Run each frame by ZNet.</summary>
    public void Update(float dt)
    {
        ClaimUnowned();
        SendDestroyed();
    }

    /// <summary>Closes the table for this session (the world keeps its ZDOs).</summary>
    public void ShutDown()
    {
        SendDestroyed();
        if (s_instance == this) s_instance = null;
    }

    internal static void ResetStatics()
    {
        s_instance = null;
        s_sessionID = 0L;
        s_nextUid = 1;
    }
}
