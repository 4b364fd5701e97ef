/*
 * Binds the attached int slider to the video resolution setting and shows the matching size text
 * in an optional label. act casts the slider value to the resolution enum and stores it. Refresh
 * runs at Start and on each resolution change; it moves the slider and rewrites the text.
 */
using UnityEngine;
using aux;
using iGUI;
using settings;

[RequireComponent(typeof(iGUIIntHorizontalSlider))]
public class iActionResolutionValueChangedSlider : iGUIAction {

    public iGUILabel info;

	private iGUIIntHorizontalSlider slider;

	private void Start() {
        slider = GetComponent<iGUIIntHorizontalSlider>();
        Singleton<SettingsService>.Instance.CurrentSettings.VideoResulutionChanged += Refresh;
        Refresh( Singleton<SettingsService>.Instance.CurrentSettings.VideoResolution );
	}

    public override void act( iGUIElement caller ) {
        Singleton<SettingsService>.Instance.CurrentSettings.VideoResolution = (Paramerters.VideoResolutionEnum)slider.value;
	}

    private void Refresh( Paramerters.VideoResolutionEnum value ) {
        var intValue = (int)value;
        // setValue is skipped when the slider already holds the value.
        if( intValue != slider.value ) {
            slider.setValue(intValue);
        }
        var text = string.Empty;
        switch (value) {
            case Paramerters.VideoResolutionEnum.P480:
                text = "854 x 480";
                break;
            case Paramerters.VideoResolutionEnum.P540:
                text = "960 x 540";
                break;
            case Paramerters.VideoResolutionEnum.P720:
                text = "1280 x 720";
                break;
            case Paramerters.VideoResolutionEnum.P1080:
                text = "1920 x 1080";
                break;
            case Paramerters.VideoResolutionEnum.P360:
            // None and unknown values show the 360p size: P720 shows "1280 x 720", but None shows
            // "640 x 360".
            default:
                text = "640 x 360";
                break;
        }
        if( info != null ) {
            info.label.text = text;
        }
	}
}
