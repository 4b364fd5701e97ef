/*
 * Keeps the attached slider and the camera height setting in step: Start loads the setting into
 * the slider and follows its change events, and act writes the slider value back to the setting.
 */
using UnityEngine;
using aux;
using iGUI;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
public class iActionEndDragCameraHeightSlider : iGUIAction {

    private iGUIFloatHorizontalSlider slider;

    private void Start() {
        slider = GetComponent<iGUIFloatHorizontalSlider>();
        Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightChanged += ( value ) => {
            slider.setValue( value );
		};
        slider.setValue( Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight );
	}

    public override void act( iGUIElement caller ) {
        Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight = slider.value;
	}
}
