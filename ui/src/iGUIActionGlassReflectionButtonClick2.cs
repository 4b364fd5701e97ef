/*
 * Glass reflection toggle: act inverts the setting. The button shows 1 while reflection is on;
 * Start sets it from the current value and GlassReflectionChanged keeps it updated.
 */
using aux;
using iGUI;
using UnityEngine;
using Area = ui.common.Area;

[RequireComponent(typeof(iGUIToggleButtonController))]
public class iGUIActionGlassReflectionButtonClick2: iGUIAction 
{
    private iGUIToggleButtonController owner;

    private void Start()
    {
        owner = GetComponent<iGUIToggleButtonController>();

        SettingsService.Instance.CurrentSettings.GlassReflectionChanged += ((enabled) =>
        {
            owner.CurrentState = enabled ? 1 : 0;
        });

        owner.CurrentState = SettingsService.Instance.CurrentSettings.GlassReflection ? 1 : 0;
    }

	public override void act(iGUIElement caller)
	{
	    SettingsService.Instance.CurrentSettings.GlassReflection = !SettingsService.Instance.CurrentSettings.GlassReflection;
	}
}
