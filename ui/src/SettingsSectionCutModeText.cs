/*
 * Shows the label only while SSAO is unavailable. An existing SettingsLayout is refreshed only
 * when the label's visibility actually changed.
 */
using UnityEngine;

public class SettingsSectionCutModeText : MonoBehaviour
{
    [SerializeField]
    private iGUI.iGUILabel text;

    private void Awake()
    {
        aux.Singleton<SettingsService>.Instance.CurrentSettings.SSAOAvailabilityChanged += (enabled) => {
            bool before = text.enabled;
            text.enabled = !enabled;
            if(text.enabled != before)
            {
                if(aux.Singleton<SettingsLayout>.Instance != null)
                {
                    aux.Singleton<SettingsLayout>.Instance.Refresh();
                }
            }
        };

    }

}
