using UnityEngine;

/// <summary>
/// The viewer's log: formats a message (when arguments are given) and writes it to the engine's
/// log. Safe to call from worker threads.
/// </summary>
public static class DebugConsole
{
	public static void Log(string message, params object[] args)
	{
		Debug.Log(Format(message, args));
	}

	public static void LogWarning(string message, params object[] args)
	{
		Debug.LogWarning(Format(message, args));
	}

	public static void LogError(string message, params object[] args)
	{
		Debug.LogError(Format(message, args));
	}

	private static string Format(string message, object[] args)
	{
		return args == null || args.Length == 0 ? message : string.Format(message, args);
	}
}
