using UnityEngine;

/// <summary>float.Approximately(x): Mathf.Approximately as an extension, used by the DPI and progress code.</summary>
public static class FloatExtensions
{
    public static bool Approximately(this float a, float b)
    {
        return Mathf.Approximately(a, b);
    }
}
