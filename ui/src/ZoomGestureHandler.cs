/*
 * Moves the AdvancedCamera toward or away from a screen point by an amount taken from each
 * ZoomGesture Changed step. While the rotate gesture is in Changed, the point is the centre of the
 * 3D view; otherwise it is the pinch centre. Sensitivity starts from the settings service and
 * follows its change event.
 */
using UnityEngine;
using aux;

public class ZoomGestureHandler : MonoBehaviour
{
	public bool ZoomActive;
    public float defaultZoomDistance = 100;
	bool rotationActive = false;
    private RotateGestureHandler rotateGestureHandler;
	
	public float Sensitivity = 1.0f;
	
	private Vector3 zoomDirection;
	
	void Start ()
	{
		GetComponent<ZoomGesture>().StateChanged += OnStateChanged;
		GetComponent<RotateGesture>().StateChanged += OnRotationStateChanged;
        rotateGestureHandler = GetComponent<RotateGestureHandler>();
		Singleton<SettingsService>.Instance.CurrentSettings.ZoomSensitivityChanged += OnZoomSensivityChanged;
		Sensitivity = Singleton<SettingsService>.Instance.CurrentSettings.ZoomSensitivity;
	}

	void OnZoomSensivityChanged(float zoomValue)
	{
		Sensitivity = zoomValue;
	}
	
	/// <summary>
	/// rotationActive stays true from the first rotate Changed step until rotate Ended.
	/// </summary>
	void OnRotationStateChanged(object sender, GestureStateChangeEventArgs e)
	{
		if (UnityHelpers.Camera3d == null)
		{
			return;
		}

		switch(e.State)
		{
		case Gesture.GestureState.Changed:
			rotationActive = true;
            if (rotateGestureHandler)
            {
                zoomDirection = (rotateGestureHandler.target - Singleton<AdvancedCamera>.Instance.gameObject.transform.position).normalized;
            }
			break;
		case Gesture.GestureState.Ended:
			rotationActive = false;
            break;
		}
	}
	
	void OnStateChanged (object sender, GestureStateChangeEventArgs e) {
		
		// Zoom steps are dropped while either the camera singleton or the 3D camera is missing.
		if (Singleton<AdvancedCamera>.Instance == null)
		{
			return;
		}
		
		if (UnityHelpers.Camera3d == null)
		{
			return;
		}

		ZoomGesture gesture = sender as ZoomGesture;
		switch(e.State)
		{
		case Gesture.GestureState.Began:
			BeginZoom(gesture);
			break;
		case Gesture.GestureState.Changed:
			ChangeZoom(gesture);
			break;
		case Gesture.GestureState.Ended:
			EndZoom(gesture);
			break;
		}
	}
	
	void BeginZoom(ZoomGesture gesture)
	{
		
	}
	
	void ChangeZoom(ZoomGesture gesture)
	{
	
		Vector3 rotationScreenPoint;
		
		if (rotationActive)
		{
			rotationScreenPoint = new Vector3(UnityHelpers.Width3d/2.0f, UnityHelpers.Height3d/2.0f, 0);
		}
		else
		{
			rotationScreenPoint = UnityHelpers.AdoptScreenToCamera(new Vector3(gesture.Center.x, gesture.Center.y, 0));
		}
		
		Vector3 screenPoint = rotationScreenPoint;

        float distance;
		Vector2 firstTouchPosition = gesture.ActiveTouches[0].Position;
		Vector2 secondTouchPosition = gesture.ActiveTouches[1].Position;
        // Gets the distance to whatever lies under the midpoint of the first two touches, or
        // defaultZoomDistance when nothing is hit.
        GetRaycastDistance((firstTouchPosition + secondTouchPosition) * 0.5f, out distance);
        Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(screenPoint);
        // The point 100 units along the ray only fixes the direction; the step size comes from the
        // distance below.
        Vector3 raycastTarget = ray.GetPoint(100.0f);

        zoomDirection = (raycastTarget - Singleton<AdvancedCamera>.Instance.gameObject.transform.position).normalized;

        // Distances of 60 or more, including the default of 100, are replaced by 15.
        distance = (distance < 60) ? distance : 15;

		// Example: a hit distance of 20, a Delta of 1.1 and a Sensitivity of 1 move the camera 2
		// units toward the point; a Delta of 0.9 moves it 2 units back.
		Singleton<AdvancedCamera>.Instance.Move(zoomDirection*((gesture.Delta - 1) * Sensitivity*distance));

        
	}
	
	void EndZoom(ZoomGesture gesture)
	{
	}

    void GetRaycastDistance(Vector2 screenPoint, out float distance)
	{
		Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(new Vector3(screenPoint.x, screenPoint.y, 0));
		
		RaycastHit hit;
        if (UnityHelpers.Raycast(ray, out hit))
		{
			distance = hit.distance;
       	}
       	else
       	{
            distance = defaultZoomDistance;
       	}
	}
}
