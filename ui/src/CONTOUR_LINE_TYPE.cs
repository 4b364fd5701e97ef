/// <summary>
/// Contour line styles; CLT_TOTAL equals 4, the count of styles before it.
/// </summary>
public enum CONTOUR_LINE_TYPE
{
	CLT_SOLID,
	CLT_DASHED,
	CLT_STROKE,
	CLT_DOTTED,
	CLT_TOTAL
}
