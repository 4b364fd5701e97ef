/*
 * Forwards each Changed step of the pan gesture's midpoint movement, not negated, to the assigned
 * tiled image holder.
 */
using UnityEngine;

public class PanSheetsHandler : MonoBehaviour
{
    public TiledImageHolder tiledImageHolder;
	void Start ()
	{
		GetComponent<PanGesture>().StateChanged += OnStateChanged;
	}		
		
	void OnStateChanged (object sender, GestureStateChangeEventArgs e) {
		
		PanGesture gesture = sender as PanGesture;
		switch(e.State)
		{		
		case Gesture.GestureState.Changed:
			Vector2 delta = gesture.CenterDelta;
            tiledImageHolder.MoveBy(delta);
			break;			
		}
	}		
}
