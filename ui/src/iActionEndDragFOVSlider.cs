/*
 * Binds the attached slider to the field-of-view setting: the slider is loaded in Start and
 * follows every change event, and act writes the slider value into the setting.
 */
using UnityEngine;
using aux;
using iGUI;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
public class iActionEndDragFOVSlider : iGUIAction {

    private iGUIFloatHorizontalSlider slider;

    private void Start() {
        slider = GetComponent<iGUIFloatHorizontalSlider>();
        Singleton<SettingsService>.Instance.CurrentSettings.FOVChanged += ( value ) => {
            slider.setValue( value );
		};
        slider.setValue( Singleton<SettingsService>.Instance.CurrentSettings.FOV );
	}

    public override void act( iGUIElement caller ) {
        Singleton<SettingsService>.Instance.CurrentSettings.FOV = slider.value;
	}
}
