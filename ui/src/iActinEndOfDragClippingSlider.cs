/*
 * When the attached slider's action fires, sets the clipping plane's Y to the slider value and
 * keeps its X and Z.
 */
using UnityEngine;
using iGUI;
using aux;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
public class iActinEndOfDragClippingSlider : iGUIAction {
    [SerializeField]
    private Transform clippingPlane;

    private iGUIFloatHorizontalSlider slider;

    void Start() {
        slider = GetComponent<iGUIFloatHorizontalSlider>();
    }

    public override void act(iGUIElement caller) {
        clippingPlane.position = new Vector3(clippingPlane.position.x, slider.value, clippingPlane.position.z);
    }
}
