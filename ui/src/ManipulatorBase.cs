/*
 * Base on-screen joystick driven by MultiTouchController events. A began touch centers the back
 * area on the finger. The first move activates the joystick and resets the handle to the back's
 * center. Ending the touch, or any touch count other than one, deactivates it. While active, OnGUI
 * draws the back, glow and handle textures scaled about their centers. Subclasses override the
 * handlers, InitRect and OnDraw, and update axes, joystickPos and touchCenter in GUI coordinates
 * with y down.
 */
using aux;
using UnityEngine;

//Joystick - movement manipulator
[RequireComponent(typeof(TouchController))]
public class ManipulatorBase : MonoBehaviour 
{
	public Texture2D backTexture;

	[SerializeField]
	private Texture2D backTexture2;

	//default state of joystick
	public Texture2D texture;

	//joystick pressed state
	public Texture2D textureGlowPress;
	public Texture2D texturePress;

	//back wait area
	public Rect backPos;

	// touchable area relative to the back area
	public Rect localTouchArea;

	//joystick handle state
	protected Rect joystickPos;	

	//axes
	protected Vector2 axes;
	/// <summary>
	/// This class only resets axes to zero; subclasses set the deflection.
	/// </summary>
	public Vector2 Axes{
		get{
		return axes;
		}
	}

	public Vector2 joystickSize = new Vector2(64,64);
	public Vector2 joystickGlowSize = new Vector2(98,98);

	//center of touch
	protected Vector2 touchCenter;

	//managed touchs
	protected MultiTouchController touchController;
	
	void OnEnable()
	{
		InitializeJoystick();
	}

	/// <summary>
	/// localTouchArea is relative to the back, so it is offset by BackPos's absolute position.
	/// </summary>
	protected Rect TouchArea
	{
		get{
			Rect area = localTouchArea;
			area.x += BackPos.x;
			area.y += BackPos.y;
			return area;
		}
	}

	Rect absoluteBackPos;
	/// <summary>
	/// Adds the transform position, scaled by the ui3 screen size, to backPos. For example, x 0.5
	/// on a 1024-wide screen shifts the back by 512. The result is rewritten into absoluteBackPos
	/// on every read.
	/// </summary>
	protected Rect BackPos
	{
		get{
			absoluteBackPos = backPos;
			if(transform != null)
			{	
				absoluteBackPos.x += transform.position.x * UnityHelpers.ui3ScreenWidth;
				absoluteBackPos.y += transform.position.y * UnityHelpers.ui3ScreenHeight;
			}
			return absoluteBackPos;

		}
	}

	protected Rect JoystickPos
	{
		get{
			return joystickPos;
		}
	}

	/// <summary>
	/// The glow shares the handle's center but uses joystickGlowSize. A 64-wide handle at x 100
	/// with a 98-wide glow gives x 100 - 17 = 83.
	/// </summary>
	protected Rect GlowPos
	{
		get{
			Rect result = new Rect(JoystickPos);
			
			result.x = result.x-(joystickGlowSize.x-JoystickPos.width)/2;
			result.y = result.y-(joystickGlowSize.y-JoystickPos.height)/2;
			result.width = joystickGlowSize.x;
			result.height = joystickGlowSize.y;		
			return result;
		}	
	}
	
	/// <summary>
	/// Activated starts false, so nothing draws until a touch moves.
	/// </summary>
	protected virtual void Awake()
	{	
		touchController = GetComponent<MultiTouchController>();
		touchController.BeganTouch += OnBeganTouch;
		touchController.StationaryTouch += OnStationaryTouch;
		touchController.MovedTouch += OnMovedTouch;
		touchController.EndedTouch += OnEndedTouch;	
		touchController.OnTouchCountChanged += OnTouchCountChanged;
		Activated = false;
	}	

	protected virtual void OnTouchCountChanged(int touchCount)
	{
		if(!enabled)
			return;
		//ignore GUI
		if(!Activated)
			return;

		if(iGUIHelper.IsMouseOverAnyElement)
			return;

		// A second finger, or lifting all fingers, cancels an active joystick.
		if(touchCount != 1)
			Activated = false;
	}

	public bool Activated
	{
		get;
		protected set;
	}
	
	/// touch handling
	protected virtual void OnBeganTouch(TouchInput.Touch touch)
	{	
		if(!enabled)
			return;

		//ignore GUI
		if(Activated)
			return;

		if(iGUIHelper.IsMouseOverAnyElement)
			return;

		Vector2 initPosition = touch.position;
		// Touch y counts up from the bottom, so it is flipped against the native screen height
		// before backPos is centered on it.
		initPosition.y = UnityHelpers.NativeScreenHeight - initPosition.y;

		backPos.x = initPosition.x - backPos.width * 0.5f;
		backPos.y = initPosition.y - backPos.height * 0.5f;
	}
	
	protected virtual void OnMovedTouch(TouchInput.Touch touch)
	{	
		if(!enabled)
			return;

		//ignore GUI
		if(Activated)
			return;

		if(iGUIHelper.IsMouseOverAnyElement)
			return;
		
		// Activation happens on the first move, not on touch down. It rebuilds the handle at the
		// back's center with zero axes.
		InitializeJoystick();
		Activated = true;
	}
	
	protected virtual void OnStationaryTouch(TouchInput.Touch touch)
	{
	}
	
	protected virtual void OnEndedTouch(TouchInput.Touch touch)
	{
		if(!enabled)
			return;

		Activated = false;
	}

	/// <summary>
	/// Centers a joystickSize rect in the back. A back at x 0 and width 200 with a 64 handle gives
	/// x 68.
	/// </summary>
	protected virtual Rect InitRect
	{
		get{
			Rect result = BackPos;
			result.x += result.width/2 - joystickSize.x/2;
			result.y += result.height/2 - joystickSize.y/2;
			result.width = joystickSize.x;
			result.height = joystickSize.y;
			return result;

		}
	}

	protected Vector3 InitPos
	{
		get{
			Rect result = InitRect;
			return new Vector3(result.x + joystickSize.x/2, InitRect.y + joystickSize.y/2,0);
		}
	}

	protected virtual void InitializeJoystick()
	{		
		joystickPos = InitRect;
		touchCenter = new Vector3(joystickPos.x + joystickSize.x/2, joystickPos.y + joystickSize.y/2,0);		
		axes = Vector2.zero;		
	}

	/// <summary>
	/// True when pos lies within half the back's width of its center; the height is not used.
	/// </summary>
	protected bool IsInRound(Vector3 pos)
	{
		Vector3 localCenter = new Vector3(BackPos.x + BackPos.width/2, BackPos.y + BackPos.height/2,0);
		return Vector3.Distance(pos, localCenter) <= BackPos.width/2;
	}
	
	void OnGUI()
	{
		OnDraw();
	}
	
	protected virtual void OnDraw()
	{
		if(!Activated)
			return;

		GUI.Box(TouchArea, string.Empty, GUIStyle.none);
		
		Rect drawBackPos = BackPos;
		// Each rect is scaled by ui3Scale about its own center, so layout positions hold. A 64
		// handle at scale 1.5 becomes 96 and shifts 16 up and left.
		drawBackPos.position = drawBackPos.center - BackPos.size*UnityHelpers.ui3Scale*0.5f;
		drawBackPos.size *= UnityHelpers.ui3Scale;

		Rect glowPos = GlowPos;
		glowPos.position = glowPos.center - GlowPos.size*UnityHelpers.ui3Scale*0.5f;
		glowPos.size = GlowPos.size * UnityHelpers.ui3Scale;

		Rect drawJoystickPos = JoystickPos;
		drawJoystickPos.position =  drawJoystickPos.center - JoystickPos.size*UnityHelpers.ui3Scale*0.5f;
		drawJoystickPos.size = JoystickPos.size * UnityHelpers.ui3Scale;

		if(backTexture != null)
		{	
			GUI.DrawTexture(drawBackPos, backTexture);			
		}

		if(backTexture2 != null)
		{	
			GUI.DrawTexture(drawBackPos, backTexture2);		
		}

		if(textureGlowPress != null)
		{
			GUI.DrawTexture(glowPos, textureGlowPress);
		}

		// The pressed handle texture takes precedence over the default one.
		if(texturePress != null)
		{			
			GUI.DrawTexture(drawJoystickPos, texturePress);			
		}else
		{			
			GUI.DrawTexture(drawJoystickPos, texture);			
		}
	}
}
