using System;
using System.IO;
using application.logic;
using settings;
using ui.screens;
using Xunit;

namespace ui.Tests
{
	/// <summary>
	/// The preferences window and its transparency, and changed settings kept after a restart (the
	/// window's transparency is not: without a 3D scene, as at start, the window makes itself opaque and stores that).
	/// </summary>
	public class SettingsTests
	{
		[Fact]
		public void Preferences_OpenFromTheToolbar_AndChangedSettingsAreKeptAfterARestart()
		{
			string persistent = Path.Combine(Path.GetTempPath(), "ui.Tests", Guid.NewGuid().ToString("N"));
			try
			{
				InViewer.Run(new InViewer.Setup { PersistentData = persistent }, viewer =>
				{
					Demo.OpenIn3d(viewer);
					// the sheets gallery, the opaque window over it and the gallery again in quick turn, then the scene: its camera stays on
					foreach (string button in new[] { "mode2d", "preferences", "close", "mode3d" })
					{
						Parts.Click(button == "close" ? (object)SettingsWindow.Instance : viewer.Find<SuperTopToolbar>(), button);
						viewer.Frames(3);
					}
					Assert.Equal(ScreensEnum.SCENE_SCREEN, FeaturesController.Instance.CurrentState);
					viewer.Frames(40);
					Assert.True(viewer.Find<CameraOptimizer>().IsCameraEnabled);
					Parts.Click(viewer.Find<SuperTopToolbar>(), "preferences");
					viewer.Frames(5);
					Assert.Equal(ScreensEnum.SETTINGS_SCREEN, FeaturesController.Instance.CurrentState);
					var window = SettingsWindow.Instance;
					Assert.False(window.Minimized);

					// an opaque window hides the scene, so its camera is turned off; a transparent one shows it
					var optimizer = viewer.Find<CameraOptimizer>();
					Assert.True(viewer.FramesUntil(() => !optimizer.IsCameraEnabled));
					Parts.Click(window, "transparency");
					Assert.Equal(SettingsWindow.WindowStateEnum.Transparent, window.WindowState);
					Assert.True(optimizer.IsCameraEnabled);

					var invert = viewer.Find<iGUIActionInvertmouseButtonClick2>().GetComponent<iGUIToggleButtonController>().area;
					invert.clickCallback(invert);
					Assert.True(SettingsService.Instance.CurrentSettings.MouseInvertionHorizontal);
					SettingsService.Instance.CurrentSettings.NavigationMode = NavigationModeEnum.Revit;

					Parts.Click(window, "close");
					viewer.Frames(5);
					Assert.Equal(ScreensEnum.SCENE_SCREEN, FeaturesController.Instance.CurrentState);
					Assert.True(optimizer.IsCameraEnabled);
				});

				InViewer.Run(new InViewer.Setup { PersistentData = persistent }, viewer =>
				{
					viewer.Frames(30);
					Assert.Equal(NavigationModeEnum.Revit, SettingsService.Instance.CurrentSettings.NavigationMode);
					Assert.True(SettingsService.Instance.CurrentSettings.MouseInvertionHorizontal);
				});
			}
			finally
			{
				Directory.Delete(persistent, true);
			}
		}
	}
}
