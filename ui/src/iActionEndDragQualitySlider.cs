/*
 * Binds the attached int slider to the overall quality setting. Values are cast between the int
 * and QualityLevel, so slider positions must equal the enum's numeric values. Start loads the
 * setting and follows changes; act stores the slider value.
 */
using UnityEngine;
using aux;
using iGUI;
using settings;

[RequireComponent(typeof(iGUIIntHorizontalSlider))]
public class iActionEndDragQualitySlider : iGUIAction {

    private iGUIIntHorizontalSlider slider;

    private void Start() {
        slider = GetComponent<iGUIIntHorizontalSlider>();
        Singleton<SettingsService>.Instance.CurrentSettings.OverallQualityChanged += ( OverallQuality ) => {
            slider.setValue( ( int ) OverallQuality );
		};
        slider.setValue( ( int ) Singleton<SettingsService>.Instance.CurrentSettings.OverallQuality );
	}

    public override void act( iGUIElement caller ) {
        Singleton<SettingsService>.Instance.CurrentSettings.OverallQuality = ( QualityLevel ) slider.value;
	}
}
