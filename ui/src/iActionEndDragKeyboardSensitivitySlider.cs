/*
 * Syncs the attached slider with the keyboard sensitivity setting in both directions: Start
 * subscribes to the setting's changes and then copies its current value in, while act stores the
 * slider's value.
 */
using UnityEngine;
using aux;
using iGUI;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
public class iActionEndDragKeyboardSensitivitySlider : iGUIAction {

    private iGUIFloatHorizontalSlider slider;

    private void Start() {
        slider = GetComponent<iGUIFloatHorizontalSlider>();
        Singleton<SettingsService>.Instance.CurrentSettings.KeyboardSensitivityChanged += ( value ) => {
            slider.setValue( value );
		};
        slider.setValue( Singleton<SettingsService>.Instance.CurrentSettings.KeyboardSensitivity );
	}

    public override void act( iGUIElement caller ) {
        Singleton<SettingsService>.Instance.CurrentSettings.KeyboardSensitivity = slider.value;
	}
}
