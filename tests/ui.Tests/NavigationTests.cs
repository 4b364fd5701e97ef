using application.logic;
using settings;
using UnityEngine;
using Xunit;

namespace ui.Tests
{
	/// <summary>3D navigation in each mode, with the keys, the mouse and the wheel.</summary>
	public class NavigationTests
	{
		[Fact]
		public void EachMode_KeysDragsAndWheel_MoveOrTurnTheCamera()
		{
			InViewer.Run(viewer =>
			{
				// a scene whose collision plane is a floor one unit below the camera's start (its three points)
				var plane = viewer.Find<AdvancedCamera>().collisionPlane;
				plane.p1.y = plane.p2.y = plane.p3.y = -1;
				// the mode picked in the navigation mode question is kept
				Demo.OpenIn3d(viewer, NavigationModeEnum.Naviswork);
				Assert.Equal(NavigationModeEnum.Naviswork, SettingsService.Instance.CurrentSettings.NavigationMode);

				Transform rig = GameObject.Find("Player").transform, camera = GameObject.Find("MainCamera").transform;
				System.Func<string> pose = () => rig.position.ToString("F3") + rig.eulerAngles.ToString("F3") + camera.eulerAngles.ToString("F3");
				// each mode with the mouse button that drives it (Game: right, Revit and SketchUp: middle, Hybrid: right,
				// Naviswork: left)
				var buttons = new[] { 1, 2, 2, 1, 0 };
				foreach (NavigationModeEnum mode in new[] { NavigationModeEnum.Game, NavigationModeEnum.Revit, NavigationModeEnum.SketchUp, NavigationModeEnum.Hybrid, NavigationModeEnum.Naviswork })
				{
					SettingsService.Instance.CurrentSettings.NavigationMode = mode;
					viewer.Frames(5);
					string before = pose();
					if (mode == NavigationModeEnum.Game)
					{
						foreach (KeyCode key in new[] { KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D })
						{
							string step = pose();
							viewer.Press(key, 20);
							Assert.NotEqual(step, pose());
						}
						// flying down (Q) through the floor puts the camera back on it
						viewer.Press(KeyCode.Q, 60);
						Assert.InRange(rig.position.y, -1.01f, -0.99f);
					}

					before = pose();
					Input.mousePosition = new Vector3(400, 300, 0);
					Input.SetMouseButton(buttons[(int)mode], true);
					viewer.Frames(2);
					for (int i = 0; i < 20; i++)
					{
						Input.mousePosition += new Vector3(5, 3, 0);
						viewer.Frames(1);
					}
					Input.SetMouseButton(buttons[(int)mode], false);
					viewer.Frames(2);
					Assert.True(before != pose(), mode + ": drag");

					before = pose();
					Input.mouseScrollDelta = new Vector2(0, 1);
					viewer.Frames(1);
					Input.mouseScrollDelta = Vector2.zero;
					viewer.Frames(10);
					Assert.True(before != pose(), mode + ": wheel");
				}
			});
		}
	}
}
