/*
 * Sun shafts toggle: act inverts the SunShafts setting. Set shows 1 for on; Start calls it with
 * the current value, and every SunShaftsChanged calls it again.
 */
using aux;
using iGUI;
using UnityEngine;
using Area = ui.common.Area;

[RequireComponent(typeof(iGUIToggleButtonController))]
public class iGUIActionSunShaftsButtonClick2: iGUIAction 
{
    private iGUIToggleButtonController owner;

    private void Start()
    {
        owner = GetComponent<iGUIToggleButtonController>();

        SettingsService.Instance.CurrentSettings.SunShaftsChanged += ((enabled) =>
        {
            Set(enabled);
        });

        Set(SettingsService.Instance.CurrentSettings.SunShafts);
    }

    private void Set(bool enabled)
    {
        owner.CurrentState = enabled ? 1 : 0;
    }

	public override void act(iGUIElement caller)
	{
	    SettingsService.Instance.CurrentSettings.SunShafts = !SettingsService.Instance.CurrentSettings.SunShafts;
	}
}
