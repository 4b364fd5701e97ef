/*
 * Shows the visibility distance in the attached label in feet and in meters, the meters found by
 * dividing by SceneBuilder2.METER. The label updates on setting changes and, when a slider is
 * assigned, on every slider value change.
 */
using UnityEngine;
using aux;
using iGUI;

[RequireComponent(typeof(iGUILabel))]
public class VisibilityDistanceUpdater : MonoBehaviour {

    public iGUIFloatHorizontalSlider slider;

	private iGUILabel info;

	private void Start () {
		info = GetComponent<iGUILabel>();
        aux.Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistanceChanged += UpdateValue;
        UpdateValue( aux.Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistance );
        if( slider != null ) {
            // This shows the slider's value before that value is written to the setting.
            slider.valueChangeCallback += ( element ) => {
                UpdateValue( slider.value );
            };
        }

	}

    private void OnDestroy () {
        aux.Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistanceChanged -= UpdateValue;
    }

    private void UpdateValue(float value) {
        info.label.text = string.Format( "{0:0.00} ft / {1:0.00} m", value, value / SceneBuilder2.METER );
    }

}
