/* Stand-in for the game's ZNetScene: the prefabs by name hash, and the live object (ZNetView) of each ZDO. Every
   frame it spawns an object for each ZDO of the world that has none (all of the world counts as near) and removes
   objects whose ZDO was destroyed. Destroy takes an object and its ZDO out of the world. */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance => s_instance;
    static ZNetScene s_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    readonly HashSet<int> m_missingReported = new HashSet<int>();

    /// <summary>Takes the game's prefabs (the host's) and names each by its hash.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        s_instance = this;
        foreach (GameObject prefab in GameHost.AllPrefabs)
        {
            if (prefab == null) continue;
            if (prefab.GetComponent<ZNetView>() != null) m_prefabs.Add(prefab);
            else m_nonNetViewPrefabs.Add(prefab);
        }
        foreach (GameObject prefab in m_prefabs.Concat(m_nonNetViewPrefabs))
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    void Update()
    {
        CreateObjects();
        RemoveObjects();
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    /// <summary>Takes the object out of the world: its ZDO is destroyed (by its owner) and the object goes.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner() && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView current) && (current == view || current == null)) m_instances.Remove(zdo);
    }

    internal void OnZDODestroyed(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView view))
        {
            m_instances.Remove(zdo);
            if (view != null) { view.ResetZDO(); Object.Destroy(view.gameObject); }
        }
    }

    /// <summary>Spawns the object of every ZDO that has none, from its prefab.</summary>
    public void CreateObjects()
    {
        if (ZDOMan.instance == null) return;
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.ToList())
        {
            if (!zdo.IsValid() || FindInstance(zdo) != null) continue;
            CreateObject(zdo);
        }
    }

    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            if (m_missingReported.Add(zdo.GetPrefab())) Debug.LogWarning("ZNetScene: no prefab with hash " + zdo.GetPrefab() + " for " + zdo);
            return null;
        }
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        try
        {
            return Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.m_useInitZDO = false;
            ZNetView.m_initZDO = null;
        }
    }

    /// <summary>Objects whose ZDO is gone are destroyed.</summary>
    void RemoveObjects()
    {
        foreach (var pair in m_instances.ToList())
        {
            if (pair.Value == null) { m_instances.Remove(pair.Key); continue; }
            if (!pair.Key.IsValid()) { m_instances.Remove(pair.Key); pair.Value.ResetZDO(); Object.Destroy(pair.Value.gameObject); }
        }
    }

    /// <summary>On leaving the world: every networked object goes, their ZDOs stay in the world.</summary>
    public void Shutdown()
    {
        foreach (ZNetView view in m_instances.Values.ToList())
        {
            if (view == null) continue;
            view.ResetZDO();
            Object.Destroy(view.gameObject);
        }
        m_instances.Clear();
    }

    internal static void ResetStatics() => s_instance = null;
}
