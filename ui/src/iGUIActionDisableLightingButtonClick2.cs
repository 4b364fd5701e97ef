/*
 * Toggle button for scene lighting. Its state follows the Lighting setting, and it becomes passive
 * while lighting is unavailable.
 */
using System;
using aux;
using iGUI;
using UnityEngine;
using Area = ui.common.Area;
using Object = UnityEngine.Object;
using LightingType = vim.EnvironmentDef.LightingType;

[RequireComponent(typeof(iGUIToggleButtonController))]
public class iGUIActionDisableLightingButtonClick2: iGUIAction 
{
    private iGUIToggleButtonController owner;

    private void Start()
    {
        owner = GetComponent<iGUIToggleButtonController>();

        SettingsService.Instance.CurrentSettings.LightingChanged += ((enabled) =>
        {
            Set(enabled);
        });

        Set(SettingsService.Instance.CurrentSettings.Lighting);

        SettingsService.Instance.CurrentSettings.LightingAvailabilityChanged += ((enabled) => {
            owner.Passive = !enabled;
        });
    }

    private void Set(bool enabled)
    {
        owner.CurrentState = enabled ? 1 : 0;
    }

	public override void act(iGUIElement caller)
	{
	    // Switching off always works. Switching on sets true only when a scene root exists and its
	    // lighting type is not NONE; otherwise the setting stays false.
	    SettingsService.Instance.CurrentSettings.Lighting = !SettingsService.Instance.CurrentSettings.Lighting && Scene.vimRoot != null && Scene.vimRoot.LightingType != LightingType.NONE;
	}
}
