// Stand-in for Cover, a type of the game: how enclosed a point is, from rays cast around it (the physics
// stand-in decides what they hit).
using UnityEngine;

public static class Cover
{
    private const float RayLength = 30f;
    private static Vector3[] s_rays;

    private static Vector3[] Rays()
    {
        if (s_rays != null)
            return s_rays;
        // Evenly spread directions over the sphere.
        const int Count = 64;
        s_rays = new Vector3[Count];
        float golden = Mathf.PI * (3f - Mathf.Sqrt(5f));
        for (int i = 0; i < Count; i++)
        {
            float y = 1f - (i + 0.5f) * 2f / Count;
            float r = Mathf.Sqrt(1f - y * y);
            float angle = golden * i;
            s_rays[i] = new Vector3(Mathf.Cos(angle) * r, y, Mathf.Sin(angle) * r);
        }
        return s_rays;
    }

    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float offsetY = 0.5f)
    {
        Vector3 start = startPos + Vector3.up * offsetY;
        int hits = 0;
        foreach (Vector3 ray in Rays())
        {
            if (Physics.Raycast(start, ray, RayLength))
                hits++;
        }
        coverPercentage = (float)hits / Rays().Length;
        underRoof = Physics.Raycast(start, Vector3.up, RayLength);
    }
}
