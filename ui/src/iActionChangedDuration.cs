/*
 * An iGUI action that writes a horizontal float slider's value, formatted as a duration, into the
 * label on the same object.
 */
using UnityEngine;
using aux;
using iGUI;

[RequireComponent(typeof(iGUILabel))]
public class iActionChangedDuration : iGUIAction
{
    private iGUILabel info;

    void Awake()
    {
        info = GetComponent<iGUILabel>();
    }

    public override void act(iGUIElement caller)
    {
        var slider = caller as iGUIFloatHorizontalSlider;
        
        // this action is used for different components
        if (slider != null)
        {
            info.label.text = aux.TypeHelper.FormatDuration(slider.value);
        }
    }
}
