/*
 * Abstract editable text control drawn with a Unity TextEditor through Visualizer.TextField.
 * EventDispatcher wraps KeyDown and MouseDown events and queues them on LayoutManager, and
 * ProcessEvent routes such wrappers to ProcessKeyDown or ProcessClick, while Repaint, MouseDrag
 * and MouseUp go straight through TextFieldBehaviour; these paths reach UnityEventDispatcher,
 * which draws the field and copies edited text into Value. Focus is held by the FocusManager
 * singleton, whose change event drives the focus callbacks and placeholder color. ValueSilent
 * turns null into empty and lets ShouldChangeValue veto changes, and optional hyperlink mode
 * colors URLs and opens them on click.
 */
namespace ui.text
{
    using System;
    using System.Text.RegularExpressions;

    using ui.common;

    using UnityEngine;

    using EventType = UnityEngine.EventType;

    public abstract class TextControl : Element
    {
        /// <summary>
        /// Stops edited text from reaching Value, and lets link clicks work even while focused,
        /// since the link checks bail out only for a focused, writable control.
        /// </summary>
        public bool readOnly;

        /// <summary>
        /// Passed to the editor; also selects height-based sizing, and top alignment when focused
        /// and clipped.
        /// </summary>
        protected bool multiline;

        /// <summary>
        /// Fired from OnFocusedControlChanged when this control gains focus; unFocusCallback below
        /// fires when it loses it.
        /// </summary>
        [NonSerialized, HideInInspector]
        public Action<TextControl> focusCallback;

        [NonSerialized, HideInInspector]
        public Action<TextControl> unFocusCallback;

        [NonSerialized, HideInInspector]
        public Action<TextControl> enterKeyCallback;

        /// <summary>
        /// Called after the key has been handed to the editor, so the handler already sees any edit
        /// in Value.
        /// </summary>
        [NonSerialized, HideInInspector]
        public Action<EventWrapper> keyPressedCallback;

        /// <summary>
        /// Fired only when the stored value really changed.
        /// </summary>
        [NonSerialized, HideInInspector]
        public Action<TextControl> valueChangeCallback;

        /// <summary>
        /// Fired when an assignment through Value differs from the current text but the stored text
        /// stays as it was, such as after a ShouldChangeValue veto. Assigning null to an already
        /// empty control also lands here, since null differs from the stored empty string.
        /// </summary>
        [NonSerialized, HideInInspector]
        public Action<TextControl> OnRejectValueChange;
        
        /// <summary>
        /// Receives the old and the new text and returns whether to accept; with several handlers,
        /// the delegate call yields only the last handler's result. Null new text has already
        /// become empty when this is asked.
        /// </summary>
        public event Func<string, string, bool> ShouldChangeValue;

        [NonSerialized]
        private string _value;

        /// <summary>
        /// Any negative value means no limit; Visualizer truncates the editor text to this many
        /// characters.
        /// </summary>
        [SerializeField]
        private int maxLength = -1;

        /// <summary>
        /// Applied in Awake only when no value is set yet, through ValueSilent so no change
        /// callback fires.
        /// </summary>
        [SerializeField]
        private string InitialValue = string.Empty;
        private IFormatProvider _formatProvider;

        /// <summary>
        /// Single GUIContent reused by Content; Visualizer writes edits into its text and
        /// UnityEventDispatcher reads them back.
        /// </summary>
        private GUIContent _content;
        
        /// <summary>
        /// Placeholder shown by VisibleText when the value is empty; it never becomes Value.
        /// </summary>
        [SerializeField]
        private string EmptyText = string.Empty;

        /// <summary>
        /// Used as label color while the value is empty and the control is not focused.
        /// </summary>
        [SerializeField]
        private Color EmptyTextColor = Color.gray;

        /// <summary>
        /// When true, focus selects all text instead of moving the cursor to the end; ignored on
        /// iPhone and Android.
        /// </summary>
        [SerializeField]
        private bool selectAllWhenFocused;

        /// <summary>
        /// Enables coloring of URLs in the visible text and opening them on click.
        /// </summary>
        [SerializeField]
        private bool Hyperlinks;

        /// <summary>
        /// Color UpdateTextColor restores whenever the placeholder color is not wanted; set in
        /// Awake, by LabelColor and by SetDefaultColor.
        /// </summary>
        [NonSerialized]
        private Color defaultTextColor = Color.black;

        /// <summary>
        /// Scratch content for RequiredHeight, so measuring does not allocate.
        /// </summary>
        private readonly GUIContent temporaryContent = new GUIContent();

        /// <summary>
        /// Sets the default color.
        /// </summary>
        /// <param name="col">The col.</param>
        public void SetDefaultColor(Color col)
        {
            // Only stores the color; labelColor picks it up at the next UpdateTextColor, on a
            // value or focus change.
            defaultTextColor = col;
        }

        public override string Title
        {
            get
            {
                return Value;
            }

            set
            {
                // Title is an alias of Value, so a different title goes through ShouldChangeValue
                // and the change callbacks.
                if (Value == value)
                {
                    return;
                }

                Value = value;
            }
        }

        public override int Id
        {
            get
            {
                return base.Id;
            }

            protected set
            {
                if (Id == value)
                {
                    return;
                }

                base.Id = value;
            }
        }

        public override Color LabelColor
        {
            get
            {
                return base.LabelColor;
            }

            set
            {
                base.LabelColor = value;
                // Keeping the color as the default lets UpdateTextColor restore it after the
                // placeholder color.
                defaultTextColor = value;
            }
        }

        // ********************** WINDOW EVENTS ********************************

        public override void onCreate()
        {
            base.onCreate();
            style = iGUI.iGUIElement.getCopyStyle("textField");
        }

        protected override void Awake()
        {
            base.Awake();
            shouldBeLocalized = false;

            // Captures the color set before play as the non-placeholder color.
            defaultTextColor = labelColor;

            if (string.IsNullOrEmpty(Value))
            {
                // Silent assignment: ShouldChangeValue is still consulted, but valueChangeCallback
                // is not fired.
                ValueSilent = InitialValue;
            }
        }

        protected override void Start()
        {
            base.Start();
        }

        protected override int GenerateId()
        {
            // The control ID keys the TextEditor state object shared by Editor and
            // Visualizer.TextField.
            const FocusType focusModeOutput = FocusType.Keyboard;
            return GUIUtility.GetControlID(hint, focusModeOutput);
        }

        protected virtual void OnEnable()
        {
            // Subscription happens only if the manager exists at enable time; if it is created
            // later, focus callbacks and placeholder color updates do not run for this control
            // until it is re-enabled.
            if (FocusManager.Instance != null)
            {
                FocusManager.Instance.OnFocusedControlChanged += OnFocusedControlChanged;
            }
        }

        protected virtual void OnDisable()
        {
            if (FocusManager.Instance != null)
            {
                FocusManager.Instance.OnFocusedControlChanged -= OnFocusedControlChanged;
            }
        }

        /// <summary>
        /// Unities the event dispatcher.
        /// </summary>
        /// <param name="current">The current.</param>
        protected virtual void UnityEventDispatcher(Event current)
        {
            // GUI.changed is cleared so that after drawing it reflects only this field's edit; the
            // saved flag is OR-ed back afterwards so earlier changes are not lost for outer code.
            var changed = GUI.changed;
            GUI.changed = false;

            var originalAlignment = style.alignment;
            // Only the vertical part of the alignment is forced to the top, keeping the horizontal
            // side; for example MiddleRight becomes UpperRight. The original alignment is restored
            // after drawing.
            if (Focused && IsClipped && multiline)
            {
                switch (originalAlignment)
                {
                    case TextAnchor.UpperLeft:
                    case TextAnchor.MiddleLeft:
                    case TextAnchor.LowerLeft:
                        style.alignment = TextAnchor.UpperLeft;
                        break;
                    case TextAnchor.UpperCenter:
                    case TextAnchor.MiddleCenter:
                    case TextAnchor.LowerCenter:
                        style.alignment = TextAnchor.UpperCenter;
                        break;
                    case TextAnchor.UpperRight:
                        style.alignment = TextAnchor.UpperRight;
                        break;
                    case TextAnchor.MiddleRight:
                        style.alignment = TextAnchor.UpperRight;
                        break;
                    case TextAnchor.LowerRight:
                        style.alignment = TextAnchor.UpperRight;
                        break;
                }
            }

            var oldColor = GUI.skin.settings.cursorColor;
            var keyboardControl = GUIUtility.keyboardControl;

            // Cursor color and Unity keyboard focus are set only for the draw call: keyboard
            // control is this Id while FocusManager reports this control focused, 0 otherwise, and
            // both are restored right after.
            GUI.skin.settings.cursorColor = labelColor;
            GUIUtility.keyboardControl = !Focused ? 0 : Id;

            var content = Content;

            // Visualizer edits content.text in place when a key changes the text.
            Visualizer.TextField(current, rect, Id, content, multiline, maxLength, style);

            GUIUtility.keyboardControl = keyboardControl;
            GUI.skin.settings.cursorColor = oldColor;
            style.alignment = originalAlignment;

            var controlChanged = GUI.changed;
            GUI.changed |= changed;

            // Edits reach Value only for a writable, active, focused control whose draw call
            // changed something. If ShouldChangeValue refuses the text, the next Content read puts
            // the old Value back, since a focused control shows Value.
            if (readOnly || !Active || !Focused || !controlChanged)
            {
                return;
            }

            Value = content.text;
        }

        // ***************************** WINDOW EVENTS ********************************
        public override void ProcessEvent(EventWrapper e)
        {
            // Only queued key and mouse presses are handled here; repaint and drag events come
            // through TextFieldBehaviour.
            switch (e.Type)
            {
                case EventType.KeyDown:
                    ProcessKeyDown(e);
                    break;
                case EventType.MouseDown:
                    ProcessClick(e);
                    break;
            }
        }

        protected override bool ProcessKeyDown(EventWrapper currentEvent)
        {
            if (!Active)
            {
                return false;
            }

            if (!Focused)
            {
                return false;
            }

            UnityEventDispatcher(currentEvent.Raw);

            if (keyPressedCallback != null)
            {
                keyPressedCallback(currentEvent);
            }

            return true;
        }

        protected override bool ProcessClick(EventWrapper currentEvent)
        {
            if (!Active || ignoreMouseOver)
            {
                return false;
            }

            var mousePosition = currentEvent.Position;
            var contains = rect.Contains(mousePosition);
            if (!contains)
            {
                return false;
            }

            // Link clicks are checked first and consume the click without focusing or moving the
            // cursor.
            var hyperlinkClicked = CheckHyperlinkClick(mousePosition);
            if (hyperlinkClicked)
            {
                return true;
            }

            var filelinkClicked = CheckFileLinkClick(mousePosition);
            if (filelinkClicked)
            {
                return true;
            }

            var shiftPressed = currentEvent.Modifiers.Has(EventModifiers.Shift);
            var controlPressed = currentEvent.Modifiers.Has(EventModifiers.Control);
            // A shift or control click does not take focus, but it is still passed to the editor
            // below.
            if (!shiftPressed && !controlPressed && !Focused)
            {
                focus();
            }

            UnityEventDispatcher(currentEvent.Raw);
            return true;
        }

        protected override void EventDispatcher(EventType eventTypeForControl)
        {
            if (!Visible)
            {
                return;
            }

            switch (eventTypeForControl)
            {
                case EventType.KeyDown:
                    // Key presses are queued only for an active, focused control.
                    if (!Active)
                    {
                        break;
                    }

                    if (!Focused)
                    {
                        break;
                    }

                    LayoutManager.Instance.QueueEvent(this, new EventWrapper(Event.current));
                    break;
                case EventType.MouseDown:
                    // A mouse press outside the rect drops focus even if the control is inactive
                    // or ignores mouse over; an active control then reports an external click
                    // instead of queuing the event.
                    if (Focused && !rect.Contains(e.mousePosition))
                    {
                        unFocus();
                    }

                    if (!Active || ignoreMouseOver)
                    {
                        break;
                    }

                    if (!rect.Contains(e.mousePosition))
                    {
                        FireOnExternalClick();
                        break;
                    }

                    LayoutManager.Instance.QueueEvent(this, new EventWrapper(Event.current));
                    break;
                case EventType.Ignore:
                    // A mouse press delivered with type Ignore is never queued, but when it lands
                    // outside the rect it still drops focus and reports an external click.
                    if (!Active || ignoreMouseOver || e.rawType != EventType.MouseDown)
                    {
                        break;
                    }

                    var contains = rect.Contains(e.mousePosition);
                    if (contains)
                    {
                        break;
                    }

                    if (Focused)
                    {
                        unFocus();
                    }

                    FireOnExternalClick();

                    break;
                default:
                    // Every other event type goes straight to TextFieldBehaviour, which acts only
                    // on Repaint, MouseDrag and MouseUp.
                    TextFieldBehaviour(e);
                    break;
            }
        }

        // ***************** PROPERTIES ********************
        public string Value
        {
            get
            {
                return ValueSilent;
            }

            set
            {
                // Before and after are compared because ValueSilent may ignore the assignment: a
                // real change fires valueChangeCallback, while a different value that was not
                // stored fires OnRejectValueChange.
                var tempValue = ValueSilent;

                ValueSilent = value;

                if (tempValue != ValueSilent)
                {
                    if (valueChangeCallback != null)
                    {
                        valueChangeCallback(this);
                    }
                }
                else if (tempValue != value)
                {
                    if (OnRejectValueChange != null)
                    {
                        OnRejectValueChange(this);
                    }
                }
            }
        }

        public string ValueSilent
        {
            get
            {                
                return _value;
            }

            set
            {
                // set to EMPTY, but not to NULL
                if (value == null)
                {
                    value = string.Empty;
                }

                // ignore the same (after NULL-checking)
                if (_value == value)
                {
                    return;
                }

                // The veto sees the old text and the null-normalized new text; a rejection leaves
                // the value, label color and title untouched.
                var validValue = ShouldChangeValue == null || ShouldChangeValue(_value, value);
                if (!validValue)
                {
                    return;
                }

                _value = value;

                // Color depends on emptiness, so it is refreshed with each stored change.
                UpdateTextColor();
                TitleSilence = value;
            }
        }

        public IFormatProvider FormatProvider
        {
            get
            {
                // Defaults to the invariant culture when none was set.
                return _formatProvider == null ? System.Globalization.CultureInfo.InvariantCulture : _formatProvider;
            }

            set
            {
                _formatProvider = value;
            }
        }

        static Regex fileRegex = new Regex(@"(?<hyperLink>\b((file)://)[^ |^\n]+\b)", RegexOptions.CultureInvariant);
        static Regex hyperLinkRegex = new Regex(@"(?<!<\s*(?:color)\b[^<]*)(\b((http|https|file)://|www\.)[^ |^\n]+\b)", RegexOptions.CultureInvariant);
        static Regex urlRegex = new Regex(@"(?<hyperLink>\b((http|https)://|www\.)[^ |^\n]+\b)", RegexOptions.CultureInvariant);
        static Regex fileInDoubleQuatesRegex = new Regex("\"file://.*?\"", RegexOptions.CultureInvariant);
        public override string VisibleText
        {
            get
            {
                // While focused the raw Value is shown, without placeholder, clipping or color
                // tags, so the editor works on the real text.
                return Focused ? Value : base.VisibleText;
            }

            protected set
            {
                // The argument is already a string, so the provider only matters if it supplies a
                // custom formatter.
                var text = string.Format(FormatProvider, "{0}", !string.IsNullOrEmpty(value) ? value : EmptyText);
                var visibleText = Clip(text);

                // Color tags are added after clipping, so clipping measures the plain text.
                _visibleText = Hyperlinks ? ConvertURLsToHyperlinks(visibleText) : visibleText;
            }
        }

        public virtual GUIContent Content
        {
            get
            {
                // The same GUIContent instance is returned each time, with its text refreshed from
                // VisibleText.
                var visibleText = VisibleText;

                if (_content == null)
                {
                    _content = new GUIContent(visibleText);
                }

                if (_content.text != visibleText)
                {
                    _content.text = visibleText;
                }

                return _content;
            }
        }

        public override void RefreshVisibleText()
        {
            // Runs the VisibleText setter, which applies placeholder, clipping and link coloring.
            VisibleText = Value;
        }

        private void UpdateTextColor()
        {
            // Outside play mode labelColor is left as set.
            if (!Application.isPlaying)
            {
                return;
            }

            // Placeholder color applies only when the value is empty and the control is not
            // focused; a focused empty field shows the default color.
            if (!Focused && string.IsNullOrEmpty(Value))
            {
                labelColor = EmptyTextColor;
            }
            else
            {
                labelColor = defaultTextColor;
            }
        }

        public bool IsMouseOver
        {
            get
            {
                return iGUI.iGUIRoot.mouseOverElement == this;
            }
        }

        public TextEditor Editor
        {
            get
            {
                // Same state object Visualizer.TextField fetches with this Id, so cursor and
                // selection set here are seen when the field is drawn.
                return GUIUtility.GetStateObject(typeof(TextEditor), Id) as TextEditor;
            }
        }

        // ********************** REQUIRED HEIGHT ***********************
        public float RequiredHeight()
        {
            // A single-line field keeps its current height; a multiline field measures Value, not
            // the visible text, at the current width.
            if (!multiline)
            {
                return rect.height;
            }

            temporaryContent.text = Value;
            return style.CalcHeight(temporaryContent, rect.width);
        }
        // ************************ CONTROL *****************************
        private void TextFieldBehaviour(Event current)
        {
            UpdateCursorOnTablets();

            // Only these event types are drawn or edited immediately; key and mouse presses are
            // queued by EventDispatcher instead.
            switch (current.type)
            {
                case EventType.Repaint:
                case EventType.MouseDrag:
                case EventType.MouseUp:
                    UnityEventDispatcher(current);
                    break;
            }
        }

        private void UpdateCursorOnTablets()
        {
            if (!TouchInput.TouchablePlatform || Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
            {
                return;
            }
        }

        // ************************ CONTROL METHODS ***********************
        /// <summary>
        /// Focus this control.
        /// </summary>
        public void focus()
        {
            // Inactive controls cannot take focus.
            if (!Active)
            {
                return;
            }

            FocusManager.Instance.FocusedControl = this;
            // Binds the shared editor state to this control before the cursor is placed.
            Editor.controlID = Id;

            // On iPhone and Android focus is set but the cursor and selection are left as they
            // were.
            if ((Application.platform == RuntimePlatform.IPhonePlayer) || (Application.platform == RuntimePlatform.Android))
            {
                return;
            }

            if (!selectAllWhenFocused)
            {
                Editor.MoveTextEnd();
            }
            else
            {
                Editor.SelectAll();
            }
        }

        public virtual void unFocus()
        {
            // Only clears focus held by this control, so calling it on an unfocused control never
            // takes focus away from another one.
            if (!Focused)
            {
                return;
            }

            FocusManager.Instance.FocusedControl = null;
        }

        public bool Focused
        {
            get
            {
                // False when no FocusManager exists.
                return FocusManager.Instance != null && FocusManager.Instance.FocusedControl == this;
            }
        }

        private void OnFocusedControlChanged(TextControl previous, TextControl current)
        {
            // If previous and current are both this control, only unFocusCallback runs.
            if (previous == this)
            {
                if (unFocusCallback != null)
                {
                    unFocusCallback(this);
                }
            }
            else if (current == this)
            {
                if (focusCallback != null)
                {
                    focusCallback(this);
                }
            }

            // Placeholder color depends on focus, so both gaining and losing focus refresh it.
            if (previous == this || current == this)
            {
                UpdateTextColor();
            }
        }

        // ***************************** define virtual methods ******************************************
        protected override Vector2 CalculateMinSize(GUIContent content, float maxWidth, ref Vector2 size)
        {
            // Wrapped or multiline text takes the full available width and grows in height;
            // single-line text takes its minimum width, and the reported maximum width overwrites
            // the local maxWidth.
            if (style.wordWrap || multiline)
            {
                size.x = maxWidth;
                size.y = style.CalcHeight(content, maxWidth);
            }
            else
            {
                style.CalcMinMaxWidth(content, out size.x, out maxWidth);
                size.y = style.CalcHeight(content, size.x);
            }

            return size;
        }

        protected override bool MatchSize(Vector2 textSize, Vector2 elementSize)
        {
            // Fit is checked on height for wrapped text and on width otherwise, with Approximately
            // so that, for instance, 100.00001 against 100 still counts as a fit.
            if (style.wordWrap || multiline)
            {
                return textSize.y < elementSize.y || Mathf.Approximately(textSize.y, elementSize.y);
            }

            return textSize.x < elementSize.x || Mathf.Approximately(textSize.x, elementSize.x);
        }

        // ***************** HYPERLINKS ********************
        private bool CheckHyperlinkClick(Vector2 mousePosition)
        {
            // While the field is being edited, clicks position the cursor instead of following
            // links.
            if (Focused && !readOnly)
            {
                return false;
            }

            if (string.IsNullOrEmpty(Value) || !Hyperlinks)
            {
                return false;
            }

            // The index is taken over the raw Value, not the colored visible text, and a click
            // past the last character finds no link.
            var index = style.GetCursorStringIndex(rect, new GUIContent(Value), mousePosition);
            if (index < 0 || index >= Value.Length)
            {
                return false;
            }

            var hyperlink = GetHyperlink(Value, index);
            if (string.IsNullOrEmpty(hyperlink))
            {
                return false;
            }

            aux.UnityHelpers.OpenURL(hyperlink);
            return true;
        }

        private bool CheckFileLinkClick(Vector2 mousePosition)
        {
            if (Focused && !readOnly)
            {
                return false;
            }

            if (string.IsNullOrEmpty(Value) || !Hyperlinks)
            {
                return false;
            }

            var index = style.GetCursorStringIndex(rect, new GUIContent(Value), mousePosition);
            if (index < 0 || index >= Value.Length)
            {
                return false;
            }

            var hyperlink = GetFilelink(Value, index);
            if (string.IsNullOrEmpty(hyperlink))
            {
                return false;
            }

            try
            {
                aux.DocumentHelper.Preview(hyperlink);
            }
            catch (Exception e)
            {
                // A failed preview is logged and the click falls through to focusing and the
                // editor.
                Debug.Log("Error while opening file: " + hyperlink + " " + e.Message);
                return false;
            }

            return true;
        }

        private static string GetFilelink(string input, int index)
        {
            // An index equal to the length passes this check, but no match can contain it, so the
            // result is empty.
            if (string.IsNullOrEmpty(input) || index < 0 || index > input.Length)
            {
                return string.Empty;
            }

            // Quoted file links take priority and are returned with their quotes; an unquoted file
            // link is tried only if no quoted one covers the index.
            var doubleQuateMatches = fileInDoubleQuatesRegex.Matches(input);
            foreach (Match match in doubleQuateMatches)
            {
                if (!match.Success)
                {
                    continue;
                }

                // The index must fall within match.Index up to but not including match.Index +
                // match.Length; for a match at 10 of length 8, indices 10 to 17 hit it.
                var indexInMatch = index - match.Index;
                if (indexInMatch < 0 || indexInMatch >= match.Length)
                {
                    continue;
                }

                var clickedHyperlink = match.Value;
                Debug.Log("clicked file: " + clickedHyperlink + "\n" + "  index: " + index);

                return clickedHyperlink;
            }

            //file://
            var matches = fileRegex.Matches(input);
            foreach (Match match in matches)
            {
                if (!match.Success)
                {
                    continue;
                }

                var indexInMatch = index - match.Index;
                if (indexInMatch < 0 || indexInMatch >= match.Length)
                {
                    continue;
                }

                var clickedHyperlink = match.Value;
                DebugConsole.Log("cliked file: {0}, index: {1}", clickedHyperlink, index);

                return clickedHyperlink;
            }

            return string.Empty;
        }

        private static string GetHyperlink(string input, int index)
        {
            if (string.IsNullOrEmpty(input) || index < 0 || index > input.Length)
            {
                return string.Empty;
            }

            // Only http, https and www links match here; file links are handled by GetFilelink.
            var matches = urlRegex.Matches(input);
            foreach (Match match in matches)
            {
                if (!match.Success)
                {
                    continue;
                }

                var indexInMatch = index - match.Index;
                if (indexInMatch < 0 || indexInMatch >= match.Length)
                {
                    continue;
                }

                var clickedHyperlink = AddHttpToHyperlinks(match.Value);

                return clickedHyperlink;
            }

            return string.Empty;
        }

        private static string AddHttpToHyperlinks(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            // Running the URL pattern over the single match rewrites it through
            // AddHttpMatchDelegate.
            return urlRegex.Replace(input, AddHttpMatchDelegate);
        }

        private static string ConvertURLsToHyperlinks(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            var isFile = fileInDoubleQuatesRegex.IsMatch(input);
            if (isFile)
            {
                input = fileInDoubleQuatesRegex.Replace(input, ConvertUrlsMatchDelegate);
            }

            return hyperLinkRegex.Replace(input, ConvertUrlsMatchDelegate);
        }

        private static string AddHttpMatchDelegate(Match m)
        {
            const string HttpPrefix = "http://";
            return !m.Value.StartsWith("www.") ? m.Value : string.Format("{0}{1}", HttpPrefix, m.Value);
        }

        private static string ConvertUrlsMatchDelegate(Match m)
        {
            return string.Format("<color=blue>{0}</color>", m.Value);
        }

        public void SetAnchor(iGUI.iGUIElement anchor, bool centerOnElement = false)
        {
        }
    }
}
