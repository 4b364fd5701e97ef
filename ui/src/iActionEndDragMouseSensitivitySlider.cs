/*
 * Binds the attached slider to the mouse sensitivity setting: Start copies the setting in and
 * follows its change events, and act stores the slider value in the setting.
 */
using UnityEngine;
using aux;
using iGUI;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
public class iActionEndDragMouseSensitivitySlider : iGUIAction {

    private iGUIFloatHorizontalSlider slider;

    private void Start() {
        slider = GetComponent<iGUIFloatHorizontalSlider>();
        Singleton<SettingsService>.Instance.CurrentSettings.MouseSensitivityChanged += ( value ) => {
            slider.setValue( value );
		};
        slider.setValue( Singleton<SettingsService>.Instance.CurrentSettings.MouseSensitivity );
	}

    public override void act( iGUIElement caller ) {
        Singleton<SettingsService>.Instance.CurrentSettings.MouseSensitivity = slider.value;
	}
}
