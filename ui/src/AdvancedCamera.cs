/*
 * Drives a camera rig in two styles: a game style, where per-frame move, look and wheel input goes
 * through a character motor or a character controller, and a scene style that pans, flies or zooms
 * the rig transform directly. The Inject and Add methods only store or accumulate input in fields.
 * Update then uses that input once and clears it, picking game or scene handling from the current
 * settings. Look input goes to the MouseLookAdvanced components collected in Awake. Helper methods
 * frame the loaded scene's bounding box from the front, the right or above, and a coroutine
 * animates the camera there; a plane and a sphere check limit where and how fast the rig may move.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using aux;
using settings;
using UnityEngine;

/// <summary>
/// Start reads this motor through GetComponent and uses its movement settings without a null check.
/// It also fetches a CharacterController and a KinematicController, which carry out the actual
/// moves.
/// </summary>
[RequireComponent(typeof(CharacterMotorAdvanced))]
public class AdvancedCamera : MonoBehaviour {
	public static AdvancedCamera Instance { get { return aux.Singleton<AdvancedCamera>.Instance; } }

	/// <summary>
	/// The current scene-mode tool. UpdateNonGameMode acts on Move, Pivot, NavisFly and NavisMove,
	/// and InjectLookAxis uses Rotate outside game navigation.
	/// </summary>
	public enum SceneNavigationSubModeEnum {
		None,
		Move,
		Rotate,
		Pivot,
		NavisFly,
		NavisMove,
		Game
	};

	#region Nested classes

	[Serializable]
	public class InputSettings {
		public KeyCode jumpButton = KeyCode.Space;

		public KeyCode[] fastMovementKeys = new[] { KeyCode.LeftShift, KeyCode.RightShift };
		public KeyCode flyUpKey = KeyCode.E;
		public KeyCode flyDownKey = KeyCode.Q;
		/// <summary>
		/// When true, flying up or down follows the camera's own up vector instead of world up.
		/// </summary>
		public bool upDirectionInLocalSpace = true;

		/// <summary>
		/// When enabled, every frame in which incrementKey or decrementKey is held multiplies or
		/// divides the speed factor by constantSpeedIncrement.
		/// </summary>
		public bool enableConstantSpeedFactorKeys = true;
		public KeyCode incrementKey = KeyCode.KeypadPlus;
		public KeyCode decrementKey = KeyCode.KeypadMinus;

		public bool enableNavigationKeys = true;
		public KeyCode lookRight = KeyCode.H;
		public KeyCode lookLeft = KeyCode.F;
		public KeyCode lookUp = KeyCode.T;
		public KeyCode lookDown = KeyCode.G;

		public float sensitivityX = 30.0f;
		public float sensitivityY = 30.0f;
	}

	[Serializable]
	public class CollisionPlanePoints {
		public Vector3 p1 = new Vector3(10, 100, 10);
		public Vector3 p2 = new Vector3(10, 100, -10);
		public Vector3 p3 = new Vector3(-10, 100, 0);
		public bool collisionPlaneEabled = true;
		public bool showControlsInScene = true;
	}

	[Serializable]
	public class FlySpeeds {
		public float maxForwardSpeed = 10.0f;
		public float maxSidewaysSpeed = 10.0f;
		public float maxBackwardsSpeed = 10.0f;
		public float maxVerticalSpeed = 10.0f;
	}

	[Serializable]
	public class SuperSphereConfig {
		public bool isCollidesWithAny;
		public string playerLayer = "Player";
		public float sphereRadius = 5f;
		public float maxSpeedFactorWithCollisions = 2f;
	}

	#endregion

	private SceneNavigationSubModeEnum _navigateSubMode = SceneNavigationSubModeEnum.None;

	public SceneNavigationSubModeEnum navigateSubMode {
		get { return _navigateSubMode; }
		set { _navigateSubMode = value; }
	}

	/// <summary>
	/// Stored in the shared settings rather than here, so changes made by the 3D mouse buttons go
	/// into CurrentSettings.
	/// </summary>
	public Navigation3dConnexionModeEnum navigateSpaceWareMode {
		get {
			return SettingsService.Instance.CurrentSettings.Navigation3dConnexionMode;
		}
		set {
			SettingsService.Instance.CurrentSettings.Navigation3dConnexionMode = value;
		}
	}




	#region FIELDS AND PROPERTIES

	/// <summary> 
	/// Flymode means the character is in the flying mode (just need to move in the looking direction). 
	/// This way you should get full 6 degrees of freedom (3 up if no gravity).
	/// </summary>
	public bool flyMode = true;
	/// <summary>
	/// While flying, this puts the object on the ignore-collisions layer every game-mode frame. It
	/// also turns off the sphere check, which lifts the speed cap.
	/// </summary>
	public bool ignoreCollisions;


	public Camera controlledCamera;

	/// <summary>Can be written by hands or automatically got from children.</summary>
	public MouseLookAdvanced[] mouseLookAdvancedContainer;

	public InputSettings inputSettings;

	/// <summary>
	/// Motor movement settings swapped in while fastMovement is set. _normalMovement keeps the
	/// motor's own settings from Start.
	/// </summary>
	public CharacterMotorAdvanced.CharacterMotorMovement movementFast;
	public FlySpeeds flySpeedNormal;
	public FlySpeeds flySpeedFast;

	public CollisionPlanePoints collisionPlane;

	public SuperSphereConfig superSphere;
	public string ignoreCollisionsLayerName = "Ignore Collisions";

	[NonSerialized]
	public Vector2 normalizedMouseOffset = Vector2.zero;

	/// <summary>
	/// Factor applied per held frame of the increment key: three frames turn a factor of 1 into
	/// 1.7³ ≈ 4.91.
	/// </summary>
	public float constantSpeedIncrement = 1.7f;

	#region private attributes

	/// <summary>
	/// Only one of the two controllers moves the rig: the KinematicController when
	/// SceneBuilder2.Instance exists, otherwise the CharacterController.
	/// </summary>
	private CharacterController _characterController1;
	private KinematicController _characterController2;

	private CharacterMotorAdvanced _characterMotor;
	private Transform _transform;
	private Transform _cameraTransform;
	private CharacterMotorAdvanced.CharacterMotorMovement _normalMovement;

	private Plane _collisionPlane;
	/// <summary>
	/// The side of the collision plane the rig stood on in Start. Game mode pushes the rig back
	/// whenever its current side differs.
	/// </summary>
	private bool _collisionSide;
	private int _defaultLayer;
	private int _ignoreCollisionsLayer;
	/// <summary>
	/// Layer mask for the proximity sphere, built in Start as all layers except the
	/// ignore-collisions layer and the object's layer at start.
	/// </summary>
	private int _superSphereCastMask;

	/// <summary>
	/// UpdateGameMode clears this after reading it, so it holds only for frames in which a
	/// held-buttons injection or SetFastMove sets it again.
	/// </summary>
	public bool fastMovement;
	/// <summary>
	/// Set by the injection methods and cleared after each fly-mode update, so each set acts for
	/// one frame.
	/// </summary>
	private bool flyUp;
	private bool flyDown;

	#endregion

	#endregion

	#region input injection

	/// <summary>
	/// The latest event since the last Update, replaced rather than added up, and cleared at the
	/// end of Update.
	/// </summary>
	private MouseMove mouseMove;
	private SpaceWareEvent spaceWareMoveEvent;

	/// <summary>
	/// Movement input adds up in deltaAxis until Update uses it, so several messages in one frame
	/// sum.
	/// </summary>
	public void InjectMovementAxisGamepad(MovementAxisGamepad message) {
		deltaAxis.x += message.axis.x;
		deltaAxis.y += message.axis.y;
	}

	public void InjectMovementAxis(MovementAxis message) {
		deltaAxis.x += message.axis.x;
		deltaAxis.y += message.axis.y;
	}

	/// <summary>
	/// Gamepad look axes are multiplied by this before being handled as ordinary look input, so a
	/// full deflection of 1 becomes 1.5 before sensitivity.
	/// </summary>
	private const float gamepadLookSensitivity = 1.5f;

	public void InjectLookAxisGamepad(LookAxisGamepad message) {
		var lookAxisMessage = new LookAxis {
			axis = gamepadLookSensitivity * message.axis
		};
		InjectLookAxis(lookAxisMessage);
	}

	/// <summary>
	/// In game navigation the axis is scaled by the per-axis sensitivities; a full gamepad stick
	/// becomes 1.5 × 30 = 45 with the defaults. Outside game navigation the axis is used only while
	/// the Rotate tool is active, scaled by 10, and dropped otherwise.
	/// </summary>
	public void InjectLookAxis(LookAxis message) {
		if (mouseLookAdvancedContainer == null)
			return;

		var axis = message.axis;

		if (SettingsService.Instance.CurrentSettings.IsGameNavigation) {
			axis.x *= inputSettings.sensitivityX;
			axis.y *= inputSettings.sensitivityY;

			foreach (var mouseLookAdvanced in mouseLookAdvancedContainer) {
				mouseLookAdvanced.InjectLookAxisByMouse(axis);
			}
		}
		else if (navigateSubMode == SceneNavigationSubModeEnum.Rotate) {
			axis.x *= 10f;
			axis.y *= 10f;

			foreach (var mouseLookAdvanced in mouseLookAdvancedContainer) {
				mouseLookAdvanced.InjectLookAxisByMouse(axis);
			}
		}
	}

	/// <summary>
	/// Returns min when f is below it and max when f is above it. For example, with bounds 3 and
	/// 90, an input of 120 gives 90.
	/// </summary>
	private float clamp(float f, float min, float max) {
		if (f < min) return min;
		if (f > max) return max;
		return f;
	}

	/// <summary>
	/// Scroll-wheel zoom. Every MouseLookAdvanced receives the event, then, depending on the mode,
	/// a world-space step is added to deltaWheel along a ray or toward the pivot. The step is 0.6 ×
	/// the distance to the hit, clamped to 3..90, times the wheel delta: a hit 50 units away gives
	/// 30 per unit of delta, a hit 200 away gives 90, and with no hit the default of 90 is used.
	/// </summary>
	public void InjectMouseWheel(MouseWheel message) {
		float speed = 90;

		foreach (var mouseLookAdvanced in mouseLookAdvancedContainer) {
			mouseLookAdvanced.InjectMouseWheel(message); // Zoom from any of the mouse look classes...
		}

		if (SettingsService.Instance.CurrentSettings.IsGameNavigation) {
			// Game mode zooms along the ray through the screen centre when
			// NavigationManager.IsThisNavigationMode, otherwise along the ray under the mouse. A
			// forced VR session replaces either ray with the VR ray.
			var viewportPosition = NavigationManager.IsThisNavigationMode ? new Vector3(UnityHelpers.Width3d * 0.5f, UnityHelpers.Height3d * 0.5f, 0) : UnityHelpers.camera3dMousePosition;
			var ray = UnityHelpers.Camera3d.ScreenPointToRay(viewportPosition);
			if (VRManager.VRForced) {
				ray = VRManager.Instance.RayCast();
			}

			Vector3 hitPoint;

			if (UnityHelpers.Raycast(ray, out hitPoint)) {
				speed = clamp((hitPoint - _cameraTransform.position).magnitude * 3 * 0.2f, 3, 90);
			}

			deltaWheel += ray.direction*(speed* message.delta);
		}
		else if (SettingsService.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.Revit
		         || SettingsService.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.SketchUp) { //zoom to to cursor
			var ray = UnityHelpers.Camera3d.ScreenPointToRay(UnityHelpers.camera3dMousePosition);
			Vector3 hitPoint;

			if (UnityHelpers.Raycast(ray, out hitPoint)) {
				speed = clamp((hitPoint - _cameraTransform.position).magnitude * 3 * 0.2f, 3, 90);
			}

			deltaWheel += ray.direction * (speed * message.delta);
		}
		else if (SettingsService.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.Hybrid
		         && Scene.vimRoot != null) {
			//zoom to rotation pivot-point
			var vector = Scene.vimRoot.navigatePivot - _cameraTransform.position;
			// Hybrid mode zooms toward the scene pivot. The step is skipped when the camera is
			// within 0.001 units of the pivot, where the direction could not be normalized.
			if (vector.sqrMagnitude > 1e-06f) {
				speed = clamp((vector).magnitude * 3 * 0.2f, 3, 90);
				vector.Normalize();
				deltaWheel += vector * (speed * message.delta);
			}
		}
	}


	public void InjectMouseMove(MouseMove message) {
		mouseMove = message;
	}

	/// <summary>
	/// Releasing gamepad buttons ends a walk-mode jump; a jump starts again only while A is
	/// reported held.
	/// </summary>
	public void InjectGamepadButtonsUp(GamepadButtonsUp message) {
		if (!SettingsService.Instance.CurrentSettings.IsGameNavigation)
			return;

		if (!flyMode) {
			_characterMotor.inputJump = false;
		}
	}

	/// <summary>
	/// Reads the held button set each frame. RT selects fast movement, and A jumps while walking.
	/// In fly mode, the right stick's up and down directions raise or lower the rig, but only when
	/// the right stick is set to move the camera.
	/// </summary>
	public void InjectGamepadButtonsHolded(GamepadButtonsHolded message) {
		var buttons = message.buttons; //HashSet

		fastMovement = buttons.Contains(GamepadButtons.RT);

		if (!flyMode) {
			_characterMotor.inputJump = buttons.Contains(GamepadButtons.A);
		}
		else if (InputSystem.MoveCameraInsteadOfLookingOnGamepadRight()) {
			flyUp = buttons.Contains(GamepadButtons.RightAxisUp);
			flyDown = buttons.Contains(GamepadButtons.RightAxisDown);
		}
	}

	/// <summary>
	/// Clears any jump first. Then, in game navigation, it either raises the rig for one frame (fly
	/// mode) or starts a jump (walk mode).
	/// </summary>
	public void InjectViveControllerUp() {
		_characterMotor.inputJump = false;

		if (!SettingsService.Instance.CurrentSettings.IsGameNavigation)
			return;

		if (flyMode) {
			flyUp = true;
		}
		else {
			_characterMotor.inputJump = true;
		}
	}

	public void InjectViveControllerPadUp() {
		if (!SettingsService.Instance.CurrentSettings.IsGameNavigation)
			return;

		if (!flyMode) {
			_characterMotor.inputJump = false;
		}
	}

	/// <summary>
	/// In fly mode this lowers the rig for one frame; it has no effect while walking.
	/// </summary>
	public void InjectViveControllerDown() {
		if (!SettingsService.Instance.CurrentSettings.IsGameNavigation)
			return;

		if (flyMode) {
			flyDown = true;
		}
	}

	public void InjectKeyboardButtonsUp(KeyboardButtonsUp message) {
		if (!SettingsService.Instance.CurrentSettings.IsGameNavigation)
			return;

		if (!flyMode) {
			_characterMotor.inputJump = false;
		}
	}

	/// <summary>
	/// Game navigation only. fastMovement is true when any held key is one of fastMovementKeys. The
	/// speed keys change _constantSpeedFactor once per held frame, and UpdateGameMode later clamps
	/// it to minSpeedFactor..maxSpeedFactor. Jump and fly up/down read Unity's input buttons named
	/// Jump, Up and Down instead of the message's keys.
	/// </summary>
	public void InjectKeyboardButtonsHolded(KeyboardButtonsHolded message) {
		if (!SettingsService.Instance.CurrentSettings.IsGameNavigation)
			return;

		var buttons = message.buttons;

		fastMovement = buttons.Any(button => inputSettings.fastMovementKeys.Contains(button));

		if (inputSettings.enableConstantSpeedFactorKeys) {
			if (buttons.Contains(inputSettings.incrementKey))
				_constantSpeedFactor *= constantSpeedIncrement;

			if (buttons.Contains(inputSettings.decrementKey))
				_constantSpeedFactor /= constantSpeedIncrement;
		}

		if (!flyMode) {
			_characterMotor.inputJump = Input.GetButton("Jump");
		}
		else {
			flyUp = Input.GetButton("Up");
			flyDown = Input.GetButton("Down");
		}

		// Opposite look keys cancel out: holding lookRight and lookLeft together gives 0 on x.
		// Otherwise each axis is ±1 times its sensitivity, sent to every MouseLookAdvanced.
		if (mouseLookAdvancedContainer != null && inputSettings.enableNavigationKeys) {
			foreach (var mouseLookAdvanced in mouseLookAdvancedContainer) {
				var look = Vector2.zero;

				if (buttons.Any(button => inputSettings.lookRight == button)) {
					look.x += 1;
				}
				if (buttons.Any(button => inputSettings.lookLeft == button)) {
					look.x -= 1;
				}

				if (buttons.Any(button => inputSettings.lookUp == button)) {
					look.y += 1;
				}
				if (buttons.Any(button => inputSettings.lookDown == button)) {
					look.y -= 1;
				}

				look.x *= inputSettings.sensitivityX;
				look.y *= inputSettings.sensitivityY;

				mouseLookAdvanced.InjectLookAxisByKeyboard(look);
			}
		}
	}

	/// <summary>
	/// Handles a 3D mouse event. The event is kept for Update's translation, rotation becomes a
	/// look axis here, and button bits run view presets or change navigateSpaceWareMode. The look
	/// axis swaps the device axes as (-rotate.y, rotate.x), scales them by 100 × frame time, and
	/// negates them in Object mode.
	/// </summary>
	public void InjectSpaceWare(SpaceWareEvent message) {
		spaceWareMoveEvent = message;

		if (message.rotate.x != 0 || message.rotate.y != 0) {
			var speed = 100.0f * Time.deltaTime;
			var axis = new Vector2(-message.rotate.y * speed, message.rotate.x * speed);
			if (navigateSpaceWareMode == Navigation3dConnexionModeEnum.Object)
				axis *= -1;

			if (navigateSpaceWareMode == Navigation3dConnexionModeEnum.Object || navigateSpaceWareMode == Navigation3dConnexionModeEnum.Target) {
				// Any event without rotation sets _updateSketchUpPivot again. So in Object and
				// Target modes the pivot is picked once at the start of each rotation gesture, not
				// on every frame of it.
				if (_updateSketchUpPivot) {
					UpdateSketchUpPivot();
					_updateSketchUpPivot = false;
				}
			}

			foreach (var mouseLookAdvanced in mouseLookAdvancedContainer) {
				mouseLookAdvanced.InjectSpaceWare(axis);
			}

		}
		else {
			_updateSketchUpPivot = true;
		}

		// Each bit is tested on its own, so one event can run several presets. Int32.MinValue
		// masks the top bit.
		if ((message.buttons & Int32.MinValue) != 0) {
			cameraFit();
		}

		if ((message.buttons & 32) != 0) {
			Camera2Front();
		}

		if ((message.buttons & 64) != 0) {
			Camera2Right();
		}

		if ((message.buttons & 8) != 0) {
			Camera2Top();
		}

		if ((message.buttons & 8192) != 0) {
			navigateSpaceWareMode = Navigation3dConnexionModeEnum.Object;
		}

		if ((message.buttons & 16384) != 0) {
			navigateSpaceWareMode = Navigation3dConnexionModeEnum.Camera;
		}

		if ((message.buttons & 32768) != 0) {
			navigateSpaceWareMode = Navigation3dConnexionModeEnum.Target;
		}

		if ((message.buttons & 65536) != 0) {
			navigateSpaceWareMode = Navigation3dConnexionModeEnum.Helicopter;
		}

	}

	/// <summary>
	/// Moves the scene pivot to the first surface hit along the ray through the screen centre, out
	/// to the far clip distance, and starts its animation. Nothing changes when there is no hit or
	/// no vimRoot.
	/// </summary>
	private void UpdateSketchUpPivot() {
		if (Scene.vimRoot != null) {
			var screenCenter = new Vector3(UnityHelpers.Width3d / 2, UnityHelpers.Height3d / 2, 0);
			var ray = UnityHelpers.Camera3d.ScreenPointToRay(screenCenter);

			Vector3 hitPoint;

			if (UnityHelpers.Raycast(ray, out hitPoint, UnityHelpers.Camera3d.farClipPlane)) {
				Scene.vimRoot.navigatePivot = hitPoint;
				Scene.vimRoot.navigatePivot_trayStartAnimate();
			}
		}
	}


	/// <summary>
	/// Frames the scene's bounding box from its min-x side, looking along +x at the centre of that
	/// face. The distance is the larger of two: the distance needed to fit the z width in the
	/// horizontal field of view, and the one needed to fit the y height in the vertical field of
	/// view. It is capped at farClipPlane minus the largest box side, and never goes below 0. For
	/// example, a box 20 high with a 60° vertical field of view needs 20 / (2 × tan 30°) ≈ 17.3.
	/// </summary>
	public void Camera2Front() {
		if (SceneBuilder2.Instance == null || !SceneBuilder2.Instance.IsOpened)
			return;

		var bvh = SceneBuilder2.Instance.GetBvhObjects();
		var min = bvh.m_bvhAabbMin;
		var max = bvh.m_bvhAabbMax;


		var maxSide = GetMaxSide(min, max);
		var center = new Vector3(min.x, (min.y + max.y) / 2.0f, (min.z + max.z) / 2.0f);
		var dir = Vector3.right;

		var upwards = new Vector3(0, 1, 0);

		var rot = Quaternion.LookRotation(dir, upwards);

		var vert_FOV = controlledCamera.fieldOfView * Mathf.Deg2Rad;
		var hor_fOV = GetCameraHorisontalFOV_RAD();

		//vFOV
		var d1 = (max.z - min.z) / (2 * Mathf.Tan(hor_fOV * 0.5f));

		var d2 = (max.y - min.y) / (2 * Mathf.Tan(vert_FOV * 0.5f));


		var distance = Mathf.Min(Mathf.Max(d1, d2), Mathf.Max(0, controlledCamera.farClipPlane - maxSide));
		Debug.LogWarning(distance);
		if (flyRoutine != null)
			StopCoroutine(flyRoutine);

		FlyCamera(center - dir * distance, rot);
	}



	/// <summary>
	/// Any running flight is stopped first, so a new call replaces the old target. With immediately
	/// set, the transform is applied at once; otherwise FlyCameraEnumerator animates the camera
	/// there and its handle is kept in flyCameraRoutine.
	/// </summary>
	public void FlyCamera(Vector3 toPos, Vector3 forward, Vector3 up, bool immediately = false) {
		StopCameraFlyRoutine();

		if (immediately) {
			UnityHelpers.SetCameraTransformation(toPos, forward, up);
		}
		else {
			var toRotation = Quaternion.LookRotation(forward, up);

			flyCameraRoutine = StartCoroutine(FlyCameraEnumerator(toPos, forward, up, toRotation));
		}
	}

	private Coroutine flyRoutine;
	private Coroutine flyCameraRoutine;

	/// <summary>
	/// Works like the forward/up overload, but the forward and up vectors for the final frame come
	/// from toRotation through UnityHelpers.ToCameraEuler.
	/// </summary>
	public void FlyCamera(Vector3 toPos, Quaternion toRotation, bool immediately = false) {
		StopCameraFlyRoutine();

		var forward = Vector3.forward;
		var up = Vector3.up;
		UnityHelpers.ToCameraEuler(toRotation, out forward, out up);

		if (immediately) {
			UnityHelpers.SetCameraTransformation(toPos, forward, up);
		}
		else {
			flyCameraRoutine = StartCoroutine(FlyCameraEnumerator(toPos, forward, up, toRotation));
		}
	}


	/// <summary>
	/// Works only through the stored handle; once the handle is nulled, IsCoroutineRunning reports
	/// false.
	/// </summary>
	public void StopCameraFlyRoutine() {
		if (IsCoroutineRunning()) {
			StopCoroutine(flyCameraRoutine);
			flyCameraRoutine = null;
		}
	}

	public bool IsCoroutineRunning() {
		return flyCameraRoutine != null;
	}


	/// <summary>
	/// Eases position and rotation from the camera's current pose to the target over distance^0.4 /
	/// 4 seconds, clamped to 0.5..5. For example, 100 units takes about 1.58 s and 1 unit takes 0.5
	/// s. The disposer nulls flyCameraRoutine when the iterator ends or is disposed, so
	/// IsCoroutineRunning turns false after an early exit too.
	/// </summary>
	private IEnumerator FlyCameraEnumerator(Vector3 toPos, Vector3 toForward, Vector3 toUp, Quaternion toRotation, float toFOV = Single.PositiveInfinity) {

		Action finalizer = () => { flyCameraRoutine = null; };
		using (new ActionDisposer(finalizer)) {
			if (controlledCamera == null)
				yield break;

			var cam = controlledCamera.transform;

			var startingPos = cam.position;

			var travelTime = Mathf.Pow((toPos - startingPos).magnitude, 0.4f) / 4f;
			travelTime = Mathf.Min(Mathf.Max(0.5f, travelTime), 5);

			var timeLeft = travelTime;

			var startingRotation = cam.rotation;

			while (true) {
				timeLeft -= Time.deltaTime;

				// Once timeLeft drops below zero, the easing input passes 1 and the result is at
				// least 1, which ends the loop. Vector3.Lerp clamps its factor, so the last
				// position is exactly toPos.
				var fraction = easeInOutCubic(0, 1, 1 - timeLeft / travelTime);



				var pos = Vector3.Lerp(startingPos, toPos, fraction);

				var rt = Quaternion.Slerp(startingRotation, toRotation, fraction);

				// In Igloo mode without the full controller, the rotation stays at its start value
				// during the flight; the final frame still applies toForward and toUp.
				if (Singleton<ViewerIglooControllerBridge>.Instance.iglooModeIsActive) {
					if (Singleton<ViewerIglooControllerBridge>.Instance.IglooController != ViewerIglooControllerBridge.IglooControllerType.FullController) {
						rt = startingRotation;
					}
				}

				// PositiveInfinity means the field of view is left alone. Otherwise each frame
				// lerps from the current, already changed field of view toward toFOV.
				if (toFOV != Single.PositiveInfinity) {
					var fov = Mathf.Lerp(controlledCamera.fieldOfView, toFOV, fraction);
					controlledCamera.fieldOfView = fov;
				}

				if (fraction < 1) {
					UnityHelpers.SetCameraTransformation(pos, rt);
					yield return null;
				}
				else {
					// The last frame sets forward and up vectors instead of the slerped rotation,
					// so the final pose matches what the immediate path would set.
					UnityHelpers.SetCameraTransformation(pos, toForward, toUp);
					break;
				}
			}
		}
	}



	/// <summary>
	/// Cubic ease-in-out for values from 0 to 1. The value is doubled; the first half follows end/2
	/// × v³, and the second half follows end/2 × ((v−2)³ + 2). With start 0 and end 1, 0.25 gives
	/// 0.0625, 0.5 gives 0.5 and 1 gives 1; inputs above 1 give results above 1.
	/// </summary>
	private static float easeInOutCubic(float start, float end, float value) {
		value /= .5f;
		end -= start;
		if (value < 1) {return end / 2 * value * value * value + start;}
		value -= 2;
		return (float)(end / 2d * ((double)value * value * value + 2)) + start;
	}


	/// <summary>
	/// Mirrors Camera2Front for the max-z face. The camera ends beyond max.z looking along −z, with
	/// the x width fitted to the horizontal field of view and the y height to the vertical one.
	/// </summary>
	public void Camera2Right() {
		if (SceneBuilder2.Instance == null || !SceneBuilder2.Instance.IsOpened)
			return;

		var bvh = SceneBuilder2.Instance.GetBvhObjects();
		var min = bvh.m_bvhAabbMin;
		var max = bvh.m_bvhAabbMax;

		var maxSide = GetMaxSide(min, max);
		var center = new Vector3((min.x + max.x) / 2.0f, (min.y + max.y) / 2.0f, max.z);
		var dir = Vector3.back;
		var upwards = new Vector3(0, 1, 0);

		var rot = Quaternion.LookRotation(dir, upwards);

		var vert_FOV = controlledCamera.fieldOfView * Mathf.Deg2Rad;
		var hor_fOV = GetCameraHorisontalFOV_RAD();

		//vFOV
		var d1 = (max.x - min.x) / (2 * Mathf.Tan(hor_fOV * 0.5f));

		var d2 = (max.y - min.y) / (2 * Mathf.Tan(vert_FOV * 0.5f));


		var distance = Mathf.Min(Mathf.Max(d1, d2), Mathf.Max(0, controlledCamera.farClipPlane-maxSide) );

		FlyCamera(center - dir * distance, rot);
	}

	/// <summary>
	/// Converts the vertical field of view to the horizontal one through the aspect ratio. For
	/// example, 60° vertical at aspect 16/9 gives 2 × atan(tan 30° × 1.778) ≈ 91.5°.
	/// </summary>
	private float GetCameraHorisontalFOV_RAD() {
		return (float)(2 * Math.Atan(Mathf.Tan(controlledCamera.fieldOfView*Mathf.Deg2Rad / 2) * controlledCamera.aspect));
	}


	/// <summary>
	/// Looks down at the box centre at a 60° elevation, from the side the camera currently stands
	/// on. The horizontal direction from the centre to the camera gets a y of tan 60° ≈ 1.73, and
	/// the camera is placed d along that direction, where d fits the largest box side into the
	/// narrower field of view. d is capped at farClipPlane minus half the box height, and never
	/// goes below 0.
	/// </summary>
	public void Camera2Top() {
		if (SceneBuilder2.Instance == null || !SceneBuilder2.Instance.IsOpened)
			return;

		var bvh = SceneBuilder2.Instance.GetBvhObjects();
		var min = bvh.m_bvhAabbMin;
		var max = bvh.m_bvhAabbMax;

		var vert_FOV = controlledCamera.fieldOfView * Mathf.Deg2Rad;
		var hor_fOV = GetCameraHorisontalFOV_RAD();

		var fov_min = Mathf.Min(vert_FOV, hor_fOV);
		var maxSide = GetMaxSide(min, max);
		var d = (maxSide) / (2 * Mathf.Tan(fov_min * 0.5f));
		Debug.LogWarning(d);

		if (flyRoutine != null)
			StopCoroutine(flyRoutine);

		var pos_to_look = (max + min) / 2.0f;

		var angle = 60;
		var direction = controlledCamera.transform.position - pos_to_look;
		direction.y = 0;
		direction.Normalize();
		direction.y = Mathf.Tan(angle * Mathf.Deg2Rad);
		direction = -direction;

		var rot = Quaternion.LookRotation(direction, Vector3.up);


		//clamp distance
		d = Mathf.Min(d, Mathf.Max(0, controlledCamera.farClipPlane - (max.y - min.y) / 2));

		var pos = pos_to_look - direction.normalized * d;

		FlyCamera(pos, rot);
	}

	/// <summary>
	/// Returns the largest of the three box extents. y is compared twice, which does not change the
	/// result.
	/// </summary>
	private float GetMaxSide(Vector3 min, Vector3 max) {
		return Mathf.Max(Mathf.Max((max.y - min.y), (max.x - min.x)), Mathf.Max((max.y - min.y), (max.z - min.z)));
	}

	/// <summary>
	/// Keeps the current view direction and backs the rig away from the box centre until half the
	/// largest extent fits the vertical field of view. For example, a half-size of 10 with a 60°
	/// field of view gives 10 / tan 30° ≈ 17.3. 0.0174532 converts degrees to radians. A box whose
	/// largest extent is 0 or less leaves the rig alone, and the resulting height is capped at
	/// 5000.
	/// </summary>
	public void cameraFit() {
		if (SceneBuilder2.Instance != null && SceneBuilder2.Instance.IsOpened) {
			var bvh = SceneBuilder2.Instance.GetBvhObjects();
			if (bvh != null) {
				var center = (bvh.m_bvhAabbMin + bvh.m_bvhAabbMax) * 0.5f;

				var camDirection = _cameraTransform.forward;

				var size = (bvh.m_bvhAabbMax.x - bvh.m_bvhAabbMin.x);
				var delta = (bvh.m_bvhAabbMax.y - bvh.m_bvhAabbMin.y);
				if (size < delta)
					size = delta;
				delta = (bvh.m_bvhAabbMax.z - bvh.m_bvhAabbMin.z);
				if (size < delta)
					size = delta;
				size = size * 0.5f;

				if (size <= 0)
					return;

				var distance = size / Mathf.Tan(controlledCamera.fieldOfView * 0.0174532f * 0.5f);

				center += -distance * camDirection;

				if (center.y > 5000)
					center.y = 5000;

				_transform.localPosition = center;
			}
		}
	}
	#endregion

	#region unity callbacks

	/// <summary>
	/// When no looks were assigned, this collects every MouseLookAdvanced under this object and
	/// links each one back to this camera. The handlers below re-apply each look's transform when
	/// fly mode turns off outside Hybrid navigation, or when navigation switches to Hybrid.
	/// </summary>
	private void Awake() {
		if (mouseLookAdvancedContainer == null || mouseLookAdvancedContainer.Length == 0) {
			mouseLookAdvancedContainer = GetComponentsInChildren<MouseLookAdvanced>();
		}

		foreach (var mouseLookAdvanced in mouseLookAdvancedContainer) {
			mouseLookAdvanced.advancedCamera = this;
		}

		// Changes to keyboard sensitivity in the settings flow into the speed factor; Start also
		// copies the value once.
		SettingsService.Instance.CurrentSettings.KeyboardSensitivityChanged += value => ConstantSpeedFactor = value;

		FeaturesHlp.Instance.FlyModeChanged += flyMode => {
			if (flyMode || SettingsService.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.Hybrid)
				return;

			foreach (var mouseLookAdvanced in mouseLookAdvancedContainer) {
				mouseLookAdvanced.ApplyTransform();
			}
		};

		SettingsService.Instance.CurrentSettings.NavigationModeChanged += (from, to) => {
			if (to != NavigationModeEnum.Hybrid)
				return;

			foreach (var mouseLookAdvanced in mouseLookAdvancedContainer) {
				mouseLookAdvanced.ApplyTransform();
			}
		};
	}

	/// <summary>
	/// Sets up the layers, components, camera transform and collision plane that the update methods
	/// rely on.
	/// </summary>
	public void Start() {
		
		ConstantSpeedFactor = SettingsService.Instance.CurrentSettings.KeyboardSensitivity;

		var layerNames = GetLayerNames();

		// Ignore collisions layers
		if (!layerNames.Contains(ignoreCollisionsLayerName)) {
			DebugConsole.Log("Ignore collisions layer with name \"" + ignoreCollisionsLayerName + "\" not found!");
			// Without the named layer, the ignore layer falls back to the object's own layer, so
			// switching layers in ignore-collisions mode changes nothing.
			_ignoreCollisionsLayer = gameObject.layer;
		}
		else {
			_ignoreCollisionsLayer = LayerMask.NameToLayer(ignoreCollisionsLayerName);
		}
		_defaultLayer = gameObject.layer;

		// Super sphere radius layers
		if (!layerNames.Contains(superSphere.playerLayer)) {
			DebugConsole.Log("Camera layer with name \"" + superSphere.playerLayer + "\" not found!");
		}
		else {
			var playerLayer = LayerMask.LayerToName(gameObject.layer);
			if (playerLayer != superSphere.playerLayer) {
				DebugConsole.Log("Camera layer must be \"" + superSphere.playerLayer + "\"!");
			}
		}

		// All layers except default and collision-ignore
		_superSphereCastMask = ~0;
		// Example: an object on layer 8 with ignore layer 9 gets a mask with every bit set except
		// bits 8 and 9.
		_superSphereCastMask &= ~(1 << _ignoreCollisionsLayer);
		_superSphereCastMask &= ~(1 << _defaultLayer);

		_characterController1 = GetComponent<CharacterController>();
		_characterController2 = GetComponent<KinematicController>();
		_characterMotor = GetComponent<CharacterMotorAdvanced>();
		_transform = transform;
		_normalMovement = _characterMotor.movement;

		if (controlledCamera == null) {
			controlledCamera = GetComponentInChildren<Camera>();
			if (controlledCamera == null) {
				DebugConsole.Log("AdvancedCamera.controlledCamera not set!");
			}
			else {
				_cameraTransform = controlledCamera.transform;
			}
		} else {
			_cameraTransform = controlledCamera.transform;
		}

		// The side is recorded from the start position, so the rig stays on whichever side of the
		// plane it starts on.
		_collisionPlane = new Plane(collisionPlane.p1, collisionPlane.p2, collisionPlane.p3);
		_collisionSide = _collisionPlane.GetSide(_transform.position);
	}




	/// <summary>
	/// Returns the names of all 32 Unity layers that have a name; unnamed slots are skipped.
	/// </summary>
	public static List<string> GetLayerNames() {
		var layerNames = new List<string>();
		for (var i = 0; i < 32; i++) {
			var layerName = LayerMask.LayerToName(i);
			if (!string.IsNullOrEmpty(layerName))
				layerNames.Add(LayerMask.LayerToName(i));
		}
		return layerNames;
	}

	/// <summary>
	/// Refreshes the proximity flag at the physics rate; ConstantSpeedFactor reads the flag every
	/// game-mode frame.
	/// </summary>
	public void FixedUpdate() {
		 
		if (ignoreCollisions) {
			superSphere.isCollidesWithAny = false;
		} else {
			superSphere.isCollidesWithAny = Physics.CheckSphere(_transform.position, superSphere.sphereRadius, _superSphereCastMask);
		}

	}

	/// <summary>
	/// The vertical fly speed of the current speed set, before the speed factor and clamping.
	/// </summary>
	public float FlySpeed() {
		return fastMovement ? flySpeedFast.maxVerticalSpeed : flySpeedNormal.maxVerticalSpeed;
	}

	private float _constantSpeedFactor = 1;

	public float ConstantSpeedFactor {
		// Example: a factor of 5 with a cap of 2 reads as 2 while geometry is inside the sphere,
		// and as 5 again once clear. _constantSpeedFactor itself is not lowered.
		get {
			if (!ignoreCollisions && superSphere.isCollidesWithAny && _constantSpeedFactor > superSphere.maxSpeedFactorWithCollisions) {
				return superSphere.maxSpeedFactorWithCollisions;
			}

			return _constantSpeedFactor;
		}
		set {
			if (!ignoreCollisions && superSphere.isCollidesWithAny && _constantSpeedFactor > superSphere.maxSpeedFactorWithCollisions) {
				superSphere.maxSpeedFactorWithCollisions = value;
			}
			else {
				_constantSpeedFactor = value;
			}
		}
	}


	/// <summary>
	/// minSpeedFactor and maxSpeedFactor bound _constantSpeedFactor, enforced each game-mode frame.
	/// minSpeed and maxSpeed bound every fly speed through ClampSpeed.
	/// </summary>
	public float minSpeedFactor = 0.001f;
	public float maxSpeedFactor = 1000;

	public float minSpeed = 1;
	public float maxSpeed = 500;

	/// <summary>
	/// Per-frame buffers filled by the injection methods and cleared at the end of every Update.
	/// </summary>
	private Vector3 touchDeltaAxis = Vector3.zero;
	private Vector3 deltaAxis = Vector3.zero;
	private Vector3 deltaWheel = Vector3.zero;
	private bool _updateSketchUpPivot = true;


	/// <summary>
	/// Touch movement takes priority and is always handled in game style. Without touch input,
	/// mouse and keyboard input goes to game or scene handling according to the navigation setting.
	/// While touches are on screen but produced no touch delta, nothing moves that frame. All
	/// per-frame input is cleared afterwards, so input injected after this frame's Update counts
	/// toward the next one.
	/// </summary>
	public void Update() {
		if (touchDeltaAxis != Vector3.zero) {
			UpdateGameMode(touchDeltaAxis);
		}
		else if (Input.touchCount == 0) {  //update by move

			if (SettingsService.Instance.CurrentSettings.IsGameNavigation) {
				UpdateGameMode(deltaAxis);
			}
			else {
				UpdateNonGameMode();
			}
		}


		deltaAxis = Vector3.zero;
		touchDeltaAxis = Vector3.zero;
		mouseMove = null;
		deltaWheel = Vector3.zero;
		spaceWareMoveEvent = null;
	}

	/// <summary>
	/// Applies the wheel step and the 3D mouse step through the active controller, then either
	/// walks with the motor or flies with the controller, using delta. The motor is enabled only
	/// when not flying.
	/// </summary>
	private void UpdateGameMode(Vector3 delta) {
		if (deltaWheel != Vector3.zero) {
			Move(deltaWheel);
		}


		if (spaceWareMoveEvent != null) {
			// 3D mouse translation moves at 30 units per second, or 90 in Helicopter mode.
			// Helicopter mode moves along the rig's axes, the other modes along the camera's, and
			// Object mode reverses the direction.
			var speed = (navigateSpaceWareMode == Navigation3dConnexionModeEnum.Helicopter ? 30f  * 3 : 30f) * Time.deltaTime;
			var translation = new Vector3(speed * spaceWareMoveEvent.move.x, speed * spaceWareMoveEvent.move.y, speed * spaceWareMoveEvent.move.z);

			if (navigateSpaceWareMode == Navigation3dConnexionModeEnum.Object)
				translation *= -1;

			if (navigateSpaceWareMode == Navigation3dConnexionModeEnum.Helicopter) {
				translation = _transform.TransformDirection(translation);
			}
			else {
				translation = _cameraTransform.TransformDirection(translation);
			}

			Move(translation);
		}

		if (flyMode == _characterMotor.enabled)
			_characterMotor.enabled = !flyMode;

		// Before being installed, the chosen settings take the live motion state of the current
		// settings, so switching between normal and fast keeps velocity and contact data.
		var characterMotorMovement = fastMovement ? movementFast : _normalMovement;
		var flySpeeds = fastMovement ? flySpeedFast : flySpeedNormal;

		// Reset after use, so fast movement lasts only while input sets it again every frame.
		fastMovement = false;


		characterMotorMovement.collisionFlags = _characterMotor.movement.collisionFlags;
		characterMotorMovement.velocity = _characterMotor.movement.velocity;
		characterMotorMovement.frameVelocity = _characterMotor.movement.frameVelocity;
		characterMotorMovement.hitPoint = _characterMotor.movement.hitPoint;
		characterMotorMovement.lastHitPoint = _characterMotor.movement.lastHitPoint;

		_characterMotor.movement = characterMotorMovement;

		// Flying with ignoreCollisions moves the object onto the ignore layer; every other case
		// restores the start layer.
		if (flyMode && ignoreCollisions) {
			gameObject.layer = _ignoreCollisionsLayer;
		}
		else {
			gameObject.layer = _defaultLayer;
		}

		if (_constantSpeedFactor < minSpeedFactor) {
			_constantSpeedFactor = minSpeedFactor;
		}
		else if (_constantSpeedFactor > maxSpeedFactor) {
			_constantSpeedFactor = maxSpeedFactor;
		}

		if (!flyMode) {
			// Walking: the planar input is scaled to a length of min(1, |input|)². A
			// half-deflected stick (0.5) gives 0.25, while full input or more gives 1. The
			// direction is then rotated into the camera's frame for the motor.
			var movement = new Vector3(delta.x, 0, delta.y);

			if (movement != Vector3.zero) {
				var movementMagnitude = movement.magnitude;
				movement /= movementMagnitude;
				movementMagnitude = Mathf.Min(1, movementMagnitude);

				// Make the input vector more sensitive towards the extremes and less sensitive in the middle
				// This makes it easier to control slow speeds when using analog sticks
				movementMagnitude *= movementMagnitude;

				movement *= movementMagnitude;
			}

			_characterMotor.inputMoveDirection = _cameraTransform.rotation * movement;
		}
		else {
			// Flying: each axis speed is the configured speed times ConstantSpeedFactor, clamped
			// to minSpeed..maxSpeed, times the input and the frame time. For example,
			// maxForwardSpeed 10 with factor 1.7 gives 17 units per second at full forward input,
			// while factor 100 gives 1000, which is clamped to 500.
			var forward = _cameraTransform.forward;
			var right = _cameraTransform.right;

			var movement = Vector3.zero;
			movement += forward * delta.y * ClampSpeed((delta.y < 0f ? flySpeeds.maxBackwardsSpeed : flySpeeds.maxForwardSpeed) *  ConstantSpeedFactor) * Time.deltaTime;
			movement += right * delta.x * ClampSpeed(flySpeeds.maxSidewaysSpeed * ConstantSpeedFactor) * Time.deltaTime;

			var upDirection = Vector3.up;
			if (inputSettings.upDirectionInLocalSpace)
				upDirection = _cameraTransform.up;


			// When the right stick is set to move the camera, forward and sideways motion stays
			// horizontal, and height changes come only from the up/down branch below.
			if (InputSystem.MoveCameraInsteadOfLookingOnGamepadRight()) {
				movement.y = 0;
			}

			// Up wins over down, and either wins over delta.z; both flags are cleared after this
			// frame's move.
			if (flyUp) {
				movement += upDirection * ClampSpeed(flySpeeds.maxVerticalSpeed * ConstantSpeedFactor) * Time.deltaTime;
			}
			else if (flyDown) {
				movement -= upDirection * ClampSpeed(flySpeeds.maxVerticalSpeed * ConstantSpeedFactor) * Time.deltaTime;
			}
			else if (delta.z != 0) {
				movement.y += delta.z * ClampSpeed(flySpeeds.maxVerticalSpeed * ConstantSpeedFactor) * Time.deltaTime;
			}

			flyUp = false;
			flyDown = false;

			if (SceneBuilder2.Instance != null) {
				_characterController2.Move(movement);
			} else {
				_characterController1.Move(movement);
			}

			OnPositionChanged(_transform.position);
		}

		delta = Vector3.zero;

		// Keeps the rig on its starting side of the plane. After a crossing, the rig is moved back
		// by its signed distance along the reversed normal, which places it on the plane.
		if (collisionPlane.collisionPlaneEabled) {
			var side = _collisionPlane.GetSide(_transform.position);

			if (side != _collisionSide) {
				// GetDistanceToPoint is signed (positive on the normal's side), so the reversed normal
				// times it always points back toward the original side.
				var normal = -_collisionPlane.normal;
				if (SceneBuilder2.Instance != null) {
					_characterController2.Move(normal * _collisionPlane.GetDistanceToPoint(_transform.position));
				}
				else {
					_characterController1.Move(normal * _collisionPlane.GetDistanceToPoint(_transform.position));
				}
				OnPositionChanged(_transform.position);
			}
		}
	}

	/// <summary>
	/// Invoked with the rig position after fly-mode moves, plane corrections and each scene-mode
	/// move; calls to Move and motor walking do not raise it.
	/// </summary>
	public System.Action<Vector3> OnPositionChanged = (a) => { };

	/// <summary>
	/// Scene-mode movement writes the rig position directly, without controllers or collisions, and
	/// keeps the motor turned off.
	/// </summary>
	private void UpdateNonGameMode() {
		if (_characterMotor.enabled)
			_characterMotor.enabled = false;

		if (navigateSubMode == SceneNavigationSubModeEnum.Move) {
			if (mouseMove != null) {
				// Panning keeps the grabbed point under the cursor. delX and delY become the world
				// length of one screen pixel at the depth of the surface hit under the previous
				// cursor position; they are found by casting rays one pixel right and one pixel up
				// out to that distance. If nothing is hit, 0.1 units per pixel is used. For
				// example, at a depth where one pixel spans 0.05 units, a 10-pixel drag moves the
				// rig 0.5 units the opposite way.
				float delX = 0.1f;
				float delY = 0.1f;

				var point0 = mouseMove.pixelPosition - mouseMove.pixelDelta;
				point0.z = 0f;
				var ray_0 = UnityHelpers.Camera3d.ScreenPointToRay(point0);

				Vector3 hitPoint;

				if (UnityHelpers.Raycast(ray_0, out hitPoint, controlledCamera.farClipPlane)) {
					var toPoint = _cameraTransform.position - hitPoint;
					var dist = toPoint.magnitude;

					ray_0.origin = _cameraTransform.position;

					var point = point0;

					point.x += 1.0f;

					var ray_l2 = UnityHelpers.Camera3d.ScreenPointToRay(point);
					ray_l2.origin = _cameraTransform.position;
					var point_l2 = ray_l2.GetPoint(dist);

					var delta_l2 = point_l2 - hitPoint;
					delX = delta_l2.magnitude;

					var point2 = point0;

					point2.y += 1.0f;
					var ray_r2 = UnityHelpers.Camera3d.ScreenPointToRay(point2);
					ray_r2.origin = _cameraTransform.position;
					var point_r2 = ray_r2.GetPoint(dist);

					var delta_r2 = point_r2 - hitPoint;
					delY = delta_r2.magnitude;
				}

				// we want it to get linearly bigger when we zoom out
				var translation = new Vector3(-mouseMove.pixelDelta.x * delX, -mouseMove.pixelDelta.y * delY, 0.0f);

				translation = _cameraTransform.TransformDirection(translation);
				_transform.position += translation;
				OnPositionChanged(_transform.position);
			}
		}
		else if (navigateSubMode == SceneNavigationSubModeEnum.Pivot) {
			// Pivot tool: each frame picks the pivot again at the first surface under the mouse.
			var ray_0 = UnityHelpers.Camera3d.ScreenPointToRay(UnityHelpers.camera3dMousePosition);

			Vector3 hitPoint;

			if (UnityHelpers.Raycast(ray_0, out hitPoint, controlledCamera.farClipPlane)) {
				Scene.vimRoot.navigatePivot = hitPoint;
				Scene.vimRoot.navigatePivot_trayStartAnimate();
			}
		}

		// In Navisworks mode, mouse motion during NavisFly or NavisMove adds up in
		// normalizedMouseOffset. The rig then moves every frame at 70 × offset units per second,
		// so its speed follows how far the mouse has travelled.
		if (SettingsService.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.Naviswork) {
			if (mouseMove != null) {
				if (navigateSubMode == SceneNavigationSubModeEnum.NavisFly || navigateSubMode == SceneNavigationSubModeEnum.NavisMove) {
					normalizedMouseOffset.x += mouseMove.normalizedDelta.x;
					normalizedMouseOffset.y += mouseMove.normalizedDelta.y;
				}
			}


			if (navigateSubMode == SceneNavigationSubModeEnum.NavisFly) {
				// Navisworks fly
				var forward = _cameraTransform.TransformDirection(Vector3.forward);

				// Flattened onto the horizontal plane, so flying forward keeps the current height.
				forward.y = 0;
				forward = forward.normalized;


				var translation = forward * normalizedMouseOffset.y * Time.deltaTime * 70.0f;

				_transform.position += translation;
				OnPositionChanged(_transform.position);
			}
			else if (navigateSubMode == SceneNavigationSubModeEnum.NavisMove) {
				var up = Vector3.up * normalizedMouseOffset.y * Time.deltaTime * 70.0f;
				var side = _cameraTransform.TransformDirection(Vector3.right) * normalizedMouseOffset.x * Time.deltaTime * 70.0f;

				_transform.position += up + side;

				OnPositionChanged(_transform.position);
			}
		}
		else if (deltaWheel.sqrMagnitude > 0.01f) {
			// Outside Navisworks mode, the wheel step is applied only when it is longer than 0.1
			// units (squared length above 0.01).
			_transform.position += deltaWheel;
			OnPositionChanged(_transform.position);
		}

		if (spaceWareMoveEvent != null) {
			var speed = (navigateSpaceWareMode == Navigation3dConnexionModeEnum.Helicopter ? 30f  * 3 : 30f) * Time.deltaTime;
			var translation = new Vector3(speed * spaceWareMoveEvent.move.x, speed * spaceWareMoveEvent.move.y, speed * spaceWareMoveEvent.move.z);

			if (navigateSpaceWareMode == Navigation3dConnexionModeEnum.Object)
				translation *= -1;

			if (navigateSpaceWareMode == Navigation3dConnexionModeEnum.Helicopter) {
				translation = _transform.TransformDirection(translation);
			}
			else {
				translation = _cameraTransform.TransformDirection(translation);
			}

			_transform.position += translation;
			OnPositionChanged(_transform.position);
		}
	}

	/// <summary>
	/// Example: with the defaults, 0.5 becomes 1 and 800 becomes 500.
	/// </summary>
	public float ClampSpeed(float speed) {
		return Mathf.Clamp(speed, minSpeed, maxSpeed);
	}

	/// <summary>
	/// Sends a move to the KinematicController when SceneBuilder2.Instance exists, otherwise to the
	/// CharacterController, the same choice fly mode makes.
	/// </summary>
	public void Move(Vector3 moveDelta) {
		if (SceneBuilder2.Instance != null) {
			_characterController2.Move(moveDelta);
		}
		else {
			_characterController1.Move(moveDelta);
		}
	}

	/// <summary>
	/// Touch movement adds up separately. While it is non-zero, it drives game-style movement in
	/// Update, even outside game navigation.
	/// </summary>
	public void AddTouchMovement(Vector2 delta) {
		touchDeltaAxis.x += delta.x;
		touchDeltaAxis.y += delta.y;
	}

	public void AddMovement(Vector2 delta) {
		deltaAxis.x += delta.x;
		deltaAxis.y += delta.y;
	}

	#endregion

	#region API

	/// <summary>
	/// Sets fast movement for the next game-mode update only, since UpdateGameMode clears the flag.
	/// </summary>
	public void SetFastMove() {
		fastMovement = true;
	}

	#endregion

	
}
