using UnityEngine;

public partial class CreateSheetPortManager
{
	/// <summary>
	/// Clamps rect a by rect b: EMPTY when they do not overlap (result is a), FULL_OVERLAY when a
	/// lies inside b (result is a), otherwise PARTIAL with result the part of a inside b.
	/// </summary>
	public static eRectIntersection ClampRect_A_by_B(Rect a, Rect b, out Rect result)
	{
		result = a;
		float xMin = Mathf.Max(a.xMin, b.xMin);
		float yMin = Mathf.Max(a.yMin, b.yMin);
		float xMax = Mathf.Min(a.xMax, b.xMax);
		float yMax = Mathf.Min(a.yMax, b.yMax);
		if (xMin >= xMax || yMin >= yMax)
			return eRectIntersection.EMPTY;
		if (a.xMin >= b.xMin && a.yMin >= b.yMin && a.xMax <= b.xMax && a.yMax <= b.yMax)
			return eRectIntersection.FULL_OVERLAY;
		result = Rect.MinMaxRect(xMin, yMin, xMax, yMax);
		return eRectIntersection.PARTIAL;
	}
}
