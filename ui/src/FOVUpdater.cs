/*
 * Shows the current field-of-view setting in the attached label and rewrites it on each change,
 * rounded to a whole number, so 72.6 shows as "73".
 */
using UnityEngine;
using aux;

[RequireComponent(typeof(iGUI.iGUILabel))]
public class FOVUpdater : MonoBehaviour {

	private iGUI.iGUILabel info;

	private void Start () {
		info = GetComponent<iGUI.iGUILabel>();
        aux.Singleton<SettingsService>.Instance.CurrentSettings.FOVChanged += UpdateValue;
        UpdateValue( aux.Singleton<SettingsService>.Instance.CurrentSettings.FOV );
	}

    private void UpdateValue(float value) {
        info.label.text = string.Format( "{0:##0}", value );
    }

}
