/*
 * Tone mapping toggle: act inverts the ToneMapping setting. Update copies the setting into the
 * button state every frame, so changes made elsewhere show without an event.
 */
using aux;
using iGUI;
using ui.common;
using UnityEngine;
using Area = ui.common.Area;

[RequireComponent(typeof(iGUIToggleButtonController))]
public class iGUIActionToneMappingButtonClick2: iGUIAction
{
    private iGUIToggleButtonController owner;

    private void Awake()
    {
        owner = GetComponent<iGUIToggleButtonController>();
        if (owner == null)
        {
            DebugConsole.LogError("Invalid owner: {0}", caller);
        }
    }

    private void Update()
    {
        owner.CurrentState = SettingsService.Instance.CurrentSettings.ToneMapping ? 1 : 0;
    }

    public override void act(iGUIElement caller)
    {
        SettingsService.Instance.CurrentSettings.ToneMapping = !SettingsService.Instance.CurrentSettings.ToneMapping;
    }
}
