/*
 * Part of the static RevisionControl class that handles cloud projects: it detaches projects from
 * the cloud, imports and exports viewpoints, turns exceptions into ResultInfo values, pulls scenes
 * and revision history from a remote revision, and syncs screenshots, tracks, sheets and
 * viewpoints. Most operations report errors through the shared static ErrorMessage and StackTrace.
 * Start clears ErrorMessage, and ProcessExceptionInfo later appends to it, so the message reflects
 * only the current operation. Viewpoint, sheet and tile notifications are queued on workersQueue
 * or MainThreadActions instead of being raised directly. The static projectsList is kept in step
 * with unsubscribe, archive, cache-clear, upload and thumbnail events, and each change is reported
 * through the OnProjectsList* handlers. Only one projects-list worker and one misc-files worker
 * per file type is kept; starting a new one cancels the old.
 */
namespace amazon.lib {
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Amazon.S3;
using Amazon.S3.Model;
using ralveto;
using ralveto.Extensions;
using ralveto.difference;
using vim;

using SpaceField = System.String;
using S3_Client = Amazon.S3.AmazonS3Client;

public static partial class RevisionControl {

    /// <summary>
    /// Uses the defaults of the full overload: the title is changed to an empty string, and the
    /// cloud cache flags are true and false.
    /// </summary>
    public static ResultInfo DetachFromCloud(ralveto.ProjectReference item) {
        return DetachFromCloud(item, true, string.Empty, true, false);
    }
    public static ResultInfo DetachFromCloud(ralveto.ProjectReference item, bool doesChangeTitle, string title = null, bool clear_cloud_cache = true, bool preserveItemsFromCache = false) {
        // Runs the unsubscribe request inside Try, so an exception becomes a ResultInfo under the
        // "DetachFromCloud" label instead of propagating.
        return Try(() => {
            ResultInfo res4;
            res4 = BelbevikProject.requestJsonResult<Web.RS_PR_Unsubscribe>(Web.Methods.projectUnsubscribe, item, true);
            // Any non-negative result counts as success. Only then is the project removed from
            // projectsList and optionally retitled.
            if ((int)res4.res >= 0) {
                projectsListDoUnsubscribeProject(item.BucketName);
                if (item.IsCloudProject() && doesChangeTitle) {
                    // For cloud projects, the retitle result replaces the unsubscribe result. A
                    // failed title change is therefore reported even though the unsubscribe itself
                    // went through.
                    res4 = changeTitle(item, title, false);
                }
            }
            return res4;
        }, "DetachFromCloud", -1);
    }

    public static ResultInfo ViewpointsExport(string file_name) {
        return Try(() => { return vim.MiscFilesAPI.Instance.Export(file_name); }, "Export viewpoints", -1);
    }
    public static ResultInfo ViewpointsImport(string file_name) {
        // Import returns nothing, so success is reported as Ok with null info whenever it returns
        // without throwing. Try turns a thrown exception into the error result.
        return Try(() => {
                vim.MiscFilesAPI.Instance.Import(file_name);
                return new ResultInfo(Result.Ok, null);
            }, "Import viewpoints", -1);
    }

    //--------------------------------------------------------------------------------

    private static Result ProcessException(Exception e, BelbevikProject project, bool disposeEnabled, Result res, string format = null, params object[] prms) {
        // Shorthand for callers that need only the Result code; the info text and the side effects
        // are the same as in ProcessExceptionInfo.
        return ProcessExceptionInfo(e, project, disposeEnabled, res, format, prms).res;
    }
    private static ResultInfo ProcessExceptionInfo(Exception e, BelbevikProject project, bool disposeEnabled, Result res, string format = null, params object[] prms) {
        // Starts from the caller's result code and keeps the exception on the ResultInfo. The code
        // may be refined below, and the message text is built up afterwards.
        ResultInfo resultInfo = new ResultInfo(res, null, e);
        // A local storage error is reclassified as a folder creation error when the project's
        // folder (storage path combined with bucket name) does not exist. The reclassification
        // only happens when a project with a storage path is given.
        if (resultInfo.res == Result.SDK_LocalStorageException) {
            if (project != null && !String.IsNullOrEmpty(project.Params.GetLocalStoragePath())) {
                string projectPath = Path.Combine(project.Params.GetLocalStoragePath(), project.Params.bucketName);
                if (!Directory.Exists(projectPath)) {
                    resultInfo.res = Result.SDK_LocalCreateFolderException;
                }
            }
        }
        // A missing-project error leaves the exception message out of both the result info and
        // ErrorMessage; the optional formatted suffix is still added.
        if (resultInfo.res != Result.SDK_ProjectIsMissingException) {
            resultInfo.info += e.Message;
            // ErrorMessage is appended to rather than replaced, so it collects every message since
            // the last Start reset it.
            ErrorMessage += e.Message;
        }
        if (!String.IsNullOrEmpty(format)) {
            // The formatted detail is joined with ". ", e.g. "Access denied" plus format "bucket
            // {0}" with "b1" gives "Access denied. bucket b1".
            resultInfo.info += ". ";
            resultInfo.info += String.Format(format, prms);

            ErrorMessage += ". ";
            ErrorMessage += String.Format(format, prms);
        }
        StackTrace = e.StackTrace;

        // The project is reverted or disposed here, per disposeEnabled, so callers must not keep
        // using it when disposal was allowed.
        if (project != null) {
            project.RevertOrDispose(disposeEnabled, false);
        }

        processUnknownExceptionInfo(e);
        return resultInfo;
    }

    

    private static Result CheckProjectVersion(string version) {
        // Both versions are split on dots, but only index 0 of each is compared in the return
        // statement below.
        string[] ver_cur = ralveto.ProjectParams.ClassVersion.Split('.');
        string[] ver_rem = version.Split('.');

        // Compares only the major component, by number, so a project whose major part is above
        // ours is refused while minor differences pass; a version with no dot has its whole text
        // taken as the major part.
        return (ralveto.ProjectParams.CompareVersions(ver_cur[0], ver_rem[0]) < 0) ? Result.ProjectVersionIncompatible : Result.Ok;
    }

    private static Result UpdateScenes(amazon.lib.UpdateMode updateMode, BelbevikProject project, int revision, int localRevision, ref string author, ref DateTime date, BelbevikProgressArgs progress) {
        // Starts at Exception, so the method reports failure if no scene step overwrites it.
        Result result = Result.Exception;
        string scene = null;
        DateTime timeModified = new DateTime();
        string comments = null;
        string projectVersion = null;
        RevisionDesc desc;
        // Reads the remote file table, author, description, scene and modification time for the
        // requested revision. The description supplies the project version used in the check
        // below.
        List<ProjectFile> remoteFiles = readRemoteProjectTable(revision.ToString(CultureInfo.InvariantCulture), out author, out desc, out scene, ref timeModified, false);
        project.Params.version = desc.projectVersion;
        comments = desc.description;
        // Stops before touching any scene when the remote major version is newer than this library
        // supports.
        if ((result = CheckProjectVersion(project.Params.version)) != Result.Ok) {
            return result;
        }
        Log.Write("project version : {0}", project.Params.version);
        project.Params.SetLastScene(scene, timeModified.ToLocalTime());

        // The 1.5 format fetches all scenes in one GetScene_1_5 call on a 0.7 share of progress.
        // Progress ends at 0.8 on success or stays at 0.1 on failure, before the final
        // SetValue(1).
        if (project.IsFormat_1_5()) {
            float val = 0.1f;
            int iversion = 0;
            result = project.GetScene_1_5(desc, progress.Child(0.7f, "getscene", 1.0f), updateMode, iversion);
            if (result >= 0) {
                val += 0.7f;
            }
            progress.SetValue(val);
        } else {
            Log.Write("UpdateScenes for old ({0}) project", project.Params.version);
            List<ProjectFile> changedVimFilesOld, changedVimFiles;
            RevisionDesc localDesc = desc;
            // When the target revision differs from the local one, the local revision's table is
            // read as well. That second read also overwrites author, scene and timeModified
            // through its out and ref arguments.
            List<ProjectFile> localFiles = (revision == localRevision) ? remoteFiles : readRemoteProjectTable(project.Params.revision, out author, out localDesc, out scene, ref timeModified, false);
            // The null check comes after the local read, so a missing remote table returns NoScene
            // only after both reads have run.
            if (remoteFiles == null) {
                Log.Write("UpdateScenes : no remoted scene(s)");
                return Result.NoScene;
            }
            comments = localDesc.description;
            projectVersion = localDesc.projectVersion;
            // The count divides the per-scene progress shares. It starts at 1 so the divisions
            // below never divide by zero.
            int vimFilesCount = 1;
            progress.SetValue(0.1f);
            // These three modes treat every remote scene as changed and pair it with the local
            // table at the same index. In the Checkout and Replace modes, the per-scene loop then
            // uses local revision 0.
            if (updateMode == UpdateMode.Checkout || updateMode == UpdateMode.Replace ||
                        updateMode == UpdateMode.ReplaceLocalCopy) {
                changedVimFiles = remoteFiles;
                changedVimFilesOld = localFiles;
                vimFilesCount = changedVimFiles.Count;
            } else {
                //項目ファイル / project files
                List<ProjectFile> localProjectFiles = new List<ProjectFile>();
                // Builds the local scene list from project entries under ".vims/". Each entry
                // takes its revision from the local table, or "0" when the table has no file of
                // that name, so unknown scenes compare as never downloaded.
                foreach (ProjectEntry e in project) {
                    if (!e.IsFile || !e.Name.StartsWith(".vims/")) {
                        continue;
                    }
                    string name = Path.GetFileName(e.Name);
                    ProjectFile file = localFiles.Find(delegate(ProjectFile pf) { return pf.name == name; });
                    localProjectFiles.Add(new ProjectFile {
                        name = name,
                        revision = (file != null) ? file.revision : "0"
                    });
                }

                Changes changes = Belbevik.GetChanges(localProjectFiles, remoteFiles);
                List<string> deletedVimItems, clientVimItems, customerVimItems;
                List<string> conflictVimItems;
                // VimItemCompare decides how items match. If the lists cannot be produced, the
                // update stops with Exception before any file is changed.
                if (!changes.GetLists(out deletedVimItems, out clientVimItems, out customerVimItems, out conflictVimItems, new VimItemCompare())) {
                    return Result.Exception;
                }
                changedVimFiles = new List<ProjectFile>();
                changedVimFilesOld = new List<ProjectFile>();
                // GetLists gives the changed scenes' old and new entries in pairs, so the two
                // lists line up and the main loop indexes the old list with the new list's index.
                deletedVimItems.ForEach(delegate(string vimItem) {
                    changedVimFilesOld.Add(new ProjectFile(vimItem));
                });
                clientVimItems.ForEach(delegate(string vimItem) {
                    changedVimFiles.Add(new ProjectFile(vimItem));
                });
                // Scenes in the customer list are removed locally: their .vim and .jpg entries in
                // the ZIP, then the scene item and its preview.
                customerVimItems.ForEach(delegate(string vimItem) {
                    string guid = ProjectFile.ExtractName(vimItem);
                    project.DeleteFileFromZIP(guid + ".vim");
                    project.DeleteFileFromZIP(guid + ".jpg");
                    project.DeleteItemAndPreview(guid, ralveto.Project.FileType.SCENE);
                });
                // In incremental mode the count becomes 1 plus the number of conflicts, not the
                // number of changed scenes. It is used both for the conflict progress shares and
                // for the main loop below.
                vimFilesCount += conflictVimItems.Count;
                // Each conflicting scene is fetched fresh in Checkout mode into a new empty
                // Scene2, with local version 0. The local copy is not merged.
                foreach (string vimItem in conflictVimItems) {
                    Scene2 localProjectScene = new Scene2(project);
                    ProjectFile remoteSceneFile = new ProjectFile(vimItem);
                    int remoteVersion;
                    // An unparsable remote revision records a message in ErrorMessage and sets
                    // SDK_HierarchyLoadingException, but the loop continues with the remaining
                    // conflicts.
                    if (Int32.TryParse(remoteSceneFile.revision, out remoteVersion)) {
                        ralveto.HierStream.Init(vimFilesCount == 1);
                        result = project.GetScene(localProjectScene, remoteSceneFile.name, date,
                                progress.Child(0.9f / vimFilesCount, String.Format("getscene [{0}]", remoteSceneFile.name), 1.0f),
                                UpdateMode.Checkout, remoteVersion, 0);
                    } else {
                        ErrorMessage = "Error parsing 'projectFile.revision' = " + remoteSceneFile.revision;
                        result = Result.SDK_HierarchyLoadingException;
                    }
                }
            }

            float progressPosition = 0.1f;
            for (int i = 0; i < changedVimFiles.Count; i++) {
                ProjectFile remoteSceneFile = changedVimFiles[i];
                int remoteVersion;
                // Entries whose remote or old revision is not an integer are skipped without
                // changing result.
                if (!Int32.TryParse(changedVimFiles[i].revision, out remoteVersion)) {
                    continue;
                }
                int localVersion;
                if (updateMode == UpdateMode.Checkout || updateMode == UpdateMode.Replace ||
                        updateMode == UpdateMode.ReplaceLocalCopy) {
                    localVersion = 0;
                } else if(!Int32.TryParse(changedVimFilesOld[i].revision, out localVersion)) {
                    continue;
                }

                // ReplaceLocalCopy starts from an empty Scene2 instead of loading the cached
                // scene. The other modes load the local scene, which also updates date through ref
                // before GetScene uses it.
                var projectScene = (updateMode == UpdateMode.ReplaceLocalCopy) ?
                    new Scene2(project) :
                    project.LoadScene(remoteSceneFile.name, ref date,
                    progress.Child(0.2f / vimFilesCount, String.Format("loadscene [{0}]", remoteSceneFile.name), 1.0f));
                if (projectScene == null) {
                    return Result.SDK_HierarchyLoadingException;
                }

                // Each scene advances progress by 0.2/n for loading and 0.7/n for fetching. With n
                // = 3 the value goes 0.1, 0.167, 0.4, then 0.467, 0.7, and finally 1.0 after the
                // third scene.
                progressPosition += 0.2f / vimFilesCount;
                progress.SetValue(progressPosition);
                ralveto.HierStream.Init(vimFilesCount == 1);
                // Only the last GetScene result survives the loop, so an earlier scene's failure
                // is overwritten by a later success.
                result = project.GetScene(projectScene, remoteSceneFile.name, date,
                        progress.Child(0.7f / vimFilesCount, String.Format("getscene [{0}]", remoteSceneFile.name), 1.0f),
                        updateMode, remoteVersion, localVersion);

                progressPosition += 0.7f / vimFilesCount;
                progress.SetValue(progressPosition);
            }
        }

        progress.SetValue(1);
        // After the scenes, the remote chunk list and the project settings are reread whatever the
        // result.
        project.ReadRemoteChunksList();
        project.ReadSettings();

        return result;
    }

    private static ProjectRevision ParseProjectRevision(amazon.lib.db.ProjectRevJson revData) {
        ProjectRevision revision = new ProjectRevision();

        string description = revData.description;
        // The description text is parsed into revision.desc and also kept as the raw string
        // further down.
        BelbevikProject.readParamsFromDesc(description, out revision.desc);

        revision.number = revData.number;
        revision.size = revData.size;
        revision.author.fullName = revData.author.fullname;
        revision.author.id = revData.author.id;

        // If the creation date cannot be parsed, revision.date is left at the default value that
        // TryParse assigns on failure.
        DateTime.TryParse(revData.created, CultureInfo.InvariantCulture, DateTimeStyles.None, out revision.date);

        revision.description = description;

        return revision;
    }

    private static long computeRevisionsSize(string bucketName, int start, int end, long projectSize, List<ProjectRevision> log, BelbevikProjectInfo header) {
        List<amazon.lib.db.ProjectRevJson> projRevs;
        int projRevLastId = 0;
        // Requests the project's revision list in a single page covering positions 0 to 99999. On
        // failure or a null list, the whole project size is returned unchanged.
        ResultInfo result = BelbevikProject.updateV4_RequestPage<amazon.lib.db.ProjectRevJson>(bucketName, Web.Methods.projectGetRevisions, 0, 99999, 0, ref projRevLastId, out projRevs);
        if (!result.IsOk || projRevs == null) {
            return projectSize;
        }

        long computedSize = 0;
        // Every revision is appended to header.revisions, including those outside start..end. Only
        // in-range revisions count toward the size and the log.
        foreach (amazon.lib.db.ProjectRevJson revData in projRevs) {
            ProjectRevision revision = ParseProjectRevision(revData);
            if (header.revisions == null) {
                header.revisions = new List<ProjectRevision>();
            }
            header.revisions.Add(revision);

            int revNb = revData.number;
            if (revNb < start) continue;
            if (revNb > end) continue;

            // The log receives revisions strictly after start; revision start itself counts toward
            // the size but is not logged.
            if (log != null && revNb > start) {
                log.Add(revision);
            }
            // The sizes are summed but capped at projectSize. With projectSize 100 and sizes 40,
            // 50, 30 the sum goes 40, 90, then is capped at 100, and later revisions add nothing.
            if (computedSize < projectSize) {
                computedSize += revision.desc.size;
                if (computedSize > projectSize) {
                    computedSize = projectSize;
                }
            }
        }
        // A zero total, from no in-range revisions or zero sizes, falls back to the full project
        // size.
        if (computedSize == 0) {
            computedSize = projectSize;
        }
        return computedSize;
    }
    private static Result UpdateViewpoints(ralveto.Project project, bool allTypes, BelbevikProgressArgs progress) {
        // res stays Exception unless a list sync finishes with Ok or a home viewpoint is
        // recovered. The sync callback sets it from another call frame through the closure.
        Result res = Result.Exception;
        try {
            vim.MiscFilesAPI.Instance.OpenProject(project, true);

            // Screenshots are synced only when allTypes is true; tracks, sheets and viewpoints
            // always are.
            ralveto.Project.FileType[] fileTypes = allTypes ?
                       new ralveto.Project.FileType[] { ralveto.Project.FileType.SCREENSHOT, ralveto.Project.FileType.TRACK, ralveto.Project.FileType.SHEET, ralveto.Project.FileType.VIEWPOINT }
                    :  new ralveto.Project.FileType[] {                               ralveto.Project.FileType.TRACK, ralveto.Project.FileType.SHEET, ralveto.Project.FileType.VIEWPOINT };
            foreach (var type in fileTypes) {
                System.Threading.ManualResetEvent eventVP = new System.Threading.ManualResetEvent(false);
                BelbevikProgressArgs progArgs = (progress != null) ? progress.Child(1f / fileTypes.Length, type.ToString(), 1f) : null;
                // The callback signals eventVP only at progress 100, and only an Ok result at that
                // point turns res from Exception to Ok.
                vim.MiscFilesAPI.Instance.SyncList(type, 
                    delegate(Result vp_res, int p) {
                        if (p == 100) {
                            if (res == Result.Exception && vp_res == Result.Ok) {
                                res = Result.Ok;
                            }
                            var ev = eventVP; if (ev != null) { ev.Set(); }
                        }
                    }, true);
                if (eventVP != null) {
                    // Waits at most 20 seconds for each type's list sync, then moves on whether or
                    // not it finished.
                    eventVP.WaitOne( 20000);
                    eventVP = null;
                }
                // Viewpoints are only listed here; for other types each loaded item is fetched as
                // its preview and in its subtype form.
                if (type != ralveto.Project.FileType.VIEWPOINT) {
                    List<ralveto.Project.MiscFileItem> loaded_items = vim.MiscFilesAPI.Instance.GetAllLoaded(type);
                    vim.MiscFilesAPI.ItemSubtype subtype = vim.MiscFilesAPI.ItemSubtype.Preview;
                    // Maps each file type to the subtype fetched besides the preview. The
                    // VIEWPOINT case is never reached inside this branch, so viewpoints keep the
                    // Preview default, which is unused.
                    switch (type) {
                        case ralveto.Project.FileType.SCREENSHOT: subtype = vim.MiscFilesAPI.ItemSubtype.Image;            break;
                        case ralveto.Project.FileType.TRACK:      subtype = vim.MiscFilesAPI.ItemSubtype.Track;            break;
                        case ralveto.Project.FileType.SHEET:      subtype = vim.MiscFilesAPI.ItemSubtype.Sheet;            break;
                        case ralveto.Project.FileType.VIEWPOINT:  subtype = vim.MiscFilesAPI.ItemSubtype.View;             break;
                    }
                    foreach (ralveto.Project.MiscFileItem item in loaded_items) {
                        System.Threading.ManualResetEvent event0 = new System.Threading.ManualResetEvent(false);
                        System.Threading.ManualResetEvent event1 = new System.Threading.ManualResetEvent(false);
                        // Both requests are started before either wait, so preview and content are
                        // fetched concurrently. The loop continues only after both callbacks have
                        // fired.
                        RequestMiscFileItem(item, MiscFilesAPI.ItemSubtype.Preview, (res3, path) => { event0.Set(); });
                        RequestMiscFileItem(item, subtype, (res3, path) => { event1.Set(); });
                        if (event0 != null) { event0.WaitOne(); event0 = null; }
                        if (event1 != null) { event1.WaitOne(); event1 = null; }
                    }
                }
                //-----------------------------------------------------------------------------------
                if (progArgs != null) {
                    progArgs.SetValue(1);
                }
            }
            List<ralveto.Project.MiscFileItem> vil = vim.MiscFilesAPI.Instance.GetAllLoaded(ralveto.Project.FileType.VIEWPOINT);
            // The home viewpoint id comes from the remote header, while the comparison uses the
            // local project params. Only the first viewpoint with a matching id is considered.
            BelbevikProjectInfo headerInfo = S3Sample.RemoteHeader;
            foreach (var v in vil) {
                if (v.id == headerInfo.viewpoint) {
                    if (project.Params.homeViewpointId != v.guid) {  // Recover the last viewpoint not synchronised: when closing w/o publishing,
                                                                     //   in cache there's the current viewpoint (not the last uploaded one).
                        vim.SViewPoint viewpoint = vim.MiscFilesAPI.Instance.GetView(v);
                        vim.MiscFilesAPI.Instance.SetHomeViewpoint(viewpoint, null, true);

                        project.refreshParamsCamposByViewpoint(viewpoint);

                        // Recovering the home viewpoint also counts as success when no list sync
                        // reported Ok.
                        if (res == Result.Exception) {
                            res = Result.Ok;
                        }
                    }
                    break;
                }
            }
            return res;
        } catch(Exception e) {
            Log.Write("UpdateProject : exc at viewpoints : {0}", e.ToString());
            // Any exception during the viewpoint sync is logged and reported as Ok, so viewpoint
            // problems never fail the caller's update.
            return Result.Ok;
        }
    }

    private static Result Update(string projectPath, ITicket ticket, amazon.lib.UpdateMode updateMode = UpdateMode.SyncTimestamp, int revision = -1) {
        ResultInfo resultInfo = ResultInfo.Ok;
        // The project opened by UpdateProject2 is disposed when the using block ends. Its date is
        // synced only if the update result is non-negative.
        using (BelbevikProject project = UpdateProject2(new ProjectReference(projectPath), out resultInfo, ticket, null, updateMode, revision)) {
            if (resultInfo.res >= 0) {
                project.SyncDate();
            }
        }
        return resultInfo.res;
    }

    private static void Start(string userName, string operation, string projectName = null) {
        // Clearing ErrorMessage here is what limits the text appended by ProcessExceptionInfo to
        // the current operation.
        ErrorMessage = String.Empty;
        if (!String.IsNullOrEmpty(projectName)) {
            // The project name is added in brackets, e.g. operation "Upload" with project "Site"
            // is logged as "Upload [Site]".
            operation += String.Format(" [{0}]", projectName);
        }
        Log.Write("RevisionControl.Start '{0}'", operation);
        S3Sample.AccountDB.AddLogEntry(userName, operation);
    }
    private static void Start(User user, string operation, string projectName = null) {
        // CurrentUser is set and ErrorMessage cleared for every user. The log entry is written
        // only for a null user or one whose IsWriteLog is set.
        CurrentUser = user;
        ErrorMessage = String.Empty;
        if (user == null || user.IsWriteLog) {
            Start(user != null ? user.Name : "anonimous", operation, projectName);
        }
    }
    private static void Stop() {
        // Writes out the entries collected by Start. Callers pair Start with Stop so the account
        // log is flushed per operation.
        S3Sample.AccountDB.WriteLog();
    }


    // saves the new home viewpoint id to the project on the cloud
    private static ResultInfo changeHomeViewpoint(ProjectReference projectReference, string viewpointId) {
        ResultInfo resultInfo;
        // The parameters pair the project id tag with the bucket name and "id" with the viewpoint
        // id.
        Web.RequestParams prms = new Web.RequestParams {
                new[] {Web.PROJECT_ID_TAG},
                new[] {projectReference.BucketName},
                new[] {"id"},
                new[] {viewpointId}
            };
        // The outcome comes back through the out argument of Web.Request, not through a return
        // value.
        Web.Request(Web.Methods.projectChangeHomeViewpoint, out resultInfo, prms.Get());
        return resultInfo;
    }

    //================================================================================================================================
    private static void AddVP(ralveto.Project.MiscFileItem item) {
        // Only viewpoint items are reported, and only while a handler is attached. The handler
        // runs later, from the workers queue answer, with a one-item list.
        if (OnMiscFilesListAdded != null  &&  item != null && item.type == ralveto.Project.FileType.VIEWPOINT) {
            workersQueue.AddAnswer(() => OnMiscFilesListAdded(ralveto.Project.FileType.VIEWPOINT, new List<ralveto.Project.MiscFileItem> { item }) );
        }
    }
    private static void ChangeVP(ralveto.Project.MiscFileItem item) {
        if (OnViewpointChanged != null  &&  item != null && item.type == ralveto.Project.FileType.VIEWPOINT) {
            // The view is resolved inside the queued action, so it reflects the item's state when
            // the answer runs, not when the change was queued.
            workersQueue.AddAnswer(() => { SViewPoint vp = MiscFilesAPI.Instance.GetView(item); OnViewpointChanged(vp); } );
        }
    }
    private static void DeleteVP(ralveto.Project.MiscFileItem item) {
        if (OnMiscFilesListDeleted != null && item != null  && item.type == ralveto.Project.FileType.VIEWPOINT) {
            workersQueue.AddAnswer(() => OnMiscFilesListDeleted(ralveto.Project.FileType.VIEWPOINT, new List<ralveto.Project.MiscFileItem> {item} ) );
        }
    }
    private static void ChangeHomeVP(string guid) {
        if (OnHomeViewpointIdChanged != null) {
            // The guid is looked up among loaded items when the action runs. If it is not loaded
            // by then, no event is raised.
            workersQueue.AddAnswer(() => {
                ralveto.Project.MiscFileItem item = MiscFilesAPI.Instance.GetLoaded(guid);
                if (item != null) {
                    SViewPoint vp = MiscFilesAPI.Instance.GetView(item);
                    OnHomeViewpointIdChanged(vp);
                }
            } );
        }
    }

    private static void SheetsUpdated() {
        if (OnSheetsUpdated != null) {
            workersQueue.AddAnswer(() => OnSheetsUpdated() );
        }
    }
    private static void MiscFileItemChanged(ralveto.Project.MiscFileItem item) {
        if (OnMiscFileItemChanged != null) {
            // Unlike the viewpoint events, this one is queued on MainThreadActions rather than on
            // the workers queue.
            vim.MainThreadActions.Add(() => OnMiscFileItemChanged(item) );
        }
    }

    /// <summary>
    /// Each supported file type has its own static list. Any other type throws, and so does
    /// MiscFilesListIndexOf, which relies on this method.
    /// </summary>
    private static List<ralveto.Project.MiscFileItem> GetList(ralveto.Project.FileType fileType) {
        if (fileType == ralveto.Project.FileType.SCREENSHOT)  { return screenshots;  }
        if (fileType == ralveto.Project.FileType.TRACK)      { return tracks;       }
        if (fileType == ralveto.Project.FileType.SHEET)       { return sheets;       }
        if (fileType == ralveto.Project.FileType.VIEWPOINT)   { return views;        }

        throw new ArgumentException("Unsupported fileType: " + fileType);
    }

    /// <summary>
    /// A linear search by Key that returns the first matching index, or -1 when no item has that
    /// guid.
    /// </summary>
    private static int MiscFilesListIndexOf(string guid, ralveto.Project.FileType type) {
        List<ralveto.Project.MiscFileItem> list = GetList(type);
        for (int index = 0; index < list.Count; index++)  {
            if (list[index].Key == guid) {
                return index;
            }
        }
        return -1;
    }


    public static Worker Request_GetMiscFilesList(ralveto.Project project, ralveto.Project.FileType fileType, object data = null) {
        // The worker array is indexed by the file type's integer value. A pending request for the
        // same type is cancelled, so only the newest request per type runs.
        if (MiscFilesList_workers[(int)fileType] != null) {
            MiscFilesList_workers[(int)fileType].cancel();
            MiscFilesList_workers[(int)fileType] = null;
        }

        Work_GetMiscFilesList work = new Work_GetMiscFilesList {
            project     = project,
            fileType    = fileType,
        };
        Log.Write("{0} :starting Request_GetMiscFilesList", fileType);
        MiscFilesList_workers[(int)fileType] = workersQueue.BeginWork(work, data);
        return MiscFilesList_workers[(int)fileType];
    }

    /// <summary>
    /// Forwards the item's callback to answer, leaving out the third callback argument.
    /// </summary>
    public static void RequestMiscFileItem(ralveto.Project.MiscFileItem item, vim.MiscFilesAPI.ItemSubtype small, Action<Result, string> answer) {
        bool sent = false;
        Try(() => {
            vim.MiscFilesAPI.Instance.RequestItem(item, small, (res3, path, item2) => { if (answer != null) { answer(res3, path); } });
            sent = true;
            return Result.Ok;
        }, "RequestMiscFileItem: " + small + ", " + ((item == null) ? "null" : item.title));
        // If RequestItem throws, Try absorbs the exception and sent stays false. answer is then
        // called with Exception and a null path, so waiters such as UpdateViewpoints still get a
        // callback.
        if (!sent && answer != null) {
            answer(Result.Exception, null);
        }
    }

    private static List<ralveto.Project.MiscFileItem> updateMiscFiles(ralveto.Project project, ralveto.Project.FileType type, out Result res) {
        // If the sync never calls back before returning, the result stays
        // SDK_HierarchyLoadingException.
        Result tmp_res = Result.SDK_HierarchyLoadingException;
        try {
            // Every callback overwrites tmp_res, but only progress 100 is logged. res therefore
            // holds whichever result arrived last before SyncList returned.
            MiscFilesAPI.Instance.SyncList(type, (res2, p) => { if (p == 100) { Log.Write("{1} : updateMiscFiles : res={0}", res2, type); } tmp_res = res2; }, false);
        } catch (Exception e) {
            Log.Write(e.ToString());
        }
        res = tmp_res;

        // Returns a new list holding the loaded items, even when the sync failed or threw.
        return new List<ralveto.Project.MiscFileItem>(vim.MiscFilesAPI.Instance.GetAllLoaded(type));
    }


    public static IAsyncResult RequestSheetTile(vim.TiledImage tileImage, string tileId, Action<Stream> answer) {
        // A null tile image is answered immediately with a null stream, and an exception thrown by
        // the answer is logged. No request object is returned.
        if (tileImage == null) {
            if (answer != null) {
                try {
                    Log.Write("RequestTile : tileImage is null (tileId='{0}')", tileId);
                    answer(null);
                } catch (Exception e) {
                    Log.Write("RequestTile : answer {0}", e.ToString());
                }
            }
            return null;
        }
        // Pending requests are keyed by a hash of image name plus tile id, so concurrent requests
        // for the same tile share one download.
        ulong hash = Hash.Long(tileImage.Name + tileId);
        // A repeat request only adds its answer to the waiting list and returns null; just the
        // first caller gets the IAsyncResult.
        if (requestsTile.ContainsKey(hash)) {
            List<Action<Stream>> actions = requestsTile[hash];
            actions.Add(answer);
            return null;
        }
            
        List <Action<Stream>> actions_2 = new List<Action<Stream>>();
        actions_2.Add(answer);
        requestsTile.Add(hash, actions_2);
        return tileImage.RequestTile(tileId, (Stream stream) => {
            workersQueue.AddAnswer( () => {
                // The entry is removed before the answers run, so a request for the same tile made
                // during a callback starts a new download. Every answer receives the same stream.
                List<Action<Stream>> actions = requestsTile[hash];
                requestsTile.Remove(hash);
                foreach (var action in actions) {
                    try {
                        action(stream);
                    } catch (Exception e) {
                        Log.Write("RequestTile : answer {0}", e.ToString());
                    }
                }
            });
        });
    }

    public static ProjectItem GetProjectsListItem(ralveto.ProjectReference item) {
        int index = projectsListIndexOf(item);
        if (index >= 0) {
            return projectsList[index];
        }
        return null;
    }
    public static void OpProjectListProjectCreated(ralveto.Project project) {
        // While the projects-list worker is queued or busy, the new project is not added here.
        if (projectsList_worker != null) {
            if (projectsList_worker.state == Worker.State.Queue || projectsList_worker.state == Worker.State.Busy) {
                return;
            }
        }
        if (OnProjectsListAdded == null) {
            return;
        }
        ralveto.ProjectReference item = project.GetProjectReference();
        // A project already in the list, or one without a file path, is skipped.
        if (projectsListIndexOf(item) >= 0) {
            return;
        }
        if (String.IsNullOrEmpty(item.FilePath)) {
            return;
        }
        try {
            string folderPath = Path.Combine(cloudProjectsPath, item.FolderName);
            DirectoryInfo folder;
            folder = new DirectoryInfo(folderPath);
            ProjectItem projectItem = new ProjectItem(folder, project);

            // A newly created cloud project copies its cache dates and revision into the cloud
            // fields, with size 0, and takes the preview link and access level from its header. It
            // is marked neither archived nor suspended.
            if (item.IsCloudProject()) {
                BelbevikProjectInfo header;
                BelbevikProject.GetHeader(item, out header);
                projectItem.CloudCreated = projectItem.CacheCreated;
                projectItem.CloudModified = projectItem.CacheModified;
                projectItem.CloudSize = 0;
                projectItem.CloudRevizion = projectItem.CacheRevizion;
                projectItem.SmallPreviewLink = header.SmallPreviewLink;
                projectItem.CloudAccess = header.accessLevel;
                projectItem.CloudArchived = false;
                projectItem.CloudSuspended = false;
            }

            // The list insert and the OnProjectsListAdded event both run on the main thread.
            MainThreadActions.Add(delegate {
                projectsList.Add(projectItem);
                List<ProjectItem> added = new List<ProjectItem>(1);
                added.Add(projectItem);
                if (OnProjectsListAdded != null) {
                    OnProjectsListAdded(added);
                }
            });

        } catch (Exception e) {
            Log.Write(e.ToString());
        }
    }
    public static void OpProjectListProjectUploaded(ralveto.Project project) {
        if (projectsList_worker != null) {
            if (projectsList_worker.state == Worker.State.Queue || projectsList_worker.state == Worker.State.Busy) {
                return;
            }
        }
        if (OnProjectsListChanged == null) {
            return;
        }
        ralveto.ProjectReference item = project.GetProjectReference();
        if (String.IsNullOrEmpty(item.FilePath)) {
            return;
        }
        // The list is searched with a reference rebuilt from the file path rather than with the
        // project's own reference.
        ProjectReference itemref = new ProjectReference(item.FilePath);
        int index = projectsListIndexOf(itemref);
        if (index < 0) {
            return;
        }
        try {
            // The item is updated in place on the calling thread; only the OnProjectsListChanged
            // event is queued for the main thread.
            ProjectItem projectItem = projectsList[index];
            BelbevikProjectInfo header;
            BelbevikProject.GetHeader(item, out header);
            projectItem.Reference = item;
            projectItem.Title = project.Title;
            projectItem.CloudCreated = projectItem.CacheCreated;
            projectItem.CloudModified = projectItem.CacheModified;
            projectItem.CloudSize = 0;
            // The cloud revision is taken from the project's current params, while dates are
            // copied from the item's cache fields.
            projectItem.CloudRevizion = project.Params.revision;
            projectItem.SmallPreviewLink = header.SmallPreviewLink;
            projectItem.CloudAccess = header.accessLevel;
            projectItem.CloudArchived = false;
            projectItem.CloudSuspended = false;
            MainThreadActions.Add(delegate {
                List<ProjectItem> changed = new List<ProjectItem>(1);
                changed.Add(projectItem);
                if (OnProjectsListChanged != null) {
                    OnProjectsListChanged(changed);
                }
            });
        } catch (Exception e) {
            Log.Write(e.ToString());
        }
    }

    private static int projectsListIndexOf(ralveto.ProjectReference item) {
        for (int index = 0; index < projectsList.Count; index++) {
            // Matching uses the reference's Equals, so the result depends on how ProjectReference
            // defines equality.
            if (projectsList[index].Reference.Equals(item)) {
                return index;
            }
        }
        return -1;
    }
    private static int projectsListIndexOf(string backedName) {
        for (int index = 0; index < projectsList.Count; index++) {
            // Matching compares bucket names with an ordinal, case-sensitive String.Equals.
            if (String.Equals(backedName, projectsList[index].Reference.BucketName)) {
                return index;
            }
        }
        return -1;
    }

    private static void projectsListDoUnsubscribeProject(string backedName) {
        int index = projectsListIndexOf(backedName);
        if (index >= 0) {
            ProjectItem item = projectsList[index];
            // Only items with a valid cloud side are removed. The deletion event fires before the
            // item is unsubscribed.
            if (item.IsValidCloud) {
                projectsList.Remove(item);
                if (OnProjectsListDeleted != null) {
                    List<ProjectItem> deleted = new List<ProjectItem>(1);
                    deleted.Add(item);
                    OnProjectsListDeleted(deleted);
                }
                item.unsubscribe();
            }
        }
    }
    private static void projectsListDoArchiveProject(string backedName) {
        int index = projectsListIndexOf(backedName);
        if (index >= 0) {
            ProjectItem item = projectsList[index];
            // Archiving keeps the item in the list; only its CloudArchived flag changes, and the
            // change is reported.
            if (item.IsValidCloud) {
                item.CloudArchived = true;
                if (OnProjectsListChanged != null) {
                    List<ProjectItem> changed = new List<ProjectItem>(1);
                    changed.Add(item);
                    OnProjectsListChanged(changed);
                }
            }
        }
    }

    private static void projectsListDoClearCache(ralveto.ProjectReference item) {
        int index = projectsListIndexOf(item);
        if (index >= 0) {
            ProjectItem projectItem = projectsList[index];
            // Cloud items stay in the list and only lose their cache, when they have a valid one.
            // Local-only items are removed from the list entirely.
            if (projectItem.IsCloud) {
                if (projectItem.IsValidCache) {
                    projectItem.clearCache();
                    if (OnProjectsListChanged != null) {
                        List<ProjectItem> changed = new List<ProjectItem>(1);
                        changed.Add(projectItem);
                        OnProjectsListChanged(changed);
                    }
                }
            } else {
                projectsList.Remove(projectItem);
                if (OnProjectsListDeleted != null) {
                    List<ProjectItem> deleted = new List<ProjectItem>(1);
                    deleted.Add(projectItem);
                    OnProjectsListDeleted(deleted);
                }
            }
        }
    }
    private static void projectsListDoDetachFromCloud(ralveto.ProjectReference item) {
        int index = projectsListIndexOf(item);
        if (index >= 0) {
            ProjectItem projectItem = projectsList[index];
            // The item stays in the list after unsubscribing and is reported as changed, unlike
            // projectsListDoUnsubscribeProject, which removes it.
            if (projectItem.IsValidCache) {
                projectItem.unsubscribe();
                if (OnProjectsListChanged != null) {
                    List<ProjectItem> changed = new List<ProjectItem>(1);
                    changed.Add(projectItem);
                    OnProjectsListChanged(changed);
                }
            }
        }
    }

    private static void projectsListDoClearProjects() {
        // The running list worker is cancelled before the list is emptied.
        if (projectsList_worker != null) {
            projectsList_worker.cancel();
            projectsList_worker = null;
        }
        if (projectsList.Count == 0) {
            return;
        }
        // The items are copied before Clear so the handler receives everything that was removed. A
        // handler exception is logged and not rethrown.
        List<ProjectItem> deleted = new List<ProjectItem>(projectsList);
        projectsList.Clear();
        if (OnProjectsListDeleted != null) {
            try {
                OnProjectsListDeleted(deleted);
            } catch (Exception e) {
                Log.Write(e.ToString());
            }
        }
    }
    /// <summary>
    /// Login and logout both empty the list, so a list filled for one user is never shown to
    /// another.
    /// </summary>
    private static void projectsListDoUserLogin() {
        projectsListDoClearProjects();
    }
    private static void projectsListDoUserLogout() {
        projectsListDoClearProjects();
    }
    private static void projectsListDoProjectTrumbChanged(ralveto.Project project) {
        // Only folder-storage projects are handled. The preview link points to the local thumbnail
        // file when it exists and is cleared otherwise.
        if (project.IsFolderStorage) {
            int index = projectsListIndexOf(project.GetProjectReference());
            if (index >= 0) {
                ProjectItem projectItem = projectsList[index];
                ralveto.Project.Trumb trumb = project.Prj4_GetTrumb();
                if (trumb != null && trumb.IsLocalExist(ralveto.Project.ContentSubtype.THUMBNAIL, null)) {
                    projectItem.SmallPreviewLink = trumb.FullLocalPath(ralveto.Project.ContentSubtype.THUMBNAIL, null);
                } else {
                    projectItem.SmallPreviewLink = null;
                }
                if (OnProjectsListChanged != null) {
                    List<ProjectItem> changed = new List<ProjectItem>(1);
                    changed.Add(projectItem);
                    OnProjectsListChanged(changed);
                }
            }
        }
    }
    public static Worker Request_GetProjectsList(ITicket ticket) {
        // Any running list request is cancelled, so only the newest request for the projects list
        // stays active.
        if (projectsList_worker != null) {
            projectsList_worker.cancel();
            projectsList_worker = null;
        }

        Work_GetProjectsList work = new Work_GetProjectsList {
            ticket      = ticket,
        };
        projectsList_worker = workersQueue.BeginWork(work, null);
        return projectsList_worker;
    }

}
}
