// Stand-in for Utils, a type of the game: small static helpers.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Static helpers: distance ignoring height, a name cut before "(Clone)" and trimmed, a named
/// descendant found depth- or breadth-first (never the parent itself), and the game camera's
/// Camera.
/// </summary>
public static class Utils
{
    public enum IterativeSearchType
    {
        DepthFirst,
        BreadthFirst
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    // An instance's name without the "(Clone)" Unity adds to copies.
    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        if (searchType == IterativeSearchType.BreadthFirst)
        {
            Queue<Transform> queue = new Queue<Transform>();
            queue.Enqueue(aParent);
            while (queue.Count > 0)
            {
                Transform current = queue.Dequeue();
                if (current != aParent && current.name == aName)
                    return current;
                foreach (Transform child in current)
                    queue.Enqueue(child);
            }
            return null;
        }
        foreach (Transform child in aParent)
        {
            if (child.name == aName)
                return child;
            Transform found = FindChild(child, aName, searchType);
            if (found != null)
                return found;
        }
        return null;
    }

    public static Camera GetMainCamera() => GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;
}
