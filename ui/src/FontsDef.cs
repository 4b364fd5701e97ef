using UnityEngine;

/// <summary>
/// The viewer's fonts (loaded from the resources on first use; null when a font is not there)
/// and font sizes.
/// </summary>
public static class FontsDef
{
	public const int FontSize13 = 13;
	public const int FontSize14 = 14;

	private static Font robotoLight, robotoRegular, robotoMedium, robotoBold;

	public static Font RobotoLight { get { return robotoLight ?? (robotoLight = Load("Roboto-Light")); } }
	public static Font RobotoRegular { get { return robotoRegular ?? (robotoRegular = Load("Roboto-Regular")); } }
	public static Font RobotoMedium { get { return robotoMedium ?? (robotoMedium = Load("Roboto-Medium")); } }
	public static Font RobotoBold { get { return robotoBold ?? (robotoBold = Load("Roboto-Bold")); } }

	private static Font Load(string name)
	{
		return Resources.Load("Fonts/" + name) as Font;
	}
}
