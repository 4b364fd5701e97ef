/*
 * Drives a Unity panel where the user picks an access level, toggles its permission flags, renames
 * it, and then saves it, saves it as a new level or deletes it. Picking a descriptor in the
 * combobox loads the full level asynchronously from the license manager. The loaded IRightLevel
 * becomes the model that Refresh mirrors onto the name field, the save buttons and the toggle
 * rows. Toggle clicks and name edits only change that model; save, create and delete run as async
 * processes whose finishers log the outcome and may switch the shown level. The host calls
 * Initialize once, then the WillAppear/DidAppear and WillDisappear/DidDisappear pairs around each
 * showing.
 */
namespace ui5 {
	using project.settings;
	using UnityEngine;
	using UnityEngine.UI;
	using threading;

	[System.Serializable]
	class ManageRightLevelController {
        [SerializeField] RectTransform holder;

		/// <summary>
		/// Combobox of the license's levels; its OnUserSelectedRights feeds RightLevelDescriptor,
		/// and its Refresh is hooked to the change events of both the license manager and the
		/// current descriptor.
		/// </summary>
		[SerializeField] AssignRightsCombobox rightLevelSelector;
		[SerializeField] InputField levelNameElement;
		[SerializeField] MessageController messageController;
		[Header("Buttons")]
		[SerializeField] Button saveElement;
		[SerializeField] Button saveAsElement;
		[SerializeField] Button cancelElement;
		[SerializeField] Button deleteElement;

		/// <summary>
		/// Each action pairs a toggle that shows the model's flag with a CanvasGroup whose
		/// interactable comes from the matching is_enable_ flag, so a disabled permission still
		/// shows its value but its toggle can't be used.
		/// </summary>
		[Header("Actions")]
		[Header("row 1")]
		[SerializeField] ButtonToggle5 edit3dElement;
		[SerializeField] CanvasGroup edit3dBlocker;
		[SerializeField] ButtonToggle5 commentIssueElement;
		[SerializeField] CanvasGroup commentIssueBlocker;
		[SerializeField] ButtonToggle5 editIssueVisibilityElement;
		[SerializeField] CanvasGroup editIssueVisibilityBlocker;
		[Header("row 2")]
		[SerializeField] ButtonToggle5 append3dElement;
		[SerializeField] CanvasGroup append3dBlocker;
		[SerializeField] ButtonToggle5 editIssueStatusElement;
		[SerializeField] CanvasGroup editIssueStatusBlocker;
		[SerializeField] ButtonToggle5 tagIssueElement;
		[SerializeField] CanvasGroup tagIssueBlocker;
		[Header("row 3")]
		[SerializeField] ButtonToggle5 edit2dElement;
		[SerializeField] CanvasGroup edit2dBlocker;
		[SerializeField] ButtonToggle5 closeIssueElement;
		[SerializeField] CanvasGroup closeIssueBlocker;
		[SerializeField] ButtonToggle5 createNewTagsElement;
		[SerializeField] CanvasGroup createNewTagsBlocker;
		[Header("row 4")]
		[SerializeField] ButtonToggle5 append2dElement;
		[SerializeField] CanvasGroup append2dBlocker;
		[SerializeField] ButtonToggle5 editIssueTitleElement;
		[SerializeField] CanvasGroup editIssueTitleBlocker;
		[SerializeField] ButtonToggle5 editIssueMarkupElement;
		[SerializeField] CanvasGroup editIssueMarkupBlocker;
		[Header("row 5")]
		[SerializeField] ButtonToggle5 addEditViewpointsElement;
		[SerializeField] CanvasGroup addEditViewpointsBlocker;
		[SerializeField] ButtonToggle5 editIssueDeadlineElement;
		[SerializeField] CanvasGroup editIssueDeadlineBlocker;
		[SerializeField] ButtonToggle5 deleteIssueElement;
		[SerializeField] CanvasGroup deleteIssueBlocker;
		[Header("row 6")]
		[SerializeField] ButtonToggle5 addEditVideoTracksElement;
		[SerializeField] CanvasGroup addEditVideoTracksBlocker;
		[SerializeField] ButtonToggle5 editIssueAssigneeElement;
		[SerializeField] CanvasGroup editIssueAssigneeBlocker;
		[SerializeField] ButtonToggle5 manageProjectRightsAndInvitePeapleElement;
		[SerializeField] CanvasGroup manageProjectRightsAndInvitePeapleBlocker;
		[Header("row 7")]
		[SerializeField] ButtonToggle5 viewPublicIssuesElement;
		[SerializeField] CanvasGroup viewPublicIssuesBlocker;
		[SerializeField] ButtonToggle5 editIssueReporterElement;
		[SerializeField] CanvasGroup editIssueReporterBlocker;
		[SerializeField] ButtonToggle5 revertProjectToOlderRevisionElement;
		[SerializeField] CanvasGroup revertProjectToOlderRevisionBlocker;
		[Header("row 8")]
		[SerializeField] ButtonToggle5 createIssueElement;
		[SerializeField] CanvasGroup createIssueBlocker;
		[SerializeField] ButtonToggle5 editIssueWatchersElement;
		[SerializeField] CanvasGroup editIssueWatchersBlocker;

		/// <summary>
		/// Raised by SaveHandler and DeleteHandler in place of saving or deleting when users are
		/// assigned to the level; with no listener those clicks do nothing. The public
		/// ApplyChangesToRightLevel, CreateNewLevel and DeleteRightLevel can complete the action
		/// afterwards.
		/// </summary>
		public System.Action<IRightLevel> OnShowEditWarning;
		public System.Action<IRightLevel> OnShowDeleteWarning;

		/// <summary>
		/// _rightLevelDescriptor selects which level is shown; _rightLevel is the loaded, editable
		/// model for it and stays null while loading or after a failed load.
		/// </summary>
		IRightLevelDescriptor _rightLevelDescriptor = null;
		IRightLevel _rightLevel = null;

		/// <summary>
		/// Every async request below is installed here as CurrentProcess, wrapped with a finisher
		/// that handles its result.
		/// </summary>
		public readonly AsyncProcessesController ProcessController = new AsyncProcessesController();

		public void WillDisappear() {
			rightLevelSelector.HideDropDown();
		}
		/// <summary>
		/// Setting RightLevel to null reverts unsaved edits on the loaded level, so leaving the
		/// panel discards them; the descriptor is kept so DidAppear can reload the same level.
		/// </summary>
		public void DidDisappear() {
			Unsubscribe();
			messageController.ViewDidDisappear();
			ProcessController.Reset();
			messageController.Reset();

			RightLevel = null;
		}
		/// <summary>
		/// Subscribing before the refresh keeps the selector list current when the license's levels
		/// change while the panel is shown.
		/// </summary>
		public void WillAppear() {
			Subscribe();
			rightLevelSelector.Refresh();
			messageController.ViewWillAppear();
		}
		/// <summary>
		/// On the first showing there is no descriptor, so the first level in the license is
		/// picked. Otherwise the kept descriptor's level is reloaded, because DidDisappear dropped
		/// the model. Example: with Rights [A, B] and nothing selected, A is loaded.
		/// </summary>
		public void DidAppear() {
			if (RightLevelDescriptor == null) {
				RightLevelDescriptor = NextRightLevel;
			}
			else {
				RefreshRightLevelModel();
			}
		}
		
		/// <summary>
		/// Redraws the whole panel from RightLevelDescriptor and RightLevel and returns at once
		/// while the holder is hidden. It runs from the RightLevel setter and from the model's
		/// OnWasChanged.
		/// </summary>
		public void Refresh() {
			if (!holder.IsVisible()) { return; }

			if (RightLevelDescriptor != null) { 
				rightLevelSelector.TrySelectRights(RightLevelDescriptor);
			}
			else { 
				rightLevelSelector.SetTextUntilUserPick(string.Empty);
			}
			// Shows the pending, possibly edited name rather than the saved Header.Name, and an
			// empty field when no level is loaded.
			levelNameElement.text = RightLevel == null ? string.Empty : RightLevel.HeaderModifieredName;

			// Both save buttons need pending changes and a non-empty pending name.
			saveElement.interactable = RightLevel != null && RightLevel.IsChanged && !string.IsNullOrEmpty(RightLevel.HeaderModifieredName);
			saveAsElement.interactable = RightLevel != null && RightLevel.IsChanged && !string.IsNullOrEmpty(RightLevel.HeaderModifieredName);

			messageController.Refresh();
			RefreshRightLevel();
		}
		/// <summary>
		/// With no loaded level every toggle is set off and every blocker becomes non-interactable,
		/// so nothing can be toggled while a level loads.
		/// </summary>
		private void RefreshRightLevel() {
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
		/// Registers the button, selector, name-field and toggle listeners; each call adds another
		/// set, so a second call makes every click run twice.
		/// </summary>
		public void Initialize() {
			saveElement.onClick.AddListener(SaveHandler);
			saveAsElement.onClick.AddListener(SaveAsHandler);
			cancelElement.onClick.AddListener(CancelHandler);
			deleteElement.onClick.AddListener(DeleteHandler);

			// The pick goes through the RightLevelDescriptor setter, which reloads the model only
			// when the pick differs from the current descriptor.
			rightLevelSelector.OnUserSelectedRights += delegate(IRightLevelDescriptor level) {
				RightLevelDescriptor = level;
			};
			levelNameElement.onValueChanged.AddListener(UpdateLevelName);
			InitializeRightLevelToggles();
		}
		private void CancelHandler() {
			application.logic.FeaturesController.Instance.RevertState();
		}
		/// <summary>
		/// Save As uses the pending name; CreateNewLevel itself returns on an empty name.
		/// </summary>
		private void SaveAsHandler() {
			if (RightLevel == null || !RightLevel.IsChanged) { return; }

			CreateNewLevel(RightLevel.HeaderModifieredName);
		}
		/// <summary>
		/// A change that touches only the name is saved directly even when users are assigned.
		/// Example: a level with 3 users that was only renamed is applied at once; the same level
		/// with one flag flipped raises OnShowEditWarning, and nothing is saved here.
		/// </summary>
		private void SaveHandler() {
			if (RightLevel == null || !RightLevel.IsChanged) { return; }

			if (RightLevel.NumberOfAssignedUsers > 0 && !RightLevel.IsOnlyNameChanged) {
				if (OnShowEditWarning != null) { 
					OnShowEditWarning(RightLevel);
				}
			}
			else { 
				ApplyChangesToRightLevel();
			}
		}

		public void ApplyChangesToRightLevel() {
			if (RightLevel == null || !RightLevel.IsChanged) { return; }

			// The name is captured before ApplyChanges, so the message names the level as it was
			// before a rename. Example: renaming Viewer to Reader reports that 'Viewer' was
			// updated successfully.
			string originalName = RightLevel.Header.Name;
			System.Action<IAsyncProcess> finished = delegate(IAsyncProcess process) { 
				// Finisher calls for a missing or unfinished process are ignored; only a completed
				// process is reported.
				if (process == null || !process.IsCompleted) { return; }

				string message = process.Result.IsOk ? aux.UserText.GetLocalizedString("'{0}' was updated successfully") : aux.UserText.GetLocalizedString("Can't update '{0}'");
				message = string.Format(message, originalName);
				if (process.Result.IsOk) {
					aux.Trace.Information(message);
				}
				else {
					aux.Trace.Error(message);
				}
			};
			var childProcess = RightLevel.ApplyChanges();
			this.ProcessController.CurrentProcess = new AsyncProcessWithFinisher(childProcess, finished);
		}

		/// <summary>
		/// Builds a new RightLevel from the loaded one, gives it the requested name and asks the
		/// license manager to create it; the loaded level keeps its unsaved edits until creation
		/// succeeds.
		/// </summary>
		public void CreateNewLevel(string name) {
			if (RightLevel == null || string.IsNullOrEmpty(name)) { return; }

			var levelDuplicate = new RightLevel(RightLevel as RightLevel);
			levelDuplicate.HeaderModifieredName = name;

			System.Action<IAsyncProcess> finished = delegate(IAsyncProcess process) { 
				if (process == null || !process.IsCompleted) { return; }

				// invalid_operation is reported as a name clash; that text has no {0}, so the name
				// passed to Format goes unused.
				string message = process.Result.IsOk ? aux.UserText.GetLocalizedString("'{0}' was created successfully") : process.Result.res == amazon.lib.Result.invalid_operation ? aux.UserText.GetLocalizedString("User access level with the same name already exists. Please use different name")  : aux.UserText.GetLocalizedString("Can't create '{0}'");
				message = string.Format(message, name);
				if (process.Result.IsOk) {
					aux.Trace.Information(message);
				}
				else {
					aux.Trace.Error(message);
				}
				// On success the loaded level's pending edits are reverted, so only the new level
				// carries them, and the panel switches to the created level.
				if (process.Result.IsOk) {
					RightLevel.Revert();

					var level = process.ResultObject as project.settings.IRightLevel;
					rightLevelSelector.Refresh();

					// The field is written directly and skips the descriptor setter, so no
					// GetRightLevel reload starts; the level returned by the create call is shown
					// as is.
					_rightLevelDescriptor = level.Header;

					RightLevel = level;
				}
			};	
			var childProcess = ProjectRights.Instance.LicenseManager.CreateRightLevel(levelDuplicate);
			this.ProcessController.CurrentProcess = new AsyncProcessWithFinisher(childProcess, finished);
		}
		/// <summary>
		/// A level with assigned users goes through OnShowDeleteWarning; any other level is deleted
		/// with a null replacer.
		/// </summary>
		private void DeleteHandler() {
			if (RightLevel == null) { return; }

			if (RightLevel.NumberOfAssignedUsers > 0) {
				if (OnShowDeleteWarning != null) { 
					OnShowDeleteWarning(RightLevel);
				}
			}
			else {
				DeleteRightLevel(null);
			}
		}
		public void DeleteRightLevel(IRightLevelDescriptor replacer) {
			if (RightLevel == null) { return; }

			// The name is captured first because, on success, the panel switches to another level
			// before the message is built.
			string rightLevelName = RightLevel.Header.Name;
			System.Action<IAsyncProcess> finished = delegate(IAsyncProcess process) { 
				if (process == null || !process.IsCompleted) { return; }

				string message = process.Result.IsOk ? aux.UserText.GetLocalizedString("'{0}' was deleted") : aux.UserText.GetLocalizedString("Can't delete '{0}'");
				if (process.Result.IsOk) {
					// NextRightLevel still sees the deleted level as the current descriptor and
					// skips it. Example: with Rights [A, B, C], deleting B selects A and deleting
					// A selects B.
					RightLevelDescriptor = NextRightLevel;
				}

				message = string.Format(message, rightLevelName);
				if (process.Result.IsOk) {
					aux.Trace.Information(message);
				}
				else {
					aux.Trace.Error(message);
				}
			};
			var childProcess = ProjectRights.Instance.LicenseManager.RemoveRightLevel(RightLevel.Header, replacer);
			this.ProcessController.CurrentProcess = new AsyncProcessWithFinisher(childProcess, finished);
		}
		/// <summary>
		/// Returns the first entry of the license's Rights that is not the current descriptor. It
		/// returns null when the manager or the list is missing or empty. Example: Rights [A, B]
		/// with A current gives B, with nothing selected gives A; Rights [A] with A current gives
		/// null.
		/// </summary>
		IRightLevelDescriptor NextRightLevel {
			get { 
				if (ProjectRights.Instance == null || ProjectRights.Instance.LicenseManager == null || ProjectRights.Instance.LicenseManager.Rights == null || ProjectRights.Instance.LicenseManager.Rights.Count == 0) { return null; }
				foreach (var right in ProjectRights.Instance.LicenseManager.Rights) { 
					if (RightLevelDescriptor != null && RightLevelDescriptor.Equals(right)) { continue; }
					return right;
				}
				return null;
			}
		}

		/// <summary>
		/// Subscribe and Unsubscribe add and remove the same method group, which compares equal as
		/// a delegate; each WillAppear that isn't matched by a DidDisappear leaves one more handler
		/// attached.
		/// </summary>
		void Subscribe() {
			if (ProjectRights.Instance == null || ProjectRights.Instance.LicenseManager == null) { return; }

			ProjectRights.Instance.LicenseManager.OnWasChanged += rightLevelSelector.Refresh;
		}
		void Unsubscribe() {
			if (ProjectRights.Instance == null || ProjectRights.Instance.LicenseManager == null) { return; }

			ProjectRights.Instance.LicenseManager.OnWasChanged -= rightLevelSelector.Refresh;
		}

		#region RightLevelActions
		/// <summary>
		/// Each handler only flips one flag on the loaded model and ignores clicks while none is
		/// loaded; the toggle's displayed state is set again by RefreshRightLevel on the next
		/// Refresh.
		/// </summary>
		void InitializeRightLevelToggles() {
			edit3dElement.clickCallback += delegate { if (RightLevel != null) { RightLevel.edit_3d = !RightLevel.edit_3d; }};
			commentIssueElement.clickCallback += delegate { if (RightLevel != null) { RightLevel.comment_issue = !RightLevel.comment_issue; }};
			editIssueVisibilityElement.clickCallback += delegate { if (RightLevel != null) { RightLevel.edit_issue_visibility = !RightLevel.edit_issue_visibility; }};
			
			append3dElement.clickCallback += delegate { if (RightLevel != null) { RightLevel.append_3d = !RightLevel.append_3d; }};
			editIssueStatusElement.clickCallback += delegate { if (RightLevel != null) { RightLevel.edit_issue_status = !RightLevel.edit_issue_status; }};
			tagIssueElement.clickCallback += delegate { if (RightLevel != null) { RightLevel.tag_issue = !RightLevel.tag_issue; }};

			edit2dElement.clickCallback += delegate { if (RightLevel != null) { RightLevel.edit_2d = !RightLevel.edit_2d; }};
			closeIssueElement.clickCallback += delegate { if (RightLevel != null) { RightLevel.close_issue = !RightLevel.close_issue; }};
			createNewTagsElement.clickCallback += delegate { if (RightLevel != null) { RightLevel.create_new_tags = !RightLevel.create_new_tags; }};

			append2dElement.clickCallback += delegate { if (RightLevel != null) { RightLevel.append_2d = !RightLevel.append_2d; }};
			editIssueTitleElement.clickCallback += delegate { if (RightLevel != null) { RightLevel.edit_issue_title = !RightLevel.edit_issue_title; }};
			editIssueMarkupElement.clickCallback += delegate { if (RightLevel != null) { RightLevel.edit_issue_markup = !RightLevel.edit_issue_markup; }};

			addEditViewpointsElement.clickCallback += delegate { if (RightLevel != null) { RightLevel.add_edit_viewpoints = !RightLevel.add_edit_viewpoints; }};
			editIssueDeadlineElement.clickCallback += delegate { if (RightLevel != null) { RightLevel.edit_issue_deadline = !RightLevel.edit_issue_deadline; }};
			deleteIssueElement.clickCallback += delegate { if (RightLevel != null) { RightLevel.delete_issue = !RightLevel.delete_issue; }};

			addEditVideoTracksElement.clickCallback += delegate { if (RightLevel != null) { RightLevel.add_edit_videotracks = !RightLevel.add_edit_videotracks; }};
			editIssueAssigneeElement.clickCallback += delegate { if (RightLevel != null) { RightLevel.edit_issue_assignee = !RightLevel.edit_issue_assignee; }};
			manageProjectRightsAndInvitePeapleElement.clickCallback += delegate { if (RightLevel != null) { RightLevel.manage_project_rights = !RightLevel.manage_project_rights; }};

			viewPublicIssuesElement.clickCallback += delegate { if (RightLevel != null) { RightLevel.view_public_issues = !RightLevel.view_public_issues; }};
			editIssueReporterElement.clickCallback += delegate { if (RightLevel != null) { RightLevel.edit_issue_reporter = !RightLevel.edit_issue_reporter; }};
			revertProjectToOlderRevisionElement.clickCallback += delegate { if (RightLevel != null) { RightLevel.revert_project_to_older_revision = !RightLevel.revert_project_to_older_revision; }};

			createIssueElement.clickCallback += delegate { if (RightLevel != null) { RightLevel.create_issue = !RightLevel.create_issue; }};
			editIssueWatchersElement.clickCallback += delegate { if (RightLevel != null) { RightLevel.edit_issue_watchers = !RightLevel.edit_issue_watchers; }};
		}
		#endregion RightLevelActions

		/// <summary>
		/// The typed text becomes the pending name that Refresh shows and the save buttons check;
		/// Header.Name is not touched here.
		/// </summary>
		void UpdateLevelName(string value) {
			if (RightLevel != null) {
				RightLevel.HeaderModifieredName = value;
			}
		}

		#region Properties
		public IRightLevelDescriptor RightLevelDescriptor {
			get { return _rightLevelDescriptor; }
			// A different instance that Equals the current one only moves the OnWasChanged hookup
			// to that instance and keeps the loaded model; a truly different value, including
			// null, also calls RefreshRightLevelModel.
			set {
				if (_rightLevelDescriptor == value) { return; }

				var hasChanges = _rightLevelDescriptor == null || !_rightLevelDescriptor.Equals(value);
				if (_rightLevelDescriptor != null) { 
					_rightLevelDescriptor.OnWasChanged -= rightLevelSelector.Refresh;
				}
				_rightLevelDescriptor = value;
				if (_rightLevelDescriptor != null) { 
					_rightLevelDescriptor.OnWasChanged += rightLevelSelector.Refresh;
				}
				
				if (!hasChanges) { return; }

				RefreshRightLevelModel();
			}
		}
		/// <summary>
		/// Clearing RightLevel first reverts and drops the old model, so the panel shows empty
		/// while GetRightLevel runs; with no descriptor or license manager it stays empty.
		/// </summary>
		void RefreshRightLevelModel() {
			RightLevel = null;
			messageController.Reset();

			if (_rightLevelDescriptor == null || ProjectRights.Instance == null || ProjectRights.Instance.LicenseManager == null) { return; }

			System.Action<IAsyncProcess> finished = delegate(IAsyncProcess process) { 
				if (process == null || !process.IsCompleted) { return; }

				// A failed load leaves the model null and logs the name of the descriptor that is
				// current when the finisher runs.
				RightLevel = !process.Result.IsOk ? null : process.ResultObject as RightLevel;
				if (!process.Result.IsOk) {
					string message = string.Format(aux.UserText.GetLocalizedString("Can't load access level '{0}'"), _rightLevelDescriptor == null ? string.Empty : _rightLevelDescriptor.Name);
					aux.Trace.Error(message);
				}
			};
			var childProcess = ProjectRights.Instance.LicenseManager.GetRightLevel(_rightLevelDescriptor);
			this.ProcessController.CurrentProcess = new AsyncProcessWithFinisher(childProcess, finished);
		}
		/// <summary>
		/// Swapping the model moves the OnWasChanged-to-Refresh hookup and reverts the old level,
		/// which discards its unsaved edits; every assignment that changes the value, including to
		/// null, ends with a Refresh.
		/// </summary>
		IRightLevel RightLevel {
			get { return _rightLevel; }
			set {
				if (_rightLevel == value) { return; }

				if (_rightLevel != null) { 
					_rightLevel.OnWasChanged -= Refresh;
					_rightLevel.Revert();
				}
				_rightLevel = value;
				if (_rightLevel != null) { 
					_rightLevel.OnWasChanged += Refresh;
				}

				Refresh();
			}
		}
		#endregion Properties
	}
}
