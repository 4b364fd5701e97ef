/*
 * Converts moved touches outside GUI elements into RotationAxesChange events. The touch delta is
 * scaled by the horizontal and vertical mappings and divided by the larger ui3 screen side.
 */
using UnityEngine;

//Variations of camera rotation logic.
[RequireComponent(typeof(TouchController))]
public class RotationController : MonoBehaviour 
{
	private TouchController touchController;
	public float horizontalMapping = 180;
	public float verticalMapping = 90;
	
	void Awake()
	{	
		touchController = GetComponent<TouchController>();
		touchController.MovedTouch += OnMovedTouch;
	}
	
	void OnMovedTouch(TouchInput.Touch touch)
	{	
		if(!enabled)
			return;
		
		//ignore GUI
		if(iGUIHelper.IsMouseOverAnyElement)
			return;
		
		Vector2 mapping = new Vector2(
			(float)(touch.deltaPosition.x * horizontalMapping),
			(float)(touch.deltaPosition.y * verticalMapping)
		);
		
		// Dividing by the larger side makes the result relative to screen size. A 10-pixel
		// horizontal move on a 1920-wide screen gives 10 * 180 / 1920 = 0.9375.
		float maxWindowPoint = Mathf.Max(aux.UnityHelpers.ui3ScreenWidth, aux.UnityHelpers.ui3ScreenHeight);
		
		RotationAxesChange arg = new RotationAxesChange()
		{
			stateAxes = mapping / maxWindowPoint
		};

		Events.CallSync(
			arg
		);
	}
}
