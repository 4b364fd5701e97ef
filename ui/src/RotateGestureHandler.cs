/*
 * In fly mode, orbits the AdvancedCamera around a pivot during a three-finger rotate gesture,
 * keeping its distance to the pivot fixed and turning it to face the pivot. Began picks the pivot
 * by raycasting from the centre of the 3D view. OnGUI draws pivotTexture at screen centre from the
 * first Changed step until Ended.
 */
using UnityEngine;
using aux;

public class RotateGestureHandler : MonoBehaviour {

	public Texture2D pivotTexture;

	[HideInInspector]
	public Vector3  target;
	private Vector3 currentPosition;

	public float sensivity = 10.0f;
	
	private bool hasTarget = false;
	
	void Start ()
	{
		GetComponent<RotateGesture>().StateChanged += OnStateChanged;
	}

	void OnStateChanged (object sender, GestureStateChangeEventArgs e) {

		bool flyMode = Singleton<FeaturesHlp>.Instance.FlyMode;		
		
		if (!flyMode)
		{
			return;
		}							

		RotateGesture gesture = sender as RotateGesture;
		switch(e.State)
		{
		case Gesture.GestureState.Began:
			FindTarget();
			break;
		case Gesture.GestureState.Changed:
			hasTarget = true;
			// If something else moved the camera more than 1 unit since the last step, the cached
			// position and the pivot are refreshed before orbiting.
			if (Vector3.Distance(currentPosition, Singleton<AdvancedCamera>.Instance.gameObject.transform.position) > 1.0f)
			{
				currentPosition = Singleton<AdvancedCamera>.Instance.gameObject.transform.position;
				FindTarget ();
			}

			float centerToTargetDistance = Vector3.Distance(currentPosition, target);
			float maxRotationDistance = 2*Mathf.PI*centerToTargetDistance;

			Vector2 touchDelta;
			// Using the circumference 2πr maps half the screen width to one full orbit; with r =
			// 10, a width of 1000 and a 50-pixel move, x is about 6.28.
			touchDelta.x = 2.0f * gesture.CenterDelta.x * maxRotationDistance / UnityHelpers.NativeScreenWidth;
			touchDelta.y = -2.0f * gesture.CenterDelta.y * maxRotationDistance / UnityHelpers.NativeScreenHeight;

			Vector3 directiontDelta = UnityHelpers.Camera3d.transform.up*touchDelta.y -
                                        UnityHelpers.Camera3d.transform.right*touchDelta.x;

			Vector3 newRotationPosition = currentPosition + directiontDelta;

			Vector3 direction = newRotationPosition - target;
			
			// Projects the shifted point back onto the sphere around the pivot, so the orbit
			// radius stays at centerToTargetDistance.
			Vector3 newPosition = target + direction.normalized*centerToTargetDistance;

			Vector3 toTargetVector = target - newPosition;

			Vector3 upVector = Vector3.Cross(toTargetVector, UnityHelpers.Camera3d.transform.right);

			float cos = Vector3.Dot (upVector, Vector3.up)/upVector.magnitude/Vector3.up.magnitude;
			// When the angle between the new up vector and world up falls between about 60 and 96
			// degrees, the camera is tilted far from level. The vertical part of the step is then
			// removed and only the horizontal orbit is kept.
			if (cos > -0.1 && cos < 0.5)
			{
				newRotationPosition -= UnityHelpers.Camera3d.transform.up*touchDelta.y;
				direction = newRotationPosition - target;
				newPosition = target + direction.normalized*centerToTargetDistance;
				toTargetVector = target - newPosition;
				upVector = Vector3.Cross(toTargetVector, UnityHelpers.Camera3d.transform.right);
			}

			Singleton<AdvancedCamera>.Instance.Move(newPosition - currentPosition);
			UnityHelpers.SetCameraRotation(toTargetVector, upVector);

			currentPosition = newPosition;
			break;
		case Gesture.GestureState.Ended:
			hasTarget = false;
			break;
		}
	}
	
	void FindTarget()
	{
		Vector3 screenPoint = new Vector3(UnityHelpers.Width3d/2, UnityHelpers.Height3d/2, 0);
		
		Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(screenPoint);
		Vector3 raycastTarget = Vector3.zero;
		
		// The mask covers layers 0 to 27 except layer 10, up to 1000 units away.
		if (UnityHelpers.Raycast(ray, out raycastTarget, 1000.0f, ((1<<28) - 1) & ~(1<<10)))
		{
			target = raycastTarget;
		}
		else
		{
			GameObject cameraObject = Singleton<AdvancedCamera>.Instance.gameObject;
			// With no hit, the pivot lies along the centre ray at the camera's distance from the
			// world origin.
			target = ray.GetPoint(Vector3.Distance(cameraObject.transform.position, Vector3.zero));
		}
	}
	
	void OnGUI()
	{
		if (hasTarget && pivotTexture!=null)
		{
			int width = pivotTexture.width;
			int height = pivotTexture.height;

			float scale = UnityHelpers.ui3Scale;

			Rect position = new Rect((UnityHelpers.ui3ScreenWidth - width)*0.5f*scale,
			                         (UnityHelpers.ui3ScreenHeight - height)*0.5f*scale,
			                         width*scale, height*scale);
			
			GUI.DrawTexture(position, pivotTexture);
		}
	}
}
