/*
 * Tracks a two-finger pinch. While exactly two touches are active, each move stores the midpoint,
 * its movement and the finger spacing, and sets Delta to the ratio of the current spacing to the
 * previous one, keeping the old ratio in PreviousDelta. A changing ratio moves the gesture to
 * Began from Possible or Ended, and to Changed otherwise. Touching down with two fingers records
 * Center and Distance and enters Began, and lifting enters Ended.
 */
using UnityEngine;
using System.Collections;

public class ZoomGesture : Gesture {
	
	public float PreviousDelta { get; private set; }
	public float Delta { get; private set; }
	public Vector2 CenterDelta { get; private set; }
	public Vector2 Center { get; private set; } 
	
	public float Distance { get; private set; }
	
	bool GotEnoughTouchPoints()
	{
		return activeTouches.Count == 2;	
	}
	
	Vector2 getPointScreenPosition(int index)
	{
		// Indices are clamped to 0 or 1, so only the first two active touches are read.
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
	
	public override bool IsRecognized(System.Collections.Generic.IList<TouchInput.Touch> touches)
	{
		return touches.Count == 2;
	}
	
	protected override void touchesMoved(System.Collections.Generic.IList<TouchInput.Touch> touches)
	{
		if(!GotEnoughTouchPoints())
		{
			return;
		}
		
		Vector2 firstTouchPosition = getPointScreenPosition(0);
		Vector2 secondTouchPosition = getPointScreenPosition(1);
		float screenDistance = Vector2.Distance(firstTouchPosition, secondTouchPosition); 
		Vector2 firstTouchPositionPrevious = getPointPreviousScreenPosition(0);
		Vector2 secondTouchPositionPrevious = getPointPreviousScreenPosition(1);
		float screenDistancePrevious = Vector2.Distance(firstTouchPositionPrevious, secondTouchPositionPrevious);
		
		Vector2 previousCenter = (firstTouchPositionPrevious+secondTouchPositionPrevious)*0.5f;
		Vector2 currentCenter = (firstTouchPosition+secondTouchPosition)*0.5f;
		
		float multipler = 1.0f;
		CenterDelta = (currentCenter - previousCenter);
		// Example: a spacing that goes from 100 to 110 pixels gives 1.1; one that goes from 100 to
		// 90 gives 0.9.
		multipler = screenDistance/screenDistancePrevious;
		Center = currentCenter;
		Distance = Vector2.Distance(firstTouchPosition, secondTouchPosition);
		
		// A ratio within 0.00001 of 1 means no spacing change, so neither Delta nor the state is
		// updated.
		if(Mathf.Abs(multipler - 1.0f)>0.00001f)
		{			
			switch(State)
			{
				case GestureState.Possible:
				case GestureState.Began:
				case GestureState.Changed:
				case GestureState.Ended:
					PreviousDelta = Delta;
					Delta = multipler;
					// Delta is set before setState, so anything that reads Delta after the state
					// changes sees this step's ratio.
					if(State == GestureState.Possible || State == GestureState.Ended)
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
		setState(GestureState.Ended);	
	}
	
	protected override void touchesBegan (System.Collections.Generic.IList<TouchInput.Touch> touches)
	{
		if(!IsRecognized(activeTouches))
		{
			return;
		}
		Vector2 firstTouchPosition = getPointScreenPosition(0);
		Vector2 secondTouchPosition = getPointScreenPosition(1);
		
		
		Vector2 currentCenter = (firstTouchPosition+secondTouchPosition)*0.5f;
		
		Center = currentCenter;
		
		Distance = Vector2.Distance(firstTouchPosition, secondTouchPosition);
		setState(GestureState.Began);
	}
}
