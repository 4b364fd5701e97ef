/*
 * Opens, syncs and converts a project before export, manages the IMPORTED revision branch and CAD
 * link records, collects clash data that arrives in several RPC replies, and picks or creates the
 * CAD scene an import goes into. tryConvert2to4AndSync locks the project, opens it from a local
 * file or syncs it from its bucket, and then either converts it or updates the viewer branch,
 * reporting every outcome through one answer callback. Clash replies share the answerClashesParts
 * field: OpClashesGet and OpClashesGetPreview clear it, rpcAnswerClashes appends each part that
 * arrives, and addClashesParts merges the final reply into it and clears it. requestSelectScene,
 * requestCheckExistScenes and checkExportCurrentView each report through a callback, often after a
 * dialog in markersWindow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using DorviLin;
using amazon.lib;


namespace BribeRo
{
    public partial class AppShareGUIMaster : DorviLin.AppMasterClient
    {
        public AppShareGUIMaster(DorviLin.AppConfig config) : base(config)
        {
        }

        public DorviLin.Usr usr = new Usr();
        public List<string> sessionLogFiles = new List<string>();


        // **********************************************************************************

        private void tryConvert2to4AndSync(ralveto.ProjectReference projectReference, bool convertViewer, ExportType exportType, Action<RPC.Result, ResultInfo, ralveto.ProgressAsyncInterface, ralveto.Project> answer)
        {
            // Runs after a bucket project at v4.00 or above is synced. If a viewer is found, the
            // viewer is asked over RPC to update its revision branch, and success answers with the
            // project. An RPC error or a non-OK result is only logged and falls through to the
            // local Prj4_updateViewerRevizionBranch(false) call. The first answer argument is OK
            // in every branch, so a failure shows only in the ResultInfo and the null project.
            Action< ralveto.ProgressAsyncInterface, ralveto.Project> viewerUpdate = (lockProgress,  project) =>
            {
                // Unlike the other waits, this one gets an empty action and no third argument, so
                // nothing is answered from this wait.
                if(App.THIS.markersWindow != null)
                    App.THIS.markersWindow.show_wait(() => { }, MarkersWindow.WaitMessageId.UpdateViewer);

                requestFindViewer(project, viewer =>
                {
                    if(viewer != null)
                    {
                        viewer.rpc.request("rpcRequestUpdateViewerRevizionBranch", null, (res, data) =>
                        {
                            // The RPC reply is handled through vim.MainThreadActions, so answer
                            // runs from the same queue as the other completions in this method.
                            vim.MainThreadActions.Add(() =>
                            {
                                if(res != RPC.Result.OK)
                                {
                                    SLog.Write("rpcRequestUpdateViewerRevizionBranch rpc.error {0} -  ignore", res.ToString());
                                }
                                else
                                {
                                    MsgArg o = MsgArg.Deserialize(data);
                                    // The reply carries an integer that is cast to Result and a
                                    // string message, and together they form the viewer's
                                    // ResultInfo.
                                    ResultInfo resInfoUpdateViewer = new ResultInfo((Result)o.asInt.val, o.asString);

                                    if(resInfoUpdateViewer.IsOk)
                                    {
                                        answer(RPC.Result.OK, ResultInfo.Ok, lockProgress, project);
                                        return;
                                    }

                                    SLog.Write("rpcRequestUpdateViewerRevizionBranch error {0} -  ignore", resInfoUpdateViewer.ToString());
                                }

                                // Reached after an RPC error or a non-OK viewer result, so the
                                // branch update is retried locally before giving up.
                                if(!project.Prj4_updateViewerRevizionBranch(false))
                                {
                                    ResultInfo resInfoUpdateViewer = new ResultInfo(Result.ERROR_SOFTWARE, "can't update viewer revision");
                                    SLog.Write("UpdateViewerRevizionBranch error {0}", resInfoUpdateViewer.ToString());
                                    answer(RPC.Result.OK, resInfoUpdateViewer, lockProgress, null);
                                    return;
                                }

                                answer(RPC.Result.OK, ResultInfo.Ok, lockProgress, project);
                            });
                        });
                    }
                    else
                    {
                        // With no viewer the local update runs straight away, inside the
                        // requestFindViewer callback, without going through the main-thread queue.
                        if(!project.Prj4_updateViewerRevizionBranch(false))
                        {
                            answer(RPC.Result.OK, new ResultInfo(Result.ERROR_SOFTWARE, "can't update viewer revision"), lockProgress, null);
                            return;
                        }

                        answer(RPC.Result.OK, ResultInfo.Ok, lockProgress, project);
                    }
                });



            };

            // Converts projects below v4.00. The ProgressAsync is shared between the conversion
            // and the wait's cancel action, which requests cancellation and answers OK with a null
            // project. On completion, an OK result answers with the same project object, and any
            // other result is logged and passed on with a null project.
            Action<ralveto.Project, ralveto.ProgressAsyncInterface> convert = (project, lockProgress) =>
            {
                RPC.ProgressAsync progress = new RPC.ProgressAsync();
                if(App.THIS.markersWindow != null)
                    App.THIS.markersWindow.show_wait(() => { progress.CancelRequest();  answer(RPC.Result.OK, ResultInfo.Ok, lockProgress, null);  }, MarkersWindow.WaitMessageId.ConvertProject, true);

                RevisionControl.RequestConvertProject2to4(project, true, convertViewer, resInfoConvert =>
                {
                    vim.MainThreadActions.Add(() =>
                    {
                        if(resInfoConvert.res == Result.OK)
                        {
                            answer(RPC.Result.OK, ResultInfo.Ok, lockProgress, project);
                        }
                        else
                        {
                            SLog.Write("BribeRo: Convert error {0}", resInfoConvert.ToString());
                            answer(RPC.Result.OK, resInfoConvert, lockProgress, null);
                        }
                    });
                }, progress);
            };




            // The lock wait can be cancelled, and cancelling answers OK with a null progress and a
            // null project. From here every outcome goes through answer: the first argument is the
            // RPC-level result, the second is the ResultInfo, and the project is non-null only on
            // success.
            if(App.THIS.markersWindow != null)
                App.THIS.markersWindow.show_wait(() => { answer(RPC.Result.OK, ResultInfo.Ok, null, null); }, MarkersWindow.WaitMessageId.LockProject, true);

            // lockDB is started on the thread pool, so this method returns before the lock is
            // taken, and its callback moves the rest of the work back to the main-thread queue.
            ThreadPool.QueueUserWorkItem(delegate (Object _state)
            {
                lockDB(projectReference, (rpcRes, lockProgress) =>
                {
                    vim.MainThreadActions.Add(() =>
                    {
                        // A failed lock passes its own RPC result through together with
                        // ResultInfo.Ok, so callers must check the first argument before the
                        // ResultInfo.
                        if(rpcRes != RPC.Result.OK)
                        {
                            answer(rpcRes, ResultInfo.Ok, lockProgress, null);
                            return;
                        }

                        ralveto.Project project = null;

                        try
                        {
                            // An empty BucketName means a project that lives only in a local file.
                            // That path answers a v4.00+ project directly and does not go through
                            // viewerUpdate, while the bucket path below does.
                            if(string.IsNullOrEmpty(projectReference.BucketName))
                            {
                                // If Open returns null, the caller gets ERROR_NOT_FOUND with the
                                // lock progress still passed on.
                                project = ralveto.Project.Open(projectReference.FilePath, null, false, false);
                                if(project == null)
                                {
                                    answer(RPC.Result.OK, new ResultInfo(Result.ERROR_NOT_FOUND, "Local evvirel project not found"), lockProgress, null);
                                    return;
                                }

                                // Versions "v4.00" and above count as already converted;
                                // older projects go through convert.
                                if(ralveto.ProjectParams.CompareVersions(project.Params.version, "v4.00") >= 0)
                                    answer(RPC.Result.OK, ResultInfo.Ok, lockProgress, project);
                                else
                                    convert(project, lockProgress);
                            }
                            else
                            {
                                // A second cancellable wait covers the sync. Cancelling it answers
                                // OK with the lock progress and a null project.
                                if(App.THIS.markersWindow != null)
                                    App.THIS.markersWindow.show_wait(() => { answer(RPC.Result.OK, ResultInfo.Ok, lockProgress, null); }, MarkersWindow.WaitMessageId.UpdateProject, true);

                                // The network checks and the sync block, so they run on another
                                // pool thread. Each exit point queues its answer back through
                                // vim.MainThreadActions.
                                ThreadPool.QueueUserWorkItem(delegate (Object _state2)
                                {
                                    try
                                    {
                                        // IsConnected is nullable, and GetValueOrDefault turns an
                                        // unknown state (null) into false, so an unknown state
                                        // fails with ERROR_NETWORK.
                                        if(!Web.IsConnected.GetValueOrDefault())
                                        {
                                            ResultInfo resInfoNetwork = new ResultInfo(Result.ERROR_NETWORK);
                                            SLog.Write("BribeRo: Sync error {0}", resInfoNetwork.ToString());
                                            vim.MainThreadActions.Add(() => answer(RPC.Result.OK, resInfoNetwork, lockProgress, null));
                                            return;
                                        }


                                        // The sync works on a copy of the reference. An empty
                                        // FilePath is filled from MakeFilePath(BucketName), and
                                        // the resolved LocalStoragePath is copied back to the
                                        // caller's reference later on the main thread.
                                        ralveto.ProjectReference prjRef = new ralveto.ProjectReference(projectReference.BucketName, projectReference.FilePath, projectReference.LocalStoragePath);
                                        if(string.IsNullOrEmpty(projectReference.FilePath))
                                            prjRef.FilePath = ralveto.ProjectReference.MakeFilePath(projectReference.BucketName);

                                        // The user capability info must be loaded before the
                                        // access check. Any non-OK result ends the flow with that
                                        // result.
                                        ResultInfo resInfoDownload = RevisionControl.WaitUpdateUserCapsInfo(null);
                                        if(!resInfoDownload.IsOk)
                                        {
                                            SLog.Write("BribeRo: WaitUpdateUserCapsInfo error {0}", resInfoDownload.ToString());
                                            vim.MainThreadActions.Add(() => answer(RPC.Result.OK, resInfoDownload, lockProgress, null));
                                            return;
                                        }

                                        bool suspended = false;
                                        bool archived = false;
                                        ProjectAccess access = ProjectAccess.NONE;
                                        // RevisionControl.Try wraps the access query, and its
                                        // ResultInfo replaces resInfoDownload. The suspended and
                                        // archived flags come out of the lambda through the
                                        // captured locals.
                                        resInfoDownload = RevisionControl.Try(() => { access = BelbevikProjectInfo.GetAccessLevel(prjRef, out suspended, out archived); return ResultInfo.Ok; }, "BribeRo:GetAccessLevel");
                                        if(!resInfoDownload.IsOk)
                                        {
                                            SLog.Write("BribeRo: GetAccessLevel error {0}", resInfoDownload.ToString());
                                            vim.MainThreadActions.Add(() => answer(RPC.Result.OK, resInfoDownload, lockProgress, null));
                                            return;
                                        }


                                        // Both states end with ERROR_SUSPENDED. When a project is
                                        // both suspended and archived, the message says suspended.
                                        if(suspended || archived)
                                        {
                                            string error_details = "Project is archived";
                                            if(suspended) error_details = "Project is suspended";

                                            resInfoDownload = new ResultInfo(Result.ERROR_SUSPENDED, error_details);
                                            SLog.Write("BribeRo: Sync error {0}", resInfoDownload.ToString());
                                            vim.MainThreadActions.Add(() => answer(RPC.Result.OK, resInfoDownload, lockProgress, null));
                                            return;
                                        }

                                        bool isDetached;
                                        // This call blocks the worker thread until the sync
                                        // finishes. The returned project is used only if the check
                                        // below passes.
                                        project = RevisionControl.Update(prjRef, out resInfoDownload, out isDetached, false, -1);
                                        vim.MainThreadActions.Add(() =>
                                        {
                                            // The local path is written back before the result is
                                            // checked, so the caller's reference gets it even when
                                            // the sync failed.
                                            projectReference.LocalStoragePath = prjRef.LocalStoragePath;

                                            // Negative codes always fail. Other codes fail unless
                                            // IsOk holds or the code is
                                            // WARNING_PROJECT_ALREADY_EXIST, so an existing local
                                            // copy goes on to the version check.
                                            if(resInfoDownload.res < 0 || (resInfoDownload.res != Result.WARNING_PROJECT_ALREADY_EXIST && !resInfoDownload.IsOk))
                                            {
                                                SLog.Write("BribeRo: Sync error {0}", resInfoDownload.ToString());
                                                answer(RPC.Result.OK, resInfoDownload, lockProgress, null);
                                                return;
                                            }

                                            // After a sync, a project at v4.00 or above only needs
                                            // its viewer branch updated. A project that compares
                                            // below, for example one reporting v3.50, is converted
                                            // instead.
                                            if(ralveto.ProjectParams.CompareVersions(project.Params.version, "v4.00") >= 0)
                                                viewerUpdate(lockProgress, project);
                                            else
                                                convert(project, lockProgress);
                                        });
                                    }
                                    catch(Exception ex3)
                                    {
                                        // An exception on the worker thread is logged and answered
                                        // as ERROR_INTERNAL with its message, through the
                                        // main-thread queue.
                                        SLog.Write(ex3.ToString());
                                        vim.MainThreadActions.Add(() => answer(RPC.Result.OK, new ResultInfo(Result.ERROR_INTERNAL, ex3.Message), lockProgress, null));
                                    }
                                });
                            }
                        }
                        catch(Exception ex1)
                        {
                            // Catches exceptions thrown in the main-thread part, such as Open or
                            // queueing the sync. Work on the inner thread has its own catch.
                            SLog.Write(ex1.ToString());
                            answer(RPC.Result.OK, new ResultInfo(Result.ERROR_INTERNAL, ex1.Message), lockProgress, null);
                        }
                    });
                });
            });
        }

        // **********************************************************************************



        public string projectFolder(ralveto.ProjectReference projectReference)
        {
            // A local project (no bucket) uses the folder of its FilePath. A bucket project
            // without a FilePath uses the bucket name itself. A bucket project with a FilePath
            // again uses the folder of that path.
            if(string.IsNullOrEmpty(projectReference.BucketName))
                return ralveto.ProjectReference.GetFolderName(projectReference.FilePath);

            if(string.IsNullOrEmpty(projectReference.FilePath))
                return projectReference.BucketName;

            return ralveto.ProjectReference.GetFolderName(projectReference.FilePath);
        }


        // **********************************************************************************
        // **********************************************************************************
        private static vim.MoveImportToViewerArgs doCreateBranch(ralveto.Project project)
        {
            // Every existing IMPORTED branch is deleted before a new one is created. If creation
            // fails, null is returned and no arguments are built.
            project.Prj4_deleteBranches(ralveto.db.ProjectBranchType.IMPORTED);

            if(!project.Prj4_createRevisionBranch(ralveto.db.ProjectBranchType.IMPORTED, true, true))
                return null;

            vim.MoveImportToViewerArgs moveImportToViewerArgs = new vim.MoveImportToViewerArgs();
            // The revision id is read from currentProjectRev after the create call, so it is
            // whatever revision the project holds once the branch exists.
            moveImportToViewerArgs.import_revision_id = project.currentProjectRev.id;
            return moveImportToViewerArgs;
        }

        private void doDeleteBranch(ralveto.Project project)
        {
            // Only a current revision on an IMPORTED branch is deleted. Any other current
            // revision, or none at all, leaves the project unchanged.
            ralveto.db.ProjectRev rev = project.currentProjectRev;
            if(rev != null && rev.branch_type == ralveto.db.ProjectBranchType.IMPORTED)
                project.Prj4_deleteBranch(rev, true);
        }
        // **********************************************************************************
        // **********************************************************************************

        private ralveto.db.ProjectLink findCadLink(string cad_id, string cad_file_path)
        {
            try
            {
                // A WorkingFolderDB is opened for each call and disposed by the using block.
                using(ralveto.WorkingFolderDB db = new ralveto.WorkingFolderDB())
                {
                    return db.FindCadLink(cad_id, cad_file_path);
                }
            }
            catch(Exception ex)
            {
                // A null return covers both "no link found" and a failed lookup, because
                // exceptions are logged and swallowed here.
                SLog.Write(ex.ToString());
                return null;
            }
        }

        private ralveto.db.ProjectLink updateCadLink(string bucketName, string folderName, string cad_id, string cad_file_path, out bool? relink)
        {
            // The link is normalised before it is stored, so the object returned to the caller is
            // the normalised form and not the raw arguments.
            ralveto.db.ProjectLink import = new ralveto.db.ProjectLink() { bucketName = bucketName, folderName = folderName, cad_id = cad_id, cad_file_path = cad_file_path };
            import.Normalise();
            updateCadLink(import, out relink);
            return import;
        }

        private void updateCadLink(ralveto.db.ProjectLink import, out bool? relink)
        {
            // relink is set before the try, so it stays null when the database throws and the out
            // parameter is still assigned.
            relink = null;
            try
            {
                using(ralveto.WorkingFolderDB db = new ralveto.WorkingFolderDB())
                {
                    db.UpdateCadLink(import, out relink);
                }
            }
            catch(Exception ex)
            {
                SLog.Write(ex.ToString());
                return;
            }
        }

        private void deleteCadLink(ralveto.db.ProjectLink import)
        {
            try
            {
                using(ralveto.WorkingFolderDB db = new ralveto.WorkingFolderDB())
                {
                    // Failures are only logged, so the caller cannot tell whether the link was
                    // removed.
                    db.DeleteCadLink(import);
                }
            }
            catch(Exception ex)
            {
                SLog.Write(ex.ToString());
                return;
            }
        }
        // **********************************************************************************
        // **********************************************************************************


        public void rpcAnswerClashes(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            // Each RPC call carries one part of a clash answer, and the parts are merged into
            // answerClashesParts on the main thread. The first part is kept as it is, later parts
            // append their clash_tests and markers, and null lists are skipped. For example, parts
            // with 3 and 2 markers leave 5. Each part is acknowledged with a null reply.
            vim.MainThreadActions.Add(() =>
            {
                vim.SMarkerApi smarkersPart = vim.SMarkerApi.Deserialize(data);
                if(answerClashesParts == null)
                    answerClashesParts = smarkersPart;
                else
                {
                    if(smarkersPart.clash_tests != null)
                    {
                        if(answerClashesParts.clash_tests == null)
                            answerClashesParts.clash_tests = smarkersPart.clash_tests;
                        else
                            answerClashesParts.clash_tests.AddRange(smarkersPart.clash_tests);
                    }

                    if(smarkersPart.markers != null)
                    {
                        if(answerClashesParts.markers == null)
                            answerClashesParts.markers = smarkersPart.markers;
                        else
                            answerClashesParts.markers.AddRange(smarkersPart.markers);
                    }
                }

                answer(null);
            });
        }

        private vim.SMarkerApi addClashesParts(vim.SMarkerApi smarkers)
        {
            // Takes the collected parts and clears the shared field, so the next request starts
            // empty. If no parts arrived, the final reply is returned unchanged. Otherwise the
            // reply's lists are appended after the earlier parts.
            vim.SMarkerApi result = answerClashesParts;
            answerClashesParts = null;

            if(result == null)
                result = smarkers;
            else
            {
                if(smarkers.clash_tests != null)
                {
                    if(result.clash_tests == null)
                        result.clash_tests = smarkers.clash_tests;
                    else
                        result.clash_tests.AddRange(smarkers.clash_tests);
                }

                if(smarkers.markers != null)
                {
                    if(result.markers == null)
                        result.markers = smarkers.markers;
                    else
                        result.markers.AddRange(smarkers.markers);
                }
            }

            return result;
        }

        public void OpClashesGetPreview(AppCadMirrorClient appCad, Action<bool, List<vim.ClashTest>, List<vim.SMarker>> opEnded)
        {
            // little bit protection
            answerClashesParts = null;

            // An RPC failure or a null reply closes the markers window and reports false with null
            // lists.
            appCad.rpc.request("rpcRequestClashes",
                               vim.SMarkerApi.SerializeToBytes(new vim.SMarkerApi() { code = vim.SMarkerApi.Code.ClashesGetPreview }),
                               (rpcRes, data) =>
            {
                vim.MainThreadActions.Add(() =>
                {
                    if(rpcRes != DorviLin.RPC.Result.OK)
                    {
                        SLog.Write("OpClashesGetPreview rpc error: " + rpcRes);
                        if(App.THIS.markersWindow != null)
                            App.THIS.markersWindow.close();

                        opEnded(false, null, null);
                        return;
                    }

                    if(data == null)
                    {
                        SLog.Write("OpClashesGetPreview return null");
                        if(App.THIS.markersWindow != null)
                            App.THIS.markersWindow.close();

                        opEnded(false, null, null);
                        return;
                    }



                    vim.SMarkerApi o = vim.SMarkerApi.Deserialize(data);

                    // little bit protection
                    o = addClashesParts(o);

                    // Success means result == 0. Either list can still be null if no part or reply
                    // carried it.
                    opEnded(o.result == 0, o.clash_tests, o.markers);
                });
            });
        }

        public void OpClashesGet(AppCadMirrorClient appCad, List<vim.SMarker> clashes, bool import_xml, Action<bool, List<vim.ClashTest>, List<vim.SMarker>> opEnded)
        {
            // little bit protection
            answerClashesParts = null;

            // Sends the given markers with import_xml in the small field. The reply is handled the
            // same way as in the preview.
            appCad.rpc.request("rpcRequestClashes",
                               vim.SMarkerApi.SerializeToBytes(new vim.SMarkerApi() { code = vim.SMarkerApi.Code.ClashesGet, markers = clashes, small = import_xml }),
                               (rpcRes, data) =>
            {
                vim.MainThreadActions.Add(() =>
                {
                    if(rpcRes != DorviLin.RPC.Result.OK)
                    {
                        SLog.Write("OpClashesGet rpc error: " + rpcRes);
                        if(App.THIS.markersWindow != null)
                            App.THIS.markersWindow.close();

                        opEnded(false, null, null);
                        return;
                    }

                    if(data == null)
                    {
                        SLog.Write("OpClashesGet return null");
                        if(App.THIS.markersWindow != null)
                            App.THIS.markersWindow.close();

                        opEnded(false, null, null);
                        return;
                    }



                    vim.SMarkerApi o = vim.SMarkerApi.Deserialize(data);

                    // little bit protection
                    o = addClashesParts(o);

                    opEnded(o.result == 0, o.clash_tests, o.markers);
                });
            });
        }

        // **********************************************************
        // **********************************************************

        public static vim.HostApp.Id HostAppId(AppType appType)
        {
            // Each AppType listed maps to its host id, and any other type gives Unknown. For
            // example, AppType.PlannerImport gives planner_import.
            switch(appType)
            {

                case AppType.AutodeskInventor: return vim.HostApp.Id.autodesk_inventor;
                case AppType.AutodeskRevit: return vim.HostApp.Id.Revit;

                case AppType.SketchUp: return vim.HostApp.Id.Sketchup;
                case AppType.Rhino: return vim.HostApp.Id.Rhino;
                case AppType.ArchiCAD: return vim.HostApp.Id.Archicad;
                case AppType.MicrostationBentley: return vim.HostApp.Id.microstation_bentley;
                case AppType.AutocadCivil3D: return vim.HostApp.Id.autocad_civil_3d;
                case AppType.Tekla: return vim.HostApp.Id.tekla;
                case AppType.Solidworks: return vim.HostApp.Id.solidworks;
                case AppType.AdvanceSteel: return vim.HostApp.Id.advance_steel;
                case AppType.Form_ITWO: return vim.HostApp.Id.form_itwo;
                case AppType.Archline_XP: return vim.HostApp.Id.archline_xp;
                case AppType.PlannerImport: return vim.HostApp.Id.planner_import;
            }

            return vim.HostApp.Id.Unknown;
        }



        public static bool IsNullOrEmptySheetArray(vim.ExportParams exportParams, AppCadMirrorClient appCad)
        {
            // Which list counts depends on the host type. One type checks int_sheets and three
            // others check string_sheets. Every other type returns false even when no sheets are
            // set.
            switch(appCad.config.type)
            {
                case AppType.ArchiCAD: return exportParams.int_sheets == null || exportParams.int_sheets.Count == 0;
                case AppType.AutocadCivil3D:
                case AppType.Tekla:
                case AppType.Solidworks: return exportParams.string_sheets == null || exportParams.string_sheets.Count == 0;
            }

            return false;
        }




        // **********************************************************
        // **********************************************************
        private ralveto.Project.Cad createCadScene(ralveto.Project project, AppType cad_app_type, string cad_id, string cad_file_path, vim.MoveImportToViewerArgs moveImportToViewerArgs)
        {
            // Only the file name part of the path is stored in the scene, so "dir/model.ext"
            // becomes "model.ext". The arguments are filled in only when Prj4_AddCad succeeds.
            string cad_file_path_itself = System.IO.Path.GetFileName(cad_file_path);
            ralveto.Project.Cad cadResult = project.Prj4_AddCad(new List<string>() { cad_file_path_itself });
            if(cadResult != null)
            {
                vim.ImportLocalLocation importLocalLocation = new vim.ImportLocalLocation() { cad_host_app_id = (int)HostAppId(cad_app_type), cad_id = cad_id, cad_file_path = cad_file_path };
                moveImportToViewerArgs.imported_cad_id = cadResult.id;
                moveImportToViewerArgs.import_local = importLocalLocation;
            }

            return cadResult;
        }


        // if cad_file_path == null - select empty
        private void requestSelectScene(ralveto.Project project, vim.MoveImportToViewerArgs moveImportToViewerArgs, AppType cad_app_type, string cad_id, string cad_file_path, Action<ResultInfo, ralveto.Project.Cad, bool> answer)
        {
            // step2 - create import/empty scene
            ralveto.Project.Cad cadResult = null;
            // step2 uses cadResult as chosen in step 1 or in the scene dialog, since the variable
            // is captured and shared.
            Action step2 = () =>
            {
                if(cadResult != null)
                {
                    // A chosen scene is replaced when it has no cloud copy or when its first path
                    // differs by name from cad_file_path. The name check ignores case, so
                    // "Model.EXT" matches "model.ext" and the scene is kept.
                    if(!cadResult.IsCloudExist() || !string.Equals(System.IO.Path.GetFileName(cad_file_path), cadResult.path[0], StringComparison.InvariantCultureIgnoreCase))
                    {
                        if(!cadResult.RemoveWithoutImport())
                        {
                            answer(new ResultInfo(Result.ERROR_SOFTWARE, "can't remove cad scene"), null, false);
                            return;
                        }

                        cadResult = null;
                    }
                }

                // A new scene is created when none was chosen or the chosen one was just removed.
                if(cadResult == null)
                    cadResult = createCadScene(project, cad_app_type, cad_id, cad_file_path, moveImportToViewerArgs);

                if(cadResult == null)
                {
                    answer(new ResultInfo(Result.ERROR_SOFTWARE, "can't create cad scene"), null, false);
                    return;
                }

                // import_local is filled in only when it is still null, so a location set when the
                // scene was created is kept.
                moveImportToViewerArgs.imported_cad_id = cadResult.id;
                if(moveImportToViewerArgs.import_local == null)
                    moveImportToViewerArgs.import_local = new vim.ImportLocalLocation() { cad_host_app_id = (int)HostAppId(cad_app_type), cad_id = cad_id, cad_file_path = cad_file_path };

                answer(ResultInfo.Ok, cadResult, false);
            };


            // step1 - select/choise replace
            List<ralveto.Project.Cad> cads = project.Prj4_GetCads();
            // The first scene the user may edit or draw 2D on that was already imported locally
            // from cad_file_path is used without a dialog. The third answer argument stays false.
            if(cads.Count > 0)
            {
                int count_editable_cads = 0;

                foreach(ralveto.Project.Cad cad in cads)
                {
                    if(project.IsEnableEdit(cad) || project.IsEnableCreate2d(cad))
                    {
                        count_editable_cads++;

                        if(cad.IsLocalImported(cad_file_path))
                        {
                            cadResult = cad;

                            moveImportToViewerArgs.imported_cad_id = cadResult.id;
                            moveImportToViewerArgs.import_local = cadResult.import_local;
                            if(moveImportToViewerArgs.import_local == null)
                                moveImportToViewerArgs.import_local = new vim.ImportLocalLocation() { cad_host_app_id = (int)HostAppId(cad_app_type), cad_id = cad_id, cad_file_path = cad_file_path };

                            answer(ResultInfo.Ok, cadResult, false);
                            return;
                        }
                    }
                }

                // The dialog is shown when some scene is editable or new scenes may be created. A
                // relink answers true, next_step goes on to step2 with the chosen scene (null
                // means create a new one), and any other choice answers OK with a null scene.
                if((count_editable_cads > 0 || project.IsEnableCreate3d() || project.IsEnableCreate2d(null)))
                {
                    App.THIS.markersWindow.show_scene(project, cads, cad_file_path,
                        (next_step, cad, relink) =>
                        {
                            if(relink)
                            { answer(ResultInfo.Ok, null, true); return; }
                            if(next_step)
                            {
                                cadResult = cad;
                                Statistic.Add(cad == null ? vim.StatActionType.CHANGE_CAD_CLICK : vim.StatActionType.CAD_SEL_CREATE, 0f);
                                step2();
                            }
                            else
                            { answer(ResultInfo.Ok, null, false); return; }
                        });

                    return;
                }
            }

            // Reached when there are no scenes, or none qualified for the dialog. Without create
            // rights, the renew dialog decides whether the third answer argument is true.
            if(!project.IsEnableCreate3d() && !project.IsEnableCreate2d(null))
            {
                string title_project = string.Format("You don't have enough rights to export anything to Evvirel project '{0}'.", project.Title);
                App.THIS.markersWindow.show_renew(title_project,
                    renew =>
                    {
                        if(renew)
                        { answer(ResultInfo.Ok, null, true); return; }
                        else
                        { answer(ResultInfo.Ok, null, false); return; }

                    });
                return;
            }

            // With no usable scene but with create rights, a new scene is created without asking
            // the user.
            Statistic.Add(vim.StatActionType.CHANGE_CAD_CLICK, 0f);
            step2();
        }

        private void requestCheckExistScenes(AppCommon appCad, ralveto.Project project, ralveto.Project.Cad selected_cad, Action<bool> answer)
        {
            // A project with a single scene passes straight away. Otherwise, each scene other than
            // the selected one that has no cloud copy clears all_scenes_found. If any of those is
            // not editable, permission_edit is cleared too.
            List<ralveto.Project.Cad> cads = project.Prj4_GetCads();
            if(cads.Count == 1)
            {
                answer(true);
                return;
            }

            bool all_scenes_found = true;
            bool permission_edit = true;
            foreach(ralveto.Project.Cad cad in cads)
                if(cad.UUID != selected_cad.UUID && !cad.IsCloudExist())
                {
                    all_scenes_found = false;
                    if(!project.IsEnableEdit(cad))
                        permission_edit = false;
                }

            if(all_scenes_found)
            {
                answer(true);
                return;
            }


            if(permission_edit)
            {

                // The first argument is false for the two AppTypes named. If the user agrees, the
                // missing scenes are collected first and then removed in a separate loop, and true
                // is answered. Declining answers false.
                App.THIS.markersWindow.show_empty_scenes(appCad.config.type != AppType.Form_ITWO && appCad.config.type != AppType.Archline_XP,
                    LocResources.Resources.SomeScenesNotFoundLocal,
                    ok =>
                    {
                        if(ok)
                        {
                            List<ralveto.Project.Cad> removed = new List<ralveto.Project.Cad>();
                            foreach(ralveto.Project.Cad cad in cads)
                                if(cad.UUID != selected_cad.UUID && !cad.IsCloudExist())
                                    removed.Add(cad);
                            foreach(ralveto.Project.Cad cad in removed)
                                cad.Remove();

                            answer(true);
                        }
                        else
                            answer(false);
                    });
            }
            else
            {
                // This branch only shows the warning and does not call answer, so the caller's
                // continuation does not run.
                App.THIS.markersWindow.show_warning("The project is set to have view-only scenes on the cloud. Some of the source scenes can't be found on your computer. You can't export to this project unless you have all source files linked locally.", "");
            }
        }



        private void checkExportCurrentView(AppCommon appCad, ralveto.Project project, ralveto.Project.Cad cad, vim.ExportParams exportParams, Action<bool> answer)
        {
            // The CAD side is asked whether the current view can be exported, using the project
            // folder, the current revision, the scene id and the export params. An RPC error, a
            // null reply or a reply that cannot be deserialised all give true, so only a readable
            // false reply blocks the export. answer is called from the RPC callback and not queued
            // to the main thread.
            vim.ExportArgs exportArgs = new vim.ExportArgs() { project_folder_name = project.GetProjectReference().FolderName, project_revision_id = project.currentProjectRev.id, document_cad_id = cad.id, export_params = exportParams, bucket_name = project.GetProjectReference().BucketName };
            appCad.rpc.request("rpcRequestCheckCurrentView", vim.ExportArgs.SerializeToBytes(exportArgs), (res, data) =>
            {
                if(res != RPC.Result.OK)
                {
                    answer(true);
                    return;
                }

                if(data != null)
                {
                    try
                    {
                        MsgArg o = MsgArg.Deserialize(data);
                        answer(o.asBool.val);
                        return;
                    }
                    catch(Exception ex)
                    {
                        SLog.Write(ex.ToString());
                        answer(true);
                    }
                }
                else
                    answer(true);
            });
        }
        // **********************************************************
        // **********************************************************
    }
}
