/*
 * Joystick whose handle follows relative finger movement. A began touch centers the back and
 * touchCenter on the finger. Each move adds the scaled delta to touchCenter, clamps it to a circle
 * around the back's center, places the handle there and recomputes axes. It reacts and draws only
 * while Visible: none of Ruler, SceneSheet, SectionCut or SectionCube is dragging, and one of the
 * four listed screens is current. Ending the touch deactivates it and zeroes the axes.
 */
using aux;
using UnityEngine;

//Non-limited joystick
public class UnlimitedJoystick : ManipulatorBase 
{	
	const float padding = 8;
	
	const float buttonWidth = 72;
	const float buttonHeight = 72;
	
	public Texture leftDefault;
	public Texture leftClick;
	public Texture topDefault;
	public Texture topClick;
	public Texture rightDefault;
	public Texture rightClick;
	public Texture bottomDefault;
	public Texture bottomClick;
	
	const float joystickSensitivity = 0.7f;
	
	[SerializeField]
	float _maxDistanceFromCenter = 68;
	
	/// <summary>
	/// The clamp radius grows with ui3Scale; 68 at scale 1.5 gives 102.
	/// </summary>
	float maxDistanceFromCenter
	{
		get{
			return  _maxDistanceFromCenter * UnityHelpers.ui3Scale;
		}
	}
	
	Rect LeftButton
	{	
		get{
			Rect result = BackPos;
			result.width  = buttonWidth;
			result.height = buttonHeight;
			result.y = BackPos.center.y - result.height*0.5f;
			return result;
		}
	}
	
	Rect TopButton
	{	
		get{
			Rect result = BackPos;
			result.width  = buttonWidth;
			result.height = buttonHeight;
			result.x = BackPos.center.x - result.width*0.5f;
			return result;
		}
	}
	
	Rect RightButton
	{	
		get{
			Rect result = BackPos;
			result.width = buttonWidth;
			result.height = buttonHeight;
			result.x = BackPos.xMax - result.width;
			result.y = BackPos.center.y - result.height * 0.5f;
			return result;
		}
	}
	
	Rect BottomButton
	{	
		get{
			Rect result = BackPos;
			result.width  = buttonWidth;
			result.height = buttonHeight;
			result.x = BackPos.center.x - result.width * 0.5f;
			result.y = BackPos.yMax - result.height;
			return result;
		}
	}
	
	
	
	public bool Visible
	{
		get{
			if(
				Ruler.Instance.IsDragging()
				||
				SceneSheet.Instance.IsDragging()
				||
				SectionCut.Instance.IsDragging()
				||
				SectionCube.Instance.IsDragging()
			)
			{
				return false;
			}

			return 
			application.logic.FeaturesController.Instance.CurrentState == application.logic.ScreensEnum.SCENE_SCREEN
			||
			application.logic.FeaturesController.Instance.CurrentState == application.logic.ScreensEnum.TRACK_RECORDER_SCREEN
			||
			application.logic.FeaturesController.Instance.CurrentState == application.logic.ScreensEnum.RULER_SCREEN
			||
			application.logic.FeaturesController.Instance.CurrentState == application.logic.ScreensEnum.SECTION_CUT
		    ;
		}
	}
	
	protected override void Awake ()
	{
		base.Awake ();
	}

	protected override void OnBeganTouch (TouchInput.Touch touch)
	{
		if(!enabled)
			return;

		//ignore GUI
		if(Activated)
			return;

		
		if(!Visible)
			return;
		
		if(iGUIHelper.IsMouseOverAnyElement)
			return;
		
		base.OnBeganTouch (touch);
		
		// The handle starts at the finger in GUI coordinates, the same point the base call
		// centered backPos on.
		touchCenter = touch.position;
		touchCenter.y = UnityHelpers.NativeScreenHeight - touchCenter.y;
	}

	protected override void OnEndedTouch (TouchInput.Touch touch)
	{
		if(!enabled)
			return;

		base.OnEndedTouch (touch);

		// The base call only clears Activated, so the axes are zeroed here.
		axes = Vector2.zero;
	}
	
	/// <summary>
	/// The nested ifs apply the GUI check only before activation, so a drag that started on the
	/// joystick keeps working when it passes over GUI elements.
	/// </summary>
	protected override void OnMovedTouch (TouchInput.Touch touch)
	{
		if(!enabled)
			return;

		//ignore GUI
		if(!Activated)
		if(iGUIHelper.IsMouseOverAnyElement)
			return;

		if(!Visible)
			return;		
		
		// The screen delta has y up, so y is negated for GUI coordinates. With sensitivity 0.7, a
		// 10-pixel move shifts the handle 7 pixels.
		touchCenter += new Vector2(touch.deltaPosition.x, -touch.deltaPosition.y) * joystickSensitivity;
		
		UpdateTouchCenter();	
		UpdateAxes();

		Activated = true;
	}
	
	protected override void OnDraw ()
	{
		if(!Visible)
			return;

		if(!Activated)
			return;
		
		base.OnDraw ();
	}	
	
	void UpdateAxes()
	{	
		// Dividing the handle's offset by the clamp radius keeps each component within -1..1.
		// Negating x makes right positive, and y is positive upward because GUI y grows down.
		axes = (BackPos.center - JoystickPos.center) / maxDistanceFromCenter;
		axes.x *= -1;
	}
	
	void UpdateTouchCenter()
	{	
		// A touchCenter outside the circle is pulled back onto its edge in the same direction.
		// With radius 68, an offset of (100, 0) becomes (68, 0).
		if(
			Vector3.Distance(touchCenter, BackPos.center) > maxDistanceFromCenter
		 )
		{	
			Vector2 diff = (touchCenter - BackPos.center);
			diff.Normalize();
			
			touchCenter = BackPos.center + diff * maxDistanceFromCenter;
		}
		
		// joystickPos keeps the size set by InitializeJoystick; only its position is centered on
		// touchCenter.
		joystickPos.x = touchCenter.x - joystickPos.width/2;
		joystickPos.y = touchCenter.y - joystickPos.height/2;
		
	}
}
