/*
 * HDR toggle. Its passive flag follows HDRAllowed through an event, while its on/off state is read
 * from the HDR setting every frame in Update, so changes made elsewhere also show.
 */
using aux;
using iGUI;
using ui.common;
using UnityEngine;
using Area = ui.common.Area;

[RequireComponent(typeof(iGUIToggleButtonController))]
public class iGUIActionHDRButtonClick2: iGUIAction
{
    private iGUIToggleButtonController owner;

    private void Awake()
    {
        owner = GetComponent<iGUIToggleButtonController>();
        if (owner == null)
        {
            DebugConsole.LogError("Invalid owner: {0}", caller);
        }

        SettingsService.Instance.CurrentSettings.HDRAllowedChanged += ((enabled) =>
        {
            owner.Passive = !enabled;
        });

        owner.Passive = !SettingsService.Instance.CurrentSettings.HDRAllowed;
    }

    private void Update()
    {
        owner.CurrentState = SettingsService.Instance.CurrentSettings.HDR ? 1 : 0;
    }

    public override void act(iGUIElement caller)
    {
        SettingsService.Instance.CurrentSettings.HDR = !SettingsService.Instance.CurrentSettings.HDR;
    }
}
