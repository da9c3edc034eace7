// Stand-in for EffectArea, a type of the game: a zone (such as a fire's heat) that points can be tested against.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        Burning = 8
    }

    public static List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;

    private void Awake() => s_allAreas.Add(this);

    private void OnDestroy() => s_allAreas.Remove(this);

    // How far the area reaches across from its centre.
    public float GetRadius()
    {
        Collider collider = GetComponent<Collider>();
        return collider != null ? Mathf.Max(collider.bounds.extents.x, collider.bounds.extents.z) : 0f;
    }

    // The first active area of the type whose collider comes within radius of the point.
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if (area == null || !area.isActiveAndEnabled || (area.m_type & type) == 0)
                continue;
            Collider collider = area.GetComponent<Collider>();
            Bounds bounds = collider != null ? collider.bounds : new Bounds(area.transform.position, Vector3.zero);
            if (bounds.SqrDistance(p) <= radius * radius)
                return area;
        }
        return null;
    }
}
