/*
 * Toggle for downscaled rendering. State 0 means Native or None resolution and 1 means any other
 * resolution, and the state tracks OnRenderResolutionWasChanged.
 */
using iGUI;
using UnityEngine;
using settings;

[RequireComponent(typeof(iGUIToggleButtonController))]
public class iGUIActionDownscaleRenderingResolutionButtonClick: iGUIAction
{
    private iGUIToggleButtonController owner;

    private void Start()
    {
        owner = GetComponent<iGUIToggleButtonController>();
        SettingsService.Instance.CurrentSettings.OnRenderResolutionWasChanged += (Refresh);

        Refresh(SettingsService.Instance.CurrentSettings.RenderResolution);
    }

    private void Refresh(RenderResolutionEnum renderResolution)
    {
        owner.CurrentState = (renderResolution == RenderResolutionEnum.Native || renderResolution == RenderResolutionEnum.None)
            ? 0
            : 1;
    }

    public override void act(iGUIElement caller)
    {
        if(SettingsService.Instance == null)
        {
            return;
        }

        if (SettingsService.Instance.CurrentSettings.RenderResolution == RenderResolutionEnum.Native || SettingsService.Instance.CurrentSettings.RenderResolution == RenderResolutionEnum.None)
        {
            // Turning on uses the resolution FindOffRenderResolution returns for the overall
            // quality. If that is Native, DownScale2x is used instead, so the click always leaves
            // native resolution.
            RenderResolutionEnum res = Paramerters.FindOffRenderResolution(SettingsService.Instance.CurrentSettings.OverallQuality);
            if(res == RenderResolutionEnum.Native)
            {
                res = RenderResolutionEnum.DownScale2x;
            }
            SettingsService.Instance.CurrentSettings.RenderResolution = res;
        }
        else
        {
            // Any non-native resolution, whatever its factor, switches back to Native.
            SettingsService.Instance.CurrentSettings.RenderResolution = RenderResolutionEnum.Native;
        }
    }
}
