using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Base of the touch gestures that a MultiTouchController on the same object feeds, in order of
/// executionID. Keeps the touches the gesture works on, and its state, raising StateChanged on
/// each change.
/// </summary>
public abstract class Gesture : MonoBehaviour
{
	public enum GestureState
	{
		Possible,
		Began,
		Changed,
		Ended,
		Cancelled,
		Failed
	}

	public int executionID;

	public event EventHandler<GestureStateChangeEventArgs> StateChanged;

	protected readonly List<TouchInput.Touch> activeTouches = new List<TouchInput.Touch>();

	/// <summary>The touches taking part in the gesture, in the order they began.</summary>
	public IList<TouchInput.Touch> ActiveTouches
	{
		get { return activeTouches; }
	}

	public GestureState State { get; private set; }

	public abstract bool IsRecognized(IList<TouchInput.Touch> touches);

	public void TouchesBegan(IList<TouchInput.Touch> touches)
	{
		foreach (var touch in touches)
			if (!activeTouches.Exists(t => t.fingerId == touch.fingerId))
				activeTouches.Add(touch);
		touchesBegan(touches);
	}

	public void TouchesMoved(IList<TouchInput.Touch> touches)
	{
		// The controller hands over all touches that are down.
		activeTouches.Clear();
		activeTouches.AddRange(touches);
		touchesMoved(touches);
	}

	public void TouchesEnded(IList<TouchInput.Touch> touches)
	{
		foreach (var touch in touches)
			activeTouches.RemoveAll(t => t.fingerId == touch.fingerId);
		touchesEnded(touches);
	}

	protected void SetState(GestureState state)
	{
		setState(state);
	}

	protected void setState(GestureState state)
	{
		if (State == state)
			return;
		var previous = State;
		State = state;
		switch (state)
		{
			case GestureState.Possible: reset(); onPossible(); break;
			case GestureState.Began: onBegan(); break;
			case GestureState.Changed: onChanged(); break;
			case GestureState.Ended: onRecognized(); break;
			case GestureState.Cancelled: onCancelled(); break;
			case GestureState.Failed: onFailed(); break;
		}
		if (StateChanged != null)
			StateChanged(this, new GestureStateChangeEventArgs(state, previous));
	}

	protected virtual void touchesBegan(IList<TouchInput.Touch> touches) { }
	protected virtual void touchesMoved(IList<TouchInput.Touch> touches) { }
	protected virtual void touchesEnded(IList<TouchInput.Touch> touches) { }
	protected virtual void touchesCancelled(IList<TouchInput.Touch> touches) { }
	protected virtual void reset() { }
	protected virtual void onPossible() { }
	protected virtual void onBegan() { }
	protected virtual void onChanged() { }
	protected virtual void onRecognized() { }
	protected virtual void onFailed() { }
	protected virtual void onCancelled() { }
}
