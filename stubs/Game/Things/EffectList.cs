/* Stand-in for the game's EffectList: the effect prefabs (sound, particles) made where something happens. */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public partial class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Makes a copy of each enabled effect prefab at the place given (attached to baseParent when the
    /// effect says so, scaled when it says so) and returns them.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
            GameObject copy = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent != null) copy.transform.SetParent(baseParent, true);
            if (effect.m_scale) copy.transform.localScale = effect.m_prefab.transform.localScale * scale;
            made.Add(copy);
        }
        return made.ToArray();
    }
}
