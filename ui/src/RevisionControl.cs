/*
 * Wraps the revision-control library for the UI as a scene singleton that keeps the current server
 * region and login ticket, starts asynchronous server operations, and exposes their outcome
 * through shared state. Most operation methods reset Progress, hand the library a ProgressAsync
 * and a completion callback, and return this; the callback stores Result and sets Done, so callers
 * poll Progress, Done, Result and Project instead of awaiting a task. Disposing the returned
 * object cancels the running foreground request and resets Done and Progress. A Result reporting
 * an expired or invalid ticket clears Ticket on the main thread, which raises TicketChanged and
 * makes NeedAuthorization true. A separate pair of volatile fields tracks at most one background
 * update of the loaded project.
 */
using System;
using UnityEngine;

public sealed class RevisionControl : MonoBehaviour, IDisposable
{
    /// <summary>
    /// Resolved through the shared singleton helper, so every caller reaches the same component;
    /// LogoutProcess also clears Ticket through it.
    /// </summary>
    public static RevisionControl Instance { get { return aux.Singleton<RevisionControl>.Instance; } }
    private vim.ServerNode _region;
    private amazon.lib.ITicket _ticket;
    /// <summary>
    /// Tracker of the foreground operation last started; BreakSynchronization cancels it, and a
    /// background update is not started while it is set.
    /// </summary>
    private ralveto.ProgressAsync progressAsync;
    /// <summary>
    /// Non-null while a background update request is in flight; cleared by that request's callback,
    /// which is what Cancel_BackgroudUpdateProject waits for.
    /// </summary>
    private volatile ralveto.ProgressAsync backgroudUpdateProjectProgress;
    /// <summary>
    /// Project the background update targets; cleared by a cancel or by the main-thread action
    /// after the run, so null here while the request runs means it was cancelled.
    /// </summary>
    private volatile ralveto.Project backgroudUpdateProject;
    /// <summary>
    /// Starts as Ok, so NeedAuthorization depends only on Ticket until an operation reports.
    /// </summary>
    private amazon.lib.ResultInfo result = new amazon.lib.ResultInfo(amazon.lib.Result.Ok, null, null);
    /// <summary>
    /// Guards result, which completion callbacks may assign from another thread.
    /// </summary>
    private object resultLoker = new object();

    /// <summary>
    /// Raised only when the Ticket reference actually changes, including a change to null.
    /// </summary>
    public event Action<amazon.lib.ITicket> TicketChanged;

    public vim.ServerNode Region
    {
        get { return _region; }
        private set
        {
            if (_region == value)
                return;
            _region = value;
        }
    }

    public amazon.lib.ITicket Ticket
    {
        get { return _ticket; }
        private set
        {
            if (_ticket == value)
                return;
            _ticket = value;
            // Handlers run on whichever thread assigns Ticket; the Result setter routes its
            // clearing through UnityDispatcher.
            if (TicketChanged != null)
                TicketChanged(_ticket);
        }
    }

    /// <summary>
    /// Copies region and ticket from the current user session; Region stays unchanged when there is
    /// no current user, while Ticket is overwritten even with null. Returns whether a ticket is now
    /// held.
    /// </summary>
    public bool ReadTicket()
    {
        if (vim.UserInfo.CurrentUser != null)
            Region = vim.UserInfo.CurrentUser.ServerRegion;
        Ticket = vim.UserInfo.CurrentTicket;
        return Ticket != null;
    }

    /// <summary>
    /// Rebuilds a ticket from stored values through the library, which reports its outcome in
    /// resInfo; returns true only when the library hands back a non-null ticket.
    /// </summary>
    public bool RestoreTicket(string value, string email, vim.ServerNode region, out amazon.lib.ResultInfo resInfo, string secret)
    {
        Region = region;
        Ticket = amazon.lib.RevisionControl.CreateTicket(value, email, region, out resInfo, secret, true);
        return Ticket != null;
    }

    public bool NeedAuthorization
    {
        get
        {
            // Other failures in Result do not force a new login; only a missing, expired or
            // invalid ticket does.
            return Ticket == null
                || Result.res == amazon.lib.Result.TicketExpired
                || Result.res == amazon.lib.Result.TicketInvalid;
        }
    }

    private void Awake()
    {
        Debug.Log("Initialize revision control...");
        // Passes this build's revision number to the library once, when the component is created.
        amazon.lib.RevisionControl.BuildNumber = RevisionHolder.revisionN;
    }

    public threading.IAsyncProcess LoginAsync(string login, string password, vim.ServerNode region)
    {
        // The callback stores the node it receives as Region and then re-reads the ticket;
        // ReadTicket may override Region again from the current user.
        var process = new LoginProcess(node =>
        {
            Region = node;
            ReadTicket();
        });
        return process.Run(login, password, region, true);
    }

    public threading.IAsyncProcess LogoutAsync()
    {
        var process = new LogoutProcess();
        return process.Run();
    }

    /// <summary>
    /// Set by completion callbacks when a result is ready; only Dispose sets it back to false.
    /// </summary>
    public bool Done { get; set; }

    public bool ProjectUpdated { get; set; }

    /// <summary>
    /// Written from progress callbacks; some completion callbacks also force it to 1.
    /// </summary>
    public float Progress { get; set; }

    public ralveto.Project Project { get; set; }

    public ralveto.ProjectReference ProjectReference { get; set; }

    public amazon.lib.ResultInfo Result
    {
        get
        {
            lock (resultLoker)
            {
                return result;
            }
        }
        private set
        {
            lock (resultLoker)
            {
                result = value;
            }
            // The value is logged, and an expired or invalid ticket result clears Ticket inside a
            // dispatched action rather than on the calling thread.
            Debug.Log("RevisionControl operation result: " + result);
            UnityDispatcher.BeginInvoke(new Action(() =>
            {
                if (result.res == amazon.lib.Result.TicketExpired || result.res == amazon.lib.Result.TicketInvalid)
                    Ticket = null;
            }));
        }
    }

    public void BreakSynchronization()
    {
        // Does nothing when no foreground request was started; otherwise cancels it only if it has
        // not ended and forgets it either way, which also lets a background update start again.
        if (progressAsync == null)
            return;
        if (!progressAsync.TaskEnded)
            progressAsync.CancelRequest();
        progressAsync = null;
    }

    /// <summary>
    /// Opens the project stored at path (a project file or folder storage) read-write; throws when
    /// nothing is there, null when it cannot be opened.
    /// </summary>
    public static ralveto.Project OpenProjectByPath(string path)
    {
        if (string.IsNullOrEmpty(path))
            return null;
        if (!System.IO.File.Exists(path) && !System.IO.Directory.Exists(path))
            throw new System.IO.FileNotFoundException("Project not found", path);
        // Project.Open is tried first; folder storage is tried only when that returns null and the
        // path is a directory, so a file that fails to open yields null.
        var project = ralveto.Project.Open(path);
        if (project == null && System.IO.Directory.Exists(path))
            project = ralveto.Project.OpenFolderStorage(path);
        return project;
    }

    /// <summary>
    /// Builds a project's local cache file path. Example: projectId "p1", revision 7 and a version
    /// CompareVersions ranks below "v4.00" give CachePath/p1.revision.7.vimproj; with revision -1
    /// or a newer version the name is p1.vimproj.
    /// </summary>
    public static string ProjectCachePath(string projectId, int revision = -1, string version = null)
    {
        string suffix = string.Empty;
        if (revision != -1 && ralveto.ProjectParams.CompareVersions(version, "v4.00") < 0)
            suffix = string.Format(".revision.{0}", revision);

        string cachePath = aux.Singleton<Platform>.Instance.CachePath;
        // An empty platform cache path yields an empty string instead of a bare file name.
        if (string.IsNullOrEmpty(cachePath))
            return string.Empty;
        return System.IO.Path.Combine(cachePath, string.Format("{0}{1}.vimproj", projectId, suffix));
    }

    /// <summary>
    /// Called on the object the operation methods return; Result, Project and ProjectUpdated keep
    /// their values.
    /// </summary>
    public void Dispose()
    {
        BreakSynchronization();
        Done = false;
        Progress = 0f;
    }

    public bool UnsubscribeProject(ralveto.ProjectReference projectRef)
    {
        // Starts as InternalError so an exception from the unsubscribe call itself is stored in
        // finally as a failure; an exception from ClearCaches keeps the Ok already received.
        amazon.lib.Result res = amazon.lib.Result.InternalError;
        try
        {
            res = amazon.lib.RevisionControl.UnsubscribeProject(projectRef.BucketName);
            if (res == amazon.lib.Result.Ok)
                amazon.lib.RevisionControl.ClearCaches(projectRef);
        }
        catch (Exception e)
        {
            DebugConsole.LogError("Exception: {0}", new object[] { e });
        }
        finally
        {
            Result = new amazon.lib.ResultInfo(res, null, null);
        }

        if (Result.res != amazon.lib.Result.Ok)
            aux.Trace.Error(string.Format("Unsubscribe error: {0}", Result.info));
        else
            DebugConsole.Log("Unsubscribe {0} successful", new object[] { projectRef.BucketName });
        // Returns true only when the stored result is Ok; failures are reported to the user
        // through the trace.
        return Result.res == amazon.lib.Result.Ok;
    }

    public IDisposable RightChangesCheck(ralveto.Project project)
    {
        // A null or disposed project returns null and starts no request, so the caller gets
        // nothing to poll.
        if (project == null || project.IsDisposed)
            return null;
        Progress = 0f;
        amazon.lib.RevisionControl.Request_RightChangesCheck(project, res =>
        {
            // The library reports a plain boolean, mapped here to Ok or AccessDenied.
            Result = res ? amazon.lib.ResultInfo.Ok : new amazon.lib.ResultInfo(amazon.lib.Result.AccessDenied, null, null);
            Progress = 1f;
            Done = true;
        });
        return this;
    }

    /// <summary>
    /// Same flow as RightChangesCheck, except the library's ResultInfo is stored unchanged.
    /// </summary>
    public IDisposable RightChangesRollback(ralveto.Project project)
    {
        if (project == null || project.IsDisposed)
            return null;
        Progress = 0f;
        amazon.lib.RevisionControl.Request_RightChangesRollback(project, res =>
        {
            Result = res;
            Progress = 1f;
            Done = true;
        });
        return this;
    }

    /// <summary>
    /// Synchronizes the referenced project with the server and publishes the result through
    /// Project, ProjectUpdated and Done; returns null when there is no reference.
    /// </summary>
    public IDisposable SyncV4(ralveto.Project project, ralveto.ProjectReference reference, int revision, string version, bool checkPermissions = true)
    {
        if (reference == null)
            return null;

        // Versions that compare lower than "v4.00" keep one cache file per revision. An existing
        // per-revision cache is returned right away with ProjectUpdated false and no sync.
        // A null version compares lower than any string, so null also takes this branch.
        if (revision != -1 && ralveto.ProjectParams.CompareVersions(version, "v4.00") < 0)
        {
            ralveto.Project cached = ralveto.Project.OpenFolderStorageV3_99(ProjectCachePath(reference.BucketName, revision, version));
            if (cached.storage != null)
            {
                Result = amazon.lib.ResultInfo.Ok;
                ProjectUpdated = false;
                Project = cached;
                Done = true;
                return this;
            }
            // A cache opened without storage is disposed before falling through to a full sync.
            cached.Dispose();
        }

        if (string.IsNullOrEmpty(reference.FilePath))
            reference.FilePath = ProjectCachePath(reference.BucketName, -1, null);

        Progress = 0f;
        progressAsync = new ralveto.ProgressAsync(progress => { Progress = progress.Get(); }, false);
        // Captured locally so the callback ends its own tracker even if a later operation has
        // replaced progressAsync.
        ralveto.ProgressAsync myProgress = progressAsync;

        // Result and ProjectUpdated are set on the callback's thread, while Project and Done are
        // set in a main-thread action, so once Done is true Project is already assigned.
        Action<ralveto.Project, amazon.lib.ResultInfo, bool, SyncV4args> onSynced = (resProject, resultInfo, updated, args) =>
        {
            Result = resultInfo;
            ProjectUpdated = updated;
            myProgress.TaskEnded = true;
            vim.MainThreadActions.Add(new Action(() =>
            {
                Project = resProject;
                if (Project != null)
                {
                    // The argument is true when the library returned the same instance that was
                    // passed in.
                    Project.Prj4_updateViewerRevizionBranch(project == Project);
                    if (args.from_revision > 0)
                    {
                        Project.Prj4_selectViewerRevisionReNew();
                        Project.Prj4_getRevisionParamsLocal(null);
                        // Example: the passed project was at revision 12, so from_revision is 13;
                        // if the reloaded project is still at 12, nothing new arrived and the
                        // cache step and notification are skipped.
                        if (Project.currentProjectRev.number >= args.from_revision)
                        {
                            Project.Prj4_documentsCacheApplyChangesAfterUpdate(args.from_revision, args.exclude);
                            var client = amazon.lib.Notifier.NetworkBaseClient.Instance;
                            // Other clients are notified only for a successful sync and a ready
                            // notifier client.
                            if (resultInfo.IsOk && client != null && client.IsReady)
                            {
                                var operation = new Notifier.protocol.ProjectOperation();
                                operation.code = Notifier.protocol.ProjectOperation.Code.ProjectUpdated;
                                client.OpProject_Operation(operation);
                            }
                        }
                        // Permissions are pushed to the marker API whenever from_revision is
                        // positive, even when no new revision arrived.
                        vim.Marker.api.SetPermissions(Project.GetProjectReference(), Project.Params.Permissions, false);
                    }
                    if (LoadedProject.Instance != null)
                        StartCoroutine(LoadedProject.OnProjectPropertiesWereChangedRequest());
                }
                Done = true;
            }));
        };

        // Without a source project the sync starts from revision 0 with nothing excluded.
        var syncArgs = new SyncV4args { from_revision = 0, exclude = string.Empty };
        if (project != null)
        {
            syncArgs.from_revision = project.currentProjectRev.number + 1;
            syncArgs.exclude = project.currentProjectRev.uuid;
        }

        // The three-argument callback the viewer master expects is adapted to onSynced, binding
        // the syncArgs computed above.
        DorviLin.ViewerMaster.instance.RequestSync(project, reference, revision,
            new Action<ralveto.Project, amazon.lib.ResultInfo, bool>((p, r, u) => onSynced(p, r, u, syncArgs)),
            myProgress, false, checkPermissions);
        return this;
    }

    /// <summary>
    /// Starts a background update of the loaded project; skipped when nothing is loaded, edits are
    /// disabled, a foreground tracker is held, or a previous background update has not fully
    /// finished.
    /// </summary>
    public void Request_BackgroudUpdateProject()
    {
        ralveto.Project project = LoadedProject.Instance;
        if (project == null)
            return;
        if (LoadedProject.AllChangeOperationsDisabled())
            return;
        if (progressAsync != null)
            return;

        lock (this)
        {
            if (backgroudUpdateProjectProgress != null || backgroudUpdateProject != null)
                return;
        }

        // Its progress callback discards values; the tracker serves as the in-flight flag and as
        // the handle for cancelling.
        backgroudUpdateProjectProgress = new ralveto.ProgressAsync(p => { }, false);
        backgroudUpdateProject = project;
        amazon.lib.RevisionControl.Request_BackgroungUpdateProject(project, res =>
        {
            // The progress is dropped here, so the waiting loop in Cancel_BackgroudUpdateProject
            // can exit. A cancel may have cleared the project before the request finished. In that
            // case, no main-thread action is queued.
            lock (this)
            {
                backgroudUpdateProjectProgress = null;
                if (backgroudUpdateProject == null)
                {
                    return;
                }
            }
            vim.MainThreadActions.Add(new Action(() =>
            {
                // Applies the update only if this run was not cancelled or superseded, the request
                // succeeded, and the same project is still the loaded one. The project field is
                // cleared unless a newer update has started, so a later update can start.
                if (backgroudUpdateProjectProgress == null && backgroudUpdateProject == project && res.IsOk
                    && aux.Singleton<ProjectOpener>.Instance != null
                    && LoadedProject.Instance == project)
                {
                    project.Prj4_updateViewerRevizionBranch(true);
                    StartCoroutine(LoadedProject.OnProjectPropertiesWereChangedRequest());
                }
                if (backgroudUpdateProjectProgress == null)
                    backgroudUpdateProject = null;
            }));
        }, backgroudUpdateProjectProgress);
    }

    /// <summary>
    /// Cancels a running background update and forgets its project; with none running it only
    /// clears the project, so a main-thread action still queued skips applying the update.
    /// </summary>
    public void Cancel_BackgroudUpdateProject()
    {
        lock (this)
        {
            if (backgroudUpdateProjectProgress == null)
            {
                backgroudUpdateProject = null;
                return;
            }
            backgroudUpdateProjectProgress.CancelRequest();
            backgroudUpdateProject = null;
        }
        // Blocks the caller until the update callback clears the progress field. That clearing
        // runs directly in the callback, before any main-thread action is queued, so waiting on
        // the main thread does not depend on queued actions. Polling every 10 ms keeps a new
        // update from starting while the old one is still winding down.
        while (backgroudUpdateProjectProgress != null)
            System.Threading.Thread.Sleep(10);
    }

    /// <summary>
    /// True from the start of a background update until its main-thread action runs or a cancel
    /// clears both fields.
    /// </summary>
    public bool Is_BackgroudUpdateProject()
    {
        return backgroudUpdateProjectProgress != null || backgroudUpdateProject != null;
    }

    /// <summary>
    /// Returns null for a null project. Progress values above 1 are clamped before being exposed,
    /// and Progress is not forced to 1 when the request ends.
    /// </summary>
    public IDisposable Convert2to4(ralveto.Project project, bool permanently)
    {
        if (project == null)
            return null;
        Progress = 0f;
        progressAsync = new ralveto.ProgressAsync(progress =>
        {
            float value = progress.Get();
            if (value > 1f)
                value = 1f;
            Progress = value;
        }, false);
        ralveto.ProgressAsync myProgress = progressAsync;
        amazon.lib.RevisionControl.RequestConvertProject2to4(project, permanently, true, res =>
        {
            Result = res;
            Done = true;
            myProgress.TaskEnded = true;
        }, myProgress, false);
        return this;
    }

    /// <summary>
    /// Same completion pattern as Convert2to4, with fixed arguments -1 and 1 passed to the library
    /// and no clamping.
    /// </summary>
    public IDisposable RequestAllContent(ralveto.Project project)
    {
        if (project == null)
            return null;
        Progress = 0f;
        progressAsync = new ralveto.ProgressAsync(progress => { Progress = progress.Get(); }, false);
        ralveto.ProgressAsync myProgress = progressAsync;
        amazon.lib.RevisionControl.Prj4_RequestAllContent(project, res =>
        {
            Result = res;
            Done = true;
            myProgress.TaskEnded = true;
        }, myProgress, -1, 1);
        return this;
    }

    /// <summary>
    /// The resulting reference is stored in ProjectReference before Done is set on the same thread.
    /// </summary>
    public IDisposable RequestDublicate(ralveto.ProjectReference srcRef, int revision, bool exclude_editor_content)
    {
        Progress = 0f;
        progressAsync = new ralveto.ProgressAsync(progress => { Progress = progress.Get(); }, false);
        ralveto.ProgressAsync myProgress = progressAsync;
        amazon.lib.RevisionControl.Prj4_RequestDublicate(srcRef, revision, exclude_editor_content, (res, resRef) =>
        {
            ProjectReference = resRef;
            Result = res;
            Done = true;
            myProgress.TaskEnded = true;
        }, myProgress, true);
        return this;
    }

    /// <summary>
    /// Same completion pattern; only Result, Done and the tracker are updated.
    /// </summary>
    public IDisposable RequestExportToEXE(ralveto.ProjectReference projectReference, string exePath, bool forOSX)
    {
        Progress = 0f;
        progressAsync = new ralveto.ProgressAsync(progress => { Progress = progress.Get(); }, false);
        ralveto.ProgressAsync myProgress = progressAsync;
        amazon.lib.RevisionControl.Prj4_RequestExportToEXE(projectReference, exePath, forOSX, res =>
        {
            Result = res;
            Done = true;
            myProgress.TaskEnded = true;
        }, myProgress, true);
        return this;
    }

    public amazon.lib.ResultInfo MarkesrApi_OpenProject(ralveto.ProjectReference projectReference, ralveto.Project project, bool keepProjectPtr = true, bool enable_events = true, bool read_only = false)
    {
        // Without a consolidated binary the call goes through the viewer master; otherwise the
        // marker API is called in-process.
        if (!config.StartupSettings.IsBinaryConsolidated)
            return DorviLin.ViewerMaster.instance.DoMarkersApi_OpenProject(projectReference, project, keepProjectPtr, enable_events, read_only);
        return vim.Marker.api.OpenProject(projectReference, project, keepProjectPtr, enable_events, read_only);
    }

    public static void MarkesrApi_FlushCache(ralveto.Project project, bool bCommit = true)
    {
        // Unlike MarkesrApi_OpenProject, this also falls back to the in-process marker API when no
        // viewer master instance exists.
        if (config.StartupSettings.IsBinaryConsolidated || DorviLin.ViewerMaster.instance == null)
            vim.Marker.api.FlushCache(project, bCommit);
        else
            DorviLin.ViewerMaster.instance.DoMarkersApi_FlushCache(project, bCommit);
    }

    /// <summary>
    /// Adapts the library's callback-based login to IAsyncProcess for polling; it completes when
    /// the callback runs or when starting the request throws.
    /// </summary>
    private sealed class LoginProcess : threading.IAsyncProcess, IDisposable
    {
        private event Action<vim.ServerNode> finalizer;

        public LoginProcess(Action<vim.ServerNode> finalizer)
        {
            IsCompleted = false;
            Progress = 0f;
            Result = amazon.lib.ResultInfo.Ok;
            Information = string.Empty;
            this.finalizer = finalizer;
        }

        public bool IsCompleted { get; private set; }

        public float Progress { get; private set; }

        public string Information { get; private set; }

        public amazon.lib.ResultInfo Result { get; private set; }

        public object ResultObject
        {
            get { return null; }
        }

        public void Dispose()
        {
        }

        public threading.IAsyncProcess Run(string login, string password, vim.ServerNode region, bool rememberMe)
        {
            try
            {
                // Null credentials become empty strings so ToCharArray does not fail on a null
                // password.
                if (login == null)
                    login = string.Empty;
                if (password == null)
                    password = string.Empty;
                IsCompleted = false;
                Progress = 0f;
                amazon.lib.RevisionControl.RequestLogin(login, password.ToCharArray(), region, rememberMe, (node, info) =>
                {
                    using (new aux.ActionDisposer<vim.ServerNode>(finalizer))
                    {
                        IsCompleted = true;
                        Result = info;
                        Progress = 1f;
                        // A failed login still marks the process completed, with the failure kept
                        // in Result.
                        if (!info.IsSucceeded)
                        {
                            aux.Trace.Error(aux.UserText.InternalError);
                            Debug.LogErrorFormat("Can't log in!\n{0}", info);
                        }
                    }
                });
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                // A synchronous exception completes the process immediately with InternalError.
                IsCompleted = true;
                Result = new amazon.lib.ResultInfo(amazon.lib.Result.InternalError, null, null);
            }
            return this;
        }
    }

    /// <summary>
    /// Stops the uploader and unloads the project before asking the library to log out; the
    /// callback clears Ticket whether logout succeeded or not.
    /// </summary>
    private sealed class LogoutProcess : threading.IAsyncProcess, IDisposable
    {
        public LogoutProcess()
        {
            IsCompleted = false;
            Progress = 0f;
            Result = amazon.lib.ResultInfo.Ok;
            Information = string.Empty;
        }

        public bool IsCompleted { get; private set; }

        public float Progress { get; private set; }

        public string Information { get; private set; }

        public amazon.lib.ResultInfo Result { get; private set; }

        public object ResultObject
        {
            get { return null; }
        }

        public void Dispose()
        {
        }

        public threading.IAsyncProcess Run()
        {
            try
            {
                if (DorviLin.ViewerMaster.instance != null)
                    DorviLin.ViewerMaster.instance.RequestUploaderStop(new Action(() => { }));
                if (LoadedProject.Instance != null)
                    LoadedProject.Instance = null;
                amazon.lib.RevisionControl.RequestLogout(res =>
                {
                    IsCompleted = true;
                    Result = res;
                    aux.Singleton<RevisionControl>.Instance.Ticket = null;
                    if (!res.IsOk)
                    {
                        aux.Trace.Error(string.Format(aux.UserText.logoutError, res.info));
                        Debug.LogErrorFormat("Can't logout!\n{0}", res);
                    }
                    else
                    {
                        Debug.Log("Logout successful!");
                    }
                });
            }
            catch (Exception e)
            {
                IsCompleted = true;
                Result = new amazon.lib.ResultInfo(amazon.lib.Result.InternalError, null, null);
                Debug.LogException(e);
            }
            return this;
        }
    }

    /// <summary>
    /// Bound into the sync callback: from_revision is the first revision counted as new, and
    /// exclude is the uuid of the revision already held.
    /// </summary>
    private struct SyncV4args
    {
        public int from_revision;
        public string exclude;
    }
}
