/*
 * Turns look input into rotation for one axis per component: callers inject touch, mouse,
 * keyboard, SpaceWare and wheel input between frames, and Update uses the summed deltas once and
 * then clears them. Game navigation eases the transform toward a summed target rotation and moves
 * the AdvancedCamera to cancel the shift that causes. Other navigation modes orbit the transform
 * around the scene pivot and move the camera to match. Settings supply sensitivity, inertia and
 * inversion at Start and through change events, and ApplyTransform resyncs the stored angles after
 * the transform is changed outside the smoothing path.
 */
using System;
using UnityEngine;
using aux;

public class MouseLookAdvanced : MonoBehaviour
{
	/// <summary>
	/// Selects which axis this instance drives; MouseX branches handle yaw and MouseY branches
	/// handle pitch, and each instance handles only its own axis.
	/// </summary>
	public enum RotationAxes
	{
		MouseX = 1,
		MouseY
	}

	public MouseLookAdvanced.RotationAxes axes = MouseLookAdvanced.RotationAxes.MouseX;

	/// <summary>
	/// Extra factor applied only to keyboard look input, on top of commonSensitivity.
	/// </summary>
	private float keyboardRotationSensivity = 0.18f;

	private float commonSensitivity = 0.5f;

	public float minimumX = -360f;

	public float maximumX = 360f;

	public float minimumY = -60f;

	public float maximumY = 60f;

	private float rotationSensitivity = 0.2f;

	/// <summary>
	/// With rotationSensitivity this sets how fast Smooth closes the gap; Start replaces it with
	/// the user's mouse inertia setting.
	/// </summary>
	private float rotationInertia = 0.6f;

	[NonSerialized]
	private bool inversionY;

	[NonSerialized]
	private bool inversionX;

	/// <summary>
	/// Pitch in degrees, the negated local Euler x angle, kept within minimumY..maximumY.
	/// </summary>
	private float rotationY;

	/// <summary>
	/// Target yaw rotation that game mode adds to each frame and that Smooth eases the transform
	/// toward.
	/// </summary>
	private Quaternion rotationX = Quaternion.identity;

	/// <summary>
	/// Per-frame sums filled by the Inject methods and cleared at the end of every Update.
	/// </summary>
	private Vector2 touchDeltaAngles = Vector2.zero;

	private Vector2 deltaAngles = Vector2.zero;

	private Vector2 deltaSpaceWare = Vector2.zero;

	private MouseWheel wheel;

	/// <summary>
	/// Quaternion dot product above which Smooth treats the current and target rotations as equal
	/// and leaves the current one as it is.
	/// </summary>
	public float smoothEpsilon = 0.999f;

	public AdvancedCamera advancedCamera
	{
		get;
		set;
	}

	/// <summary>
	/// Touch deltas are kept apart from mouse and keyboard deltas because Update applies them
	/// first.
	/// </summary>
	public void InjectLookAxisByTouch(Vector2 delta)
	{
		this.touchDeltaAngles += delta * this.commonSensitivity;
	}

	/// <summary>
	/// Keyboard deltas are scaled twice; with sensitivity 0.5 a delta of 1 becomes 1 * 0.5 * 0.18 =
	/// 0.09.
	/// </summary>
	public void InjectLookAxisByKeyboard(Vector2 delta)
	{
		this.deltaAngles += delta * this.commonSensitivity * this.keyboardRotationSensivity;
	}

	public void InjectLookAxisByMouse(Vector2 delta)
	{
		this.deltaAngles += delta * this.commonSensitivity;
	}

	public void InjectSpaceWare(Vector2 delta)
	{
		this.deltaSpaceWare += delta;
	}

	/// <summary>
	/// Only the latest wheel message of the frame is kept, and Update drops it afterwards.
	/// </summary>
	public void InjectMouseWheel(MouseWheel message)
	{
		this.wheel = message;
	}

	/// <summary>
	/// Touch input wins: if any touch delta arrived, only it is applied, in game mode. Mouse and
	/// keyboard deltas are used only while no finger is on the screen, and non-game modes never see
	/// touch deltas.
	/// </summary>
	private void Update()
	{
		if (this.touchDeltaAngles != Vector2.zero)
		{
			this.UpdateGameMode(this.touchDeltaAngles);
		}
		else if (UnityEngine.Input.touchCount == 0)
		{
			if (Singleton<SettingsService>.Instance.CurrentSettings.IsGameNavigation)
			{
				this.UpdateGameMode(this.deltaAngles);
			}
			else
			{
				this.UpdateNonGameMode();
			}
		}
		// Clearing every sum here makes injected input last exactly one frame, even when it went
		// unused because touches were active.
		this.touchDeltaAngles = Vector2.zero;
		this.deltaAngles = Vector2.zero;
		this.deltaSpaceWare = Vector2.zero;
		this.wheel = null;
	}

	/// <summary>
	/// SpaceWare input is either folded into the look delta or applied first as an orbit around the
	/// scene pivot. The look delta is then applied with smoothing.
	/// </summary>
	private void UpdateGameMode(Vector2 delta)
	{
		if (this.deltaSpaceWare != Vector2.zero)
		{
			if (this.advancedCamera.navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Camera || this.advancedCamera.navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Helicopter)
			{
				delta += this.deltaSpaceWare;
			}
			else
			{
				// Orbit: the offset from the pivot is stored in local space, the rotation is
				// applied, and turning it back into world space gives where the camera must go to
				// keep that local offset. The camera therefore circles the pivot, which is the
				// origin when there is no scene root.
				Vector3 pivot = Vector3.zero;
				if (Scene.vimRoot != null)
				{
					pivot = Scene.vimRoot.navigatePivot;
				}
				Vector3 offset = base.transform.position - pivot;
				offset = base.transform.InverseTransformDirection(offset);
				if (this.axes == MouseLookAdvanced.RotationAxes.MouseX)
				{
					// Deltas of 0.001 or less are ignored.
					if (Mathf.Abs(this.deltaSpaceWare.x) > 0.001f)
					{
						base.transform.localRotation *= Quaternion.Euler(0f, this.deltaSpaceWare.x, 0f);
						offset = base.transform.TransformDirection(offset);
						this.advancedCamera.Move(pivot + offset - base.transform.position);
					}
				}
				else if (this.axes == MouseLookAdvanced.RotationAxes.MouseY && Mathf.Abs(this.deltaSpaceWare.y) > 0.001f)
				{
					float y = base.transform.localPosition.y;
					// Wrap into -180..180 before clamping: a local Euler x of 350 gives -350,
					// which wraps to 10, inside the default 60-degree limits.
					this.rotationY = -base.transform.localEulerAngles.x;
					this.rotationY += this.deltaSpaceWare.y;
					if (this.rotationY > 180f)
					{
						this.rotationY -= 360f;
					}
					else if (this.rotationY < -180f)
					{
						this.rotationY += 360f;
					}
					this.rotationY = Mathf.Clamp(this.rotationY, this.minimumY, this.maximumY);
					base.transform.localRotation = Quaternion.Euler(-this.rotationY, base.transform.localEulerAngles.y, 0f);
					offset = base.transform.TransformDirection(offset);
					Vector3 newPosition = pivot + offset;
					// This transform's local height is subtracted before the target point becomes
					// a camera move.
					newPosition.y -= y;
					this.advancedCamera.Move(newPosition - this.advancedCamera.transform.position);
				}
				// Resyncs rotationX and rotationY with the orbited pose, so the smoothed look
				// below starts from it and does not pull back to the old target.
				this.ApplyTransform();
			}
		}
		// In Igloo mode look input is applied only when IglooController drives it; any SpaceWare
		// orbit above has already run.
		if (Singleton<ViewerIglooControllerBridge>.Instance.iglooModeIsActive && Singleton<ViewerIglooControllerBridge>.Instance.IglooController != ViewerIglooControllerBridge.IglooControllerEnum.IglooController)
		{
			return;
		}
		if (this.axes == MouseLookAdvanced.RotationAxes.MouseX)
		{
			Camera camera3d = UnityHelpers.Camera3d;
			Vector3 positionBefore = camera3d.transform.position;
			// Inversion flips the sign of the delta; the target keeps summing even while the
			// transform is still easing toward it.
			this.rotationX *= Quaternion.Euler(0f, delta.x * ((float)((!this.inversionX) ? 1 : -1)), 0f);
			base.transform.localRotation = this.Smooth(base.transform.localRotation, this.rotationX);
			// Moving the AdvancedCamera by the shift the rotation caused in the 3D camera's
			// position keeps that camera in place while it turns.
			Vector3 positionAfter = camera3d.transform.position;
			this.advancedCamera.Move(positionBefore - positionAfter);
		}
		else if (!VRManager.VRForced)
		{
			// Reached only when VR is not forced, so pitch is skipped entirely in forced VR.
			this.rotationY += delta.y * ((float)((!this.inversionY) ? 1 : -1));
			if (this.rotationY > 180f)
			{
				this.rotationY -= 360f;
			}
			else if (this.rotationY < -180f)
			{
				this.rotationY += 360f;
			}
			this.rotationY = Mathf.Clamp(this.rotationY, this.minimumY, this.maximumY);
			Quaternion localRotation = base.transform.localRotation;
			Quaternion q = Quaternion.Euler(-this.rotationY, base.transform.localEulerAngles.y, 0f);
			base.transform.localRotation = this.Smooth(localRotation, q);
		}
	}

	/// <summary>
	/// Non-game navigation turns the transform at once, without smoothing, orbiting the scene pivot
	/// and calling navigatePivot_trayStartAnimate after each mouse-driven orbit step.
	/// </summary>
	private void UpdateNonGameMode()
	{
		Vector3 pivot = Vector3.zero;
		if (Scene.vimRoot != null)
		{
			pivot = Scene.vimRoot.navigatePivot;
		}
		Vector3 offset = base.transform.position - pivot;
		offset = base.transform.InverseTransformDirection(offset);
		// In Camera and Target SpaceWare modes the device input orbits like the mouse does.
		if (this.deltaSpaceWare != Vector2.zero && (this.advancedCamera.navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Camera || this.advancedCamera.navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Target))
		{
			this.deltaAngles += this.deltaSpaceWare;
		}
		if (this.axes == MouseLookAdvanced.RotationAxes.MouseX)
		{
			if (Mathf.Abs(this.deltaAngles.x) > 0.001f)
			{
				base.transform.localRotation *= Quaternion.Euler(0f, this.deltaAngles.x, 0f);
				offset = base.transform.TransformDirection(offset);
				// Yaw orbit sets the world position directly, whereas the pitch branch sets the
				// camera's local position.
				base.transform.position = pivot + offset;
				if (Scene.vimRoot != null)
				{
					Scene.vimRoot.navigatePivot_trayStartAnimate();
				}
			}
			if (Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode == settings.NavigationModeEnum.Naviswork && Singleton<AdvancedCamera>.Instance.navigateSubMode == AdvancedCamera.SceneNavigationSubModeEnum.NavisFly)
			{
				// Naviswork fly keeps yawing at a rate set by the mouse offset; an offset of 0.5
				// at 60 fps turns 0.5 * 0.0167 * 200, about 1.7 degrees per frame.
				base.transform.localRotation *= Quaternion.Euler(0f, this.advancedCamera.normalizedMouseOffset.x * Time.deltaTime * 200f, 0f);
			}
		}
		else if (this.axes == MouseLookAdvanced.RotationAxes.MouseY)
		{
			if (Mathf.Abs(this.deltaAngles.y) > 0.001f)
			{
				float y = base.transform.localPosition.y;
				this.rotationY = -base.transform.localEulerAngles.x;
				this.rotationY += this.deltaAngles.y;
				if (this.rotationY > 180f)
				{
					this.rotationY -= 360f;
				}
				else if (this.rotationY < -180f)
				{
					this.rotationY += 360f;
				}
				this.rotationY = Mathf.Clamp(this.rotationY, this.minimumY, this.maximumY);
				base.transform.localRotation = Quaternion.Euler(-this.rotationY, base.transform.localEulerAngles.y, 0f);
				offset = base.transform.TransformDirection(offset);
				Vector3 newPosition = pivot + offset;
				newPosition.y -= y;
				this.advancedCamera.transform.localPosition = newPosition;
				if (Scene.vimRoot != null)
				{
					Scene.vimRoot.navigatePivot_trayStartAnimate();
				}
			}
			// With no active Naviswork sub-mode the wheel tilts the view in place: a wheel delta
			// of 0.1 changes pitch by -5 degrees before clamping.
			if (this.wheel != null && Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode == settings.NavigationModeEnum.Naviswork && Singleton<AdvancedCamera>.Instance.navigateSubMode == AdvancedCamera.SceneNavigationSubModeEnum.None)
			{
				this.rotationY = -base.transform.localEulerAngles.x;
				this.rotationY += -this.wheel.delta * 50f;
				if (this.rotationY > 180f)
				{
					this.rotationY -= 360f;
				}
				else if (this.rotationY < -180f)
				{
					this.rotationY += 360f;
				}
				this.rotationY = Mathf.Clamp(this.rotationY, this.minimumY, this.maximumY);
				base.transform.localRotation = Quaternion.Euler(-this.rotationY, base.transform.localEulerAngles.y, 0f);
			}
		}
		// Camera and Helicopter SpaceWare modes also rotate in place; in Camera mode this comes
		// after the orbit above, so the device drives both.
		if (this.deltaSpaceWare != Vector2.zero && (this.advancedCamera.navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Camera || this.advancedCamera.navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Helicopter))
		{
			if (this.axes == MouseLookAdvanced.RotationAxes.MouseX)
			{
				base.transform.localRotation *= Quaternion.Euler(0f, this.deltaSpaceWare.x, 0f);
			}
			else
			{
				this.rotationY = -base.transform.localEulerAngles.x;
				this.rotationY += this.deltaSpaceWare.y;
				if (this.rotationY > 180f)
				{
					this.rotationY -= 360f;
				}
				else if (this.rotationY < -180f)
				{
					this.rotationY += 360f;
				}
				this.rotationY = Mathf.Clamp(this.rotationY, this.minimumY, this.maximumY);
				base.transform.localRotation = Quaternion.Euler(-this.rotationY, base.transform.localEulerAngles.y, 0f);
			}
		}
	}

	/// <summary>
	/// Subscribes to setting changes so later edits replace the values Start reads.
	/// </summary>
	private void Awake()
	{
		Singleton<SettingsService>.Instance.CurrentSettings.MouseInertiaChanged += new Action<float>(this.RotationInertiaChanged);
		Singleton<SettingsService>.Instance.CurrentSettings.MouseInvertionHorizontalChanged += new Action<bool>(this.InvertionHorizontalChanged);
		Singleton<SettingsService>.Instance.CurrentSettings.MouseInvertionVerticalChanged += new Action<bool>(this.InvertionVerticalChanged);
		Singleton<SettingsService>.Instance.CurrentSettings.MouseSensitivityChanged += new Action<float>(this.CommonSensitivityChanged);
	}

	/// <summary>
	/// Freezing Rigidbody rotation keeps physics from rotating the transform.
	/// </summary>
	private void Start()
	{
		if (base.GetComponent<Rigidbody>())
		{
			base.GetComponent<Rigidbody>().freezeRotation = true;
		}
		// Seeds the stored angles from the current pose before the settings are read.
		this.ApplyTransform();
		this.rotationInertia = Singleton<SettingsService>.Instance.CurrentSettings.MouseInertia;
		this.inversionY = Singleton<SettingsService>.Instance.CurrentSettings.MouseInvertionVertical;
		this.inversionX = Singleton<SettingsService>.Instance.CurrentSettings.MouseInvertionHorizontal;
		this.commonSensitivity = Singleton<SettingsService>.Instance.CurrentSettings.MouseSensitivity;
	}

	public void ApplyTransform()
	{
		this.rotationX = base.transform.localRotation;
		this.rotationY = -base.transform.localEulerAngles.x;
	}

	/// <summary>
	/// Eases q1 toward q2 with t = deltaTime / (rotationSensitivity * rotationInertia), clamped to
	/// 0..1. With inertia 0.6 at 60 fps, t is 0.0167 / 0.12, about 0.14 per frame. Inertia near
	/// zero pushes t to 1, a direct jump.
	/// </summary>
	private Quaternion Smooth(Quaternion q1, Quaternion q2)
	{
		if (Quaternion.Dot(q1, q2) > this.smoothEpsilon)
		{
			return q1;
		}
		float t = Mathf.Clamp(Time.deltaTime / (this.rotationSensitivity * this.rotationInertia), 0f, 1f);
		return Quaternion.Slerp(q1, q2, t);
	}

	private void RotationInertiaChanged(float value)
	{
		this.rotationInertia = value;
	}

	private void InvertionVerticalChanged(bool enabled)
	{
		this.inversionY = enabled;
	}

	private void InvertionHorizontalChanged(bool enabled)
	{
		this.inversionX = enabled;
	}

	private void CommonSensitivityChanged(float value)
	{
		this.commonSensitivity = value;
	}
}
