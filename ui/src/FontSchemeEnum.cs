/// <summary>
/// Font schemes by weight and size; None is value 0, the default.
/// </summary>
public enum FontSchemeEnum
{
	None,
	FontLight14,
	FontRegular14,
	FontBold14,
	FontMedium14,
	FontMedium13
}
