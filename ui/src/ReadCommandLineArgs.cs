using System;

/// <summary>
/// The viewer's command line switches, such as "-igloo3DEnabled" (ViewerIglooControllerBridge).
/// </summary>
public static class ReadCommandLineArgs
{
	/// <summary>True when the switch is on the command line, whatever its case.</summary>
	public static bool ArgumentExists(string argument)
	{
		foreach (var arg in Environment.GetCommandLineArgs())
		{
			if (string.Equals(arg, argument, StringComparison.OrdinalIgnoreCase))
				return true;
		}
		return false;
	}
}
