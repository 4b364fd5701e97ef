using UnityEngine;
using System;
using System.Collections.Generic;
using System.Diagnostics;

using vim;
using Vector3 = UnityEngine.Vector3;

public sealed partial class SceneBuilder2
{
    void checkTimer()
    {
        var t0 = new System.Diagnostics.Stopwatch();
        t0.Start();

        for (int i = 0; i < 100; i++)
        {
            long s = t0.ElapsedMilliseconds;
            if( s < 0 )
            {
                DebugConsole.Log("SceneBuilder: BAD BIOS {0}", s);
            }
            System.Threading.Thread.Sleep(1);
        }

        {
            int tick0 = System.Environment.TickCount;
            while (true)
            {
                int tick = System.Environment.TickCount;
                if (tick != tick0)
                {
                    DebugConsole.Log("SceneBuilder: Environment.TickCount Min Interval: {0}[sec]", (tick - tick0) * 0.001f);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Rotates the image by 180 degrees, turning both rows and columns. It returns the pixel array
    /// and does not change the texture.
    /// </summary>
    static public Color32[] FlipPixels(Texture2D source)
    {
        Color32[] pixels = source.GetPixels32();
        for (var x = 0; x < source.width; ++x)
        {
            // Only the lower half of the rows is visited, so each pair of pixels is swapped once.
            // With an odd height the middle row is skipped, so it is not mirrored left to right.
            for (var y = 0; y < source.height / 2; ++y)
            {
                var fromPos = y * source.width + x;
                var toPos = (source.height - y - 1) * source.width + (source.width - x - 1);

                var tmp = pixels[toPos];
                pixels[toPos] = pixels[fromPos];
                pixels[fromPos] = tmp;
            }
        }
        return pixels;
    }
    /// <summary>
    /// This changes the source texture in place and returns that same object. The texture must be
    /// readable for GetPixels32 and SetPixels32 to work.
    /// </summary>
    static public Texture2D FlipTexture(Texture2D source)
    {
        Color32[] pixels = FlipPixels(source);
        source.SetPixels32(pixels);
        source.Apply();
        return source;
    }

    /// <summary>
    /// Rounds up to a power of two: 5 gives 8, and 8 stays 8. 0 gives 0 because the decrement wraps
    /// around, and inputs above 2^31 wrap around to 0.
    /// </summary>
    static uint NextPOT(uint x)
    {
        // The decrement keeps a value that is already a power of two from being doubled. The
        // shifts then copy the top bit into all the lower bits.
        x--;
        x |= x >> 1;
        x |= x >> 2;
        x |= x >> 4;
        x |= x >> 8;
        x |= x >> 16;
        return x + 1;
    }

    Matrix4x4 Matrix4x4FromQuat(Quaternion q)
    {
        // http://www.j3d.org/matrix_faq/matrfaq_latest.html#Q54
        float norm = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
        // Dividing by the squared norm lets a quaternion that is not unit length still give a pure
        // rotation. A zero quaternion gives the identity matrix.
        float s = norm > 0f ? 2f / norm : 0f;

        float x2, y2, z2;
        x2 = q.x * s;
        y2 = q.y * s;
        z2 = q.z * s;

        float xx2 = q.x * x2;
        float xy2 = q.x * y2;
        float xz2 = q.x * z2;

        float yy2 = q.y * y2;
        float yz2 = q.y * z2;
        float zz2 = q.z * z2;

        float wx2 = q.w * x2;
        float wy2 = q.w * y2;
        float wz2 = q.w * z2;

        return new Matrix4x4
        {
            m00 = 1.0f - (yy2 + zz2),
            m01 = xy2 - wz2,
            m02 = xz2 + wy2,
            m03 = 0.0f,

            m10 = xy2 + wz2,
            m11 = 1.0f - (xx2 + zz2),
            m12 = yz2 - wx2,
            m13 = 0.0f,

            m20 = xz2 - wy2,
            m21 = yz2 + wx2,
            m22 = 1.0f - (xx2 + yy2),
            m23 = 0.0f,

            m30 = 0.0f,
            m31 = 0.0f,
            m32 = 0.0f,
            m33 = 1.0f
        };

    }

    /// <summary>
    /// Negates the rotation terms that couple X with Y and Z. This gives the rotation as seen with
    /// the X axis mirrored, as when switching between right-handed and left-handed systems.
    /// </summary>
    Matrix4x4 Matrix4x4ChangeSign(Matrix4x4 m)
    {
       m.m00 = m.m00 * +1;
       m.m01 = m.m01 * -1;
       m.m02 = m.m02 * -1;

       m.m10 = m.m10 * -1;
       m.m11 = m.m11 * +1;
       m.m12 = m.m12 * +1;

       m.m20 = m.m20 * -1;
       m.m21 = m.m21 * +1;
       m.m22 = m.m22 * +1;

       return m;
    }

#if OLD_RAYCAST // older repeat of SceneBuilder2.RayCast (SceneBuilder2.QuantizedBvh.cs); kept out of the build
    struct RayCast
    {
        public int originalTriIndex;
        public float dist;
        public byte bf;

        public raycast.MeshIntersectionStruct ms;

        public GameObject gameObject;
        public vim.ObjectDef objDef;

        public bool check4transparency;
    }
#endif

    // https://stackoverflow.com/questions/42740765/intersection-between-line-and-triangle-in-3d
    static bool intersectRayTriangle(ref Ray ray, ref Vector3 v0, ref Vector3 v1, ref Vector3 v2, ref float t, ref bool backface)
    {
        /* Find vectors for two edges sharing V1 */
        Vector3 e1 = v1 - v0;
        Vector3 e2 = v2 - v0;

        /* Begin calculating determinant - also used to calculate u parameter */
        Vector3 P = Vector3.Cross(ray.direction, e2);

        /* if determinant is near zero, ray lies in plane of triangle */
        float det = Vector3.Dot(e1, P);

        // When det is near zero the ray is parallel to the triangle's plane. Skipping it also
        // avoids dividing by zero below.
        if (det > -Mathf.Epsilon && det < Mathf.Epsilon)
        {
            return false;
        }

        float inv_det = 1.0f / det;

        /* calculate distance from V1 to ray origin */
        Vector3 T = ray.origin - v0;

        /* Calculate u parameter and test bound */
        float u = Vector3.Dot(T, P) * inv_det;

        /*The intersection lies outside of the triangle*/
        if (u < 0.0f || u > 1.0f){
            return false;
        }

        /*Prepare to test v parameter*/
        Vector3 Q = Vector3.Cross(T, e1);

        /*Calculate V parameter and test bound*/
        float v = Vector3.Dot(ray.direction, Q) * inv_det;

        /*The intersection lies outside of the triangle*/
        if (v < 0.0f || u + v  > 1.0f){
            return false;
        }

        t = Vector3.Dot(e2, Q) * inv_det;
        // backface is true for any negative det, meaning the ray hits the side whose winding
        // appears clockwise.
        backface = det < Mathf.Epsilon;
        // A hit at or behind the origin returns false, but t has already been written.
        return t > 0;
    }


    // // http://geomalgorithms.com/a06-_intersect-2.html
    static bool IntersectRayTriangle(Ray ray, Vector3 p0, Vector3 p1, Vector3 p2, ref float dist)
    {
        Vector3 u = p1 - p0;
        Vector3 v = p2 - p0;
        Vector3 normal = Vector3.Cross(u, v);
        // A zero cross product means the vertices are collinear or coincide, so there is no plane
        // to test.
        if (normal.sqrMagnitude <= Mathf.Epsilon)
            return false;             // triangle is degenerate

        normal.Normalize();

        Vector3 w0 = ray.origin - p0;
        float a = -Vector3.Dot(normal, w0);
        float b = Vector3.Dot(normal, ray.direction);

        if (Mathf.Abs(b) <= Mathf.Epsilon)
        {     // ray is  parallel to triangle plane
            if (a == 0)                 // ray lies in triangle plane
                return false;
            else return false;          // ray disjoint from plane
        }

        // get intersect point of ray with triangle plane
        float r = a / b;
        // r is measured in units of ray.direction, so dist is only a true distance when the
        // direction is normalized.
        if (r < 0.0)                    // ray goes away from triangle
            return false;                  // => no intersect
                                           // for a segment, also test if (r > 1.0) => no intersect

        Vector3 I = ray.origin + r * ray.direction;            // intersect point of ray and plane

                                                               // is I inside T?
        float uu = Vector3.Dot(u, u);
        float uv = Vector3.Dot(u, v);
        float vv = Vector3.Dot(v, v);
        Vector3 w = I - p0;
        float wu = Vector3.Dot(w, u);
        float wv = Vector3.Dot(w, v);
        // D is negative for any non-degenerate triangle, and the formulas for s and t below depend
        // on that sign.
        float D = uv * uv - uu * vv;

        // get and test parametric coords
        float s = (uv * wv - vv * wu) / D;
        if (s < 0.0 || s > 1.0)        // I is outside T
            return false;

        float t = (uv * wu - uu * wv) / D;
        if (t < 0.0 || (s + t) > 1.0)  // I is outside T
            return false;

        dist = r;
        return true;                      // I is in T
    }

    /// <summary>
    /// Solves |o + t*d - c|^2 = r^2 for t. The direction need not be normalized, because sx carries
    /// its squared length.
    /// </summary>
    static bool intersectRaySphere(Ray ray, Vector3 center, float radius, ref float t)
    {
		float sx = Vector3.Dot(ray.direction, ray.direction);
		Vector3 l = ray.origin - center;
		float sy = 2f * Vector3.Dot (ray.direction, l);
		float sz = Vector3.Dot(l, l) - radius*radius;
		
		float sd = sy*sy - 4f * sx * sz;
		if (sd < 0f){	return false;	}
		
		float sr = Mathf.Sqrt(sd);
		
		float q;
		// Choosing q with the same sign as -sy avoids cancellation; the second root then comes
		// from c/q. A ray whose origin is on the sphere surface and that points toward the centre
		// makes q zero, and t1 becomes infinity or NaN.
		if (sy < 0){
			q = (-sy - sr) * 0.5f;
		}	else {
			q = (-sy + sr) * 0.5f;
		}
			
		float t0 = q / sx;
		float t1 = sz / q;
		
		if (t0 > t1){
			float temp = t0;
			t0 = t1;
			t1 = temp;
		}
			
		if (t1 < 0){
			return false;
		}

		// Inside
		if (t0 < 0){
			t = 0f;
			return true;
		}
		
		t = t0;
		return true;
    }


	public static Vector3 nearestPointInLineSegment(ref Vector3 point, ref Vector3 line0, ref Vector3 line1){
		Vector3 res;
		res = new Vector3();

		Vector3 u = line1 - line0;

		if( u.x == 0 && u.y == 0 && u.z == 0)
		{
			res = line0;
		}	else
		{
			// The parameter t is clamped to [0,1], so points beyond the ends snap to the
			// endpoints.
			float t = Vector3.Dot(point - line0, u) / Vector3.Dot(u, u);
			if( t < 0 ){
				t = 0; 
			}	else if(t > 1 ){
				t = 1;
			}
			res = line0 + u * t;
		}
	    
		return res;
	}

	public static Vector3 nearestPointInLine(ref Vector3 point, ref Vector3 line0, ref Vector3 line1){
		Vector3 res;
		res = new Vector3();

		Vector3 u = line1 - line0;
		if( u.x == 0 && u.y == 0 && u.z == 0)
		{
			res = line0;
		}	else
		{
			// The parameter is not clamped, so this projects onto the infinite line.
			float t = Vector3.Dot(point - line0, u) / Vector3.Dot(u, u);
			res = line0 + u * t;
		}
	    
		return res;
	}

	public static Vector3 nearestPointInTriangle(ref Vector3 point, ref Vector3 triangle0, ref Vector3 triangle1, ref Vector3 triangle2){
		Vector3 res;
		res = new Vector3();
	    // найти расстояние до треугольника в целом
	    // если не внутри, то рассмотреть расстояние до сторон. для этого придется найти точки пересения
	    // и проверить лежат ли они внутри сторон. если нет - то взять до концов сторон
	    // потом среди расстояний найти минимальное (его точку вернуть)
	    Vector3 edge0 = triangle1 - triangle0;
	    Vector3 edge1 = triangle2 - triangle0;

	    // If either edge has zero length, the other vertex pair defines the remaining segment.
	    if(edge0.x == 0 && edge0.y == 0 && edge0.z == 0 || edge1.x == 0 && edge1.y == 0 && edge1.z == 0)
	    {
			// degenerated triangle. moreover can be a line segment or a point.
			res = nearestPointInLineSegment(ref point, ref triangle1, ref triangle2);
	    }	else if( edge0 == edge1 )
	    {
			// degenerated triangle. Just line segment
			res = nearestPointInLineSegment(ref point, ref triangle0, ref triangle1);
	    }	else
	    {
			// Each e is the foot of the altitude from one vertex. A negative f means the point
			// lies beyond the opposite edge, so the nearest point is on that edge.
			Vector3 e0 = nearestPointInLine(ref triangle0, ref triangle1, ref triangle2);
			Vector3 e1 = nearestPointInLine(ref triangle1, ref triangle0, ref triangle2);
			Vector3 e2 = nearestPointInLine(ref triangle2, ref triangle0, ref triangle1);

			float f0 = Vector3.Dot(triangle0 - e0, point - e0);
			float f1 = Vector3.Dot(triangle1 - e1, point - e1);
			float f2 = Vector3.Dot(triangle2 - e2, point - e2);

			bool minDistance = true;
			float minDistanceValue = 0;

			if (f0 < 0)
			{
				Vector3 l0 = nearestPointInLineSegment(ref point, ref triangle1, ref triangle2);
				float pointToLine0_sqrDistance = (point - l0).sqrMagnitude;
				if (minDistance || minDistanceValue > pointToLine0_sqrDistance)
				{
					minDistance = false;
					minDistanceValue = pointToLine0_sqrDistance;
					res = l0;
				}
			}
		    
			if (f1 < 0)
			{
				Vector3 l1 = nearestPointInLineSegment(ref point, ref triangle0, ref triangle2);
				float pointToLine1_sqrDistance = (point - l1).sqrMagnitude;
				if (minDistance || minDistanceValue > pointToLine1_sqrDistance)
				{
					minDistance = false;
					minDistanceValue = pointToLine1_sqrDistance;
					res = l1;
				}
			}
		    
			if (f2 < 0)
			{
				Vector3 l2 = nearestPointInLineSegment(ref point, ref triangle0, ref triangle1);
				float pointToLine2_sqrDistance = (point - l2).sqrMagnitude;
				if (minDistance || minDistanceValue > pointToLine2_sqrDistance)
				{
					minDistance = false;
					minDistanceValue = pointToLine2_sqrDistance;
					res = l2;
				}
			}
		    
			// If no test was negative, the point lies over the triangle's interior and is
			// projected straight onto its plane.
			if (minDistance)
			{
				Vector3 normal = Vector3.Cross(edge0, edge1);
				Vector3 dir = point - triangle0;
				float temp = Vector3.Dot(normal, dir) / Vector3.Dot(normal, normal);
				res = point - normal * temp;
			}
	    }

	    return res;
	}

    // http://www.magic-software.com/Documentation/DistLine3Segment3.pdf
    static float DistSquaredLine3Segment3(ref Segment3 mLine, ref Segment3 mSegment, 
        out Vector3 mClosestPoint0, out Vector3 mClosestPoint1, 
        out float mLineParameter,   out float mSegmentParameter)
    {
        Vector3 diff = mLine.Center - mSegment.Center;
        float a01 = -Vector3.Dot(mLine.Direction, mSegment.Direction);
        float b0 = Vector3.Dot(diff, mLine.Direction);
        float c = Vector3.Dot(diff, diff);
        // Assumes both directions are unit length, so 1 - a01^2 is sin^2 of the angle between
        // them.
        float det = Mathf.Abs(1.0f - a01 * a01);
        float b1, s0, s1, sqrDist, extDet;

        if (det >= ZERO_TOLERANCE)
        {
            // The line and segment are not parallel.
            b1 = -Vector3.Dot(diff, mSegment.Direction);
            s1 = a01 * b0 - b1;
            extDet = mSegment.Extent * det;

            if (s1 >= -extDet)
            {
                if (s1 <= extDet)
                {
                    // Two interior points are closest, one on the line and one
                    // on the segment.
                    float invDet = 1.0f / det;
                    s0 = (a01 * b1 - b0) * invDet;
                    s1 *= invDet;
                    sqrDist = s0 * (s0 + a01 * s1 + 2.0f * b0) +
                        s1 * (a01 * s0 + s1 + 2.0f * b1) + c;
                }
                else
                {
                    // The endpoint e1 of the segment and an interior point of
                    // the line are closest.
                    s1 = mSegment.Extent;
                    s0 = -(a01 * s1 + b0);
                    sqrDist = -s0 * s0 + s1 * (s1 + 2.0f * b1) + c;
                }
            }
            else
            {
                // The end point e0 of the segment and an interior point of the
                // line are closest.
                s1 = -mSegment.Extent;
                s0 = -(a01 * s1 + b0);
                sqrDist = -s0 * s0 + s1 * (s1 + 2.0f * b1) + c;
            }
        }
        else
        {
            // The line and segment are parallel.  Choose the closest pair so that
            // one point is at segment origin.
            s1 = 0.0f;
            s0 = -b0;
            sqrDist = b0 * s0 + c;
        }

        // Compute closest points
        mClosestPoint0 = mLine.Center + s0 * mLine.Direction;
        mClosestPoint1 = mSegment.Center + s1 * mSegment.Direction;
        mLineParameter = s0;
        mSegmentParameter = s1;
        // Rounding in the expanded formulas can make the result slightly negative, so it is
        // clamped to zero.
        if (sqrDist < 0.0)
        {
            sqrDist = 0.0f;
        }
        return sqrDist;
    }
    /// <summary>
    /// Returns 0 rather than infinity for a zero input, so a degenerate basis becomes zero vectors
    /// instead of NaN.
    /// </summary>
    static float InvSqrt(float value)
    {
        return (value != 0)
            ? 1.0f / Mathf.Sqrt(value)
            : 0.0f;
    }
    // computes U and V given W
    static private void GenerateComplementBasis(out Vector3 _u, out Vector3 _v, ref Vector3 w)
    {
        float invLength;
        Vector3 u, v;
        u = new Vector3();
        v = new Vector3();

        // Dropping the smaller of x and y keeps the normalizing length away from zero. The result
        // is an orthonormal basis only if w has unit length.
        if (Mathf.Abs(w.x) >= Mathf.Abs(w.y))
        {
            invLength = InvSqrt(w.x * w.x + w.z * w.z);
            u.x = -w.z * invLength;
            u.y = 0f;
            u.z = +w.x * invLength;
            v.x = w.y * u.z;
            v.y = w.z * u.x - w.x * u.z;
            v.z = -w.y * u.x;
        }
        else
        {
            invLength = InvSqrt(w.y * w.y + w.z * w.z);
            u.x = 0f;
            u.y = +w.z * invLength;
            u.z = -w.y * invLength;
            v.x = w.y * u.z - w.z * u.y;
            v.y = -w.x * u.z;
            v.z = w.x * u.y;
        }
        _u = u;
        _v = v;
    }



    // http://www.magic-software.com/Documentation/DistLine3Triangle3.pdf
    static float DistSquaredLine3Triangle3(ref Segment3 mLine, Vector3[] mTriangle, 
        out Vector3 mClosestPoint0, out Vector3 mClosestPoint1, out float mLineParameter)
    {
        Vector3 edge0 = mTriangle[1] - mTriangle[0];
        Vector3 edge1 = mTriangle[2] - mTriangle[0];
        Vector3 normal = Vector3.Cross(edge0, edge1);
        normal.Normalize();

        return DistSquaredLine3Triangle3(
            ref mLine, mTriangle, ref edge0, ref edge1, ref normal, 
            out mClosestPoint0, out mClosestPoint1, out mLineParameter);
    }
    static float DistSquaredLine3Triangle3(ref Segment3 mLine, Vector3[] mTriangle, 
        ref Vector3 edge0, ref Vector3 edge1, ref Vector3 normal, 
        out Vector3 mClosestPoint0, out Vector3 mClosestPoint1,
        out float mLineParameter)
    {

        float NdD = Vector3.Dot(normal, mLine.Direction);

        if (Mathf.Abs(NdD) > ZERO_TOLERANCE)
        {
            // The line and triangle are not parallel, so the line intersects
            // the plane of the triangle.
            Vector3 diff = mLine.Center - mTriangle[0];
            Vector3 U, V;
            GenerateComplementBasis(out U, out V, ref mLine.Direction);

            float UxE0 = Vector3.Dot(U, edge0);
            float UxE1 = Vector3.Dot(U, edge1);
            float UxDiff = Vector3.Dot(U, diff);
            float VxE0 = Vector3.Dot(V, edge0);
            float VxE1 = Vector3.Dot(V, edge1);
            float VxDiff = Vector3.Dot(V, diff);
            // A degenerate triangle gives a zero determinant here, so invDet is infinite.
            float invDet = 1.0f / (UxE0 * VxE1 - VxE0 * UxE1);
            float b1 = (VxE1 * UxDiff - UxE1 * VxDiff) * invDet;
            float b2 = (UxE0 * VxDiff - VxE0 * UxDiff) * invDet;
            float b0 = 1.0f - b1 - b2;

            if (b0 >= 0f && b1 >= 0f && b2 >= 0f)
            {
                // Line parameter is the intersection of the diff+t*direction
                // and the triangle plane+normal.
                float DdE0 = Vector3.Dot(mLine.Direction, edge0);
                float DdE1 = Vector3.Dot(mLine.Direction, edge1);
                float DdDiff = Vector3.Dot(mLine.Direction, diff);

                mLineParameter = b1 * DdE0 + b2 * DdE1 - DdDiff;

                mClosestPoint0 = mLine.Center + mLineParameter * mLine.Direction;
                // Numeric rounding can cause b0 to be nonnegative when it should be
                // zero.  If so, the closest point is on the face of the triangle.
                mClosestPoint1 = mTriangle[0] + b1 * edge0 + b2 * edge1;
                return 0f;
            }
        }

        // Either (1) the line is not parallel to the triangle and the point of
        // intersection of the line and the plane of the triangle is outside the
        // triangle or (2) the line and triangle are parallel.  Regardless, the
        // closest point on the triangle is on an edge of the triangle.  Compare the
        // line to all three edges of the triangle.
        float sqrDistMin = 1e10f;

        mClosestPoint0 = new Vector3();
        mClosestPoint1 = new Vector3();
        mLineParameter = 0;

        // Visits the edges (2,0), (0,1) and (1,2): i1 trails i0 through the loop.
        for (int i1 = 2, i0 = 0; i0 < 3; i1 = i0++)
        {
            Segment3 mSeg;
            mSeg = new Segment3();
            mSeg.Center = 0.5f * (mTriangle[i1] + mTriangle[i0]);
            mSeg.Direction = mTriangle[i0] - mTriangle[i1];
            // The extent is set from the full length before Normalize, because Normalize discards
            // that length.
            mSeg.Extent = 0.5f * mSeg.Direction.magnitude;
            mSeg.Direction.Normalize();
            mSeg.ComputeEndPoints();

            Vector3 mClosestPointLine;
            Vector3 mClosestPointSeg;
            float mLineParameterSeg;
            float mSegmentParameter;

            float sqrDist = DistSquaredLine3Segment3(ref mLine, ref mSeg, out mClosestPointLine, out mClosestPointSeg, out mLineParameterSeg, out mSegmentParameter);

            if (sqrDist < sqrDistMin)
            {
                mClosestPoint0 = mClosestPointLine;
                mClosestPoint1 = mClosestPointSeg;
                sqrDistMin = sqrDist;
                mLineParameter = mLineParameterSeg;
            }
        }

        return sqrDistMin;
    }

    /// <summary>
    /// Reads its segment and triangle from shared static fields, so these must be set before
    /// calling and the method is not thread-safe.
    /// </summary>
    static private Vector3 nearestSegment3Triangle3(ref Vector3 edge0, ref Vector3 edge1,ref  Vector3 normal, out Vector3 mClosestPoint)
	{
		float lineParameter;
		Vector3 closestPointLine;
 		Vector3 closestPointSeg3;
		DistSquaredLine3Triangle3(ref cur_segment_for_nearestSegment, cur_triangle_for_nearestSegment, 
            ref edge0, ref edge1, ref normal, 
            out closestPointLine, out closestPointSeg3, out lineParameter);

        // A line parameter beyond ±Extent falls outside the segment, so the nearer endpoint is
        // clamped and projected onto the triangle instead.
        if (lineParameter >= -cur_segment_for_nearestSegment.Extent)
        {
            if (lineParameter <= cur_segment_for_nearestSegment.Extent)
            {
                mClosestPoint = closestPointLine;
                return closestPointSeg3;
            }
            else
            {
                mClosestPoint = cur_segment_for_nearestSegment.P1;
                return nearestPointInTriangle(ref mClosestPoint, ref cur_triangle_for_nearestSegment[0], ref cur_triangle_for_nearestSegment[1], ref cur_triangle_for_nearestSegment[2]);
            }
        }
        else
        {
            mClosestPoint = cur_segment_for_nearestSegment.P0;
            return nearestPointInTriangle(ref mClosestPoint, ref cur_triangle_for_nearestSegment[0], ref cur_triangle_for_nearestSegment[1], ref cur_triangle_for_nearestSegment[2]);
        }
    }

    /// <summary>
    /// This is the same as nearestSegment3Triangle3, but it takes its inputs as arguments instead
    /// of static fields. It returns the point on the triangle and outputs the point on the segment.
    /// </summary>
    static public Vector3 nearestSegment3Triangle3_NO_STATIC_PARAMS(Segment3 segment, Vector3[] triangle, out Vector3 mClosestPoint)
    {

        Vector3 mClosestPoint0;
        Vector3 mClosestPoint1;

        Vector3 edge0 = triangle[1] - triangle[0];
        Vector3 edge1 = triangle[2] - triangle[0];
        Vector3 normal = Vector3.Cross(edge0, edge1);
        normal = normal.normalized;

        float mLineParameter;

        DistSquaredLine3Triangle3(ref segment, triangle,
            ref edge0, ref edge1, ref normal,
            out mClosestPoint0, out mClosestPoint1, out mLineParameter);

        if (mLineParameter >= -segment.Extent)
        {
            if (mLineParameter <= segment.Extent)
            {
                mClosestPoint = mClosestPoint0;
                return mClosestPoint1;
            }

            mClosestPoint = segment.P1;
            return nearestPointInTriangle(ref mClosestPoint, ref triangle[0], ref triangle[1], ref triangle[2]);
        }

        {
            mClosestPoint = segment.P0;
            return nearestPointInTriangle(ref mClosestPoint, ref triangle[0], ref triangle[1], ref triangle[2]);
        }
    }

    bool PlanePlaneIntersection(out Vector3 linePoint, out Vector3 lineVec, Vector3 plane1Normal, Vector3 plane1Position, Vector3 plane2Normal, Vector3 plane2Position)
	{
        linePoint = Vector3.zero;
        lineVec = Vector3.zero;

        //We can get the direction of the line of intersection of the two planes by calculating the 
        //cross product of the normals of the two planes. Note that this is just a direction and the line
        //is not fixed in space yet.
        lineVec = Vector3.Cross(plane1Normal, plane2Normal);

        //Next is to calculate a point on the line to fix it's position in space. This is done by finding a vector from
        //the plane2 location, moving parallel to it's plane, and intersecting plane1. To prevent rounding
        //errors, this vector also has to be perpendicular to lineDirection. To get this vector, calculate
        //the cross product of the normal of plane2 and the lineDirection.		

        Vector3 ldir = Vector3.Cross(plane2Normal, lineVec);

        float denom = Vector3.Dot(plane1Normal, ldir);

        //Prevent divide by zero and rounding errors by requiring about 10 degree angle between the planes.
        if (Mathf.Abs(denom) > 0.006f)
        {
            Vector3 plane1ToPlane2 = plane1Position - plane2Position;
            float t = (Vector3.Dot(plane1Normal, plane1ToPlane2) / denom);
            linePoint = plane2Position + t * ldir;
            return true;
        }
        return false;
	}

    /// <summary>
    /// Builds culling planes for shadow casters: frustum planes facing away from the sun are kept,
    /// and each sun-facing plane is replaced by planes through its edges with its non-sun-facing
    /// neighbours, extended along the sun direction.
    /// </summary>
    UnityEngine.Plane[] makePlanesForShadows(UnityEngine.Plane[] frustumPlanes, float minDistance, float shadowDistance, Vector3 camPos, Vector3 fromSun)
	{

        // The result list and scratch arrays are shared fields, so this method is not reentrant
        // and the returned array is a fresh copy.
        var res = makePlanes_res;
        res.Clear();

        // plane segments
        var f = makePlanes_frustum;
        // Reorders the planes so that opposite planes sit three apart (near/far, right/left,
        // top/bottom); the (i+3)%6 lookup below depends on this order.
        f[0] = frustumPlanes[4]; //  near
        f[1] = frustumPlanes[3]; // right
        f[2] = frustumPlanes[1]; // top
        f[3] = frustumPlanes[5]; // far
        f[4] = frustumPlanes[2]; // left
        f[5] = frustumPlanes[0]; // bottom

        var camRay = new Ray(camPos, f[0].normal);
        var farPoint = camRay.GetPoint(shadowDistance);
        // The reference point for orienting the new planes lies on the camera axis, between
        // minDistance and shadowDistance.
        var nearPoint = camRay.GetPoint((minDistance + shadowDistance) * 0.5f);

        // The far plane is moved in to shadowDistance, so casters beyond that range are culled.
        var longPlane = new Plane(f[3].normal, farPoint);
        f[3] = longPlane;

        bool[] change = makePlanes_change;

		for (int i = 0; i < 6; i++) {
            var dot = Vector3.Dot(f[i].normal, fromSun);
            // A plane counts as sun-facing only when the dot product exceeds ZERO_TOLERANCE; a
            // plane edge-on to the sun is kept as it is.
            change[i] = dot > ZERO_TOLERANCE;
            if (!change[i]) {
					res.Add (f[i]);
            }
				
        }

		for(int i = 0; i < 6; i++) {
			if (change[i]){
                // j is the plane opposite i, and it never shares an edge with i, so it is skipped.
                var j = (i+3)%6;

				for (int k = 0; k < 6; k++){
					if (k != i && k != j && !change[k]){
						UnityEngine.Ray r;
						r = new Ray();
						if (intersectPlanes(f[i], f[k], ref r))
						{
							var rdot = Vector3.Dot(r.direction, fromSun);

							// An edge almost parallel to the sun gives no defined plane through it
							// and the sun direction, so it is skipped.
							if (Mathf.Abs(rdot) < (1.0f - 0.000001f))
							{
								var shadowPlane = new Plane(r.origin, r.GetPoint(1.0f), r.origin + fromSun);
								rdot = Vector3.Dot(shadowPlane.normal, f[k].normal);
								// A new plane almost the same as the neighbour plane would add
								// nothing, so it is not added.
								if (Mathf.Abs(rdot) < (1.0f - 0.000001f))
								{
									// The normal is flipped so the point on the camera axis stays
									// on the positive side, which matches the side the frustum
									// planes keep.
									if (!shadowPlane.GetSide(nearPoint)){
										shadowPlane = new Plane(-shadowPlane.normal, -shadowPlane.distance);
									}

									res.Add(shadowPlane);
								}
							}
						}
					}
				}
			}
		}

		return res.ToArray ();
    }

#if OLD_RAYCAST // repeat of ClippingSegmentPlaneType (SceneBuilder2.TextureMemAndTypes.cs); kept out of the build
    enum ClippingSegmentPlaneType
    {
        NO_CLIP,
        EMPTY,
        SEGMENT
    };
#endif

	/// <summary>
	/// Clips the segment to the negative side of the plane. NO_CLIP means it lies wholly on the
	/// negative side or on the plane, EMPTY means it lies wholly on the positive side, and SEGMENT
	/// means it was cut with p0 and p1 updated.
	/// </summary>
	ClippingSegmentPlaneType clippingSegmentPlane(Vector3 s0, Vector3 s1, UnityEngine.Plane plane, out Vector3 p0, out Vector3 p1)
	{
		p0 = s0;
		p1 = s1;

		float d0 = Vector3.Dot(plane.normal, s0) + plane.distance;
		float d1 = Vector3.Dot(plane.normal, s1) + plane.distance;

        // Distances within ZERO_TOLERANCE are snapped to zero, so an endpoint near the plane
        // counts as on it and does not cause a split that would produce a tiny piece.
        if (Mathf.Abs(d0) < ZERO_TOLERANCE)
        {
            d0 = 0.0f;
        }
        if (Mathf.Abs(d1) < ZERO_TOLERANCE)
        {
            d1 = 0.0f;
        }

		// If the product is negative then the segment endpoints are on opposite 
		// sides of the clipping plane and the segment must be split.
		float dot = d0 * d1;

		if (dot < 0f)
		{
			// The lerp factor is |d0|/(|d0|+|d1|). For example, d0=-1 and d1=3 give 0.25, which is
			// the point a quarter of the way from s0 to s1.
			Vector3 r = Vector3.Lerp(s0, s1, (Mathf.Abs(d0) / (Mathf.Abs(d0) + Mathf.Abs(d1))));

			// The endpoint on the positive side is the one replaced by the crossing point.
			if (d0 < 0f)
			{
				p1 = r;
			}	else
			{
				p0 = r;
			}

    		return ClippingSegmentPlaneType.SEGMENT;
		}	else if (dot > 0)
		{
			if (d0 > 0)
			{
	    		return ClippingSegmentPlaneType.EMPTY;
			}	else
			{
				return ClippingSegmentPlaneType.NO_CLIP;
			}
		}	else
		{
    		// If the product is zero then either one or both of the segment 
		    // endpoints lie on the plane.
			if (d0 > 0 || d1 > 0)
			{
				return ClippingSegmentPlaneType.EMPTY;
			}	else
			{
				return ClippingSegmentPlaneType.NO_CLIP;
			}
		}
	}

    static public event System.Action<Material> UnityMaterialCreated
	{
		add
		{
			// This is a lock-free add: it retries CompareExchange until no other thread replaced
			// the delegate between the read and the swap. The other events below use the same
			// pattern.
			System.Action<Material> current = unityMaterialCreated;
			System.Action<Material> previous;
			do
			{
				previous = current;
				current = System.Threading.Interlocked.CompareExchange(ref unityMaterialCreated, (System.Action<Material>)System.Delegate.Combine(previous, value), previous);
			} while (current != previous);
		}
		remove
		{
			System.Action<Material> current = unityMaterialCreated;
			System.Action<Material> previous;
			do
			{
				previous = current;
				current = System.Threading.Interlocked.CompareExchange(ref unityMaterialCreated, (System.Action<Material>)System.Delegate.Remove(previous, value), previous);
			} while (current != previous);
		}
	}
	
	static public event System.Action<Material> UnityMaterialDestroyed
	{
		add
		{
			System.Action<Material> current = unityMaterialDestroyed;
			System.Action<Material> previous;
			do
			{
				previous = current;
				current = System.Threading.Interlocked.CompareExchange(ref unityMaterialDestroyed, (System.Action<Material>)System.Delegate.Combine(previous, value), previous);
			} while (current != previous);
		}
		remove
		{
			System.Action<Material> current = unityMaterialDestroyed;
			System.Action<Material> previous;
			do
			{
				previous = current;
				current = System.Threading.Interlocked.CompareExchange(ref unityMaterialDestroyed, (System.Action<Material>)System.Delegate.Remove(previous, value), previous);
			} while (current != previous);
		}
	}


	static public event System.Action<Mesh> UnityMeshCreated
	{
		add
		{
			System.Action<Mesh> current = unityMeshCreated;
			System.Action<Mesh> previous;
			do
			{
				previous = current;
				current = System.Threading.Interlocked.CompareExchange(ref unityMeshCreated, (System.Action<Mesh>)System.Delegate.Combine(previous, value), previous);
			} while (current != previous);
		}
		remove
		{
			System.Action<Mesh> current = unityMeshCreated;
			System.Action<Mesh> previous;
			do
			{
				previous = current;
				current = System.Threading.Interlocked.CompareExchange(ref unityMeshCreated, (System.Action<Mesh>)System.Delegate.Remove(previous, value), previous);
			} while (current != previous);
		}
	}
	
	static public event System.Action<Mesh> UnityMeshDestroyed
	{
		add
		{
			System.Action<Mesh> current = unityMeshDestroyed;
			System.Action<Mesh> previous;
			do
			{
				previous = current;
				current = System.Threading.Interlocked.CompareExchange(ref unityMeshDestroyed, (System.Action<Mesh>)System.Delegate.Combine(previous, value), previous);
			} while (current != previous);
		}
		remove
		{
			System.Action<Mesh> current = unityMeshDestroyed;
			System.Action<Mesh> previous;
			do
			{
				previous = current;
				current = System.Threading.Interlocked.CompareExchange(ref unityMeshDestroyed, (System.Action<Mesh>)System.Delegate.Remove(previous, value), previous);
			} while (current != previous);
		}
	}

    // sender object def, mesh, materialdef array, texturedef array
    static public event System.Action<ObjectDef, Mesh, MaterialDef[], TextureDef[]> ObjectUpdatedByUnityMesh
	{
		add
		{
			System.Action<ObjectDef, Mesh, MaterialDef[], TextureDef[]> current = objectUpdatedByUnityMesh;
			System.Action<ObjectDef, Mesh, MaterialDef[], TextureDef[]> previous;
			do
			{
				previous = current;
				current = System.Threading.Interlocked.CompareExchange(ref objectUpdatedByUnityMesh, (System.Action<ObjectDef, Mesh, MaterialDef[], TextureDef[]>)System.Delegate.Combine(previous, value), previous);
			} while (current != previous);
		}
		remove
		{
			System.Action<ObjectDef, Mesh, MaterialDef[], TextureDef[]> current = objectUpdatedByUnityMesh;
			System.Action<ObjectDef, Mesh, MaterialDef[], TextureDef[]> previous;
			do
			{
				previous = current;
				current = System.Threading.Interlocked.CompareExchange(ref objectUpdatedByUnityMesh, (System.Action<ObjectDef, Mesh, MaterialDef[], TextureDef[]>)System.Delegate.Remove(previous, value), previous);
			} while (current != previous);
		}
	}

    public bool Raycast(UnityEngine.Ray ray, out RaycastHitObj hit)
    {
        return Raycast(ray, out hit, getMainCamera().farClipPlane);
    }

    public bool Raycast(UnityEngine.Ray ray, out RaycastHitObj hit, float distance)
    {
        int mask = Physics.DefaultRaycastLayers;
        int hiddenLayer = 13;
        // Layer 13 is removed from the default mask, so objects on it cannot be hit.
        int everythingButHidden = mask & ~(1 << hiddenLayer);
        
        return Raycast(ray, out hit, distance, everythingButHidden);
    }

    public bool Raycast(UnityEngine.Ray ray, out RaycastHitObj hit, float distance, int layerMask) { 
        return Raycast(ray, out hit, distance, layerMask, true);
    }

    /// <summary>
    /// Raycast for bubbling/selecting. We don't select transparent objects, so dont check object behind glass
    /// </summary>
    public bool Raycast_noCheckForTransparency(UnityEngine.Ray ray, out RaycastHitObj hit, float distance, int layerMask)
    {

        // The flag is cleared only for this one call and set back to true afterwards, so a Raycast
        // that throws would leave it false for later calls.
        rayCast.check4transparency = false;
        var res = Raycast(ray, out hit, distance, layerMask, true);
        rayCast.check4transparency = true;

        return res;
    }

}
