/* Stand-in for the game's Utils: prefab names from instance names, flat distance, the main camera and
   world-to-screen points. */
using UnityEngine;

public static partial class Utils
{
    /// <summary>The prefab name of an object's name: what comes before the first '(' or space ("Boar(Clone)" → "Boar").</summary>
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Substring(0, cut) : name;
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    /// <summary>Distance between two points on the ground plane (y ignored).</summary>
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x, z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    public static Camera GetMainCamera() => Camera.main;

    /// <summary>The screen point of a world point; the stand-in's UI scale is 1.</summary>
    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 position) => camera.WorldToScreenPoint(position);
}
