/*
 * Finds the closest pair of points between two collider meshes by testing every triangle of one
 * against every triangle of the other in world space. GetTriangles transforms each mesh and sorts
 * its triangles into three kinds: tiny ones treated as a single point, nearly straight ones
 * treated as their longest edge, and ordinary ones; zero-area triangles and near-repeated tiny
 * ones are dropped. MesureDistance is a lazy iterator that runs the pair tests and yields progress
 * now and then, so a caller can spread the work over frames; the last item carries the result.
 * Each pair test lowers the shared Output only when it finds a shorter distance.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

public class TrianlgesHelper
{
    /// <summary>
    /// Static and shared by all calls: reset when a MesureDistance enumeration starts and counted
    /// up for each pair the normal filter rejects.
    /// </summary>
    public static long discarded;

    /// <summary>
    /// verts are world-space positions; edgeIndex0 and edgeIndex1 are only set when isLine is 1 and
    /// then name the ends of the longest edge.
    /// </summary>
    private struct Triangle
    {
        public Vector3[] verts;
        public Vector3 normal;
        public bool isSmall;
        public byte isLine;
        public byte edgeIndex0;
        public byte edgeIndex1;
    }
    /// <summary>
    /// The returned array has room for every mesh triangle, but only its first trianglesCount
    /// entries are filled.
    /// </summary>
    private static Triangle[] GetTriangles(SceneBuilder2.ObjectColliderMem obj1, out int trianglesCount)
    {
        int smallTrianglesCount = 0;
        bool hasVertex = false;
        Vector3 vertex = new Vector3();
        trianglesCount = 0;

        Vector3[] verts;
        int[] triangles;
        obj1.colliderMem.GetMeshTriangles(out verts, out triangles);
        var mat = obj1.instanceMatrix;
        var res = new Triangle[triangles.Length / 3];
        // The struct is reused, but verts gets a new array each pass, so every stored copy keeps
        // its own vertices.
        Triangle tr = new Triangle();
        int linesCounter = 0;
        for(int i = 0; i < triangles.Length; i += 3)
        {
            tr.verts = new Vector3[3];
            // instanceMatrix places the mesh vertices in world space, so both meshes are compared
            // in one space.
            tr.verts[0] = mat.MultiplyPoint(verts[triangles[i]]);
            tr.verts[1] = mat.MultiplyPoint(verts[triangles[i + 1]]);
            tr.verts[2] = mat.MultiplyPoint(verts[triangles[i + 2]]);
            Vector3 e1 = (tr.verts[1] - tr.verts[0]);
            Vector3 e2 = (tr.verts[2] - tr.verts[1]);
            Vector3 e3 = (tr.verts[0] - tr.verts[2]);
            Vector3 cross = Vector3.Cross(e1, e2);
            tr.normal = cross.normalized;
            // Unity's normalized gives a zero vector for a near-zero cross product, so zero-area
            // triangles are skipped here.
            if(tr.normal.sqrMagnitude < 0.9f)
            {
                continue;
            }
            float lengthSqr1 = e1.sqrMagnitude;
            float lengthSqr2 = e2.sqrMagnitude;
            float lengthSqr3 = e3.sqrMagnitude;
            float lengthSqrSum = lengthSqr1 + lengthSqr2 + lengthSqr3;
            // also detect a straight line case as middle case between triangle and straight line
            tr.isSmall = (lengthSqrSum < 0.45f) ? true : false;
            tr.isLine = 0;
            if(!tr.isSmall) 
            {
                // The cross of two unit edge directions has the length of the sine of their angle;
                // a squared length under 0.0001 means a sine under 0.01, an angle of about 0.57
                // degrees, so the triangle is taken as a line.
                Vector3 c = Vector3.Cross(e1.normalized, e2.normalized);
                if(Mathf.Abs(c.sqrMagnitude) < 0.0001f)
                {
                    linesCounter++;
                    tr.isLine = 1;
                    // In a nearly straight triangle the longest edge spans the other two; e1 runs
                    // from vertex 0 to 1, e2 from 1 to 2 and e3 from 2 to 0, which gives the index
                    // pairs below.
                    float max = Mathf.Max(lengthSqr1, lengthSqr2, lengthSqr3);
                    if(max == lengthSqr1)
                    {
                        tr.edgeIndex0 = 1;
                        tr.edgeIndex1 = 0;
                    } else if(max == lengthSqr2)
                    {
                        tr.edgeIndex0 = 2;
                        tr.edgeIndex1 = 1;
                    } else
                    {
                        tr.edgeIndex0 = 0;
                        tr.edgeIndex1 = 2;
                    }
                }
            }
            bool found = true;
            if(tr.isSmall)
            {
                smallTrianglesCount++;
                // A small triangle is dropped when its first vertex lies within about 0.17
                // (squared 0.03) of the last small triangle kept; it is compared only with that
                // one, not with every earlier small triangle.
                if(!hasVertex)
                {
                    vertex = tr.verts[0];
                    hasVertex = true;
                }
                else if((vertex - tr.verts[0]).sqrMagnitude < 0.03f)
                {
                    found = false;
                }
                else
                {
                    vertex = tr.verts[0];
                }
            }
            if(found)
            {
                res[trianglesCount] = tr;
                trianglesCount++;
            }
        }
        return res;
    }

    /// <summary>
    /// minSqr is the squared distance of the best pair, minPoint1 and minPoint2 are its two points,
    /// and progress is the fraction of pair tests done in the current pass, 0 to 1.
    /// </summary>
    public struct Output
    {
        public float minSqr;
        public Vector3 minPoint1;
        public Vector3 minPoint2;
        public float progress;
    }
    /// <summary>
    /// Nothing runs until enumeration starts; the caller must enumerate to the end, since only the
    /// last item holds the final result with progress 1.
    /// </summary>
    public static IEnumerable<Output> MesureDistance(SceneBuilder2.ObjectColliderMem obj1, SceneBuilder2.ObjectColliderMem obj2)
    {
        int trianglesPerFrame = 1000000;
        int curFrameTriangles = 0;
        int count1;
        var triangles1 = GetTriangles(obj1, out count1);
        int count2;
        var triangles2 = GetTriangles(obj2, out count2);

        Output output = new Output();
        output.minSqr = float.MaxValue;

        // Kept as long because the product of two large triangle counts can go past the int range.
        long multiCounts = (long)count1 * (long)count2;
        long progressCounter = 0;
        discarded = 0;
        bool gotResult = false;
        for (int i = 0; i < count1; ++i)
        {
            for (int j = 0; j < count2; ++j)
            {
                gotResult |= GetTrianglesDistance(ref output, triangles1[i], triangles2[j]);
                progressCounter++;
                curFrameTriangles++;
                // Yields after every 1,000,001 pair tests: 2000 by 3000 triangles make 6,000,000
                // pairs, so five progress items of which the first reads about 0.167.
                if(curFrameTriangles > trianglesPerFrame)
                {
                    curFrameTriangles = 0;
                    // Dividing both sides by 100 cancels out; the result is
                    // progressCounter/multiCounts as a float.
                    output.progress = (progressCounter / 100f) / (multiCounts / 100f);
                    yield return output;
                }
            }
        }
        progressCounter = 0;
        // When no pair improved the output in the filtered pass, all pairs are tested again
        // without the normal filter; progress starts again from 0.
        if(!gotResult)
        {
            for(int i = 0; i < count1; ++i)
            {
                for(int j = 0; j < count2; ++j)
                {
                    gotResult |= GetTrianglesDistance(ref output, triangles1[i], triangles2[j], false);
                    progressCounter++;
                    curFrameTriangles++;
                    if(curFrameTriangles > trianglesPerFrame)
                    {
                        curFrameTriangles = 0;
                        output.progress = (progressCounter / 100f) / (multiCounts / 100f);
                        yield return output;
                    }
                }
            }
        }
        // With no triangles in either mesh, minSqr stays float.MaxValue and both points stay at
        // their defaults.
        output.progress = 1f;
        yield return output;
    }

    /// <summary>
    /// Returns true only when this pair lowered output.minSqr; the test chosen depends on whether
    /// each triangle is small, a line or an ordinary triangle.
    /// </summary>
    private static bool GetTrianglesDistance(ref Output output, Triangle a, Triangle b, bool discardByNormals = true)
    {
        bool aSmall = a.isSmall;
        bool bSmall = b.isSmall;
        bool aLine = (a.isLine == 1);
        bool bLine = (b.isLine == 1);
        if(discardByNormals)
        {
            float dot1 = Vector3.Dot(a.normal, b.normal);
            float dot2 = Vector3.Dot(a.verts[0] - b.verts[0], b.normal);
            // The pair is kept only when the normals face apart or are at right angles and a's
            // first vertex is on the front side of b's plane; the negated form also rejects NaN
            // results.
            if(!(dot1 <= 0.0f) || !(dot2 >= 0.0f))
            {
                discarded++;
                return false;
            }
        }
        // small check
        if(aSmall || bSmall)
        {
            // Two small triangles are compared as two points, using their first vertices.
            if(aSmall)
            {
                if(bSmall)
                {
                    return ReplaceOutputIfCloser(ref output, a.verts[0], b.verts[0]);
                }
            }
            if(aSmall)
            {
                // One small triangle is treated as its first vertex and tested against the other
                // triangle.
                return nearestPointInTriangle(ref output, a.verts[0], ref b);
            } else
            {
                return nearestPointInTriangle(ref output, b.verts[0], ref a);
            }
        }

        if(aLine || bLine)
        {
            if(aLine)
            {
                if(bLine)
                {
                    // Two lines are compared as their longest edges.
                    return segment2segment(ref output, a.verts[a.edgeIndex0], a.verts[a.edgeIndex1], b.verts[b.edgeIndex0], b.verts[b.edgeIndex1]);
                }
            }
            if(aLine)
            {
                return Segment2Triangle(ref output, a.verts[a.edgeIndex0], a.verts[a.edgeIndex1], b.verts);
            } else
            {
                return Segment2Triangle(ref output, b.verts[b.edgeIndex0], b.verts[b.edgeIndex1], a.verts);
            }
        }
        // For ordinary triangles the six vertex-to-face projections come first; only when none
        // improves the output are the nine edge pairs tested.
        bool found = false;
        for (int j = 0; j < 3; ++j)
        {
            found |= PointProjectsInsideTriangle(ref output, a.verts[j], ref b);
        }
        for (int i = 0; i < 3; ++i)
        {
            found |= PointProjectsInsideTriangle(ref output, b.verts[i], ref a);
        }
        if(found)
        {
            return true;
        }
        found |= segment2segment(ref output, a.verts[0], a.verts[1], b.verts[0], b.verts[1]);
        found |= segment2segment(ref output, a.verts[0], a.verts[1], b.verts[1], b.verts[2]);
        found |= segment2segment(ref output, a.verts[0], a.verts[1], b.verts[2], b.verts[0]);
        found |= segment2segment(ref output, a.verts[1], a.verts[2], b.verts[0], b.verts[1]);
        found |= segment2segment(ref output, a.verts[1], a.verts[2], b.verts[1], b.verts[2]);
        found |= segment2segment(ref output, a.verts[1], a.verts[2], b.verts[2], b.verts[0]);
        found |= segment2segment(ref output, a.verts[0], a.verts[2], b.verts[0], b.verts[1]);
        found |= segment2segment(ref output, a.verts[0], a.verts[2], b.verts[1], b.verts[2]);
        found |= segment2segment(ref output, a.verts[0], a.verts[2], b.verts[2], b.verts[0]);
        return found;
    }

    /// <summary>
    /// The result comes from SceneBuilder2, with o1 and o2 stored as the two points in that order.
    /// </summary>
    private static bool Segment2Triangle(ref Output output, Vector3 e1, Vector3 e2, Vector3[] tr)
    {
        SceneBuilder2.Segment3 ss = new SceneBuilder2.Segment3(e1, e2);
        Vector3 o1;
        Vector3 o2 = SceneBuilder2.nearestSegment3Triangle3_NO_STATIC_PARAMS(ss, tr, out o1);
        return ReplaceOutputIfCloser(ref output, o1, o2);
    }

    /// <summary>
    /// Strictly less, so on a tie the pair found first is kept.
    /// </summary>
    private static bool ReplaceOutputIfCloser(ref Output output, Vector3 p1, Vector3 p2)
    {
        float ls = (p2 - p1).sqrMagnitude;
        if(ls < output.minSqr)
        {
            output.minSqr = ls;
            output.minPoint1 = p1;
            output.minPoint2 = p2;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Uses the distance from p to the triangle's plane and takes it only when the foot of that
    /// distance lies inside the triangle.
    /// </summary>
    private static bool PointProjectsInsideTriangle(ref Output output, Vector3 p, ref Triangle tr)
    {
        Vector3 prj = ProjectPointOnPlane(p, tr.normal, tr.verts[0]);
        float sqr = (p - prj).sqrMagnitude;
        if(sqr < output.minSqr)
        {
            if(IsPointInTriangle(prj, tr.verts[0], tr.verts[1], tr.verts[2]))
            {
                output.minSqr = sqr;
                output.minPoint1 = p;
                output.minPoint2 = prj;
                return true;
            }
        }
        return false;
    }

    private static Vector3 ProjectPointOnPlane(Vector3 a, Vector3 planeNormal, Vector3 planePoint)
    {
        // planeNormal must be unit length, as the normals from GetTriangles are: a = (0,2,0),
        // normal (0,1,0) and plane point at the origin give (0,0,0).
        return a - (planeNormal * Vector3.Dot(a - planePoint, planeNormal));
    }

    private static bool IsPointInTriangle(Vector3 pt, Vector3 v1, Vector3 v2, Vector3 v3)
    {
        // Cross-product lengths are twice the areas; for a point in the triangle's plane the three
        // sub-areas add up to the whole only when the point is inside, so at the centroid each
        // ratio is 1/3 and the sum is 1, while outside the sum goes past 1.
        float tr = Vector3.Cross(v2 - v1, v3 - v2).magnitude;
        float b1 = Vector3.Cross(v1 - pt, v2 - pt).magnitude / tr;
        float b2 = Vector3.Cross(v1 - pt, v3 - pt).magnitude / tr;
        float b3 = Vector3.Cross(v2 - pt, v3 - pt).magnitude / tr;
        return Mathf.Abs(b1 + b2 + b3 - 1) < 0.001f;
    }

    private static bool ProjectPointOnEdge(ref Output output, Vector3 point, Vector3 e1, Vector3 e2)
    {
        Vector3 prj = ProjectPointOnLine(point, e1, e2);
        float sqr = (point - prj).sqrMagnitude;
        if(sqr < output.minSqr)
        {
            if(IsPointOnSegment(prj, e1, e2))
            {
                output.minSqr = sqr;
                output.minPoint1 = point;
                output.minPoint2 = prj;
                return true;
            }
        }
        return false;
    }

    private static Vector3 ProjectPointOnLine(Vector3 a, Vector3 line1, Vector3 line2)
    {
        Vector3 point1 = line1;
        Vector3 vec = (line2 - point1).normalized;
        // Projects onto the infinite line; when line1 equals line2 the direction is zero and line1
        // is returned.
        return point1 + vec * (Vector3.Dot(a - point1, vec));
    }

    private static bool IsPointOnSegment(Vector3 a, Vector3 s1, Vector3 s2)
    {
        return Mathf.Abs((Vector3.Dot(s1 - a, s2 - a)) + 1) < 0.0001f;
    }

    private static bool segment2segment(ref Output output, Vector3 e1, Vector3 e2, Vector3 v1, Vector3 v2)
    {
        Vector3 u = e2 - e1;
        Vector3 v = v2 - v1;
        Vector3 w = e1 - v1;
        // For parallel segments the cross is zero and normalized gives zero, so d is 0 and the
        // early exit below never applies.
        Vector3 planeNv = Vector3.Cross(u, v).normalized;
        float d = Vector3.Dot(w, planeNv);
        d *= d;
        // The squared gap between the two infinite lines is a lower bound for the segment
        // distance, so the pair is skipped when it cannot beat the best found so far.
        if(output.minSqr < d)
        {
            return false;
        }
        Vector3 edgePt;
        Vector3 vertPt;

        var a = Vector3.Dot(u, u);         // always >= 0
        var b = Vector3.Dot(u, v);
        var c = Vector3.Dot(v, v);         // always >= 0
        var e = Vector3.Dot(u, w);
        var f = Vector3.Dot(v, w);

        // Equals the squared length of u cross v, so it is zero exactly when the segments are
        // parallel.
        var denom = a * c - b * b;   // always >= 0
        bool r1OverlapsR2, r2OverlapsR1;
        Vector3 pt1;
        bool r1r2Overlap;
        Vector3 pt3;
        Vector3 pt5;
        // For parallel segments each end is projected onto the other segment, and the first
        // projection that lands inside is used.
        if (Mathf.Approximately(denom, 0))
        {
            // the lines are parallel
            pt1 = nearestPointInLineSegment(ref e1, ref v1, ref v2, out r1OverlapsR2);    // arbitrarily chosen ray point and origins of line-segment
            if (r1OverlapsR2)
                // point1 lies inside line-segment, point2 is at corresponding position of line-segment
                return ReplaceOutputIfCloser(ref output, pt1, e1);

            pt3 = nearestPointInLineSegment(ref e2, ref v1, ref v2, out r1r2Overlap);    // use just any point
            if (r1r2Overlap)
                // point2 lies inside line-segment, point1 is at corresponding position of ray
                return ReplaceOutputIfCloser(ref output, pt3, e2);

            pt5 = nearestPointInLineSegment(ref v1, ref e1, ref e2, out r2OverlapsR1);
            if (r2OverlapsR1)
                // point1 lies inside line-segment, point2 is at corresponding position of line-segment
                return ReplaceOutputIfCloser(ref output, pt5, v1);

            // the segments don't overlap at all, take any result as long as it is the nearest points
            bool found = false;
            found |= ReplaceOutputIfCloser(ref output, pt1, e1);
            found |= ReplaceOutputIfCloser(ref output, pt3, e2);
            found |= ReplaceOutputIfCloser(ref output, pt5, v1);
            return found;
        }
  
        // variables valid for unclamped lines
        var s = (b * f - c * e) / denom;
        var t = (a * f - b * e) / denom;

        // clamp s, then take the nearest t for it; if t needs clamping, take the nearest s again
        s = Mathf.Clamp01(s);
        // Recomputes t for the clamped s; when t also leaves [0,1] it is clamped and s is solved
        // again for it.
        t = (b * s + f) / c;
        if (t < 0 || t > 1)
        {
            t = Mathf.Clamp01(t);
            s = Mathf.Clamp01((b * t - e) / a);
        }

        edgePt = e1 + Mathf.Clamp01(s) * u;         // == clamp(s, 0, 1)
        vertPt = v1 + Mathf.Clamp01(t) * v;         // == clamp(t, 0, 1)
        return ReplaceOutputIfCloser(ref output, edgePt, vertPt);
    }

    /// <summary>
    /// The projection parameter is clamped to [0,1]; the flag is true only when it was already
    /// within that range, ends included. Example: point (2,1,0) on segment (0,0,0)-(1,0,0) gives t
    /// = 2, which is clamped to (1,0,0) with the flag false. A zero-length segment returns line0
    /// with the flag false.
    /// </summary>
    private static Vector3 nearestPointInLineSegment(ref Vector3 point, ref Vector3 line0, ref Vector3 line1, out bool projectionLiesOnSegment)
    {
        Vector3 pointOnLine = default(Vector3);
        var d = line1 - line0;
        projectionLiesOnSegment = false;

        if (d.x == 0 && d.y == 0 && d.z == 0)        // this is an edge case valid for line-segments
            pointOnLine = line0;
        else
        {
            var t = Vector3.Dot(point - line0, d) / Vector3.Dot(d, d);     // d must not be 0
            if (t < 0)
                t = 0;
            else if (t > 1)
                t = 1;
            else projectionLiesOnSegment = true;
            pointOnLine = line0 + d * t;
        }

        return pointOnLine;
    }

    private static bool nearestPointInTriangle(ref Output output, Vector3 point, ref Triangle triangle)
    {
        Vector3 projectionPoint = default(Vector3);
        // A line triangle is measured against its longest edge only.
        if (triangle.isLine == 1)
        {
            var p0 = triangle.verts[triangle.edgeIndex0];
            var p1 = triangle.verts[triangle.edgeIndex1];
            projectionPoint = SceneBuilder2.nearestPointInLineSegment(ref point, ref p0, ref p1);
            return ReplaceOutputIfCloser(ref output, point, projectionPoint);
        }
        var p0_ = triangle.verts[0];
        var p1_ = triangle.verts[1];
        var p2_ = triangle.verts[2];
        var normal = triangle.normal;

        // get projection of the point onto the triangle
        var projPt = point - normal * Vector3.Dot(normal, point - p0_);

        // if the projections point doesn't improve the result of the proximity query, don't bother computing it
        if ((projPt - point).sqrMagnitude > output.minSqr)
        {
            return false;
        }

        var e0 = p1_ - p0_;
        var e1 = p2_ - p0_;

        if ((e0.x == 0.0 && e0.y == 0.0 && e0.z == 0.0) || (e1.x == 0.0 && e1.y == 0.0 && e1.z == 0.0))       // degenerate triangle handling
            // is a line.
            projectionPoint = SceneBuilder2.nearestPointInLineSegment(ref point, ref p1_, ref p2_);
        else
        if (e0 == e1)
            // vertices[0:3] are on the same line
            projectionPoint = SceneBuilder2.nearestPointInLineSegment(ref point, ref p0_, ref p1_);
        else
        {
            // triangle handling

            // project each vertex onto the line of the opposite edge
            var Q0 = SceneBuilder2.nearestPointInLine(ref p0_, ref p1_, ref p2_);
            var Q1 = SceneBuilder2.nearestPointInLine(ref p1_, ref p0_, ref p2_);
            var Q2 = SceneBuilder2.nearestPointInLine(ref p2_, ref p0_, ref p1_);

            // Each R is positive when the point is on the same side of an edge's line as the
            // opposite vertex; a negative R means the point is past that edge.
            var R0 = Vector3.Dot(p0_ - Q0, point - Q0);
            var R1 = Vector3.Dot(p1_ - Q1, point - Q1);
            var R2 = Vector3.Dot(p2_ - Q2, point - Q2);

            // if the point is degenerate (i.e. all projections point are the same as the original point), then skip it
            if (R0 == 0 && R1 == 0 && R2 == 0)
                return false;

            // changed stays true until an edge is picked: the first edge the point is past is
            // always taken, later ones only when closer.
            projectionPoint = default(Vector3);
            var changed = true;
            var distSqr = 0f;
            if (R0 < 0)
            {
                var temp = SceneBuilder2.nearestPointInLineSegment(ref point, ref p1_, ref p2_);
                var d = (point - temp).sqrMagnitude;        // should improve with respect to distance from before

                if (changed || distSqr > d)
                {
                    changed = false;
                    distSqr = d;
                    projectionPoint = temp;
                }
            }

            if (R1 < 0)
            {
                var temp = SceneBuilder2.nearestPointInLineSegment(ref point, ref p0_, ref p2_);
                var d = (point - temp).sqrMagnitude;        // should improve with respect to distance from before

                if (changed || distSqr > d)
                {
                    changed = false;
                    distSqr = d;
                    projectionPoint = temp;
                }
            }

            if (R2 < 0)
            {
                var temp = SceneBuilder2.nearestPointInLineSegment(ref point, ref p0_, ref p1_);
                var d = (point - temp).sqrMagnitude;        // should improve with respect to distance from before

                if (changed || distSqr > d)
                {
                    changed = false;
                    distSqr = d;
                    projectionPoint = temp;
                }
            }

            // No edge was picked, so the point lies over the triangle and its projection onto the
            // plane is the nearest point.
            if (changed)
                projectionPoint = projPt;
        }
        // The point on the triangle is passed first, so here minPoint1 lies on the triangle and
        // minPoint2 is the query point.
        return ReplaceOutputIfCloser(ref output, projectionPoint, point);
    }
}
