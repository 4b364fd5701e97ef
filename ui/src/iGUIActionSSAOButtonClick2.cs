/*
 * Ties a toggle button to the SSAO setting: a click flips the setting, every frame copies the
 * setting into the button's state, and the availability event plus the starting changeability
 * decide whether the button is passive.
 */
using aux;
using iGUI;
using ui.common;
using UnityEngine;
using Area = ui.common.Area;

/// <summary>
/// SSAO toggle. The button is passive while SSAO is unavailable, and its state is polled every
/// frame.
/// </summary>
public class iGUIActionSSAOButtonClick2: iGUIAction
{
    private iGUIToggleButtonController owner;

    private void Awake()
    {
        owner = GetComponent<iGUIToggleButtonController>();
        if (owner == null)
        {
            DebugConsole.LogError("Invalid owner: {0}", caller);
        }

        SettingsService.Instance.CurrentSettings.SSAOAvailabilityChanged += ((enabled) =>
        {
            owner.Passive = !enabled;
        });

        // Sets the starting passive state from SSAOChangable; after this, only the availability
        // event changes it.
        owner.Passive = !SettingsService.Instance.CurrentSettings.SSAOChangable;
    }

    private void Update()
    {
        // Example: SSAO true gives state 1, false gives state 0.
        owner.CurrentState = SettingsService.Instance.CurrentSettings.SSAO ? 1 : 0;
    }

    public override void act(iGUIElement caller)
    {
        SettingsService.Instance.CurrentSettings.SSAO = !SettingsService.Instance.CurrentSettings.SSAO;
    }

}
