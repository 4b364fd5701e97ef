/*
 * Decides at Awake whether igloo mode is on, from a command-line argument or forceIgloo, and
 * returns early if it is not. When it is on, it instantiates the first-person controller and
 * camera prefabs, makes the camera follow the AdvancedCamera's controlled camera, applies the
 * current settings once and then subscribes to change events. The controller mode and
 * follow-rotation state live on this same component through the settings property, and their
 * setters raise events that feed the Handle methods. Entering the map screen forces viewer control
 * and leaving it restores the saved mode. OnDestroy unsubscribes under the same igloo-mode check
 * that guarded subscribing.
 */
using System;
using application.logic;
using aux;
using OscSimpl;
using settings;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class ViewerIglooControllerBridge : MonoBehaviour {
    public static ViewerIglooControllerBridge Instance { get { return aux.Singleton<ViewerIglooControllerBridge>.Instance; } }
    public enum state {
        ViewerControler,
        GyrController,
        XBOXController
    }
    // Names the camera scripts use for the viewer's own controller, the one that drives the
    // camera fully (rotation included): AdvancedCamera, MouseLookAdvanced.
    public static class IglooControllerType { public const state FullController = state.ViewerControler; }
    /// <summary>
    /// A second alias for the same ViewerControler value, under another name.
    /// </summary>
    public static class IglooControllerEnum { public const state IglooController = state.ViewerControler; }
    /// <summary>
    /// Backing field for IglooFollowRotation; keep writes going through the property so subscribers
    /// are notified.
    /// </summary>
    private bool _iglooFollowRotatoin;
    private Action<bool> iglooFollowRotationChanged;

    public IglooSpoutCamera iglooSpoutCamera { get; private set; }
    public FollowObjectTransform followObjectTransform { get; private set; }
    /// <summary>
    /// The setter returns when the value is unchanged, so assigning the same value raises no event
    /// and handlers only run on real changes.
    /// </summary>
    public bool IglooFollowRotation {
        get { return _iglooFollowRotatoin; }
        set {
            if (_iglooFollowRotatoin == value) return;
            _iglooFollowRotatoin = value;
            if (iglooFollowRotationChanged != null) {
                iglooFollowRotationChanged(_iglooFollowRotatoin);
            }
        }
    }
    /// <summary>
    /// Occurs when [igloo follow rotation changed].
    /// </summary>
    public event Action<bool> OnIglooFollowRotationChanged {
        // Explicit add/remove over a private delegate lets outside code subscribe while only the
        // property setter can raise it.
        add { iglooFollowRotationChanged += value; }
        remove { iglooFollowRotationChanged -= value; }
    }
    private state _iglooController;
    private Action<state> iglooControllerChanged;

    /// <summary>
    /// Same pattern as IglooFollowRotation: an unchanged value is ignored, and a changed one is
    /// stored before subscribers run, so they can read it back through currentState.
    /// </summary>
    public state IglooController {
        get { return _iglooController; }
        set {
            if (_iglooController == value) return;
            _iglooController = value;
            if (iglooControllerChanged != null) {
                iglooControllerChanged(_iglooController);
            }
        }
    }
    /// <summary>
    /// Called when [igloo controller changed].
    /// </summary>
    public event Action<state> OnIglooControllerChanged {
        add { iglooControllerChanged += value; }
        remove { iglooControllerChanged -= value; }
    }

    /// <summary>
    /// Set only in Awake; Update, OnDestroy and InstanceOnCurrentStateChanged check it, so nothing
    /// igloo-related runs when it is false.
    /// </summary>
    public bool iglooModeIsActive;

    public AdvancedCamera advancedCamera;
    public IglooFirstPersonController iglooFirstPersonController;
    public bool forceIgloo;
    public bool enable3dInEditor;
    private Transform iglooFirstPersonControllerTransform;
    public GameObject IGlooFPSPrefab;
    public GameObject IGlooCameraPrefab;

    public GameObject IGlooCrosshair;

    public GameObject UnityCam;

    public bool iglooControllerActive;
    /// <summary>
    /// Controller mode saved on entering the map screen and restored on leaving it.
    /// </summary>
    private state storedState;
    private state currentState { get { return settings.IglooController; } }

    /// <summary>
    /// Returns this component, so settings.IglooController and the subscriptions in Awake all act
    /// on this same object.
    /// </summary>
    private ViewerIglooControllerBridge settings { get { return this; } }
    /// <summary>
    /// Filled lazily by SetEnableCameras on its first call with a spout camera and never refreshed
    /// after that.
    /// </summary>
    private Camera[] iglooCameras;

    private Paramerters wideSettings {
        get { return Singleton<SettingsService>.Instance.CurrentSettings; }
    }
    public void ToggleCrosshair(bool enable) {
        Debug.LogWarning("ToggleCrosshair " + enable);
        if (IGlooCrosshair != null) {
            IGlooCrosshair.SetActive(enable);
        }
    }
    /// <summary>
    /// Cycles ViewerControler → GyrController → XBOXController → ViewerControler. Each assignment
    /// goes through the setter and so reaches HandleControllerChange.
    /// </summary>
    public void SwitchIglooController() {
        if (currentState == state.ViewerControler) {
            settings.IglooController = state.GyrController;
        } else if (currentState == state.GyrController) {
            settings.IglooController = state.XBOXController;
        } else {
            settings.IglooController = state.ViewerControler;
        }
    }
    private void Awake() {
        var args = Environment.GetCommandLineArgs();
        iglooModeIsActive = false;
        foreach (var x in args) {
            // Substring match: any argument containing "-igloo", including "-igloo3DEnabled",
            // turns igloo mode on.
            if (x.Contains("-igloo")) {
                iglooModeIsActive = true;
            }
        }
        if (forceIgloo) { iglooModeIsActive = true; }

        if (!iglooModeIsActive) {
            return;
        }
        Debug.LogWarning("iglooModeIsActive");
        if (IGlooCrosshair != null) {
            IGlooCrosshair.SetActive(true);
        }
        #region instantiate_igloo_prefabs
        // Both prefabs are created only when no controller was assigned. With one preassigned,
        // followObjectTransform and iglooSpoutCamera stay null and the camera handlers do nothing.
        if (iglooFirstPersonController == null) {
            var gameObject = Instantiate(IGlooFPSPrefab);
            if (gameObject != null)
                this.iglooFirstPersonController = gameObject.GetComponent<IglooFirstPersonController>();
            if (iglooFirstPersonController != null)
                iglooFirstPersonControllerTransform = iglooFirstPersonController.gameObject.transform;

            var camera = Instantiate(IGlooCameraPrefab);
            if (camera != null) {
                followObjectTransform = camera.GetComponent<FollowObjectTransform>();
                // The spawned camera tracks the controlled camera's transform, and rotation
                // follows only if the setting is already on.
                followObjectTransform.objectTransform = advancedCamera.controlledCamera.transform;
                followObjectTransform.followRotation = settings.IglooFollowRotation;
                iglooSpoutCamera = camera.GetComponent<IglooSpoutCamera>();
                // The initial field of view comes from the shared settings; later changes arrive
                // through HandleIglooWideChanged.
                iglooSpoutCamera.iglooFieldOfView = wideSettings.IglooWide
                    ? IglooCamera.IglooFieldOfView.WIDE
                    : IglooCamera.IglooFieldOfView.NORMAL;
                iglooSpoutCamera.cameraPrefab = UnityCam;
                // The prefab path is used only when UnityCam is assigned.
                iglooSpoutCamera.useCameraPrefab = iglooSpoutCamera.cameraPrefab != null;
                var cameraController = camera.AddComponent<IglooCameraController>();
                cameraController.sendMessageInterval = 10;
            }
            if (iglooFirstPersonController != null) {
                iglooFirstPersonController.movementMode = IglooFirstPersonController.MOVEMENT_MODE.FLYING_GHOST;
                if (advancedCamera != null) {
                    // Passes the offset from the controller to the advanced camera, so the
                    // controller starts where the viewer camera is.
                    iglooFirstPersonController.Move(advancedCamera.transform.position - iglooFirstPersonControllerTransform.position);
                }
                // Starts frozen; the HandleControllerChange call below unfreezes it only for the
                // gyro or Xbox modes.
                iglooFirstPersonController.PlayerFrozen = true;
            }
        }
        #endregion
        // Applies the current values once by hand, because the setters raise events only on later
        // changes.
        HandleControllerChange(settings.IglooController);
        HandleIglooFollowRotationChanged(settings.IglooFollowRotation);
        wideSettings.OnIglooWideChanged += HandleIglooWideChanged;
        settings.OnIglooControllerChanged += HandleControllerChange;
        settings.OnIglooFollowRotationChanged += HandleIglooFollowRotationChanged;
        Singleton<FeaturesController>.Instance.CurrentStateChanged += InstanceOnCurrentStateChanged;
        UnityHelpers.OnCameraWasInitialized += CameraWasInitializedHandler;
    }

    private void OnDestroy() {
        // Mirrors Awake, which subscribed only when igloo mode was active.
        if (!iglooModeIsActive) {
            return;
        }
        wideSettings.OnIglooWideChanged -= HandleIglooWideChanged;
        settings.OnIglooControllerChanged -= HandleControllerChange;
        settings.OnIglooFollowRotationChanged -= HandleIglooFollowRotationChanged;
        Singleton<FeaturesController>.Instance.CurrentStateChanged -= InstanceOnCurrentStateChanged;
        UnityHelpers.OnCameraWasInitialized -= CameraWasInitializedHandler;
    }

    private void Start() {
        if (iglooSpoutCamera != null) {
            // Only when Awake created a spout camera; the 3D switch is applied 3 seconds later.
            StartCoroutine(ExecuteAfterTime(3));
        }
    }

    System.Collections.IEnumerator ExecuteAfterTime(float time) {
        if (iglooSpoutCamera == null) {
            yield break;
        }
        yield return new WaitForSeconds(time);
        // 3D is on only when "-igloo3DEnabled" is present, and it takes effect only for an
        // IglooSpoutCamera3D; other camera types are left untouched.
        var enable3D = ReadCommandLineArgs.ArgumentExists("-igloo3DEnabled");

        if (iglooSpoutCamera is IglooSpoutCamera3D) {
            var camera = (IglooSpoutCamera3D) iglooSpoutCamera;
            camera.set3dEnabled(enable3D);
        }
    }
    private void Update() {

        if (iglooModeIsActive) {
            // The Xbox_LB toggle is ignored while VR is forced.
            if (!VRManager.VRForced) {
                if (Input.GetButtonDown("Xbox_LB")) {
                    settings.IglooFollowRotation = !settings.IglooFollowRotation;
                    // When following is switched off, the camera keeps its position but is
                    // levelled: the forward vector is flattened onto the horizontal plane and up
                    // is reset to world up.
                    if (!settings.IglooFollowRotation) {
                        var camera = Singleton<AdvancedCamera>.Instance.controlledCamera;
                        if (camera != null) {
                            var pos = camera.transform.position;
                            var forward = camera.transform.forward;
                            forward.y = 0;
                            // Looking straight up or down, for example (0,1,0), flattens to
                            // (0,0,0), which cannot be normalized; x is set to 1 so the result is
                            // (1,0,0). A forward of (0.6,0.8,0) flattens to (0.6,0,0) and
                            // normalizes to (1,0,0).
                            if (forward.x == 0 && forward.z == 0) {
                                forward.x = 1;
                            }
                            forward.Normalize();
                            UnityHelpers.SetCameraTransformation(pos, forward, Vector3.up, false);
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// The argument is ignored; the current IglooWide value is read back from the settings.
    /// </summary>
    private void HandleIglooWideChanged(bool wide) {
        if (iglooSpoutCamera != null) {
            var fieldOfView = wideSettings.IglooWide
                ? IglooCamera.IglooFieldOfView.WIDE
                : IglooCamera.IglooFieldOfView.NORMAL;
            iglooSpoutCamera.fieldOfViewSet(fieldOfView);
        }
    }
    /// <summary>
    /// Also reads the setting, not its argument. With following off, the spout camera's rotation is
    /// reset to identity so it stops keeping the last followed orientation.
    /// </summary>
    private void HandleIglooFollowRotationChanged(bool obj) {
        if (followObjectTransform != null) {
            followObjectTransform.followRotation = settings.IglooFollowRotation;
            if (!settings.IglooFollowRotation && iglooSpoutCamera != null) {
                iglooSpoutCamera.gameObject.transform.rotation = Quaternion.identity;
            }
        }
    }
    /// <summary>
    /// Branches on currentState, which equals setState because the setter stores the value before
    /// raising the event. Gyro maps to GYROSC and Xbox to XIMU, and both mark the controller
    /// active. Viewer mode leaves rotationInput as it was and only deactivates. Requires
    /// iglooFirstPersonController to be non-null.
    /// </summary>
    private void HandleControllerChange(state setState) {
        if (currentState == state.GyrController) {
            iglooFirstPersonController.rotationInput = IglooFirstPersonController.ROTATION_INPUT.GYROSC;
            iglooControllerActive = true;
        } else if (currentState == state.XBOXController) {
            iglooFirstPersonController.rotationInput = IglooFirstPersonController.ROTATION_INPUT.XIMU;
            iglooControllerActive = true;
        } else if (currentState == state.ViewerControler) {
            iglooControllerActive = false;
        }
        // The player is frozen whenever the viewer, not the igloo controller, drives the camera.
        iglooFirstPersonController.PlayerFrozen = !iglooControllerActive;
        Debug.LogWarning("ActivateIglooController " + currentState);
    }
    private void InstanceOnCurrentStateChanged(ScreensEnum from, ScreensEnum to) {
        if (!iglooModeIsActive) return;
        // Entering the map saves the mode and forces viewer control, which freezes the player
        // through the setter; leaving it reassigns the saved mode.
        if (to == ScreensEnum.MAP_SCREEN) {
            storedState = currentState;
            settings.IglooController = state.ViewerControler;
        } else if (from == ScreensEnum.MAP_SCREEN) {
            settings.IglooController = storedState;
        }
    }
    /// <summary>
    /// The bool parameter named state hides the enum type inside this method.
    /// </summary>
    public void SetEnableCameras(bool state) {
        if (iglooSpoutCamera == null) {
            return;
        }
        if (iglooCameras == null) {
            iglooCameras = iglooSpoutCamera.GetComponentsInChildren<Camera>();
        }
        if (iglooCameras == null || iglooCameras.Length == 0) {
            return;
        }
        var iglooSpoutCamera3D = iglooSpoutCamera as IglooSpoutCamera3D;
        // A 3D camera with 3D disabled renders through left eyes only: left-eye cameras follow the
        // flag and right-eye cameras are always off. In that case iglooCameras only serves the
        // emptiness check above. Otherwise every child camera follows the flag.
        if (iglooSpoutCamera3D != null &&
            iglooSpoutCamera3D.CameraControl3D != null &&
            !iglooSpoutCamera3D.CameraControl3D.is3dEnabled) {
            //2D specific code
            var cameras3D = iglooSpoutCamera3D.CameraControl3D.cameras3D;
            foreach (var camera3D in cameras3D) {
                camera3D.leftEye.transform.GetComponent<Camera>().enabled = state;
                camera3D.rightEye.transform.GetComponent<Camera>().enabled = false;
            }

        } else {
            foreach (var camera in iglooCameras) {
                camera.enabled = state;
            }
        }

    }

    /// <summary>
    /// Uses only forward, which is made perpendicular to the spout camera's own up. With up (0,1,0)
    /// and forward (0,0,1), right = up×forward = (1,0,0), and forward = right×up = (0,0,1).
    /// </summary>
    public void CameraWasInitializedHandler(Vector3 position, Vector3 forward, Vector3 up) {
        if (iglooSpoutCamera == null) {
            return;
        }
        var t = iglooSpoutCamera.transform;
        t.right = Vector3.Cross(t.up, forward);
        t.forward = Vector3.Cross(t.right, t.up);
    }
}
