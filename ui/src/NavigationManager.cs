/*
 * Decides each frame which camera navigation sub-mode the input asks for and publishes it through
 * static properties whose setters raise events only when the value changes. LateUpdate polls
 * gamepad state, then DetermineNavigationMode maps mouse buttons and modifier keys, per the
 * configured navigation mode, to a sub-mode. The derived IsThisNavigationMode is set afterwards
 * because it reads that sub-mode. The manager's own handler for sub-mode changes blocks UI input
 * while navigating, moves the orbit pivot for some modes and writes the sub-mode into
 * AdvancedCamera. It runs only on certain screens, and disabling it resets both values.
 */
using application.logic;
using System;
using System.Threading;
using UnityEngine;
using aux;

public sealed class NavigationManager : MonoBehaviour
{
	/// <summary>
	/// Backing fields for the two published states; the setters compare against them so events fire
	/// only on real changes.
	/// </summary>
	private static bool _isThisNavigationMode;

	private static Action IsThisNavigationModeWasChanged;

	private static AdvancedCamera.SceneNavigationSubModeEnum _sceneNavigationMode;

	private static Action SceneNavigationModeWasChanged;

	/// <summary>
	/// Mouse position when a Hybrid rotate began, used on release to tell a click from a drag.
	/// </summary>
	private Vector3 hybridStartRotateMousePos = Vector3.zero;

	/// <summary>
	/// True only on the ruler, section cut, scene and track recorder screens; with no
	/// FeaturesController the state reads as NONE and the result is false.
	/// </summary>
	public static bool IsThisNavigationCompatibleState
	{
		get
		{
			FeaturesController instance = Singleton<FeaturesController>.Instance;
			ScreensEnum screensEnum = (!(instance != null)) ? ScreensEnum.NONE : instance.CurrentState;
			switch (screensEnum)
			{
			case application.logic.ScreensEnum.RULER_SCREEN:
			case application.logic.ScreensEnum.SECTION_CUT:
			case ScreensEnum.SCENE_SCREEN:
			case ScreensEnum.TRACK_RECORDER_SCREEN:
				return true;
			}
			return false;
		}
	}

	public static bool IsThisNavigationMode
	{
		get
		{
			return NavigationManager._isThisNavigationMode;
		}
		private set
		{
			if (NavigationManager._isThisNavigationMode == value)
			{
				return;
			}
			NavigationManager._isThisNavigationMode = value;
			if (NavigationManager.IsThisNavigationModeWasChanged != null)
			{
				NavigationManager.IsThisNavigationModeWasChanged();
			}
		}
	}

	/// <summary>
	/// Lock-free add: the combined delegate is stored only if the field still holds the value it
	/// was built from. Otherwise the loop retries with the newer list, so concurrent subscriptions
	/// are not lost.
	/// </summary>
	public static event Action OnIsThisNavigationModeWasChanged
	{
		add
		{
			Action current = NavigationManager.IsThisNavigationModeWasChanged;
			Action previous;
			do
			{
				previous = current;
				current = Interlocked.CompareExchange(ref NavigationManager.IsThisNavigationModeWasChanged, (Action)System.Delegate.Combine(previous, value), current);
			}
			while ((object)current != previous);
		}
		// Same compare-and-swap retry, removing instead of combining.
		remove
		{
			Action current = NavigationManager.IsThisNavigationModeWasChanged;
			Action previous;
			do
			{
				previous = current;
				current = Interlocked.CompareExchange(ref NavigationManager.IsThisNavigationModeWasChanged, (Action)System.Delegate.Remove(previous, value), current);
			}
			while ((object)current != previous);
		}
	}

	public static AdvancedCamera.SceneNavigationSubModeEnum SceneNavigationMode
	{
		get
		{
			return NavigationManager._sceneNavigationMode;
		}
		private set
		{
			if (NavigationManager._sceneNavigationMode == value)
			{
				return;
			}
			NavigationManager._sceneNavigationMode = value;
			if (NavigationManager.SceneNavigationModeWasChanged != null)
			{
				NavigationManager.SceneNavigationModeWasChanged();
			}
		}
	}

	/// <summary>
	/// Same compare-and-swap pattern as the event above.
	/// </summary>
	public static event Action OnSceneNavigationModeWasChanged
	{
		add
		{
			Action current = NavigationManager.SceneNavigationModeWasChanged;
			Action previous;
			do
			{
				previous = current;
				current = Interlocked.CompareExchange(ref NavigationManager.SceneNavigationModeWasChanged, (Action)System.Delegate.Combine(previous, value), current);
			}
			while ((object)current != previous);
		}
		remove
		{
			Action current = NavigationManager.SceneNavigationModeWasChanged;
			Action previous;
			do
			{
				previous = current;
				current = Interlocked.CompareExchange(ref NavigationManager.SceneNavigationModeWasChanged, (Action)System.Delegate.Remove(previous, value), current);
			}
			while ((object)current != previous);
		}
	}

	public static NavigationManager Initialize()
	{
		return Singleton<NavigationManager>.Instance;
	}

	private void Awake()
	{
		// Subscribing to its own static event routes every sub-mode change, including those made
		// in OnDisable, through SceneNavigationModeWasChangedHandler.
		Singleton<FeaturesController>.Instance.CurrentStateChanged += new Action<ScreensEnum, ScreensEnum>(this.ScreenWasChangedHandler);
		NavigationManager.OnSceneNavigationModeWasChanged += new Action(this.SceneNavigationModeWasChangedHandler);
	}

	private void Start()
	{
		// Selection changes can move the orbit pivot; see HighlightingChanged.
		Singleton<ObjectHighlighter>.Instance.HighlightingChanged += new Action(this.HighlightingChanged);
	}

	private void SceneNavigationModeWasChangedHandler()
	{
		// Any sub-mode other than None means a navigation gesture is in progress, so UI input is
		// ignored until it ends.
		bool ignoreInput = NavigationManager.SceneNavigationMode != AdvancedCamera.SceneNavigationSubModeEnum.None;
		UIHelper.IgnoreInput = ignoreInput;
		this.SynchronizeScene(ignoreInput);
	}

	/// <summary>
	/// Only NavigationModeEnum.Revit recenters the pivot on the selection; when no center is found
	/// the pivot stays where it was.
	/// </summary>
	private void HighlightingChanged()
	{
		if (Singleton<SettingsService>.Instance == null || Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode != settings.NavigationModeEnum.Revit)
		{
			return;
		}
		if (Scene.vimRoot == null)
		{
			return;
		}
		Vector3 navigatePivot;
		if (!Singleton<ObjectHighlighter>.Instance.GetCenterOfSelectedObjects(out navigatePivot))
		{
			return;
		}
		Scene.vimRoot.navigatePivot = navigatePivot;
		Scene.vimRoot.navigatePivot_trayStartAnimate();
	}

	/// <summary>
	/// Uses the same screen list as IsThisNavigationCompatibleState; disabling the component runs
	/// OnDisable, which drops both states.
	/// </summary>
	private void ScreenWasChangedHandler(ScreensEnum from, ScreensEnum to)
	{
		switch (to)
		{
		case application.logic.ScreensEnum.RULER_SCREEN:
		case application.logic.ScreensEnum.SECTION_CUT:
		case ScreensEnum.SCENE_SCREEN:
		case ScreensEnum.TRACK_RECORDER_SCREEN:
			base.enabled = true;
			return;
		}
		base.enabled = false;
	}

	private void LateUpdate()
	{
		if (Scene.vimRoot == null)
		{
			return;
		}
		// Gamepad activity counts when either gamepad axis exceeds 0.1, either right analog axis
		// exceeds 0.001, or Xbox_A or PS_A is held or released this frame.
		float xAxis = GamepadRightAnalog.GetXAxis(true);
		float yAxis = GamepadRightAnalog.GetYAxis(true);
		float axis = InputSystem.InputGetAxisHorizontalGamepad();
		float axis2 = InputSystem.InputGetAxisVerticalGamepad();
		bool flag = Mathf.Abs(axis) > 0.1f || Mathf.Abs(axis2) > 0.1f || Mathf.Abs(yAxis) > 0.001f || Mathf.Abs(xAxis) > 0.001f || Input.GetButton("Xbox_A") || Input.GetButtonUp("Xbox_A") || Input.GetButton("PS_A") || Input.GetButtonUp("PS_A");
		// Order matters: DetermineIsThisNavigationMode reads SceneNavigationMode, so the sub-mode
		// is updated first, and its change handler runs before the flag changes.
		NavigationManager.SceneNavigationMode = this.DetermineNavigationMode(flag);
		NavigationManager.IsThisNavigationMode = this.DetermineIsThisNavigationMode(flag);
	}

	/// <summary>
	/// Re-evaluates without gamepad input; after a switch away from the navigation screens this
	/// yields None and false, so listeners see navigation end.
	/// </summary>
	private void OnDisable()
	{
		NavigationManager.SceneNavigationMode = this.DetermineNavigationMode(false);
		NavigationManager.IsThisNavigationMode = this.DetermineIsThisNavigationMode(false);
	}

	/// <summary>
	/// Runs on every sub-mode change; inNavigationMode is true when the new sub-mode is not None.
	/// The published sub-mode is copied into AdvancedCamera only at the end, so navigateSubMode
	/// still holds the previous value while the branches run.
	/// </summary>
	private void SynchronizeScene(bool inNavigationMode)
	{
		settings.NavigationModeEnum navigationMode = Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode;
		if (inNavigationMode)
		{
			// The Game sub-mode needs no scene preparation.
			if (NavigationManager.SceneNavigationMode == AdvancedCamera.SceneNavigationSubModeEnum.Game)
			{
			}
			else if (navigationMode == settings.NavigationModeEnum.SketchUp && NavigationManager.SceneNavigationMode == AdvancedCamera.SceneNavigationSubModeEnum.Rotate)
			{
				// Starting a SketchUp rotate orbits around whatever lies at the screen center.
				this.UpdateSketchUpPivot();
			}
			else if (navigationMode == settings.NavigationModeEnum.Hybrid && NavigationManager.SceneNavigationMode == AdvancedCamera.SceneNavigationSubModeEnum.Rotate)
			{
				this.hybridStartRotateMousePos = UnityHelpers.screenMousePosition;
			}
			else if (navigationMode == settings.NavigationModeEnum.Naviswork)
			{
				// Entering Naviswork navigation from None clears the mouse offset. If the camera
				// already has a sub-mode, the published mode is set back to it, which re-enters
				// this handler, so the sub-mode chosen at the start stays until navigation ends.
				if (Singleton<AdvancedCamera>.Instance.navigateSubMode == AdvancedCamera.SceneNavigationSubModeEnum.None)
				{
					Singleton<AdvancedCamera>.Instance.normalizedMouseOffset = Vector2.zero;
				}
				else
				{
					NavigationManager.SceneNavigationMode = Singleton<AdvancedCamera>.Instance.navigateSubMode;
				}
			}
		}
		else if (navigationMode == settings.NavigationModeEnum.Hybrid && Singleton<AdvancedCamera>.Instance.navigateSubMode == AdvancedCamera.SceneNavigationSubModeEnum.Rotate)
		{
			// A Hybrid rotate that ends less than 3 units from where it began counts as a click
			// and moves the pivot to the point under the cursor; a 2-unit wobble counts, a 5-unit
			// drag does not.
			if ((UnityHelpers.screenMousePosition - this.hybridStartRotateMousePos).magnitude < 3f)
			{
				this.UpdateHybridPivot();
			}
		}
		else if (navigationMode == settings.NavigationModeEnum.Naviswork)
		{
			// Leaving Naviswork navigation clears the mouse offset.
			Singleton<AdvancedCamera>.Instance.normalizedMouseOffset = Vector2.zero;
		}
		Singleton<AdvancedCamera>.Instance.navigateSubMode = NavigationManager.SceneNavigationMode;
	}

	private void UpdateSketchUpPivot()
	{
		if (Scene.vimRoot == null)
		{
			return;
		}
		// Integer halves of the native screen size give the center, so 1920 x 1080 gives (960,
		// 540). A ray miss leaves the pivot unchanged.
		Vector3 position = new Vector3((float)(UnityHelpers.NativeScreenWidth / 2), (float)(UnityHelpers.NativeScreenHeight / 2), 0f);
		Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(position);
		Vector3 navigatePivot;
		if (UnityHelpers.Raycast(ray, out navigatePivot, UnityHelpers.Camera3d.farClipPlane, -1))
		{
			Scene.vimRoot.navigatePivot = navigatePivot;
			Scene.vimRoot.navigatePivot_trayStartAnimate();
		}
	}

	private void UpdateHybridPivot()
	{
		if (Scene.vimRoot == null)
		{
			return;
		}
		// Same as the SketchUp pivot, but the ray starts at the mouse position in the 3D camera.
		Vector3 position = UnityHelpers.camera3dMousePosition;
		Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(position);
		Vector3 navigatePivot;
		if (UnityHelpers.Raycast(ray, out navigatePivot, UnityHelpers.Camera3d.farClipPlane, -1))
		{
			Scene.vimRoot.navigatePivot = navigatePivot;
			Scene.vimRoot.navigatePivot_trayStartAnimate();
		}
	}

	private bool DetermineIsThisNavigationMode(bool isGamepadUsed)
	{
		return NavigationManager.IsThisNavigationCompatibleState && NavigationManager.SceneNavigationMode != AdvancedCamera.SceneNavigationSubModeEnum.None;
	}

	/// <summary>
	/// Gates run in order and each failure returns None: a compatible screen, settings present,
	/// navigation enabled, no input field focused in the last two frames, and a scene root present.
	/// </summary>
	private AdvancedCamera.SceneNavigationSubModeEnum DetermineNavigationMode(bool isGamepadUsed)
	{
		if (!NavigationManager.IsThisNavigationCompatibleState)
		{
			return AdvancedCamera.SceneNavigationSubModeEnum.None;
		}
		if (Singleton<SettingsService>.Instance == null)
		{
			return AdvancedCamera.SceneNavigationSubModeEnum.None;
		}
		if (!Singleton<SettingsService>.Instance.CurrentSettings.NavigationEnable)
		{
			return AdvancedCamera.SceneNavigationSubModeEnum.None;
		}
		if (UIHelper.IsSomeInputFieldFocusedLastTwoFrames)
		{
			return AdvancedCamera.SceneNavigationSubModeEnum.None;
		}
		if (Scene.vimRoot == null)
		{
			return AdvancedCamera.SceneNavigationSubModeEnum.None;
		}
		// A pointer over a UI element blocks only starting navigation. Once a sub-mode is active,
		// dragging over the UI continues it, and gamepad input skips this check.
		if (NavigationManager.SceneNavigationMode == AdvancedCamera.SceneNavigationSubModeEnum.None && iGUIHelper.IsMouseOverAnyElement && !isGamepadUsed)
		{
			return AdvancedCamera.SceneNavigationSubModeEnum.None;
		}
		if (Singleton<SettingsService>.Instance.CurrentSettings.IsGameNavigation)
		{
			AdvancedCamera.InputSettings inputSettings = Singleton<AdvancedCamera>.Instance.inputSettings;
			// Game navigation starts on right mouse, the movement or jump buttons, V, the
			// configured fly and look keys, Shift without Control, or gamepad activity; the frame
			// Jump is released also counts.
			if (Input.GetKey(KeyCode.Mouse1) || Input.GetButton("Up") || Input.GetButton("Down") || Input.GetButton("Along") || Input.GetButton("Horizontal") || Input.GetButton("Jump") || Input.GetButtonUp("Jump") || Input.GetKey(KeyCode.V) || Input.GetKey(inputSettings.flyDownKey) || Input.GetKey(inputSettings.flyUpKey) || Input.GetKey(inputSettings.lookLeft) || Input.GetKey(inputSettings.lookRight) || Input.GetKey(inputSettings.lookUp) || Input.GetKey(inputSettings.lookDown) || (((Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) && !Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl)) || isGamepadUsed))
			{
				return AdvancedCamera.SceneNavigationSubModeEnum.Game;
			}
		}
		else if (Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode == settings.NavigationModeEnum.Revit)
		{
			// Middle button alone moves, right or middle with only Shift rotates, and with only
			// Control sets Pivot; holding both Shift and Control matches none of these and falls
			// through to None.
			if (Input.GetKey(KeyCode.Mouse2) && !Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift) && !Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl))
			{
				return AdvancedCamera.SceneNavigationSubModeEnum.Move;
			}
			if ((Input.GetKey(KeyCode.Mouse1) || Input.GetKey(KeyCode.Mouse2)) && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) && !Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl))
			{
				return AdvancedCamera.SceneNavigationSubModeEnum.Rotate;
			}
			if ((Input.GetKey(KeyCode.Mouse1) || Input.GetKey(KeyCode.Mouse2)) && !Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift) && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)))
			{
				return AdvancedCamera.SceneNavigationSubModeEnum.Pivot;
			}
		}
		else if (Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode == settings.NavigationModeEnum.SketchUp)
		{
			// Middle button rotates, and adding Shift switches it to Move.
			if (Input.GetKey(KeyCode.Mouse2) && !Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift))
			{
				return AdvancedCamera.SceneNavigationSubModeEnum.Rotate;
			}
			if (Input.GetKey(KeyCode.Mouse2) && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)))
			{
				return AdvancedCamera.SceneNavigationSubModeEnum.Move;
			}
		}
		else if (Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode == settings.NavigationModeEnum.Hybrid)
		{
			// Right button takes precedence when right and middle are both held.
			if (Input.GetKey(KeyCode.Mouse1))
			{
				return AdvancedCamera.SceneNavigationSubModeEnum.Rotate;
			}
			if (Input.GetKey(KeyCode.Mouse2))
			{
				return AdvancedCamera.SceneNavigationSubModeEnum.Move;
			}
		}
		else if (Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode == settings.NavigationModeEnum.Naviswork)
		{
			// Left button flies, or moves when Control is held; middle button also moves.
			if (Input.GetKey(KeyCode.Mouse0))
			{
				if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
				{
					return AdvancedCamera.SceneNavigationSubModeEnum.NavisMove;
				}
				return AdvancedCamera.SceneNavigationSubModeEnum.NavisFly;
			}
			else if (Input.GetKey(KeyCode.Mouse2))
			{
				return AdvancedCamera.SceneNavigationSubModeEnum.NavisMove;
			}
		}
		return AdvancedCamera.SceneNavigationSubModeEnum.None;
	}
}
