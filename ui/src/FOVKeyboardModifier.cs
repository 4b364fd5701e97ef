/*
 * Lets held keys nudge or reset the field-of-view setting while the scene, track recorder or
 * settings screen is active, and keeps the setting within the attached slider's range.
 */
using UnityEngine;
using aux;
using iGUI;
using application.logic;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
public class FOVKeyboardModifier : MonoBehaviour {

    private iGUIFloatHorizontalSlider slider;

    private float deltaFOV = 1f / 10f;
    private KeyCode increaseFOV = KeyCode.Minus;
    private KeyCode decreaseFOV = KeyCode.Equals;
    private KeyCode defaultFOV = KeyCode.Alpha0;

    private void Start() {
        slider = GetComponent<iGUIFloatHorizontalSlider>();
        // Each step is one percent of the slider range and replaces the initial 0.1; a 30 to 90
        // slider gives 0.6 per frame while a key is held.
        deltaFOV = ( slider.max - slider.min ) / 100.0f;
    }

    public bool Active {
        get
        {
            return Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SCENE_SCREEN
                || Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.TRACK_RECORDER_SCREEN
                || Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SETTINGS_SCREEN;
        }
    }

    private void Update() {
        if( !Active ) {
            return;
        }

        var newValue = Singleton<SettingsService>.Instance.CurrentSettings.FOV;

        if( Input.GetKey( increaseFOV ) ) {
            newValue += deltaFOV;

        } else if( Input.GetKey( decreaseFOV ) ) {
            newValue -= deltaFOV;

        } else if( Input.GetKey( defaultFOV ) ) {
            newValue = Singleton<SettingsService>.Instance.DefaultSettings.FOV;

        }

        // This runs on every active frame, even with no key held, so a setting outside the slider
        // range is pulled back into it.
        Singleton<SettingsService>.Instance.CurrentSettings.FOV = Mathf.Clamp( newValue, slider.min, slider.max );
    }
}
