/*
 * Recognizes a two-finger pan. While exactly two touches are active, each move measures how far
 * the midpoint of the two fingers travelled since the previous frame and stores it in CenterDelta.
 * Movement takes the gesture from Possible to Began and then to Changed, and lifting the fingers
 * returns it to Possible. Handlers subscribed to StateChanged read CenterDelta when they see
 * Changed.
 */
using UnityEngine;
using System.Collections;

public class PanGesture : Gesture {
	
	[SerializeField]
	private float distanceBeetwinFingers = 1.5f;
	
	public Vector2 CenterDelta { get; private set; }
	
	private bool GotEnoughTouchPoints()
	{
		return activeTouches.Count == 2;	
	}
	
	public override bool IsRecognized(System.Collections.Generic.IList<TouchInput.Touch> touches)
	{
		if(touches.Count!= 2)
		{
			return false;			
		}

        float distanceBetweenTouches = (touches[0].position - touches[1].position).magnitude;
        // Screen.dpi is dots per inch, so this turns a pixel distance into inches; at 300 dpi,
        // touches 600 pixels apart are 2 inches apart and fail the default 1.5 limit.
        distanceBetweenTouches = distanceBetweenTouches / Screen.dpi;
		if(distanceBetweenTouches> distanceBeetwinFingers)
		{
			return false;
		}
		
		return true;
	}
	
	Vector2 getPointScreenPosition(int index)
	{
		// Any index is clamped to 0 or 1, so only the first two active touches are ever read.
		if(index < 0)
		{
			index = 0;
		}
		else if(index > 1)
		{
			index = 1;
		}
		
		return activeTouches[index].Position;
	}
	
	Vector2 getPointPreviousScreenPosition(int index)
	{
		if(index < 0)
		{
			index = 0;
		}
		else if(index > 1)
		{
			index = 1;
		}
		return activeTouches[index].PreviousPosition;
	}
	
	protected override void touchesMoved(System.Collections.Generic.IList<TouchInput.Touch> touches)
	{
		if(!GotEnoughTouchPoints())
		{
			return;
		}
		
		Vector2 firstTouchPosition = getPointScreenPosition(0);
		Vector2 secondTouchPosition = getPointScreenPosition(1);
		Vector2 firstTouchPositionPrevious = getPointPreviousScreenPosition(0);
		Vector2 secondTouchPositionPrevious = getPointPreviousScreenPosition(1);
				
		// Example: fingers at (100,100) and (200,100) that both move 10 to the right give
		// midpoints (150,100) and then (160,100), so CenterDelta is (10,0).
		Vector2 previousCenter = (firstTouchPositionPrevious+secondTouchPositionPrevious)*0.5f;
		Vector2 currentCenter = (firstTouchPosition+secondTouchPosition)*0.5f;

		CenterDelta = (currentCenter - previousCenter);
		
		// Jitter of 0.01 pixels or less is ignored, and states other than Possible, Began and
		// Changed are left alone.
		if(Mathf.Abs(CenterDelta.magnitude)>0.01)
		{			
			switch(State)
			{
				case GestureState.Possible:
				case GestureState.Began:
				case GestureState.Changed:
					if(State == GestureState.Possible)
					{
						setState(GestureState.Began);	
					}
					else
					{
						setState(GestureState.Changed);
					}
					break;
			}
		}
	}
	
	protected override void touchesEnded (System.Collections.Generic.IList<TouchInput.Touch> touches)
	{
		setState(GestureState.Possible);
	}
	
	protected override void touchesBegan (System.Collections.Generic.IList<TouchInput.Touch> touches)
	{
		setState(GestureState.Began);
	}	
	
	protected override void touchesCancelled (System.Collections.Generic.IList<TouchInput.Touch> touches)
	{
	}
	
	protected override void reset ()
	{
	}

	protected override void onPossible ()
	{
	}


	protected override void onBegan ()
	{
		// Promotes the gesture to Began only when the active touches pass the finger-spacing check
		// and the state is still Possible.
		if(!IsRecognized(activeTouches))
		{
			return;
		}
		if(State == GestureState.Possible)
		{
			setState(GestureState.Began);
		}
	}


	protected override void onChanged ()
	{
	}


	protected override void onRecognized ()
	{
	}


	protected override void onFailed ()
	{
	}


	protected override void onCancelled ()
	{
	}
}
