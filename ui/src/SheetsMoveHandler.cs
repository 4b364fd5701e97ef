using UnityEngine;

/// <summary>
/// One-finger sheet dragging, plus double-tap zoom on the tiled image.
/// </summary>
public class SheetsMoveHandler : MonoBehaviour {
	
	#region inspector
	public TiledImageHolder tiledImageHolder;
	#endregion inspector
	
	private bool timer_running;
	private float timer_for_double_click;
	private const float delay = 0.25f; // delay beetwen click for double click action triggering	
	Vector2 position = Vector2.zero;
	void Awake () {
	}
		

#region Touch event handlers.

    /// <summary>
    /// The handler fo a Touch Down event.
    /// </summary>
    /// <param name="sender">
    ///  The object that has sent the event. Gets sent by MultiTouchController.
    /// </param> 
    /// <param name="touchArgs">
    /// The argument object with the information about the touch event. 
    /// </param>  
    protected virtual void OnBeganTouch(object sender, MultiTouchEventArgs touchArgs)
    {
        if (!this.enabled) // is this script turned OFF (via editor checkbox for example) ?
            return;

        if (touchArgs.TouchPoints.Count != 1)
            return;

        var touch = touchArgs.TouchPoints[0];

        // Only the second tap of a double tap zooms, by 0.1, at the tapped point.
        if (touch.tapCount == 2)
        {
            tiledImageHolder.ZoomByFromButton(0.1f, touch.Position);
        }
    }

    /// <summary>
    /// The handler fo a 'TouchMoved' event.
    /// </summary>
    /// <param name="sender">
    ///  The object that has sent the event. Gets sent by MultiTouchController.
    /// </param> 
    /// <param name="touchArgs">
    /// The argument object with the information about the touch event. 
    /// </param>  
	protected virtual void OnMovedTouch(object sender, MultiTouchEventArgs touchArgs)
    {
        if (!this.enabled) // is this script turned OFF (via editor checkbox for example) ?
            return;

        if (touchArgs.TouchPoints.Count != 1)
            return;

        var touch = touchArgs.TouchPoints[0];

        // Vector2.zero means there is no previous point, so the first move of a drag has zero
        // delta and the sheet does not jump.
        if (position == Vector2.zero)
        {
            position = touch.position;
        }
        tiledImageHolder.MoveBy(touch.position - position);
        position = touch.position;       
    }

	protected virtual void OnEndMove(object sender, MultiTouchEventArgs touchArgs)
	{
		
		if (!this.enabled) // is this script turned OFF (via editor checkbox for example) ?
			return;
		
		if (touchArgs.TouchPoints.Count != 1)
			return;

        
		tiledImageHolder.EndMove();
		// Resetting the previous point makes the next drag start with zero delta.
		position = Vector2.zero;
	}
	
#endregion
}
