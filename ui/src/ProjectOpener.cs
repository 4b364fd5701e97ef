/*
 * Opens, syncs, converts, restores, duplicates and saves viewer projects while driving the
 * progress screen. Each entry point sets Buzy and the operation and project titles, then passes a
 * lazy IEnumerable<float> of progress fractions to ProgressScreen.Run, with an error handler and a
 * finish callback. Opening first goes through SaveProjectChanges, which may sync unsaved
 * viewer-branch changes of the loaded cloud project. The worker iterators poll
 * RevisionControl.Instance until Done and copy its Result into OperationResult; the ones that open
 * a project set LoadedProject.Instance on success. The static last* fields remember the last open
 * request, so error handlers can retry it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using UnityEngine;

using vim;
using ralveto;
using ralveto.db;
using amazon;
using amazon.lib;
using amazon.lib.Notifier;
using Notifier.protocol;
using application.logic;
using DorviLin;

using aux;
using ui.screens;
using ui5;

/// <summary>
/// Project opening/syncing logic.
/// </summary>
public sealed class ProjectOpener : MonoBehaviour
{
    /// <summary>
    /// Resolves through aux.Singleton on each access; the static LoadScene reaches the instance the
    /// same way because it has none of its own.
    /// </summary>
    public static ProjectOpener Instance { get { return aux.Singleton<ProjectOpener>.Instance; } }
    /// <summary>
    /// Raised with the newly loaded project by LoadingHasFinished after it picks the next screen,
    /// and by OnCreatedProject for a cloud project; it is not raised for cache-only loads.
    /// </summary>
    public System.Action<Project> AfterLoad;
    /// <summary>
    /// Steps shown on the progress screen. UpdateProgress maps SyncOperation values onto the first
    /// seven, and SyncAndCloseMarkers uses UpdateMarkers directly.
    /// </summary>
    public enum LoadingStepEnum
    {
        Checkout=0,
        PrepareCommit,
        Commit,
        PrepareUpdate,
        Update,
        UpdateItems,
        Loading,
        UpdateMarkers
    };
    /// <summary>
    /// Receives the step together with the transferred and total byte counts; Awake subscribes a
    /// handler that turns them into the progress screen's detail text.
    /// </summary>
    public event Action<LoadingStepEnum, long, long> ProgressChanged;
    /// <summary>
    /// Reads the global score info from ScoreCounter and raises ProgressChanged with it. Each loop
    /// that polls RevisionControl calls this, and so does LoadScene after it stores its own
    /// download counts in ScoreCounter. It returns at once when there are no subscribers.
    /// </summary>
    public void UpdateProgress()
    {
        if (ProgressChanged == null)
            return;

        ScoreCounter.ScoreInfo si = ScoreCounter.GetScoreInfo();
        // With no score info there is no transfer to report, so the generic Loading step is raised
        // with zero counts.
        if( si == null ) {
            ProgressChanged (LoadingStepEnum.Loading, 0, 0);
        } else {
			LoadingStepEnum type;
			switch (si.operation) {
			// Any SyncOperation not listed below is shown as Loading.
			default:
				type = LoadingStepEnum.Loading;
				break;

			case SyncOperation.Checkout:
				type = LoadingStepEnum.Checkout;
				break;

			case SyncOperation.PrepareCommit:
				type = LoadingStepEnum.PrepareCommit;
				break;
				
			case SyncOperation.Commit:
				type = LoadingStepEnum.Commit;
				break;

			case SyncOperation.PrepareUpdate:
				type = LoadingStepEnum.PrepareUpdate;
				break;

			case SyncOperation.Update:
				type = LoadingStepEnum.Update;
				break;

			case SyncOperation.UpdateItems:
				type = LoadingStepEnum.UpdateItems;
				break;
			}
			ProgressChanged(type, si.transferredBytes, si.totalBytes);
        }
    }

    #region binary

    /// <summary>
    /// Maps a project's Uri to the local time it was last opened, stored as
    /// DateTime.Now.ToString(). Awake loads it from PlayerPrefs and updateLastReference rewrites
    /// it. Being static, it is shared by every instance.
    /// </summary>
    static public Dictionary<string, string> lastOpenedProjects = new Dictionary<string, string>();
    /// <summary>
    /// PlayerPrefs key under which lastOpenedProjects is stored in Serialize's format.
    /// </summary>
    const string LastOpenProjectsKey = "last_open_projects_serialized";
    /// <summary>
    /// Separates keys and values in the serialized form. A key or value that contains this
    /// character would shift the pairs when Parse reads them back.
    /// </summary>
    const char saveDelimeter = 'Њ';

    #endregion

    /// <summary>
    /// The last open request, made of reference, revision, version and the cache-only flag.
    /// updateLastReference sets these before each attempt. They are read by the repeat guard in the
    /// private Open, by TryOpenAgain for retries, and by the error handlers that clear caches or
    /// change the storage path.
    /// </summary>
    private static ProjectReference lastReference;
    private static int lastRevision;
    private static string lastVersion;
    private static bool lastLoadCacheOnly;

    /// <summary>
    /// Holds the shared-location coroutine that SelectLocalStoragePath starts, while it is pending.
    /// LoadingHasFinished clears it instead of returning to the projects gallery, which leaves that
    /// coroutine to decide the next screen.
    /// </summary>
    private IEnumerator process_convertPathToSharedLocationPath;

    /// <summary>
    /// Backing field of Buzy; it is true while an open, sync, save, restore or duplicate runs.
    /// </summary>
    private bool _loading = false;
    /// <summary>
    /// Scratch buffer that Information reuses for both size strings; its Length is reset before
    /// each use.
    /// </summary>
    private System.Text.StringBuilder tempStringBuffer = new System.Text.StringBuilder();

    void Awake()
    {
        // A missing preference comes back as an empty string, which parses to an empty dictionary.
        lastOpenedProjects = Parse(PlayerPrefs.GetString(LastOpenProjectsKey, string.Empty));

        // Gives ProgressChanged a subscriber, so each UpdateProgress call rewrites the detail line
        // under the progress bar.
        ProgressChanged += (state, transferredBytes, totalBytes) =>
            DetailInformation = Information(state, transferredBytes, totalBytes);
    }

    void Start()
    {
        // Both handlers are static members of LoadedProject. The host-DB lock handler is wired
        // only when the build is not binary-consolidated, like the other places that use the lock
        // service.
        Project.OnViewerBranchChanged += LoadedProject.onViewerBranchChanged;

        if (!config.StartupSettings.IsBinaryConsolidated)
            ViewerMaster.OnLockHostDB += LoadedProject.onLockHostDB;
    }

    /// <summary>
    /// Opens the startup project from config. No title is passed, so ProjectTitle keeps its current
    /// value.
    /// </summary>
    public void LoadDefaultProject()
    {
        string path = Platform.ProcessReplacements(config.StartupSettings.DefaultProject);

        ProjectReference reference = new ProjectReference(path);

        // Пытаемся открыть проект как обычно.
        // Например с сервера или как локальный проект.
        var isOpening = Open(reference);
        if (isOpening)
        {
            // Disable any touch input until project is opening
            if (FeaturesController.Instance.CurrentState != ScreensEnum.MEASSAGE_BOX)
                UIHelper.IgnoreInput = true;
        }
        else
        {
            // Open returned false, for a null reference, a repeat of the loaded request, a busy
            // opener or an exception. In that case the scene screen is shown instead of waiting
            // for a load.
            FeaturesController.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
        }
    }

    public bool Open(amazon.lib.RevisionControl.ProjectItem item, bool loadCacheOnly = false)
    {
        // revision == -1 то есть вторая версия проекта (если только один файл проекта) 
        // version == null то есть в параметре все равно никто не разбирается 
        // loadCacheOnly == false
        return Open(item, -1, null, loadCacheOnly);
    }

    /// <summary>
    /// Returns false for a null item; otherwise it forwards the item's title and reference.
    /// </summary>
    public bool Open(amazon.lib.RevisionControl.ProjectItem item, int revision, string version = null, bool loadCacheOnly = false)
    {
        if (item == null)
            return false;

        return Open(item.Title, item.Reference, revision, version, loadCacheOnly);
    }

    /// <summary>
    /// Opens a project by its URL (links, remote notifications): a cloud project by its id, any
    /// http, https or file URL as a file (DetermineOpener). False for an empty URL.
    /// </summary>
    public bool Open(string title, string url)
    {
        if (string.IsNullOrEmpty(url))
            return false;
        // A cloud URL keeps its raw form and gets a cache path from
        // RevisionControl.ProjectCachePath; any other URL is put into canonical form first.
        return Open(title, ProjectHelper.UriToTheCloud(url)
            ? new ProjectReference(url, RevisionControl.ProjectCachePath(url))
            : new ProjectReference(ProjectHelper.ToACanonicalForm(url)));
    }

    public bool Open(string title, ProjectReference reference)
    {
        return Open(title, reference, -1, null, false);
    }

    /// <summary>
    /// Sets ProjectTitle before the open so the progress screen can show it. A specific revision is
    /// titled as revision + 1 through UserText.ProjectTitleAndRevision, so revision 4 is shown with
    /// 5. Returns false for a null reference.
    /// </summary>
    public bool Open(string title, ProjectReference reference, int revision, string version = null, bool loadCacheOnly = false)
    {
        if (reference == null)
            return false;

        ProjectTitle = revision == -1 ? title : string.Format(UserText.ProjectTitleAndRevision, title, revision + 1);
        return Open(reference, revision, version, loadCacheOnly);
    }

    /// <summary>
    /// Replays the request stored by updateLastReference. It is called one frame after an error
    /// box, after a new shared storage path is chosen, and after an export to EXE. It goes through
    /// the private Open, so the repeat guard still applies.
    /// </summary>
    private bool TryOpenAgain(bool openCache)
    {
        ProjectReference reference = lastReference;

        Debug.Log("Try open again: " + reference);
        return Open(reference, lastRevision, lastVersion, lastLoadCacheOnly);
    }

    /// <summary>
    /// Records an open request. The Uri gets a fresh timestamp in lastOpenedProjects, which is
    /// written to PlayerPrefs at once, and the revision, version and cache-only flag are kept for
    /// retries. A null reference changes nothing.
    /// </summary>
    public static void updateLastReference(ProjectReference reference, int revision, string version, bool loadCacheOnly)
    {
        if (reference == null)
            return;

        try
        {
            lastReference = reference;
            lastOpenedProjects[ProjectHelper.Uri(reference)] = DateTime.Now.ToString();

            string str = Serialize(lastOpenedProjects);

            PlayerPrefs.SetString(LastOpenProjectsKey, str);
            PlayerPrefs.Save();
        }
        catch (Exception ex)
        {
            // A failure while persisting is only logged. The revision, version and flag below are
            // still stored, so retries work even when PlayerPrefs can't be written.
            Debug.LogException(ex);
        }

        lastRevision = revision;
        lastVersion = version;
        lastLoadCacheOnly = loadCacheOnly;
    }

    /// <summary>
    /// Writes each pair as key, delimiter, value, delimiter, so the result always ends with a
    /// delimiter. For example {"a":"1","b":"2"} becomes a, 1, b, 2, each followed by the delimiter.
    /// </summary>
    static string Serialize(Dictionary<string, string> dict)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        foreach(var kv in dict)
        {
            sb.Append(kv.Key);
            sb.Append(saveDelimeter);
            sb.Append(kv.Value);
            sb.Append(saveDelimeter);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Splitting Serialize's output leaves one empty trailing element, which the integer division
    /// drops. For example, "a", "1" and "" give a length of 3 and 3/2 = 1 pair. An empty string
    /// gives one empty element and so an empty dictionary. For a repeated key, the last value wins.
    /// </summary>
    static Dictionary<string, string> Parse(string str)
    {
        string[] maps = str.Split(saveDelimeter);
        
        Dictionary<string, string> res = new Dictionary<string, string>(maps.Length);
        for(int i=0;i<maps.Length/2;++i)
        {
            res[maps[2*i]] = maps[2*i+1];
        }

        return res;
    }

    /// <summary>
    /// The shared path of all Open overloads. It rejects null, skips a repeat, records the request
    /// and then starts OpenProject. It returns true once the work is queued, not once the project
    /// has loaded.
    /// </summary>
    private bool Open(ProjectReference reference, int revision = -1, string version = null, bool loadCacheOnly = false)
    {
        if(reference == null)
        {
            return false;
        }

        // Returns false without recording anything in one case: a project is loaded and the
        // previous request was for the latest revision with the same reference, revision, version
        // and flag. Asking again for what is already open therefore starts nothing. A request for
        // a specific revision is never treated as a repeat.
        if (LoadedProject.Instance != null && lastReference != null && lastRevision == -1 && lastReference.Equals(reference) && lastRevision == revision && lastVersion == version && lastLoadCacheOnly == loadCacheOnly)
        {
            return false;
        }

        // Runs before OpenProject so that error handlers and TryOpenAgain see this request even if
        // the open fails at once.
        updateLastReference(reference, revision, version, loadCacheOnly);

        try
        {
            return OpenProject(reference, revision, version, loadCacheOnly);
        }
        catch(Exception ex)
        {
            // An exception while setting up the open clears Buzy and reports CantOpenProject with
            // the Uri. Work that ProgressScreen enumerates later is outside this catch.
            Buzy = false;
            Debug.LogException(ex);
            Trace.Error(string.Format(UserText.CantOpenProject, ProjectHelper.Uri(reference)));
            return false;
        }
    }

    /// <summary>
    /// True while a long operation owns the progress screen; OpenProject, MakeCurrent and Dublicate
    /// refuse to start while it is set. Only this class sets it.
    /// </summary>
    public bool Buzy
    {
        get { return _loading; }
        private set
        {
            if (_loading == value) return;
            _loading = value;
        }
    }
  
    /// <summary>
    /// Do open project from open folder.
    /// </summary>
    /// <param name="reference"></param>
    /// <returns></returns>
    private bool OpenProject(ProjectReference reference, int revision, string version = null, bool loadCacheOnly = false)
    {
        var url = ProjectHelper.Uri(reference);
		// Only one open runs at a time; a second request is logged and refused.
		var buzy = Buzy;
        if (buzy)
		{
			Debug.LogWarning("Can't load " + url + " while " + ProjectHelper.Uri(lastReference) + " loading!");
			return false;
		}

        Debug.Log("open reference: " + reference + ", revision: " + revision + ", url: " + url);


        // If the loaded project has the same bucket as the reference, this is a re-sync of the
        // open project. That only changes the progress title to Synchronization.
        var isRepeatSync = false;
        if (LoadedProject.Instance != null && LoadedProject.Instance.Params.bucketName == reference.BucketName)
        {
            isRepeatSync = true;
        }

        if (loadCacheOnly == false)
            OperationTitle = (isRepeatSync == false) ? UserText.Opening : UserText.Synchronization;
        else
            OperationTitle = UserText.LoadingCache;


        // Reset before the work starts. This lets ErrorHandler's Cancel branch tell a user cancel,
        // where the result is still OK, from a recorded failure.
        OperationResult = ResultInfo.Ok;
        Buzy = true;

        // The chosen process is an iterator, so none of its code runs until ProgressScreen
        // enumerates it.
        IEnumerable<float> process = null;
        if (revision == -1)
        {
            // Cache-only loads work only for cloud URLs; any other URL fails here and clears Buzy.
            if (loadCacheOnly)
            {
                if (ProjectHelper.UriToTheCloud(url))
                    process = SyncAndOpen(reference, revision, version, loadCacheOnly);
                else
                {
                    Debug.LogError("project cache cant be loaded");
                    Buzy = false;
                    return false;
                }
            }
            else
            {
                // Non-cloud URLs open as files through DownloadAndOpen, and cloud URLs sync
                // through SyncAndOpen.
                var opener = DetermineOpener(url);
                process = opener(reference);
            }
        }
        else
        {
            // A specific revision is always synced from the cloud.
            process = SyncAndOpen(reference, revision, version);
        }
        // The progress run is wrapped so that it starts only after SaveProjectChanges has offered
        // to sync pending changes of the loaded project. LoadingHasFinished runs when the process
        // ends.
        Action action = () =>
        {
            ProgressScreen.Run(process, ErrorHandler, () =>
            {
                LoadingHasFinished(loadCacheOnly);
            }, true);
        };

        SaveProjectChanges(action);
        // True means the work is queued, even if the save prompt or the load fails later.
        return true;
    }
    /// <summary>
    /// Waits until the end of the current frame before running the action. A retry started from a
    /// message-box callback therefore runs after that callback has returned.
    /// </summary>
    private IEnumerator runProcessWithDelay(Action action)
    {
        yield return new WaitForEndOfFrame();
        action();
    }

    /// <summary>
    /// Ends an open by clearing Buzy. After a normal load it picks the next screen and raises
    /// AfterLoad. Otherwise it either leaves a pending shared-location coroutine in charge or
    /// returns to the projects gallery once any error box is closed.
    /// </summary>
    public void LoadingHasFinished(bool loadCacheOnly)
    {
        Buzy = false;

        // Next screen
        if (!loadCacheOnly && LoadedProject.Instance != null)
        {
            // 3D mode, forced VR or an active igloo mode open the 3D scene. The mode setting is
            // reset to None, so it applies to one load only.
            if (config.StartupSettings.AfterLoadingSceneMode == config.StartupSettings.AfterLoadingSceneModeEnum.Mode3d
                || VRManager.VRForced
                || aux.Singleton<ViewerIglooControllerBridge>.Instance.iglooModeIsActive)
            {
                config.StartupSettings.AfterLoadingSceneMode = config.StartupSettings.AfterLoadingSceneModeEnum.None;
                SceneScreen.Load3d();
            }
            else if (config.StartupSettings.AfterLoadingSceneMode == config.StartupSettings.AfterLoadingSceneModeEnum.Mode2d)
            {
                config.StartupSettings.AfterLoadingSceneMode = config.StartupSettings.AfterLoadingSceneModeEnum.None;
                FeaturesController.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
            }
            else
            {
                // With no forced mode, markers enabled for the view lead to the scene, opening the
                // selected marker's markup if one is selected. Otherwise the sheets gallery is
                // shown.
                var selectedMarker = GUIMarkers.Instance.selectedMarker;

                bool issueMode = Markers2.Instance.IsMarkersEnabledForView();
                if (selectedMarker != null && issueMode == true)
                {
                    Markers2.Instance.OpenIssueMarkup(selectedMarker.markerComponent);
                }
                else if (issueMode == true)
                {
                    FeaturesController.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
                }
                else
                {
                    FeaturesController.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
                }
            }

            if (AfterLoad != null)
            {
                AfterLoad(LoadedProject.Instance);
            }
        }
        else if (process_convertPathToSharedLocationPath != null)
        {
            // Clearing it lets the next LoadingHasFinished fall back to the gallery again.
            process_convertPathToSharedLocationPath = null;
        }
        else
        {
            // Waiting keeps an error box from the failed load on screen; the gallery appears once
            // the user closes it.
            StartCoroutine(AfterMessageBox(() => FeaturesController.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN));
        }
    }

    /// <summary>
    /// Runs what follows a failed operation once no message box is up: an error box it showed stays until the user closes it.
    /// </summary>
    public static IEnumerator AfterMessageBox(Action action)
    {
        // Polls once per frame; if the state never leaves MEASSAGE_BOX, the action never runs.
        while (FeaturesController.Instance.CurrentState == ScreensEnum.MEASSAGE_BOX)
            yield return null;
        action();
    }

    /// <summary>
    /// Result of the current step. It is set to OK when an operation starts and overwritten by each
    /// RevisionControl run, conversion, marker sync or user cancel. The error handlers and
    /// showOperationResult read it.
    /// </summary>
    ResultInfo OperationResult { get; set; }

    /// <summary>
    /// Callback for breaking synchronization, e.g. on progress bar
    /// </summary>
    System.Action doBreakSynchronization;

    /// <summary>
    /// Runs the current cancel hook, if any. Each step that can be cancelled installs its own hook
    /// and sets it back to null when it ends.
    /// </summary>
    void breakSynchronization()
    {
        if (doBreakSynchronization != null)
            doBreakSynchronization();
    }

    /// <summary>
    /// Error and cancel callback that OpenProject passes to ProgressScreen.Run. Cancel while
    /// OperationResult is still OK stops the running sync. Cancel after a recorded failure unloads
    /// the project and returns to the gallery. Ok starts the recovery that matches the failure.
    /// </summary>
    bool ErrorHandler(MessageBoxWindow.UserDecisionEnum result)
    {
        // lastReference is set here, because every open records its request before the progress
        // run starts.
        Debug.Log("result of loading " + lastReference.BucketName + " is: " + result + ", OperationResult: " + OperationResult);

        Buzy = false;

        switch (result)
        {
            case MessageBoxWindow.UserDecisionEnum.Cancel:
                {
                    if (OperationResult.IsOk)
                    {
                        // Both calls are needed: RevisionControl stops its own transfer, and the
                        // local hook cancels a pending conversion prompt or marker export.
                        RevisionControl.Instance.BreakSynchronization();
                        breakSynchronization();
                        return false;
                    }

                    LoadedProject.Instance = null;
                    FeaturesController.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
                    return true;
                }
            case MessageBoxWindow.UserDecisionEnum.Ok:
                {
                    switch (OperationResult.res)
                    {
                        // Access denied: the cached copies of the project are removed, and nothing
                        // is reopened.
                        case Result.ERR_CEPH_ACCESS_DENIED:
						{
							amazon.lib.RevisionControl.ClearCaches(lastReference);
						}
                        break;
                        case Result.ERR_DBX:
                        // Storage, lookup and network failures are retried one frame later with
                        // the same request.
                        case Result.ERR_CV_AWS_NOT_FOUND:
                        case Result.NET_AWS_TIMEOUT:
                        case Result.NET_DBX_ERROR:
                        case Result.NET_LOCK_SERVICE_TIMEOUT:
                            {
                                StartCoroutine(runProcessWithDelay(new Action(() =>
                                {
                                    TryOpenAgain(true);
                                })));
                                return true;
                            }
                        // A bad local storage path lets the user pick another folder;
                        // convertPathToSharedLocationPath then retries the open.
                        case Result.ERROR_GC_PATH:
                        {
                            SelectLocalStoragePath();
                        }
                        break;
                        // Every other failure is also retried after the frame ends.
                        default:
                        {
                            StartCoroutine(runProcessWithDelay(new Action(() =>
                            {
                                TryOpenAgain(false);
                            })));
                            return true;
                        }

                    } // end switch
                    return false;
                }
        }

        return false;
        
    } // end ErrorHandler

    /// <summary>
    /// Waits a frame, then checks the chosen folder with SharedLocationSettings.ValidateUNC and
    /// keeps yielding until its callback has run. A non-empty answer that doesn't start with two
    /// backslashes shows an error and goes to the gallery. An empty answer or a UNC path is stored
    /// in PlayerPrefs, the folder becomes the last reference's storage path, and the open is
    /// retried.
    /// </summary>
    private IEnumerator convertPathToSharedLocationPath(string path)
    {
        yield return new WaitForEndOfFrame();

        bool isDone = false;

        Action<string> answer = (String unc) =>
        {
            if (!String.IsNullOrEmpty(unc) && !unc.StartsWith("\\\\"))
            {
                var message = String.Format(UserText.DirectoryIsNotANetworkPath, path);
                MessageBoxWindow.Instance.ShowError((res) =>
                {
                    FeaturesController.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
                }, message);

            }
            else
            {
                PlayerPrefs.SetString("NewProjectSharedLocationPathKey", unc);
                PlayerPrefs.Save();

                // lastReference is changed in place, so TryOpenAgain uses the new folder with the
                // same bucket, revision and version.
                lastReference.LocalStoragePath = path;
                TryOpenAgain(false);
            }

            isDone = true;
        };

        SharedLocationSettings.ValidateUNC(path, answer);

        // Keeps the coroutine alive until the callback has run, in case ValidateUNC answers in a
        // later frame.
        while (isDone == false)
        {
            yield return new WaitForEndOfFrame();
        }
    }

    /// <summary>
    /// Select Local Storage Path using platform file browser.
    /// </summary>
    private void SelectLocalStoragePath()
    {
        // A cancelled dialog does nothing more. Otherwise the coroutine is stored before it
        // starts, so LoadingHasFinished can see that it is pending.
        Action<bool, string> approved = (bool opened, string path) =>
        {
            if (!opened)
            {
                return;
            }

            process_convertPathToSharedLocationPath = convertPathToSharedLocationPath(path);
            StartCoroutine(process_convertPathToSharedLocationPath);
        };

        NativeDialogs.OpenSelectFolderDialog(string.Empty, approved);
    }

    /// <summary>
    /// Returns the file opener for URLs that are not cloud URLs, and the latest-revision cloud sync
    /// for cloud URLs. OpenProject calls the result once with the reference.
    /// </summary>
    private Func<ProjectReference, IEnumerable<float>> DetermineOpener(string url)
    {
        bool isBucket = !ProjectHelper.UriToTheCloud(url);
        return isBucket ?
            (Func<ProjectReference, IEnumerable<float>>)DownloadAndOpen :
            SyncAndOpen;
    }

    /// <summary>
    /// Opens the project file found at the reference's Uri.
    /// </summary>
    private IEnumerable<float> DownloadAndOpen(ProjectReference reference)
    {
        var url = ProjectHelper.Uri(reference);
        return DownloadAndOpenFile(url);
    }

    /// <summary>
    /// Unloads the current project, opens the file and runs the format check and conversion on it.
    /// Failures are reported with Trace.Error and end the iterator with nothing loaded.
    /// </summary>
    private IEnumerable<float> DownloadAndOpenFile(string url)
    {
        url = url.Replace("file://", string.Empty);

        // Gives the progress screen a first value of 0 before any blocking work.
        yield return 0;

        Project project = null;

        try
        {
            // If the same file is already loaded, the iterator ends with nothing changed;
            // ProjectHelper.Match compares the loaded project with the path.
            if (LoadedProject.Instance != null && ProjectHelper.Match(LoadedProject.Instance, url, false))
                yield break;

            // Out of source project file...
            LoadedProject.Instance = null;
            RevisionControl.Instance.Project = null;

            // need wait for service coonection setups
            if (!config.StartupSettings.IsBinaryConsolidated)
            {
                // Unless the build is binary-consolidated, the service connection must be up
                // before opening. WaitConnect is given a timeout of 30, and a false result stops
                // the open.
                const int timeout = 30;
                var logged = ServiceClient.Singleton.WaitConnect(timeout); // need wait for service coonection setups
                if (!logged)
                {
                    string msg = "DorviLin is unavailable";
                    Debug.LogError(msg); Trace.Error(msg);
                    yield break;
                }
            }

            project = RevisionControl.OpenProjectByPath(url);
        }
        catch (Exception ex)
        {
            // Any exception becomes a general error message and stops the open.
            Debug.LogException(ex);
            string msg = NetworkHelper.ToMessage(Result.ERROR_GENERAL, ex.Message);
            Trace.Error(msg);
            yield break;
        }

        // Runs outside the try because C# doesn't allow yield return inside a try block that has a
        // catch clause.
        var process = AskAndConvertProject(project, -1);
        foreach (var op in process)
            yield return op;

        yield return 1;
    }

    /// <summary>
    /// Latest-revision sync, in the single-argument shape that DetermineOpener returns.
    /// </summary>
    private IEnumerable<float> SyncAndOpen(ProjectReference reference)
    {
        return SyncAndOpen(reference, -1);
    }

    /// <summary>
    /// Syncs a cloud project at a given revision, or at the latest for -1, and makes it the loaded
    /// project, converting old formats when needed. A cache-only load only fills the local cache
    /// and syncs markers, and never sets LoadedProject.Instance. The bar is split between the sync
    /// and the steps after it.
    /// </summary>
    private IEnumerable<float> SyncAndOpen(ProjectReference reference, int revision, string version = null, bool loadCacheOnly = false)
    {
        // A reference without a bucket name yields nothing, so the progress run ends at once.
        if (reference == null || string.IsNullOrEmpty(reference.BucketName))
            yield break;

        // Tmp fix: waiting while background update
        while (RevisionControl.Instance.Is_BackgroudUpdateProject()) {
            yield return 0;
        }

        // The loaded project is kept only for an incremental sync of the same bucket, at the
        // latest revision, while it is writable. Any other case unloads it first, so SyncV4 starts
        // without it.
        if (LoadedProject.Instance != null) {
            if (LoadedProject.Instance.Params.bucketName != reference.BucketName ||
                LoadedProject.LoadedProjectIsReadOnly || revision != -1) {
                LoadedProject.Instance = null;
            }
        }

        // Makes RevisionControl fetch every item, so the cache gets the whole project.
        if (loadCacheOnly)
            amazon.lib.RevisionControl.loadAllItems = true;

        // Share of the bar given to SyncV4. A normal sync gets all of it. A cache-only load gets a
        // quarter, and content and markers take the rest. An old-format revision gets three
        // quarters, and the marker sync takes the last quarter. For example, a cache-only sync at
        // progress 0.5 yields 0.125.
        float loadingProgress = 1.0f;
        if (loadCacheOnly) loadingProgress = 0.25f;
        else if ((revision != -1) && (ralveto.ProjectParams.CompareVersions(version, "v4.00") < 0)) loadingProgress = 0.75f;

        // The object returned by SyncV4 is held only while its progress is polled. Done ends the
        // loop, and Result becomes OperationResult.
        using (RevisionControl.Instance.SyncV4(LoadedProject.Instance, reference, revision, version, true))
        {
            while (!RevisionControl.Instance.Done)
            {
                UpdateProgress();
                yield return loadingProgress * RevisionControl.Instance.Progress;
            }

            OperationResult = RevisionControl.Instance.Result;

            Debug.Log("Sync project result: " + OperationResult);

            bool isBreak = false;

            // Each failure that stops the open shows its own message or confirmation and sets
            // isBreak. OK and WARNING go on to loading.
            switch(OperationResult.res)
            {
                case Result.ERR_REFERENCE:
                case Result.ERR_DBX_NOT_FOUND:
                {
                    Trace.Error(NetworkHelper.ToMessage(OperationResult.res));
                    isBreak = true;
                    break;
                }
                // A user cancel stops without a message.
                case Result.CANCELED:
                {
                    isBreak = true;
                    break;
                }
                case Result.ERR_AUTHENTICATION_FAILURE:
                {
                    var message = NetworkHelper.ToMessage(OperationResult.res);
                    Trace.Confirmation(message, UserText.openLocalCopy, UserText.Cancel);
                    isBreak = true;
                    break;
                }
                case Result.ERROR_GENERAL:
                {
                    // Braces in the info text are doubled so they stay literal if the message
                    // passes through a composite format string; the same pattern is used below.
                    var info = OperationResult.info.Replace("{", "{{").Replace("}", "}}");
                    var message = NetworkHelper.ToMessage(OperationResult.res, info);
                    Trace.Confirmation(message, UserText.TryAgain, UserText.Cancel);
                    isBreak = true;
                    break;
                }
                // Missing on storage. For the latest revision, the user can make a local copy and
                // open it, or delete the local copy. For a specific revision this result doesn't
                // stop the load.
                case Result.ERR_CEPH_NOT_FOUND:
                {
                    if (revision == -1)
                    {
                        Trace.Confirmation(
                            NetworkHelper.ToMessage(OperationResult.res),
                            UserText.makeLocalAndOpen,
                            UserText.deleteLocalCopy,
                            new Func<bool, bool>((bool isMakeLocal) =>
                            {
                                if (isMakeLocal)
                                {
                                    // The local copy is made one frame later, after the
                                    // confirmation callback has returned.
                                    StartCoroutine(runProcessWithDelay(new Action(() =>
                                    {
                                        MakeLocalCopyAndOpen(lastReference);
                                    })));
                                    return true;
                                }
                                else
                                {
                                    amazon.lib.RevisionControl.ClearCaches(lastReference);
                                    return false;
                                }
                            }));
                        isBreak = true;
                    }
                    break;
                }
                case Result.ERR_CEPH_ACCESS_DENIED:
                {
					var info = OperationResult.info.Replace("{", "{{").Replace("}", "}}");
					var message = NetworkHelper.ToMessage(OperationResult.res, info);
                    Trace.Confirmation(message, UserText.deleteLocalCopy, UserText.Cancel);
                    isBreak = true;
                    break;
                }
                // The message names the project title and the storage path. The iPhone, Android
                // and macOS players get an error with one button; other platforms get a choice
                // that includes specifying a different path. The local-copy button is offered only
                // if the file exists.
                case Result.ERROR_GC_PATH:
                {
                    var info = OperationResult.info.Replace("{", "{{").Replace("}", "}}");

                    var msg = NetworkHelper.ToMessage(OperationResult.res, ProjectTitle, reference.LocalStoragePath, info);
                    var fileExist  = File.Exists(reference.FilePath);
                    if(Application.platform == RuntimePlatform.IPhonePlayer ||
                       Application.platform == RuntimePlatform.Android ||
                       Application.platform == RuntimePlatform.OSXPlayer)
                    {
                        Trace.Error(msg, fileExist ? UserText.openLocalCopy : UserText.OK);
                    }
                    else
                    {
                        Trace.Confirmation(msg, UserText.specifyDifferentPath,
                            fileExist ? UserText.openLocalCopy : UserText.Cancel);
                    }
                    isBreak = true;
                    break;
                }
                case Result.ERR_DBX:
                {
                    var msg = OperationResult.info.Replace("{", "{{").Replace("}", "}}");
                    msg = NetworkHelper.ToMessage(OperationResult.res, msg);

                    Trace.Confirmation(msg, UserText.openLocalCopy, UserText.Cancel);
                    isBreak = true;
                    break;
                }
                case Result.OK:
                case Result.WARNING:
                {
                    break;
                }
                // A generic ERROR for a specific revision is let through. Anything else is logged
                // with RevisionControl's stack trace, if there is one, and shown. A cloud project
                // that has a file on disk also gets the option of its local copy.
                default:
                {
                    if (OperationResult.res == Result.ERROR && revision != -1)
                        break;

					var info = OperationResult.info.Replace("{", "{{").Replace("}", "}}");
					var message = NetworkHelper.ToMessage(OperationResult.res, info);
					if (!String.IsNullOrEmpty(amazon.lib.RevisionControl.StackTrace)) {
						Debug.LogErrorFormat ("Error: {0}, stack trace:\n{1}", message, amazon.lib.RevisionControl.StackTrace);
					}
					if (reference.IsCloudProject() && File.Exists(reference.FilePath))
                    {
						Trace.Confirmation(message, UserText.openLocalCopy, UserText.Cancel);
                    }
                    else 
                        Trace.Error(message);
                    isBreak = true;
                    break;
                }
            }
            // A stopped open disposes whatever SyncV4 left in RevisionControl.Instance.Project, so
            // no half-synced project stays open.
            if (isBreak)
            {
                if (RevisionControl.Instance.Project != null)
                {
                    RevisionControl.Instance.Project.Dispose();
                    RevisionControl.Instance.Project = null;
                }
                yield break;
            }
        }

        // Bucket names used only for the log; each is empty when its project is missing.
        var bucket1 = RevisionControl.Instance.Project == null ? string.Empty : RevisionControl.Instance.Project.Params.bucketName;
        var bucket2 = LoadedProject.Instance == null ? string.Empty : LoadedProject.Instance.Params.bucketName;
        var msg2 = string.Format("Project id: '{0}' has been synchronized to path: {1}! Updated: {2}, bucket1: {3}, bucket: {4}",
            reference.BucketName, reference.FilePath,
            RevisionControl.Instance.ProjectUpdated, bucket1, bucket2);
        Debug.Log(msg2);

        // Marks the end of the sync's share of the bar.
        yield return loadingProgress;

        // A sync that produced no project ends here without a message.
        if (RevisionControl.Instance.Project == null) {
			Debug.Log("After Sync project == null :((");
            yield break;
        }
		// no need reload project it already opened and no updates also no revision changes
		if (!RevisionControl.Instance.ProjectUpdated && LoadedProject.Instance != null &&
			RevisionControl.Instance.Project != null &&
			LoadedProject.Instance.Params.bucketName == RevisionControl.Instance.Project.Params.bucketName) {
			// Nothing was updated and the same bucket is loaded, so the loaded project is kept.
			// The synced instance is cleared from RevisionControl without a reload.
			yield return 1.0f;
			Debug.Log("no need to reload project!");
			RevisionControl.Instance.Project = null;
			yield break;
        }

        // Cache-only: folder-storage projects first download all content, then markers are synced
        // and the project is closed. With loadingProgress at 0.25, a folder project spends 0.375
        // of the bar on content, and markers then run from 0.625 over 0.375. Other projects run
        // markers from 0.25 over 0.75.
        if (loadCacheOnly)
        {
            float progressOffset = loadingProgress;
            float progressScale = 1.0f - loadingProgress;

            if (RevisionControl.Instance.Project.IsFolderStorage)
            {
                progressScale = progressScale / 2.0f;

                using (RevisionControl.Instance.RequestAllContent(RevisionControl.Instance.Project))
                {
                    while (!RevisionControl.Instance.Done)
                    {
                        UpdateProgress();
                        yield return progressScale * RevisionControl.Instance.Progress;
                    }

                    OperationResult = RevisionControl.Instance.Result;

                    // A failed content download disposes the project and reports
                    // cantDownloadProjectContent.
                    if (!OperationResult.IsOk)
                    {
                        // Can't download files?
                        RevisionControl.Instance.Project.Dispose();
                        RevisionControl.Instance.Project = null;
                        UnityEngine.Debug.LogErrorFormat("Download project files. Error: {0}", OperationResult.ToString());

                        string msg = UserText.cantDownloadProjectContent;
                        Trace.Error(msg);

                        yield break;
                    }
                }

                progressOffset += progressScale;
            }

            var processDownloadMarkers = SyncAndCloseMarkers(RevisionControl.Instance.Project, progressOffset, progressScale);
            foreach (var op in processDownloadMarkers)
                yield return op;

            // The cache is now filled, so the project is closed; nothing becomes the loaded
            // project.
            RevisionControl.Instance.Project.Dispose();
            RevisionControl.Instance.Project = null;
            yield break;
        }

		Project project = null;
        // An old-format revision (before v4.00) stored as a single file becomes a separate local
        // file. Markers are synced, the cloud project is closed, DetachFromCloud makes a local
        // copy titled with revision + 1, and that copy is opened by path. Folder storage and newer
        // formats use the synced project directly.
        if ((revision != -1) && (ralveto.ProjectParams.CompareVersions(RevisionControl.Instance.Project.Params.version, "v4.00") < 0))
        {
            if (!RevisionControl.Instance.Project.IsFolderStorage)
            {
                // Taken when the sync ended OK or with a generic ERROR.
                if (OperationResult.IsOk || OperationResult.res == Result.ERROR)
                {
                    string title = String.Format(UserText.ProjectTitleAndRevision, RevisionControl.Instance.Project.Title, revision + 1);
                    bool doesChangeTitle = !String.IsNullOrEmpty(title);

                    // The reference is replaced by the synced project's own reference, so the
                    // detach and the later OpenProjectByPath both use its path.
                    reference = RevisionControl.Instance.Project.GetProjectReference();

                    // Sync markers and close project
                    float progressOffset = loadingProgress;
                    float progressScale = 1.0f - loadingProgress;
                    var processDownloadMarkers = SyncAndCloseMarkers(RevisionControl.Instance.Project, progressOffset, progressScale);
                    foreach (var op in processDownloadMarkers)
                        yield return op;

                    RevisionControl.Instance.Project.Dispose();
                    RevisionControl.Instance.Project = null;
                    
                    // OperationResult now holds the marker sync's result; a failure there unloads
                    // the project and shows the result.
                    if (!OperationResult.IsOk)
                    {
                        LoadedProject.Instance = null;
                        showOperationResult();

                        yield break;
                    }

                    // Creates the local copy from the closed project. On failure, a localized
                    // warning is shown and nothing is loaded.
                    OperationResult = amazon.lib.RevisionControl.DetachFromCloud(reference, doesChangeTitle, title, false);

                    if (!OperationResult.IsOk)
                    {
                        LoadedProject.Instance = null;
                        string msg = UserText.GetLocalizedString("Warning: The revision you are trying to open can't be located on local storage!");
                        Trace.Error(msg);
                        yield break;
                    }
                }
                project = RevisionControl.OpenProjectByPath(reference.FilePath);
            }
            else
            {
                project = RevisionControl.Instance.Project;
            }
        }
        else
        {
            project = RevisionControl.Instance.Project;
        }

        // From here the project is held by this method, or below by LoadedProject; RevisionControl
        // no longer refers to it.
        RevisionControl.Instance.Project = null;

        if (project == null)
        {
            yield break;
        }

        // With no loaded project, AskAndConvertProject handles conversion and locking, and it sets
        // LoadedProject.Instance on success. A kept project from an incremental sync only needs
        // its revision selected again.
        if (LoadedProject.Instance == null)
        {
            var process = AskAndConvertProject(project, revision);
            foreach (var op in process)
                yield return op;

            if (LoadedProject.Instance == null)
            {
                yield break;
            }
        }
        else
        {
            // установка последовательности библиотеки проекта (+ модели)
            selectRevison(LoadedProject.Instance, revision);
        }

    }

    /// <summary>
    /// Checks the project's format. Below v3.99 it converts the project on the service, to v3.99
    /// or, if the user agrees, to v4.00. It then selects the revision, takes the edit lock when
    /// possible and makes the project the loaded one. On failure or cancel it disposes the project
    /// and leaves LoadedProject.Instance null, which the callers test.
    /// </summary>
    private IEnumerable<float> AskAndConvertProject(Project project, int revision)
    {
        // The operation title changes while converting and is restored on cancel, on failure and
        // at the end.
        var savedOperationTitle = OperationTitle;
        DetailInformation = String.Empty;
		if (ralveto.ProjectParams.CompareVersions(project.Params.version, "v3.99") < 0) {
            bool convertProject = false;

			bool forceTo399 = false;
			// For a cloud project, no access or view-only access forces the v3.99 path, and so
			// does an unavailable editor. Forced means the user may only continue or cancel.
			if(!project.IsLocal)
			{
				ProjectAccess acc = ProjectAccess.NONE;
				ProjectHelper.GetProjectAcess (project, out acc);
				if(acc == ProjectAccess.NONE || acc == ProjectAccess.NONE || acc == ProjectAccess.VIEW_ONLY) forceTo399 = true;
            }

            if(!forceTo399) {
                forceTo399 = !amazon.lib.RevisionControl.IsEditorAvalable();
            }

            // Only opening the latest revision asks the user. A specific revision converts without
            // asking and always to v3.99, since convertProject stays false.
            if (revision == -1)
            {
                Debug.Log("lesser than 4.00 Version");
                OperationResult = ResultInfo.Ok;

                // callback for "No" DLG button
                Func<bool, bool> handler = (bool des) =>
                {
                    // When forced, des false cancels the open. Otherwise des picks the target:
                    // false converts to v4.00, true keeps v3.99.
                    if (forceTo399)
                    {
                        if (!des)
                            OperationResult = new ResultInfo(Result.CANCELED);
                    }
                    else
                    {
                        convertProject = !des;
                    }
                    return false;
                };

                // break synchronization for progress bar
                doBreakSynchronization = () => { OperationResult = new ResultInfo(Result.CANCELED); };

                if (forceTo399)
                {
                    Trace.Confirmation(UserText.CompatibilityOnly, UserText.NoConvertMyProjet, UserText.Cancel, handler);
                }
                else
                {
                    Trace.Confirmation(UserText.ConvertYourProjet, UserText.NoConvertMyProjet, UserText.YesConvertMyProjet, handler);
                }
                // A single yield hands control back to the progress screen while the dialog is up.
                // The answer is read when enumeration resumes, so the handler has to have run by
                // then.
                yield return 0;

                doBreakSynchronization = null;
                // WARNING also counts as continuing.
                if (OperationResult.IsOk || OperationResult.res == Result.WARNING)
                {
                    if(convertProject)
                    {
                        Debug.Log("ConvertProjectHere to v4.00");
                        OperationTitle = UserText.OperationTitleConverting;
                    }
                    else
                    {
                        Debug.Log("ConvertProjectHere to v3.99");
                    }
                }
                else
                {
                    Debug.Log("ConvertProject Cancel");
                    project.Dispose();
                    LoadedProject.Instance = null;
                    OperationTitle = savedOperationTitle;
                    yield break;
                }
            }

            float mul = 1.0f;
            if (convertProject == false)
                mul = 0.5f; // Download and convert on host from 37 to 39: 100% = 50% + 50%

            // The flag picks the target: true converts to v4.00, false to v3.99. Progress is
            // scaled by mul, so a v3.99 conversion at 0.6 shows as 0.3.
            using (RevisionControl.Instance.Convert2to4(project, convertProject))
            {
                while (RevisionControl.Instance.Done == false)
                {
                    UpdateProgress();
                    yield return mul * (RevisionControl.Instance.Progress);
                }
            }

            OperationResult = RevisionControl.Instance.Result;

            // Markers are synced only after a successful v3.99 conversion, filling the second half
            // of the bar from 0.5.
            if (OperationResult.IsOk && convertProject == false)
            {
                var processDownloadMarkers = SyncAndCloseMarkers(project, 0.5f, 0.5f);
                foreach(var op in processDownloadMarkers)
                    yield return op;
            }

            Debug.Log("Convert project result: " + OperationResult);

            if (!OperationResult.IsOk)
            {
                project.Dispose();
                LoadedProject.Instance = null;
                OperationTitle = savedOperationTitle;
                // Missing on storage is shown only when opening the latest revision. OK, WARNING,
                // CANCELED and a generic ERROR for a specific revision are not shown.
                if (OperationResult.res == Result.ERR_CEPH_NOT_FOUND)
                {
                    if (revision == -1)
                        Trace.Error(NetworkHelper.ToMessage(OperationResult.res));
                }
                else if (!(OperationResult.res == Result.OK || OperationResult.res == Result.WARNING || OperationResult.res == Result.CANCELED || (OperationResult.res == Result.ERROR && revision != -1)))
                {
                    var info = OperationResult.info.Replace("{", "{{").Replace("}", "}}");
                    var message = NetworkHelper.ToMessage(OperationResult.res, info);
					if (!String.IsNullOrEmpty(amazon.lib.RevisionControl.StackTrace)) {
						Debug.LogErrorFormat ("Error: {0}, stack trace:\n{1}", message, amazon.lib.RevisionControl.StackTrace);
					}
					Trace.Error(message);
                }
                yield break;
            }
            else if (revision != -1)
            {
                // After a specific revision is converted, the file at the project's path is
                // deleted; a failure there is only logged.
                try
                {
                    var path = project.GetProjectReference().FilePath;
                    File.Delete(path);
                }
                catch (Exception ex)
                {
                    Debug.LogError(ex.ToString());
                }
            }
        }
        else
        {
            Debug.LogWarning ("new format project, do nothing");
        }

        OperationTitle = savedOperationTitle;

        // install revision, no matter what version of file format
		selectRevison(project, revision);

        // The edit lock needs the lock service (no binary consolidation), an active project, the
        // latest revision and a signed-in user; a refused lock makes the project read-only. This
        // runs after selectRevison because that call sets LoadedProjectIsReadOnly itself.
        if (!config.StartupSettings.IsBinaryConsolidated && LoadedProject.LoadedProjectIsSuspendedOrArchived() == false)
        {
            if (revision == -1 && UserInfo.CurrentUser != null)
            {
                bool lockRes = ViewerMaster.instance.LoadedProjectLock(project, LoadedProject.AllChangeOperationsDisabled());
                if(!lockRes)
                {
                    LoadedProject.LoadedProjectIsReadOnly = true;
                }
            }
        }
        // The loaded project is set last, so callers see a non-null Instance only after full
        // success.
        LoadedProject.Instance = project;
    }

    /// <summary>
    /// Selects the revision to view: the given number, or the last Truck-branch revision. When the
    /// query returns 0, a viewer revision is created instead. It then refreshes viewer-branch
    /// changes and sets read-only for any specific revision or any format below v4.00, overwriting
    /// the earlier value.
    /// </summary>
    private static void selectRevison(Project project, int revision)
    {
        if (revision != -1)
        {
            project.Prj4_selectRevisonByNumber(revision);
        }
        else
        {
            // выбираем последнюю ревизию
            int revId = project.Prj4_QueryLastRevision(ProjectBranchType.Truck);
            if (revId != 0)
                project.Prj4_SelectRevisonById(revId);
            else
                project.Prj4_CreateViewerRevision();
        }

        project.Prj4_UpdateViewerBranchChanges();

        LoadedProject.LoadedProjectIsReadOnly = revision != -1 || (ralveto.ProjectParams.CompareVersions(project.Params.version, "v4.00") < 0);
    }

    /// <summary>
    /// Synchronizes issues database and closes project
    /// </summary>
    /// <param name="project"></param>
    private IEnumerable<float> SyncAndCloseMarkers(Project project, float progressOffset, float progressScale)
    {
        // Opens the marker database for the project; if that fails, the result is stored and
        // nothing is yielded. Otherwise the marker list is synced and then an export worker runs.
        // Progress goes from progressOffset to progressOffset + progressScale: offset 0.5, scale
        // 0.5 and worker progress 0.4 yield 0.7. The finish callback flushes the marker cache,
        // closes the markers project and stores the result in OperationResult.
        var reference = project.GetProjectReference();
        var openMarkersResult = RevisionControl.Instance.MarkesrApi_OpenProject(reference, project, false);

        if (openMarkersResult.res != Result.OK)
        {
            Debug.LogWarning("Can't open markers for: " + reference + ", result: " + openMarkersResult);
            OperationResult = openMarkersResult;
        }
        else
        {
            bool breakIssuesExport = false;
            vim.MarkerAPI.ExportFile worker = null;
            bool workerEnded = false;
            // A cancel before the worker exists sets a flag, which the list-sync loop checks and
            // the progress callback returns. After that, a cancel goes to the worker directly.
            doBreakSynchronization = () => {
                if (worker != null)
                    worker.Cancel();
                else
                    breakIssuesExport = true;
            };

			Marker.api.SyncList(null, true);
			while (Marker.api.IsSyncingList()) {
				if (breakIssuesExport) {
					OperationResult = new ResultInfo (Result.CANCELED);
					yield break;
				}
				yield return progressOffset;
			}

			// Tells the worker false once a cancel has been requested.
			Func<float, bool> workerProgress = (float progress) => !breakIssuesExport;
			Action<ResultInfo> finishAction = (ResultInfo info) => {
				Debug.Log ("SyncMarkers. finish result: " + info);
				RevisionControl.MarkesrApi_FlushCache (null);
				Marker.api.CloseProject ();
				OperationResult = info;
				workerEnded = true;
			};

			worker = new vim.MarkerAPI.ExportFile (workerProgress, finishAction);
			// The loop ends only through the finish callback, which sets workerEnded.
			while (!workerEnded) {
				DetailInformation = Information (LoadingStepEnum.UpdateMarkers, 0, 0);

				yield return progressOffset + progressScale * worker.progress;
			}
            doBreakSynchronization = null;
        }
    }

    // same as sboScene.cs, version for projLoader, which cannot inherit MonoBehaviour
    public static IEnumerable<float> LoadScene(Project project, Func<bool> doCancel)
    {
        // A project without a viewer scene reports noSceneInProject2 and yields nothing more.
        if (project.Prj4_IsExistViewerScene() == false)
        {
            Trace.Error(UserText.noSceneInProject2);
            yield break;
        }

        // Unused assets are unloaded and the garbage collector runs twice, one frame apart, before
        // the new scene is built.
        var unloading = Resources.UnloadUnusedAssets();
        while (unloading.isDone == false)
        {
            yield return 0;
        }

        GC.Collect(); yield return 0; GC.Collect(); yield return 0;

        // new format projects
        if (ralveto.ProjectParams.CompareVersions(project.Params.version, "v2.02") >= 0)
        {
            // For a cloud project, the scene files are downloaded first and fill the first half of
            // the bar, and building fills the second half. A local project builds over the whole
            // bar. Download progress 0.6 yields 0.3, and a build step at 0.5 then yields 0.75.
            float percentAdd = 0.0f;
            float percentMul = 1.0f;
            {
                if (!project.IsLocal)
                {
                    ResultInfo err = ResultInfo.Ok;

                    percentAdd = 0.5f;
                    percentMul = 0.5f;

                    // The callback does nothing; progress is read by polling below.
                    ProgressAsync _progress_step = new ProgressAsync(progress =>
                    {
                    }, false);

                    amazon.lib.RevisionControl.Prj4_RequestViewerScene(project,
                        res =>
                        {
                            err = res;
                            _progress_step.TaskEnded = true;
                        }, _progress_step);
                    bool canceled = false;

                    while (!_progress_step.TaskEnded)
                    {
                        // doCancel is asked each frame until it first returns true. The request is
                        // then cancelled once, and the loop keeps waiting for TaskEnded.
                        if (canceled == false && doCancel != null && doCancel() == true)
                        {
                            canceled = true;
                            _progress_step.CancelRequest();
                        }

                        long transferred = 0;
                        long total = 0;

                        _progress_step.GetOperation(out transferred, out total);

                        // package progress to ScoreInfo
                        amazon.lib.ScoreCounter.SetScoreInfo(amazon.lib.SyncOperation.Update, transferred, total);
                        // The stored byte counts make UpdateProgress report them as the Update
                        // step.
                        aux.Singleton<ProjectOpener>.Instance.UpdateProgress();

                        var p = _progress_step.Get();
                        yield return p * percentMul;
                    }

                    // A failed download is shown through the opener and stops the load.
                    if (!err.IsOk)
                    {
                        aux.Singleton<ProjectOpener>.Instance.OperationResult = err;
                        aux.Singleton<ProjectOpener>.Instance.showOperationResult();
                        Debug.LogErrorFormat("Download scene files. Error: {0}", err.ToString());
                        yield break;
                    }
                }

                DebugConsole.Log("Try to load scene fmt2");
                SceneBuilder2 builder = new SceneBuilder2();
                try
                {
                    // Only when markers are open for a project do they receive its location from
                    // the scene description, or null when it has none.
                    if (Marker.api.CurrentProjectReference() != null)
                    {
                        var desc = project.Prj4_GetSceneDesc(false);
                        if (desc != null && desc.Data != null && desc.Data.project_location != null)
                        {
                            var loc = desc.Data.project_location;

                            Marker.api.SetProjectLocation(new MProjectLocation
                            {
                                EastWest = loc.EastWest,
                                NorthSouth = loc.NorthSouth,
                                Angle = loc.Angle,
                                Elevation = loc.Elevation
                            });
                            DebugConsole.Log("vim.Marker.api.SetProjectLocation {0}:{1}:{2}:{3}", loc.EastWest, loc.NorthSouth, loc.Angle, loc.Elevation);
                        }
                        else
                        {
                            Marker.api.SetProjectLocation(null);
                            DebugConsole.Log("vim.Marker.api.SetProjectLocation EMPTY");
                        }
                    }

                    // A failed Open closes the builder and shows the result.
                    ResultInfo res = builder.Open(project);

                    if (!res.IsOk)
                    {
                        builder.Close();

                        aux.Singleton<ProjectOpener>.Instance.OperationResult = res;
                        aux.Singleton<ProjectOpener>.Instance.showOperationResult();
                        yield break;
                    }
                }
                catch (Exception ex)
                {
                    builder.Close();

                    Debug.LogException(ex);
                    aux.Singleton<ProjectOpener>.Instance.OperationResult = new ResultInfo(Result.ERROR_GENERAL, ex.Message, ex);
                    aux.Singleton<ProjectOpener>.Instance.showOperationResult();
                    yield break;
                }

                // A scene that fails while it builds (a part of it that can't be read) is reported as Open's failure is.
                var steps = builder.PreLoadLocal(project).GetEnumerator();
                // The enumerator is advanced by hand so that only MoveNext sits inside the try,
                // since C# forbids yield return inside a try with a catch. Any exception closes
                // the builder and is shown as ERROR_GENERAL.
                while (true)
                {
                    try
                    {
                        if (!steps.MoveNext())
                            break;
                    }
                    catch (Exception ex)
                    {
                        builder.Close();

                        Debug.LogException(ex);
                        aux.Singleton<ProjectOpener>.Instance.OperationResult = new ResultInfo(Result.ERROR_GENERAL, ex.Message, ex);
                        aux.Singleton<ProjectOpener>.Instance.showOperationResult();
                        yield break;
                    }
                    yield return percentAdd + steps.Current * percentMul;
                }
            }
            // Tells SceneLoader the scene step is done; it is reached only after a complete build.
            SceneLoader.Instance.Processed("scene");
        }
        else
        {
            // Formats older than v2.02 load nothing here.
            yield break;
        }
    }

    /// <summary>
    /// Shows errors to the user. A bad storage path names the path of the loaded project, if any. OK,
    /// WARNING, generic ERROR and CANCELED are not shown.
    /// </summary>
    private void showOperationResult()
    {
        Debug.Log("ProjectOpener.OperationResult: " + OperationResult.ToString());

        if(OperationResult.res == Result.ERROR_GC_PATH)
        {
            // The storage path comes from the loaded project, and is empty when none is loaded.
            var info = OperationResult.info.Replace("{", "{{").Replace("}", "}}");
            var storagePath = LoadedProject.Instance != null ? LoadedProject.Instance.GetProjectReference().LocalStoragePath : string.Empty;
            var message = NetworkHelper.ToMessage(OperationResult.res, ProjectTitle, storagePath, info);
            Trace.Error(message);
        }
		else if (OperationResult.res != Result.OK && OperationResult.res != Result.WARNING && OperationResult.res != Result.ERROR && OperationResult.res != Result.CANCELED)
		{
			var info = OperationResult.info.Replace("{", "{{").Replace("}", "}}");
			var message = NetworkHelper.ToMessage(OperationResult.res, info);
			// RevisionControl's stack trace, when present, is logged together with the message.
			if (!String.IsNullOrEmpty(amazon.lib.RevisionControl.StackTrace)) {
				Debug.LogErrorFormat ("Error: {0}, stack trace:\n{1}", message, amazon.lib.RevisionControl.StackTrace);
			}
			Trace.Error (message);
		}
    }

    /// <summary>
    /// Runs onFinish after offering to sync the loaded cloud project's unsaved viewer-branch
    /// changes. The final wrapper clears Buzy, restores the titles saved on entry and then calls
    /// onFinish, so the next operation sets its own titles afterwards.
    /// </summary>
    private void SaveProjectChanges(Action onFinish)
    {
        DetailInformation = String.Empty;
        
        var savedOperation = OperationTitle;
        var savedProjectTitle = ProjectTitle;

        Debug.Log("ProjectOpener.save operation: " + ProjectTitle + " " + OperationTitle);
        Action final = () =>
        {
            Buzy = false;
            Debug.Log("ProjectOpener.restore operation: " + savedProjectTitle + " " + savedOperation);
            ProjectTitle = savedProjectTitle;
            OperationTitle = savedOperation;

            if (onFinish != null)
                onFinish();
        };

        if (LoadedProject.Instance == null)
        {
            final();
            return;
        }

        Debug.Log("ProjectOpener.SaveProjectChanges?");
        // Only cloud projects with viewer-branch changes are offered a sync, and none while the
        // host database is locked.
        bool wasSync = !LoadedProject.Instance.IsLocal && LoadedProject.Instance.Prj4_IsViewerBranchChanged();
        if (ViewerMaster.instance != null && ViewerMaster.instance.IsLockHostDB)
            wasSync = false;
        if (wasSync)
        {
            Func<bool, bool> handler = (bool saveChanges) =>
            {
                Debug.Log("ProjectOpener.saveChanges: " + saveChanges);

                // On yes, the document cache is prepared, SyncLoaded runs under the progress
                // screen, and final runs when it ends. The titles are set right after Run, so the
                // save shows its own title until final restores the saved ones.
                if (saveChanges)
                {
                    // Cancel stops the save only while no failure is recorded; the handler always
                    // returns false.
                    Func<MessageBoxWindow.UserDecisionEnum, bool> errorHandler = (result) =>
                    {
                        Debug.Log("SaveProjectChanges, OnErrorHandler result: " + result + " OperationResult: " + OperationResult);

                        if (OperationResult.IsOk)
                        {
                            RevisionControl.Instance.BreakSynchronization();
                            breakSynchronization();
                        }
                        return false;
                    };

                    Buzy = true;

                    LoadedProject.Instance.Prj4_DocumentCacheBeforeCloseProject();

                    ProgressScreen.Run(SyncLoaded(), errorHandler, final, true);

                    OperationTitle = UserText.OperationCloudSaveProjetChanges;
                    ProjectTitle = LoadedProject.Instance.Title;
                }
                else
                {
                    // On no, nothing is synced and the wrapped action runs at once.
                    final();
                }

                return false;
            };

            var message = String.Format(UserText.QuestionSaveProjetChanges, LoadedProject.Instance.Title);
            Trace.Confirmation(message, UserText.Sync, UserText.DontSync, handler);
        }
        else
        {
            Debug.Log("ProjectOpener.noChnages");
            final();
        }
    }

    /// <summary>
    /// Uploads the loaded project's changes. RightChangesCheck runs first; if it fails, the user is
    /// asked whether to roll back the changes they lack rights for and sync anyway. SyncV4 of the
    /// latest revision then runs, and its result is shown. Each step reports RevisionControl's own
    /// 0 to 1 progress, so the bar restarts for each one.
    /// </summary>
    private IEnumerable<float> SyncLoaded()
    {
        // Tmp fix: waiting while background update
        while (RevisionControl.Instance.Is_BackgroudUpdateProject())
        {
            yield return 0;
        }

        bool rollback = false;

        using (RevisionControl.Instance.RightChangesCheck(LoadedProject.Instance))
        {
            while (!RevisionControl.Instance.Done)
            {
                UpdateProgress();
                yield return RevisionControl.Instance.Progress;
            }
            rollback = !(RevisionControl.Instance.Result.IsOk);
        }

        // A failed rights check asks the user. des false or a progress-bar cancel sets CANCELED
        // and stops, and showOperationResult shows no message for CANCELED.
        if (rollback)
        {
            OperationResult = ResultInfo.Ok;

            // callback for "No" DLG button
            Func<bool, bool> handler = (bool des) =>
            {
                if (!des)
                    OperationResult = new ResultInfo(Result.CANCELED);
                return false;
            };

            // break synchronization for progress bar
            doBreakSynchronization = () => { OperationResult = new ResultInfo(Result.CANCELED); };

            Trace.Confirmation(UserText.SyncRightChanges, UserText.SyncAnyway, UserText.Cancel, handler);
            // As in AskAndConvertProject, one yield leaves the dialog up, and the answer is read
            // when enumeration resumes.
            yield return 0;

            doBreakSynchronization = null;
            if (OperationResult.res == Result.CANCELED)
            {
                showOperationResult();
                yield break;
            }

            using (RevisionControl.Instance.RightChangesRollback(LoadedProject.Instance))
            {
                while (!RevisionControl.Instance.Done)
                {
                    UpdateProgress();
                    yield return RevisionControl.Instance.Progress;
                }
                OperationResult = RevisionControl.Instance.Result;

                if (!OperationResult.IsOk)
                {
                    showOperationResult();
                    yield break;
                }
            }
        }

        using (RevisionControl.Instance.SyncV4(LoadedProject.Instance, LoadedProject.Instance.GetProjectReference(), -1, LoadedProject.Instance.Params.version, true))
        {
            while (!RevisionControl.Instance.Done)
            {
                UpdateProgress();
                yield return RevisionControl.Instance.Progress;
            }

            OperationResult = RevisionControl.Instance.Result;
            showOperationResult();
        }        

        // The synced project stays as LoadedProject.Instance. RevisionControl's reference to it is
        // cleared, and its branch changes are refreshed.
        RevisionControl.Instance.Project = null;
        LoadedProject.Instance.Prj4_UpdateViewerBranchChanges();
        yield return 1.0f;
    }

    /// <summary>
    /// User interface request.
    /// </summary>
    public void SyncLoadedProject()
    {
        // Checks run in order: change operations disabled, host database locked, no loaded
        // project. A local project is sent to the new project screen for upload; a cloud project
        // is synced in place.
        if (LoadedProject.AllChangeOperationsDisabled())
            return;

		if (ViewerMaster.instance.IsLockHostDB) {
            Trace.Warning(UserText.ErrorProjectIsLocked);
            return;
        }

        if (LoadedProject.Instance == null)
        {
            Trace.Error(UserText.OpenProjectFromCloudFirst);
            return;
        }

        if (LoadedProject.Instance.IsLocal)
        {
            UploadToTheCloud();
        }
        else
        {
            SyncOnTheCloud();
        }
    }

    void UploadToTheCloud()
    {
        aux.Singleton<NewProjectScreen>.Instance.ProjectToUpload = LoadedProject.Instance; // сохранить свой локальный проект в cloud
        FeaturesController.Instance.CurrentState = ScreensEnum.NEW_PROJECT_SCREEN;
    }

    /// <summary>
    /// Syncs the loaded cloud project under the progress screen, then returns to the previous
    /// screen state whatever the result.
    /// </summary>
    void SyncOnTheCloud()
    {
        Statistics.AddStat(StatActionType.ProjectSync);

        string title = LoadedProject.Instance.Title;
        ProjectReference reference = LoadedProject.Instance.GetProjectReference();
        Debug.Log("SyncLoadedProject, title: " + title + ", reference: " + reference);
        Buzy = true;

        Action final = () =>
        {
            Debug.Log("SyncLoadedProject, OnFinal");
            Buzy = false;
            FeaturesController.Instance.RevertState();
        };

        // Same cancel rule as ErrorHandler: the sync is stopped only while OperationResult is OK.
        // The handler always returns false.
        Func<MessageBoxWindow.UserDecisionEnum, bool> handler = (result) =>
        {
            Debug.Log("SyncLoadedProject, OnErrorHandler result: " + result + " OperationResult: " + OperationResult);
            if (OperationResult.IsOk)
            {
                RevisionControl.Instance.BreakSynchronization();
                breakSynchronization();
            }
            return false;
        };
        ProgressScreen.Run(SyncLoaded(), handler, final, true);

        OperationTitle = UserText.OperationCloudSaveProjetChanges;
        ProjectTitle = LoadedProject.Instance.Title;
    }

    /// <summary>
    /// Syncs the loaded project's changes and then calls quit; with no loaded project, quit runs at
    /// once.
    /// </summary>
    public void SyncProjectOnQuit(Action quit)
    {
        var callQuit = new Action(() =>
        {
            if (quit != null)
                quit();
        });

        if (LoadedProject.Instance == null)
        {
            callQuit();
            return;
        }

        string title = LoadedProject.Instance.Title;
        ProjectReference reference = LoadedProject.Instance.GetProjectReference();
        Debug.Log("SyncProjectOnQuit, title: " + title + ", reference: " + reference);
        Buzy = true;

        Action final = () =>
        {
            Debug.Log("SyncProjectOnQuit, OnFinal");
            Buzy = false;

            // quit runs after the sync whatever its result.
            callQuit();
        };

        Func<MessageBoxWindow.UserDecisionEnum, bool> handler = (result) =>
        {
            Debug.Log("SyncProjectOnQuit, OnErrorHandler result: " + result + " OperationResult: " + OperationResult);
            if (OperationResult.IsOk)
            {
                RevisionControl.Instance.BreakSynchronization();
                breakSynchronization();
            }
            return false;
        };
        ProgressScreen.Run(SyncLoaded(), handler, final, true);

        OperationTitle = UserText.OperationCloudSaveProjetChanges;
        ProjectTitle = LoadedProject.Instance.Title;
    }

    /// <summary>
    /// Makes an earlier revision the current one. For formats below v4.00, the revision is synced
    /// (0 to 0.25), detached into a local v3.9 file, opened and converted (0.25 to 0.5), and the
    /// file is deleted; the latest v4.00 is then synced (0.5 to 0.6). Newer formats sync the latest
    /// over 0 to 0.2. The old data is then copied in, or prj4_restore_revision runs. The result is
    /// synced back over the rest of the bar, and the project is locked and loaded.
    /// </summary>
    private IEnumerable<float> makeCurrent(ProjectReference reference, int revision, string version)
    {
        // Tmp fix: waiting while background update
        while (RevisionControl.Instance.Is_BackgroudUpdateProject())
        {
            yield return 0;
        }

        // The current project is unloaded before anything is fetched.
        LoadedProject.Instance = null;

        float progressOffset = 0.0f;
        float progressScale = 1.0f;

        Project project37 = null;
        if (ralveto.ProjectParams.CompareVersions(version, "v4.00") < 0)
        {
            progressOffset = 0f;
            progressScale = 0.25f;
            amazon.lib.RevisionControl.loadAllItems = true;
            using (RevisionControl.Instance.SyncV4(null, reference, revision, version, true))
            {
                while (!RevisionControl.Instance.Done)
                {
                    UpdateProgress();
                    yield return progressOffset + progressScale * RevisionControl.Instance.Progress;
                }
                OperationResult = RevisionControl.Instance.Result;
            }

            if (OperationResult.IsOk || OperationResult.res == Result.WARNING)
            {
                // A folder-storage project skips the local copy and conversion; the synced project
                // itself becomes the old project.
                if (!RevisionControl.Instance.Project.IsFolderStorage)
                {
                    ProjectReference reference37 = RevisionControl.Instance.Project.GetProjectReference();

                    // если нет ошибок - получили проект в локальной файловой системе, создаем копию в 3.9 формате
                    string title = String.Format(UserText.ProjectTitleAndRevision, RevisionControl.Instance.Project.Title, revision + 1);
                    bool doesChangeTitle = !String.IsNullOrEmpty(title);
                    RevisionControl.Instance.Project.Dispose();
                    RevisionControl.Instance.Project = null;

                    ResultInfo result = amazon.lib.RevisionControl.DetachFromCloud(reference37, doesChangeTitle, title, false);

                    // A detach result other than exactly OK, WARNING included, fails the restore.
                    if (result.res != Result.OK)
                    {
                        OperationResult = result;
                    }
                    else
                    {
                        project37 = RevisionControl.OpenProjectByPath(reference37.FilePath);

                        if (project37 == null)
                        {
                            Debug.Log("MakeCurrent. Result project37 == null");
                            OperationResult = new ResultInfo(Result.ERR_CV_AWS_NOT_FOUND);
                        }
                        else
                        {
                            progressOffset = 0.25f;
                            progressScale = 0.25f;
                            using (RevisionControl.Instance.Convert2to4(project37, true))
                            {
                                while (!RevisionControl.Instance.Done)
                                {
                                    UpdateProgress();
                                    yield return progressOffset + progressScale * RevisionControl.Instance.Progress;
                                }
                            }
                            OperationResult = RevisionControl.Instance.Result;

                            try
                            {
                                var path = reference37.FilePath;
                                File.Delete(path);
                            }
                            catch (Exception ex)
                            {
                                Debug.LogError(ex.ToString());
                            }
                        }
                    }
                }
                else
                {
                    project37 = RevisionControl.Instance.Project;
                }
            }

            // Any failure other than WARNING is shown and stops the restore.
            if (!OperationResult.IsOk && OperationResult.res != Result.WARNING)
            {
                showOperationResult();
                yield break;
            }

            progressOffset = 0.50f;
            progressScale = 0.10f;
        }
        else
        {
            progressOffset = 0f;
            progressScale = 0.20f;
        }

        // Disposes the old project and deletes its folder under the working folder, ignoring
        // deletion errors. It sets project37 to null, so a second call does nothing.
        Action dispose = () =>
        {
            if (project37 != null)
            {
                project37.Dispose();
                try
                {
                    var path = Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, project37.GetProjectReference().FolderName);
                    Directory.Delete(path, true);
                }
                catch
                {
                }
                project37 = null;
            }
        };

        // Syncs the latest v4.00 without a loaded project; the project it leaves in
        // RevisionControl.Instance.Project becomes the target.
        using (RevisionControl.Instance.SyncV4(null, reference, -1, "v4.00", true))
        {
            while (!RevisionControl.Instance.Done)
            {
                UpdateProgress();
                yield return progressOffset + progressScale * RevisionControl.Instance.Progress;
            }
            OperationResult = RevisionControl.Instance.Result;

            if (!OperationResult.IsOk && OperationResult.res != Result.WARNING)
            {
                dispose();
                showOperationResult();
                yield break;
            }
        }

        Project project = RevisionControl.Instance.Project;

        RevisionControl.Instance.Project = null;

        // выбираем последнюю ревизию
        project.Prj4_selectViewerRevision();

        // копируем старую 3.9 базу в новую 4.0, если получилась на предыдущем шаге
        if (project37 != null)
        {
            // If an old project exists, its v3.9 data is copied into the viewer revision and the
            // old project is discarded. Otherwise the chosen revision number is restored.
            OperationResult = project.prj4_37copy_to_viewer(project37);
            dispose();
        }
        else
        {
            OperationResult = project.prj4_restore_revision(revision);
        }

        if (!OperationResult.IsOk)
        {
            project.Dispose();
            showOperationResult();
            yield break;
        }

        using (RevisionControl.Instance.SyncV4(project, project.GetProjectReference(), -1, "v4.00", false))
        {
            // The last sync fills what is left of the bar: from 0.2 to 1 for newer formats, and
            // from 0.6 to 1 for old ones.
            progressOffset += progressScale;
            progressScale = 1.0f - progressOffset;
            while (!RevisionControl.Instance.Done)
            {
                UpdateProgress();
                yield return progressOffset + progressScale * RevisionControl.Instance.Progress;
            }
            OperationResult = RevisionControl.Instance.Result;

            if (!OperationResult.IsOk && OperationResult.res != Result.WARNING)
            {
                project.Dispose();
                showOperationResult();
                yield break;
            }
        }

		// Declared before it is assigned so the handler can unsubscribe itself. It fires once,
		// when the network room is ready, and if the room is this project's bucket it asks
		// everyone in it to refresh.
		Action onRoomReadyEstablished = null;
		onRoomReadyEstablished = () => {
			if(NetworkBaseClient.Instance != null) {
				NetworkBaseClient.Instance.OnRoomReadyEstablished -= onRoomReadyEstablished;
			}
			if(String.Equals(NetworkBaseClient.Instance.RoomName, project.GetProjectReference().BucketName)) {
				// Запрос на refresh всех в комнате без сохранения изменений.
				NetworkBaseClient.Instance.OpProject_Operation(new ProjectOperation { code = ProjectOperation.Code.PROJECT_REFRESH });
			}
		};
		if(NetworkBaseClient.Instance != null) {
			NetworkBaseClient.Instance.OnRoomReadyEstablished += onRoomReadyEstablished;
		}


        // после синхронизации выбираем последнюю сохраненную ревизию  (-->viewer)
        selectRevison(project, -1);

        // Locking comes after selectRevison, which resets the read-only flag; a refused lock makes
        // the project read-only.
        if (!LoadedProject.AllChangeOperationsDisabled())
        {
            bool lockRes = ViewerMaster.instance.LoadedProjectLock(project, false);
            if(!lockRes)
            {
                LoadedProject.LoadedProjectIsReadOnly = true;
            }
        }
        LoadedProject.Instance = project;
    }
    /// <summary>
    /// Restores a revision as current. It refuses a null reference or a busy opener; otherwise it
    /// queues makeCurrent behind SaveProjectChanges and returns true. The final step goes through
    /// LoadingHasFinished when a project was loaded, and otherwise clears Buzy and returns to the
    /// gallery.
    /// </summary>
    public bool MakeCurrent(ProjectReference reference, string title, int revision, string version)
    {
        if (reference == null || Buzy)
            return false;

        OperationTitle = UserText.MakeCurrent;
        OperationResult = ResultInfo.Ok;
        Buzy = true;
        var process = makeCurrent(reference, revision, version);

        Action final = () =>
        {
            Debug.Log("MakeCurrent, OnFinal: " + OperationResult);
            if (LoadedProject.Instance == null)
            {
                Buzy = false;
                FeaturesController.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
            }
            else
            {
                LoadingHasFinished(false);
            }
        };

        Func<MessageBoxWindow.UserDecisionEnum, bool> errorHandler = (result) =>
        {
            Debug.LogFormat("MakeCurrent, OnErrorHandler result: {0},  OperationResult: {1}", result, OperationResult);


            if (OperationResult.IsOk)
            {
                RevisionControl.Instance.BreakSynchronization();
                breakSynchronization();
            }
            return false;
        };

        // The titles are set inside the action because SaveProjectChanges restores the previous
        // titles just before it calls the action.
        Action action = () =>
        {
            Debug.LogFormat("MakeCurrent, start {0}/{1} {2} -> {3}",
                title, reference.BucketName, version, revision);

            ProjectTitle = title;
            OperationTitle = String.Format(UserText.GetLocalizedString("Make current revision #{0} for"), revision);
            ProgressScreen.Run(process, errorHandler, final, true);
        };

        SaveProjectChanges(action);

        return true;
    }

    /// <summary>
    /// Copies the loaded project at its current revision, then either opens the copy under newName
    /// or exports it as an executable to exePath. For a new-format cloud project the bar is split
    /// as content 0 to 0.4, markers 0.4 to 0.8 and copy 0.8 to 1. An old-format cloud project uses
    /// markers 0 to 0.8 and copy 0.8 to 1. A local project copies over the whole bar.
    /// </summary>
    private IEnumerable<float> dublicate(string newName, string exePath = null, bool forOSX = false)
    {
        yield return 0;

        float progressOffset = 0.0f;
        float progressScale = 1.0f;
        {
            var reference = LoadedProject.Instance.GetProjectReference();
            var revision = LoadedProject.Instance.currentProjectRev.number;  // current revision id

            if (!LoadedProject.Instance.IsLocal)
                {
                progressScale = 0.8f;

                if (ralveto.ProjectParams.CompareVersions(LoadedProject.Instance.Params.version, "v4.00") >= 0)  // не OLD формат
                {
                    // The background project update is cancelled before all content is requested.
                    RevisionControl.Instance.Cancel_BackgroudUpdateProject();
                    // новый формат, проверяем, что на сервере все файлы проекта/модели/сцены
                    progressScale  = progressScale / 2;
                    using (RevisionControl.Instance.RequestAllContent(LoadedProject.Instance))
                    {
                        while (!RevisionControl.Instance.Done)
                        {
                            UpdateProgress();
                            yield return progressScale * RevisionControl.Instance.Progress;
                        }
                        OperationResult = RevisionControl.Instance.Result;

                        if (!OperationResult.IsOk) 
                        {
                            // процесс синхронизации не смог завершиться....
                            Debug.Log(String.Format("Download project files. Error: {0}", OperationResult.ToString()));

                            // A user cancel ends without a message.
                            if (OperationResult.res != Result.CANCELED)
                            {
                                string msg = UserText.cantDownloadProjectContent;
                                Trace.Error(msg);
                            }
                            yield break;
                        }
                    }
                    progressOffset += progressScale;
                }

                // сначала синхронизируем маркеры
                var processDownloadMarkers = SyncAndCloseMarkers(LoadedProject.Instance, progressOffset, progressScale);
                foreach(var op in processDownloadMarkers)
                    yield return op;

                // A failed marker sync shows its result and unloads the project.
                if (!OperationResult.IsOk)
                {
                    Debug.Log(String.Format("SyncAndCloseMarkers Error: {0}", OperationResult.ToString()));
                    showOperationResult();
                    LoadedProject.Instance = null;
                    yield break;
                }

                progressOffset += progressScale;
                progressScale = 1.0f - progressOffset;
            }
            // а потом синхронизируем проект с текущей ревизией

            LoadedProject.disableGC = true;
            LoadedProject.Instance = null;  // close work files for copy
            // The third argument tells RequestDublicate whether the copy is meant for an export.
            using (RevisionControl.Instance.RequestDublicate(reference, revision, !string.IsNullOrEmpty(exePath)))
            {
                while (!RevisionControl.Instance.Done)
                {
                    UpdateProgress();
                    yield return progressOffset + progressScale * RevisionControl.Instance.Progress;
                }
            }

            
        }

        OperationResult = RevisionControl.Instance.Result;
        if (!OperationResult.IsOk)
        {
            Debug.Log(String.Format("Dublicate DB. Error: {0}", OperationResult.ToString()));
            showOperationResult();

            yield break;
        }

        if (string.IsNullOrEmpty(exePath))
        {
            // пытаемся открыть новый проект
            Project project = RevisionControl.OpenProjectByPath(RevisionControl.Instance.ProjectReference.FilePath);

            // If the copy can't be opened, ERR_CV_AWS_NOT_FOUND is shown.
            if (project == null)
            {
                Debug.Log(String.Format("Dublicate. Result project == null"));
                OperationResult = new ResultInfo(Result.ERR_CV_AWS_NOT_FOUND);
                showOperationResult();
                yield break;
            }

            // The copy opens at its latest revision, takes the new title, is locked when changes
            // are allowed, and becomes both the loaded and the last-opened project.
            selectRevison(project, -1);

            project.Prj4_UpdateTitle(newName, true);

            if (!LoadedProject.AllChangeOperationsDisabled())
            {
                bool lockRes = ViewerMaster.instance.LoadedProjectLock(project, false);
                if(!lockRes)
                {
                    LoadedProject.LoadedProjectIsReadOnly = true;
                }
            }
            LoadedProject.Instance = project;
            updateLastReference(LoadedProject.Instance.GetProjectReference(), -1, null, false);
        }
        else
        {
            // Export path: the copy is exported, its caches are cleared whether or not the export
            // worked, and a failure is shown. The loop yields 1 throughout.
            using (RevisionControl.Instance.RequestExportToEXE(RevisionControl.Instance.ProjectReference, exePath, forOSX))
            {
                while (!RevisionControl.Instance.Done)
                {
                    UpdateProgress();
                    yield return 1f;
                }
            }
            OperationResult = RevisionControl.Instance.Result;
            amazon.lib.RevisionControl.ClearCaches(RevisionControl.Instance.ProjectReference);

            if (!OperationResult.IsOk)
            {
                Debug.Log(String.Format("ExportToEXE. Error: {0}", OperationResult.ToString()));
                showOperationResult();
                yield break;
            }
        }
        yield return 1.0f;
    }

    /// <summary>
    /// Refuses while nothing is loaded or Buzy is set. An export gets the ProjectExportToEXE title,
    /// otherwise ProjectSaveAs; a given newName becomes the project title. The copy runs under the
    /// progress screen without the save prompt.
    /// </summary>
    public bool Dublicate(string newName, string exePath = null, bool forOSX = false)
    {
        if (LoadedProject.Instance == null || Buzy)  // just for safety
            return false;

        OperationTitle = !string.IsNullOrEmpty(exePath) ?
            UserText.ProjectExportToEXE :
            UserText.ProjectSaveAs;
        if (!string.IsNullOrEmpty(newName))
            ProjectTitle = newName;
        OperationResult = ResultInfo.Ok;
        Buzy = true;

        var process = dublicate(newName, exePath, forOSX);
        {
            Action final = () =>
            {
                Debug.Log("Dublicate, OnFinal: " + OperationResult);

                // After a successful export, the file is shown selected in Windows Explorer. The
                // original project, unloaded for the copy, is reopened one frame later from the
                // last request.
                if (!string.IsNullOrEmpty(exePath) && OperationResult.IsOk == true)
                {
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + exePath + "\"");
                    Buzy = false;
                    StartCoroutine(runProcessWithDelay(new Action(() =>
                    {
                        TryOpenAgain(false);
                    })));
                }
                else
                {
                    // Otherwise a loaded copy goes through LoadingHasFinished and is announced as
                    // a created project; with nothing loaded, the gallery is shown.
                    if (LoadedProject.Instance == null)
                    {
                        Buzy = false;
                        FeaturesController.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
                    }
                    else
                    {
                        LoadingHasFinished(false);  // установить маркер и сделать переход

                        amazon.lib.RevisionControl.OpProjectListProjectCreated(LoadedProject.Instance);
                    }
                }
            };

            Func<MessageBoxWindow.UserDecisionEnum, bool> errorHandler = (result) =>
            {
                Debug.Log("Dublicate, OnErrorHandler result: " + result + " OperationResult: " + OperationResult);
                if (OperationResult.IsOk)
                {
                    RevisionControl.Instance.BreakSynchronization();
                    breakSynchronization();
                }
                return false;
            };

            Debug.Log(String.Format("Dublicate, start {0}/{1}", LoadedProject.Instance.Title, LoadedProject.Instance.Params.bucketName));

            ProgressScreen.Information = String.Empty;
            ProgressScreen.Run(process, errorHandler, final, true);

            return true;
        }
    }

    /// <summary>
    /// Detaches the cloud project into a local file and opens that file; a failed detach returns to
    /// the gallery and false. The missing-on-storage confirmation in SyncAndOpen calls it.
    /// </summary>
    private bool MakeLocalCopyAndOpen(ProjectReference reference)
    {
        ResultInfo res = amazon.lib.RevisionControl.DetachFromCloud(reference);

        if (res.res != Result.OK)
        {
            Debug.LogWarning("Can't detach project from cloud: " + reference + ", result: " + res);
            FeaturesController.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
            return false;
        }

        var url = reference.FilePath;
        ProjectReference local_reference = new ProjectReference(url);

        return Open(local_reference);
    }

    /// <summary>
    /// Takes over a newly created project. An uploaded project replaces the loaded one: markers are
    /// closed and converted to the new reference, and the latest revision is selected. A project
    /// that was not uploaded is locked and loaded after the previous one is unlocked. Local
    /// projects then go through LoadingHasFinished; cloud ones go to the share settings screen and
    /// AfterLoad.
    /// </summary>
    public void OnCreatedProject(Project project, bool uploaded)
    {
        if (uploaded)
        {
            // отключаем автоматическое обновление маркеров
            Marker.api.CloseProject();
            
            // Отключаем время жизни папки проекта в кеше.
            LoadedProject.Instance.Prj4_DocumentCacheBeforeCloseProject();

            // пытаемся конвертировать маркеры этого проекта в cloud?
            ralveto.ProjectReference newReference = project.GetProjectReference();
            Marker.api.ConvertLocalToCloud(newReference);

            // после синхронизации выбираем последнюю ревизию  (viewer)
            selectRevison(project, -1);

            // перемещаем проекты
            LoadedProject.SetLoadedProject(project);

            if (SceneBuilder2.Instance != null)
            {
                SceneBuilder2.Instance.OnProjectUploadToCloud(LoadedProject.Instance);
            }
            project.Prj4_UpdateViewerBranchChanges();
            amazon.lib.RevisionControl.OpProjectListProjectUploaded(project);
        }
        else
        {
            if (LoadedProject.Instance != null)
            {
                ViewerMaster.instance.LoadedProjectUnLock();
            }
            LoadedProject.Instance = null;

            // после синхронизации выбираем последнюю ревизию  (viewer)
            selectRevison(project, -1);

            // устанавливаем в качестве текущего - созданный проект
            LoadedProject.Instance = project;
            ViewerMaster.instance.LoadedProjectLock(project,false);

            amazon.lib.RevisionControl.OpProjectListProjectCreated(project);
        }

        // Recording the new project means a later TryOpenAgain reopens it.
        updateLastReference(LoadedProject.Instance.GetProjectReference(), -1, null, false);

        StartCoroutine(LoadedProject.OnProjectPropertiesWereChangedRequest());

        if (project.IsLocal)
        {
            LoadingHasFinished(false);
        }
        else
        {
            FeaturesController.Instance.CurrentState = ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN;

            if (AfterLoad != null)
            {
                AfterLoad(project);
            }
        }
    }

    /// <summary>
    /// Closes the loaded project only when the GameObject itself is inactive; disabling just this
    /// component while the object stays active keeps it open.
    /// </summary>
    private void OnDisable()
    {
        if (gameObject.activeSelf == true)
            return;

        LoadedProject.Close(true);
    }

    string _projectTitle;
    /// <summary>
    /// Setting either title rewrites the progress screen's operation name as the operation followed
    /// by the project title.
    /// </summary>
    public string ProjectTitle
    {
        set
        {
            _projectTitle = value;
            UpdateProcessTitle();
        }
        get { return _projectTitle; }
    }

    string _operationTitle;
    string OperationTitle
    {
        set
        {
            _operationTitle = value;
            UpdateProcessTitle();
        }
        get { return _operationTitle; }
    }

    void UpdateProcessTitle()
    {
		ProgressScreen.OperationName = String.Format("{0} {1}", OperationTitle, ProjectTitle);
    }

    /// <summary>
    /// Write-only; it sets the detail line under the progress bar.
    /// </summary>
    string DetailInformation
    {
        set { ProgressScreen.Information = value; }
    }

    /// <summary>
    /// Builds the detail text for a step. PrepareCommit, PrepareUpdate, Loading and UpdateMarkers
    /// show only animated dots. The other steps put the transferred and total byte counts, as size
    /// strings, into their message.
    /// </summary>
    string Information(LoadingStepEnum step, long transfered, long total)
    {
        string msg = UserText.progressBarProjectLoading;
        switch (step)
        {
            case LoadingStepEnum.Checkout:
                msg = UserText.progressBarProjectDownloading;
                break;
            case LoadingStepEnum.PrepareCommit:
                msg = UserText.progressBarProjectPrepareCommit;
                return String.Format(msg, Dots);
            case LoadingStepEnum.Commit:
                msg = UserText.progressBarProjectCommit;
                break;
            case LoadingStepEnum.PrepareUpdate:
                msg = UserText.progressBarPrepare;
                return String.Format(msg, Dots);
            case LoadingStepEnum.Update:
                msg = UserText.progressBarProjectUpdate;
                break;
            case LoadingStepEnum.UpdateItems:
                msg = UserText.progressBarProjectUpdateItems;
                break;
            case LoadingStepEnum.Loading:
                msg = UserText.progressBarProjectLoading;
                return String.Format(msg, Dots);
            case LoadingStepEnum.UpdateMarkers:
                msg = UserText.progressBarMarkersDownloading;
                return String.Format(msg, Dots);
        }



        // The shared buffer is emptied before each size string, so the second call doesn't append
        // to the first.
        tempStringBuffer.Length = 0;
        string transBytes = amazon.lib.Log.appendSizeString(tempStringBuffer, transfered);
        tempStringBuffer.Length = 0;
        string totalBytes = amazon.lib.Log.appendSizeString(tempStringBuffer, total);
        return String.Format(msg, transBytes, totalBytes);
    }

    /// <summary>
    /// From 1 to 3 dots; each read also advances the animation timer by the frame's delta time.
    /// </summary>
    string Dots
    {
        get
        {
            UpdateDots();
            return String.Empty.PadLeft(dotsCounter+1, '.');

        }
    }

    [NonSerialized] private int dotsCounter;
    private const int dotsTotal = 3;
    private const float animationInterval = 0.5f; //sec

    /// <summary>
    /// Starts at the full interval, so the first step comes after 0.5 s of reads.
    /// </summary>
    [NonSerialized] private float animationTime = animationInterval;

    /// <summary>
    /// Each time 0.5 s of frame time has been used up, the counter steps through 0, 1 and 2 and
    /// wraps to 0, so Dots cycles through ".", ".." and "...".
    /// </summary>
    private void UpdateDots()
    {
        animationTime -= Time.deltaTime;
        if(animationTime < 0f)
        {
            dotsCounter = (dotsCounter+1)%dotsTotal;
            animationTime = animationInterval; 
        }
    }
}
