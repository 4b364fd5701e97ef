/*
 * Tracks a single finger within one screen region. While enabled it receives every TouchEvent.
 * NeedToProcess accepts a touch only if it starts inside the region and belongs to the finger
 * already being followed, and OnTouch turns its phases into the BeganTouch, StationaryTouch,
 * MovedTouch and EndedTouch events. The region comes from border and eTouchPart, with left and
 * right swapped each frame for left-handed users, minus the excluded controls and containers.
 */
using System;
using aux;
using ui.screens;
using UnityEngine;
using iGUI;
using Object=UnityEngine.Object;
using TouchPhase=UnityEngine.TouchPhase;
using System.Linq;
using LitJson;

public class TouchController : MonoBehaviour
{
    [Serializable]
    public enum ETouchControlledPart
    {
        eLeft,
        eRight,
        eAll
    };

    public ETouchControlledPart eTouchPart;
    public BoundedControl[] excludeControls;
	public iGUIContainer[] excludeContainers;

    /// <summary>
    /// Each value up to 1 is a fraction of the native screen size and above 1 is in pixels; an x or
    /// y of exactly 1 aligns the region to the right or bottom edge.
    /// </summary>
    public Rect border = new Rect(0, 0, 0, 0);

	/// <summary>
	/// Kept because Update overwrites eTouchPart every frame.
	/// </summary>
	private ETouchControlledPart originalTouchPart;

    private const int unusedFingerId = -1;
    /// <summary>
    /// -1 while no finger is tracked; Touched tests this.
    /// </summary>
    private int currentFingerId = unusedFingerId;
    /// <summary>
    /// Once the finger has moved, Stationary touches no longer raise StationaryTouch.
    /// </summary>
    private bool wasMoved = false;

	private Action<TouchInput.Touch> beganTouch;
	private Action<TouchInput.Touch> stationaryTouch;
	private Action<TouchInput.Touch> movedTouch;
	private Action<TouchInput.Touch> endedTouch;

	protected virtual void Awake()
	{
		this.originalTouchPart = this.eTouchPart;
	}

    protected virtual void Start()
    {
    }

    private void OnEnable()
    {
        Events.Subscribe<TouchEvent>(OnTouch);
    }

    private void OnDisable()
    {
        Events.Unsubscribe<TouchEvent>(OnTouch);
    }

    protected virtual void Update()
    {
        if(Singleton<SettingsService>.Instance.CurrentSettings.LeftHander)
        {
            // eAll stays unchanged for left-handed users.
            eTouchPart =  originalTouchPart == ETouchControlledPart.eLeft
                        ?   ETouchControlledPart.eRight
                        :   originalTouchPart == ETouchControlledPart.eRight
                        ?   ETouchControlledPart.eLeft
                        :   originalTouchPart;
        }
        else
            eTouchPart = this.originalTouchPart;
    }

	protected virtual bool IsActiveOverUIElement
	{
		get
		{
			return true;
		}
	}

    public bool Touched
    {
        get
        {
            return currentFingerId != unusedFingerId;
        }
    }

    private void ResetTouch()
    {
        currentFingerId = unusedFingerId;
        wasMoved = false;
    }

    public event Action<TouchInput.Touch> BeganTouch
    {
        add
        {
            this.beganTouch += value;
        }

        remove
        {
            this.beganTouch -= value;
        }
    }

    public event Action<TouchInput.Touch> StationaryTouch
    {
        add
        {
            this.stationaryTouch += value;
        }

        remove
        {
            this.stationaryTouch -= value;
        }
    }

    public event Action<TouchInput.Touch> MovedTouch
    {
        add
        {
            this.movedTouch += value;
        }

        remove
        {
            this.movedTouch -= value;
        }
    }

    public event Action<TouchInput.Touch> EndedTouch
    {
        add
        {
            this.endedTouch += value;
        }

        remove
        {
            this.endedTouch -= value;
        }
    }

	Rect touchControlledRect;

	protected virtual void OnTouch(TouchEvent e)
	{
		var touch = e.touch;

		if(!NeedToProcess(touch))
			return;

        if (touch.phase == TouchPhase.Began)
        {
            wasMoved = false;
            currentFingerId = touch.fingerId;
            if (beganTouch != null)
                beganTouch(touch);
        }
        if (touch.phase == TouchPhase.Stationary)
        {
            if (stationaryTouch != null && !wasMoved)
                stationaryTouch(touch);
        }
        if (touch.phase == TouchPhase.Moved)
        {
            wasMoved = true;
            if (movedTouch != null)
                movedTouch(touch);
        }
		// Ended and Canceled reset tracking, so the next Began can take a new finger.
		if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)
		{
            if (endedTouch != null)
                endedTouch(touch);

            ResetTouch();
        }
    }

	/// <summary>
	/// Set when a touch starts with no finger tracked; later phases are refused unless this start
	/// was inside the region.
	/// </summary>
	bool startInTouchedRect;

	protected virtual bool NeedToProcess(TouchInput.Touch touch)
	{
        if (touch == null) {
            return false;
        }

		// A Moved with no tracked finger refreshes the flag but is still refused below, since
		// Touched is false.
		if(
            (touch.phase == TouchPhase.Began && !Touched) ||
            (touch.phase == TouchPhase.Moved && !Touched)
        )
			startInTouchedRect = IsInTouchedRect(touch.position);

		// A second Began while a finger is tracked is ignored, so only one finger is followed at a
		// time.
		if(touch.phase == TouchPhase.Began && Touched)
			return false;
		if(touch.phase == TouchPhase.Began && !IsInTouchedRect(touch.position))
			return false;

		if(touch.phase != TouchPhase.Began)
		{
			if(!Touched || (touch.fingerId != currentFingerId) || !startInTouchedRect)
				return false;
		}

		if(touch.phase == TouchPhase.Began && !IsActiveOverUIElement && UnityHelpers.IsMouseOverAnyElement)
		{
			return false;
		}
		return true;
	}

	private Rect TouchControlledRect
	{
		get
		{
			// Example: a border width of 0.5 on a 1920-pixel screen gives 960, and a border.x of 1
			// then sets x to 1920 - 960 = 960.
			touchControlledRect.width = border.width > 1 ? border.width : UnityHelpers.NativeScreenWidth * border.width;
			var leftTouch = (eTouchPart == ETouchControlledPart.eLeft || eTouchPart == ETouchControlledPart.eAll);
			if(leftTouch)
				touchControlledRect.x = border.x > 1 ? border.x : Mathf.Approximately(border.x, 1) ? (UnityHelpers.NativeScreenWidth - touchControlledRect.width) : UnityHelpers.NativeScreenWidth * border.x;
			else
				touchControlledRect.x = UnityHelpers.NativeScreenWidth - touchControlledRect.width;

			touchControlledRect.height = border.height > 1 ? border.height : UnityHelpers.NativeScreenHeight * border.height;
			touchControlledRect.y = border.y > 1 ? border.y : Mathf.Approximately(border.y, 1) ? (UnityHelpers.NativeScreenHeight - touchControlledRect.height) : UnityHelpers.NativeScreenHeight * border.y;
			return touchControlledRect;
		}
	}

	private bool CheckExcludeControls(Vector3 pos)
	{
		foreach (var ctrl in excludeControls)
        {
            if (ctrl.Bound.Contains(pos))
            {
                return true;
            }
        }
		// Only enabled, non-passive containers cut out their area.
		return excludeContainers.Any(ctrl => ctrl.enabled && !ctrl.passive && ctrl.getAbsoluteRect().Contains(pos));
	}

	protected bool IsInTouchedRect(Vector3 pos)
	{
		return TouchControlledRect.Contains(pos) && !CheckExcludeControls(pos);
	}

	/// <summary>
	/// True when delta has approximately zero length; delta itself is not changed.
	/// </summary>
	public static bool CheckDelta(ref Vector2 delta)
    {
        return Mathf.Approximately(delta.sqrMagnitude, 0);
    }
}
