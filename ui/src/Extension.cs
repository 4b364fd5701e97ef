/*
 * Converts ralveto and vim math types into UnityEngine vectors, colours, matrices and quaternions,
 * and adds small Vector3, Mesh, Material and WWW helpers. Overloads taking a ref result fill the
 * caller's struct and return a copy of it. The array overloads allocate one element per input and
 * fill each one through those ref overloads. Both matrix-to-quaternion routines use the same
 * trace-based branching. A regex built once in the static constructor lets getMaterialType read
 * back the enum tag that setMaterialType writes into a material's name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

public static class Extension
{
    /// <summary>
    /// Solves first for whichever of w, x, y, z is largest, so the divisor 0.5 / k stays well away
    /// from zero. With a non-negative trace it uses w: the identity gives trace 3, k = 2 and w = 1,
    /// then k = 0.25 and x = y = z = 0.
    /// </summary>
    public static Quaternion ToQuaternion(this Matrix4x4 m)
    {
        float x, y, z, w;
        float diagonal = m.m00 + m.m11 + m.m22;
        if (diagonal >= 0f)
        {
            float k = Mathf.Sqrt(diagonal + 1f);
            w = k * 0.5f;
            k = 0.5f / k;
            x = (m.m21 - m.m12) * k;
            y = (m.m02 - m.m20) * k;
            z = (m.m10 - m.m01) * k;
        }
        else
        {
            // Otherwise the largest diagonal entry chooses x, y or z. A half turn about X has
            // diagonal (1, -1, -1): trace -1, max is m00, k = sqrt(1 + 2 + 1) = 2 and x = 1, and
            // y, z and w come out 0.
            float max = max3(m.m00, m.m11, m.m22);
            if (max == m.m00)
            {
                float k = Mathf.Sqrt(m.m00 - (m.m11 + m.m22) + 1f);
                x = k * 0.5f;
                k = 0.5f / k;
                y = (m.m01 + m.m10) * k;
                z = (m.m20 + m.m02) * k;
                w = (m.m21 - m.m12) * k;
            }
            else if (max == m.m11)
            {
                float k = Mathf.Sqrt(m.m11 - (m.m22 + m.m00) + 1f);
                y = k * 0.5f;
                k = 0.5f / k;
                z = (m.m12 + m.m21) * k;
                x = (m.m01 + m.m10) * k;
                w = (m.m02 - m.m20) * k;
            }
            else
            {
                float k = Mathf.Sqrt(m.m22 - (m.m00 + m.m11) + 1f);
                z = k * 0.5f;
                k = 0.5f / k;
                x = (m.m20 + m.m02) * k;
                y = (m.m12 + m.m21) * k;
                w = (m.m10 - m.m01) * k;
            }
        }

        return new Quaternion(x/*left to right*/, y/*down-up*/, z/*far-near*/, w);
    }
    
    public static float max3(float a, float b, float c)
    {
        // On ties it returns an equal value, so the == tests in ToQuaternion still match a
        // diagonal entry, trying m00 first.
        return a > b ? a > c ? a : c : b > c ? b : c;
    }

    public static UnityEngine.Vector2 toUnity(this ralveto.Vector2 v)
    {
        return new UnityEngine.Vector2(v.x, v.y);
    }

    /// <summary>
    /// Writes into r and returns a copy; the array overloads use this to fill their elements in
    /// place.
    /// </summary>
    public static UnityEngine.Vector2 toUnity(this ralveto.Vector2 v, ref UnityEngine.Vector2 r)
    {
        r.Set(v.x, v.y);
        return r;
    }

    public static UnityEngine.Vector3 toUnity(this ralveto.Vector3 v)
    {
        return new UnityEngine.Vector3(v.x, v.y, v.z);
    }

    public static UnityEngine.Vector3 toUnity(this ralveto.Vector3 v, ref UnityEngine.Vector3 r)
    {
        r.Set(v.x, v.y, v.z);
        return r;
    }

    /// <summary>
    /// Reads the vector as RGB and always sets alpha to 1.
    /// </summary>
    public static UnityEngine.Color toUnity(this ralveto.Vector3 v, ref UnityEngine.Color r)
    {
        r.a = 1.0f;
        r.r = v.x;
        r.g = v.y;
        r.b = v.z;
        return r;
    }

    public static UnityEngine.Vector4 toUnity(this ralveto.Vector4 v)
    {
        return new UnityEngine.Vector4(v.x, v.y, v.z, v.w);
    }

    public static UnityEngine.Vector4 toUnity(this ralveto.Vector4 v, ref UnityEngine.Vector4 r)
    {
        r.Set(v.x, v.y, v.z, v.w);
        return r;
    }

    public static UnityEngine.Color toUnity(this ralveto.Color c)
    {
        return new UnityEngine.Color(c.r, c.g, c.b, c.a);
    }

    public static UnityEngine.Color toUnity(this ralveto.Color v, ref UnityEngine.Color r)
    {
        r.a = v.a;
        r.r = v.r;
        r.g = v.g;
        r.b = v.b;
        return r;
    }

    /// <summary>
    /// Each _ij goes to row i-1, column j-1. The fourth row and column are those of the identity,
    /// so the result has no translation.
    /// </summary>
    public static UnityEngine.Matrix4x4 toUnity(this ralveto.Matrix3x3 m)
    {
        UnityEngine.Matrix4x4 matrix4X4 = new UnityEngine.Matrix4x4();
        matrix4X4.m00 = m._11;
        matrix4X4.m10 = m._21;
        matrix4X4.m20 = m._31;
        matrix4X4.m30 = 0.0f;
        matrix4X4.m01 = m._12;
        matrix4X4.m11 = m._22;
        matrix4X4.m21 = m._32;
        matrix4X4.m31 = 0.0f;
        matrix4X4.m02 = m._13;
        matrix4X4.m12 = m._23;
        matrix4X4.m22 = m._33;
        matrix4X4.m32 = 0.0f;
        matrix4X4.m03 = 0.0f;
        matrix4X4.m13 = 0.0f;
        matrix4X4.m23 = 0.0f;
        matrix4X4.m33 = 1f;
        return matrix4X4;
    }

    /// <summary>
    /// The result has the input's length. An empty array gives an empty one, and a null array
    /// throws on Length.
    /// </summary>
    public static UnityEngine.Vector2[] toUnity(this ralveto.Vector2[] vector)
    {
        UnityEngine.Vector2[] ret = new UnityEngine.Vector2[vector.Length];
        for (int I = 0; I < vector.Length; I++)
            toUnity(vector[I], ref ret[I]);
        return ret;
    }

    public static UnityEngine.Vector3[] toUnity(this ralveto.Vector3[] vector)
    {
        UnityEngine.Vector3[] ret = new UnityEngine.Vector3[vector.Length];
        for (int I = 0; I < vector.Length; I++)
            toUnity(vector[I], ref ret[I]);
        return ret;
    }

    public static UnityEngine.Color[] toUnityColor(this ralveto.Vector3[] vector)
    {
        UnityEngine.Color[] ret = new UnityEngine.Color[vector.Length];
        for (int I = 0; I < vector.Length; I++)
            toUnity(vector[I], ref ret[I]);
        return ret;
    }

    public static UnityEngine.Vector4[] toUnity(this ralveto.Vector4[] vector)
    {
        UnityEngine.Vector4[] ret = new UnityEngine.Vector4[vector.Length];
        for (int I = 0; I < vector.Length; I++)
            toUnity(vector[I], ref ret[I]);
        return ret;
    }

    public static UnityEngine.Color[] toUnity(this ralveto.Color[] vector)
    {
        UnityEngine.Color[] ret = new UnityEngine.Color[vector.Length];
        for (int I = 0; I < vector.Length; I++)
            toUnity(vector[I], ref ret[I]);
        return ret;
    }

    /// <summary>
    /// The plane satisfies dot(normal, x) + dist = 0 for a unit normal. The point -normal * dist
    /// and the normal are both transformed; the normal uses only the linear part and is not
    /// renormalized. dist is then rebuilt from the two. Example: normal (0,1,0), dist -2 and a
    /// translation of (0,3,0) move the point (0,2,0) to (0,5,0), giving dist -5.
    /// </summary>
    public static UnityEngine.Vector3 transformSectionPlane(this UnityEngine.Matrix4x4 t, vim.SPlane plane, out float dist)
    {
        Vector3 normal = plane.normal.toUnity2();
        Vector3 p = -normal*plane.dist;
        p = t.MultiplyPoint(p);
        normal = t.MultiplyVector(normal);
        dist = Vector3.Dot(-p, normal);
        return normal;
    }  
    
    /// <summary>
    /// The double basis vectors become columns 0 to 2 and Orig becomes column 3, all cast to float.
    /// </summary>
    public static UnityEngine.Matrix4x4 toUnity2(this vim.Transform_d t)
    {
        UnityEngine.Matrix4x4 matrix4X4 = new UnityEngine.Matrix4x4();
        matrix4X4.m00 = (float)t.BasisX.x;
        matrix4X4.m10 = (float)t.BasisX.y;
        matrix4X4.m20 = (float)t.BasisX.z;
        matrix4X4.m30 = 0.0f;
        matrix4X4.m01 = (float)t.BasisY.x;
        matrix4X4.m11 = (float)t.BasisY.y;
        matrix4X4.m21 = (float)t.BasisY.z;
        matrix4X4.m31 = 0.0f;
        matrix4X4.m02 = (float)t.BasisZ.x;
        matrix4X4.m12 = (float)t.BasisZ.y;
        matrix4X4.m22 = (float)t.BasisZ.z;
        matrix4X4.m32 = 0.0f;
        matrix4X4.m03 = (float)t.Orig.x;
        matrix4X4.m13 = (float)t.Orig.y;
        matrix4X4.m23 = (float)t.Orig.z;
        matrix4X4.m33 = 1f;
        return matrix4X4;
    }     
    
    public static UnityEngine.Vector2 toUnity2(this vim.Vector2 v)
    {
        return new UnityEngine.Vector2(v.x, v.y);
    }

    public static UnityEngine.Vector3 toUnity2(this vim.Vector3 v)
    {
        return new UnityEngine.Vector3(v.x, v.y, v.z);
    }

    public static UnityEngine.Vector4 toUnity2(this vim.Vector4 v)
    {
        return new UnityEngine.Vector4(v.x, v.y, v.z, v.w);
    }

    public static UnityEngine.Color toUnity2(this vim.Color c)
    {
        return new UnityEngine.Color(c.r, c.g, c.b, c.a);
    }    
    
     /// <summary>
     /// Same algorithm as ToQuaternion, applied to vim's fields.
     /// </summary>
     public static UnityEngine.Quaternion toUnity2(this vim.Matrix3x3 value)
    {
        UnityEngine.Quaternion result;
        result = new UnityEngine.Quaternion();
        float trace = value.m00 + value.m11 + value.m22;

        if (trace >= 0.0f)
        {
            float sqrt = (float)Math.Sqrt(trace + 1.0f);
            result.w = sqrt * 0.5f;

            sqrt = 0.5f / sqrt;
            result.x = (value.m21 - value.m12) * sqrt;
            result.y = (value.m02 - value.m20) * sqrt;
            result.z = (value.m10 - value.m01) * sqrt;
        }
        else
        {
            float max = Math.Max(Math.Max(value.m00, value.m11), value.m22);

            if (max == value.m00)
            {
                float sqrt = (float)Math.Sqrt(value.m00 - (value.m11 + value.m22) + 1.0f);
                result.x = sqrt * 0.5f;

                sqrt = 0.5f / sqrt;
                result.y = (value.m01 + value.m10) * sqrt;
                result.z = (value.m20 + value.m02) * sqrt;
                result.w = (value.m21 - value.m12) * sqrt;
            }
            else if (max == value.m11)
            {
                float sqrt = (float)Math.Sqrt(value.m11 - (value.m22 + value.m00) + 1.0f);
                result.y = sqrt * 0.5f;

                sqrt = 0.5f / sqrt;
                result.z = (value.m12 + value.m21) * sqrt;
                result.x = (value.m01 + value.m10) * sqrt;
                result.w = (value.m02 - value.m20) * sqrt;
            }
            else
            {
                float sqrt = (float)Math.Sqrt(value.m22 - (value.m00 + value.m11) + 1.0f);
                result.z = sqrt * 0.5f;

                sqrt = 0.5f / sqrt;
                result.x = (value.m20 + value.m02) * sqrt;
                result.y = (value.m12 + value.m21) * sqrt;
                result.w = (value.m10 - value.m01) * sqrt;
            }
        }

        return result;
    }

    /// <summary>
    /// Builds R * S, where S is the diagonal scale, so each rotation column is scaled by its
    /// component; scale (2,1,1) doubles column 0 only. It then writes pos into the translation
    /// column, which the product leaves zero. vim's mij fields map to the same slots, unlike the
    /// ralveto overload.
    /// </summary>
    public static UnityEngine.Matrix4x4 toUnity2(this vim.Matrix3x3 m, vim.Vector3 pos, vim.Vector3 scale)
    {
        UnityEngine.Matrix4x4 matrix4X4 = new UnityEngine.Matrix4x4();
        matrix4X4.m00 = m.m00;
        matrix4X4.m01 = m.m01;
        matrix4X4.m02 = m.m02;
        matrix4X4.m03 = 0.0f;
        matrix4X4.m10 = m.m10;
        matrix4X4.m11 = m.m11;
        matrix4X4.m12 = m.m12;
        matrix4X4.m13 = 0.0f;
        matrix4X4.m20 = m.m20;
        matrix4X4.m21 = m.m21;
        matrix4X4.m22 = m.m22;
        matrix4X4.m23 = 0.0f;
        matrix4X4.m30 = 0.0f;
        matrix4X4.m31 = 0.0f;
        matrix4X4.m32 = 0.0f;
        matrix4X4.m33 = 1f;
        UnityEngine.Matrix4x4 r = matrix4X4;
        UnityEngine.Matrix4x4 inMatrix4X4 = new UnityEngine.Matrix4x4();
        inMatrix4X4.m00 = scale.x;
        inMatrix4X4.m01 = 0.0f;
        inMatrix4X4.m02 = 0.0f;
        inMatrix4X4.m03 = 0.0f;
        inMatrix4X4.m10 = 0.0f;
        inMatrix4X4.m11 = scale.y;
        inMatrix4X4.m12 = 0.0f;
        inMatrix4X4.m13 = 0.0f;
        inMatrix4X4.m20 = 0.0f;
        inMatrix4X4.m21 = 0.0f;
        inMatrix4X4.m22 = scale.z;
        inMatrix4X4.m23 = 0.0f;
        inMatrix4X4.m30 = 0.0f;
        inMatrix4X4.m31 = 0.0f;
        inMatrix4X4.m32 = 0.0f;
        inMatrix4X4.m33 = 1f;
        UnityEngine.Matrix4x4 lhs = inMatrix4X4;
        r *= lhs;
        r.m03 = pos.x;
        r.m13 = pos.y;
        r.m23 = pos.z;
        return r;
    }

    /// <summary>
    /// Component-wise maximum. other is passed by ref but is not changed, and min below mirrors
    /// this.
    /// </summary>
    public static UnityEngine.Vector3 max(this UnityEngine.Vector3 v, ref UnityEngine.Vector3 other)
    {
        UnityEngine.Vector3 r = v;
        if (r.x < other.x)
            r.x = other.x;
        if (r.y < other.y)
            r.y = other.y;
        if (r.z < other.z)
            r.z = other.z;
        return r;
    }

    public static UnityEngine.Vector3 min(this UnityEngine.Vector3 v, ref UnityEngine.Vector3 other)
    {
        UnityEngine.Vector3 r = v;
        if (r.x > other.x)
            r.x = other.x;
        if (r.y > other.y)
            r.y = other.y;
        if (r.z > other.z)
            r.z = other.z;
        return r;
    }

    public static UnityEngine.Vector3 mul(this UnityEngine.Vector3 v, ref UnityEngine.Vector3 other)
    {
        return new UnityEngine.Vector3()
        {
            x = v.x * other.x, 
            y = v.y * other.y, 
            z = v.z * other.z
        };
    }

    /// <summary>
    /// Component-wise division; a zero component in other yields infinity or NaN in that component,
    /// per float rules.
    /// </summary>
    public static UnityEngine.Vector3 div(this UnityEngine.Vector3 v, ref UnityEngine.Vector3 other)
    {
        return new UnityEngine.Vector3()
        {
            x = v.x / other.x,
            y = v.y / other.y,
            z = v.z / other.z
        };
    }

    /// <summary>
    /// Returns 0, 1 or 2 for the largest component, with ties going to the lower index: (2,2,1)
    /// gives 0, (1,3,3) gives 1 and (1,3,2) gives 1.
    /// </summary>
    public static int maxAxis(this UnityEngine.Vector3 v)
    {
        if (v.x < v.y)
        {
            if (v.y < v.z)
                return 2;
            else
                return 1;
        }
        else
        {
            if (v.x < v.z)
                return 2;
            else
                return 0;
        }
    }
    
    /// <summary>
    /// Matches a {MaterialType=Word} tag anywhere in a name and captures Word; it is built once and
    /// shared.
    /// </summary>
    private static System.Text.RegularExpressions.Regex materialTypeExpression;

    static Extension()
    {
        materialTypeExpression = new System.Text.RegularExpressions.Regex(@"{MaterialType=(?<MaterialType>\w+)}", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }
    
    /// <summary>
    /// Works on one submesh but writes the whole tangent array back. Each triangle yields one
    /// tangent for all three of its vertices, so a vertex shared by several triangles keeps the
    /// tangent of the last one processed.
    /// </summary>
    public static void CalculateTangents(this Mesh mesh, int subMeshId)
    {
        if (mesh.subMeshCount <= subMeshId)
        {
            DebugConsole.LogWarning(string.Format("Invalid sub mesh id({0}) for tangent calculation", subMeshId));
            return;
        }
        System.Diagnostics.Stopwatch watcher = new System.Diagnostics.Stopwatch();
        watcher.Start();
        int[] triangles = mesh.GetTriangles(subMeshId);
        // Cloning keeps the tangents of other submeshes; if the mesh has none, the array starts as
        // zero vectors.
        Vector4[] tangents = mesh.tangents != null && mesh.tangents.Length > 0? (Vector4[])mesh.tangents.Clone() : new Vector4[mesh.vertexCount];
        for (long i = 0; i < triangles.Length; i += 3)
        {
            int i1 = triangles[i + 0];
            int i2 = triangles[i + 1];
            int i3 = triangles[i + 2];
            Vector3 v1 = mesh.vertices[i2] - mesh.vertices[i1];
            Vector3 v2 = mesh.vertices[i3] - mesh.vertices[i1];
            Vector2 w1 = mesh.uv[i2] - mesh.uv[i1];
            Vector2 w2 = mesh.uv[i3] - mesh.uv[i1];

            // The shared denominator is the determinant of the UV edge matrix, and du and dv are
            // the surface directions of increasing u and v. Edges (1,0,0) and (0,1,0) with UV
            // deltas (1,0) and (0,1) give determinant 1, du = (1,0,0) and dv = (0,1,0).
            float a11 = w1.x / (w1.x * w2.y - w2.x * w1.y);
            float a12 = w2.x / (w1.x * w2.y - w2.x * w1.y);
            float a21 = w1.y / (w1.x * w2.y - w2.x * w1.y);
            float a22 = w2.y / (w1.x * w2.y - w2.x * w1.y);

            Vector3 du = new Vector3(a22 * v1.x - a21 * v2.x, a22 * v1.y - a21 * v2.y, a22 * v1.z - a21 * v2.z);
            Vector3 dv = new Vector3(a11 * v2.x - a12 * v1.x, a11 * v2.y - a12 * v1.y, a11 * v2.z - a12 * v1.z);

            // Handedness: with normal (0,0,1) in that example, cross(n, du) = (0,1,0) points along
            // dv, so w = 1; mirrored UVs give -1.
            float w = Vector3.Dot(Vector3.Cross(mesh.normals[i1], du), dv) < 0.0f ? -1.0f : 1.0f;

            Vector4 tangent = CalculateTangent(mesh.normals[i1], du, w);
            tangents[i1] = tangent;
            tangents[i2] = tangent;
            tangents[i3] = tangent;
        }
        mesh.tangents = tangents;
        DebugConsole.Log(string.Format("Calculate tangents for {0:0.000000} s, subMesh: {1}, vertex count: {2}", watcher.Elapsed.TotalSeconds, subMeshId, triangles.Length));
    }

    /// <summary>
    /// Removes the part of t that lies along n and normalizes, making the tangent perpendicular to
    /// the normal.
    /// </summary>
    private static Vector4 CalculateTangent(Vector3 n, Vector3 t, float w)
    {
        var tangent = (t - n * Vector3.Dot(n, t)).normalized;
        return new Vector4(tangent.x, tangent.y, tangent.z, w);
    }

    public static void setMaterialType<T>(this Material value, T type) where T : struct
    {
        // Appends the tag, so "Wall" with value Glass becomes "Wall {MaterialType=Glass}"; the
        // doubled braces are literal in string.Format. A second call appends a second tag, and
        // getMaterialType reads the first.
        value.name = string.Format("{1} {{MaterialType={0}}}", type, value.name);
    }

    /// <summary>
    /// No tag gives default(T). The word is parsed case-insensitively; an unknown word, or a T that
    /// is not an enum, makes Enum.Parse throw, which is logged and also gives default(T).
    /// </summary>
    public static T getMaterialType<T>(this Material value) where T : struct
    {
        var match = materialTypeExpression.Match(value.name);
        var materialType = match.Groups["MaterialType"];
        if (!materialType.Success)
            return default(T);
        
        try
        {
            return (T) Enum.Parse(typeof (T), materialType.Value, true);
        }
        catch
        {
            DebugConsole.Log("material type parsing error for : {0}", materialType.Value);
            return default(T);
        }
    }

    /// <summary>
    /// As an iterator, nothing runs, the stopwatch included, until enumeration starts, and each
    /// step then yields progress until the request is done. The caller must enumerate to the end
    /// before the error, or the url, size and elapsed time, is logged.
    /// </summary>
    public static IEnumerable<float> Download(this WWW stream)
    {
        var watcher = new Stopwatch();
        watcher.Start();
        while (!stream.isDone)
        {
            yield return stream.progress;
        }
        if (!string.IsNullOrEmpty(stream.error))
        {
            aux.Trace.Error(string.Format("{0}", stream.error));
        }
        else
        {
            DebugConsole.Log(string.Format("File {0} loaded (size: {1}) for {2} s", stream.url, stream.size, watcher.Elapsed.TotalSeconds));
        }
        
    }

}
