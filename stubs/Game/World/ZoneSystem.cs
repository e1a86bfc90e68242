/* Stand-in for the game's ZoneSystem and GlobalKeys: the world's ground and its global keys. The ground here is one
   flat terrain collider whose top is at height 0 (no generated landscape); GetSolidHeight is where a ray cast down
   meets the solid colliders (ground or built things). Global keys are kept per world by the host. */
using System.Collections.Generic;
using UnityEngine;

public enum GlobalKeys
{
    SoftDeath,
}

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance => s_instance;
    static ZoneSystem s_instance;

    /// <summary>Half the side of the flat ground, in metres.</summary>
    public float m_groundHalfSize = 2000f;
    public GameObject m_ground;
    public HashSet<string> m_globalKeys = new HashSet<string>();

    static int s_solidRayMask;

    void Awake()
    {
        s_instance = this;
        m_ground = new GameObject("Terrain");
        m_ground.layer = LayerMask.NameToLayer("terrain");
        m_ground.transform.SetParent(transform, false);
        var box = m_ground.AddComponent<BoxCollider>();
        box.size = new Vector3(m_groundHalfSize * 2f, 10f, m_groundHalfSize * 2f);
        box.center = new Vector3(0f, -5f, 0f);
        if (GameHost.CurrentWorld != null) m_globalKeys = GameHost.GetWorldSave(GameHost.CurrentWorld).m_globalKeys;
    }

    void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    /// <summary>The height of the highest solid surface under (or at most 1000 m over) the point; 0 with nothing there.</summary>
    public float GetSolidHeight(Vector3 p)
    {
        if (s_solidRayMask == 0) s_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        Vector3 from = new Vector3(p.x, p.y + 1000f, p.z);
        return Physics.Raycast(from, Vector3.down, out RaycastHit hit, 2000f, s_solidRayMask) ? hit.point.y : 0f;
    }

    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        if (s_solidRayMask == 0) s_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        Vector3 from = new Vector3(p.x, p.y + heightMargin, p.z);
        bool found = Physics.Raycast(from, Vector3.down, out RaycastHit hit, heightMargin * 2f, s_solidRayMask);
        height = found ? hit.point.y : 0f;
        return found;
    }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key.ToString().ToLowerInvariant());
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key.ToString().ToLowerInvariant());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void RemoveGlobalKey(GlobalKeys key) => m_globalKeys.Remove(key.ToString().ToLowerInvariant());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());

    internal static void ResetStatics() => s_instance = null;
}
