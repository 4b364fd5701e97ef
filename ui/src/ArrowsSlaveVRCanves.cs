/*
 * Drives an on-screen arrow that points toward a reticle in forced VR mode, and shows its canvas
 * only while the local user is a camera-share slave. Outside forced VR the object deactivates
 * itself in Awake, so cam and camTransform are set only in that mode, and UpdatePosition relies on
 * them. Each UpdatePosition call hides the arrow when the reticle lies inside the central 80% of
 * the screen. Otherwise it fades the arrow by how far outside it is and rotates it toward the
 * reticle.
 */
using amazon.lib.Notifier;
using UnityEngine;

public class ArrowsSlaveVRCanves : MonoBehaviour
{
    #region Methods

    private void Awake()
    {
        if (!VRManager.VRForced)
        {
            gameObject.SetActive(false);
            return;
        }

        cam = aux.UnityHelpers.Camera3d;
        camTransform = aux.UnityHelpers.CameraTransform;
        aux.Singleton<NetworkControl>.Instance.Client.CameraShare_LocalUser_State += HandleCameraShareStateChange;
    }

    private void OnDestroy()
    {
        aux.Singleton<NetworkControl>.Instance.Client.CameraShare_LocalUser_State -= HandleCameraShareStateChange;
    }

    private void HandleCameraShareStateChange(NetworkUser.CameraShareState state)
    {
        ToggleActiveForCameraShare(state == NetworkUser.CameraShareState.Slave);
    }

    private void ToggleActiveForCameraShare(bool active)
    {
        canvas.enabled = active;
    }

    private void ToggleArrowsVisible(bool visible)
    {
        arrowRect.gameObject.SetActive(visible);
    }

    public void UpdatePosition(Vector3 screenReticlePos, Vector3 reticleForward)
    {
        // The inner box covers 80% of each dimension, leaving a 10% margin on each side; on a
        // 1000-pixel-wide camera, maxWidth is 800 and minWidth is 100.
        float scale = 0.8f;
        float maxWidth = cam.pixelWidth * scale;
        float maxHeight = cam.pixelHeight * scale;
        float minWidth = (cam.pixelWidth - maxWidth) * 0.5f;
        float minHeight = (cam.pixelHeight - maxHeight) * 0.5f;
        bool onScreen = true;

        float maxSqrOffscreen = 0.0f;
        float offscreen;
        // The edge checks run only for positive z; for any other z the reticle counts as not
        // visible, and the arrow is drawn at full alpha.
        bool behindUs = screenReticlePos.z > 0;
        if (behindUs)
        {
            // Each check measures how far past a margin the point lies, as a fraction of the
            // screen size, and keeps the largest value; any positive overshoot marks the reticle
            // as off screen.
            if (screenReticlePos.x < minWidth)
            {
                offscreen = (minWidth - screenReticlePos.x) / cam.pixelWidth;
                if (offscreen > maxSqrOffscreen)
                {
                    maxSqrOffscreen = offscreen;
                    onScreen = false;
                }
            }
            if (screenReticlePos.x > cam.pixelWidth - minWidth)
            {
                offscreen = (screenReticlePos.x - (cam.pixelWidth - minWidth)) / cam.pixelWidth;
                if (offscreen > maxSqrOffscreen)
                {
                    maxSqrOffscreen = offscreen;
                    onScreen = false;
                }
            }
            if (screenReticlePos.y < minHeight)
            {
                offscreen = (minHeight - screenReticlePos.y) / cam.pixelHeight;
                if (offscreen > maxSqrOffscreen)
                {
                    maxSqrOffscreen = offscreen;
                    onScreen = false;
                }
            }
            if (screenReticlePos.y > cam.pixelHeight - minHeight)
            {
                offscreen = (screenReticlePos.y - (cam.pixelHeight - minHeight)) / cam.pixelHeight;
                if (offscreen > maxSqrOffscreen)
                {
                    maxSqrOffscreen = offscreen;
                    onScreen = false;
                }
            }
        }

        bool reticleVisible = behindUs && onScreen;
        ToggleArrowsVisible(!reticleVisible);
        // Past this point the arrow is shown. With x = 50 on a 1000-pixel-wide screen, the
        // overshoot is 50/1000 = 0.05, which gives an alpha of 0.25; alpha reaches 1 at an
        // overshoot of 0.2.
        if (reticleVisible) return;

        //Determine alpha based on if reticle is behind us vs. just offscreen
        canvasGroup.alpha = behindUs ? UnityEngine.Mathf.Clamp01(maxSqrOffscreen * 5) : 1.0f;

        //We need to determine which direction the arrow should point towards:
        var forwardProjectOntoVertical = reticleForward - camTransform.forward * Vector3.Dot(camTransform.forward, reticleForward);
        // The component of the reticle forward along the camera forward is removed, and the
        // remainder is expressed in camera right/up coordinates; the arrow's local +X axis is then
        // rotated onto the opposite of that 2D direction.
        var rotX = Vector3.Dot(forwardProjectOntoVertical, camTransform.right);
        var rotY = Vector3.Dot(forwardProjectOntoVertical, camTransform.up);
        var arrowDir = new Vector3(rotX, rotY, 0);
        var rotZ = Quaternion.FromToRotation(new Vector3(1, 0, 0), -arrowDir);
        arrowRect.localRotation = rotZ;
    }

    #endregion Methods

    #region Fields

    [SerializeField]
    private CanvasGroup canvasGroup;

    [SerializeField]
    private Canvas canvas;

    [SerializeField]
    private RectTransform arrowRect;

    private Camera cam;
    private Transform camTransform;

    #endregion Fields
}
