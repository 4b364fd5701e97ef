/*
 * Event payload carrying a gesture's new state together with the state it changed from.
 */
using UnityEngine;

public class GestureStateChangeEventArgs : System.EventArgs 
{
	public Gesture.GestureState PreviousState;
	public Gesture.GestureState State;

	public GestureStateChangeEventArgs (Gesture.GestureState state, Gesture.GestureState previousState)
	{
		State = state;
		PreviousState = previousState;
	}
}
