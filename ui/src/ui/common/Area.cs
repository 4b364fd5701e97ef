/*
 * Turns Unity OnGUI events into clicks, double clicks, hot-key presses and external-click notices
 * for one iGUI element. On each draw pass, beforeDrawItems calls customDraw, which drops events
 * while input is ignored or the area is hidden or inactive. EventDispatcher then filters the
 * events and queues key presses to HotkeysController and mouse presses and releases to
 * LayoutManager. HotKeyWrapper.Invoke feeds a queued key event back into ProcessEvent, which makes
 * the area the FocusManager hot control on mouse down and hands off to ProcessClick or
 * ProcessKeyDown to raise the callbacks. Passive and Blocked together decide Active, and a change
 * is pushed down to child areas through changeAccessibilityCallback.
 */
using System;
using System.Linq;
using aux;
using iGUI;
using UnityEngine;

namespace ui.common
{
    /// <summary>
    /// Represents part of the screen that can receive Unity input messages.
    /// </summary>
    /// <remarks>
    /// Unity Editor only allows attaching MonoBehaviours (Scripts) to GameObject components.
    ///
    /// GameObjects are the fundamental objects in Unity that represent characters,
    /// props and scenery. They do not accomplish much in themselves but they act as
    /// containers for components:
    /// - The GameObjects themselves do very little, the Component actually implement
    /// the functionality.
    ///
    /// In our case iGUIElement provides the positioning and the slang for drawing.
    /// All iGUIElement's should have an RectTransform child which would have as 
    /// many scripts as they wish to decorate RectTransform functionality.
    ///
    /// To provide a good flexibility iGUIElement's also receive Unity OnGUI rendering
    /// and event messages.
    ///
    /// Area on the other hand serves as a behaviour for iGUIElement that enables it to
    /// receive Unity input messages. It is NOT designed to be inherited from the renderer
    /// eg. iGUIContainer, but rather an event receiver.
    /// </remarks>
    [ExecuteInEditMode]
    public partial class Area : iGUICustomContainer
    {
        private partial class HotKeyWrapper : IHotKeyAction
        {
            /// <summary>
            /// The area whose ProcessEvent receives the queued key event and whose FullName labels
            /// the wrapper in ToString.
            /// </summary>
            private readonly Area holder;

            public HotKeyWrapper(Area holder)
            {
                this.holder = holder;
            }

            public void Invoke(EventWrapper e)
            {
                holder.ProcessEvent(e);
            }

            public override string ToString()
            {
                return string.Format("name: {0}, priority: {1}", holder.FullName, this.Priority);
            }
        }

        /// <summary>
        /// A random value per instance, taken from a new Guid's hash and passed to
        /// GUIUtility.GetControlID in GenerateId as the control-id hint.
        /// </summary>
        protected int hint;

        /// <summary>
        /// Stays -1 until Awake assigns an id from GenerateId.
        /// </summary>
        private int _id = -1;

        /// <summary>
        /// Raised with the old id and the new id, but only when the new id is positive.
        /// </summary>
        public event Action<int, int> IdChanged;
        private string _fullName;

        #region Hot Key 
        [SerializeField]
        public KeyCode hotKey;

        [SerializeField]
        private KeyCode alternativelyHotKey;

        [SerializeField]
        private EventModifiers[] modifierKeys;

        [SerializeField]
        private EventModifiers[] alternativelyModifierKeys;
        #endregion

        #region Active & Blocked files

        [SerializeField]
        private bool _passive;
        private bool _blocked;

        [SerializeField]
        private bool clipChildren;

        #endregion

        public virtual int Id
        {
            get { return _id; }
            protected set
            {
                if (this._id == value)
                {
                    return;
                }

                var oldID = this._id;
                this._id = value;
                // A non-positive id is still stored, but IdChanged subscribers are not told about
                // it.
                if (this._id <= 0) return;

                if (IdChanged != null) IdChanged(oldID, value);
            }
        }

        public string FullName
        {
            get
            {
                // The name from iGUIHelper is computed once and cached. It is recomputed only
                // while the cached value is null or empty, so later changes in the hierarchy are
                // not reflected.
                if (string.IsNullOrEmpty(_fullName))
                {
                    _fullName = iGUIHelper.FullName(this);
                }

                return _fullName;
            }
        }

        public bool Visible
        {
            get { return iGUIHelper.IsVisible(this); }
        }

        public bool IsHotControl
        {
            get
            {
                // True when FocusManager's hot control equals this area's id, which ProcessEvent
                // sets on mouse down.
                return FocusManager.Instance.HotControl == Id;
            }
        }

        private void customDraw()
        {
            // While input is ignored, every input event is consumed. Use turns its type into
            // EventType.Used, so the type read below matches no case in EventDispatcher, while
            // Repaint and Layout still pass.
            if (UIHelper.IgnoreInput &&
                    iGUIElement.e.type != EventType.Repaint &&
                    iGUIElement.e.type != EventType.Layout &&
                    iGUIElement.e.type != EventType.Used)
            {
                iGUIElement.e.Use();
            }

            if (!this.Visible)
            {
                return;
            }
            // GetTypeForControl can report Ignore for mouse events that Unity filters away from
            // this control id; EventDispatcher handles that case separately.
            var currentEventType = iGUIElement.e.GetTypeForControl(this.Id);

            // An inactive area passes only Repaint on to EventDispatcher, so overrides can still
            // act on repaint while input is dropped.
            if (!Active && currentEventType != EventType.Repaint)
            {
                return;
            }

            this.EventDispatcher(currentEventType);
        }

        /// <summary>
        /// Blocks every child area whenever this area stops being active. Items that are not an
        /// Area are skipped, so later children still get their state.
        /// </summary>
        protected virtual void Awake()
        {
            // The handler blocks each child Area when this area is inactive and unblocks it when
            // it is active. Because a child's Blocked setter raises its own callback, the change
            // cascades down the tree. All is used only to walk every item, since the lambda always
            // returns true.
            this.changeAccessibilityCallback +=
                active => items.All(element =>
                {
                    var areaElement = element as Area;
                    if (areaElement == null)
                    {
                        return true;
                    }

                    areaElement.Blocked = !Active;
                    return true;
                });
            // The hint must be set before GenerateId uses it on the next line.
            hint = Guid.NewGuid().GetHashCode();
            Id = GenerateId();
        }

        protected virtual void Start()
        {
        }
        protected virtual void OnDestroy()
        {
        }

        #region Hot Key

        public string GetHotKeys()
        {
            // Builds a display string: the main key, then a space and the alternative key, then
            // every main modifier and every alternative modifier, each prefixed with '+'. For
            // example, hotKey A, alternative B, modifierKeys [Control] and alternatives [Shift]
            // give "A B+Control+Shift".
            var result = string.Empty;

            if (hotKey != KeyCode.None)
            {
                result += hotKey;
            }
            if (alternativelyHotKey != KeyCode.None)
            {
                result += " " + alternativelyHotKey;
            }

            foreach (var modifier in modifierKeys)
            {
                result += "+" + modifier;
            }

            foreach (var alternativeModifier in alternativelyModifierKeys)
            {
                result += "+" + alternativeModifier;
            }

            return result;
        }
        private bool ModifierActive(EventModifiers activeModifiers, KeyCode keyCode)
        {
            if (activeModifiers.Has (EventModifiers.FunctionKey))
            {
                //Remove modifier FUNCTIONKEY when using F-commands
                activeModifiers = activeModifiers.Remove (EventModifiers.FunctionKey);
            }
            var mods = modifierKeys;
            var alterMods = alternativelyModifierKeys;

            // An empty modifier list becomes a single default entry, EventModifiers.None, because
            // GenerateKeyFromList reads element 0.
            if (modifierKeys.Count() == 0)
            {
                mods = new EventModifiers[1];
            }

            if (alternativelyModifierKeys.Count() == 0)
            {
                alterMods = new EventModifiers[1];
            }

            var modifierKey = GenerateKeyFromList(mods);
            var alterModifierKey = GenerateKeyFromList(alterMods);

            // Command is stripped from both configured combinations before the comparison.
            if (modifierKey.Has(EventModifiers.Command))
            {
                modifierKey = modifierKey.Remove(EventModifiers.Command);
            }
            if (alterModifierKey.Has(EventModifiers.Command))
            {
                alterModifierKey = alterModifierKey.Remove(EventModifiers.Command);
            }

            // Either pair can match: the main modifiers with hotKey, or the alternative modifiers
            // with the alternative key. Each is checked against the current event's key code.
            if ((modifierKey.Is(activeModifiers) && hotKey == iGUIElement.e.keyCode) || (alterModifierKey.Is(activeModifiers) && alternativelyHotKey == iGUIElement.e.keyCode))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// ORs every entry into one flag set; for example, [Control, Shift] gives Control|Shift.
        /// The array must hold at least one entry, which ModifierActive ensures.
        /// </summary>
        private EventModifiers GenerateKeyFromList(EventModifiers[] mods)
        {
            var result = mods[0];
            if (mods.Count() > 1)
            {
                for (int i = 1; i < mods.Count(); i++)
                {
                    var modif = mods[i];
                    result |= modif;
                }
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Inverse view of Passive, whose getter is private.
        /// </summary>
        public virtual bool Interactable
        {
            get { return !Passive; }
            set { Passive = !value; }
        }

        public virtual bool Passive
        {
            private get { return _passive; }
            set
            {
                if (_passive == value)
                {
                    return;
                }
                _passive = value;
                // Setting passive always raises the callback with false. Clearing it raises the
                // callback with true only when the area is not blocked, since otherwise Active
                // stays false.
                if (Active == !value && changeAccessibilityCallback != null)
                {
                    changeAccessibilityCallback(Active);
                }
            }
        }

        public virtual bool Blocked
        {
            private get { return _blocked; }
            set
            {
                if (_blocked == value)
                {
                    return;
                }
                _blocked = value;
                // Same rule as Passive: blocking always notifies with false, and unblocking
                // notifies with true only when the area is not passive.
                if (Active == !value && changeAccessibilityCallback != null)
                {
                    changeAccessibilityCallback(Active);
                }
            }
        }
        /// <summary>
        /// Input is handled only when the area is neither passive nor blocked.
        /// </summary>
        public virtual bool Active
        {
            get { return !Passive && !Blocked; }
        }

        protected override void beforeDrawItems()
        {
            //if the element is clipped, begin a group using the element's rectangle
            if (this.clipChildren)
            {
                // Children then draw in coordinates relative to this rect, and anything outside it
                // is clipped. afterDrawItems closes the group under the same flag.
                GUI.BeginGroup(this.rect);
            }

            //___________________Our Custom Drawing_____________________
            customDraw();
        }

        protected override void afterDrawItems()
        {
            //if the element is clipped, end the group
            if (this.clipChildren)
            {
                GUI.EndGroup();
            }
        }

        /// <summary>
        /// Refreshes the area's rect and calculates all the real positions.
        /// </summary>
        public override void refreshRect()
        {
            // The area's own rect is computed first so the child items initialised below lay out
            // against the current container.
            refreshRectSelf();
            fetchItems(ignoreDisabledElements);

            beforeInitItems();
            initItems();
            afterInit();
            afterInitItems();

            if (OnRectWillRefresh != null)
            {
                OnRectWillRefresh();
            }

            // Computed again after OnRectWillRefresh, so any change its handlers make to position
            // or size shows up before OnRectDidRefresh.
            refreshRectSelf();

            if (OnRectDidRefresh != null)
            {
                OnRectDidRefresh();
            }
        }

        public event Action OnRectWillRefresh;
        public event Action OnRectDidRefresh;

        public void refreshRectSelf()
        {
            this.rect = generateRect(this.containerRect, this.positionAndSize);
            this.m_center = getRectCenter(this.rect);

            // Without a root, no DPI scaling is applied.
            var scaleFactor = root == null ? 1 : root.dpiScale;

            this.scaledRect = iGUIUtil.scaleRect(this.rect, Vector2.zero, scaleFactor);
            this.scaledCenter = iGUIUtil.scalePoint(this.m_center, Vector2.zero, scaleFactor);

            // For non-static rects, the scaled center is recomputed around the center of a
            // root-sized rect. That rect is shifted back by the scaled offset from the parent,
            // divided again by the DPI scale.
            if (!isRectStatic && root != null)
            {
                var parentDiff = iGUIUtil.scalePoint(getXYDiff(), Vector2.zero, scaleFactor);
     
                var containerRect = root.containerRect;

                containerRect.x = -parentDiff.x / root.dpiScale;
                containerRect.y = -parentDiff.y / root.dpiScale;

                this.scaledCenter = iGUIUtil.scalePoint(this.m_center, iGUIElement.getRectCenter(containerRect), scaleFactor);
            }
        }

        [HideInInspector]
        public event Action clickCallback;

        public void FireOnClick()
        {
            if (clickCallback != null)
            {
                clickCallback();
            }
        }

        [HideInInspector]
        public event Action<EventWrapper> clickCallbackWithDetails;

        public void FireOnClickWithDetails(EventWrapper e)
        {
            if (clickCallbackWithDetails != null)
            {
                clickCallbackWithDetails(e);
            }
        }

        [HideInInspector]
        public event Action doubleClickCallback;

        public void FireOnDoubleClick()
        {
            if (doubleClickCallback != null)
            {
                doubleClickCallback();
            }
        }

        /// <summary>
        /// Detects whether Area has any click handlers (eg. OnClick, OnDoubleClick)
        /// </summary>
        protected bool IsClicksHandlerPresent
        {
            get
            {
                return clickCallback != null || doubleClickCallback != null || clickCallbackWithDetails != null;
            }
        }

        /// <summary>
        /// The on external click.
        /// </summary>
        [HideInInspector]
        public event Action OnExternalClick;

        protected void FireOnExternalClick()
        {
            if (OnExternalClick != null)
            {
                OnExternalClick();
            }
        }

        [HideInInspector]
        public event Action<bool> changeAccessibilityCallback;

        [HideInInspector]
        public event Action onHot;

        [HideInInspector]
        public event Action onMouseUp;

        /// <summary>
        /// Time of the last single click or key press; a click within clickBetweenTime of it counts
        /// as a double click.
        /// </summary>
        private float lastClickTime;
        private const float clickBetweenTime = 0.3f;

        [SerializeField]
        private bool isModal;

        /// <summary>
        /// Absolute position at mouse down. A mouse up is not treated as a click if the area has
        /// moved since then, for example when its list scrolled.
        /// </summary>
        private Vector2 elementPositionOnMouseDown = Vector2.zero;
        /// <summary>
        /// Reset on each mouse down and set only when the press lands inside the rect. A release
        /// counts as a click only if this point lies in the rect.
        /// </summary>
        private Vector2 downEventMousePosition = Vector2.zero;

        /// <summary>
        /// When set, the click is raised on mouse down and mouse up is not queued. Otherwise mouse
        /// down only takes hot control and raises onHot.
        /// </summary>
        [SerializeField]
        private bool ProccessCkickOnMouseDown;
        /// <summary>
        /// Static, so shared by all areas. It is cleared at each MouseDown dispatch and set when
        /// ProcessClick handles a mouse down, which makes the next MouseUp skip queuing a second
        /// click.
        /// </summary>
        static bool WasLastMouseDownEventProcessed = false;

        protected virtual void EventDispatcher(EventType eventTypeForControl)
        {
            var mousePosition = iGUIElement.e.mousePosition;
            bool mouseOver = rect.Contains(mousePosition); 

            switch (eventTypeForControl)
            {
                case EventType.KeyDown:
                    #region KeyDown
                // A key press is queued only when all of these hold: a key code, a click handler,
                // an active area, a match with either hot key, no focused input field, and
                // matching modifiers.
                if(iGUIElement.e.keyCode == KeyCode.None || !IsClicksHandlerPresent)
                    {
                        break;
                    }

                if (!Active || (hotKey != iGUIElement.e.keyCode && alternativelyHotKey != iGUIElement.e.keyCode) || UIHelper.IsSomeInputFieldFocused)
                    {
                        break;
                    }

                    if (!ModifierActive(iGUIElement.e.modifiers, iGUIElement.e.keyCode))
                    {
                        break;
                    }

                    // The wrapper routes the queued event back into ProcessEvent on this area.
                    HotkeysController.Instance.QueueAction(new HotKeyWrapper(this), new EventWrapper(Event.current));
                    break;
                    #endregion
                case EventType.MouseDown:
                    // Cleared before the Active check, so every area resets the shared flag for
                    // each new press.
                    WasLastMouseDownEventProcessed = false;
                    downEventMousePosition = Vector2.zero;

                    if (!Active || ignoreMouseOver)
                    {
                        break;
                    }
                    
                    // If !mouseOver, then there must have been another external click somewhere on the application
                    // If MouseDown is outside the area, then there must have been also another external click.
                    if( ! mouseOver)
                        FireOnExternalClick();
                    
                    // An external click is raised even when no handlers are attached, but
                    // recording the press requires a handler or the modal flag.
                    if (!IsClicksHandlerPresent && !isModal)
                    {
                        break;
                    }
                    // Recorded even for presses outside the rect; only downEventMousePosition
                    // depends on the press being inside.
                    elementPositionOnMouseDown = this.getAbsoluteRect().position;

                    if(!mouseOver)
                    {
                        break;
                    }

                    this.downEventMousePosition = mousePosition;

                    LayoutManager.Instance.QueueEvent(this, new EventWrapper(Event.current));
                    break;
                case EventType.MouseUp:
                    if (!Active || ignoreMouseOver)
                    {
                        break;
                    }

                    // ProcessMouseUp
                    if (onMouseUp != null && (FocusManager.Instance.HotControl == Id || mouseOver))
                    {
                        // onMouseUp is raised for a release inside the rect, or for the hot
                        // control wherever it is released.
                        onMouseUp();
                    }
                    // A release outside gives up hot control; a release inside keeps it.
                    if (FocusManager.Instance.HotControl == Id && !mouseOver)
                    {
                        FocusManager.Instance.HotControl = 0;
                    }

                    if (!mouseOver)
                    {
                        break;
                    }

                    // The click was already handled on mouse down, either because of the setting
                    // or because a mouse-down click was processed.
                    if (ProccessCkickOnMouseDown || WasLastMouseDownEventProcessed)
                    {
                        break;
                    }

                    // The press must have started inside the rect; otherwise
                    // downEventMousePosition is still zero from the reset.
                    if(!rect.Contains(downEventMousePosition))
                    {
                        break;
                    }
                    
                    if (!IsClicksHandlerPresent && !isModal)
                    {
                        break;
                    }

                    LayoutManager.Instance.QueueEvent(this, new EventWrapper(Event.current));
                    break;
                case EventType.Ignore:
                    if (!Active || ignoreMouseOver)
                    {
                        break;
                    }

                    //If the element is not within the Screen.width and Screen.height - it should gain external click
                    //because it is not visible and mouseOver will not detect it anyway unless these calculations hit again.
                    if(iGUIElement.e.rawType == EventType.MouseDown)
                    {
                        // Unity filtered this mouse down away from the control, so the raw type is
                        // checked to still detect presses outside the rect.
                        bool rectRespondToMouseClick = rect.Contains (iGUIElement.e.mousePosition);
                        if(! rectRespondToMouseClick)
                        {
                            FireOnExternalClick();
                        }
                    }
                    break;
                    
            }
        }

        public virtual void ProcessEvent(EventWrapper current)
        {
            var type = current.Type;

            if (type == EventType.MouseDown)
            {
                // Mouse down makes this area the hot control, which the MouseUp dispatch later
                // relies on to raise onMouseUp and release hot control.
                FocusManager.Instance.HotControl = Id;

                //Proccessing click on mouse down or on mouse up
                if (ProccessCkickOnMouseDown)
                {
                    ProcessClick(current);
                }
                else if (onHot != null)   
                {
                    onHot();
                }
            }
            else if (type == EventType.MouseUp)
            {
                Vector2 currentPosition = this.getAbsoluteRect().position;
                // True when either coordinate differs from the position stored at mouse down; the
                // click is then dropped.
                var isEquals = !Mathf.Approximately(elementPositionOnMouseDown.x, currentPosition.x)
                    || !Mathf.Approximately(elementPositionOnMouseDown.y, currentPosition.y);
                if (isEquals)
                {
                    return;
                }

                ProcessClick(current);
            }
            else if (type == EventType.KeyDown)
            {
                ProcessKeyDown(current);

            }
        }

        /// <summary>
        /// Processes event on key down.
        /// </summary>
        /// <returns><c>true</c>, if key down was processed, <c>false</c> otherwise. Processing
        /// of key down event stops when the function returns a true value.</returns>
        protected virtual bool ProcessKeyDown(EventWrapper currentEvent)
        {
            // Stamps lastClickTime, so a mouse click within 0.3 seconds after a hot key counts as
            // a double click. Only clickCallback is raised, never the detailed one, and the result
            // is always true.
            lastClickTime = Time.realtimeSinceStartup;
            if (clickCallback != null)
            {
                clickCallback();
            }
            return true;
        }

        private bool AreModifiersPresent(EventModifiers activeModifiers)
        {
            // Only Shift, Control, Command or Alt count; FunctionKey and other flags do not.
            return activeModifiers.Has(EventModifiers.Shift) || activeModifiers.Has(EventModifiers.Control)
            || activeModifiers.Has(EventModifiers.Command) || activeModifiers.Has(EventModifiers.Alt);
        }

        /// <summary>
        /// Processes event on mouse up.
        /// </summary>
        /// <returns><c>true</c>, if the click was processed, <c>false</c> otherwise. Processing
        /// of click stops when the function returns a true value.</returns>
        protected virtual bool ProcessClick(EventWrapper currentEvent)
        {
            if(currentEvent.Type == EventType.MouseDown)
            {
                // Tells the coming MouseUp dispatch that this press already produced a click.
                WasLastMouseDownEventProcessed = true;
            }

            // Timing decides single or double click when no touch is active or Win7 touch input
            // exists; otherwise the tap count decides.
            if (TouchInput.touchCount < 1 || Win7TouchInput.IsExist)
            {
                // Example: a click at 5.0 s stores 5.0. A click at 5.2 s is 0.2 s later, under
                // 0.3, so it is a double click and lastClickTime becomes 0, which makes a third
                // click at 5.4 s a single click again.
                if (Time.realtimeSinceStartup - lastClickTime < clickBetweenTime)
                {
                    lastClickTime = 0;

                    if (doubleClickCallback != null)
                    {
                        doubleClickCallback();
                    }
                }
                else
                {
                    lastClickTime = Time.realtimeSinceStartup;

                    // With a modifier held, only clickCallbackWithDetails is raised. If it has no
                    // subscriber, nothing fires, not even clickCallback.
                    if (AreModifiersPresent(currentEvent.Modifiers))
                    {
                        if (clickCallbackWithDetails != null)
                        {
                            clickCallbackWithDetails(currentEvent);
                        }
                    }
                    else if (clickCallback != null)
                    {
                        clickCallback();
                    }
                }
            }
            else
            {
                TouchInput.Touch touch;
                if (!iGUIHelper.Touch(out touch))
                {
                    return false;
                }

                // A tap that ends more than 30 units from the press position is treated as a drag,
                // not a click.
                float delta = Vector2.Distance(downEventMousePosition, currentEvent.Position);
                if(delta > 30.0f)
                {
                    return false;
                }

                // A tap count of 2 raises the double-click callback; any other count takes the
                // single-click route.
                if (touch.tapCount != 2)
                {
                    if (AreModifiersPresent(currentEvent.Modifiers))
                    {
                        if (clickCallbackWithDetails != null)
                        {
                            clickCallbackWithDetails(currentEvent);
                        }
                    }
                    else if (clickCallback != null)
                    {
                        clickCallback();
                    }
                }
                else if (doubleClickCallback != null)
                {
                    doubleClickCallback();
                }
            }

            return true;

        }

        protected virtual int GenerateId()
        {
            // The id comes from Unity's GetControlID, keyed on hint, with FocusType.Passive.
            return GUIUtility.GetControlID(hint, IsClicksHandlerPresent || isModal ? FocusType.Passive : FocusType.Passive);
        }
    }
}
