/*
 * Takes screenshots of the current screen and hands each one to a callback as a Texture2D. Every
 * path first hides overlay UI through ToggleViewOnScreenshot(false) and restores it with true
 * before the caller's callback runs. CreateGUIScreenShot always bakes the full screen in a
 * coroutine on this object. CreateScreenShot bakes the full screen through MarkerScreenshot's
 * coroutine when VR is forced; it also turns off iGUI and, under SteamVR, the controllers camera.
 * Otherwise it delegates to MarkerScreenshot.Take with the given rect.
 */
using UnityEngine;
using iGUI;
using System;
using aux;

public class ScreenBaker : MonoBehaviour {
    public static ScreenBaker Instance { get { return aux.Singleton<ScreenBaker>.Instance; } }

    public void CreateGUIScreenShot(Action<Texture2D> onFinish) {
        Texture2D screenshot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
        Action onBakeFinish = () => {
            ToggleViewOnScreenshot(true);
            if (onFinish != null) onFinish(screenshot);
        };
        Rect guiRect2Bake = new Rect(0, 0, Screen.width, Screen.height);
        ToggleViewOnScreenshot(false);
        StartCoroutine(MarkerScreenshot.BakeRect(screenshot, guiRect2Bake, onBakeFinish));
    }
    public void CreateScreenShot(Action<Texture2D> onFinish) { CreateScreenShot(new Rect(), onFinish); }
    /// <summary>
    /// guiRect2Bake is used only on the non-VR path, because the VR branch always bakes the whole
    /// screen.
    /// </summary>
    public void CreateScreenShot(Rect guiRect2Bake, Action<Texture2D> onFinish) {
        ToggleViewOnScreenshot(false);
        Action<Texture2D> onBakeFinish = (Texture2D screenshot) => {
            ToggleViewOnScreenshot(true);
            if (onFinish != null) onFinish(screenshot);
        };
        if (VRManager.VRForced) {

            var bakeRect = new Rect(0, 0, Screen.width, Screen.height);

            var screenshot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);

            // iGUI is turned off for the bake and back on when it completes.
            iGUIRoot.instance.setEnabled(false);
            if (VRManager.SteamVRForced) {
                Singleton<ViveControllersInput>.Instance.ToggleControllersCamera(false);
            }
            // Undoes the VR-only hiding. Through onBakeFinish it then restores the general overlay
            // and hands over the texture.
            Action onComplete = () => {
                iGUIRoot.instance.setEnabled(true);
                onBakeFinish(screenshot);
                Singleton<VRGUI>.Instance.ShowGuiIfItsHidden(false);
                if (VRManager.SteamVRForced) {
                    Singleton<ViveControllersInput>.Instance.ToggleControllersCamera(true);
                }
            };

            Singleton<MarkerScreenshot>.Instance.StartCoroutine(MarkerScreenshot.BakeRect(screenshot, bakeRect, onComplete));
        } else {
            MarkerScreenshot.Take(onBakeFinish, guiRect2Bake);
        }
    }

    /// <summary>
    /// false hides the shot's overlays: the crosshair in igloo mode, the VR UI holder, all markers
    /// and the top toolbar. true reverses this, but markers go through RefreshMarkersVisibility
    /// rather than all being switched back on.
    /// </summary>
    void ToggleViewOnScreenshot(bool finishedScreenshot) {
        var viewerController = Singleton<ViewerIglooControllerBridge>.Instance;
        if (viewerController.iglooModeIsActive) { viewerController.ToggleCrosshair(finishedScreenshot); }
        if (VRManager.VRForced) {
            Singleton<VRManager>.Instance.uiHolder.SetActive(finishedScreenshot);
        }
        var markers = Singleton<Markers2>.Instance;
        if (!finishedScreenshot) { markers.ToggleMarkersVisible(markers.markers, false); } else { markers.RefreshMarkersVisibility(); }
        Singleton<SuperTopToolbar>.Instance.forceHideOnScreenShot = !finishedScreenshot;
        
    }
}
