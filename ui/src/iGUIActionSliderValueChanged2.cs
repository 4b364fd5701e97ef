/*
 * Resizes this element as a fill bar for a float or int slider, horizontal or vertical. The width
 * or height is set to the slider's position between min and max, but never below minShortSize.
 * Awake runs this with the element itself as the source, and act runs it each time the slider
 * reports a change.
 */
using aux;
using iGUI;
using UnityEngine;
using Area = ui.common.Area;

[RequireComponent(typeof (iGUIElement))]
public class iGUIActionSliderValueChanged2: iGUIAction
{
    private iGUIElement target;
    [SerializeField]
    private float minShortSize = 30.0f;

    private void Awake()
    {
        target = GetComponent<iGUIElement>();
        UpdateUI(target);
    }

	public override void act(iGUIElement caller)
	{
        UpdateUI(caller);
	}

    /// <summary>
    /// The caller supplies the value and this element is the one resized; a caller of any other
    /// type leaves it unchanged. Fractions below 0 are clamped to 0, and a value of 2 in 0..10
    /// gives 0.2.
    /// </summary>
    private void UpdateUI(iGUIElement caller)
    {
        if(caller is iGUIFloatHorizontalSlider) {
            iGUIFloatHorizontalSlider slider = caller as iGUIFloatHorizontalSlider;
            float part = Mathf.Max(0.0f, (slider.value - slider.min) / (slider.max - slider.min));
            target.setWidth(part);
            if(target.rect.width < minShortSize)
            {
                target.setWidth(minShortSize);
            }
        }
        else
        if(caller is iGUIIntHorizontalSlider) {
            iGUIIntHorizontalSlider slider = caller as iGUIIntHorizontalSlider;
            // The cast makes the int division fractional; without it, (2 - 0) / 10 would be 0.
            float part = Mathf.Max(0.0f, (float)(slider.value - slider.min) / (slider.max - slider.min));
            target.setWidth(part);
            if(target.rect.width < minShortSize)
            {
                target.setWidth(minShortSize);
            }
        }
        else
        if(caller is iGUIFloatVerticalSlider) {
            iGUIFloatVerticalSlider slider = caller as iGUIFloatVerticalSlider;
            float part = Mathf.Max(0.0f, (slider.value - slider.min) / (slider.max - slider.min));
            target.setHeight(part);
            if(target.rect.height < minShortSize)
            {
                target.setHeight(minShortSize);
            }
        }
        else
        if(caller is iGUIIntVerticalSlider) {
            iGUIIntVerticalSlider slider = caller as iGUIIntVerticalSlider;
            float part = Mathf.Max(0.0f, (float)(slider.value - slider.min) / (slider.max - slider.min));
            target.setHeight(part);
            if(target.rect.height < minShortSize)
            {
                target.setHeight(minShortSize);
            }
        }
    }
}
