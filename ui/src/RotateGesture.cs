/*
 * Recognizes a three-finger drag. When three touches go down it enters Began, and while exactly
 * three are active each move updates Center and CenterDelta from the midpoint of the first two
 * touches and reports Changed. Lifting a finger reports Ended, and the third touch only counts
 * toward the touch total. Three helper tests check finger movement, direction and spacing against
 * centimetre limits converted with MultiTouchController.DotsPerCentimeter, and log to DebugConsole
 * when asked.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Text;

public class RotateGesture : Gesture {
	
	/// <summary>
	/// Largest angle, in degrees, allowed between the two fingers' movement directions in
	/// CollinearTest.
	/// </summary>
	public float minAngleBetweenDirectionsInDegrees = 110.0f;
	/// <summary>
	/// Largest finger spacing, in centimetres, allowed by DistanceTest.
	/// </summary>
	public float maxDistance = 5.0f;
	public float movementThreshold = 0.01f; // in cm
	
	public Vector2 CenterDelta { get; private set; }
	
	public Vector2 Center { get; private set; }
	
	public bool Debug = true;
	
	public override bool IsRecognized(System.Collections.Generic.IList<TouchInput.Touch> touches)
	{
		if(touches.Count == 3)
		{
			return true;
		}

		return false;
	}
	
	/// <summary>
	/// Fails when either finger moved less than movementThreshold since the previous frame. Squared
	/// lengths are compared to avoid a square root. If DotsPerCentimeter were 40, the limit would
	/// be 0.4 dots and a 0.3-dot step would fail.
	/// </summary>
	bool MovingTest(TouchInput.Touch touch1, TouchInput.Touch touch2, bool debug)
	{

		Vector2 firstTouchPosition = touch1.Position;
		Vector2 secondTouchPosition = touch2.Position;
		Vector2 firstTouchPositionPrevious = touch1.PreviousPosition;
		Vector2 secondTouchPositionPrevious = touch2.PreviousPosition;
		
		Vector2 firstTouchDirection = (firstTouchPosition-firstTouchPositionPrevious);
		Vector2 secondTouchDirection = (secondTouchPosition-secondTouchPositionPrevious);
		float dpiMovementThreshold = movementThreshold*MultiTouchController.DotsPerCentimeter;
		var sb = new StringBuilder("Rotation Gesture, Moving test started");

        if (firstTouchDirection.sqrMagnitude < dpiMovementThreshold*dpiMovementThreshold)
        {
            sb.AppendLine(string.Format("First touch not moving, dpiMovementThreshold {0}, touch magnitude {1}", dpiMovementThreshold, firstTouchDirection.magnitude));
            sb.AppendLine("Test failed");
			if(debug)
			{
            	DebugConsole.Log(sb.ToString());
			}
			
			return false;
		}

        if (secondTouchDirection.sqrMagnitude < dpiMovementThreshold * dpiMovementThreshold)
        {
            sb.AppendLine(string.Format("Second touch not moving, dpiMovementThreshold {0}, touch magnitude {1}", dpiMovementThreshold, secondTouchDirection.magnitude));
            sb.AppendLine("Test failed");
			if(debug)
			{			
            	DebugConsole.Log(sb.ToString());			
			}
			
			return false;
		}
		
		sb.AppendLine("Test passed");
		if(debug)
		{		
        	DebugConsole.Log(sb.ToString());
		}
		return true;		
	}
	
	/// <summary>
	/// Passes when the angle between the two fingers' frame-to-frame movement vectors is at most
	/// minAngleBetweenDirectionsInDegrees. With the default of 110, fingers moving at 90 degrees to
	/// each other pass, and fingers moving in opposite directions (180 degrees) fail.
	/// </summary>
	bool CollinearTest(TouchInput.Touch touch1, TouchInput.Touch touch2, bool debug)
	{
		Vector2 firstTouchPosition = touch1.Position;
		Vector2 secondTouchPosition = touch2.Position;
		Vector2 firstTouchPositionPrevious = touch1.PreviousPosition;
		Vector2 secondTouchPositionPrevious = touch2.PreviousPosition;
		
		Vector2 firstTouchDirection = (firstTouchPosition-firstTouchPositionPrevious);
		Vector2 secondTouchDirection = (secondTouchPosition-secondTouchPositionPrevious);

		float cosine = Vector3.Dot (firstTouchDirection, secondTouchDirection)/firstTouchDirection.magnitude/secondTouchDirection.magnitude;
		var sb = new StringBuilder("Rotation Gesture, Align test started");
        sb.AppendLine(string.Format("Angle between touch directions {0}", Mathf.Acos(cosine)*Mathf.Rad2Deg));

		// A finger that has not moved gives a zero-length vector, so the division yields NaN and
		// Acos stays NaN; the test then fails here without logging.
		if(float.IsNaN(Mathf.Acos(cosine)*Mathf.Rad2Deg))
		{
			return false;	
		}
		
		// Acos returns radians, so the degree limit is converted before the comparison; the logged
		// angle is in degrees.
		if(Mathf.Acos(cosine) > minAngleBetweenDirectionsInDegrees*Mathf.Deg2Rad)
		{
			sb.AppendLine("Test failed");
			if(debug)
			{			
				DebugConsole.Log(sb.ToString());
			}			
			return false;
		}
		
		sb.AppendLine("Test passed");
		if(debug)
		{		
			DebugConsole.Log(sb.ToString());
		}
		return true;
	
	}
	
	/// <summary>
	/// Fails when the two fingers are farther apart than maxDistance; at 40 dots per centimetre,
	/// the default 5 cm would allow 200 dots.
	/// </summary>
	bool DistanceTest(TouchInput.Touch touch1, TouchInput.Touch touch2, bool debug)
	{
		Vector2 firstTouchPosition = touch1.Position;
		Vector2 secondTouchPosition = touch2.Position;
		
		float distance = Vector2.Distance(firstTouchPosition, secondTouchPosition);
		var sb = new StringBuilder();
		sb.AppendLine("Rotation Gesture, Distance test started");

		float dpiMaxDistance = maxDistance*MultiTouchController.DotsPerCentimeter;		
		sb.AppendLine(string.Format("Distance in dots {0} Max distance in dots {1}", distance, dpiMaxDistance));
		
		if(distance > dpiMaxDistance)
		{
			sb.AppendLine("Test failed");
			if(debug)
			{			
				DebugConsole.Log(sb.ToString());
			}			
			return false;
		}
		sb.AppendLine("Test passed");
		if(debug)
		{		
			DebugConsole.Log(sb.ToString());
		}		
		return true;		
		
	}
	
	protected override void touchesBegan (System.Collections.Generic.IList<TouchInput.Touch> touches)
	{
		if(touches.Count == 3)
		{
			Vector2 firstTouchPosition = touches[0].Position;
			Vector2 secondTouchPosition = touches[1].Position;
			// The starting Center is the midpoint of the first two touches only.
			Center = (firstTouchPosition+secondTouchPosition)*0.5f;
			SetState(GestureState.Began);
		}
	}
	
	protected override void touchesEnded (System.Collections.Generic.IList<TouchInput.Touch> touches)
	{
		SetState(GestureState.Ended);	
	}
	
	protected override void touchesMoved (System.Collections.Generic.IList<TouchInput.Touch> touches)
	{
		if(!GotEnoughTouchPoints())
		{
			return;
		}
		
		Vector2 firstTouchPosition = getPointScreenPosition(0);
		Vector2 secondTouchPosition = getPointScreenPosition(1);
		Vector2 firstTouchPositionPrevious = getPointPreviousScreenPosition(0);
		Vector2 secondTouchPositionPrevious = getPointPreviousScreenPosition(1);
				
		Vector2 previousCenter = (firstTouchPositionPrevious+secondTouchPositionPrevious)*0.5f;
		Vector2 currentCenter = (firstTouchPosition+secondTouchPosition)*0.5f;
		
		float multipler = 1.0f;
		CenterDelta = (currentCenter - previousCenter);
		multipler = CenterDelta.magnitude;
		Center = currentCenter;

		// Midpoint moves of 0.001 pixels or less are ignored. Any larger move reports Changed from
		// Possible, Began, Changed or Ended, so this path never produces Began.
		if(Mathf.Abs(multipler)>0.001)
		{			
			switch(State)
			{
				case GestureState.Possible:
				case GestureState.Began:
				case GestureState.Changed:
				case GestureState.Ended:
					setState(GestureState.Changed);
					break;
			}
		}
	}
	
	bool GotEnoughTouchPoints()
	{
		return activeTouches.Count == 3;	
	}
	
	/// <summary>
	/// Indices are clamped to 0 or 1, so the third active touch is never read here.
	/// </summary>
	Vector2 getPointScreenPosition(int index)
	{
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
	
}
