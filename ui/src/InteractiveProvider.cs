/*
 * Turns began-touch events from the attached TouchController into SingleTap and DoubleTap events,
 * skipping touches over GUI elements. TapCount corrects the reported count by inferring a double
 * tap from the time between single-tap reports.
 */
using UnityEngine;

//Register tap events from this node.
[RequireComponent(typeof(TouchController))]
public class InteractiveProvider : MonoBehaviour 
{
	private TouchController touchController;
	
	public event System.Action<Vector3> DoubleTap;
	public event System.Action<Vector3> SingleTap;
	public event System.Action<Vector3> HoldTap;		
	
	float lastTapCheckTime = float.MinValue, lastTapId = float.MinValue;
	
	public float infoDelay = 1f;
	
	void Awake()
	{	
		touchController = GetComponent<TouchController>();
		touchController.BeganTouch += OnBeganTouch;
		touchController.MovedTouch += OnMovedTouch;
	}
	
	int TapCount(TouchInput.Touch touch)
	{	
		//Get bogus Android taps
		if(touch.tapCount == 1)
		{	
			// A repeat report with the same real time or the same touch deltaTime as the last
			// recorded one counts as one tap and leaves the stored values unchanged.
			if(
				Mathf.Approximately(lastTapCheckTime, Time.realtimeSinceStartup)
				|| Mathf.Approximately(lastTapId, touch.deltaTime)
			)
			{	
				return 1;
			}
			
			float delta = Time.realtimeSinceStartup - lastTapCheckTime;
			lastTapCheckTime = Time.realtimeSinceStartup;
			lastTapId = touch.deltaTime;
			
			// Two single taps 0.05 to 0.23 s apart count as a double tap. A gap of 0.15 s returns
			// 2, while 0.3 s or 0.02 s returns 1.
			if(delta <= 0.05f || delta >= 0.23f)
			{	
				return 1;
			}else
			{	
				return 2;
			}
		}
		
		return touch.tapCount;
	}
		
	void OnBeganTouch(TouchInput.Touch touch)
	{	
		if(!enabled)
			return;
		
		//Integrate touch count.
		int tapCount = TapCount(touch);
		
		//ignore GUI
		if(aux.UnityHelpers.IsMouseOverAnyElement)
			return;
		
		// TapCount has already run before the GUI check, so taps over GUI still update the stored
		// timing.
		if(tapCount == 1 && SingleTap != null)
			SingleTap(touch.position);
		
		// A double tap also needs TouchController.CheckDelta to accept the touch's movement.
		if(tapCount >= 2 && TouchController.CheckDelta(ref touch.deltaPosition) && DoubleTap != null)
		{	
			DoubleTap(touch.position);			
		}		
	}	
	
	void OnMovedTouch(TouchInput.Touch touch)
	{	
		if(!enabled)
			return;
	}
}
