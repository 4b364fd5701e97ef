using UnityEngine;

/// <summary>
/// The "working" dots shown after progress texts: one to three dots, one more every half second.
/// Used by processes that write their own information line (ChangeWorkingFolderProcess).
/// </summary>
public static class ProgressIndicatorController
{
	public const float DotsStep = 0.5f;

	public static string Dots
	{
		get
		{
			int count = (int)(Time.realtimeSinceStartup / DotsStep) % 3;
			return string.Empty.PadLeft(count + 1, '.');
		}
	}
}
