/*
 * Creates arrow markups. It builds an MPArrow from the manager's aux data and loads its stored
 * props. A drag places the arrow between two points, and a single click gives it a fixed
 * horizontal length.
 */
using UnityEngine;
using System;

public class ArrowMarkupCreationMode: SimpleMarkupCreationMode<MPArrow> {
    
    public ArrowMarkupCreationMode(MarkupManager manager, Action onFinished): base(manager, onFinished) {
        
    }
    
    protected override MPArrow Constuctor() {                
        MPArrow arrow = new MPArrow(manager.GetAuxData());        
        arrow.LoadProps();                        
        return arrow;
    }
    
    protected override void UpdatePosition(MPArrow shape, Vector2 from, Vector2 to) {
        // Holding Left Shift keeps only the larger component of the drag, so a drag from (0,0) to
        // (0.3,0.1) ends at (0.3,0). When the two components are equal, the vertical one is kept.
        if(Input.GetKey(KeyCode.LeftShift)) {                           
            Vector2 diff = to - from;              
            if(Mathf.Abs(diff.x) > Mathf.Abs(diff.y)) {
                shape.SetPosition(from, from + new Vector2(diff.x, 0));                        
            } else {
                shape.SetPosition(from, from + new Vector2(0, diff.y));                        
            }        
        } else {
            shape.SetPosition(from, to);                        
        }
    }
    
    protected override void SetDefaultPosition(MPArrow shape, Vector2 pos) {
        float def_arrow_length = 100;                                        
        // The length of 100 is divided by imgWidth, so on an image 1000 wide the arrow spans 0.1.
        shape.SetPosition(pos, pos + new Vector2(def_arrow_length / manager.imgWidth, 0));                                                
    }
}
