/*
 * On each pinch Changed step, zooms the assigned gesture system by Delta - 1 around the pinch
 * centre in UI coordinates, for example 0.1 for a 10% spread. Nothing happens while no gesture
 * system is assigned.
 */
using UnityEngine;
using aux;

[RequireComponent(typeof(ZoomGesture))]
public class ZoomSheetsHandler : MonoBehaviour
{
    public GestureSystem gestureSystem;
    private ZoomGesture gesture;
	
	private Vector2 zoomCenter;
	
	void Start ()
	{
		gesture = GetComponent<ZoomGesture>();
		gesture.StateChanged += OnStateChanged;
	}

	void OnStateChanged (object sender, GestureStateChangeEventArgs e)
	{		
        if (gestureSystem == null) return;
		switch(e.State)
		{
		case Gesture.GestureState.Changed:
			zoomCenter = gesture.Center;
			zoomCenter = UnityHelpers.AdoptScreenToUI(zoomCenter);
            gestureSystem.ZoomTablet(gesture.Delta-1, zoomCenter);
			break; 
		}
	}
}
