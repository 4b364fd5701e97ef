/*
 * Base behaviour for a 3D scene. It turns taps, mouse clicks and a gamepad button into single and
 * double interactions, which subclasses implement in InteractWithScene and
 * InteractWithSceneDoubleClick. Start subscribes to InteractiveProvider taps and the
 * GamepadButtonsHolded event. OnDestroy removes those same handlers and reports the closed scene
 * to SceneLoader. CheckMouseClicks keeps a short window in which a second click counts as a double
 * click, and RaycastClash finds the nearest highlighted clash object under a ray while the issue
 * tracker is visible.
 */
using aux;
using UnityEngine;
using System;
using vim;
using application.logic;
using layers;
using ui.screens;
using ui;
using ralveto.description;
using Vector3 = UnityEngine.Vector3;
using Environment = vim.EnvironmentDef;

/// <summary>
/// Scene abstraction.
/// </summary>
public abstract class Scene : MonoBehaviour
{
	[System.NonSerialized]
	private Environment.LightingType _lightingType;
	
	[System.NonSerialized]
	private bool _preferDisabledRealtimeShadows;

    [System.NonSerialized]
    public static Scene vimRoot;

    [System.NonSerialized]
    public string sceneName;
    public abstract bool InteractWithScene(Vector3 position);

    public abstract void InteractWithSceneDoubleClick(Vector3 position);

	public Environment.LightingType LightingType
	{
		get
		{
			return _lightingType;
		}
		set
		{
			_lightingType = value;
			
			// Any lighting type other than NONE switches the lighting setting on, and NONE
			// switches it off.
			singleton<SettingsService>().CurrentSettings.Lighting = !(value == Environment.LightingType.NONE);
		}
	}
	
	public bool PreferDisabledRealtimeShadows
	{
		get
		{
			return _preferDisabledRealtimeShadows;
		}
		set
		{
			_preferDisabledRealtimeShadows = value;
			
			// True forces lighting off; false leaves the lighting setting as it is.
			if (value)
				singleton<SettingsService>().CurrentSettings.Lighting = false;
		}
	}

	public Vector3 navigatePivot { get; set; }

	public float navigatePivot_timeStartAnimate { get; private set; }

	public float navigatePivot_timeStopAnimate { get; private set; }

	/// <summary>
	/// Opens a one-second window on real time, so timeScale does not affect it. A call while a
	/// window is still open is ignored: a call at 10.0 sets 10.0 to 11.0, a call at 10.5 changes
	/// nothing, and a call at 11.2 sets 11.2 to 12.2.
	/// </summary>
	public void navigatePivot_trayStartAnimate()
	{
		float currentTime = Time.realtimeSinceStartup;
		if (currentTime > navigatePivot_timeStopAnimate)
		{
			navigatePivot_timeStartAnimate = currentTime;
			navigatePivot_timeStopAnimate = currentTime + 1f;
		}
	}

	protected LayerItemsWindow layerItems
	{
		get { return singleton<LayerItemsWindow>(); }
	}

	protected LayersWindow layers
	{
		get { return singleton<LayersWindow>(); }
	}

	protected FeaturesController controller
	{
		get { return singleton<FeaturesController>(); }
	}

    protected ToolTip tooltip
    {
        get { return singleton<ToolTip>(); }
    }

	protected static T singleton<T>() where T : MonoBehaviour
	{
		return Singleton<T>.Instance;
	}
		
	protected virtual void InteractWithSceneTap(Vector3 position)
	{
		
		// The screen position is converted once, and both calls below get the converted value.
		position = UnityHelpers.AdoptScreenToCamera(position);

		// Double and hold taps try the single-click action first and fall back to the double-click
		// action only when nothing was handled.
		var res = InteractWithScene(position);
		if (!res)
		{
			InteractWithSceneDoubleClick(position);
		}
	}

	protected virtual void Escape(Vector3 position)
	{
		// A single tap over a GUI element is ignored. Otherwise it leaves the object info screen
		// and clears any tooltip or selection.
		if (iGUIHelper.IsMouseOverAnyElement)
			return;
		if (controller.CurrentState == ScreensEnum.OBJECT_INFO_SCREEN)
			controller.RevertState();
		ClearTooltipIfActive();
	}

	protected void ClearTooltipIfActive()
	{
		// Resets only if something is shown or selected. It restores transparency, unselects in
		// both windows, removes the backlight and hides the tooltip.
		if (tooltip.IsActive || layerItems.HasSelectedItem() || layers.HasSelectedItem())
		{
            LayerItemsTransparator.RestoreTransparency();
            layerItems.UnselectCurrentItem();
            layers.UnselectCurrentItem();
            tooltip.BacklightObject(null, false);
            tooltip.IsActive = false;
		}
	}

	protected virtual void Start()
	{
		// If no InteractiveProvider exists, tap input is simply not connected. The gamepad
		// subscription below is made either way.
		InteractiveProvider provider = (InteractiveProvider)FindObjectOfType(typeof(InteractiveProvider));
		if (provider != null)
		{
			provider.DoubleTap += InteractWithSceneTap;
			provider.HoldTap += InteractWithSceneTap;
			provider.SingleTap += Escape;
		}

		Events.Subscribe<GamepadButtonsHolded>(OnGamepadButtonsHolded);
	}

	protected virtual void OnDestroy()
	{
		// The provider is looked up again here, and detaching is skipped if none is found.
		InteractiveProvider provider = (InteractiveProvider)FindObjectOfType(typeof(InteractiveProvider));
		if (provider != null)
		{
			provider.DoubleTap -= InteractWithSceneTap;
			provider.HoldTap -= InteractWithSceneTap;
			provider.SingleTap -= Escape;
		}
		Events.Unsubscribe<GamepadButtonsHolded>(OnGamepadButtonsHolded);

		// SceneClosed is a delegate field, so it is checked for subscribers before it is invoked
		// with sceneName.
		if (singleton<SceneLoader>() != null && singleton<SceneLoader>().SceneClosed != null)
		{
			singleton<SceneLoader>().SceneClosed(sceneName);
		}
	}

	protected virtual void Update()
	{
		// No click handling while the pointer is over the GUI or while in navigation mode.
		if (iGUIHelper.IsMouseOverAnyElement || NavigationManager.IsThisNavigationMode)
			return;
		if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
			singleton<LeftPanel>().Minimized = true;
		// While the object info screen is shown, a click or a released Escape closes it, and that
		// input never reaches the scene.
		if ( controller.CurrentState == ScreensEnum.OBJECT_INFO_SCREEN )
		{
			if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetKeyUp(KeyCode.Escape))
				 controller.RevertState();
			return;
		}

		// Mouse clicks are processed only when debugMouse is off and no touches are active.
		if (!singleton<InputmodeSelector>().debugMouse && TouchInput.touchCount == 0)
			 CheckMouseClicks(MouseTriggerClick);
	}

	private void OnGamepadButtonsHolded(GamepadButtonsHolded ev)
	{
		// Holding X goes through the same single/double-click logic, with VR_XboxTriggerClick as
		// the trigger.
		if (ev.buttons.Contains(GamepadButtons.X))
			CheckMouseClicks(VR_XboxTriggerClick);
	}

	protected bool IsMultiselectClick()
	{
		return Input.GetKey(KeyCode.LeftControl);
	}

	/// <summary>
	/// Double-click state shared by the mouse and gamepad paths: whether a first click is pending,
	/// its Time.time, and the window length in seconds.
	/// </summary>
	bool waitForDoubleClick = false;
	bool timer_running;
	float timer_for_double_click;
	const float delay = 0.25f;
	/// <summary>
	/// A first trigger runs InteractWithScene and, unless Ctrl is held, opens the window. A trigger
	/// inside the window runs InteractWithSceneDoubleClick and closes it. For example, clicks at
	/// 1.00 and 1.20 give a single then a double, while a click at 1.30 after one at 1.00 is a new
	/// single. Ctrl-clicks never open the window, so each one is a single.
	/// </summary>
	private void CheckMouseClicks(Func<bool> trigger)
	{
		if (trigger())
		{
			var rayPos = UnityHelpers.camera3dMousePosition;

			if (!waitForDoubleClick)
			{
				waitForDoubleClick = !IsMultiselectClick();
				timer_for_double_click = Time.time;
				InteractWithScene(rayPos);
			}
			else
			{
				waitForDoubleClick = false;
				InteractWithSceneDoubleClick(rayPos);
			}
		}

		// Expiry is checked on every call, not only on clicks, so the window closes at the first
		// call more than 0.25 s after the first click.
		if (waitForDoubleClick && (Time.time - timer_for_double_click) > delay)
		{
			waitForDoubleClick = false;
		}
	}

	private bool MouseTriggerClick()
	{
		return Input.GetMouseButtonDown(0);
	}

	private bool VR_XboxTriggerClick()
	{
		return VRManager.VRForced && !VRGUI.IsGUIVisible();
	}

	/// <summary>
	/// Helper function for raycast clash objects.
	/// If clash object is not visible - raytrace does not occur.
	/// </summary>
	public static SceneBuilder2.ObjectColliderMem RaycastClash(Ray ray)
	{
		SceneBuilder2.RaycastHitObj hit;
		// Same search, with the hit details discarded.
		return RaycastClash(ray, out hit);
	}

	/// <summary>
	/// Helper function for raycast clash objects.
	/// If clash object is not visible - raytrace does not occur.
	/// </summary>
	public static SceneBuilder2.ObjectColliderMem RaycastClash(Ray ray, out SceneBuilder2.RaycastHitObj hit)
	{
		// Returns null and a default hit unless the issue tracker is visible, a 3D camera and
		// SceneBuilder2 exist, and the selected marker has a clash with highlighted objects.
		hit = default(SceneBuilder2.RaycastHitObj);
		SceneBuilder2.ObjectColliderMem hitIssue = null;
		if (singleton<IssueTrackerScreen>().Visible && UnityHelpers.Camera3d != null && SceneBuilder2.Instance != null)
		{
			var selectedMarker = singleton<GUIMarkers>().selectedVimMarker;
			var hiilightedIssues = singleton<Markers2>().lastHighlightedObjects;
			if(selectedMarker != null
				&& selectedMarker.IsExistClash()
				&& hiilightedIssues != null
				&& hiilightedIssues.Count > 0)
			{
				// Each highlighted object is tested up to the far clip plane and the closest hit
				// wins. On equal distances the earlier object is kept, since the comparison is
				// strict.
				float nearestDist = float.MaxValue;
				foreach(var issue in hiilightedIssues)
				{
					SceneBuilder2.RaycastHitObj curHit;
					var res = SceneBuilder2.Instance.RaycastClash(ray, issue, out curHit, UnityHelpers.Camera3d.farClipPlane);
					if(res && curHit.distance < nearestDist)
					{
						hit = curHit;
						nearestDist = hit.distance;
						hitIssue = issue;
					}
				}
			}      
		}
		return hitIssue;
	}
}
