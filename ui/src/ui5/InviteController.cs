/*
 * Builds a list of invitee email chips placed in a wrapping layout ahead of a text input. Typed
 * text is split on separators and matched against an email pattern. It is checked against the
 * licence manager's user map and turned into TeamUser objects, and each acceptable one becomes an
 * InviteePresentationController. After an add or removal, every element is renumbered and
 * repainted, the input is moved after them, and the view scrolls to the bottom one frame later.
 * Start must run before input events arrive, since it wires editing-ended, backspace removal,
 * external-click checks and row-count resizing. The host form drives the View* lifecycle calls.
 */
#region Usings

using System;
using System.Collections.Generic;
using aux;
using JetBrains.Annotations;
using project.settings;
using services;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static ralveto.Project;

#endregion

namespace ui5
{
  public sealed class InviteController : Selectable
  {
    #region Constants

    /// <summary>
    /// Resize clamps the height to between 1 and maxRowCount rows of this size, so from 30 to 90.
    /// </summary>
    private const float rowHaight = 30f;

    private const int maxRowCount = 3;

    #endregion

    #region Static: ...

    private static char[] splitSymbols = new[] { ',', ' ', ';','<','>'};

    #endregion

    #region Fields

    [SerializeField]
    private LineFoldingLayoutGroup elementsContainer;

    [SerializeField]
    private LineFoldingInputController lineFoldingInputController;

    [SerializeField]
    private InviteeView elementPrefab;

    [SerializeField]
    private FocusedScrollRect scrollRect;

    [SerializeField]
    private IntelliSenceUserController intelliSenceController;

    [NonSerialized]
    private LayoutElement layoutElement;

    [NonSerialized]
    private RectTransform rectTransform;

    [SerializeField]
    private Button inviteElement;

    #endregion

    #region Interface: IInviteView

    /// <summary>
    /// Invoked after AddInvitee accepts at least one user, after RemoveAll, and after a
    /// single-element removal, but not after the batch RemoveInvitee overload.
    /// </summary>
    public Action OnAnyInviteePresentWasChanged;

    #endregion

    private List<InviteePresentationController> elements = new List<InviteePresentationController>();
    /// <summary>
    /// TryAddInvitee pre-increments this counter for each new element. RefreshView resets it and
    /// numbers the elements 0 to n-1, leaving it equal to the count.
    /// </summary>
    private int siblingIndexOfLastElement = 0;

    public bool IsAnyInviteePresent
    {
      get
      {
        return elements.Count > 0;
      }
    }

    public List<string> GetInvitees()
    {
      // Flushes text still sitting in the input: this fires OnEditingWasEnded, which Start wires
      // to AddInviteeFromInput, so an address typed but not confirmed is included.
      lineFoldingInputController.TryFormInviteeFromInput();
      List<string> invitees = new List<string>();
      if (elements != null)
        foreach (InviteePresentationController eListValue in elements)
        {
          if (eListValue == null || eListValue.RawData == null || string.IsNullOrEmpty(eListValue.RawData.EMail))
            continue;

          invitees.Add(eListValue.RawData.EMail);
        }

      return invitees;
    }

    #region Private: Get/Remove/Add.... invitees...

    private void AddInviteeFromInput()
    {
      List<string> emails;

      // The bool result is not used. For empty input emails stays null, and AddInvitee returns at
      // its null check.
      TryGetEmails(lineFoldingInputController.InputValue, out emails);

      AddInvitee(emails);
    }

    public void AddInvitee(List<string> emails)
    {
      using (new ActionDisposer(ResetLineFoldingInputController))
      {
        if (emails == null)
          return;

        bool wasAnyAddAction = false;
        List<TeamUser> users = TurnEmailsIntoUsers(emails);
        foreach (var user in users)
        {
          // The |= operator doesn't short-circuit, so every user is attempted and the flag is true
          // if any was accepted.
          wasAnyAddAction |= TryAddInvitee(user);
        }

        if (wasAnyAddAction)
        {
          if (OnAnyInviteePresentWasChanged != null)
            OnAnyInviteePresentWasChanged();

          RefreshView();
          RefreshScroll();
        }
      }
    }

    private List<TeamUser> TurnEmailsIntoUsers(List<string> emails)
    {
      // Null entries are dropped. If the manager is missing, users stays an empty dictionary and
      // every address becomes a new TeamUser. The ConvertAll branch runs only when UsersMap itself
      // is null.
      emails = emails.FindAll(e => e != null);
      Dictionary<string, TeamUser> users = new Dictionary<string, TeamUser>();

      var manager = ProjectRights.LicenseManagerInstance;
      if (manager != null)
        users = manager.UsersMap;

      List<TeamUser> result = new List<TeamUser>();
      if (users != null)
      {
        foreach (var email in emails)
        {
          TeamUser user = null;
          // A known licence user reuses the map's TeamUser so its full name is kept; an unknown
          // address gets a bare TeamUser.
          if (users.TryGetValue(email, out user))
            result.Add(user);
          else
            result.Add(new TeamUser(email));
        }
      }
      else
        result = emails.ConvertAll(email => new TeamUser(email));

      return result;
    }

    private bool TryAddInvitee([NotNull]TeamUser inviteeModel)
    {
      // There are three rejections: an empty email, the current account's own address, and an
      // email already in the list, which is compared as an exact string so different casing counts
      // as distinct.
      if (string.IsNullOrEmpty(inviteeModel.EMail))
        return false;

      if (AccountController.IsSelf(inviteeModel.EMail)) //selfcheck
        return false;

      if (elements.Exists(e => e.RawData != null && e.RawData.EMail == inviteeModel.EMail))//dublicatecheck
        return false;

      InviteePresentationController controller = new InviteePresentationController(inviteeModel, ++siblingIndexOfLastElement);
      controller.OnDeleteWasClicked += RemoveInvitee;
      // The chip is painted as soon as it is accepted; AddInvitee's RefreshView then renumbers and
      // repaints all elements.
      controller.Repaint(elementPrefab, elementsContainer.transform, 0f);

      elements.Add(controller);

      return true;
    }

    public void RemoveAll()
    {
      var countBeforeRemove = elements.Count;
      if (countBeforeRemove == 0)
        return;

      // Each controller is released before the list drops its reference.
      Release();

      elements.Clear();

      RefreshView();
      RefreshScroll();

      if (OnAnyInviteePresentWasChanged != null)
        OnAnyInviteePresentWasChanged();
    }

    public void RemoveInvitee(IEnumerable<string> emails)
    {
      if (emails == null)
        return;

      // The count comparison below skips the refresh when none of the emails matched an element.
      int countBeforeRemove = elements.Count;

      foreach (string email in emails)
      {
        if (string.IsNullOrEmpty(email))
          continue;

        // Find returns the first element with this exact email, and that one is removed.
        InviteePresentationController inviteeController = elements.Find(controller => controller.RawData.EMail == email);
        if (inviteeController == null)
          continue;

        inviteeController.Release();
        elements.Remove(inviteeController);
      }

      if (countBeforeRemove != elements.Count)
      {
        RefreshView();
        RefreshScroll();
      }
    }

    public void RemoveInvitee(string email)
    {
      if (string.IsNullOrEmpty(email))
        return;

      InviteePresentationController inviteeController = elements.Find(controller => controller.RawData.EMail == email);

      // A miss gives null, which the private overload ignores.
      RemoveInvitee(inviteeController);
    }

    public void RemoveLastInvitee()
    {
      if (elements == null || elements.Count == 0)
        return;

      // The last element is the chip just before the input. This runs through OnRemoveElement when
      // Backspace is pressed in an empty input.
      InviteePresentationController controller = elements[elements.Count - 1];

      RemoveInvitee(controller);
    }

    /// <summary>
    /// This overload is also each controller's OnDeleteWasClicked handler, wired in TryAddInvitee.
    /// </summary>
    private void RemoveInvitee(InviteePresentationController sender)
    {
      if (sender == null)
        return;

      int countBeforeRemove = elements.Count;

      sender.Release();

      // Remove returns false for a controller not in the list; then there is no refresh, and the
      // count check below suppresses the event.
      if (elements.Remove(sender))
      {
        RefreshView();
        RefreshScroll();
      }

      if (countBeforeRemove != elements.Count && OnAnyInviteePresentWasChanged != null)
        OnAnyInviteePresentWasChanged();
    }

    private bool TryGetEmails(string input, out List<string> emails)
    {
      emails = null;

      if (string.IsNullOrEmpty(input))
        return false;

      string[] inputSplitted = input.Split(splitSymbols);
      string rejectedInput = string.Empty;
      string rejectedInput2 = string.Empty;
      emails = new List<string>(inputSplitted.Length);

      var users = ProjectRights.LicenseManagerInstance == null ? null:ProjectRights.LicenseManagerInstance.UsersMap;

      foreach (string rawValue in inputSplitted)
      {
        string value = rawValue.TrimStart(new[] { ' ' }).TrimEnd(new[] { ' ' });
        // The pattern needs characters, "@", characters, a dot and more characters, so "x@y"
        // fails; the matched part, not the whole token, is taken as the email.
        System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(value, @"(?<email>[^,;\s]+@[^,;\s]+\.[^,;\s]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        System.Text.RegularExpressions.Group emailGroup = !match.Success ? null : match.Groups["email"];
        string email = emailGroup != null && emailGroup.Success ? emailGroup.Value :string.Empty;
        
        if (!string.IsNullOrEmpty(email))
        {
          TeamUser user;
          if (users == null || users.TryGetValue(email, out user) || intelliSenceController.CanInviteNewLicenseUsers)
            emails.Add(email);
          else
            rejectedInput2 += string.Format("{0}'{1}'", !string.IsNullOrEmpty(rejectedInput2) ? ", ":string.Empty, email);
        }
        else if (!string.IsNullOrEmpty(value))
          rejectedInput += string.Format("{0}'{1}'", !string.IsNullOrEmpty(rejectedInput) ? ", ":string.Empty, value);
      }

      // The trace is cleared on every parse, so earlier rejection messages vanish even when
      // nothing is rejected now.
      Trace.Clear();

      if (!string.IsNullOrEmpty(rejectedInput))
      {
        string message = string.Format(UserText.GetLocalizedString("Input values {0} were rejected. Only emails are accepted."), MessageController.ColoriseWithWhite(rejectedInput));
        Trace.Error(message);
      }

      if (!string.IsNullOrEmpty(rejectedInput2))
      {
        string message = string.Format(UserText.GetLocalizedString("Input values {0} were rejected. You can only invite members of this project's license."), MessageController.ColoriseWithWhite(rejectedInput2));
        Trace.Error(message);
      }

      // The result is true only when at least one address was accepted.
      return emails.Count > 0;
    }

    /// <summary>
    /// Start wires this as the IntelliSense controller's IsUserInInviteeList check.
    /// </summary>
    private bool IsUserInInviteeList(string email)
    {
      foreach (var element in elements)
      {
        if (element.RawData.EMail == email)
          return true;
      }

      return false;
    }
    #endregion

    #region ControllerLifeCycleCalls

    ///<remarks>callend from form lifecycle</remarks>>
    public void ViewWillAppear()
    {
      lineFoldingInputController.ViewWillAppear();
    }

    ///<remarks>callend from form lifecycle</remarks>>
    public void ViewDidAppear()
    {
      RefreshView();

      lineFoldingInputController.ViewDidAppear();
    }

    ///<remarks>callend from form lifecycle</remarks>>
    public void ViewWillDisappear()
    {
      lineFoldingInputController.ViewWillDisappear();
    }

    ///<remarks>callend from form lifecycle</remarks>>
    public void ViewDidDisappear()
    {
      lineFoldingInputController.ViewDidDisappear();
    }

    #endregion

    private void Resize()
    {
      // Examples: 0 rows give 30, which the lower clamp sets; 2 rows give 60; 5 rows are capped at
      // 90.
      float desiredHeight = elementsContainer.RowCount * rowHaight;
      desiredHeight = Mathf.Max(desiredHeight, rowHaight);
      desiredHeight = Mathf.Min(desiredHeight, rowHaight * maxRowCount);

      // With a LayoutElement the parent layout applies the height through minHeight; otherwise the
      // rect is sized directly.
      if (layoutElement != null)
        layoutElement.minHeight = desiredHeight;
      else
        rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, desiredHeight);
    }

    private System.Collections.IEnumerator RefreshScrollNextFrame()
    {
      // Waiting until the end of the frame lets the layout settle first; a normalized position of
      // 0 is the bottom, where the input sits.
      yield return new WaitForEndOfFrame();

      scrollRect.verticalNormalizedPosition = 0f;
    }

    private void RefreshScroll()
    {
      if (!IsVisible)
        return;

      StartCoroutine(RefreshScrollNextFrame());
    }

    #region Unity

    public bool IsVisible
    {
      get
      {
        return elementsContainer.IsVisible();
      }
    }

    public void RefreshView()
    {
      // Elements are renumbered in list order starting from 0. Then
      // lineFoldingInputController.Refresh moves the input after them with SetAsLastSibling.
      siblingIndexOfLastElement = 0;

      foreach (var element in elements)
      {
        element.SiblingIndex = siblingIndexOfLastElement++;
        element.Repaint(elementPrefab, elementsContainer.transform, 0f);
      }

      lineFoldingInputController.Refresh();
    }

    public void Release()
    {
      foreach (var item in elements)
        item.Release();
    }

    protected override void Start()
    {
      base.Start();

      rectTransform = transform as RectTransform;
      layoutElement = GetComponent<LayoutElement>();

      lineFoldingInputController.OnEditingWasEnded += AddInviteeFromInput;
      lineFoldingInputController.OnRemoveElement += RemoveLastInvitee;
      elementsContainer.OnRawCountWasChanged += Resize;
      // Setting focus to false deactivates the input object, so it stays hidden until OnSelect
      // focuses it.
      lineFoldingInputController.IsFocused = false;
      intelliSenceController.IsUserInInviteeList += IsUserInInviteeList;
      lineFoldingInputController.ExternalClickChecker += IsExternalClick;
    }

    private void Focus()
    {
      StartCoroutine(FocusWithDelay());
    }

    private System.Collections.IEnumerator FocusWithDelay()
    {
      // The input is focused one frame after selection.
      yield return null;
      lineFoldingInputController.IsFocused = true;
    }

    private void ResetLineFoldingInputController()
    {
      lineFoldingInputController.Reset();

      lineFoldingInputController.Refresh();
      RefreshScroll();
    }
    #endregion

    #region handling external clicks

    private bool IsExternalClick(Vector3 mousePosition)
    {
      // Returning false for a click inside the invite button means the input doesn't treat that
      // click as external. Any other click, or a button without a RectTransform, counts as
      // external.
      RectTransform inviteElementHolder = inviteElement.transform as RectTransform;
      if (inviteElementHolder == null)
        return true;
      
      if (RectTransformUtility.RectangleContainsScreenPoint(inviteElement.transform as RectTransform, mousePosition))
        return false;

      return true;
    }
    #endregion

    #region base UnityEngine.UI.Selectable

    public override void OnPointerDown(PointerEventData eventData)
    {
      if (!interactable)
        return;
      
      // Selecting this object makes the event system call OnSelect, which focuses the input; Use
      // marks the event as consumed.
      EventSystem.current.SetSelectedGameObject(gameObject, eventData);
      base.OnPointerDown(eventData);
      eventData.Use();
    }

    public override void OnSelect(BaseEventData eventData)
    {
      base.OnSelect(eventData);
      Focus();
      eventData.Use();
    }
    #endregion

  }
}
