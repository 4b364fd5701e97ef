/// <summary>
/// Background color schemes; the aliases share values, so GrayBlack equals OnGray (2) and BlueBlue
/// equals OnBlack (3).
/// </summary>
public enum ColorSchemeEnum
{
	None,
	OnWhite,
	OnGray,
	OnBlack,
	GrayBlack = OnGray, WhiteBlack = OnWhite, BlueBlue = OnBlack
}
