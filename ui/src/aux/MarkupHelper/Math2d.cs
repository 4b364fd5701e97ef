using System.Collections.Generic;
using UnityEngine;

namespace aux.MarkupHelper
{
	/// <summary>
	/// 2D geometry of the markup shapes (in the sheet's plane).
	/// </summary>
	public static class Math2d
	{
		/// <summary>
		/// True when the point lies within the threshold of the segment.
		/// </summary>
		public static bool IsPointNearLine(Edge edge, Vector2 point, float threshold)
		{
			Vector2 d = edge.p2 - edge.p1;
			float sqrLength = d.sqrMagnitude;
			float k = sqrLength > 0f ? Mathf.Clamp01(Vector2.Dot(point - edge.p1, d) / sqrLength) : 0f;
			Vector2 nearest = edge.p1 + d * k;
			return (point - nearest).sqrMagnitude <= threshold * threshold;
		}

		/// <summary>
		/// The axis-aligned box around the points.
		/// </summary>
		public static Rect CalculateAABB(this Vector2[] points)
		{
			if (points == null || points.Length == 0)
				return new Rect();
			Vector2 min = points[0];
			Vector2 max = points[0];
			for (int i = 1; i < points.Length; i++)
			{
				min = new Vector2(Mathf.Min(min.x, points[i].x), Mathf.Min(min.y, points[i].y));
				max = new Vector2(Mathf.Max(max.x, points[i].x), Mathf.Max(max.y, points[i].y));
			}
			return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
		}

		/// <summary>
		/// The average of the points.
		/// </summary>
		public static Vector2 GetMassCenter(IList<Vector2> points)
		{
			if (points == null || points.Count == 0)
				return Vector2.zero;
			Vector2 sum = Vector2.zero;
			for (int i = 0; i < points.Count; i++)
				sum += points[i];
			return sum / points.Count;
		}

		public static void ShiftVertices(IList<Vector2> points, Vector2 offset)
		{
			for (int i = 0; i < points.Count; i++)
				points[i] += offset;
		}

		/// <summary>
		/// The signed angle from the first direction to the second, counter-clockwise positive.
		/// </summary>
		public static float AngleRad(Vector2 from, Vector2 to)
		{
			return Mathf.Atan2(from.x * to.y - from.y * to.x, Vector2.Dot(from, to));
		}

		/// <summary>
		/// The vector turned counter-clockwise by the angle.
		/// </summary>
		public static Vector2 RotateVertex(this Vector2 v, float angleRad)
		{
			float cos = Mathf.Cos(angleRad);
			float sin = Mathf.Sin(angleRad);
			return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);
		}

		public static bool ApproximatelySame(Vector2 a, Vector2 b)
		{
			return Mathf.Approximately(a.x, b.x) && Mathf.Approximately(a.y, b.y);
		}
	}
}
