/*
 * Holds the single loaded project in static state and runs its lifecycle: assigning a new project
 * closes the old one, then refreshes its server info and access level, opens it in the marker
 * system, notifies listeners and the network client, and asks for a preview thumbnail when the
 * project is remote. Close tears down scenes and caches, may run a project GC pass, disposes the
 * project and raises before- and after-unload events. Permission, read-only, suspension and sync
 * queries decide whether editing is allowed. ProjectManager, a Unity singleton component,
 * re-raises revision-control and project events as its own, and in Start it ties connection and
 * ticket changes to permission and team checks.
 */
using System;
using UnityEngine;
using amazon.lib;
using ralveto;
using System.Collections;
using DorviLin;
using vim;
using aux;

public static class LoadedProject {

    /// <summary>
    /// The bool is true when the unload comes from application quit. It is raised inside Close
    /// while Instance still points at the closing project.
    /// </summary>
    public static event Action<Project, bool/* on application quit */> OnProjectWillUnloaded;
    public static event Action OnProjectDidUnloaded;
    public static event Action<Project> OnProjectWasChanged;

    /// <summary>
    /// Skips the equality check and the Close that the Instance setter performs, so the caller must
    /// already have closed any previous project.
    /// </summary>
    public static void SetLoadedProject( Project value ) {
        _loadedPrject = value;
        _loadedProjectAfterSet();
    }

    public static Project Instance {
        get {
            return _loadedPrject;
        }
        set {
            // Compares references, so assigning the current project again does nothing: it is not
            // closed, refreshed or re-announced.
            if ( _loadedPrject == value ) {
                return;
            }

            var projName = _loadedPrject == null ?            string.Empty : _loadedPrject.Title;
            var newName = value == null ? string.Empty : value.Title;
            Debug.LogWarningFormat( "current project will changed: \"{0}\" => \"{1}\"", projName, newName );
            // Close runs against the old project first, so unload events and cleanup see it before
            // the field is replaced.
            Close();
            SetLoadedProject( value );            
        }
    }

    /// <summary>
    /// The order matters: project info and access are refreshed before OnProjectWasChanged fires,
    /// so listeners can read BelbevikProjectInfo and ProjectAccess for the new project. A null
    /// project still runs these steps, which clears the info and resets access to its default.
    /// </summary>
    private static void _loadedProjectAfterSet() {
        RefreshProjectInfo( ResultInfo.Ok );
        // For a remote project this fetches the project info a second time, because
        // RefreshProjectAcess calls RefreshProjectInfo itself.
        RefreshProjectAcess();

        if (_loadedPrject!=null)
            Singleton<Markers2>.Instance.OpenProject( _loadedPrject);

        if (OnProjectWasChanged!=null)
            OnProjectWasChanged( _loadedPrject );

        //--- callbacks to network client
        if ( Singleton<NetworkControl>.Instance != null &&
            Singleton<NetworkControl>.Instance.Client != null ) {
            Singleton<NetworkControl>.Instance.Client.OnLoadedProject( _loadedPrject );
        }

        //--- request for title thumb
        if ( _loadedPrject != null && _loadedPrject.IsLocal == false ) { 
            // Only remote projects ask for a thumbnail, and only when the project gives one back.
            var trumb = _loadedPrject.Prj4_GetTrumb();
            if ( trumb != null ) {
                var content = trumb;
                var contentSub = Project.ContentSubtype.Preview;
                amazon.lib.RevisionControl.Prj4_RequestContent( content, contentSub, OnLoadTitleTrumbRecieved, null, -1, 1 );
            }
        }
    }

    private static void OnLoadTitleTrumbRecieved( ResultInfo res, string sres) {
    }

    public static bool LoadedProjectIsReadOnly { get; set; }

    public static BelbevikProjectInfo BelbevikProjectInfo { get; private set; }

    /// <summary>
    /// Close does not clear _loadedPrject; the Instance setter replaces it afterwards. A failure in
    /// any cleanup step is logged, and the finally block still disposes the project and raises
    /// OnProjectDidUnloaded.
    /// </summary>
    public static void Close( bool onApplicatioQuit = false ) {
        if ( Instance == null ) {
            return;
        }
        try {
            Instance.Prj4_DocumentCacheBeforeCloseProject();
            if ( Singleton<SceneLoader>.Instance != null ) {
                Singleton<SceneLoader>.Instance.Close();
            }
            if ( SceneBuilder2.Instance != null ) {
                SceneBuilder2.Instance.DisableClipping( false );
                SceneBuilder2.Instance.Close();
            }
            if ( OnProjectWillUnloaded != null ) {
                OnProjectWillUnloaded( Instance, onApplicatioQuit );
            }
            if (Singleton<RevisionControl>.Instance != null)
            {
                Singleton<RevisionControl>.Instance.Cancel_BackgroudUpdateProject();
            }
            vim.UserInfo.ProjectClose();
            // The GC pass runs only when changes are allowed. The version check compares by number,
            // so "v4.10" and "v10.00" pass and "v3.90" does not.
            if ( !disableGC &&
                 !AllChangeOperationsDisabled() &&
                 ralveto.ProjectParams.CompareVersions( Instance.Params.version, "v4.00" ) >= 0 &&
                 DorviLin.ViewerMaster.instance!=null &&
                 DorviLin.ViewerMaster.instance.IsEnableGC() ) {
                Instance.Prj4_GC();
            }
            // Cleared right after the GC decision, so a disableGC set before a close only affects
            // that close.
            disableGC = false;
            // Only in non-consolidated builds, which is also when AllChangeOperationsDisabled can
            // return false.
            if ( config.StartupSettings.IsBinaryConsolidated == false ) {
                DorviLin.ViewerMaster.instance.LoadedProjectUnLock();
            }

        } catch ( Exception ex ) {
            Debug.LogException( ex );
        } finally {
            Instance.Dispose();
            BelbevikProjectInfo = null;
            // The flag stays true after a close until some other code assigns it, so with no
            // project loaded AllChangeOperationsDisabled returns true.
            LoadedProjectIsReadOnly = true;

            if (OnProjectDidUnloaded != null)
                OnProjectDidUnloaded();
        }

        // A full managed collection is skipped on quit, since the process is ending anyway.
        if ( !onApplicatioQuit ) {
            System.GC.Collect();
        }
    }

    /// <summary>
    /// Returns false when no server info is held, for example for local projects or after a failed
    /// info request.
    /// </summary>
    public static bool LoadedProjectIsSuspendedOrArchived() {
        if ( BelbevikProjectInfo == null ) {
            return false;
        }
        return BelbevikProjectInfo.suspended || BelbevikProjectInfo.archived;
    }

    public static ProjectAccess ProjectAccess {
        get {
            return _projectAccess;
        }
        // Fires OnProjectAccessChanged with the old and new values, and only when the value really
        // changes.
        private set { 
            if ( _projectAccess == value ) {
                return;
            }
            var prevValue = _projectAccess;
            _projectAccess = value;
            if ( OnProjectAccessChanged != null ) {
                OnProjectAccessChanged( prevValue, _projectAccess );
            }
        }
    }
    public static event Action<ProjectAccess, ProjectAccess> OnProjectAccessChanged;

    private static void FireOnProjectPropertiesWereChanged() {
        if ( OnProjectPropertiesWereChanged != null ) {
            OnProjectPropertiesWereChanged( Instance );
        }
    }

    /// <summary>
    /// Meant to run as a Unity coroutine: it waits for the end of the current frame and then raises
    /// OnProjectPropertiesWereChanged.
    /// </summary>
    public static IEnumerator OnProjectPropertiesWereChangedRequest() {
        yield return new WaitForEndOfFrame();
        FireOnProjectPropertiesWereChanged();
    }
    public static event Action<Project> OnProjectPropertiesWereChanged;


    /// <summary>
    /// Any one of the four conditions is enough to block changes: a consolidated build, a suspended
    /// or archived project, read-only mode, or no signed-in user.
    /// </summary>
    public static bool AllChangeOperationsDisabled() {
        if ( config.StartupSettings.IsBinaryConsolidated ) {
            return true;
        }
        if ( LoadedProjectIsSuspendedOrArchived() ) {
            return true;
        }
        if ( LoadedProjectIsReadOnly ) {
            return true;
        }
        if ( vim.UserInfo.CurrentUser == null ) {
            return true;
        }
        return false;
    }
    /// <summary>
    /// The global gate is checked first; only then is the project asked about the single operation.
    /// </summary>
    public static bool IsProjectOperationEnabled( Marker.OP operation ) {
        if ( AllChangeOperationsDisabled() ) {
            return false;
        }
        if ( Instance == null ) {
            return false;
        }
        return Instance.IsEnable( operation );        
    }

    /// <summary>
    /// The getter and the stored flag can differ. When offline it reports false, and for a local
    /// project it reports true whatever is stored. The setter fires OnProjectSyncActiveWasChanged
    /// only when the stored flag changes.
    /// </summary>
    public static bool IsProjectSyncActive {
        get {
            if ( Web.LastConnected == false ) {
                return false;
            }
            if (Instance!=null && Instance.IsLocal)
                return true;

            return _isProjectSyncActive;
        }
        set {            
            if ( _isProjectSyncActive == value ) {
                return;
            }
            _isProjectSyncActive = value;
            if ( OnProjectSyncActiveWasChanged != null ) {
                OnProjectSyncActiveWasChanged();
            }
        }
    }

    /// <summary>
    /// Unlike IsProjectSyncActive, a local project or no project gives false here, so only a remote
    /// project with active sync counts.
    /// </summary>
    public static bool IsSyncProjectOnApplicationQuit {
        get {
            if ( Web.LastConnected == false) {
                return false;
            }
            if (Instance == null || Instance.IsLocal )
                return false;
            return _isProjectSyncActive;
        }
    }

    /// <summary>
    /// A public delegate field, not an event, so outside code can assign it as well as add handlers
    /// to it.
    /// </summary>
    public static Action OnProjectSyncActiveWasChanged;

    /// <summary>
    /// A locked host database forces sync off whatever `changed` says. Consolidated builds ignore
    /// branch changes.
    /// </summary>
    public static void onViewerBranchChanged( bool changed ) {
        if ( config.StartupSettings.IsBinaryConsolidated == false ) {
            var lockHostDB = ViewerMaster.instance.IsLockHostDB;
            if ( lockHostDB ) {
                IsProjectSyncActive = false;
            } else {
                IsProjectSyncActive = changed;
            }
        }
    }
    /// <summary>
    /// Unlocking does not switch sync on directly; it asks the project to update its viewer branch
    /// changes.
    /// </summary>
    public static void onLockHostDB( bool locked ) {
        if ( Instance != null ) {
            if ( locked ) {
                IsProjectSyncActive = false;
            } else {
                Instance.Prj4_UpdateViewerBranchChanges();
            }
        }
    }
    /// <summary>
    /// BelbevikProjectInfo is cleared before anything else, so after a failed request or for a
    /// local project it stays null. For no project or a local one the caller's defaultResult comes
    /// back unchanged.
    /// </summary>
    public static ResultInfo RefreshProjectInfo( ResultInfo defaultResult ) {
        BelbevikProjectInfo = null;
        if ( Instance == null ) {
            return defaultResult;
        }
        if ( Instance.IsLocal ) {
            return defaultResult;
        }
        BelbevikProjectInfo headerInfo = null;
        ResultInfo res = amazon.lib.RevisionControl.GetProjectInfo( _loadedPrject.GetProjectReference(), out headerInfo );
        if ( res.res == Result._OK ) {
            BelbevikProjectInfo = headerInfo;
        }
        return res;
    }
    /// <summary>
    /// If access cannot be read, or the level is NONE, a remote project is unloaded by assigning
    /// Instance = null, which runs Close.
    /// </summary>
    public static void CheckPermission() {
        if ( Instance == null || Instance.IsLocal ) {
            return;
        }
        var res = RefreshProjectAcess();
        if ( ( res.res == Result._OK || res.res == Result._TRUE ) && ProjectAccess != ProjectAccess.NONE ) {
            // ok
        } else { 
            // cannot get permision
            if ( Instance!=null && Instance.IsLocal==false )
                Instance = null;
            return;
        }

        // Reached only after a successful refresh, so BelbevikProjectInfo was set just above.
        Marker.api.SetPermissions( Instance.GetProjectReference(), BelbevikProjectInfo.Permisions, true );
        Marker.api.TeamUpdate();
    }

    /// <summary>
    /// The ActionDisposer wraps the assignment of `access` to ProjectAccess, and the lambda
    /// captures the variable rather than its value. This way every return path, early or late,
    /// publishes the final level when the using block ends. No project gives the default value, a
    /// local project gives OWNER, and a remote project gives the fetched level, or the default if
    /// the fetch failed.
    /// </summary>
    public static ResultInfo RefreshProjectAcess() {
        ProjectAccess access = default( ProjectAccess );
        using ( new ActionDisposer( () => ProjectAccess = access ) ) {
            if ( Instance == null ) {
                return ResultInfo.Ok;
            }
            if ( Instance.IsLocal ) {
                access = ProjectAccess.OWNER;
                return ResultInfo.Ok;
            }
            var res = RefreshProjectInfo( ResultInfo.Ok );
            if ( BelbevikProjectInfo != null ) {
                access = BelbevikProjectInfo.accessLevel;
            }
            return res;
        }
    }

    /// <summary>
    /// The project is captured before the request goes out. The callback re-checks permissions only
    /// if that same project is still loaded, and it does so after a success or a connection error;
    /// any other failure is ignored.
    /// </summary>
    public static void CheckPermissionAsync() {
        if ( Instance == null || Instance.IsLocal ) {
            return;
        }
        Project inst = Instance;
        amazon.lib.RevisionControl.RequestGetProjectInfo( inst.GetProjectReference(), true, new Action<ResultInfo, BelbevikProjectInfo>( ( ResultInfo res, BelbevikProjectInfo header ) => {
            if ( res.IsOk || res.res == Result._CONNECTION_ERROR ) {
                if ( inst == Instance ) {
                    CheckPermission();
                }
            }
        } ) );
    }
    /// <summary>
    /// Only remote projects have a team to update.
    /// </summary>
    public static void CheckTeamAsync() {
        if ( Instance == null || Instance.IsLocal ) {
            return;
        }
        Marker.api.TeamUpdate();

    }

    private static Project _loadedPrject = null;
    /// <summary>
    /// Public so other code can skip the GC pass on the next Close.
    /// </summary>
    public static bool disableGC = false;
    private static ProjectAccess _projectAccess = default( ProjectAccess );
    private static bool _isProjectSyncActive = false;
}


public sealed class ProjectManager : UnityEngine.MonoBehaviour {
    public ProjectManager() {
    }

    public static ProjectManager Initialize() {
        return Instance;
    }

    public static ProjectManager Instance {
        get {
            return Singleton<ProjectManager>.Instance;
        }
    }

    /// <summary>
    /// Adding and removing pass straight through to the static RevisionControl events, so
    /// ProjectManager keeps no handler list of its own.
    /// </summary>
    public event Action<System.Collections.Generic.List<amazon.lib.RevisionControl.ProjectItem>> AddedProjects {
        add {
            amazon.lib.RevisionControl.OnProjectsListAdded += value;
        }
        remove {
            amazon.lib.RevisionControl.OnProjectsListAdded -= value;
        }
    }

    public event Action<System.Collections.Generic.List<amazon.lib.RevisionControl.ProjectItem>> RemovedProjects {
        add {
            amazon.lib.RevisionControl.OnProjectsListDeleted += value;
        }
        remove {
            amazon.lib.RevisionControl.OnProjectsListDeleted -= value;
        }
    }

    public event Action<System.Collections.Generic.List<amazon.lib.RevisionControl.ProjectItem>> ChangedProjects {
        add {
            amazon.lib.RevisionControl.OnProjectsListChanged += value;
        }
        remove {
            amazon.lib.RevisionControl.OnProjectsListChanged -= value;
        }
    }

    /// <summary>
    /// Uses the current ticket of the RevisionControl singleton, so it needs that singleton to
    /// exist.
    /// </summary>
    public amazon.lib.RevisionControl.Worker RequestProjectList() {
        return amazon.lib.RevisionControl.Request_GetProjectsList( Singleton<RevisionControl>.Instance.Ticket );
    }

    // Project v4

    public event Action Prj4_ChangedEditorSettings;
    public event Action Prj4_ChangedViewerScene;
    public event Action<Project.ViewPoint> Prj4_ChangedHomeViewPoint;
    public event Action<System.Collections.Generic.List<Project.IDocument>> Prj4_AddedDocuments;
    public event Action<System.Collections.Generic.List<Project.IDocument>> Prj4_RemovedDocuments;
    public event Action<System.Collections.Generic.List<Project.DocumentChange>> Prj4_ChangedDocuments;
    public event Action<System.Collections.Generic.List<Project.IDocument>> Prj4_ClosedDocuments;

    void Start() {
        // A null ticket is ignored. A new ticket leads to a synchronous permission check, and then
        // a team update.
        var initRevisionControllersChanges = new Action<ITicket>(ticket => {
            if ( ticket == null ) {
                return;
            }
            LoadedProject.CheckPermission();
            LoadedProject.CheckTeamAsync();
        } );

        // After a reconnect, both permission and team are checked again asynchronously.
        Web.OnConnectionEstablished += LoadedProject.CheckPermissionAsync;
        Web.OnConnectionEstablished += LoadedProject.CheckTeamAsync;
        Singleton<RevisionControl>.Instance.TicketChanged += initRevisionControllersChanges;

        Project.OnEditorSettingsChanged += () => {
            if (Prj4_ChangedEditorSettings!=null) Prj4_ChangedEditorSettings();
        };
        Project.OnViewerSceneChanged += () => {
            if (Prj4_ChangedViewerScene!=null) Prj4_ChangedViewerScene();
        };
        // A null home viewpoint is not passed on to Prj4_ChangedHomeViewPoint subscribers.
        Project.OnHomeViewPointChanged += ( Project.ViewPoint view ) => {
            if (view != null && Prj4_ChangedHomeViewPoint!=null) Prj4_ChangedHomeViewPoint(view);
        };
        Project.OnDocumentListAdded += ( System.Collections.Generic.List<Project.IDocument> list ) => {
            if (Prj4_AddedDocuments!=null) Prj4_AddedDocuments(list);
        };
        Project.OnDocumentListRemoved += ( System.Collections.Generic.List<Project.IDocument> list ) => {
            if (Prj4_RemovedDocuments!=null) Prj4_RemovedDocuments(list);
        };
        Project.OnDocumentListChanged += ( System.Collections.Generic.List<Project.DocumentChange> list ) => {
            if (Prj4_ChangedDocuments!=null) Prj4_ChangedDocuments(list);
        };
        Project.OnDocumentListClosed += ( System.Collections.Generic.List<Project.IDocument> list ) => {
            if (Prj4_ClosedDocuments!=null) Prj4_ClosedDocuments(list);
        };
    }
}
