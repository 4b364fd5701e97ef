/*
 * Reads both SteamVR controllers each frame and turns their buttons and touchpads into camera
 * movement, snap rotation, fly-mode and GUI toggles, scene clicks and double-clicks, and
 * hold-to-teleport, and it draws a laser ray with a reticle from the right controller. It works
 * only when VRManager forces SteamVR, and Start disables the component otherwise. Controller
 * device indexes are cached and refreshed on index-change events, and Update, LateUpdate and the
 * public pad helpers check them before reading input. Whether the right pad navigates or scrolls
 * the GUI depends on the visibility of the tooltip, the issue tracker and the VR GUI.
 */
using aux;
using System;
using UnityEngine;

public class ViveControllersInput : MonoBehaviour
{
	/// <summary>
	/// Taken from the same GameObject in Awake; it receives the injected movement and up and down
	/// steps.
	/// </summary>
	private AdvancedCamera advancedCamera;

	/// <summary>
	/// -1 fails IndexValid, so both controllers count as absent until RefreshControllersIndexes
	/// stores real indexes.
	/// </summary>
	private int leftIndx = -1;

	private int rightIndx = -1;

	[SerializeField]
	private SteamVR_ControllerManager manager;

	[SerializeField]
	private Camera viveControllersCamera;

	[SerializeField]
	private LineRenderer lineRenderer;

	[SerializeField]
	private ViveLazerEndpoint reticleCanvasPrefab;

	[NonSerialized]
	private ViveLazerEndpoint reticleCanvas;

	/// <summary>
	/// The right controller's transform, the origin and direction of the laser, the teleport ray
	/// and GetRayFromController.
	/// </summary>
	private Transform raycastControllerTransform;

	/// <summary>
	/// Set through ToggleRaycast; LateUpdate shows or hides the line and the reticle from it every
	/// frame.
	/// </summary>
	private bool raycastEnabled;

	/// <summary>
	/// True after a single trigger click while a second click may still count as a double click; it
	/// is cleared once the interval passes with no new click.
	/// </summary>
	private bool waitingForDoubleClick;

	/// <summary>
	/// Seconds within which a second trigger press counts as a double click.
	/// </summary>
	private float doubleClickInterval = 0.4f;

	/// <summary>
	/// Time of the last single click, also the start of the teleport hold. Setting it to midnight
	/// makes the elapsed time far exceed the interval, so the next press cannot pair with it as a
	/// double click.
	/// </summary>
	private DateTime lastClick = DateTime.Today;

	/// <summary>
	/// Set on a single click and cleared when the teleport fires or the trigger is released; while
	/// it is set, LateUpdate leaves the ray color to the hold fade in Update.
	/// </summary>
	private bool holdingTriggerForTeleport;

	/// <summary>
	/// Seconds the trigger must stay held after a single click before the teleport fires.
	/// </summary>
	private float holdForTeleportInterval = 0.6f;

	/// <summary>
	/// True while the right pad drives navigation; false hands it to GUI scrolling through
	/// UseRightPadForGuiScroll.
	/// </summary>
	private bool _useRightPadForNavigation = true;

	private void Awake()
	{
		this.advancedCamera = base.GetComponent<AdvancedCamera>();
		// The right controller is the raycasting one; manager must be assigned in the inspector or
		// Awake throws.
		this.raycastControllerTransform = this.manager.right.transform;
	}

	private void Start()
	{
		// The controller rig and its camera are active only when SteamVR is forced.
		this.manager.gameObject.SetActive(VRManager.SteamVRForced);
		this.viveControllersCamera.gameObject.SetActive(VRManager.SteamVRForced);
		// The prefab is required in both modes, and throwing here ends Start before the
		// component's enabled state is set.
		if (this.reticleCanvasPrefab == null)
		{
			throw new Exception("vive reticle prefab is not set");
		}
		if (VRManager.SteamVRForced)
		{
			// Indexes are read at once and again whenever either tracked object reports an index
			// change.
			this.RefreshControllersIndexes();
			SteamVR_TrackedObject leftTracked = this.manager.left.gameObject.GetComponent<SteamVR_TrackedObject>();
			leftTracked.OnIndexChange += new Action(this.RefreshControllersIndexes);
			SteamVR_TrackedObject rightTracked = this.manager.right.gameObject.GetComponent<SteamVR_TrackedObject>();
			rightTracked.OnIndexChange += new Action(this.RefreshControllersIndexes);
			// A visibility change of the issue tracker, the VR GUI or the object tooltip
			// re-evaluates the right pad role; the bool argument is ignored and the current states
			// are read instead.
			Singleton<IssueTrackerScreen>.Instance.OnVisibilityChanged += delegate(bool v)
			{
				this.UpdateRightPadFunction();
			};
			Singleton<VRGUI>.Instance.OnVRGUIVisibilityChanged += delegate(bool v)
			{
				this.UpdateRightPadFunction();
			};
			Singleton<ToolTip>.Instance.ObjectInfoStateChanged += delegate(bool v)
			{
				this.UpdateRightPadFunction();
			};
			// The reticle exists only in VR mode; LateUpdate uses it without a null check, which
			// holds because this component is enabled only in that mode.
			this.reticleCanvas = UnityEngine.Object.Instantiate<ViveLazerEndpoint>(this.reticleCanvasPrefab);
		}
		base.enabled = VRManager.SteamVRForced;
	}

	private void UpdateRightPadFunction()
	{
		// The pad scrolls the GUI only when the VR GUI is visible and either the tooltip is active
		// or the issue tracker is visible. For example, a visible GUI with the tooltip inactive
		// and the tracker hidden gives false, so the pad navigates.
		bool enable = VRGUI.IsGUIVisible() && (Singleton<ToolTip>.Instance.IsActive || Singleton<IssueTrackerScreen>.Instance.Visible);
		this.ToggleRightPadUsage(!enable);
	}

	public void ToggleControllersCamera(bool cameraVisible)
	{
		this.viveControllersCamera.gameObject.SetActive(cameraVisible);
	}

	public bool IsRaycastControllerPresent()
	{
		// Requires both controllers, not only the right one that casts the ray.
		return this.IndexValid(this.leftIndx) && this.IndexValid(this.rightIndx);
	}

	public void ToggleRaycast(bool enabled)
	{
		this.raycastEnabled = enabled;
	}

	public Ray GetRayFromController()
	{
		// Built from the right controller transform whether or not its index is valid.
		return new Ray(this.raycastControllerTransform.position, this.raycastControllerTransform.forward);
	}

	private void RefreshControllersIndexes()
	{
		// Presence means both indexes are valid; it is compared before and after reading the new
		// indexes.
		bool wasPresent = this.IndexValid(this.leftIndx) && this.IndexValid(this.rightIndx);
		SteamVR_TrackedObject leftTracked = this.manager.left.gameObject.GetComponent<SteamVR_TrackedObject>();
		SteamVR_TrackedObject rightTracked = this.manager.right.gameObject.GetComponent<SteamVR_TrackedObject>();
		this.leftIndx = (int)leftTracked.index;
		this.rightIndx = (int)rightTracked.index;
		UnityEngine.Debug.LogWarning("left: " + this.leftIndx);
		UnityEngine.Debug.LogWarning("right: " + this.rightIndx);
		bool isPresent = this.IndexValid(this.leftIndx) && this.IndexValid(this.rightIndx);
		// VRManager is notified only when presence flips. For example, left -1 and right 3 then
		// left 1 goes from absent to present and triggers a refresh, while swapping one valid
		// index for another does not.
		if (wasPresent != isPresent)
		{
			Singleton<VRManager>.Instance.RefreshRaycastMode();
		}
	}

	public bool UseRightPadForNavigation
	{
		get
		{
			return this._useRightPadForNavigation;
		}
	}

	public bool UseRightPadForGuiScroll
	{
		get
		{
			// Always the opposite of UseRightPadForNavigation, so exactly one pad role is active.
			return !this._useRightPadForNavigation;
		}
	}

	private void ToggleRightPadUsage(bool forNavigation)
	{
		this._useRightPadForNavigation = forNavigation;
	}

	public bool BothControllersIsActive()
	{
		return this.IndexValid(this.leftIndx) && this.IndexValid(this.rightIndx);
	}

	private void Update()
	{
		// With either controller missing, no input is processed this frame.
		if (!this.BothControllersIsActive())
		{
			return;
		}
		// Press-down fires once per press, so one press of the left menu button flips fly mode
		// once.
		if (this.MenuDown(this.leftIndx))
		{
			Singleton<FeaturesHlp>.Instance.FlyMode = !Singleton<FeaturesHlp>.Instance.FlyMode;
		}
		if (this.PadPressed(this.leftIndx))
		{
			// The left pad moves the camera while pressed; walking uses speed 1.8 and fly mode
			// uses 1.
			Vector2 padValue = this.PadValue(this.leftIndx);
			float y = padValue.y;
			float x = padValue.x;
			float speed = (!Singleton<FeaturesHlp>.Instance.FlyMode) ? 1.8f : 1f;
			// The dominant axis wins, and forward or back needs no dead zone while sideways needs
			// more than 0.2. For example (0.05, 0.1) while walking injects axis (0, 0.18), and
			// (0.1, 0.05) injects nothing.
			if (Mathf.Abs(y) > Mathf.Abs(x))
			{
				this.advancedCamera.InjectMovementAxis(new MovementAxis
				{
					axis = new Vector2(0f, speed * y)
				});
			}
			else if (Mathf.Abs(x) > 0.2f)
			{
				this.advancedCamera.InjectMovementAxis(new MovementAxis
				{
					axis = new Vector2(speed * x, 0f)
				});
			}
		}
		// Holding the left trigger requests fast movement every frame.
		if (this.TriggerPressed(this.leftIndx))
		{
			this.advancedCamera.SetFastMove();
		}
		// The right menu button toggles the VR GUI on its press edge.
		if (this.MenuDown(this.rightIndx))
		{
			Singleton<VRGUI>.Instance.ToggleGui();
		}
		if (this.UseRightPadForNavigation)
		{
			// On the press edge a horizontal-dominant touch beyond 0.35 snaps the view 40 degrees
			// around world up, signed by x; for example x = -0.6 turns it by -40 degrees. The
			// position is kept.
			if (this.PadDown(this.rightIndx))
			{
				Vector2 padValue = this.PadValue(this.rightIndx);
				float y = padValue.y;
				float x = padValue.x;
				if (Mathf.Abs(x) > Mathf.Abs(y) && Mathf.Abs(x) > 0.35f)
				{
					Transform cameraTransform = aux.UnityHelpers.Camera3d.transform;
					Quaternion rotation = Quaternion.AngleAxis(Mathf.Sign(x) * 40f, Vector3.up);
					aux.UnityHelpers.SetCameraTransformation(cameraTransform.position, rotation * cameraTransform.forward, Vector3.up, false);
				}
			}
			// While held, a vertical-dominant touch beyond 0.2 injects an up step for positive y
			// and a down step otherwise, once per frame.
			if (this.PadPressed(this.rightIndx))
			{
				Vector2 padValue = this.PadValue(this.rightIndx);
				float y = padValue.y;
				float x = padValue.x;
				if (Mathf.Abs(x) < Mathf.Abs(y) && Mathf.Abs(y) > 0.2f)
				{
					if (y > 0f)
					{
						this.advancedCamera.InjectViveControllerUp();
					}
					else
					{
						this.advancedCamera.InjectViveControllerDown();
					}
				}
			}
			// Releasing the right pad notifies the camera so that held up or down motion can end.
			if (this.PadUp(this.rightIndx))
			{
				this.advancedCamera.InjectViveControllerPadUp();
			}
		}
		// The first press always sends a single interaction, so a double click gives a single
		// interaction followed by a double-click interaction.
		if (this.TriggerDown(this.rightIndx))
		{
			bool doubleClicked = false;
			if (this.waitingForDoubleClick)
			{
				// For example, a click at 0 s and a second press at 0.3 s gives 0.3 < 0.4, a
				// double click. A second press at 0.5 s arrives after the else branch has already
				// cleared the wait, so it counts as a new single click.
				TimeSpan sinceLastClick = DateTime.Now - this.lastClick;
				if (sinceLastClick.TotalSeconds < (double)this.doubleClickInterval)
				{
					// Resetting to midnight makes a third quick press a new single click instead
					// of another double click.
					this.lastClick = DateTime.Today;
					if (Singleton<Scene>.Instance != null)
					{
						Singleton<Scene>.Instance.InteractWithSceneDoubleClick(Vector3.zero);
					}
					doubleClicked = true;
				}
			}
			// Only a single click arms the teleport hold, so holding the trigger after a double
			// click never teleports.
			if (!doubleClicked)
			{
				if (Singleton<Scene>.Instance != null)
				{
					Singleton<Scene>.Instance.InteractWithScene(Vector3.zero);
				}
				this.lastClick = DateTime.Now;
				this.waitingForDoubleClick = true;
				this.holdingTriggerForTeleport = true;
			}
		}
		else if (this.waitingForDoubleClick)
		{
			// Checked on frames without a new press, so the wait ends shortly after 0.4 s.
			TimeSpan sinceLastClick = DateTime.Now - this.lastClick;
			if (sinceLastClick.TotalSeconds > (double)this.doubleClickInterval)
			{
				this.waitingForDoubleClick = false;
			}
		}
		if (this.TriggerPressed(this.rightIndx))
		{
			if (this.holdingTriggerForTeleport)
			{
				DateTime now = DateTime.Now;
				// Hold time is measured from the single click that armed it.
				TimeSpan heldTime = now - this.lastClick;
				float heldSeconds = (float)heldTime.TotalSeconds;
				if (heldSeconds >= this.holdForTeleportInterval)
				{
					// Cleared before the raycast, so the teleport is tried once per hold even when
					// nothing is hit.
					this.holdingTriggerForTeleport = false;
					Ray ray = new Ray(this.raycastControllerTransform.position, this.raycastControllerTransform.forward);
					if (SceneBuilder2.Instance != null)
					{
						SceneBuilder2.RaycastHitObj raycastHitObj;
						// The scene builder raycast is tried first and RaycastClash only when it
						// misses; either one fills raycastHitObj.
						if (SceneBuilder2.Instance.Raycast(ray, out raycastHitObj) || Scene.RaycastClash(ray, out raycastHitObj) != null)
						{
							Vector3 normal = raycastHitObj.normal;
							if (raycastHitObj.backface)
							{
								// A backface hit flips the normal so the camera lands on the side
								// the ray came from.
								normal = -normal;
							}
							// The camera lands CameraHeight along the normal from the hit point
							// and keeps its forward direction. For example, a floor hit at y 0
							// with an up normal and a height of 1.7 places the camera at y 1.7.
							Vector3 position = raycastHitObj.point + normal * Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight;
							aux.UnityHelpers.SetCameraTransformation(position, aux.UnityHelpers.Camera3d.transform.forward, Vector3.up, false);
						}
					}
				}
				else
				{
					// Progress is squared, so holding 0.3 of 0.6 s gives 0.5 squared, which is
					// 0.25. The lerp starts from the current material color each frame, so the
					// steps compound toward cyan.
					float progress = heldSeconds / this.holdForTeleportInterval;
					progress *= progress;
					this.SetRayColor(Color.Lerp(this.lineRenderer.material.color, Color.cyan, progress));
				}
			}
		}
		else
		{
			// Releasing the trigger cancels a pending teleport.
			this.holdingTriggerForTeleport = false;
		}
	}

	private void LateUpdate()
	{
		// Visibility is applied before the controller check so the ray and the reticle also hide
		// while the controllers are missing.
		this.lineRenderer.enabled = this.raycastEnabled;
		this.reticleCanvas.reticle.enabled = this.raycastEnabled;
		if (!this.IndexValid(this.leftIndx) || !this.IndexValid(this.rightIndx))
		{
			return;
		}
		if (this.lineRenderer.enabled)
		{
			Ray ray = new Ray(this.raycastControllerTransform.position, this.raycastControllerTransform.forward);
			Scene2.HitData hitData;
			Scene2.GetHit(ray, out hitData);
			// Without a hit the ray is drawn 300 units long in blue with no surface normal.
			float distance = 300f;
			Color color = Color.blue;
			Vector3 normal = Vector3.zero;
			if (hitData != null)
			{
				distance = hitData.distance;
				color = hitData.color;
				normal = hitData.normal;
			}
			Vector3 endPoint = this.raycastControllerTransform.position + ray.direction * distance;
			this.lineRenderer.SetPosition(0, this.raycastControllerTransform.position);
			this.lineRenderer.SetPosition(1, endPoint);
			this.reticleCanvas.reticleTransform.position = endPoint;
			// On a hit the reticle's forward axis is aligned with the surface normal; otherwise it
			// gets the identity rotation.
			if (normal != Vector3.zero)
			{
				this.reticleCanvas.reticleTransform.rotation = Quaternion.FromToRotation(Vector3.forward, normal);
			}
			else
			{
				this.reticleCanvas.reticleTransform.rotation = Quaternion.identity;
			}
			// During a teleport hold Update owns the ray color, so the hit color is not applied.
			if (!this.holdingTriggerForTeleport)
			{
				this.SetRayColor(color);
			}
		}
	}

	/// <summary>
	/// Reticle and line share one color so they always match.
	/// </summary>
	private void SetRayColor(Color color)
	{
		this.reticleCanvas.reticle.color = color;
		this.lineRenderer.material.color = color;
	}

	/// <summary>
	/// Axis1 is the trigger and Axis0 the touchpad on a SteamVR controller; GetPress is true while
	/// held, and GetPressDown and GetPressUp only on the frame the state changes. These helpers do
	/// not check the index, so callers validate it first.
	/// </summary>
	private bool TriggerPressed(int indx)
	{
		return SteamVR_Controller.Input(indx).GetPress(Valve.VR.EVRButtonId.k_EButton_Axis1);
	}

	private bool TriggerDown(int indx)
	{
		return SteamVR_Controller.Input(indx).GetPressDown(Valve.VR.EVRButtonId.k_EButton_Axis1);
	}

	private bool MenuDown(int indx)
	{
		return SteamVR_Controller.Input(indx).GetPressDown(Valve.VR.EVRButtonId.k_EButton_ApplicationMenu);
	}

	private bool PadPressed(int indx)
	{
		return SteamVR_Controller.Input(indx).GetPress(Valve.VR.EVRButtonId.k_EButton_Axis0);
	}

	private bool PadUp(int indx)
	{
		return SteamVR_Controller.Input(indx).GetPressUp(Valve.VR.EVRButtonId.k_EButton_Axis0);
	}

	private Vector2 PadValue(int indx)
	{
		return SteamVR_Controller.Input(indx).GetAxis(Valve.VR.EVRButtonId.k_EButton_Axis0);
	}

	private bool PadDown(int indx)
	{
		return SteamVR_Controller.Input(indx).GetPressDown(Valve.VR.EVRButtonId.k_EButton_Axis0);
	}

	/// <summary>
	/// The top, bottom, left and right helpers pass either the press edge (PadDown) or the held
	/// state (PadPressed) to the shared classifiers and pick one half from the out value.
	/// </summary>
	public bool RightPadTop_IsDown()
	{
		bool topPart;
		return this.RightPadActionVertical(new Func<int, bool>(this.PadDown), out topPart) && topPart;
	}

	public bool RightPadBottom_IsDown()
	{
		bool topPart;
		return this.RightPadActionVertical(new Func<int, bool>(this.PadDown), out topPart) && !topPart;
	}

	public bool RightPadTop_Pressed()
	{
		bool topPart;
		return this.RightPadActionVertical(new Func<int, bool>(this.PadPressed), out topPart) && topPart;
	}

	public bool RightPadBottom_Pressed()
	{
		bool topPart;
		return this.RightPadActionVertical(new Func<int, bool>(this.PadPressed), out topPart) && !topPart;
	}

	public bool RightControllerDpadDownRight()
	{
		bool rightPart;
		return this.RightPadActionHorizontal(new Func<int, bool>(this.PadDown), out rightPart) && rightPart;
	}

	public bool RightControllerDpadDownLeft()
	{
		bool rightPart;
		return this.RightPadActionHorizontal(new Func<int, bool>(this.PadDown), out rightPart) && !rightPart;
	}

	/// <summary>
	/// Gives the raw pad y while the right pad is held, with no dead zone or dominance test, and 0
	/// otherwise.
	/// </summary>
	public float GetRightControllerVertical()
	{
		int indx = this.rightIndx;
		if (!this.IndexValid(indx))
		{
			return 0f;
		}
		if (this.PadPressed(indx))
		{
			return this.PadValue(indx).y;
		}
		return 0f;
	}

	/// <summary>
	/// True only when the action holds, the touch is vertical-dominant and |y| &gt; 0.2; topPart
	/// then tells the sign. For example (0.1, -0.5) gives true with topPart false, a bottom press.
	/// On false topPart stays true, so callers must check the return value first.
	/// </summary>
	private bool RightPadActionVertical(Func<int, bool> padPressAct, out bool topPart)
	{
		topPart = true;
		int indx = this.rightIndx;
		if (!this.IndexValid(indx))
		{
			return false;
		}
		if (padPressAct(indx))
		{
			Vector2 padValue = this.PadValue(indx);
			if (Mathf.Abs(padValue.y) > Mathf.Abs(padValue.x) && Mathf.Abs(padValue.y) > 0.2f)
			{
				topPart = (padValue.y > 0f);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Same test on the x axis: true only for a horizontal-dominant touch with |x| &gt; 0.2, and
	/// rightPart holds the sign of x.
	/// </summary>
	private bool RightPadActionHorizontal(Func<int, bool> padPressAct, out bool rightPart)
	{
		rightPart = true;
		int indx = this.rightIndx;
		if (!this.IndexValid(indx))
		{
			return false;
		}
		if (padPressAct(indx))
		{
			Vector2 padValue = this.PadValue(indx);
			if (Mathf.Abs(padValue.x) > Mathf.Abs(padValue.y) && Mathf.Abs(padValue.x) > 0.2f)
			{
				rightPart = (padValue.x > 0f);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// True only on the release frame of the right pad.
	/// </summary>
	public bool RightPadUp()
	{
		int indx = this.rightIndx;
		return this.IndexValid(indx) && this.PadUp(indx);
	}

	/// <summary>
	/// True on the press edge of the left grip button, and false while the left index is invalid.
	/// </summary>
	public bool LeftDripDown()
	{
		return this.IndexValid(this.leftIndx) && this.GripDown(this.leftIndx);
	}

	private bool GripDown(int indx)
	{
		return SteamVR_Controller.Input(indx).GetPressDown(Valve.VR.EVRButtonId.k_EButton_Grip);
	}

	private bool IndexValid(int indx)
	{
		// Valid device indexes run from 0 to DevicesCount - 1; -1 and larger values are rejected.
		return indx >= 0 && indx < SteamVR_Controller.DevicesCount;
	}
}
