/*
 * Collects the touches of several fingers from TouchEvent and hands them to the Gesture components
 * on the same object. OnTouch filters each touch, records which fingers it tracks and queues it as
 * began, moved or ended. Update then flushes the queues in that order, updating touchPoints and
 * idToTouch, calling the gestures and raising the TouchesBegan, TouchesMoved and TouchesEnded
 * events. Gesture recognition is also tried on the queued touches inside OnTouch. When
 * ProcessThroughHierarchy is set, a recognized touch is kept from the single-finger handling in
 * TouchController. Subclasses decide when the controller is active and whether touches over UI
 * elements count.
 */
using System;
using aux;
using application.logic;
using ui.screens;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Object = UnityEngine.Object;
using TouchPhase = UnityEngine.TouchPhase;

public class MultiTouchController : TouchController
{
    /// <summary>
    /// Inches per centimetre; DotsPerCentimeter multiplies Screen.dpi by it.
    /// </summary>
    public const float CM_TO_INCH = 0.39370078f;
    public const float INCH_TO_CM = 2.54f;
    //when ProcessThroughHierarchy is true we stop processing touch
    //events over MultiTouchController object, when gesture(s) recognize touches
    public bool ProcessThroughHierarchy;
    /// <summary>
    /// Last touchPoints count reported through OnTouchCountChanged, so the event fires only when
    /// the count differs.
    /// </summary>
    private int touchCount;
    /// <summary>
    /// Starts with an empty handler so it can be invoked without a null check.
    /// </summary>
    private event Action<int> touchCountChanger = (a) => { };

    private Gesture activeGesture;

    /// <summary>
    /// Set of currently valid finger IDs.
    /// </summary>
    private HashSet<int> touchIds = new HashSet<int>();

    /// <summary>
    /// Gesture components of this object, sorted by executionID in Start; earlier ones get the
    /// first chance in RecognizeTouches.
    /// </summary>
    private List<Gesture> gestures = new List<Gesture>();
    /// <summary>
    /// Touches currently down as of the last flush; updateMoved writes new positions into these
    /// same objects.
    /// </summary>
    protected List<TouchInput.Touch> touchPoints = new List<TouchInput.Touch>();
    /// <summary>
    /// Latest flushed touch object per finger, used by OnEndedTouch to end the same object that was
    /// added to touchPoints.
    /// </summary>
    private Dictionary<int, TouchInput.Touch> idToTouch = new Dictionary<int, TouchInput.Touch>();
    /// <summary>
    /// Queues filled by OnTouch and emptied by Update; touchesMoved is keyed by finger, so several
    /// moves of one finger before a flush keep only the last.
    /// </summary>
    private List<TouchInput.Touch> touchesBegan = new List<TouchInput.Touch>();
    private Dictionary<int, TouchInput.Touch> touchesMoved = new Dictionary<int, TouchInput.Touch>();
    private List<TouchInput.Touch> touchesEnded = new List<TouchInput.Touch>();
    private List<TouchInput.Touch> reallyMoved = new List<TouchInput.Touch>();

    /// <summary>
    /// For example 160 dpi gives about 63 dots per centimetre; the result is 0 where Screen.dpi
    /// reports 0.
    /// </summary>
    public static float DotsPerCentimeter
    {
        get { return Screen.dpi * CM_TO_INCH; }
    }

    /// <summary>
    /// The issue markup overlay turns it off on every screen; on the scene screen it is active only
    /// when the scene was not opened with a screenshot.
    /// </summary>
    public virtual bool ControllerIsActive()
    {
        if(aux.Singleton<GUICreateIssueMarkup>.Instance.Visible)
            return false;

        switch(aux.Singleton<FeaturesController>.Instance.CurrentState)
        {
            case ScreensEnum.RULER_SCREEN:
            case ScreensEnum.SECTION_CUT:
            case ScreensEnum.TRACK_RECORDER_SCREEN:
				return true;

            case ScreensEnum.SCENE_SCREEN:
                return aux.Singleton<SceneScreen>.Instance.OpenedWithScreenshot() ? false : true;
        }
		return false;
	}

    /// <summary>
    /// False here, so a touch that begins over any UI element is ignored.
    /// </summary>
    protected override bool IsActiveOverUIElement
    {
        get
        {
            return false;
        }
    }

    protected override void OnTouch(TouchEvent e)
    {
        // A drag of the ruler (while active), scene sheet, section cut or section cube takes
        // precedence, so the touch is handled as if the controller were inactive.
        var controllerIsActive = ControllerIsActive();

        if((aux.Singleton<Ruler>.Instance.IsActive() && aux.Singleton<Ruler>.Instance.IsDragging()) ||
           aux.Singleton<SceneSheet>.Instance.IsDragging() ||
           aux.Singleton<SectionCut>.Instance.IsDragging() ||
           aux.Singleton<SectionCube>.Instance.IsDragging())
        {
            controllerIsActive = false;
        }

		var touch = e.touch;

        if(!controllerIsActive)
        {
            // When inactive, only an Ended or Canceled touch for a finger this controller already
            // tracks gets through, so an active gesture can still finish.
            if(touch.phase != TouchPhase.Ended && touch.phase != TouchPhase.Canceled)
                return;
            if(!touchIds.Contains(touch.fingerId))
                return;
        }
        // Began and Stationary touches outside the controlled rect or on an excluded control are
        // dropped; Moved and Ended are not tested, so a tracked finger may leave the rect.
        if(touch.phase == TouchPhase.Began || touch.phase == TouchPhase.Stationary)
        {
            if(!IsInTouchedRect(touch.position))
                return;
        }
        if(touch.phase == TouchPhase.Began && !IsActiveOverUIElement && UnityHelpers.IsMouseOverAnyElement)
        {
			return;
        }

        var recognized = false;

        switch(touch.phase)
        {
            case TouchPhase.Began:
                // A Began for a finger that is still tracked means its end never arrived; the old
                // touch is queued as ended and flushed at once, so gestures see that end before
                // the new start.
                if(touchIds.Contains(touch.fingerId))
                {
                    if(idToTouch.ContainsKey(touch.fingerId))
                    {
                        touchesEnded.Add(idToTouch[touch.fingerId]);
                        updateEnded();
                    }
                }
                else
                    touchIds.Add(touch.fingerId);
                recognized = OnBeganTouch(touch);
                break;
            case TouchPhase.Ended:
            case TouchPhase.Canceled:
                // Ends for fingers that were never accepted on Began are ignored.
                if(touchIds.Contains(touch.fingerId))
                {
                    touchIds.Remove(touch.fingerId);
                    OnEndedTouch(touch);
                }
                break;
            // Stationary is queued like Moved; updateMoved later skips touches whose position did
            // not change.
            case TouchPhase.Moved:
            case TouchPhase.Stationary:
                recognized = OnMovedTouch(touch);
                break;
        }

        // touchPoints is changed by the flushes rather than by the queueing above, so the count
        // reported here reflects the latest flush.
        if(touchCount != touchPoints.Count)
        {
            touchCount = touchPoints.Count;
            touchCountChanger(touchCount);
        }

        // When set, a touch a gesture recognized does not reach TouchController's single-finger
        // events; otherwise base.OnTouch runs and applies its own filter.
        if (ProcessThroughHierarchy)
        {
            if (recognized)
                return;
        }

        base.OnTouch(e);
	}

    void LogStatus(string header)
    {
        var sb = new StringBuilder();
        sb.AppendLine(header);
        sb.AppendLine(string.Format("TouchPoints count: {0} ", touchPoints.Count));
        sb.AppendLine(string.Format("idToTouch count: {0} ", idToTouch.Count));
        sb.AppendLine(string.Format("touchesBegan count: {0} ", touchesBegan.Count));
        sb.AppendLine(string.Format("touchesMoved count: {0} ", touchesMoved.Count));
        sb.AppendLine(string.Format("touchesEnded count: {0} ", touchesEnded.Count));

        Debug.Log(sb.ToString());
    }

    public event Action<int> OnTouchCountChanged
    {
        add
        {
            this.touchCountChanger += value;
        }

        remove
        {
            this.touchCountChanger -= value;
        }
    }

    /// <summary>
    /// Invocation lists for the public events; each stays null until a handler is added, hence the
    /// null checks before raising.
    /// </summary>
    private EventHandler<MultiTouchEventArgs> touchesBeganInvoker;

    public event EventHandler<MultiTouchEventArgs> TouchesBegan
    {
        add { this.touchesBeganInvoker = (EventHandler<MultiTouchEventArgs>)Delegate.Combine(this.touchesBeganInvoker, value); }
        remove { this.touchesBeganInvoker = (EventHandler<MultiTouchEventArgs>)Delegate.Remove(this.touchesBeganInvoker, value); }
    }

    private EventHandler<MultiTouchEventArgs> touchesMovedInvoker;

    public event EventHandler<MultiTouchEventArgs> TouchesMoved
    {
        add { this.touchesMovedInvoker = (EventHandler<MultiTouchEventArgs>)Delegate.Combine(this.touchesMovedInvoker, value); }
        remove { this.touchesMovedInvoker = (EventHandler<MultiTouchEventArgs>)Delegate.Remove(this.touchesMovedInvoker, value); }
    }

    private EventHandler<MultiTouchEventArgs> touchesEndedInvoker;

    public event EventHandler<MultiTouchEventArgs> TouchesEnded
    {
        add { this.touchesEndedInvoker = (EventHandler<MultiTouchEventArgs>)Delegate.Combine(this.touchesEndedInvoker, value); }
        remove { this.touchesEndedInvoker = (EventHandler<MultiTouchEventArgs>)Delegate.Remove(this.touchesEndedInvoker, value); }
    }

    private EventHandler<MultiTouchEventArgs> touchesCancelledInvoker;

    public event EventHandler<MultiTouchEventArgs> TouchesCancelled
    {
        add { this.touchesCancelledInvoker = (EventHandler<MultiTouchEventArgs>)Delegate.Combine(this.touchesCancelledInvoker, value); }
        remove { this.touchesCancelledInvoker = (EventHandler<MultiTouchEventArgs>)Delegate.Remove(this.touchesCancelledInvoker, value); }
    }

    protected override void Start()
    {
        base.Start();
        // Gestures are gathered once, in executionID order.
        this.gestures = this.GetComponents<Gesture>().OrderBy(o => o.executionID).ToList<Gesture>();
    }

    protected override void Update()
    {
        base.Update();
        UpdateTouchPoints();
    }

    /// <summary>
    /// Order matters: a finger that began and ended before one flush is first added by updateBegan
    /// and then removed by updateEnded.
    /// </summary>
    private void UpdateTouchPoints()
    {
        var changed = false;

        lock (touchesBegan)
        {
            changed = updateBegan();
        }
        lock (touchesMoved)
        {
            changed = updateMoved() || changed;
        }
        lock (touchesEnded)
        {
            changed = updateEnded() || changed;
        }
    }

    /// <summary>
    /// Gesture handlers and event subscribers each get a copy of the queue, because the queue is
    /// cleared right after.
    /// </summary>
    private bool updateBegan()
    {
        if(this.touchesBegan.Count > 0)
        {
            foreach(var touch in this.touchesBegan)
            {
                this.touchPoints.Add(touch);
                TouchInput.Touch other;
                if(idToTouch.TryGetValue(touch.fingerId, out other))
                    idToTouch[touch.fingerId] = touch;
                else
                    idToTouch.Add(touch.fingerId, touch);
            }

            GesturesTouchesBegan(new List<TouchInput.Touch>(this.touchesBegan));

            if(this.touchesBeganInvoker != null)
                this.touchesBeganInvoker(this, new MultiTouchEventArgs(new List<TouchInput.Touch>(this.touchesBegan)));

            this.touchesBegan.Clear();

            return true;
        }
        return false;
    }

    private bool updateMoved()
    {
        if(this.touchesMoved.Count > 0)
        {
            reallyMoved.Clear();

            // Positions are copied into the existing touch objects, so idToTouch, which holds the
            // same objects, sees them too.
            foreach (var touchPoint in this.touchPoints)
            {
                if(this.touchesMoved.ContainsKey(touchPoint.fingerId))
                {
                    Vector2 newPos = this.touchesMoved[touchPoint.fingerId].Position;
                    if (newPos != touchPoint.Position)
                    {
                        touchPoint.Position = newPos;
                        reallyMoved.Add(touchPoint);
                    }
                }
                if (this.touchesBegan.Contains(touchPoint))
                {
                    reallyMoved.Add(touchPoint);
                }
            }

            // Gestures get the whole set of current touches, and only when some finger really
            // moved; the TouchesMoved event below fires for any queued move.
            if(reallyMoved.Count > 0)
            {
                GesturesTouchesMoved(new List<TouchInput.Touch>(this.touchPoints));
            }

            if(this.touchesMovedInvoker != null)
                this.touchesMovedInvoker(this, new MultiTouchEventArgs(new List<TouchInput.Touch>(this.touchPoints)));

            this.touchesMoved.Clear();

            return this.touchPoints.Count > 0;
        }
        return false;
    }

    /// <summary>
    /// Ended touches leave touchPoints and idToTouch before notification, and every gesture is
    /// told, whether it recognizes the list or not.
    /// </summary>
    private bool updateEnded()
    {
        if(this.touchesEnded.Count > 0)
        {
            foreach(var touch in this.touchesEnded)
            {
                this.idToTouch.Remove(touch.fingerId);
                this.touchPoints.Remove(touch);
            }

            GesturesTouchesEnded(new List<TouchInput.Touch>(this.touchesEnded));
            
            if(this.touchesEndedInvoker != null)
                this.touchesEndedInvoker(this, new MultiTouchEventArgs(new List<TouchInput.Touch>(this.touchesEnded)));

            this.touchesEnded.Clear();

            return true;
        }
        return false;
    }

    /// <summary>
    /// Recognition runs on the touches queued since the last flush, before they reach touchPoints.
    /// </summary>
    private bool OnBeganTouch(TouchInput.Touch touch)
    {
        lock(touchesBegan)
        {
            this.touchesBegan.Add(touch);

            if(RecognizeTouches(this.touchesBegan)) {
                return true;
            }
            return false;
        }
    }

    private void OnStationaryTouch(TouchInput.Touch touch)
    {

    }

    /// <summary>
    /// Recognition is tried against all touches currently down, not only the moved one.
    /// </summary>
    private bool OnMovedTouch(TouchInput.Touch touch)
    {
        lock(touchesMoved)
        {
            TouchInput.Touch other;
            if(touchesMoved.TryGetValue(touch.fingerId, out other))
                touchesMoved[touch.fingerId] = touch;
            else
                touchesMoved.Add(touch.fingerId, touch);

            if(RecognizeTouches(this.touchPoints)) {
                return true;
            }
            return false;
        }
    }

    private bool OnEndedTouch(TouchInput.Touch endedTouch)
    {
        lock(touchesEnded)
        {
            // Extract touch data from last known position
            TouchInput.Touch touch;
            // A finger that began after the last flush is not in idToTouch yet, so its touch is
            // looked up in touchesBegan; if neither holds it, nothing is queued.
            if(!idToTouch.TryGetValue(endedTouch.fingerId, out touch))
            {
                foreach (TouchInput.Touch began in this.touchesBegan)
                {
                    if (began.fingerId == endedTouch.fingerId)
                    {
                        touch = began;
                        break;
                    }
                }
                if (touch == null) return false;
            }

            // The stored touch, not the incoming one, is queued so updateEnded removes that same
            // object from touchPoints.
            touchesEnded.Add(touch);

            if(RecognizeTouches(this.touchesEnded))
                return true;

            return false;
        }
    }

    /// <summary>
    /// Stops at the first gesture, in executionID order, that recognizes the list.
    /// </summary>
    private bool RecognizeTouches(List<TouchInput.Touch> touches)
    {
        foreach (var gesture in this.gestures)
        {
            if (gesture.IsRecognized(touches))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Unlike RecognizeTouches, every gesture that recognizes the list is called, not only the
    /// first.
    /// </summary>
    private bool GesturesTouchesBegan(List<TouchInput.Touch> touches)
    {
        foreach (var gesture in this.gestures)
        {
            if (!gesture.IsRecognized(touches))
                continue;
            gesture.TouchesBegan(touches);
        }

        return false;
    }

    private bool GesturesTouchesMoved(List<TouchInput.Touch> touches)
    {
        foreach(var gesture in gestures)
        {
            if (!gesture.IsRecognized(touches))
                continue;
            gesture.TouchesMoved(touches);
        }

        return false;
    }

    private bool GesturesTouchesEnded(List<TouchInput.Touch> touches)
    {
        foreach (var gesture in gestures)
        {
            gesture.TouchesEnded(touches);
        }

        return true;
    }
}
