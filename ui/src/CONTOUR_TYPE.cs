/// <summary>
/// Contour shape kinds; CT_TOTAL equals 3, the count of shapes before it.
/// </summary>
public enum CONTOUR_TYPE
{
	CT_LINE,
	CT_ELLIPSE,
	CT_RECTANGLE,
	CT_TOTAL
}
