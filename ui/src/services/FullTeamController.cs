/*
 * Holds the team of the currently loaded cloud project with a lowercase email index, requesting it
 * from the revision control service whenever the loaded project changes and clearing it on unload
 * or for projects that are not in the cloud. The public UpdateFullTeam passes
 * LoadedProject.Instance to the private overload, whose every branch, including stale or failed
 * answers, calls the optional callback. UpdateTeam replaces the list, rebuilds the index and
 * raises OnFullTeamChanged.
 */
namespace services
{
	using System;
	using System.Collections.Generic;
	using UnityEngine;
	using static vim.Marker;
	using TeamUser = ralveto.Project.TeamUser;
	using ProjectReference = ralveto.ProjectReference;
	using UserInfo = vim.UserInfo;

	public sealed class FullTeamController : MonoBehaviour
	{
		public static FullTeamController Instance { get { return aux.Singleton<FullTeamController>.Instance; } }
		#region Properties and Fields
		/// <summary>Getter for full team</summary>
		public List<TeamUser> FullTeam { get { return team; } }

		public string UserEmail { get { return UserInfo.CurrentUser == null ? System.String.Empty : UserInfo.CurrentUser.EMail; } }

		public TeamUser LocalUser { get { return FindUser(this.UserEmail); } }
		#endregion // Properties and Fields

		#region Methods
		private Dictionary<string, TeamUser> email2user = new Dictionary<string, TeamUser>();
		/// <summary>
		/// Replaced as a whole by UpdateTeam, so lists obtained earlier from FullTeam are not
		/// changed by later updates.
		/// </summary>
		private List<TeamUser> team = new List<TeamUser>();

		private void Start()
		{
			LoadedProject.OnProjectWasChanged += (proj) =>
			{
				UpdateFullTeam(null);
			};

			LoadedProject.OnProjectWillUnloaded += (project, onAppQuit) =>
			{
				if (!onAppQuit)
					ClearUsers();
			};
		}

		public TeamUser FindUser(string email)
		{
			if (string.IsNullOrEmpty(email))
				return null;

			TeamUser res;
			return email2user.TryGetValue(email.ToLower(), out res) ? res : null;
		}

		/// <summary>
		/// If starting the update throws, the exception is logged and the callback is still called
		/// so callers are not left waiting.
		/// </summary>
		public void UpdateFullTeam(System.Action callback = null)
		{
			try
			{
				UpdateFullTeam(LoadedProject.Instance, callback);
			}
			catch (Exception ex)
			{
				Debug.LogException(ex);
				if (callback != null)
				{
					callback();
				}
			}
		}

		/// <summary>
		/// The given list is kept by reference; with duplicate emails differing in case, the later
		/// entry wins in the index.
		/// </summary>
		private void UpdateTeam(List<TeamUser> userlist)
		{
			team = userlist;

			email2user.Clear();
			team.ForEach(u =>
			{
				email2user[u.EMail.ToLower()] = u;
			});

			if (fullTeamChanged != null)
				fullTeamChanged(this.FullTeam);
		}

		private System.Action<List<TeamUser>> fullTeamChanged;

		/// <summary>
		/// Full team Changed event
		/// </summary>
		public event System.Action<List<TeamUser>> OnFullTeamChanged
		{
			add { fullTeamChanged += value; }
			remove { fullTeamChanged -= value; }
		}

		private void UpdateFullTeam(ralveto.Project proj, System.Action callback)
		{
			if (proj == null)
			{
				ClearUsers();

				if (callback != null)
				{
					callback();
				}

				return;
			}

			ProjectReference reference = proj.GetProjectReference();
			// Without a reference or for a non-cloud project the team is emptied immediately and
			// no request is made.
			if (reference == null || !reference.IsCloudProject())
			{
				ClearUsers();

				if (callback != null)
				{
					callback();
				}

				return;
			}

			ProjectReference requestProject = reference;
			amazon.lib.RevisionControl.Request_ProjectTeam(
				requestProject,
				(res, answerProject, lst) =>
				{
					// An answer for a bucket other than the loaded project's belongs to an earlier
					// project request, so it is dropped without touching the team.
					ProjectReference currentProject = LoadedProject.Instance == null ? null : LoadedProject.Instance.GetProjectReference();
					if ((currentProject == null || answerProject == null || !string.Equals(currentProject.BucketName, answerProject.BucketName)))
					{
						if (callback != null)
							callback();
						return;
					}

					// A failed answer keeps the previous team.
					if (res != amazon.lib.Result.OK)
					{
						if (callback != null)
						{
							callback();
						}
						return;
					}

					UpdateTeam(lst);

					if (callback != null)
					{
						callback();
					}
				},
				true);
		}

		/// <summary>
		/// Assigns a fresh empty list and raises the change event.
		/// </summary>
		private void ClearUsers()
		{
			UpdateTeam(new List<TeamUser>());
		}
		#endregion // Methods
	} // class FullTeamController
} // namespace services
