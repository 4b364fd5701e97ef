#region Usings

using System;
using System.Collections.Generic;
using services;
using project.settings;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project;

#endregion

namespace ui5
{
  public sealed class LineFoldingInputController : MonoBehaviour
  {
    [SerializeField]
    private ExtendableInputField inputField;

    [SerializeField]
    private IntelliSenceUserController intelliSenceController;

    [NonSerialized]
    private ScrollRect scrollRect;

    [NonSerialized]
    private RectTransform rectTransform;

    public string InputValue
    {
      get
      {
        return inputField.text;
      }
      private set
      {
        inputField.text = value;
      }
    }

    private bool _isFocused;
    public bool IsFocused
    {
      get
      {
        return _isFocused;
      }
      set
      {
        if (_isFocused == value)
          return;

        _isFocused = value;
        // Focus and visibility are linked: the input object is active only while focused.
        gameObject.SetActive(_isFocused);

        Refresh();
      }
    }

    #region Checks of external events...

    /// <summary>
    /// Lets the owner mark extra regions as internal: returning false means the click is not
    /// external.
    /// </summary>
    public event Func<Vector3, bool> ExternalClickChecker;

    private bool IsExternalClick
    {
      get
      {
        //clickCheck///
        if (!InputHelper.DoesAnyClickActivityPresent)
          return false;

        Vector3 mousePosition = Input.mousePosition;
        if (RectTransformUtility.RectangleContainsScreenPoint(rectTransform, mousePosition))
          return false;

        if (intelliSenceController.IsVisible && RectTransformUtility.RectangleContainsScreenPoint(intelliSenceController.ContentHolder, mousePosition))
          return false;

        if (ExternalClickChecker != null && !ExternalClickChecker(mousePosition))
          return false;

        return true;
      }
    }
    #endregion

    #region ControllerLifeCycleCalls

    ///<remarks>callend from parent lifecycle</remarks>
    public void ViewWillAppear()
    {
      intelliSenceController.Anchor = transform as RectTransform;
      intelliSenceController.LicenseManager = ProjectRights.LicenseManagerInstance;
    }

    ///<remarks>callend from parent lifecycle</remarks>
    public void ViewDidAppear()
    {
    }

    ///<remarks>callend from parent lifecycle</remarks>
    public void ViewWillDisappear()
    {
      intelliSenceController.LicenseManager = null;
    }

    ///<remarks>callend from parent lifecycle</remarks>
    public void ViewDidDisappear()
    {
    }

    #endregion

    public void Refresh()
    {
      if (rectTransform == null)
        rectTransform = transform as RectTransform;

      if (!rectTransform.IsVisible())
        return;

      // Keeps the input after the chips so it always sits at the end of the last row.
      transform.SetAsLastSibling();

      if (scrollRect != null && IsFocused)
        scrollRect.SetBottomOffset(0f);

      if (IsFocused)
        ActivateInputField();
    }

    public event Action OnEditingWasEnded;
    private void FireOnEditingWasEnded()
    {
      if (OnEditingWasEnded != null)
        OnEditingWasEnded();
    }

    public event Action OnRemoveElement;

    public void Reset()
    {
      InputValue = string.Empty;
      IsFocused = false;
    }

    #region Input handling: keys, apply, remove....
    private void OnUserWasSelectedHandler(TeamUser user)
    {
      // Fills the input with the picked e-mail and commits it; focus is asked for again because
      // the commit resets the input and drops focus.
      InputValue = user.EMail;
      FireOnEditingWasEnded();
      IsFocused = true;
    }

    public void TryFormInviteeFromInput()
    {
      FireOnEditingWasEnded();
    }
    #endregion

    #region Unity...
    private void Awake()
    {
      // Starts from the object's active state so the first IsFocused assignment is compared with
      // the real state.
      _isFocused = gameObject.activeSelf;
    }

    private void Start()
    {
      rectTransform = transform as RectTransform;
      scrollRect = GetComponentInParent<ScrollRect>();
      inputField.OnUpdateSelectedExternal += OnUpdateSelected;
    }

    private void OnEnable()
    {
      intelliSenceController.OnUserWasSelected += OnUserWasSelectedHandler;
      inputField.onValueChanged.AddListener(ChangeValueHandler);
    }

    private void OnDisable()
    {
      intelliSenceController.OnUserWasSelected -= OnUserWasSelectedHandler;
      inputField.onValueChanged.RemoveListener(ChangeValueHandler);

      // Losing the enabled state also drops focus; SetActive(false) on an object already going
      // inactive changes nothing.
      IsFocused = false;
    }

    private void LateUpdate()
    {
      if (!rectTransform.IsVisible())
        return;

      ProceedInputEvents();

      // Android is skipped, most likely so the soft keyboard is not reopened; elsewhere focus is
      // forced back unless the click was external.
      if (Application.platform != RuntimePlatform.Android 
        && !IsExternalClick 
        && IsFocused 
        && !inputField.isFocused)
        ActivateInputField();
    }

    private void ProceedInputEvents()
    {
      // A click outside commits whatever was typed as invitees.
      if (IsExternalClick)
        TryFormInviteeFromInput();
    }

    ////softkeyboard hide call is mobilesafe
    ///////LateUpdate is most safe
    ////////KeyboardEvents is the best - to stop event on exit
    private bool KeyPressed(Event evt)
    {
      // On mobile every key is passed through without handling.
      if (Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android)
        return true;

      //Up, Down - IntelliSense arrow events
      switch (evt.keyCode)
      {
        case KeyCode.UpArrow:
        case KeyCode.DownArrow:
          {
            bool wasVisible = intelliSenceController.IsVisible;
            // Arrows go to the suggestion list only while it is shown; the event is used so the
            // caret does not move.
            if(wasVisible)
              evt.Use();//to avoid IntelliSense arrow move in the input field
            return true;
          }
      }

      switch (evt.keyCode)
      {
        case KeyCode.Backspace:
          {
            // Backspace in an empty input removes the last chip instead of editing text.
            if (string.IsNullOrEmpty(inputField.text) && OnRemoveElement != null)
            {
              OnRemoveElement();
              evt.Use();
              return false;
            }
            return true;
          }
        case KeyCode.KeypadEnter:
        case KeyCode.Return:
        case KeyCode.Space:
        case KeyCode.Semicolon:
        case KeyCode.Comma:
          {
            // Separator keys accept the highlighted suggestion if there is one, otherwise they
            // commit the typed text.
            if (intelliSenceController.HighlightedModel != null)
              OnUserWasSelectedHandler(intelliSenceController.HighlightedModel.User);
            else
            {
              TryFormInviteeFromInput();
              IsFocused = true;
            }
            evt.Use();
            return false;
          }
        case KeyCode.Escape:
          {
            FireOnEditingWasEnded();
            evt.Use();
            return false;
          }
      }

      return true;
    }

    private void ActivateInputField()
    {
      StartCoroutine(ActivateInputFieldWithDelay(0f));
    }

    private System.Collections.IEnumerator ActivateInputFieldWithDelay(float seconds)
    {
      if (!Mathf.Approximately(seconds, 0f))
      {
        yield return new WaitForSecondsRealtime(seconds);

        if (!IsFocused)
          yield break;
      }

      
      // Runs at once when the delay is 0; the IsFocused recheck applies only after a real wait.
      inputField.ActivateInputField();

      // The scroll offset is set one frame later, after the field has activated and the layout has
      // updated.
      yield return null;

      if (scrollRect != null)
        scrollRect.SetBottomOffset(0f);
    }
    #endregion

    #region InputField Events handling

    private void ChangeValueHandler(string value)
    {
      // Suggestions are fed only while focused, so filling the input in code while unfocused does
      // not open them.
      intelliSenceController.InputValue = IsFocused ? value : string.Empty;
    }

    ///<remarks>
    ///Launched during UnityEngine.EventSystems.StandaloneInputModule.Process()
    ///Due to lock mechanism - it is possible to read only KeyDown & KeyUp events
    ///But i want to have KeyPressed events also. If i not told correct event type, than system will return a list with single KeyDown event
    ///actually, there is KeyDown event for every KeyPressed event already
    ///on mobile the android key pressed event and IL2CPP is buggy.
    ///So i activate keypressed only for the web & native standalones
    ///</remarks>
    private IList<Event> OnUpdateSelected(UnityEngine.EventSystems.BaseEventData eventData)
    {//i have to ignore the event cycle at all if it is true
     //i would like to prevent all of key & action in case when i have to show something new
     //but i can't, it is internal listener. So, i will ignore keypressed

      if (Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android)
        return null;

      if (!inputField.isFocused)
        return null;

      int count = Event.GetEventCount();
      if (count == 0)
        return null;
      
      List<Event> events = new List<Event>(count);
      Event evt = null;
      // Drains Unity's whole event queue; non-KeyDown events are dropped, and unused key events
      // are handed back to the field.
      while (Event.PopEvent(evt = new Event()))
      {
        if (evt.rawType != EventType.KeyDown)
          continue;

        bool keyUpdate = KeyPressed(evt);
        if (evt.type == EventType.Used)
        {
          // A key this controller used ends processing: null is returned and any keys still queued
          // are discarded.
          if (!keyUpdate)
            return null;
        }
        else
          events.Add(evt);
      }

      return events;
    }

    #endregion
  }
}
