/*
 * Base gesture handling for creating one markup shape. A click builds the shape through
 * Constuctor, places it with SetDefaultPosition, adds it to the manager and finishes at once. A
 * drag builds the shape at the drag start and lets UpdatePosition reshape it between that anchor
 * and the pointer until the drag ends. While shape is set, further clicks and drag starts return
 * false and create nothing.
 */
using System;
using UnityEngine;

public abstract class SimpleMarkupCreationMode<S>: MarkupCreationMode<S>, IGestureHandler where S : MarkupShape {
    protected abstract S Constuctor();
    protected abstract void UpdatePosition(S shape, Vector2 pos, Vector2 pos2);
    protected abstract void SetDefaultPosition(S shape, Vector2 pos);
        
    /// <summary>
    /// The drag anchor in manager coordinates; only DragStart sets it.
    /// </summary>
    private Vector2 start = Vector2.zero;
    
    public SimpleMarkupCreationMode(MarkupManager manager, Action onFinished) : base(manager, onFinished) {
    }
    
    public override bool Click(Vector2 mouse) {
        if(shape == null) {            
            shape = Constuctor();
            Vector2 pos = manager.TransformMouse(mouse);                                     
            SetDefaultPosition(shape, pos);                        
            manager.AddMarkup(shape, -1);                 
            shape.UpdateRenderShape = false;
            if(callSelfFinish != null) {
                callSelfFinish();
            }                                                            
            return true;
        }                        
        return false;        
    }
    
    public override bool DoubleClick(Vector2 mouse) {
        return Click(mouse);
    }
    
    public override bool Press(Vector2 mouse) {
        return true;
    }
    
    public override bool Hover(Vector2 mouse) {
        CursorManager.SetCursor(CursorManager.CURSOR.eCREATING);
        return true;
    }
    
    public override bool DragStart(Vector2 mouseFrom, Vector2 delta) {
        if(shape == null) {
            start = manager.TransformMouse(mouseFrom);
            shape = Constuctor();
            shape.ShowSelection = true;
            manager.AddMarkup(shape, -1);
            shape.UpdateRenderShape = false;
            // Calling Drag immediately gives the new shape its first extent from the initial
            // delta.
            Drag(mouseFrom, delta);
            return true;
        }
        return false;
    }
    
    public override void Drag (Vector2 mouseFrom, Vector2 delta) {
        if(shape != null) {
            // The current point is mouseFrom plus delta, transformed the same way as the anchor.
            UpdatePosition(shape, start, manager.TransformMouse(mouseFrom+delta));            
        }
    }
    
    public override void FinishDrag () {
        if(callSelfFinish != null) {
            callSelfFinish();
        }
    }    
}
