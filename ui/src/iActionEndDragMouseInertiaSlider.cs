/*
 * Mirrors the mouse inertia setting on the attached slider, from the value read in Start and from
 * each change event, and has act write the slider value back into that setting.
 */
using UnityEngine;
using aux;
using iGUI;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
public class iActionEndDragMouseInertiaSlider : iGUIAction {

    private iGUIFloatHorizontalSlider slider;

    private void Start() {
        slider = GetComponent<iGUIFloatHorizontalSlider>();
        Singleton<SettingsService>.Instance.CurrentSettings.MouseInertiaChanged += ( value ) => {
            slider.setValue( value );
		};
        slider.setValue( Singleton<SettingsService>.Instance.CurrentSettings.MouseInertia );
	}

    public override void act( iGUIElement caller ) {
        Singleton<SettingsService>.Instance.CurrentSettings.MouseInertia = slider.value;
	}
}
