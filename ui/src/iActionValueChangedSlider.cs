/*
 * Writes the value of the float slider that triggers this action into the attached label, either
 * as a percentage of the slider's range or as the raw value, rounded to a whole number.
 */
using System;
using UnityEngine;
using iGUI;

[RequireComponent(typeof(iGUILabel))]
public class iActionValueChangedSlider : iGUIAction {

	private iGUILabel info;

    public bool showAsAPecentage = true;

	private void Awake() {
		info = GetComponent<iGUILabel>();
	}	

	public override void act( iGUIElement caller ) {
        var slider = caller as iGUIFloatHorizontalSlider;
        if( slider != null ) {
            // Example: a 0 to 2 range at 0.5 gives 25; the next line clamps the percentage to 0 to
            // 100.
            var value = showAsAPecentage ? Convert.ToInt32( ( slider.value - slider.min ) / ( slider.max - slider.min ) * 100 ) : slider.value;
            value = showAsAPecentage ? Math.Max( 0, Math.Min( value, 100 ) ) : value;
            info.label.text = string.Format( "{0:##0}", value );
        }
	}
}
