using UnityEngine;
using Vector2 = UnityEngine.Vector2;

public partial class MapGrid
{
    /// <summary>
    /// Point where segment a1–a2 crosses segment b1–b2 (ends included); false for parallel or
    /// non-touching segments. Used to clip grid lines to the map area's borders.
    /// </summary>
    private static bool Intersection(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2, out Vector2 intersection)
    {
        intersection = Vector2.zero;
        Vector2 r = a2 - a1;
        Vector2 s = b2 - b1;
        float denom = r.x * s.y - r.y * s.x;
        if (Mathf.Abs(denom) < 1e-6f)
            return false;
        Vector2 d = b1 - a1;
        float t = (d.x * s.y - d.y * s.x) / denom;
        float u = (d.x * r.y - d.y * r.x) / denom;
        if (t < 0f || t > 1f || u < 0f || u > 1f)
            return false;
        intersection = a1 + r * t;
        return true;
    }
}
