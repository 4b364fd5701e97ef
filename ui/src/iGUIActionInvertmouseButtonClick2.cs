/*
 * Toggle for mouse inversion on one axis, chosen by Vertical: true uses the vertical setting and
 * its change event, false the horizontal ones. act flips that setting, and the button state
 * follows the event.
 */
using System;
using aux;
using iGUI;
using UnityEngine;
using Area = ui.common.Area;

[RequireComponent(typeof(iGUIToggleButtonController))]
public class iGUIActionInvertmouseButtonClick2: iGUIAction 
{
    /// <summary>
    /// Read once in Start to choose which event to subscribe to. Changing it later switches the
    /// setting that act and InvertionEnabled use, but not the subscription.
    /// </summary>
    public bool Vertical;

    private iGUIToggleButtonController button;

    private void Start()
    {
        button = GetComponent<iGUIToggleButtonController>();

        Action<bool> action = ((enabled) => {
            button.CurrentState = enabled ? 1 : 0;
        });

        if(Vertical)
        {
            SettingsService.Instance.CurrentSettings.MouseInvertionVerticalChanged += action;
        }
        else
        {
            SettingsService.Instance.CurrentSettings.MouseInvertionHorizontalChanged += action;
        }

        button.CurrentState = InvertionEnabled ? 1 : 0;
    }

	public override void act(iGUIElement caller)
	{
	    if(Vertical)
	    {
	        SettingsService.Instance.CurrentSettings.MouseInvertionVertical = !SettingsService.Instance.CurrentSettings.MouseInvertionVertical;
	    }
	    else
	    {
	        SettingsService.Instance.CurrentSettings.MouseInvertionHorizontal = !SettingsService.Instance.CurrentSettings.MouseInvertionHorizontal;
	    }
	}

    private bool InvertionEnabled
    {
        get
        {
            return Vertical ? SettingsService.Instance.CurrentSettings.MouseInvertionVertical : SettingsService.Instance.CurrentSettings.MouseInvertionHorizontal;
        }
    }
}
