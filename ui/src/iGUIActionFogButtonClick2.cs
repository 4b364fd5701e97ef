/*
 * Fog toggle button: clicking inverts the Fog setting. The button state starts from the setting's
 * value in Start and then follows FogChanged.
 */
using aux;
using iGUI;
using UnityEngine;
using Area = ui.common.Area;

[RequireComponent(typeof(iGUIToggleButtonController))]
public class iGUIActionFogButtonClick2: iGUIAction 
{
    private iGUIToggleButtonController owner;

    private void Start()
    {
        owner = GetComponent<iGUIToggleButtonController>();

        SettingsService.Instance.CurrentSettings.FogChanged += ((enabled) => 
        {
            Set(enabled);
        });

        Set(SettingsService.Instance.CurrentSettings.Fog);
    }

    private void Set(bool enabled)
    {
        owner.CurrentState = enabled ? 1 : 0;
    }

	public override void act(iGUIElement caller)
	{
		SettingsService.Instance.CurrentSettings.Fog = !SettingsService.Instance.CurrentSettings.Fog;
	}
}
