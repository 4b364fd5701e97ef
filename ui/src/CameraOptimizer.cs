/*
 * Turns a camera's rendering off while full-screen UI covers the scene, and back on when the scene
 * is visible again. Start subscribes to screen changes, settings-window state, a camera-disabling
 * flag and movie-export events. Each handler ends in the IsCameraEnabled setter, which toggles the
 * Camera component, forwards the state to ViewerIglooControllerBridge and unloads unused assets on
 * disable. Disabling runs through a half-second coroutine held in disableEnumerator, so a later
 * request can cancel it.
 */
using System.Collections;
using application;
using application.logic;
using ui.screens;
using UnityEngine;
using vim;

/*
 * Отвечает за отключение камер в те моменты, когда их рендеринг не нужен.
 * 
 */
[RequireComponent(typeof(Camera))]
public class CameraOptimizer : MonoBehaviour
{
    Camera targetCamera;

    private bool _isCameraEnabled;
    /**
     * true - камера включена
     * false - камера выключена
     */
    public bool IsCameraEnabled
    {
        get
        {
            return _isCameraEnabled;
        }
        private set
        {
            // While VR is forced, the camera keeps whatever state it had, and every request from
            // the handlers below is dropped here.
            if (VRManager.VRForced)
            {
                return;
            }
            // Skipping unchanged values means the bridge call and the asset unload run only on
            // real transitions.
            if (_isCameraEnabled == value)
            {
                return;
            }
            _isCameraEnabled = value;
            targetCamera.enabled = _isCameraEnabled;
            ViewerIglooControllerBridge.Instance.SetEnableCameras(_isCameraEnabled);
            if (!_isCameraEnabled) {
                // This runs only on a transition to off, so assets that are no longer referenced
                // can be freed while nothing renders.
                Resources.UnloadUnusedAssets();
            }
        }
    }

	// Use this for initialization
	void Start () {
        targetCamera = GetComponent<Camera>();
        VideoTrackExporter.Instance.OnStartExportMovie += OnStartMoviewExport;
        VideoTrackExporter.Instance.OnEndExportMovie += OnEndMoviewExport;
        SettingsWindow.Instance.OnWindowStateWasChanged += OnWindowStateWasChangedHandler;
        SettingsWindow.Instance.CameraDisablingNeedWasChanged += OnCameraDisablingNeedWasChangedHandler;

        // Popup screens leave the camera as it is, and the settings screen follows the settings
        // window's opacity. The listed full-screen screens schedule a delayed disable, and any
        // other screen enables the camera at once.
        FeaturesController.Instance.CurrentStateChanged += (from, to) =>
        {
            switch (to)
            {
                case ScreensEnum.MODAL_BOX:
                case ScreensEnum.MEASSAGE_BOX:
                    // popups
                    break;
                case ScreensEnum.SETTINGS_SCREEN:
                    OnWindowStateWasChangedHandler(SettingsWindow.Instance.WindowState);
                    break;
                case ScreensEnum.INITIALIZATiON:
                case ScreensEnum.PROGRESS_SCREEN:
                case ScreensEnum.MODAL_SCREEN:
                case ScreensEnum.PROJECTS_GALLERY_SCREEN:
                case ScreensEnum.PROJECT_REVISINS_SCREEN:
                case ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN:
                case ScreensEnum.SCREENSHOTS_GALLERY_SCREEN:
                case ScreensEnum.SCREENSHOT_FULLVIEW_SCREEN:
                case ScreensEnum.TRACKS_GALLERY_SCREEN:
                case ScreensEnum.ATTACHMENTS_GALLERY_SCREEN:
                case ScreensEnum.ATTACHMENT_FULL_VIEW:
                case ScreensEnum.NEW_PROJECT_SCREEN:
                case ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN:
                case ScreensEnum.PROJECT_SHARE_USER_RIGHT_LEVEL_INFO_SCREEN:
                case ScreensEnum.PROJECT_SHARE_MANAGE_RIGHT_LEVEL_SCREEN:
                case ScreensEnum.PROJECT_SCENES_AND_SCHEDULER_SETTINGS_SCREEN:
                case ScreensEnum.PROJECT_PROPERTIES_SETTINGS_SCREEN:
                case ScreensEnum.PROJECT_VISUAL_SETTINGS_SCREEN:
                case ScreensEnum.PROJECT_OPTIMIZATION_SETTINGS_SCREEN:
                case ScreensEnum.TUTORIAL_SCREEN:
                case ScreensEnum.SHEETS_GALLERY_SCREEN:
                case ScreensEnum.SHEET_FULLVIEW_SCREEN:
                    // Stopping the previous coroutine first keeps at most one disable pending, so
                    // the half-second delay restarts from this switch.
                    if (null != disableEnumerator)
                    {
                        StopCoroutine(disableEnumerator);
                    }
                    disableEnumerator = DisableCamera();
                    StartCoroutine(disableEnumerator);
                    break;
                default:
                    EnableCamera();
                    break;
            }
        };
        // Seeds the backing field from the camera's real state. The setter compares against this
        // field, so if it read false while the camera was on, a later disable request would be
        // skipped as unchanged.
        _isCameraEnabled = targetCamera.enabled;
    }

    /// <summary>
    /// Returns null until Start has run, because targetCamera is only assigned there.
    /// </summary>
    public Camera GetCamera() {
        return targetCamera;
    }

    void EnableCamera()
    {
        if (null != disableEnumerator)
        {
            StopCoroutine(disableEnumerator);
        }
        IsCameraEnabled = true;
    }

    IEnumerator disableEnumerator;

    /// <summary>
    /// Waits 0.5 s before turning the camera off. A switch within that time to a screen that
    /// enables the camera cancels the wait via EnableCamera, so the camera stays on.
    /// </summary>
    IEnumerator DisableCamera()
    {
        yield return new WaitForSeconds(0.5f);
        IsCameraEnabled = false;
        disableEnumerator = null;
    }

    /// <summary>
    /// Export needs the camera rendering, so it is turned on regardless of the current screen.
    /// OnEndMoviewExport turns it off again whatever the export result.
    /// </summary>
    void OnStartMoviewExport()
    {
        if (IsCameraEnabled)
        {
            return;
        }
        IsCameraEnabled = true;
    }


    void OnEndMoviewExport(bool result, int exportCount, int errorCount)
    {
        if (!IsCameraEnabled)
        {
            return;
        }
        IsCameraEnabled = false;
    }

    void OnWindowStateWasChangedHandler(SettingsWindow.WindowStateEnum state) {
        if (state == SettingsWindow.WindowStateEnum.Opaque)
        {
            if (null != disableEnumerator)
            {
                StopCoroutine(disableEnumerator);
            }
            disableEnumerator = DisableCamera();
            StartCoroutine(disableEnumerator);
            return;
        }
        EnableCamera();
    }

    void OnCameraDisablingNeedWasChangedHandler(bool doesCameraNeed)
    {
        IsCameraEnabled = doesCameraNeed;
    }

}
