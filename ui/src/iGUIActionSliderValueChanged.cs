/*
 * Resizes the element it sits on to show how far a slider is along its range. Horizontal sliders
 * set the element's width and vertical ones its height, to the value's fraction of the range. In
 * Awake the element passes itself, which only has an effect if it is a slider; after that, act
 * passes the triggering slider.
 */
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUI.iGUIElement))]
public class iGUIActionSliderValueChanged : iGUIAction {
    private iGUIElement target;


	private void Awake() {
        target = GetComponent<iGUIElement>();
        UpdateUI( target );
	}

    public override void act( iGUIElement caller ) {
        UpdateUI( caller );
    }

    private void UpdateUI( iGUIElement caller ) {
        if( caller is iGUIFloatHorizontalSlider ) {
            var slider = caller as iGUIFloatHorizontalSlider;
            // Example: min 0, max 10 and value 4 give 0.4; a fraction below 0 is raised to 0, but
            // there is no cap above 1.
            float percent = Mathf.Max( 0, ( slider.value - slider.min ) / ( slider.max - slider.min ) );
            target.setWidth( percent );
            // The rect is checked after resizing, and the 30 floor applies only to horizontal
            // sliders.
            if( target.rect.width < 30 ) {
                target.setWidth( 30 );
            }
        } else if( caller is iGUIIntHorizontalSlider ) {
            var slider = caller as iGUIIntHorizontalSlider;
            // The cast to float stops integer division from rounding every fraction down to 0.
            float percent = Mathf.Max( 0, ( float ) ( slider.value - slider.min ) / ( slider.max - slider.min ) );
            target.setWidth( percent );
            if( target.rect.width < 30 ) {
                target.setWidth( 30 );
            }
        } else if( caller is iGUIFloatVerticalSlider ) {
            var slider = caller as iGUIFloatVerticalSlider;
            float percent = Mathf.Max( 0, ( slider.value - slider.min ) / ( slider.max - slider.min ) );
            target.setHeight( percent );
        } else if( caller is iGUIIntVerticalSlider ) {
            var slider = caller as iGUIIntVerticalSlider;
            float percent = Mathf.Max( 0, ( float ) ( slider.value - slider.min ) / ( slider.max - slider.min ) );
            target.setHeight( percent );
        }
    }
}
