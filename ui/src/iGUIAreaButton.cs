/*
 * Implements a custom iGUI element that draws a button and turns mouse and touch input into Click
 * and DoubleClick. On MouseDown inside its rect it either clicks at once
 * (ProccessCkickOnMouseDown) or captures the hot control and records its position. The matching
 * MouseUp then clicks only if the pointer is still inside and the element has not moved since the
 * press. ProcessClick tells single from double clicks by time for the mouse and by tap count for
 * touch, raising the named event, the callback and the action list for each. While Passive,
 * presses are ignored.
 */
using UnityEngine;
using System.Collections.Generic;
using iGUI;
using amazon.lib;
using ui;
using ui.common;
using ui5;
using vim;
using System;
using aux;
using DorviLin;
using Vector2 = UnityEngine.Vector2;

public class iGUIAreaButton : iGUICustomElement
{
    /// <summary>
    /// Computed once, from the type name, in the static constructor and used as the hint for
    /// GetControlID.
    /// </summary>
    static int hash;
    protected int id;
    [SerializeField]
    protected bool _passive;
    private float lastClickTime = 0;
    /// <summary>
    /// Two mouse clicks no more than 0.3 seconds apart count as a double click.
    /// </summary>
    private float clickBetweenTime = 0.3f;
    public bool ProccessCkickOnMouseDown = false;
    /// <summary>
    /// The element's absolute position at press time, compared on release to drop clicks on content
    /// that moved, for example while scrolling.
    /// </summary>
    private Vector2 lastClickRectPost = Vector2.zero;

    static iGUIAreaButton()
    {
        hash = "iGUIAreaButton".GetHashCode();
    }

    protected virtual void Awake()
    {
        id = GUIUtility.GetControlID(hash, FocusType.Passive);
    }

    public bool Passive
    {
        get { return _passive; }
        set
        {
            // The passive and activated callbacks fire only on a real change.
            if (_passive == value) return;
            
            _passive = value;
            
            if (_passive)
            {
                if (onBecomePassiveCallback != null)
                    onBecomePassiveCallback(this);
            }
            else
            {
                if (onActivatedCallback != null)
                    onActivatedCallback(this);
            }
        }
    }

    bool Active
    {
        get{ return !_passive; }
    }
    
    bool IsMouseOver
    {
        get { return iGUIRoot.mouseOverElement == this; }
    }

    [System.NonSerialized, HideInInspector] public iGUIEventCallback onBecomePassiveCallback;
    [System.NonSerialized, HideInInspector] public iGUIEventCallback onActivatedCallback;
    [System.NonSerialized, HideInInspector] public iGUIEventCallback onHot;
    [System.NonSerialized, HideInInspector] public iGUIEventCallback onMouseUp;

    protected override void afterInit()
    {
        initActions(onClick);
        initActions(onDoubleClick);
    }

    public override List<string> getEventNames()
    {
        var ret = base.getEventNames();

        ret.Add("Click");
        ret.Add("DoubleClick");

        return eventNames;
    }

    public iGUIAction[] onClick;
    public iGUIAction[] onDoubleClick;
    [System.NonSerialized, HideInInspector] public iGUIEventCallback clickCallback;
    [System.NonSerialized, HideInInspector] public iGUIEventCallback doubleClickCallback;

    public GUIStyle style;
    public KeyCode hotKey;

    public override void onCreate()
    {
        base.onCreate();
        style = getCopyStyle("button");
    }

    protected override void customDraw()
    {
        // IMGUI control IDs are handed out in call order for each event pass, so the ID is fetched
        // again on every draw to stay in line with the other controls.
        id = GUIUtility.GetControlID(hash, FocusType.Passive);

        var evtType = e.GetTypeForControl(id);
        var mousePos = e.mousePosition;
        bool insideRect = rect.Contains(mousePos);

        switch (evtType)
        {
            case EventType.MouseDown:
                // A press is ignored while passive, while ignoreMouseOver is set, or outside the
                // rect.
                if (!Active || ignoreMouseOver) return;
                if (!insideRect) return;
                if (ProccessCkickOnMouseDown)
                {
                    // Clicking on press clears any captured hot control, so no MouseUp is treated
                    // as this button's release.
                    Singleton<FocusManager>.Instance.HotControl = 0;
                    ProcessClick();
                }
                else
                {
                    lastClickRectPost = getAbsoluteRect().position;
                    Singleton<FocusManager>.Instance.HotControl = id;
                    if (onHot != null)
                    {
                        onHot(this);
                    }
                }
                break;
            case EventType.MouseUp:
                // Only the button that captured the hot control on press handles the release; it
                // clears the capture before anything else.
                if (Singleton<FocusManager>.Instance.HotControl != id)
                    break;
                
                Singleton<FocusManager>.Instance.HotControl = 0;

                // Releasing outside the rect, or after becoming passive, gives no click, but
                // onMouseUp still fires.
                if (!Active || !insideRect)
                {
                    if(onMouseUp != null)
                    {
                        onMouseUp(this);
                    }
                    break;
                }
                
                Vector2 newPos = getAbsoluteRect().position;
                // Approximately tolerates float noise in the position; any real move between press
                // and release drops the click.
                if (Mathf.Approximately(lastClickRectPost.x, newPos.x) && Mathf.Approximately(lastClickRectPost.y, newPos.y))
                {
                    ProcessClick();
                }
                if (onMouseUp != null)
                {
                    onMouseUp(this);
                }
                
                break;
            case EventType.Repaint:
                style.Draw(rect, label, id);
                break;
            default:
                break;
        }

    }

    private void ProcessClick()
    {
        // The mouse path is used when there are no touches or Win7TouchInput exists.
        if (TouchInput.touchCount < 1 || Win7TouchInput.IsExist)
        {
            // Clicks at 10.0 s and 10.2 s (0.2 apart) give a DoubleClick. Setting lastClickTime to
            // -10 then makes a third click at 10.4 a single Click, not a second double.
            if (Time.realtimeSinceStartup - lastClickTime <= clickBetweenTime)
            {
                lastClickTime = -10f;
                executeEvent("DoubleClick");
                if (doubleClickCallback != null) doubleClickCallback(this);
                executeActions(onDoubleClick);
            }
            else
            {
                executeEvent("Click");
                if (clickCallback != null) clickCallback(this);
                executeActions(onClick);
                lastClickTime = Time.realtimeSinceStartup;
            }
        }
        else
        {
            TouchInput.Touch touch;
            // A tap count of 2, or a touch that cannot be read, gives DoubleClick; this path never
            // updates lastClickTime.
            if (iGUIHelper.Touch(out touch) && touch.tapCount != 2)
            {
                executeEvent("Click");
                if (clickCallback != null) clickCallback(this);
                executeActions(onClick);
            }
            else
            {
                executeEvent("DoubleClick");
                if (doubleClickCallback != null) doubleClickCallback(this);
                executeActions(onDoubleClick);
            }
        }
    }
}
