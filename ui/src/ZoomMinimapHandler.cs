/*
 * On each pinch Changed step, zooms the minimap around the pinch centre, converted to camera
 * coordinates, by (1 - Delta) times Sensitivity; for example, a Delta of 1.1 with a Sensitivity of
 * 5 gives -0.5.
 */
using UnityEngine;
using aux;

[RequireComponent(typeof(ZoomGesture))]
public class ZoomMinimapHandler : MonoBehaviour
{
	public float Sensitivity = 5.0f;
	
	private ZoomGesture gesture;
	
	private Vector3 zoomDirection;
	
	void Start ()
	{
		gesture = GetComponent<ZoomGesture>();
		gesture.StateChanged += OnStateChanged;
	}
		
	void OnStateChanged (object sender, GestureStateChangeEventArgs e)
	{
		switch(e.State)
		{
		case Gesture.GestureState.Changed:
            Vector2 center = gesture.Center;

            center = UnityHelpers.AdoptScreenToCamera(center);
            Singleton<MinimapController>.Instance.ZoomBy(center, (1-gesture.Delta)*Sensitivity);
			break;
		}
	}
	
}
