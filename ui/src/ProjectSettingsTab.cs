/*
 * Drives the project settings page, where the name, thumbnail, owning member and license of a
 * project are edited. Events from the loaded project, the team controller, the thumbnail picker
 * and both pick lists keep the page and the Apply button in step. Opening the page loads the
 * user's licenses, and picking a license loads that license's team into the user list. Apply
 * builds one request per changed setting into a queue that runs them one after another; the
 * queue's final callback ends the busy state and announces the property change.
 */
using System;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using services;
using vim;
using amazon.lib;
using aux;
using UnityEngine;
using ralveto;
using TeamUser = ralveto.Project.TeamUser;

public class ProjectSettingsTab : MonoBehaviour
{
	/// <summary>
	/// Pairs a server call with the action to run when it finishes. RequestsQueue fills in the
	/// callback, and the call's completion handler invokes it.
	/// </summary>
	class Request
	{
		public Action request;
	  	public Action callback;
	}
	
	/// <summary>
	/// Runs requests one at a time, in the order they were added. Add drops null requests, so an
	/// empty queue means no setting changed.
	/// </summary>
	class RequestsQueue
	{
		public Action callback;
        
		public Queue<Request> requests = new Queue<Request>();
		
		public void Add(Request req)
		{
			if (req!=null) requests.Enqueue(req);
		}
		
		public void Call()
		{
			if (requests.Count > 0) 
			{
				Request req = requests.Dequeue();
				
                // Chaining the next Call onto each completion makes the requests sequential. For
                // example, with thumbnail, name and owner queued, the name call starts only after
                // the thumbnail call reports back, and callback runs after the owner call
                // finishes.
                req.callback += ()=>{ Call(); };
				req.request();
			} 
			else if (callback!=null) callback();
		}
	}
	
	/// <summary>
	/// Starts as an empty delegate, so raising it needs no null check. The settings screen
	/// subscribes to it to mirror the busy state.
	/// </summary>
	public event Action OnIsRequestInProgressWasChanged = delegate{};
	
	[SerializeField] private InputField projectNameFiled;	
    
    [SerializeField] private FilteredScrollPickUser usersList;
    [SerializeField] private FilteredScrollPickLicense licensesList;
  
	[SerializeField] private Button testOpen;
	[SerializeField] private Button testClose;
	
	[SerializeField] private Button applyBtn;		
	
	[SerializeField] private Text messageText;
	
	[SerializeField] private SettingsProjectThumbnail thumbnail;	

	private Project project;	
    private BelbevikProjectInfo projectInfo;
    private TeamUser projectOwner;	
    private TeamUser currentUser;

	private UserInfo.License projectLicense;
	
	private bool isVisible;

	private bool _isRequestInProgress;
    /// <summary>
    /// Set by every OnLastLoadedFileChanged, including the ones raised when the preview is
    /// refreshed or cleared.
    /// </summary>
    private bool WasThumbnailChanged { get; set; }
	
	public virtual void ViewWillAppear()
	{
		Open();
	}
	public virtual void ViewDidDisappear()
	{
		Close();
	}

	public bool IsRequestInProgress
	{
		get
        {
            return _isRequestInProgress;
        }
		private set
        {
            // Raises the change event only on a real transition, so setting the same value twice
            // doesn't notify the screen.
            if (_isRequestInProgress == value) return;
            
            _isRequestInProgress = value;
            OnIsRequestInProgressWasChanged();
        }
	}

    /// <summary>
    /// Wires every change source once. OnDestroy undoes only the LoadedProject and
    /// FullTeamController subscriptions.
    /// </summary>
    protected void Awake()
    {
		LoadedProject.OnProjectWasChanged += HandleLoadedProjectChanged;	
        LoadedProject.OnProjectPropertiesWereChanged += HandleLoadedProjectChanged;
	    FullTeamController.Instance.OnFullTeamChanged += HandleFullTeamChanged; 

        thumbnail.OnLastLoadedFileChanged += RefreshApplyBtnInteractable;
        thumbnail.OnLastLoadedFileChanged += ()=> { WasThumbnailChanged = true; };
	    applyBtn.onClick.AddListener(Apply);        
	
        usersList.OnSelectedChanged += s => RefreshApplyBtnInteractable();
	    usersList.OnVisiblityChanged += HandleUserListVisibilityChanged;
	    usersList.Init();

        licensesList.OnVisiblityChanged += HandleLicenseListVisibilityChanged;
	    // License changes reach the Apply button indirectly: HandleSelectedLicenceChanged reloads
	    // the user list and refreshes the button when the team arrives.
	    licensesList.OnSelectedChanged += HandleSelectedLicenceChanged;
        licensesList.Init();
	     
	    projectNameFiled.onValueChanged.AddListener(s => RefreshApplyBtnInteractable());
	    	    
	    testOpen.onClick.AddListener(Open);
		testClose.onClick.AddListener(Close);
	}

    protected void OnDestroy()
    {
        LoadedProject.OnProjectWasChanged -= HandleLoadedProjectChanged;
        LoadedProject.OnProjectPropertiesWereChanged -= HandleLoadedProjectChanged;
        FullTeamController.Instance.OnFullTeamChanged -= HandleFullTeamChanged;
    }

    private void Open()
	{		
		isVisible = true;

		ClearMessage();
        
        // Clears a busy state left from a previous visit before new requests start.
        IsRequestInProgress = false;

        // The owner and the current user come from HandleFullTeamChanged. Until both are known,
        // the team is updated first and the page refresh runs when that update completes.
        if (projectOwner != null && currentUser != null)
            RefreshPageAsync();
        else FullTeamController.Instance.UpdateFullTeam(() => RefreshPageAsync());
    }

    private void Close()
	{
		isVisible = false;
        
		ClearMessage();

		// Puts the project's title back into the name field, discarding unapplied edits.
		RefreshProjectName();

		thumbnail.Clear();


        licensesList.ToggleVisible(false);
		usersList.ToggleVisible(false);
        // Reset after thumbnail.Clear, because clearing raises OnLastLoadedFileChanged, which sets
        // this flag to true.
        WasThumbnailChanged = false;
    }

    /// <summary>
    /// A write-only switch that sets whether both pick lists accept input.
    /// </summary>
    private bool CanChangeProjectOwner 
    {
        set 
        {
            usersList.Interactable = value;
            licensesList.Interactable = value;
        }
    }
    
    private void HandleFullTeamChanged(List<TeamUser> team)
    {
        currentUser = FullTeamController.Instance.LocalUser;
       
        int ownerlvl = (int)TeamUser.AccessLevelEnum.Owner;
        // The owner is the first team member whose access level equals Owner. If no member has it,
        // nobody can change the owner.
        int ownerindex = team.FindIndex(u => u.AccessLevel == ownerlvl);
        if (ownerindex >= 0) 
        {
            projectOwner = team[ownerindex];

            // Users are matched by e-mail, so the lists become interactive only when the local
            // user's e-mail equals the owner's.
            CanChangeProjectOwner = currentUser != null && currentUser.EMail == projectOwner.EMail;
        }
        else
        {
            projectOwner = null;
            CanChangeProjectOwner = false;
        }
    }
    private void HandleLoadedProjectChanged(Project proj)
	{
		// A null project is ignored, and the previous project stays on the page.
		if (proj == null)
			return;

		this.project = proj;
        
		RefreshProjectName();
		
        if (isVisible)
            RefreshPageAsync();
	}

    private void RefreshApplyBtnInteractable()
    {
        // Builds the full request queue only to count it, so Apply is enabled when at least one
        // setting differs. Building the queue reads a picked thumbnail file from disk.
        applyBtn.interactable = GetChangeRequests().requests.Count > 0;
    }
    private void Apply()
	{
		var projRef = this.project.GetProjectReference();
		// Without a project reference nothing is applied.
		if (projRef == null) return;

        // Remote projects need a known owner and current user. Local projects skip this check, but
        // GetOwnerRequest still leaves out the owner change while either user is unknown.
        if (!this.project.IsLocal) 
        {
            if (projectOwner == null || currentUser == null) 
            {
                return;
            }
        }
        ClearMessage();  
		RequestsQueue queue = GetChangeRequests();
        
        IsRequestInProgress = true;
        // Runs after every queued request has reported back. When the queue is empty it runs at
        // once, so an Apply with no changes still clears the busy state and sends the
        // property-change request.
        queue.callback += () =>
		{
            IsRequestInProgress = false;
            StartCoroutine(LoadedProject.OnProjectPropertiesWereChangedRequest());
        };
        queue.Call();

        // The statistic is counted when Apply starts, whatever the upload's result.
        if (WasThumbnailChanged) 
        {
            Statistics.AddStat(vim.StatActionType.ProjectChangeThumbnail); 
            WasThumbnailChanged = false;
        }
    }

	/// <summary>
	/// The requests are added as thumbnail, then title, then owner, and the queue runs them in that
	/// order. Without a project or project reference, the queue stays empty.
	/// </summary>
	private RequestsQueue GetChangeRequests()
	{
		RequestsQueue queue = new RequestsQueue();

        if (this.project != null) 
        {
			var projRef = this.project.GetProjectReference();
            if (projRef != null)
            {
                queue.Add(GetThumbnailRequest(this.project));                
                queue.Add(GetProjectNameRequest(this.project));
                queue.Add(GetOwnerRequest(projRef));
            }		    
        }

	    return queue;
	}

	private Request GetOwnerRequest(ProjectReference projRef)
	{		
		Request req = null;
        
        // Returns null, meaning no owner change, until both users are known and both lists have a
        // selection.
        if (currentUser == null || projectOwner == null || this.usersList.selected == null || this.licensesList.selected == null) return req;  

        var user = this.usersList.selected.user;
	
		// A request is built when either the picked member or the picked license differs from the
		// current owner or project license. The server call itself sends only the picked member
		// id.
		if (projectOwner.MemberId != user.MemberId || projectLicense.id != this.licensesList.selected.license.id) 
		{
			Action<Result> onFinish =
				(Result res) => {
					AddMessage(aux.UserText.Owner, res);

                    Action onUpdate = () => {
                        if (isVisible)
                            RefreshPageAsync();
                    };
                    // After the change the team is reloaded, and the page refreshes only if it is
                    // still visible.
                    FullTeamController.Instance.UpdateFullTeam(onUpdate);
				};
			
			Action request = 
				()=>
				{
                    Debug.LogWarning("change member id from " + projectOwner.MemberId + " to " + user.MemberId);					
					amazon.lib.RevisionControl.Request_ProjectEditField(projRef, "team_member_id", user.MemberId.ToString(), onFinish);
                };
			req = new Request();
			req.request = request;
			
			// Appended after the result handler, so the message and the team reload start before
			// the queue moves on. req is captured, and its callback is read when the call
			// completes.
			onFinish += (Result r)=> { req.callback(); };
		}
	
		return req;
	}
	
	private Request GetProjectNameRequest(Project proj) 
	{
		Request req = null;
	
		string title = this.projectNameFiled.text;
		
		// A request is built only when the field text differs from the project's title. The text
		// is captured now, so edits made after this point are not sent.
		if (this.project != null && title != this.project.Title)
		{	
			Action<Result> onFinish =
				(Result res) => {
					AddMessage(aux.UserText.Title, res);
				};
			Action request =
				()=>
				{
					Debug.LogWarning("change title to " + title);
					amazon.lib.RevisionControl.Request_ProjectEditTitle(proj, title, onFinish);
				};
			req = new Request();
			req.request = request;
			
			onFinish += (Result r)=> { req.callback(); };
		}
	
		return req;
	}
	
	private Request GetThumbnailRequest(Project project) 
	{
		Request req = null;
		
		// Empty unless a picture has been picked since the last preview refresh or clear.
		string file = this.thumbnail.lastLoadedFile;
	
		if (!string.IsNullOrEmpty(file))
		{
			var contentType = string.Empty;
			string filePath = file.ToLower();
		
			// The content type comes from the lower-cased extension: "Photo.JPG" gives image/jpeg,
			// "a.png" gives image/png, and any other extension produces no request.
			if (filePath.EndsWith(".jpg") || filePath.EndsWith(".png")) 
			{
				contentType = filePath.EndsWith(".jpg") ? "image/jpeg" : "image/png";
			
				// The bytes are read while the request is built, so the upload sends the file as
				// it was at that moment.
				byte[] bytes = System.IO.File.ReadAllBytes(file);
				var stream = new System.IO.MemoryStream(bytes);
			
				Action<Result> onFinish =
					(Result res) => 
					{
						AddMessage(aux.UserText.Thumbnail, res);
						// Reloading the preview from the project also empties lastLoadedFile.
						this.thumbnail.RefreshProjectPreview(project);
					};
                
                Action request = () => { amazon.lib.RevisionControl.Request_EditThumbnail(stream, contentType, project, onFinish); };
				
                req = new Request();
                req.request = request;
			
                onFinish += (Result r) => { req.callback(); };
			}
		}
	
		return req;
	}	
	
	/// <summary>
	/// Appends one line per finished operation, so an Apply with several steps shows one result
	/// line per request.
	/// </summary>
	private void AddMessage(string operation, Result res)
	{
		if (res == Result.OK) messageText.text += operation + aux.UserText.ChangesApplied + "\n";
		else messageText.text += operation + aux.UserText.ChangesFailedWithError + res + "\n";
	}
	
	private void RefreshProjectName() 
	{
		if (this.project != null) projectNameFiled.text = this.project.Title;
	}
   
	private void RefreshPageAsync()
	{					
		// Project info is read through an out parameter. Its memberLicenseId identifies the
		// project's license in the filtering below.
		amazon.lib.RevisionControl.GetProjectInfo(this.project.GetProjectReference(), out projectInfo);
		
		this.thumbnail.RefreshProjectPreview(this.project);

        var user = UserInfo.CurrentUser;

        IsRequestInProgress = true;
			
        Action<Result> updateLicensesSyncResult = (Result res) =>
		{ 
            IsRequestInProgress = false;

            // Results for a user who is no longer signed in are ignored, after the busy flag is
            // cleared.
            if (user != UserInfo.CurrentUser) return;

            if (res == Result.OK) 
			{		
				List<UserInfo.License> lics = new List<UserInfo.License>(UserInfo.CurrentUser.GetLicenses());
			
				// Walks backwards so that RemoveAt doesn't shift items not yet visited. A license
				// is kept if it is the project's own, or if the role is ADMIN or higher and it
				// isn't frozen; a frozen admin license of another project is removed.
				for (int i = lics.Count - 1; i >= 0; i--) 
				{
					var lic = lics[i]; 
					
					bool isAdmin = lic.role >= UserInfo.PermissionLevel.ADMIN;
					bool isProjectLic = lic.id == projectInfo.memberLicenseId; 
					bool isValid = isProjectLic || (isAdmin && !lic.frozen);
					
					if (!isValid) lics.RemoveAt(i);
				}
				
				// If the project license is not among the remaining licenses, the license list is
				// emptied.
				int licIndex = lics.FindIndex(lc => lc.id == projectInfo.memberLicenseId);
				if (licIndex >= 0) 
				{
					projectLicense = lics[licIndex];
					
					licensesList.Refresh(lics);
				   
					licensesList.Select(projectLicense, true);
					// Called directly, so the user list loads the team of the project license.
					HandleSelectedLicenceChanged(licensesList.selected);
				} 
				else 
				{
					licensesList.Clear();
				}
			} 
			else 
			{
				this.messageText.text = string.Format(aux.UserText.FailedToGetUserLicenseTeam, res);
				licensesList.Clear();
				usersList.Clear();
			}
		};

        amazon.lib.RevisionControl.UpdateUserLicensesAsync(updateLicensesSyncResult); 
	}
	
	private void HandleSelectedLicenceChanged(PickLicenseModel licModel)
	{
		// With no license picked, the user list is emptied, even while the page is hidden.
		if (licModel == null) { usersList.Clear(); return; }

		var license = licModel.license;
		
		// The team is not loaded while the page is hidden or before the owner and current user are
		// known.
		if (!isVisible) return;
		
        if (projectOwner == null || currentUser == null) return;
		
        IsRequestInProgress = true;
        Debug.LogWarning("HandleSelectedLicenceChanged "+license.name);
		
		Action<Result, List<TeamUser>> onFinish = 
			(Result res, List<TeamUser> team) => {
                
                IsRequestInProgress = false;

                if (res == Result.OK) 
				{
					int collaboratorLevel = (int)TeamUser.AccessLevelEnum.Collaborator;
					// Keeps members whose Role is at least the Collaborator access level.
					var users = team.FindAll(u => (int)u.Role >= collaboratorLevel);
					
                                       
					usersList.Refresh(users);
					// Preselects the current owner. If the owner isn't in this license's team, the
					// current user is selected instead.
					bool selected = usersList.Select(projectOwner);
		            
                    if (!selected) usersList.Select(currentUser);
				} 
			    else 
				{
					usersList.Clear();
					this.messageText.text = string.Format(aux.UserText.FailedToGetUserLicenseTeam, res);
				}
                RefreshApplyBtnInteractable();
			};
			
		amazon.lib.RevisionControl.GetLicenseTeam(license.id, onFinish);
	}

    /// <summary>
    /// The two pick lists exclude each other: showing one hides the other.
    /// </summary>
    void HandleUserListVisibilityChanged(bool visible) 
    {
        if (visible) licensesList.ToggleVisible(false); 
    }

    void HandleLicenseListVisibilityChanged(bool visible)
    {
        if (visible) usersList.ToggleVisible(false);
    }

    private void ClearMessage()
	{
		this.messageText.text = string.Empty;
	}
}
