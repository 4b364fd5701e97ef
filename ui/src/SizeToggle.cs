/*
 * Toggle whose int data is a height. SetData stores it and applies it to both the on and off
 * panels, so both states share that height; GetData returns the stored value.
 */
using UnityEngine;
using iGUI;

public class SizeToggle : AdvancedToggle<int> {

    [SerializeField]
    iGUIPanel elementOn;

    [SerializeField]
    iGUIPanel elementOff;

    int data;

    public override void SetData(int h) {
        data = h;
        elementOn.setHeight(h);
        elementOff.setHeight(h);
    }

    public override int GetData() {
        return data;
    }
}
