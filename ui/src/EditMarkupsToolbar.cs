/*
 * Sizes the toolbar panel to fit its enabled buttons, recomputing the height at Start and whenever
 * the crop or set-position button is enabled or disabled.
 */
using UnityEngine;
using ui.common;

public class EditMarkupsToolbar : MonoBehaviour
{
    [SerializeField]
    iGUI.iGUIPanel panel;
    public ToggleButton2 deafultMode;
    public ToggleButton2 crop;
    public ToggleButton2 pen;
    public ToggleButton2 callout;
    public ToggleButton2 text;
    public ToggleButton2 arrow;
    public ToggleButton2 ellipse;
    public ToggleButton2 polyline;
    public ToggleButton2 rectangle;
    public ToggleButton2 setPositionMode;

    void Start()
    {
        RefreshToolbarHeight();
    }

    public void ToggleSetPositionModeEnabled(bool enable)
    {
        setPositionMode.SetEnabled(enable);
        RefreshToolbarHeight();
    }

    public void ToggleCropModeEnabled(bool enable)
    {
        crop.SetEnabled(enable);
        RefreshToolbarHeight();
    }

    public void RefreshToolbarHeight()
    {
        // Starts from 10, the number of button fields, and subtracts one for each of the two
        // optional buttons that is disabled.
        int buttonsCount = 10;
        if( ! setPositionMode.IsEnabled() )
            buttonsCount--;

        if(!crop.IsEnabled() )
            buttonsCount--;

        float buffer_top =9, buffer_bottom = 9;
        float tools_height = 48;
        float space_between_tools = 9;
        // With all 10 buttons the height is 9+9+480+81 = 579; with both optional buttons off it is
        // 9+9+384+63 = 465.
        float height = buffer_top + buffer_bottom + buttonsCount * tools_height + space_between_tools * (buttonsCount - 1f);
        panel.setHeight(height);
    }
}
