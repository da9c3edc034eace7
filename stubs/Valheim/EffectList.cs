// Stand-in for EffectList, a type of the game: effect prefabs (sounds, particles) made together at a point.
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public partial class EffectList
{
    [System.Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f,
        int variant = -1, ZDOID arg5 = default)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            // The variant and last argument are ignored here; the game skips effects whose variant
            // differs.
            if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
            GameObject go = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (baseParent != null) go.transform.SetParent(baseParent, true);
            go.transform.localScale = Vector3.one * scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}
