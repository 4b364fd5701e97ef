/*
 * Creates callout markups whose arrowhead sits at the first point and whose box is centred on the
 * second. The box has a fixed size of 150 by 40, divided by the image width.
 */
using System;
using UnityEngine;

public class CalloutMarkupCreationMode : SimpleMarkupCreationMode<MPCallout> {
    public CalloutMarkupCreationMode(MarkupManager manager, Action onFinished): base(manager, onFinished) {
        
    } 
    
    protected override MPCallout Constuctor() {
        MPCallout rect = new MPCallout(manager.GetAuxData());        
        rect.LoadProps();                        
        return rect;
    }
    
    protected override void UpdatePosition(MPCallout shape, Vector2 start, Vector2 end) {
        Vector2 size = new Vector2(150, 40) / manager.imgWidth;    
        shape.SetPositionByArrowheadAndRectCenter(start, end, size);
    }
    
    protected override void SetDefaultPosition(MPCallout shape, Vector2 pos) {
        Vector2 size = new Vector2(150, 40) / manager.imgWidth;
        // For a click, the box centre is placed 50/imgWidth along y from the arrowhead.
        Vector2 shift = new Vector2(0, 50) / manager.imgWidth;
        shape.SetPositionByArrowheadAndRectCenter(pos, pos + shift, size);
    }
}
