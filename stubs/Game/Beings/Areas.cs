/* Stand-ins for the game's EffectArea (an area around something, e.g. a workbench's player base or a fire's heat,
   here a sphere of m_radius around the object) and Cover (whether a point is under a roof: a ray straight up meets a
   collider of the built or solid layers within 30 m). */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64,
        PrivateProperty = 128,
    }

    public static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;
    public float m_radius = 10f;

    public void Awake() { if (!s_allAreas.Contains(this)) s_allAreas.Add(this); }
    public void OnDestroy() => s_allAreas.Remove(this);

    /// <summary>The first live area of any of the given types whose sphere reaches within radius of the point.</summary>
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
            if (area != null && area.isActiveAndEnabled && (area.m_type & type) != 0
                && Vector3.Distance(area.transform.position, p) <= area.m_radius + radius)
                return area;
        return null;
    }

    public Type GetAreaType() => m_type;
}

public static class Cover
{
    private static int s_mask;

    /// <summary>A ray straight up from the point meets a roof (a collider on the default, static or piece layers) within 30 m.</summary>
    public static bool IsUnderRoof(Vector3 startPos)
    {
        if (s_mask == 0) s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        return Physics.Raycast(startPos, Vector3.up, 30f, s_mask);
    }
}
