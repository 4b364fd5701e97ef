/*
 * Lets the user pick a webcam, freeze a frame and hand it back as a Texture2D through a callback.
 * Open stores the callback, shows the take view and starts a device. The next and previous buttons
 * restart through StartCamera, which first tears down the running WebCamTexture via Clear.
 * TakeSnapshot pauses the live texture and switches to the apply view, Retake resumes it, and
 * Apply copies the paused frame into a new texture. Having no devices, a user close and apply all
 * report through CallResult, where success means the texture is non-null.
 */
using System;
using UnityEngine;
using iGUI;

public class WebCameraPhotoTaker : MonoBehaviour {
    [SerializeField] iGUIElement container;

    [SerializeField] iGUIImage img;

    [SerializeField] iGUIElement imageContainer;

    [SerializeField] iGUIElement takeContainer;
    [SerializeField] iGUIElement applyContainer;

    [SerializeField] ui.common.Element closeBtn, closeBtn2, takeBtn;

    [SerializeField] iGUIElement nextPrevCameraContainer;
    [SerializeField] ui.common.Element cameraName, nextCameraBtn, prevCameraBtn;

    [SerializeField] ui.common.Element retakeBtn, applyBtn;

    /// <summary>
    /// -1 means no device has been chosen yet. The index is kept between opens, so reopening reuses
    /// the last camera while that index is still in range.
    /// </summary>
    int currentCamera = -1;

    /// <summary>
    /// Static, so one setting covers every instance. It gates most of the diagnostic logging, but
    /// CallResult and StartCamera also log without checking it.
    /// </summary>
    public static bool logsEnabled = false;

    // Use this for initialization
    void Start () {
        container.setEnabled (false);

        closeBtn.clickCallback += () => OnUserClosed ();
        closeBtn2.clickCallback += () => OnUserClosed ();

        takeBtn.clickCallback += () => TakeSnapshot ();

        nextCameraBtn.clickCallback += () => NextCamera ();
        prevCameraBtn.clickCallback += () => PrevCamera ();

        retakeBtn.clickCallback += () => Retake ();
        applyBtn.clickCallback += () => Apply ();
    }

    /// <summary>
    /// The success flag is derived from the texture alone. When no callback has been stored, the
    /// result is dropped. The stored callback is not cleared afterwards, so a later call reports
    /// through the same one.
    /// </summary>
    void CallResult(Texture2D tex) {
        Debug.LogWarning ("result: " + (tex != null));

        if (onFinish != null) {
            onFinish (tex != null, tex);
        }
    }

    /// <summary>
    /// Live camera texture. It is null whenever no camera is running, and the button handlers use
    /// that to ignore clicks.
    /// </summary>
    WebCamTexture wct;

    /// <summary>
    /// Set by StartCamera so that Update sizes the image a second time, once real frame dimensions
    /// are known.
    /// </summary>
    bool fitPending;

    void Update () {
        // The camera texture only reports its real size once the first frame has arrived.
        if (fitPending && wct != null && wct.didUpdateThisFrame) {
            fitPending = false;
            SetTexureAndFit (wct);
        }
    }

    Action<bool, Texture2D> onFinish;

    public void Open(Action<bool, Texture2D> onFinish) {
        this.onFinish = onFinish;
        ToggleTakeContainer ();
        container.setEnabled (true);

        var devices = WebCamTexture.devices;

        if (logsEnabled) {
            Debug.LogWarning ("Open, devices: " + devices.Length);
        }

        // Closing before reporting means the dialog is already hidden when the callback runs.
        if (devices.Length == 0) {
            Close ();
            CallResult (null);
            return;
        }

        // The camera switcher is shown only when there is more than one device to cycle through.
        nextPrevCameraContainer.setEnabled (devices.Length > 1);

        // Chooses a device when none is chosen or the stored index is past the end of a shrunken
        // device list. The first device that is not front-facing wins, otherwise index 0. For
        // example, with [front, back] this sets currentCamera to 1.
        if (currentCamera < 0 || currentCamera >= devices.Length) {
            var flag = false;
            for (var i = 0; i < devices.Length; ++i) {
                if (!devices [i].isFrontFacing) {
                    flag = true;
                    currentCamera = i;
                    break;
                }
            }

            if (!flag) {
                currentCamera = 0;
            }
        }

        StartCamera (devices [currentCamera]);
    }

    void StartCamera(WebCamDevice device) {
        // Clear stops and destroys any previous texture, so only one camera runs at a time.
        Clear ();

        var s = device.name;

        if (logsEnabled) {
            Debug.LogWarning ("StartCamera: " + s);
        }
        
        cameraName.Title = s;

        Debug.LogWarning (s);

        wct = new WebCamTexture (s);

        wct.Play ();

        // Sizes the image with whatever dimensions the texture reports right after Play. Update
        // repeats the fit after the first frame arrives.
        SetTexureAndFit (wct);
        fitPending = true;
    }

    void OnUserClosed() {
        if (logsEnabled) {
            Debug.LogWarning ("OnUserClosed");
        }

        CallResult (null);
        Close ();
    }

    void Close() {
        if (logsEnabled) {
            Debug.LogWarning ("Close");
        }

        Clear ();

        container.setEnabled (false);
    }

    /// <summary>
    /// Does nothing unless a camera is running. The device list is re-read on each press, and the
    /// index wraps: with 3 devices, 2 goes to 0.
    /// </summary>
    void NextCamera() {
        if (wct == null) {
            return;
        }

        var devices = WebCamTexture.devices;

        if (devices.Length == 0) {
            return;
        }

        currentCamera++;
        if (currentCamera >= devices.Length) {
            currentCamera = 0;
        }

        StartCamera (devices [currentCamera]);
    }

    void PrevCamera() {
        if (wct == null) {
            return;
        }

        var devices = WebCamTexture.devices;

        if (devices.Length == 0) {
            return;
        }

        // Wraps the other way: from 0 it goes to the last device.
        currentCamera--;
        if (currentCamera < 0) {
            currentCamera = devices.Length - 1;
        }

        StartCamera (devices [currentCamera]);
    }

    /// <summary>
    /// Stops the camera before destroying its texture. The image reference is then cleared so the
    /// widget never points at a destroyed texture.
    /// </summary>
    void Clear() {
        if (logsEnabled) {
            Debug.LogWarning ("Clear");
        }

        if (wct != null) {
            if (logsEnabled) {
                Debug.LogWarning ("Stop");
            }

            wct.Stop ();

            if (logsEnabled) {
                Debug.LogWarning ("Destroy");
            }

            Destroy (wct);
            wct = null;
        }

        img.image = null;
    }

    void ToggleTakeContainer() {
        ToggleView (true);
    }

    void ToggleApplyContainer() {
        ToggleView (false);
    }

    /// <summary>
    /// Exactly one of the take and apply panels is enabled at a time.
    /// </summary>
    void ToggleView(bool take) {
        takeContainer.setEnabled (take);
        applyContainer.setEnabled (!take);
    }

    void TakeSnapshot() {
        if (logsEnabled) {
            Debug.LogWarning ("TakeSnapshot");
        }

        if (wct == null) {
            return;
        }

        if (logsEnabled) {
            Debug.LogWarning ("wct.Pause ();");
        }

        // Pausing freezes the current frame, which Apply later copies and Retake discards by
        // playing again.
        wct.Pause ();

        if (logsEnabled) {
            Debug.LogWarning ("ToggleApplyContainer");
        }

        ToggleApplyContainer ();
    }

    void Retake() {
        if (logsEnabled) {
            Debug.LogWarning ("Retake");
        }

        if (wct == null) {
            return;
        }
        
        ToggleTakeContainer ();

        if (logsEnabled) {
            Debug.LogWarning ("Play");
        }

        wct.Play ();
    }

    void Apply() {
        if (logsEnabled) {
            Debug.LogWarning ("Apply");
        }

        if (wct == null) {
            return;
        }

        if (logsEnabled) {
            Debug.LogWarning ("webCam texture: " + wct.width + "x" + wct.height);
        }

        // Copies the frozen frame at the size the camera texture reports. tex.Apply uploads the
        // pixels. Close then stops the camera before the caller receives the new texture, which
        // the caller then owns.
        var tex = new Texture2D (wct.width, wct.height);

        if (logsEnabled) {
            Debug.LogWarning ("SetPixels");
        }

        tex.SetPixels (wct.GetPixels ());

        if (logsEnabled) {
            Debug.LogWarning ("Apply");
        }

        tex.Apply ();

        Close ();

        if (logsEnabled) {
            Debug.LogWarning ("CallResult");
        }

        CallResult (tex);
    }

    /// <summary>
    /// Scales the image down, keeping its aspect ratio, only when it is larger than the container
    /// in either dimension; it never scales up. For example, a 640x480 frame (ratio 1.33) in a
    /// 500x300 container (ratio 1.67) takes the height-bound branch: height 300 and width 400. In a
    /// 400x300 container it takes the other branch: width 400 and height 300.
    /// </summary>
    void SetTexureAndFit(Texture texture) {
        img.image = texture;

        var containerSize = imageContainer.rect.size;
        var imageSize = new Vector2 (texture.width, texture.height);

        if (containerSize.x < imageSize.x || containerSize.y < imageSize.y) {
            Vector2 newSize = Vector2.zero;

            var imageRatio = imageSize.x / imageSize.y;
            var containerRatio = containerSize.x / containerSize.y;

            if (containerRatio > imageRatio) {
                newSize.y = containerSize.y;
                newSize.x = containerSize.y * imageRatio;
            } else {
                newSize.x = containerSize.x;
                newSize.y = containerSize.x / imageRatio;
            }

            img.setWidth (newSize.x);
            img.setHeight (newSize.y);

            if (logsEnabled) {
                Debug.LogWarning ("setSize 1 " + newSize);
            }
        } else {
            img.setWidth (imageSize.x);
            img.setHeight (imageSize.y);

            if (logsEnabled) {
                Debug.LogWarning ("setSize 2 " + imageSize);
            }
        }
    }
}
