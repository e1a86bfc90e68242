/* Stand-in for the game's MaterialMan: per-object material property overrides. SetValue records a property value for
 * an object (and, when asked to update, writes it to the materials of the object's renderers); ResetValue drops the
 * override and puts back the value the materials had before it. */
using System.Collections.Generic;
using UnityEngine;

public partial class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;

    /// <summary>The overrides by object, then by shader property id.</summary>
    public Dictionary<GameObject, Dictionary<int, object>> m_values = new Dictionary<GameObject, Dictionary<int, object>>();
    /// <summary>Each overridden property's value before the first override, by object and property id.</summary>
    public Dictionary<GameObject, Dictionary<int, object>> m_originals = new Dictionary<GameObject, Dictionary<int, object>>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void SetValue<T>(GameObject go, int nameID, T value, bool update = true)
    {
        if (go == null) return;
        if (!m_values.TryGetValue(go, out var values)) m_values[go] = values = new Dictionary<int, object>();
        if (!m_originals.TryGetValue(go, out var originals)) m_originals[go] = originals = new Dictionary<int, object>();
        if (!originals.ContainsKey(nameID)) originals[nameID] = Read(go, nameID, typeof(T));
        values[nameID] = value;
        if (update) Write(go, nameID, value);
    }

    public void ResetValue(GameObject go, int nameID)
    {
        if (go == null || !m_values.TryGetValue(go, out var values) || !values.Remove(nameID)) return;
        if (values.Count == 0) m_values.Remove(go);
        if (m_originals.TryGetValue(go, out var originals) && originals.TryGetValue(nameID, out var original))
        {
            originals.Remove(nameID);
            if (originals.Count == 0) m_originals.Remove(go);
            if (original != null) Write(go, nameID, original);
        }
    }

    private static object Read(GameObject go, int nameID, System.Type type)
    {
        foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
            foreach (var material in renderer.materials)
            {
                if (material == null || !material.HasProperty(nameID)) continue;
                if (type == typeof(Color)) return material.GetColor(nameID);
                if (type == typeof(float)) return material.GetFloat(nameID);
            }
        return null;
    }

    private static void Write(GameObject go, int nameID, object value)
    {
        foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
            foreach (var material in renderer.materials)
            {
                if (material == null) continue;
                if (value is Color color) material.SetColor(nameID, color);
                else if (value is float number) material.SetFloat(nameID, number);
            }
    }
}
