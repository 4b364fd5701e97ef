/*
 * Pans the shared AdvancedCamera opposite to the two-finger movement reported by PanGesture, along
 * the camera's own up and right axes.
 */
using UnityEngine;
using aux;

public class PanGestureHandler : MonoBehaviour
{
	public float sensivity = 10;
		
	void Start ()
	{
		GetComponent<PanGesture>().StateChanged += OnStateChanged;
	}
	
	void Update ()
	{
	}	
		
	void OnStateChanged (object sender, GestureStateChangeEventArgs e) {
		
		PanGesture gesture = sender as PanGesture;
		switch(e.State)
		{
		case Gesture.GestureState.Began:
			break;
		case Gesture.GestureState.Changed:
			Vector2 delta = -gesture.CenterDelta;
			Vector3 moveVectorOnScreen = Singleton<AdvancedCamera>.Instance.transform.up*delta.y +
                                        Singleton<AdvancedCamera>.Instance.transform.right*delta.x;
            
			// The default sensivity of 10 scales the step by 0.1, so a 10-pixel drag moves the
			// camera 1 unit.
			moveVectorOnScreen *= sensivity/100.0f;
			Singleton<AdvancedCamera>.Instance.Move(moveVectorOnScreen);
			break;			
		}
	}		
}
