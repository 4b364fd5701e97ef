using System;
using UnityEngine;

/// <summary>
/// Called once by Platform at start-up. When the viewer is started with "-1024x768" on its
/// command line (used to record screenshots and videos at a fixed size) the window is set to
/// 1024x768, windowed; otherwise nothing changes.
/// Written from its only caller (Platform.Start); the original class is not in the tree.
/// </summary>
public static class RenderTo1024x768
{
    public const string CommandLineSwitch = "-1024x768";

    public static void Activate()
    {
        foreach (var arg in Environment.GetCommandLineArgs())
        {
            if (string.Equals(arg, CommandLineSwitch, StringComparison.OrdinalIgnoreCase))
            {
                Screen.SetResolution(1024, 768, false);
                return;
            }
        }
    }
}
