/*
 * Shows the current camera height in the label in feet and metres, refreshed when the settings
 * report a height change and, if a slider is assigned, whenever that slider moves.
 */
using UnityEngine;
using iGUI;

[RequireComponent(typeof(iGUILabel))]
public class CameraHeightUpdater : MonoBehaviour {
    public iGUIFloatHorizontalSlider slider;
    private iGUILabel info;

    void Start() {
        this.info = this.GetComponent<iGUILabel>();

        aux.Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightChanged += UpdateValue;

        UpdateValue(aux.Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight);

        if(slider != null) {
            slider.valueChangeCallback += delegate(iGUIElement element) { UpdateValue(this.slider.value); };
        }
    }

    void UpdateValue(float value) {
        // The value is taken as feet and divided by 3.28084 for metres, so 10 shows as "10.00 ft /
        // 3.05 m".
        this.info.label.text = string.Format("{0:0.00} ft / {1:0.00} m", value, value / 3.28084f);
    }
}
