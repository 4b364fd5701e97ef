/*
 * Left-hander toggle: act inverts the LeftHander setting. The button shows 1 while it is on; Start
 * sets the initial state and LeftHanderChanged keeps it in sync.
 */
using aux;
using iGUI;
using UnityEngine;
using Area = ui.common.Area;

[RequireComponent(typeof(iGUIToggleButtonController))]
public class iGUIActionLeftHanderButtonClick2: iGUIAction 
{
    private iGUIToggleButtonController button;

    private void Start()
    {
        button = GetComponent<iGUIToggleButtonController>();

        SettingsService.Instance.CurrentSettings.LeftHanderChanged += ((enabled) => {
            button.CurrentState = enabled ? 1 : 0;
        });

        button.CurrentState = SettingsService.Instance.CurrentSettings.LeftHander ? 1 : 0;
    }

	public override void act(iGUIElement caller)
	{
	    SettingsService.Instance.CurrentSettings.LeftHander = !SettingsService.Instance.CurrentSettings.LeftHander;
	}
}
