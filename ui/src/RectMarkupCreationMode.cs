/*
 * Shared placement for rectangle-based markups. A drag spans a box between two corners, and a
 * click centres a 250 by 150 box, divided by the image width, on the point.
 */
using System;
using UnityEngine;

public abstract class RectMarkupCreationMode: SimpleMarkupCreationMode<MPRect> {
    public RectMarkupCreationMode(MarkupManager manager, Action onFinished): base(manager, onFinished) {
        
    }
    
	protected override void UpdatePosition(MPRect shape, Vector2 from, Vector2 to) {		
		// Left Shift makes the box a square using the larger side and the drag's signs. For
		// example, from (0,0) to (0.4,-0.1) gives (0.4,-0.4); note that Mathf.Sign of 0 is 1.
		if(Input.GetKey(KeyCode.LeftShift)) {                           
            Vector2 diff = to - from;              
            if(Mathf.Abs(diff.x) > Mathf.Abs(diff.y)) {
				to = from + new Vector2(diff.x, Mathf.Sign(diff.y) * Mathf.Abs(diff.x));
			} else {
				to = from + new Vector2(Mathf.Sign(diff.x) * Mathf.Abs(diff.y), diff.y);
			}        
		}
		// The centre is the midpoint of the two corners, and the size argument is from minus to,
		// so its components can be negative.
		shape.SetPosition((from + to) / 2, from - to, 0f);
	}
	
	protected override void SetDefaultPosition(MPRect shape, Vector2 pos) {                
		Vector2 size = new Vector2(250, 150) / manager.imgWidth;
		shape.SetPosition(pos, size, 0);        
	}		
}
