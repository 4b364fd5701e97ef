using System;
using System.IO;
using UnityEngine;

/// <summary>
/// The 3D mouse (3Dconnexion SpaceMouse / SpaceNavigator). Exist tells whether one is attached
/// (it shows up among the joysticks); ShowPropertyDialog opens the driver's properties program.
/// Written from its callers (ConnectionContextWindow); the original class is not in the tree.
/// </summary>
public static class InputSpaceWare
{
	public static bool Exist
	{
		get
		{
			foreach (var name in Input.GetJoystickNames())
			{
				if (string.IsNullOrEmpty(name))
					continue;
				var n = name.ToLowerInvariant();
				if (n.Contains("3dconnexion") || n.Contains("spacemouse") || n.Contains("spacenavigator") || n.Contains("spacepilot"))
					return true;
			}
			return false;
		}
	}

	/// <summary>Opens the 3Dconnexion properties panel, when the driver is installed (Windows).</summary>
	public static void ShowPropertyDialog()
	{
		string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
		string[] candidates =
		{
			Path.Combine(programFiles, @"3Dconnexion\3DxWare\3DxWinCore64\3DxProperties.exe"),
			Path.Combine(programFiles, @"3Dconnexion\3DxWare\3DxWinCore\3DxProperties.exe"),
		};
		foreach (var path in candidates)
		{
			if (!File.Exists(path))
				continue;
			try
			{
				System.Diagnostics.Process.Start(path);
			}
			catch (Exception e)
			{
				Debug.LogWarning("3D mouse properties could not be opened: " + e.Message);
			}
			return;
		}
		Debug.LogWarning("3D mouse driver properties program not found");
	}
}
