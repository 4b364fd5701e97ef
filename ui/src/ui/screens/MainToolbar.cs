/*
 * Wires the top toolbar's navigation and tool buttons when the component starts. The fly-mode
 * toggle's state comes from FeaturesHlp.FlyMode, and it becomes passive when the project has no
 * collisions. The issue-bubble toggle mirrors the setting in the current settings object. Ruler,
 * map and section-cut modes are reached by changing FeaturesController's current screen, and those
 * three buttons are disabled in forced VR. Holding gamepad B also toggles fly mode, but only on
 * the scene screen.
 */
using aux;
using application.logic;
using settings;
using ui.panel;
using ui.common;
using UnityEngine;
using vim;

namespace ui.screens
{
	// Main form of the top toolbar.
	public class MainToolbar : MonoBehaviour
	{
		// Layout
		[SerializeField] private ToggleButton flyMode;
		[SerializeField] private Area viewPoints;
		[SerializeField] private Area rullerMode;
		[SerializeField] private Area mapMode;
		[SerializeField] private ToggleButton2 showIssueBubblesToggle;
		[SerializeField] private AddMarkerButton addMarker;
		[SerializeField] private Area sectionCut;
		[SerializeField] private Area progressIndicator;
		[SerializeField] private Area home;
		[SerializeField] private Area quit;
		[SerializeField] private Area activateIglooController;
		[SerializeField] private Area fit2screen;

		// Start logic
		protected virtual void Start()
		{
			flyMode.clickCallback += ToggleFlyMode;
			viewPoints.clickCallback += ShowViewPointsPanel; // Opening the viewpoints menu
			rullerMode.clickCallback += SwitchOnRullerMode; // Switching to the ruler mode
			mapMode.clickCallback += SwitchOnMapMode; // Switching to the map mode
			sectionCut.clickCallback += SwitchOnSectionCut; // Switching to the SectionCut mode

			// The settings object is captured once, so the click lambda keeps writing to this
			// instance even if CurrentSettings later returns a different one.
			var settings = SettingsService.Instance.CurrentSettings;
			settings.OnShowIssueBubblesIn3DChanged += b => RefreshBubblesIn3DState();
			showIssueBubblesToggle.clickCallback += () =>
			{
				settings.ShowIssueBubblesIn3D = !settings.ShowIssueBubblesIn3D;
				// The flag is read after the flip, so the statistic records the newly set
				// visibility.
				global::Statistics.AddStat(vim.StatActionType.ToggleIssuePins, "visible", !settings.ShowIssueBubblesIn3D ? "false" : "true");
			};
			// Initial sync, so the toggle matches the setting before any change event fires.
			RefreshBubblesIn3DState();
			addMarker.onCreateMarker += () => SceneScreen.Instance.CreateNewIssue();
			// The Igloo button is optional; when present but Igloo mode is inactive, it is
			// disabled instead of wired.
			if (activateIglooController != null)
			{
				if (ViewerIglooControllerBridge.Instance.iglooModeIsActive)
					activateIglooController.clickCallback += ViewerIglooControllerBridge.Instance.SwitchIglooController;
				else
					activateIglooController.enabled = false;
			}
			home.clickCallback += Go2HomeViewPoint; // Showing the point home
			fit2screen.clickCallback += Fit2Screen;

			// Quit is optional on this toolbar and is only wired when assigned.
			if (quit != null)
			{
				quit.clickCallback += Platform.Quit; // Closing the application
			}

			// Update INavMesh* state on navigation mode changing.
			SettingsService.Instance.CurrentSettings.NavigationModeChanged +=
				delegate(NavigationModeEnum from, NavigationModeEnum to) {
					UpdateFlyWalkAccessibility();
				};

			// Update INavMesh* state on collisions presence changing.
			FeaturesHlp.Instance.AreCollisionsPresentChanged += (value) => UpdateFlyWalkAccessibility();
			FeaturesHlp.Instance.FlyModeChanged += OnFlyModeChanged;

			// The mapping is inverted: fly mode on shows NotPressed0 and off shows Pressed1.
			// OnFlyModeChanged uses the same mapping.
			flyMode.CurrentState = (FeaturesHlp.Instance.FlyMode ? ToggleButton.State.NotPressed0 : ToggleButton.State.Pressed1);
			// Navigation-mode changes also trigger this check, although the method only reads
			// whether collisions are present.
			UpdateFlyWalkAccessibility();

			if (VRManager.VRForced)
			{
				rullerMode.setEnabled(false);
				mapMode.setEnabled(false);
				sectionCut.setEnabled(false);
			}

			global::Events.Subscribe<GamepadButtonsHolded>(OnGamepadButtonsHolded);
		}

		void RefreshBubblesIn3DState()
		{
			var settings = SettingsService.Instance.CurrentSettings;
			showIssueBubblesToggle.CurrentState = settings.ShowIssueBubblesIn3D ? ToggleButton2.State.Pressed1 : ToggleButton2.State.NotPressed0;
		}

		// Gamepad Special Handling.
		private void OnGamepadButtonsHolded(GamepadButtonsHolded ev)
		{
			// Gamepad input is ignored outside the scene screen and while a text field has focus.
			if (FeaturesController.Instance.CurrentState != ScreensEnum.SCENE_SCREEN)
				return;

			if (UIHelper.IsSomeInputFieldFocused)
				return;

			// Toggle FlyMode
			if (ev.buttons.Contains(GamepadButtons.B))
				FeaturesHlp.Instance.FlyMode = !FeaturesHlp.Instance.FlyMode;
		}

		// Open the viewpoints panel
		private void ShowViewPointsPanel()
		{
			var viewPointsPanel = ViewPointsPanel.Instance;

			RightPanel.Instance.Child = viewPointsPanel;
		}

		// Update State of NavMesh Related Buttons.
		private void UpdateFlyWalkAccessibility()
		{
			// Without collisions the fly/walk toggle cannot be used and stays passive.
			flyMode.Passive = !FeaturesHlp.Instance.AreCollisionsPresent;
		}

		void OnFlyModeChanged(bool state)
		{
			flyMode.CurrentState = state ? ToggleButton.State.NotPressed0 : ToggleButton.State.Pressed1;
		}

		// Enable FlyMode
		private void ToggleFlyMode()
		{
			// Clicks outside the scene screen are ignored. The button's look changes through
			// OnFlyModeChanged when FeaturesHlp raises FlyModeChanged.
			if (FeaturesController.Instance.CurrentState != ScreensEnum.SCENE_SCREEN)
				return;

			FeaturesHlp.Instance.FlyMode = !FeaturesHlp.Instance.FlyMode;
		}

		// Switching to Ruler Mode
		private void SwitchOnRullerMode()
		{
			// Measuring needs collisions; without them a warning is traced and the screen does not
			// change.
			if (FeaturesHlp.Instance.AreCollisionsPresent)
				FeaturesController.Instance.ChangeCurrentState(ScreensEnum.RULER_SCREEN);
			else
			{
				Trace.Warning(UserText.theCollisionsForThisProjectWereTurnedOffInTheEditorForOptimizationPurposesSoItIsNotPossibleToMeasureAnyDistance);
			}
		}

		// Open the map screen
		private void SwitchOnMapMode()
		{
			FeaturesController.Instance.CurrentState = ScreensEnum.MAP_SCREEN;
		}

		// Swithc on the cut mode
		private void SwitchOnSectionCut()
		{
			FeaturesController.Instance.CurrentState = ScreensEnum.SECTION_CUT;
		}

		// Fit 2 screen button
		private void Fit2Screen()
		{
			AdvancedCamera.Instance.cameraFit();
		}

		// Going back to the start point. Nearly the same as in ViewPointsPanel
		private void Go2HomeViewPoint()
		{
			// The right panel is closed first. The home viewpoint's own action is used when there
			// is one; otherwise the camera is fitted, scene visibility is reset with null and the
			// section cut is cleared. The statistic is recorded in both cases.
			RightPanel.Instance.Child = null;

			ViewPointModel viewPointElement = ViewPointsPanel.Instance.HomeViewPoint;
			if (viewPointElement != null)
				viewPointElement.FireAction(EventModifiers.None, false);
			else
			{
				AdvancedCamera.Instance.cameraFit();
				LayersTable.Instance.SetSceneVisibility(null);
				SectionCut.Instance.ClearSectionCut();
			}

			global::Statistics.AddStat(vim.StatActionType.JumpHome, null);
		}

		// Changing user
		private void ChangeUser()
		{
			LeftPanel.Instance.Minimized = true;
			ProfileScreen.Instance.Minimized = false;
		}
	}
}
