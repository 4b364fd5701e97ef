/*
 * Shows which actions a team user's access role allows and lets that role be changed. Setting User
 * runs the handler added in Initialize, which finds the role descriptor by the user's
 * AccessRoleId. The RightLevelDescriptor setter then refreshes the selector and starts an async
 * download of the detailed RightLevel, whose setter calls Refresh to toggle one CanvasGroup per
 * permission. Picking a role in the combobox starts an async change on ProjectRights and logs the
 * outcome; both async operations go through the shared ProcessController. Initialize runs once,
 * WillAppear subscribes to project events, and DidDisappear unsubscribes, clears User and resets
 * the processes.
 */
using UnityEngine;

namespace ui5
{
	[System.Serializable]
	internal class RightLevelInfoController
	{
		#region ui

		[SerializeField]
		private CanvasGroup screenBlocker;

		[SerializeField]
		private ZText userNameElement;

		[SerializeField]
		private AssignRightsCombobox rigthLevelSelector;

		[SerializeField]
		private MessageController messsageController;

		[Header("Info")]
		[Header("row 1")]
		[SerializeField]
		private CanvasGroup edit3dBlocker;

		[SerializeField]
		private CanvasGroup commentIssueBlocker;

		[SerializeField]
		private CanvasGroup editIssueVisibilityBlocker;

		[Header("row 2")]
		[SerializeField]
		private CanvasGroup append3dBlocker;

		[SerializeField]
		private CanvasGroup editIssueStatusBlocker;

		[SerializeField]
		private CanvasGroup tagIssueBlocker;

		[Header("row 3")]
		[SerializeField]
		private CanvasGroup edit2dBlocker;

		[SerializeField]
		private CanvasGroup closeIssueBlocker;

		[SerializeField]
		private CanvasGroup createNewTagsBlocker;

		[Header("row 4")]
		[SerializeField]
		private CanvasGroup append2dBlocker;

		[SerializeField]
		private CanvasGroup editIssueTitleBlocker;

		[SerializeField]
		private CanvasGroup editIssueMarkupBlocker;

		[Header("row 5")]
		[SerializeField]
		private CanvasGroup addEditViewpointsBlocker;

		[SerializeField]
		private CanvasGroup editIssueDeadlineBlocker;

		[SerializeField]
		private CanvasGroup deleteIssueBlocker;

		[Header("row 6")]
		[SerializeField]
		private CanvasGroup addEditVideoTracksBlocker;

		[SerializeField]
		private CanvasGroup editIssueAssigneeBlocker;

		[SerializeField]
		private CanvasGroup manageProjectRightsAndInvitePeapleBlocker;

		[Header("row 7")]
		[SerializeField]
		private CanvasGroup viewPublicIssuesBlocker;

		[SerializeField]
		private CanvasGroup editIssueReporterBlocker;

		[SerializeField]
		private CanvasGroup revertProjectToOlderRevisionBlocker;

		[Header("row 8")]
		[SerializeField]
		private CanvasGroup createIssueBlocker;

		[SerializeField]
		private CanvasGroup editIssueWatchersBlocker;
		#endregion ui
		private ralveto.Project.TeamUser _user;
		private System.Action OnUserWasChanged;
		private project.settings.IRightLevelDescriptor _rightLevelDesctriptor;
		private project.settings.IRightLevel _rightLevel;
		/// <summary>
		/// The role change and the detail download both assign their process to CurrentProcess
		/// here, wrapped with a finisher that handles the result.
		/// </summary>
		public readonly threading.AsyncProcessesController ProcessController = new threading.AsyncProcessesController();

		public void WillDisappear()
		{
			rigthLevelSelector.HideDropDown();
			messsageController.Reset();
		}//Function

		public void DidDisappear()
		{
			Unsubscribe();
			messsageController.ViewDidDisappear();
			// Clearing User also sets RightLevelDescriptor and RightLevel to null through their
			// setters, which detaches the selector and Refresh from the old objects' OnWasChanged
			// events.
			User = null;
			ProcessController.Reset();
		}//Function

		public void WillAppear()
		{
			Subscribe();
			messsageController.ViewWillAppear();
			rigthLevelSelector.Refresh();
		}//Function

		public void DidAppear()
		{
		}//Function

		public void Refresh()
		{
			// All updates are skipped unless UIHelper reports the screen blocker visible, so
			// changes made while hidden appear only on a later Refresh.
			if(!UIHelper.IsVisible(screenBlocker.transform))
			{
				return;
			}//if

			if(RightLevelDescriptor != null)
			{
				rigthLevelSelector.TrySelectRights(RightLevelDescriptor);
			}
			else
			{
				// With no descriptor, the selector shows empty text rather than keeping the last
				// role.
				rigthLevelSelector.SetTextUntilUserPick(string.Empty);
			}//if

			// The selector is locked when no user is set or when the user's e-mail equals
			// vim.UserInfo.CurrentUserEMail.
			rigthLevelSelector.Interactable = User != null && User.EMail != vim.UserInfo.CurrentUserEMail;
			screenBlocker.interactable = project.settings.ProjectRights.Instance != null && User != null;
			// The format string puts the full name, in size 16 white rich text, before the
			// localized sentence; with no user the label is empty.
			string text = aux.UserText.GetLocalizedString("<size=16><color=#ffffffff>{0}</color></size> has the following rights:");
			userNameElement.text = User == null ? string.Empty : string.Format(text, User.FullName);
			messsageController.Refresh();
			RefreshRightLevel();
		}//Function

		private void RefreshRightLevel()
		{
			// Each blocker becomes interactable only if a RightLevel is loaded and its matching
			// flag is true. While RightLevel is null, e.g. during a download, every row is
			// disabled.
			edit3dBlocker.interactable = RightLevel != null && RightLevel.edit_3d;
			commentIssueBlocker.interactable = RightLevel != null && RightLevel.comment_issue;
			editIssueVisibilityBlocker.interactable = RightLevel != null && RightLevel.edit_issue_visibility;
			append3dBlocker.interactable = RightLevel != null && RightLevel.append_3d;
			editIssueStatusBlocker.interactable = RightLevel != null && RightLevel.edit_issue_status;
			tagIssueBlocker.interactable = RightLevel != null && RightLevel.tag_issue;
			edit2dBlocker.interactable = RightLevel != null && RightLevel.edit_2d;
			closeIssueBlocker.interactable = RightLevel != null && RightLevel.close_issue;
			createNewTagsBlocker.interactable = RightLevel != null && RightLevel.create_new_tags;
			append2dBlocker.interactable = RightLevel != null && RightLevel.append_2d;
			editIssueTitleBlocker.interactable = RightLevel != null && RightLevel.edit_issue_title;
			editIssueMarkupBlocker.interactable = RightLevel != null && RightLevel.edit_issue_markup;
			addEditViewpointsBlocker.interactable = RightLevel != null && RightLevel.add_edit_viewpoints;
			editIssueDeadlineBlocker.interactable = RightLevel != null && RightLevel.edit_issue_deadline;
			deleteIssueBlocker.interactable = RightLevel != null && RightLevel.delete_issue;
			addEditVideoTracksBlocker.interactable = RightLevel != null && RightLevel.add_edit_videotracks;
			editIssueAssigneeBlocker.interactable = RightLevel != null && RightLevel.edit_issue_assignee;
			manageProjectRightsAndInvitePeapleBlocker.interactable = RightLevel != null && RightLevel.manage_project_rights;
			viewPublicIssuesBlocker.interactable = RightLevel != null && RightLevel.view_public_issues;
			editIssueReporterBlocker.interactable = RightLevel != null && RightLevel.edit_issue_reporter;
			revertProjectToOlderRevisionBlocker.interactable = RightLevel != null && RightLevel.revert_project_to_older_revision;
			createIssueBlocker.interactable = RightLevel != null && RightLevel.create_issue;
			editIssueWatchersBlocker.interactable = RightLevel != null && RightLevel.edit_issue_watchers;
		}//Function

		public void Initialize()
		{
			rigthLevelSelector.OnUserSelectedRights += ChangeUserAccessLevel;

			// This handler looks up the descriptor matching the user's AccessRoleId, or uses null
			// when there is no user, then refreshes. The descriptor setter starts the detail
			// download only when the descriptor actually changes.
			OnUserWasChanged += delegate
			{
				RightLevelDescriptor = User == null ? null : FindRightLevelDescriptor(User.AccessRoleId);
				Refresh();
			};
		}//Function

		/// <summary>
		/// This is the handler for ProjectRights.OnTeamUserChanged. It reruns the user-change
		/// handler, so the role is looked up again from AccessRoleId and the view is refreshed.
		/// </summary>
		private void CheckUser(ralveto.Project.TeamUser user)
		{
			if(User != User)
			{
				return;
			}//if

			if(OnUserWasChanged != null)
			{
				OnUserWasChanged();
			}//if
		}//Function

		private void Subscribe()
		{
			// Subscribing is skipped when ProjectRights or its LicenseManager is missing, and
			// Unsubscribe applies the same check.
			if(project.settings.ProjectRights.Instance == null || project.settings.ProjectRights.Instance.LicenseManager == null)
			{
				return;
			}//if

			// License changes refresh the selector, and team user changes go to CheckUser.
			project.settings.ProjectRights.Instance.LicenseManager.OnWasChanged += rigthLevelSelector.Refresh;
			project.settings.ProjectRights.Instance.OnTeamUserChanged += CheckUser;
		}//Function

		private void Unsubscribe()
		{
			if(project.settings.ProjectRights.Instance == null || project.settings.ProjectRights.Instance.LicenseManager == null)
			{
				return;
			}//if

			project.settings.ProjectRights.Instance.LicenseManager.OnWasChanged -= rigthLevelSelector.Refresh;
			project.settings.ProjectRights.Instance.OnTeamUserChanged -= CheckUser;
		}//Function

		private void ChangeUserAccessLevel(project.settings.IRightLevelDescriptor level)
		{
			// Picking nothing, or the role the user already has, starts no request.
			if(level == null || level.Equals(RightLevelDescriptor))
			{
				return;
			}//if

			// The role names are captured now, so the logged message names the roles as they were
			// when the request began; an empty "from" means no role was known.
			string from = RightLevelDescriptor == null ? string.Empty : RightLevelDescriptor.Name;
			string to = level.Name;
			System.Action<threading.IAsyncProcess> finisher = delegate(threading.IAsyncProcess process)
			{
				// A missing or unfinished process is ignored. Otherwise success is logged as
				// information and failure as an error, with both names wrapped by
				// ColoriseWithWhite.
				if(process == null || !process.IsCompleted)
				{
					return;
				}//if

				string message = process.Result.IsOk ?
					string.Format(aux.UserText.GetLocalizedString("Access rights were changed successfully from '{0}' to '{1}'"), MessageController.ColoriseWithWhite(from), MessageController.ColoriseWithWhite(to)) :
					string.Format(aux.UserText.GetLocalizedString("Can't change access rights from '{0}' to '{1}'"), MessageController.ColoriseWithWhite(from), MessageController.ColoriseWithWhite(to))
				;

				if(process.Result.IsOk)
				{
					aux.Trace.Information(message);
				}
				else
				{
					aux.Trace.Error(message);
				}//if
			};

			threading.IAsyncProcess process = project.settings.ProjectRights.Instance.Change(User, level);
			ProcessController.CurrentProcess = new threading.AsyncProcessWithFinisher(process, finisher);
		}//Function

		private project.settings.IRightLevelDescriptor FindRightLevelDescriptor(int id)
		{
			if(project.settings.ProjectRights.Instance == null || project.settings.ProjectRights.Instance.LicenseManager == null)
			{
				return null;
			}//if

			// Returns the first descriptor in LicenseManager.Rights whose Id equals the role id.
			return project.settings.ProjectRights.Instance.LicenseManager.Rights.Find(delegate(project.settings.IRightLevelDescriptor descriptor)
			{
				return descriptor.Id == id;
			});
		}//Function

		public ralveto.Project.TeamUser User
		{
			get
			{
				return _user;
			}//get

			set
			{
				// Users are compared by reference: setting the same user object again causes no
				// lookup, while a different object for the same person triggers one.
				if(_user == value)
				{
					return;
				}//if

				_user = value;

				if(OnUserWasChanged != null)
				{
					OnUserWasChanged();
				}//if
			}//set
		}//prop

		private project.settings.IRightLevelDescriptor RightLevelDescriptor
		{
			get
			{
				return _rightLevelDesctriptor;
			}//get

			set
			{
				if(_rightLevelDesctriptor == value)
				{
					return;
				}//if

				// The reference test above returns early only for the same object, while Equals
				// decides whether to notify. For example, replacing a descriptor with a distinct
				// instance that Equals it moves the OnWasChanged subscription to the new instance
				// but skips the selector refresh and the detail download.
				bool notify = _rightLevelDesctriptor == null || !_rightLevelDesctriptor.Equals(value);

				if(_rightLevelDesctriptor != null)
				{
					// Moves the selector's Refresh subscription from the old descriptor to the new
					// one.
					_rightLevelDesctriptor.OnWasChanged -= rigthLevelSelector.Refresh;
				}//if

				_rightLevelDesctriptor = value;

				if(_rightLevelDesctriptor != null)
				{
					_rightLevelDesctriptor.OnWasChanged += rigthLevelSelector.Refresh;
				}//if

				if(!notify)
				{
					return;
				}//if

				rigthLevelSelector.Refresh();
				RefreshRightLevelModel();
			}//set
		}//prop

		private void RefreshRightLevelModel()
		{
			// Clearing first runs the RightLevel setter, which disables every permission row until
			// the download finishes. The rows stay disabled for good when no descriptor or manager
			// exists.
			RightLevel = null;

			if(_rightLevelDesctriptor == null || project.settings.ProjectRights.Instance == null || project.settings.ProjectRights.Instance.LicenseManager == null)
			{
				return;
			}//if

			System.Action<threading.IAsyncProcess> finisher = delegate(threading.IAsyncProcess process)
			{
				if(process == null || !process.IsCompleted)
				{
					return;
				}//if

				// A failed result, or one that is not a project.settings.RightLevel, becomes null,
				// which disables every row.
				RightLevel = process.Result.IsOk ? process.ResultObject as project.settings.RightLevel : null;

				if(!process.Result.IsOk)
				{
					// The name is read when the download ends, so it belongs to whichever
					// descriptor is current at that moment.
					string message = string.Format(aux.UserText.GetLocalizedString("Can't download details for '{0}'"), _rightLevelDesctriptor == null ? string.Empty : _rightLevelDesctriptor.Name);
					aux.Trace.Error(message);
				}//if
			};

			threading.IAsyncProcess process = project.settings.ProjectRights.Instance.LicenseManager.GetRightLevel(_rightLevelDesctriptor);
			ProcessController.CurrentProcess = new threading.AsyncProcessWithFinisher(process, finisher);
		}//Function

		private project.settings.IRightLevel RightLevel
		{
			get
			{
				return _rightLevel;
			}//get

			set
			{
				if(_rightLevel == value)
				{
					return;
				}//if

				if(_rightLevel != null)
				{
					// Moves Refresh from the old model's OnWasChanged to the new one's, so changes
					// to the shown right level redraw the view.
					_rightLevel.OnWasChanged -= Refresh;
				}//if

				_rightLevel = value;

				if(_rightLevel != null)
				{
					_rightLevel.OnWasChanged += Refresh;
				}//if

				// Refresh runs on every real change, including a change to null.
				Refresh();
			}//set
		}//prop
	}//Class
}//Namespace
