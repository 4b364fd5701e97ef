/*
 * Drives the form for creating a new right level. It has a name field, a combobox for copying
 * permissions from an existing level, a grid of permission toggles each paired with a CanvasGroup
 * that gates it, and save and cancel buttons. The owning screen calls Initialize once, then
 * WillAppear and DidAppear on showing and WillDisappear and DidDisappear on hiding, and DidAppear
 * starts each visit from a fresh RightLevel. Edits are written into the current RightLevel, whose
 * OnWasChanged event calls Refresh to repaint every control from it. Copying and saving run as
 * async processes held by RrocessController, and their finishers set the status message or open
 * the manage screen.
 */
using System;
using application;
using application.logic;
using aux;
using project;
using project.settings;
using threading;
using UnityEngine;
using UnityEngine.UI;


namespace ui5
{

  [Serializable]
  class NewRightLevelController
  {
    /// <summary>
    /// Refresh returns early unless this holder is visible.
    /// </summary>
    [SerializeField]
    RectTransform holder;
    /// <summary>
    /// A pick from this combobox calls CopyLevelFrom.
    /// </summary>
    [SerializeField]
    AssignRightsCombobox rightLevelSelector;
    [SerializeField]
    InputField levelNameElement;
    [SerializeField]
    ZText messageElement;

    [Header("Buttons")]
    [SerializeField]
    Button saveElement;
    [SerializeField]
    Button cancelElement;

    /// <summary>
    /// Each ButtonToggle5 shows one flag of RightLevel. The CanvasGroup paired with it takes its
    /// interactable value from the matching is_enable_ flag.
    /// </summary>
    [Header("Actions")]
    [Header("row 1")]
    [SerializeField]
    ButtonToggle5 edit3dElement;
    [SerializeField]
    CanvasGroup edit3dBlocker;
    [SerializeField]
    ButtonToggle5 commentIssueElement;
    [SerializeField]
    CanvasGroup commentIssueBlocker;
    [SerializeField]
    ButtonToggle5 editIssueVisibilityElement;
    [SerializeField]
    CanvasGroup editIssueVisibilityBlocker;
    [Header("row 2")]
    [SerializeField]
    ButtonToggle5 append3dElement;
    [SerializeField]
    CanvasGroup append3dBlocker;
    [SerializeField]
    ButtonToggle5 editIssueStatusElement;
    [SerializeField]
    CanvasGroup editIssueStatusBlocker;
    [SerializeField]
    ButtonToggle5 tagIssueElement;
    [SerializeField]
    CanvasGroup tagIssueBlocker;
    [Header("row 3")]
    [SerializeField]
    ButtonToggle5 edit2dElement;
    [SerializeField]
    CanvasGroup edit2dBlocker;
    [SerializeField]
    ButtonToggle5 closeIssueElement;
    [SerializeField]
    CanvasGroup closeIssueBlocker;
    [SerializeField]
    ButtonToggle5 createNewTagsElement;
    [SerializeField]
    CanvasGroup createNewTagsBlocker;
    [Header("row 4")]
    [SerializeField]
    ButtonToggle5 append2dElement;
    [SerializeField]
    CanvasGroup append2dBlocker;
    [SerializeField]
    ButtonToggle5 editIssueTitleElement;
    [SerializeField]
    CanvasGroup editIssueTitleBlocker;
    [SerializeField]
    ButtonToggle5 editIssueMarkupElement;
    [SerializeField]
    CanvasGroup editIssueMarkupBlocker;
    [Header("row 5")]
    [SerializeField]
    ButtonToggle5 addEditViewpointsElement;
    [SerializeField]
    CanvasGroup addEditViewpointsBlocker;
    [SerializeField]
    ButtonToggle5 editIssueDeadlineElement;
    [SerializeField]
    CanvasGroup editIssueDeadlineBlocker;
    [SerializeField]
    ButtonToggle5 deleteIssueElement;
    [SerializeField]
    CanvasGroup deleteIssueBlocker;
    [Header("row 6")]
    [SerializeField]
    ButtonToggle5 addEditVideoTracksElement;
    [SerializeField]
    CanvasGroup addEditVideoTracksBlocker;
    [SerializeField]
    ButtonToggle5 editIssueAssigneeElement;
    [SerializeField]
    CanvasGroup editIssueAssigneeBlocker;
    [SerializeField]
    ButtonToggle5 manageProjectRightsAndInvitePeapleElement;
    [SerializeField]
    CanvasGroup manageProjectRightsAndInvitePeapleBlocker;
    [Header("row 7")]
    [SerializeField]
    ButtonToggle5 viewPublicIssuesElement;
    [SerializeField]
    CanvasGroup viewPublicIssuesBlocker;
    [SerializeField]
    ButtonToggle5 editIssueReporterElement;
    [SerializeField]
    CanvasGroup editIssueReporterBlocker;
    [SerializeField]
    ButtonToggle5 revertProjectToOlderRevisionElement;
    [SerializeField]
    CanvasGroup revertProjectToOlderRevisionBlocker;
    [Header("row 8")]
    [SerializeField]
    ButtonToggle5 createIssueElement;
    [SerializeField]
    CanvasGroup createIssueBlocker;
    [SerializeField]
    ButtonToggle5 editIssueWatchersElement;
    [SerializeField]
    CanvasGroup editIssueWatchersBlocker;

    /// <summary>
    /// The screen adds its Refresh to this action in Start.
    /// </summary>
    public Action OnAsyncProcessWasChanged;

    /// <summary>
    /// Holds the current copy or save process, and each new request replaces it through
    /// CurrentProcess. The screen calls Update on it every LateUpdate and reads CurrentProcess to
    /// flag background work. DidDisappear resets it.
    /// </summary>
    public readonly AsyncProcessesController RrocessController = new AsyncProcessesController();

    IRightLevel _rightLevel;
    /// <summary>
    /// Assigning the same instance does nothing. Otherwise the OnWasChanged subscription moves from
    /// the old level to the new one, so only the current level repaints the form. A non-null level
    /// also focuses the name field. Any real change resets the combobox prompt and refreshes. A
    /// null level, as set while a copy loads, shows every toggle off, every blocker
    /// non-interactable and save disabled.
    /// </summary>
    IRightLevel RightLevel
    {
      get
      {
        return _rightLevel;
      }
      set
      {
        if (_rightLevel == value) {
          return;
        }

        if (_rightLevel != null) {
          _rightLevel.OnWasChanged -= Refresh;
        }

        _rightLevel = value;
        if (_rightLevel != null) {
          _rightLevel.OnWasChanged += Refresh;
          levelNameElement.ActivateInputField();
        }
        rightLevelSelector.SetTextUntilUserPick(UserText.GetLocalizedString("select ..."));
        Refresh();
      }
    }

    /// <summary>
    /// Backing field for Message. WillAppear and CopyLevelFrom write it directly to change the text
    /// without triggering a repaint.
    /// </summary>
    string MessageSilence;
    string Message
    {
      get
      {
        return MessageSilence;
      }
      set
      {
        // An unchanged message skips the repaint.
        if (MessageSilence == value) {
          return;
        }
        MessageSilence = value;
        Refresh();
      }
    }

    /// <summary>
    /// Closes the combobox dropdown before the screen hides.
    /// </summary>
    public void WillDisappear()
    {
      rightLevelSelector.HideDropDown();
    }

    /// <summary>
    /// Stops listening to the license manager and resets the process controller once the screen is
    /// gone.
    /// </summary>
    public void DidDisappear()
    {
      Unsubscribe();
      RrocessController.Reset();
    }

    /// <summary>
    /// Subscribes so that license manager changes refresh the combobox, and clears the message
    /// without a repaint before refreshing the combobox.
    /// </summary>
    public void WillAppear()
    {
      Subscribe();
      MessageSilence = string.Empty;
      rightLevelSelector.Refresh();
    }

    /// <summary>
    /// Every appearance starts from a blank RightLevel, which discards earlier edits. The setter
    /// performs the refresh.
    /// </summary>
    public void DidAppear()
    {
      RightLevel = new RightLevel();
    }

    /// <summary>
    /// Repaints the name, message, save button and toggle grid from the current RightLevel. Save is
    /// interactable only when a level exists and its name is non-empty. For example, an empty name
    /// field leaves save disabled.
    /// </summary>
    public void Refresh()
    {
      if (!UIHelper.IsVisible(holder)) {
        return;
      }
      levelNameElement.text = RightLevel == null ? string.Empty : RightLevel.HeaderModifieredName;
      messageElement.text = Message;
      saveElement.interactable = RightLevel != null && !string.IsNullOrEmpty(RightLevel.HeaderModifieredName);
      RefreshRightLevel();
    }

    /// <summary>
    /// For each permission, the toggle state comes from the flag and the blocker's interactable
    /// comes from the is_enable_ flag. A null level makes both false everywhere.
    /// </summary>
    void RefreshRightLevel()
    {
      edit3dElement.SetState(RightLevel != null && RightLevel.edit_3d);
      edit3dBlocker.interactable = RightLevel != null && RightLevel.is_enable_edit_3d;

      commentIssueElement.SetState(RightLevel != null && RightLevel.comment_issue);
      commentIssueBlocker.interactable = RightLevel != null && RightLevel.is_enable_comment_issue;

      editIssueVisibilityElement.SetState(RightLevel != null && RightLevel.edit_issue_visibility);
      editIssueVisibilityBlocker.interactable = RightLevel != null && RightLevel.is_enable_edit_issue_visibility;

      append3dElement.SetState(RightLevel != null && RightLevel.append_3d);
      append3dBlocker.interactable = RightLevel != null && RightLevel.is_enable_append_3d;

      editIssueStatusElement.SetState(RightLevel != null && RightLevel.edit_issue_status);
      editIssueStatusBlocker.interactable = RightLevel != null && RightLevel.is_enable_edit_issue_status;

      tagIssueElement.SetState(RightLevel != null && RightLevel.tag_issue);
      tagIssueBlocker.interactable = RightLevel != null && RightLevel.is_enable_tag_issue;

      edit2dElement.SetState(RightLevel != null && RightLevel.edit_2d);
      edit2dBlocker.interactable = RightLevel != null && RightLevel.is_enable_edit_2d;

      closeIssueElement.SetState(RightLevel != null && RightLevel.close_issue);
      closeIssueBlocker.interactable = RightLevel != null && RightLevel.is_enable_close_issue;

      createNewTagsElement.SetState(RightLevel != null && RightLevel.create_new_tags);
      createNewTagsBlocker.interactable = RightLevel != null && RightLevel.is_enable_create_new_tags;

      append2dElement.SetState(RightLevel != null && RightLevel.append_2d);
      append2dBlocker.interactable = RightLevel != null && RightLevel.is_enable_append_2d;

      editIssueTitleElement.SetState(RightLevel != null && RightLevel.edit_issue_title);
      editIssueTitleBlocker.interactable = RightLevel != null && RightLevel.is_enable_edit_issue_title;

      editIssueMarkupElement.SetState(RightLevel != null && RightLevel.edit_issue_markup);
      editIssueMarkupBlocker.interactable = RightLevel != null && RightLevel.is_enable_edit_issue_markup;

      addEditViewpointsElement.SetState(RightLevel != null && RightLevel.add_edit_viewpoints);
      addEditViewpointsBlocker.interactable = RightLevel != null && RightLevel.is_enable_add_edit_viewpoints;

      editIssueDeadlineElement.SetState(RightLevel != null && RightLevel.edit_issue_deadline);
      editIssueDeadlineBlocker.interactable = RightLevel != null && RightLevel.is_enable_edit_issue_deadline;

      deleteIssueElement.SetState(RightLevel != null && RightLevel.delete_issue);
      deleteIssueBlocker.interactable = RightLevel != null && RightLevel.is_enable_delete_issue;

      addEditVideoTracksElement.SetState(RightLevel != null && RightLevel.add_edit_videotracks);
      addEditVideoTracksBlocker.interactable = RightLevel != null && RightLevel.is_enable_add_edit_videotracks;

      editIssueAssigneeElement.SetState(RightLevel != null && RightLevel.edit_issue_assignee);
      editIssueAssigneeBlocker.interactable = RightLevel != null && RightLevel.is_enable_edit_issue_assignee;

      manageProjectRightsAndInvitePeapleElement.SetState(RightLevel != null && RightLevel.manage_project_rights);
      manageProjectRightsAndInvitePeapleBlocker.interactable = RightLevel != null && RightLevel.is_enable_manage_project_rights;

      viewPublicIssuesElement.SetState(RightLevel != null && RightLevel.view_public_issues);
      viewPublicIssuesBlocker.interactable = RightLevel != null && RightLevel.is_enable_view_public_issues;

      editIssueReporterElement.SetState(RightLevel != null && RightLevel.edit_issue_reporter);
      editIssueReporterBlocker.interactable = RightLevel != null && RightLevel.is_enable_edit_issue_reporter;

      revertProjectToOlderRevisionElement.SetState(RightLevel != null && RightLevel.revert_project_to_older_revision);
      revertProjectToOlderRevisionBlocker.interactable = RightLevel != null && RightLevel.is_enable_revert_project_to_older_revision;

      createIssueElement.SetState(RightLevel != null && RightLevel.create_issue);
      createIssueBlocker.interactable = RightLevel != null && RightLevel.is_enable_create_issue;

      editIssueWatchersElement.SetState(RightLevel != null && RightLevel.edit_issue_watchers);
      editIssueWatchersBlocker.interactable = RightLevel != null && RightLevel.is_enable_edit_issue_watchers;
    }

    /// <summary>
    /// Must run once before the form is used. A second call would add every listener again, so one
    /// click would flip a flag twice.
    /// </summary>
    public void Initialize()
    {
      saveElement.onClick.AddListener(SaveHandler);
      cancelElement.onClick.AddListener(CancelHandler);

      rightLevelSelector.OnUserSelectedRights += CopyLevelFrom;
      levelNameElement.onValueChanged.AddListener(UpdateLevelName);

      InitializeRightLevelToggles();
    }

    /// <summary>
    /// Returns silently if ProjectRights or its license manager does not exist yet. Unsubscribe
    /// uses the same guard.
    /// </summary>
    void Subscribe()
    {
      if (ProjectRights.Instance == null || ProjectRights.Instance.LicenseManager == null) {
        return;
      }
      ProjectRights.Instance.LicenseManager.OnWasChanged += rightLevelSelector.Refresh;
    }

    void Unsubscribe()
    {
      if (ProjectRights.Instance == null || ProjectRights.Instance.LicenseManager == null) {
        return;
      }
      ProjectRights.Instance.LicenseManager.OnWasChanged -= rightLevelSelector.Refresh;
    }

    /// <summary>
    /// Each click flips the matching flag on the current RightLevel. Clicks are ignored while the
    /// level is null, as it is while a copy loads. The toggle's look is set again only by SetState
    /// in RefreshRightLevel.
    /// </summary>
    void InitializeRightLevelToggles()
    {
      edit3dElement.clickCallback += () => {
        if (RightLevel != null) {
          RightLevel.edit_3d = !RightLevel.edit_3d;
        }
      };
      commentIssueElement.clickCallback += () => {
        if (RightLevel != null) {
          RightLevel.comment_issue = !RightLevel.comment_issue;
        }
      };
      editIssueVisibilityElement.clickCallback += () => {
        if (RightLevel != null) {
          RightLevel.edit_issue_visibility = !RightLevel.edit_issue_visibility;
        }
      };
      append3dElement.clickCallback += () => {
        if (RightLevel != null) {
          RightLevel.append_3d = !RightLevel.append_3d;
        }
      };
      editIssueStatusElement.clickCallback += () => {
        if (RightLevel != null) {
          RightLevel.edit_issue_status = !RightLevel.edit_issue_status;
        }
      };
      tagIssueElement.clickCallback += () => {
        if (RightLevel != null) {
          RightLevel.tag_issue = !RightLevel.tag_issue;
        }
      };
      edit2dElement.clickCallback += () => {
        if (RightLevel != null) {
          RightLevel.edit_2d = !RightLevel.edit_2d;
        }
      };
      closeIssueElement.clickCallback += () => {
        if (RightLevel != null) {
          RightLevel.close_issue = !RightLevel.close_issue;
        }
      };
      createNewTagsElement.clickCallback += () => {
        if (RightLevel != null) {
          RightLevel.create_new_tags = !RightLevel.create_new_tags;
        }
      };
      append2dElement.clickCallback += () => {
        if (RightLevel != null) {
          RightLevel.append_2d = !RightLevel.append_2d;
        }
      };
      editIssueTitleElement.clickCallback += () => {
        if (RightLevel != null) {
          RightLevel.edit_issue_title = !RightLevel.edit_issue_title;
        }
      };
      editIssueMarkupElement.clickCallback += () => {
        if (RightLevel != null) {
          RightLevel.edit_issue_markup = !RightLevel.edit_issue_markup;
        }
      };
      addEditViewpointsElement.clickCallback += () => {
        if (RightLevel != null) {
          RightLevel.add_edit_viewpoints = !RightLevel.add_edit_viewpoints;
        }
      };
      editIssueDeadlineElement.clickCallback += () => {
        if (RightLevel != null) {
          RightLevel.edit_issue_deadline = !RightLevel.edit_issue_deadline;
        }
      };
      deleteIssueElement.clickCallback += () => {
        if (RightLevel != null) {
          RightLevel.delete_issue = !RightLevel.delete_issue;
        }
      };
      addEditVideoTracksElement.clickCallback += () => {
        if (RightLevel != null) {
          RightLevel.add_edit_videotracks = !RightLevel.add_edit_videotracks;
        }
      };
      editIssueAssigneeElement.clickCallback += () => {
        if (RightLevel != null) {
          RightLevel.edit_issue_assignee = !RightLevel.edit_issue_assignee;
        }
      };
      manageProjectRightsAndInvitePeapleElement.clickCallback += () => {
        if (RightLevel != null) {
          RightLevel.manage_project_rights = !RightLevel.manage_project_rights;
        }
      };
      viewPublicIssuesElement.clickCallback += () => {
        if (RightLevel != null) {
          RightLevel.view_public_issues = !RightLevel.view_public_issues;
        }
      };
      editIssueReporterElement.clickCallback += () => {
        if (RightLevel != null) {
          RightLevel.edit_issue_reporter = !RightLevel.edit_issue_reporter;
        }
      };
      revertProjectToOlderRevisionElement.clickCallback += () => {
        if (RightLevel != null) {
          RightLevel.revert_project_to_older_revision = !RightLevel.revert_project_to_older_revision;
        }
      };
      createIssueElement.clickCallback += () => {
        if (RightLevel != null) {
          RightLevel.create_issue = !RightLevel.create_issue;
        }
      };
      editIssueWatchersElement.clickCallback += () => {
        if (RightLevel != null) {
          RightLevel.edit_issue_watchers = !RightLevel.edit_issue_watchers;
        }
      };
    }

    /// <summary>
    /// Asks FeaturesController to revert its state. The form is not cleared here, because DidAppear
    /// starts a fresh level on the next show.
    /// </summary>
    void CancelHandler()
    {
      Singleton<FeaturesController>.Instance.RevertState();
    }

    /// <summary>
    /// Uses the same guard that sets save's interactability, so a missing level or an empty name
    /// does nothing.
    /// </summary>
    void SaveHandler()
    {
      if (RightLevel == null || string.IsNullOrEmpty(RightLevel.HeaderModifieredName)) {
        return;
      }

      // Runs when the process finishes, and ignores a null or unfinished process. It sets the
      // status message, and on success opens ManageRightLevelScreen on the header of the level
      // returned in ResultObject.
      var afterCreatingFinisher = new Action<IAsyncProcess>((IAsyncProcess process) => {
        if (process == null || !process.IsCompleted) {
          return;
        }

        Message = !process.Result.IsSucceeded
                  ? UserText.GetLocalizedString("Can't create right level")
                  : UserText.GetLocalizedString("Right Level was created successfully");

        if (process.Result.IsSucceeded) {
          var info = process.ResultObject as RightLevel;
          Singleton<ManageRightLevelScreen>.Instance.Show(info.Header);
        }
      });

      // The new process replaces whatever RrocessController currently holds.
      var process = ProjectRights.Instance.LicenseManager.CreateRightLevel(RightLevel);
      RrocessController.CurrentProcess = new AsyncProcessWithFinisher(process, afterCreatingFinisher);
    }

    /// <summary>
    /// Ignores a null header. It clears the level while the chosen one loads, then applies the
    /// loaded flags while keeping the typed name. For example, typing "Reviewers" and picking
    /// "Admin" blanks the form while loading, then shows Admin's flags under the name "Reviewers"
    /// with the message "Settings copied from 'Admin'".
    /// </summary>
    void CopyLevelFrom(IRightLevelDescriptor header)
    {
      if (header == null) {
        return;
      }

      MessageSilence = string.Empty;

      // The name is captured before the level is cleared, because clearing it makes Refresh empty
      // the name field.
      var savedName = RightLevel == null ? string.Empty : RightLevel.HeaderModifieredName;

      RightLevel = null;

      var afterCopy = new Action<IAsyncProcess>((IAsyncProcess process) => {
        if (process == null || !process.IsCompleted) {
          return;
        }

        // The loaded object is used only when the result is Ok. Otherwise the form gets a
        // RightLevel built from null, and the message follows IsSucceeded.
        RightLevel newRights = (process.Result.IsOk ? process.ResultObject as RightLevel : null);
        // Wrapping the result in a new instance means the setter's same-instance check never skips
        // it.
        RightLevel = new RightLevel(newRights);
        if (newRights != null) {
          // The Message assignment that follows triggers another Refresh, so the restored name
          // reaches the field.
          RightLevel.HeaderModifieredName = savedName;
        }
        Message = process.Result.IsSucceeded
                  ? string.Format(UserText.GetLocalizedString("Settings copied from '{0}'"), header.Name)
                  : UserText.GetLocalizedString("Can't load right level");
      });

      var process = ProjectRights.Instance.LicenseManager.GetRightLevel(header);
      RrocessController.CurrentProcess = new AsyncProcessWithFinisher(process, afterCopy);
    }

    /// <summary>
    /// Typing writes the name into the level, which decides whether save is enabled on the next
    /// Refresh.
    /// </summary>
    void UpdateLevelName(string value)
    {
      if (RightLevel != null) {
        RightLevel.HeaderModifieredName = value;
      }
    }
  }
}
