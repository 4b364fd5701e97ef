/*
 * Keeps the current user's account state for the UI: the loaded project's team with an email
 * index, the avatar texture, the logout flow and user info lookups. Start subscribes to team,
 * project load and unload, ticket and logout events, so the team is refetched after a load or team
 * change, emptied on unload, and the avatar is reloaded when the ticket changes. UpdateTeam
 * rebuilds the lowercase email index and raises TeamChanged; the Avatar setter releases the
 * previous cached texture. GetUserInfo is a coroutine that answers from a static cache, from the
 * current room's users or from one server request per user id.
 */
namespace services
{
	using iGUI;
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using UnityEngine;
	using static vim.Marker;
	using TeamUser = ralveto.Project.TeamUser;
	using UserInfo = vim.UserInfo;

	public sealed class AccountController : MonoBehaviour
	{
		public static AccountController Initialize() { return Instance; }

		public static AccountController Instance
		{
			get { return aux.Singleton<AccountController>.Instance; }
		}

		private void Start()
		{
			aux.Singleton<licenses.LicensesHelper>.Instance.Initialize();

			api.OnTeamChanged += UpdateUsers;

			aux.Singleton<ProjectOpener>.Instance.AfterLoad += (project) =>
			{
				UpdateUsers();
			};

			// On application quit the team is left as it is.
			LoadedProject.OnProjectWillUnloaded += (project, onAppQuit) =>
			{
				if (!onAppQuit)
					ClearUsers();
			};

			#region User Avatar
			aux.Singleton<RevisionControl>.Instance.TicketChanged += (amazon.lib.ITicket ticket) =>
			{
				this.UpdateAvatar();
			};
			this.UpdateAvatar();
			#endregion // User Avatar

			amazon.lib.RevisionControl.OnCurrentUserLogout += (bool doesErrorHappen) =>
			{
				aux.Singleton<ui.screens.LoginScreen>.Instance.Minimized = false;

				if (doesErrorHappen)
					aux.Trace.Error(aux.UserText.loginInformationHasExpired);
			};
		}

		/// <summary>
		/// Setting Avatar to null goes through the setter, which releases a cached non-default
		/// texture and notifies listeners.
		/// </summary>
		private void OnDestroy()
		{
			this.Avatar = null;
		}

		/// <summary>
		/// Compares emails exactly, unlike FindUser, which ignores case.
		/// </summary>
		public static bool IsSelf(string email) { return UserInfo.CurrentUser != null && email == vim.UserInfo.CurrentUserEMail; }

		public string UserEmail { get { return UserInfo.CurrentUser == null ? System.String.Empty : UserInfo.CurrentUser.EMail; } }

		public TeamUser LocalUser
		{
			get
			{
				return FindUser(this.UserEmail);
			}
		}

		/// <summary>
		/// Keys are lowercased emails; the map is rebuilt by UpdateTeam from users.
		/// </summary>
		private Dictionary<string, TeamUser> email2user = new Dictionary<string, TeamUser>();

		public TeamUser FindUser(string email)
		{
			if (string.IsNullOrEmpty(email))
				return null;

			TeamUser res;
			return email2user.TryGetValue(email.ToLower(), out res) ? res : null;
		}

		/// <summary>
		/// Falls back from the team member's full name to the current user's name (exact email
		/// match), then to the email itself; null or empty input is returned unchanged.
		/// </summary>
		public string TryResolveUserName(string email)
		{
			if (string.IsNullOrEmpty(email))
				return email;

			TeamUser user = FindUser(email);
			if (user != null)
				return user.FullName;

			if (UserInfo.CurrentUser != null && UserInfo.CurrentUser.EMail == email)
				return UserInfo.CurrentUser.FullName;

			return email;
		}

		private List<TeamUser> users = new List<TeamUser>();
		public List<TeamUser> Users { get { return users; } }

		private System.Action<List<TeamUser>> OnTeamChanged;
		public event System.Action<List<TeamUser>> TeamChanged
		{
			add { OnTeamChanged += value; }
			remove { OnTeamChanged -= value; }
		}

		private void UpdateTeam()
		{
			email2user.Clear();
			// If two members differ only in email case, the later one in the list wins.
			users.ForEach(u =>
			{
				email2user[u.EMail.ToLower()] = u;
			});

			if (OnTeamChanged != null)
				OnTeamChanged(this.Users);
		}

		private void UpdateUsers()
		{
			try
			{
				// GetTeam can replace the list object behind Users, while ClearUsers empties it in
				// place; finally rebuilds the index and raises the event even when GetTeam throws.
				api.GetTeam(out users);
			}
			catch (Exception ex)
			{
				Debug.LogException(ex);
			}
			finally
			{
				UpdateTeam();
			}
		}

		private void ClearUsers()
		{
			users.Clear();
			UpdateTeam();
		}

		/// <summary>
		/// Built once and kept statically; it returns true for both answers and logs out only on
		/// confirmation.
		/// </summary>
		private static Func<bool, bool> changeUserAnswer;

		public static void ChangeUser()
		{
			// Without authorization there is nothing to log out of, so the login screen is shown
			// without asking.
			if (aux.Singleton<RevisionControl>.Instance.NeedAuthorization)
			{
				aux.Singleton<ui.screens.LoginScreen>.Instance.Minimized = false;
				return;
			}

			if (changeUserAnswer == null)
			{
				changeUserAnswer = (bool ok) =>
				{
					if (!ok)
						return true;

					aux.Singleton<RevisionControl>.Instance.LogoutAsync();
					aux.Singleton<ui.screens.LoginScreen>.Instance.Minimized = false;
					return true;
				};
			}

			Func<bool, bool> userAnswer = changeUserAnswer;

			ralveto.Project proj = LoadedProject.Instance;
			// With no project or a local one the plain logout question is used; otherwise the
			// question also names the loaded project's title.
			string question = proj == null || proj.IsLocal ?
				string.Format(aux.UserText.LogoutConfirmation, UserInfo.CurrentUser.FullName, UserInfo.CurrentUser.EMail) :
				string.Format(aux.UserText.UnloadWhileLogoutConfirmation, UserInfo.CurrentUser.FullName, UserInfo.CurrentUser.EMail, proj.Title);
			aux.Trace.Confirmation(question, aux.UserText.LogOut, aux.UserText.Cancel, userAnswer);
		}

		[SerializeField]
		private UnityEngine.Texture defaultAvatar;

		private Texture _avatar;
		public Texture Avatar
		{
			get { return _avatar; }
			// Assigning the same texture does nothing; the default avatar is never released to
			// TextureCache, any other previous texture is.
			private set
			{
				if (_avatar == value)
				{
					return;
				}

				if (_avatar != null && _avatar != defaultAvatar)
				{
					aux.TextureCache.UnUse(_avatar);
				}

				_avatar = value;

				if (OnAvatarWasChanged != null)
				{
					OnAvatarWasChanged(_avatar);
				}
			}
		}

		System.Action<Texture> OnAvatarWasChanged;
		public event System.Action<Texture> AvatarWasChanged
		{
			add { OnAvatarWasChanged += value; }
			remove { OnAvatarWasChanged -= value; }
		}

		public void UpdateAvatar()
		{
			var user = UserInfo.CurrentUser;
			string url = user == null ? string.Empty : user.AvatarUrl;
			this.UpdateAvatar(url);
		}

		private void UpdateAvatar(string url)
		{
			// The default is shown at once and replaced when the download finishes; a null texture
			// is ignored, and one arriving while the object is inactive is released instead of
			// shown.
			Avatar = defaultAvatar;

			if (string.IsNullOrEmpty(url))
				return;

			Action<Texture> action = (Texture texture) =>
			{
				if (texture == null)
					return;

				if (!gameObject.activeSelf)
				{
					aux.TextureCache.UnUse(texture);
					return;
				}

				this.Avatar = texture;
			};
			aux.ProjectHelper.RequestToDownloadImage(url, true, FilterMode.Bilinear, action);
		}

		/// <summary>
		/// Static, so shared by all instances; userInfoRequests holds the ids whose server request
		/// is still in flight.
		/// </summary>
		private static IDictionary<string, UserInfo> userInfoCache =
			new Dictionary<string, UserInfo>();
		private static HashSet<string> userInfoRequests = new HashSet<string>();
		public IEnumerator GetUserInfo(string userId, Action<UserInfo> action)
		{
			yield return new WaitForEndOfFrame();

			if (string.IsNullOrEmpty(userId))
			{
				if (action != null)
					action(null);
				yield break;
			}

			// A second caller for the same id waits for the pending request, then finds its result
			// in the cache if it succeeded.
			while (userInfoRequests.Contains(userId))
				yield return new WaitForEndOfFrame();

			UserInfo userInfo = null;
			if (userInfoCache.TryGetValue(userId, out userInfo))
			{
				if (action != null)
					action(userInfo);
				yield break;
			}

			if (aux.Singleton<NetworkControl>.Instance.Client.CurrentEvvirelRoom != null)
			{
				amazon.lib.Notifier.NetworkUser networkUser =
					aux.Singleton<NetworkControl>.Instance.Client.CurrentEvvirelRoom.GetUser(userId);
				// A room member with an avatar URL is cached and returned without a server
				// request.
				if (networkUser != null && networkUser.AvatarUrl != null)
				{
					UserInfo uinfo = new UserInfo(userId, networkUser.FirstName, networkUser.LastName, networkUser.AvatarUrl, networkUser.EMail);
					userInfoCache[userId] = uinfo;

					if (action != null)
						action(uinfo);

					yield break;
				}
			}

			userInfoRequests.Add(userId);

			amazon.lib.AccountManager.RequestGetUserInfo(userId, (resInfo, user, CompletedSynchronously) =>
			{
				// Only a successful, non-null answer is cached; the id is released either way, and
				// the action receives whatever user came back.
				if (resInfo.res == amazon.lib.Result.OK && !userInfoCache.ContainsKey(userId) && user != null)
				{
					userInfoCache[userId] = user;
				}

				userInfoRequests.Remove(userId);

				if (action != null)
					action(user);
			});
		}
	}
} // services
