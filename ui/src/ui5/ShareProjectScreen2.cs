/*
 * Drives the project sharing screen: it lists the owner and team members with their rights levels,
 * invites new users at the selected level, changes or removes members' rights, and reports results
 * through the message controller. Each server call returns an async process, which is queued with
 * a callback and polled from Update; Update runs callbacks for finished processes and blocks input
 * while any are pending. The rights and license managers are attached in WillAppear and detached
 * in DidDisappear, so their change events rebuild the list only while the screen is shown.
 * Permission changes can push the app back out of the sharing screens when sharing is no longer
 * enabled.
 */
using UnityEngine; 
using System.Collections.Generic;
using System.Collections;
using System; 
using System.Linq;   
using ui5;
using static amazon.lib.RevisionControl;
using project.settings;  

namespace ui5
{
	public sealed class ShareProjectScreen2 : EditProjectScreen
	{  
		[SerializeField, Header("specific")]
		CanvasGroup screenBlocker;
	  	
		[SerializeField]
		private InviteController inviteController; // Controller for invite process

		[SerializeField]
		private UnityEngine.UI.Button inviteElement;

		[SerializeField]
		AssignRightsCombobox rigthLevelSelector;

		[SerializeField]
		UnityEngine.UI.Button manageRightsLevel;

		[SerializeField]
		FilteredScrollSharing usersList;

		[SerializeField]
		private MultilineMessageController messageController; 

        private ILicenseManager _licenseManager;
        /// <summary>
        /// The setter moves the RefreshModel subscription from the old manager to the new one. The
        /// equality check stops a repeated assignment of the same instance from subscribing twice,
        /// and assigning null only unsubscribes.
        /// </summary>
        public ILicenseManager LicenseManager { 

            get { return _licenseManager; }
            set
            {
            	if (_licenseManager == value) return;
                if (_licenseManager != null)
                	_licenseManager.OnWasChanged -= RefreshModel;
                _licenseManager = value;
                if (_licenseManager != null)
                    _licenseManager.OnWasChanged += RefreshModel;  
            }
        }

        private IProjectRights _ProjectRights;
        /// <summary>
        /// Same subscription swap as LicenseManager, and it logs every real change of the instance
        /// as a warning.
        /// </summary>
        public IProjectRights ProjectRightsManager
        { 
            get { return _ProjectRights; }
            set
            {
            	if (_ProjectRights == value) return;
            	Debug.LogWarningFormat("ProjectRights changed: {0} => {1}", _ProjectRights, value);
                if (_ProjectRights != null)
                	_ProjectRights.OnWasChanged -= RefreshModel;
                _ProjectRights = value;
                if (_ProjectRights != null)
                    _ProjectRights.OnWasChanged += RefreshModel;  
            }
        }

        // Processes list
        private List<Process> runningProcceses = new List<Process>();
		/// <summary>
		/// Count of pending processes seen on the last non-minimized frame. Update compares against
		/// it so that the busy and interactable flags are toggled only when the count changes.
		/// </summary>
		private int lastProcesses = 0;

		/// <summary>
		/// Pairs a pending server operation with the handler that Update calls once it completes,
		/// or when the screen is minimized.
		/// </summary>
		class Process
		{
            public threading.IAsyncProcess process;
			public Action<threading.IAsyncProcess> callback;
		}


		/// <summary>
		/// Wires the list's delete, rights and info events, the rights selector and both buttons
		/// once, when the component is created.
		/// </summary>
		protected override void Awake ()
        { 
        	base.Awake();

        	usersList.Init();
        	usersList.OnUserDelete += HandleRemoveUserClick;
            usersList.OnUserRightsChange += HandleUserRightsSelected;
            usersList.OnUserInfoClick += HandleUserInfoClick;

            rigthLevelSelector.OnSelectedRightsChanged += HandleSelectedRightsChanged;  

            inviteElement.onClick.AddListener(InviteHandler);  
            manageRightsLevel.onClick.AddListener(HandleManageRightLevels);
        } 


        protected override void Start()
		{
			base.Start();

			// ScreenState identifies this screen in the state comparisons in ProcessStateChanging
			// and NeedUpdateStateHistory.
			ScreenState = application.logic.ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN;
			// Any permission change rechecks whether the user may still be on a sharing screen.
			vim.Marker.api.OnPermissionsChanged += ValidateScreenState;
			// Unloading the project calls inviteController.RemoveAll, the same call that clears
			// invitees after an invite completes.
			LoadedProject.OnProjectDidUnloaded += inviteController.RemoveAll;
		}

		private void OnDestroy()
		{
			LoadedProject.OnProjectDidUnloaded -= inviteController.RemoveAll;
		}

		protected override void Refresh()
        {
			base.Refresh ();  
            // The blocker accepts input only while a ProjectRights instance exists.
            screenBlocker.interactable = ProjectRights.Instance != null;
			inviteController.RefreshView();
        }

        protected override void WillDisappear()
        { 
        	base.WillDisappear();
            inviteController.ViewWillDisappear(); 
            usersList.WillDisappear();
        } 

        protected override void DidDisappear()
        {
        	base.DidDisappear();
            inviteController.ViewDidDisappear();
            // Detaching both managers unsubscribes RefreshModel, so a hidden screen ignores rights
            // and license changes.
            LicenseManager = null;
            ProjectRightsManager = null;
            usersList.IsActive = false; 
            rigthLevelSelector.HideDropDown();
            messageController.ViewDidDisappear();
        } 

        protected override void WillAppear() 
        { 
        	base.WillAppear();
            inviteController.ViewWillAppear(); 
            // Attaching the managers subscribes RefreshModel before the first list build, so
            // changes that arrive after this point rebuild the list.
            ProjectRightsManager = ProjectRights.Instance;  
            LicenseManager = ProjectRights.LicenseManagerInstance;
            usersList.IsActive = true;  
            RefreshUserList();
            rigthLevelSelector.Refresh();
            messageController.ViewWillAppear();
        } 
        
        protected override void DidAppear() 
        { 
        	base.DidAppear();
            inviteController.ViewDidAppear();
        }

        /// <summary>
        /// Going from this screen to a user's rights info screen only hides the messages and
        /// returns without base handling. Coming back while the screen is visible re-shows them
        /// before the base runs.
        /// </summary>
        protected override void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
        {  
        	// Disappear of this view during going to rights info on specific user
        	if (from == ScreenState && to == application.logic.ScreensEnum.PROJECT_SHARE_USER_RIGHT_LEVEL_INFO_SCREEN)
        	{
        		messageController.ViewDidDisappear();
        		return;
        	} 
        	  
        	// Appearing of this view during returning from rights info on specific user
            else if (to == ScreenState && Visible) 
            {
                messageController.ViewWillAppear();
            }
            
			base.ProcessStateChanging(from, to);
        }

        /// <summary>
        /// Returns true for every transition that doesn't start at this screen, and for moves from
        /// here to the two sharing sub-screens, so those moves are recorded and can be reverted.
        /// Other moves from here defer to the base.
        /// </summary>
        protected override bool NeedUpdateStateHistory(application.logic.ScreensEnum from, application.logic.ScreensEnum to) 
        {
             if (from != ScreenState) 
                return true;

             if (to == application.logic.ScreensEnum.PROJECT_SHARE_USER_RIGHT_LEVEL_INFO_SCREEN || 
             	to == application.logic.ScreensEnum.PROJECT_SHARE_MANAGE_RIGHT_LEVEL_SCREEN)
            	return true;

            return base.NeedUpdateStateHistory(from, to);
        }

		/// <summary>
		/// Acts only when the current state is one of the three sharing screens and sharing is not
		/// enabled; a missing project counts as not enabled. It then reverts one state, and reverts
		/// a second time from a sub-screen, because those were entered from the share settings
		/// screen. Example: on the manage screen with sharing revoked, two reverts leave both the
		/// manage screen and the settings screen.
		/// </summary>
		private void ValidateScreenState()
		{
			if (application.logic.FeaturesController.Instance == null) return;

			var curState = application.logic.FeaturesController.Instance.CurrentState;

			if (curState != application.logic.ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN &&
				curState != application.logic.ScreensEnum.PROJECT_SHARE_USER_RIGHT_LEVEL_INFO_SCREEN &&
				curState != application.logic.ScreensEnum.PROJECT_SHARE_MANAGE_RIGHT_LEVEL_SCREEN)
				return;

	        var project = LoadedProject.Instance;
	        var isEnabled = project != null && project.IsEnable(vim.Marker.OP.USERS_SHARE); 
			if (isEnabled)
				return;
			
			application.logic.FeaturesController.Instance.RevertState();

			if (curState == application.logic.ScreensEnum.PROJECT_SHARE_MANAGE_RIGHT_LEVEL_SCREEN ||
				curState == application.logic.ScreensEnum.PROJECT_SHARE_USER_RIGHT_LEVEL_INFO_SCREEN)
				application.logic.FeaturesController.Instance.RevertState();
		}

        // MODEL
        private void RefreshModel()
        { 
            // Called on rights or license manager changes; it rebuilds the manage-button state,
            // the user list and the rights selector.
            RefreshManageRightsLevelAccessability();
            RefreshUserList();
            rigthLevelSelector.Refresh();
        }

        /// <summary>
        /// Builds one row per team member whose AccessRoleId matches a known rights level. Members
        /// with no matching level are left out, and the owner is passed separately. Example: three
        /// members, one of whose role Id isn't in RightsS, give two rows. With no ProjectRights
        /// instance the list is empty and the owner is null.
        /// </summary>
        private void RefreshUserList()
        {  
            List<IRightLevelDescriptor> rights = ProjectRights.RightsS;
            List<ralveto.Project.TeamUser> members = new List<ralveto.Project.TeamUser>(); 
            if (ProjectRights.Instance != null)
                members = ProjectRights.Instance.Team;
            
            ralveto.Project.TeamUser owner = null;
            if (ProjectRights.Instance != null)
            	owner = ProjectRights.Instance.Owner;

            List<TeamUserWrapper> users = new List<TeamUserWrapper>();  
            if (members != null && rights != null)
				foreach (var m in members) 
                { 
                	var user = m;
                    var right = rights.Find(r => r.Id == user.AccessRoleId);
                    
                    if (right != null)
                    {
                        TeamUserWrapper wrapper = new TeamUserWrapper()
                        { 
                            user = user,
                            rights = right
                        };

                        // The rights button is disabled on the user's own entry, as judged by
                        // AccountController.IsSelf.
                        wrapper.canEditRights = !services.AccountController.IsSelf(user.EMail);
                        users.Add(wrapper);
                    }
                }

            usersList.Refresh(owner, users);
        }

        private void HandleSelectedRightsChanged(IRightLevelDescriptor rights)
        {
            RefreshManageRightsLevelAccessability();
        }

        /// <summary>
        /// The manage-levels button is enabled only when a rights level is selected, a project is
        /// loaded, and the user's license role on it is ADMINISTRATOR or OWNER.
        /// </summary>
        private void RefreshManageRightsLevelAccessability()
        {
            bool level = false;
            
            var selectedRights = rigthLevelSelector.GetSelectedRights();
            if (selectedRights != null && LoadedProject.Instance != null)
            {
                var projectUserRights = LoadedProject.Instance.Params.license_role;
                level = projectUserRights == vim.UserInfo.UserRole.ADMINISTRATOR || projectUserRights == vim.UserInfo.UserRole.OWNER;
            }

            manageRightsLevel.interactable = level;
        }
        
        // Processes control
        private void AddProcess(threading.IAsyncProcess proc, Action<threading.IAsyncProcess> callback)
        {
            runningProcceses.Add(new Process()
            {
                process = proc,
                callback = callback
            });
        }

        /// <summary>
        /// Polls pending processes every frame. When minimized, all pending callbacks run and the
        /// list is cleared; lastProcesses isn't updated there, so the next visible frame sees a
        /// count change (for example 1 to 0) and restores interactivity. When visible, finished
        /// processes are handled, and the flags change only when the count changed: 0 to 1 sets
        /// busy and blocks input, and 1 to 0 reverses that.
        /// </summary>
        void Update()
        {
            if (Minimized)
            { 
                if (runningProcceses.Count > 0)
                {
                    // Callbacks run even for unfinished processes. Each callback in this class
                    // returns early when the process isn't completed, so those results are
                    // dropped.
                    CallCallbackOnNotCompletedProcesses();
                    IsBackgroundTaskInProgress = false;
                }     
            }
            else
            {
                CheckForCompletedProcesses();     
                if (lastProcesses != runningProcceses.Count)
                { 
                    var pendingRequests = runningProcceses.Count > 0;
                    IsBackgroundTaskInProgress = pendingRequests;
                    IsInteractable = !pendingRequests;
                }  
                lastProcesses = runningProcceses.Count;
            }
        }

        /// <summary>
        /// Walks backward so that RemoveAt doesn't shift the indices still to be visited. Each
        /// completed process has its callback run once and is then dropped.
        /// </summary>
        private void CheckForCompletedProcesses()
        {
            for (int i = runningProcceses.Count-1; i >= 0; --i)
            {
                Process p = runningProcceses[i];
                if (p.process.IsCompleted)
                {
                    if (p.callback != null)
                        p.callback(p.process);
                    runningProcceses.RemoveAt(i);
                }
            }
        }
        
        /// <summary>
        /// Runs every callback whether or not its process completed, then clears the list.
        /// </summary>
        private void CallCallbackOnNotCompletedProcesses()
        {
            for (int i = runningProcceses.Count-1; i >= 0; --i)
            {
                Process p = runningProcceses[i];
                if (p.callback != null)
                    p.callback(p.process);
            }
            runningProcceses.Clear();
        }

        // User rigths change
        void HandleUserRightsSelected(ralveto.Project.TeamUser user, IRightLevelDescriptor rights)
        {
             // Clears old messages, starts the rights change on the server and queues it;
             // HandleUserRightsChangeFinished reports the result.
             messageController.Reset();
             threading.IAsyncProcess proc = ProjectRights.Instance.Change(user, rights);
             AddProcess(proc, HandleUserRightsChangeFinished);
        }

        void HandleManageRightLevels()
        {
            var currentRightLevel = rigthLevelSelector.GetSelectedRights();
            // Opens the manage-levels screen on the level currently selected in the combobox.
            ManageRightLevelScreen.Instance.Show(currentRightLevel);
        }

        void HandleUserRightsChangeFinished(threading.IAsyncProcess proc)
        {
            // Only failures produce output: a non-OK result becomes a single error message.
            if (!proc.IsCompleted)
                return;

            var res = proc.Result;
            if (res.res != amazon.lib.Result.OK)
                SetOneErrorMessage(aux.NetworkHelper.ToMessage(proc.Result.res));
        }

        // User info 
        private void HandleUserInfoClick(TeamUserWrapper user)
        {
            messageController.Reset();
            // ProcessStateChanging hides the message panel during the move to this info screen.
            UserRightLevelScreen.Instance.Show(user);  
        }

        // Remove user    
        void HandleRemoveUserClick(ralveto.Project.TeamUser user)
        { 
        	messageController.Reset();
            // Starts the removal and queues it; HandleRemoveUserFinished reports failures.
            threading.IAsyncProcess proc = ProjectRights.Instance.RemoveInvitee(user);
            AddProcess(proc, HandleRemoveUserFinished);
        }

        void HandleRemoveUserFinished(threading.IAsyncProcess proc)
        { 
            if (!proc.IsCompleted)
                return;

            var res = proc.Result;
            if (res.res != amazon.lib.Result.OK)
                SetOneErrorMessage(aux.NetworkHelper.ToMessage(proc.Result.res));
        } 
         
        // Invite users
		private void InviteHandler()
		{ 
			// Does nothing when there are no invitees or no selected level. Otherwise it sends one
			// invite for all the addresses at that level, and the closure captures the level name
			// for the rights-changed message.
			messageController.Reset();
            var invitees = inviteController.GetInvitees();

			if (invitees == null || invitees.Count == 0)
                return;

            var level = rigthLevelSelector.GetSelectedRights();
            
            if (level == null)
                return;

            Debug.Log(string.Format("invite: {0} {1} {2}", level.Name, level.Id, aux.TypeHelper.FormString(invitees))); 
            threading.IAsyncProcess proc = ProjectRights.Instance.Invite(invitees, level); 

            AddProcess(proc, (finished) => HandleInviteProcessFinished(finished, level.Name)); 
		}

		/// <summary>
		/// Turns the invite result into a message list, one message per outcome group, in a fixed
		/// order: basic members added, commercial members added with team size, guests, rights
		/// changed for existing members, owner change refused, license overflow and IP-blocked.
		/// Groups with no matching members add nothing. Afterwards the invite field is cleared, and
		/// emails refused for lack of a free commercial slot are put back into it.
		/// </summary>
		private void HandleInviteProcessFinished(threading.IAsyncProcess proc, string rights)
        { 
            if (!proc.IsCompleted) return;

            if (proc.ResultObject == null) return;
            var res = proc.ResultObject as amazon.lib.RevisionControl.ProjectTeamRoleInviteResult;

            // Returns silently when the result isn't a ProjectTeamRoleInviteResult.
            if (res == null) return;

            List<MessageController.MessageData> messages = new List<MessageController.MessageData>();

            // Show total members status
            Debug.Log("team size " + res.slots_busy + "/" + res.slots_total);
            if (res.members != null)
            {
                string tmp = string.Empty;
                foreach (var m in res.members)
                    tmp += "\n" + m.email + " " + m.category + " " + m.result;
                Debug.Log("members:  " + res.members.Count + " \n " + tmp);

                // OK : new team member
                {
                    var membersAdded = GetUsersListByCategory(ProjectTeamRoleInviteResult.Member.Category.BASIC, amazon.lib.Result.OK, res.members); 
                    if (membersAdded.Count > 0)
                    {
                        string info = OkPrefix;
                        info += FormUsersColoredString(membersAdded);
                        info += " " + aux.UserText.GetLocalizedString("TeamInviteInvited");
                        messages.Add(new MessageController.MessageData() { text = info });
                    }
                }

                // OK : new commercial team member
                {
                    var membersAdded = GetUsersListByCategory(ProjectTeamRoleInviteResult.Member.Category.COMMERCIAL, amazon.lib.Result.OK, res.members); 
                    if (membersAdded.Count > 0)
                    {
                        string info = OkPrefix + " ";
                        info += FormUsersColoredString(membersAdded);
                        info += " " + aux.UserText.GetLocalizedString("TeamInviteAdded");
                        // The format receives slots_busy and slots_total, for example 4 and 5 when
                        // four of five slots are used.
                        info += " " + string.Format(aux.UserText.GetLocalizedString("TeamInviteTeamSize"), res.slots_busy, res.slots_total);
                        messages.Add(new MessageController.MessageData() { text = info });
                    }
                }

                // OK : new guest
                {
                    var membersAdded = GetUsersListByCategory(ProjectTeamRoleInviteResult.Member.Category.GUEST, amazon.lib.Result.OK, res.members); 
                    if (membersAdded.Count > 0)
                    {
                        string info = OkPrefix + " ";
                        info += aux.UserText.GetLocalizedString("TeamInviteGuest1");
                        info += " " + FormUsersColoredString(membersAdded);

                        info += " " + aux.UserText.GetLocalizedString("TeamInviteGuest2");
                        messages.Add(new MessageController.MessageData() { text = info });
                    }
                }

                // OK : team member rigths change
                {
                    var membersAdded = GetUsersListByCategory(ProjectTeamRoleInviteResult.Member.Category.TEAM_MEMBER, amazon.lib.Result.OK, res.members); 
                    if (membersAdded.Count > 0)
                    {
                        string names = FormUsersColoredString(membersAdded);
                        string info = OkPrefix + " ";
                        // Format arguments: the rights level name, the number of affected members,
                        // then their coloured names.
                        info += string.Format(aux.UserText.TeamInviteRightsChangedForUsers, rights, membersAdded.Count, names);
                        messages.Add(new MessageController.MessageData() { text = info });
                    }
                }

                // Diag : operation ignorance
                {
                    // ACTION_FORBIDDEN on existing members is reported only when the owner's
                    // FullNameOrEmail appears in the list. That list holds FullNameOrEmail names
                    // for users found in the license map and raw emails for the rest; any other
                    // such list is only logged.
                    var projectMembersNoOwner = GetUsersListByCategory(ProjectTeamRoleInviteResult.Member.Category.TEAM_MEMBER, amazon.lib.Result.ACTION_FORBIDDEN, res.members); 
                    if (projectMembersNoOwner.Count > 0)
                    {
                        ralveto.Project.TeamUser owner = null;
                        if (ProjectRights.Instance != null)
                            owner = ProjectRights.Instance.Owner;

                        if (owner != null && projectMembersNoOwner.Contains(aux.TypeHelper.FullNameOrEmail(owner)))
                        {
                            string info = FailPrefix + " ";
                            info += string.Format(aux.UserText.TeamInviteNoOwnerChange, aux.TypeHelper.FullNameOrEmail(owner));
                            messages.Add(new MessageController.MessageData() { text = info });
                        }
                        else
                        {
                            Debug.LogError("strange error list: " + aux.TypeHelper.FormString(projectMembersNoOwner));
                        } 
                    } 
                }

                // Fail : no free license
                {
                    var licenseOverflow = GetUsersListByCategory(ProjectTeamRoleInviteResult.Member.Category.COMMERCIAL, amazon.lib.Result.NO_FREE_SLOT, res.members); 
                    if (licenseOverflow.Count > 0)
                    {
                        string users = FormUsersColoredString(licenseOverflow);
                        string info = FailPrefix + " ";
                        info += string.Format(aux.UserText.InviteLicenseOverflow, licenseOverflow.Count, users);

                        string linkStringOriginal = "<color=#FFFFFFFF>" + aux.UserText.GetLocalizedString("TeamInviteLinkToManage") + "</color>";
                        // The link span is computed before the link text is appended: with info 40
                        // characters long and link text 30, the link covers positions 40 to 70,
                        // color tags included. The closing ")." comes after the span.
                        UIHelper.Link link = new UIHelper.Link(UIHelper.LinkTypeEnum.Web, info.Length, info.Length + linkStringOriginal.Length, res.link);
                        info += linkStringOriginal;
                        info += ").";

                        messages.Add(new MessageController.MessageData() { text = info, links = new List<UIHelper.Link> { link } });
                    }
                }

                // Fail : ignorance by IP
                {
                    var res2 = GetUsersListByCategory(ProjectTeamRoleInviteResult.Member.Category.COMMERCIAL, amazon.lib.Result.IP_BLOCKED, res.members);
                    if (res2.Count > 0)
                    {
                        string users = FormUsersColoredString(res2);
                        string info = FailPrefix + " ";
                        info += string.Format(aux.UserText.InvitesDeniedByRights, users);
                        messages.Add(new MessageController.MessageData() { text = info });
                    }
                }
            }

            // The input is cleared before the failed emails are re-added, so only addresses
            // refused for lack of a free commercial slot remain in it.
            inviteController.RemoveAll();

            // Add failed emails to the input field back
            if (res.members != null)
            { 
                var failedEmails = res.members.FindAll(m => m.result == amazon.lib.Result.NO_FREE_SLOT && m.category == ProjectTeamRoleInviteResult.Member.Category.COMMERCIAL).ConvertAll(m2 => m2.email);
                if (failedEmails.Count > 0)
                {
                    Debug.LogWarning("add invitee back: " + aux.TypeHelper.FormString(failedEmails));
                    inviteController.AddInvitee(failedEmails);
                }
            } 

            // Replaces any existing messages with the collected list, even when that list is
            // empty.
            SetMessage(messages);
        }
        
        /// <summary>
        /// Joins the names with FormString and wraps them in a rich-text color tag.
        /// </summary>
        private string FormUsersColoredString(List<string> list)
        {
            return "<color=#FFFFFFFF>" + aux.TypeHelper.FormString(list) + "</color>";
        }

		/// <summary>
		/// Returns display names of the members with the given category and result, in response
		/// order. An email found in the license manager's UsersMap becomes that user's
		/// FullNameOrEmail, and any other stays a raw email. Example: two matching members, one of
		/// them in the map as a named user, give that name and the other email. If UsersMap is
		/// null, every entry is a raw email.
		/// </summary>
		private List<string> GetUsersListByCategory(ProjectTeamRoleInviteResult.Member.Category category, amazon.lib.Result result, List<ProjectTeamRoleInviteResult.Member> members)
        { 
        	Dictionary<string, ralveto.Project.TeamUser> usersMap = new Dictionary<string, ralveto.Project.TeamUser>();   
            if (ProjectRights.LicenseManagerInstance != null)
                usersMap = ProjectRights.LicenseManagerInstance.UsersMap;
            
            List<string> users = new List<string>(); 

            List<ProjectTeamRoleInviteResult.Member> ml = members.FindAll(m => m.category == category && m.result == result);
            if (usersMap != null)
            {
                ralveto.Project.TeamUser user = null; 
                foreach (var m in ml)
                {
                    if (usersMap.TryGetValue(m.email, out user))
                        users.Add(aux.TypeHelper.FullNameOrEmail(user));
                    else
                        users.Add(m.email);
                }
            }
            else
            {
                users = ml.ConvertAll(m => m.email);
            }
            
            return users;
        }

		// Messages 
        void SetOneErrorMessage(string str)
        {
            // Reset runs first, so the error replaces earlier messages instead of joining them.
            messageController.Reset();
            messageController.Information = str;
        }

        void SetMessage(IList<MessageController.MessageData> messages)
        { 
            messageController.Reset();
            foreach (var m in messages)
            {
                messageController.AddMessage(m);
            }
        }

        /// <summary>
        /// Localized info prefix coloured green, rebuilt on every access.
        /// </summary>
        string OkPrefix
        {
            get { return MessageController.ColoriseWithGreen(aux.UserText.Info); } 
        }

        string FailPrefix
        {
            get { return MessageController.ColoriseWithRed(aux.UserText.Warning); } 
        }
	}
}
