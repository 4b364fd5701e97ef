/*
 * Wraps cloud project web requests and local project work in asynchronous calls that report back
 * through callbacks. These requests cover team access, report members, report sending, invites,
 * syncing and project creation. Most public Request_ methods start a private do* worker, either
 * through a delegate's BeginInvoke or on the thread pool. They then hand the result to the caller
 * through workersQueue.AddAnswer or MainThreadActions, and an exception becomes Result.Unknown.
 * Under the Rotor4 or Blender runtimes, SyncV4 and Request_BackgroungUpdateProject first take the
 * "rpcLockHostDB" RPC lock keyed by the project folder, and release it by cancelling the lock
 * progress when they answer. Project creation makes a uniquely named working folder and
 * initializes a first revision, and for cloud projects it commits that revision; on failure it
 * disposes the project and deletes the folder.
 */
using System;
using System.Collections.Generic;
using Json = LitJson;
using vim;
using System.IO;
using ralveto;
using ralveto.db;
using amazon.lib.Notifier;
using Marker = vim.Marker;
using DorviLin;
namespace amazon.lib
{
    public static partial class RevisionControl
    {
        #region Team

        /// <summary>
        /// Runs doProjectTeamEditAccess through the delegate's BeginInvoke and returns at once; the
        /// caller learns the outcome only through answer.
        /// </summary>
        public static void Request_ProjectTeamEditAccess(
            ProjectReference projectReference,
            string uid,
            ProjectAccess access,
            Action<Result> answer)
        {
            // A non-cloud reference gets Result.Unknown right away, on the caller's thread rather
            // than through workersQueue, and no request is made.
            if (!projectReference.IsCloudProject()) {
                if (answer != null)
                    answer(Result.Unknown);
                return;
            }

            var d = new Delegate_ProjectTeamEditAccess(doProjectTeamEditAccess);
            // This completion callback runs when the worker ends. EndInvoke rethrows any exception
            // the worker raised, which is logged here and reported as Result.Unknown.
            d.BeginInvoke(projectReference, uid, access, ar => {
                try {
                    var res = d.EndInvoke(ar);
                    if (answer != null)
                        workersQueue.AddAnswer(() => answer(res));
                }
                catch (Exception ex) {
                    Log.Write (ex.ToString ());

                    if (answer != null)
                        workersQueue.AddAnswer(() => answer(Result.Unknown));
                }
            }, null);
        }

        /// <summary>
        /// With UserHelper.useLic set, a pending removal is done as an access edit to
        /// ProjectAccess.NONE. Otherwise it calls projectTeamPendingRemove with the project's
        /// bucket name and the user id.
        /// </summary>
        static Result doProjectTeamPendingRemove(
            ProjectReference projectReference,
            string uid)
        {
            if (UserHelper.useLic)
                return doProjectTeamEditAccess(projectReference, uid, ProjectAccess.NONE);

            // The returned Result comes from the out status of Web.Request, and the response body
            // plays no part in it.
            return Try(() => {
                Result result;
                var data = Web.Request(
                    Web.Methods.projectTeamPendingRemove,
                    out result,
                    Web.PROJECT_ID_TAG, projectReference.BucketName,
                    Web.USER_ID_TAG, uid);

                return result;
            }, "doProjectTeamPendingRemove");
        }

        /// <summary>
        /// Follows the same pattern as Request_ProjectTeamEditAccess: non-cloud references get
        /// Unknown at once, and otherwise the result or Unknown is queued on workersQueue.
        /// </summary>
        public static void Request_ProjectTeamPendingRemove(
            ProjectReference projectReference,
            string uid,
            Action<Result> answer)
        {
            if (!projectReference.IsCloudProject()) {
                if (answer != null)
                    answer(Result.Unknown);
                return;
            }

            var d = new Delegate_ProjectTeamPendingRemove(doProjectTeamPendingRemove);
            d.BeginInvoke(projectReference, uid, ar => {
                try {
                    var res = d.EndInvoke(ar);
                    if (answer != null)
                        workersQueue.AddAnswer(() => answer(res));
                }
                catch (Exception ex) {
                    Log.Write(ex.ToString ());

                    if (answer != null)
                        workersQueue.AddAnswer(() => answer(Result.Unknown));
                }
            }, null);
        }

        #endregion

        #region Report

        /// <summary>
        /// Fills the caller's list with one ProjectReportMember per element of the response array.
        /// Items are added on the worker thread.
        /// </summary>
        static Result doProjectReportMembersGet(
            ProjectReference projectReference,
            List<ProjectReportMember> list)
        {
            return Try(() => {
                Result result;
                var data = Web.Request(
                    Web.Methods.projectReportMembersGet,
                    out result,
                    Web.PROJECT_ID_TAG, projectReference.BucketName);
                // Items are added only when the status is OK and the data is an array, so an OK
                // reply with a null or non-array body leaves the list empty but still returns OK.
                if (result == Result.OK && data != null && data.IsArray) {
                    for (int i = 0, cnt = data.Count; i < cnt; i++) {
                        list.Add(new ProjectReportMember(data[i]));
                    }
                }

                return result;
            }, "doProjectReportMembersGet");
        }

        /// <summary>
        /// No cloud-project check is made here, so the request is sent for any reference.
        /// </summary>
        public static void Request_ProjectReportMembersGet(
            ProjectReference projectReference,
            Action<Result, List<ProjectReportMember>> answer)
        {
            var d = new Delegate_ProjectReportMembersGet (doProjectReportMembersGet);
            // The list is created before the worker starts and the same instance is handed to
            // answer, so answer sees the items the worker added.
            var list = new List<ProjectReportMember>();
            d.BeginInvoke(projectReference, list, ar => {
                try {
                    var res = d.EndInvoke (ar);
                    if (answer != null)
                        workersQueue.AddAnswer(() => answer(res, list));
                }
                catch (Exception ex) {
                    ex.ToString ();

                    // On an exception, answer receives null instead of the list, so callers must
                    // handle a null list alongside Result.Unknown.
                    if (answer != null)
                        workersQueue.AddAnswer(() => answer(Result.Unknown, null));
                }
            }, null);
        }

        /// <summary>
        /// Sends a one-element "changes" JSON array built by string concatenation.
        /// </summary>
        static Result doProjectReportMembersEdit(
            ProjectReference projectReference,
            string email,
            int period,
            bool active)
        {
            return Try(() => {
                Result result;
                // For example, email x@y, period 7 and active true produce
                // [{"email":"x@y","period":7,"active":true}]; the bool is written as lowercase
                // true or false.
                var data = Web.Request(
                    Web.Methods.projectReportMembersEdit,
                    out result,
                    Web.PROJECT_ID_TAG, projectReference.BucketName,
                    "changes", "[{\"email\":\"" + email + "\",\"period\":" + period + ",\"active\":" + (active ? "true" : "false") + "}]");

                return result;
            }, "doProjectReportMembersEdit");
        }

        /// <summary>
        /// Uses the same BeginInvoke pattern as the other report requests, with no cloud-project
        /// check, and reports an exception as Result.Unknown.
        /// </summary>
        public static void Request_ProjectReportMembersEdit(
            ProjectReference projectReference,
            string email,
            int period,
            bool active,
            Action<Result> answer)
        {
            var d = new Delegate_ProjectReportMembersEdit(doProjectReportMembersEdit);
            d.BeginInvoke(projectReference, email, period, active, ar => {
                try {
                    var res = d.EndInvoke(ar);
                    if (answer != null)
                        workersQueue.AddAnswer(() => answer(res));
                }
                catch (Exception ex) {
                    ex.ToString();

                    if (answer != null)
                        workersQueue.AddAnswer(() => answer(Result.Unknown));
                }
            }, null);
        }

        /// <summary>
        /// Removes one report member, sent as a one-element JSON array; for example, x@y becomes
        /// ["x@y"].
        /// </summary>
        static Result doProjectReportMembersDelete(
            ProjectReference projectReference,
            string email)
        {
            return Try(() => {
                Result result;
                var data = Web.Request(
                    Web.Methods.projectReportMembersDelete,
                    out result,
                    Web.PROJECT_ID_TAG, projectReference.BucketName,
                    "members", "[\"" + email + "\"]");

                return result;
            }, "doProjectReportMembersDelete");
        }

        /// <summary>
        /// Runs doProjectReportMembersDelete on a delegate worker and queues its status, or Unknown
        /// on an exception, on workersQueue.
        /// </summary>
        public static void Request_ProjectReportMembersDelete(
            ProjectReference projectReference,
            string email,
            Action<Result> answer)
        {
            var d = new Delegate_ProjectReportMembersDelete(doProjectReportMembersDelete);
            d.BeginInvoke(projectReference, email, ar => {
                try {
                    var res = d.EndInvoke(ar);
                    if (answer != null)
                        workersQueue.AddAnswer(() => answer(res));
                }
                catch (Exception ex) {
                    ex.ToString();

                    if (answer != null)
                        workersQueue.AddAnswer(() => answer(Result.Unknown));
                }
            }, null);
        }

        /// <summary>
        /// Asks the server to send the project's report; the only input is the bucket name, and
        /// only the status is returned.
        /// </summary>
        static Result doProjectReportSend(
            ProjectReference projectReference)
        {
            return Try(() => {
                Result result;
                var data = Web.Request(
                    Web.Methods.projectReportSend,
                    out result,
                    Web.PROJECT_ID_TAG, projectReference.BucketName);

                return result;
            }, "doProjectReportSend");
        }

        /// <summary>
        /// Runs doProjectReportSend asynchronously and queues its status, or Unknown on an
        /// exception, on workersQueue.
        /// </summary>
        public static void Request_ProjectReportSend(
            ProjectReference projectReference,
            Action<Result> answer)
        {
            var d = new Delegate_ProjectReportSend(doProjectReportSend);
            d.BeginInvoke(projectReference, ar => {
                try {
                    var res = d.EndInvoke(ar);
                    if (answer != null)
                        workersQueue.AddAnswer(() => answer(res));
                }
                catch (Exception ex) {
                    ex.ToString();

                    if (answer != null)
                        workersQueue.AddAnswer(() => answer(Result.Unknown));
                }
            }, null);
        }

        /// <summary>
        /// from, till and sorting are passed to the request as given, with no parsing or checks
        /// here, so their format is set by the caller.
        /// </summary>
        static Result doProjectReportHistorySend(
            ProjectReference projectReference,
            string from,
            string till,
            string sorting)
        {
            return Try(() => {
                Result result;
                var data = Web.Request(
                    Web.Methods.projectReportHistorySend,
                    out result,
                    Web.PROJECT_ID_TAG, projectReference.BucketName,
                    "from", from,
                    "sorting", sorting,
                    "till", till);

                return result;
            }, "doProjectReportHistorySend");
        }

        /// <summary>
        /// Runs doProjectReportHistorySend asynchronously and queues the status on workersQueue; an
        /// exception becomes Result.Unknown.
        /// </summary>
        public static void Request_ProjectReportHistorySend(
            ProjectReference projectReference,
            string from,
            string till,
            string sorting,
            Action<Result> answer)
        {
            var d = new Delegate_ProjectReportHistorySend(doProjectReportHistorySend);
            d.BeginInvoke(projectReference, from, till, sorting, ar => {
                try {
                    Result res = d.EndInvoke(ar);
                    if (answer != null)
                        workersQueue.AddAnswer(() => answer(res));
                } catch (Exception ex) {
                    ex.ToString();

                    if (answer != null)
                        workersQueue.AddAnswer(() => answer(Result.Unknown));
                }
            }, null);
        }
        #endregion

        #region Invites

        /// <summary>
        /// Fetches the user's invites and passes the raw ResultInfo and JSON to answer on the main
        /// thread. Nothing is posted when answer is null.
        /// </summary>
        static void Request_UserInvites(Action<ResultInfo, Json.JsonData> answer)
        {
            Web.RequestTry(Web.Methods.userInvites,
                           delegate(ResultInfo resInfo,
                                    Json.JsonData jData,
                                    bool CompletedSynchronously) {
                if (answer != null) {
                    MainThreadActions.Add(() => answer (resInfo, jData));
                }
            });
        }

        #endregion

        #region Invites v2

        /// <summary>
        /// Returns a new list each time, so callers can keep or enumerate it while the stored
        /// userInvites list is cleared or changed.
        /// </summary>
        public static List<UserInvite> UserInvites
        {
            get {
                return new List<UserInvite>(userInvites);
            }
        }

        /// <summary>
        /// A linear search that matches on Token only and returns the first matching index, or -1.
        /// Two null tokens count as equal, because static string.Equals(null, null) is true.
        /// </summary>
        static int UserInviteFind(List<UserInvite> lst, UserInvite invite)
        {
            for (int i = 0, cnt = lst.Count; i < cnt; i++) {
                if (string.Equals(lst[i].Token, invite.Token))
                    return i;
            }

            return -1;
        }

        public static void Request_UserInvitesUpdate()
        {
        }

        /// <summary>
        /// Runs only when invites exist: it takes a snapshot, clears the stored list, then raises
        /// OnUserInviteDeleted with the snapshot. A handler exception is logged and not rethrown.
        /// When the list is already empty, no event is raised.
        /// </summary>
        public static void Request_UserInvitesReset()
        {
            if (userInvites.Count > 0) {
                // The snapshot must be taken before Clear, or the event would receive an empty
                // list.
                var deleted = UserInvites;
                userInvites.Clear( );

                if (OnUserInviteDeleted != null) {
                    try {
                        OnUserInviteDeleted(deleted);
                    } catch (Exception ex) {
                        Log.Write ("{0}", ex.ToString ());
                    }
                }
            }
        }

        /// <summary>
        /// The invite token is sent under PROJECT_ID_TAG. Both answer and Request_UserInvitesUpdate
        /// run on the main thread, and answer is called whether or not the request succeeded;
        /// resInfo carries the outcome.
        /// </summary>
        public static void Request_UserInviteAccept(string token, Action<ResultInfo> answer)
        {
            Web.RequestTry(Web.Methods.userInviteAccept,
                           delegate(ResultInfo resInfo,
                                    Json.JsonData jData,
                                    bool CompletedSynchronously) {
                MainThreadActions.Add(() => {
                    if (answer != null) {
                        answer (resInfo);
                    }
                    Request_UserInvitesUpdate( );
                });
            },
            Web.PROJECT_ID_TAG, token);
        }

        /// <summary>
        /// Mirrors Request_UserInviteAccept with the userInviteReject method: the token goes under
        /// PROJECT_ID_TAG, and answer and the update call run on the main thread.
        /// </summary>
        public static void Request_UserInviteReject(string token, Action<ResultInfo> answer)
        {
            Web.RequestTry(Web.Methods.userInviteReject,
                           delegate(ResultInfo resInfo,
                                    Json.JsonData jData,
                                    bool CompletedSynchronously) {
                MainThreadActions.Add(() => {
                    if (answer != null) {
                        answer (resInfo);
                    }
                    Request_UserInvitesUpdate( );
                });
            },
            Web.PROJECT_ID_TAG, token);
        }
        #endregion

        /// <summary>
        /// Brings a cloud project's local copy up to the cloud head revision (or up to 'revision'
        /// when one is given). It returns
        /// InvalidParameter, NotLogged or InternetNotFound before doing any work, and turns
        /// exceptions into Unknown.
        /// </summary>
        static ResultInfo BackgroungUpdateProject(Project _project, ralveto.ProgressAsyncInterface progress, int revision = -1)
        {
            if (_project == null)
                return new ResultInfo(Result.InvalidParameter, "project == null");
            if (_project.IsLocal)
                return new ResultInfo(Result.InvalidParameter, "not cloud project");
            if (!UserInfo.IsLogin)
                return new ResultInfo(Result.NotLogged, "not login");
            if (!Web.LastConnected)
                return new ResultInfo(Result.InternetNotFound);

            try {
                // The as cast gives null for any other Project type, and the next call on it then
                // throws, which the catch below turns into Result.Unknown.
                var project = _project as BelbevikProject;
                BelbevikProject.ClearProjectInfoCache();

                BelbevikProjectInfo projectInfo;
                var resInfo = BelbevikProject.GetHeader(project.GetProjectReference(), out projectInfo);
                if (!resInfo.IsOk)
                    return resInfo;
                // Updates start from the lower of the stored lastUpdated property and the last
                // revision held locally on the main branch. For example, lastUpdated 12 and a
                // local main revision of 10 give fromRevisionNumber 10.
                int UpdatedRevisionNumber = project.Prj4_PropAsInt(ralveto.db.ProjectPropType.lastUpdated);
                int projectV4LastRevisionNumber =
                    project.Prj4_QueryLastRevisionNumber(ProjectBranchType.main);
                int fromRevisionNumber = UpdatedRevisionNumber < projectV4LastRevisionNumber ?
                    UpdatedRevisionNumber :
                    projectV4LastRevisionNumber;
                // The requested revision is used only when it lies in 0 through head minus 1;
                // otherwise the head is used. For example, with head 20, revision -1 gives 20, 15
                // gives 15 and 25 gives 20.
                int toRevisionNumber = revision >= 0 && revision < projectInfo.revision.number ? revision : projectInfo.revision.number;
                // Revisions from+1 through to are applied, for example 11 to 15. When the local
                // copy is already at or past the target, nothing runs and the OK result from
                // GetHeader is returned.
                if (fromRevisionNumber < toRevisionNumber) {
                    resInfo = project.updateV4(fromRevisionNumber + 1, toRevisionNumber, progress);
                    if (!resInfo.IsOk)
                        return resInfo;
                    // If the last-revision property cannot be stored after a successful update,
                    // the update is rolled back, and the failing result from storing the property
                    // is returned.
                    resInfo = project.updateProjectPropLastRevisionV4();
                    if (!resInfo.IsOk)
                        project.updateV4_rollback();
                } 

                return resInfo;
            } catch (Exception ex) {
                return new ResultInfo(Result.Unknown, ex.Message, ex);
            }
        }

        /// <summary>
        /// Runs BackgroungUpdateProject off the calling thread. Under Rotor4 or Blender it first
        /// takes the host DB lock; in other runtimes it uses the thread pool. answer is called on
        /// whatever thread finishes the work, not through MainThreadActions.
        /// </summary>
        public static void Request_BackgroungUpdateProject(
            Project project,
            Action<ResultInfo> _answer,
            ProgressAsyncInterface progress)
        {
            ProgressAsyncInterface lockProgress = null;
            bool locked = false;
            Action<ResultInfo> answer = _answer;
            // Clears the captured answer before invoking it, so any later call finds null and does
            // nothing. This stops the lock, busy and RPC-error paths from each answering.
            Action<ResultInfo> _doAnswer = new Action<ResultInfo>((ResultInfo resultInfo) => {
                var a = answer;
                answer = null;
                if (a != null) {
                    a (resultInfo);
                }
            });
            // Releases the lock by cancelling lockProgress, when a lock was taken, before passing
            // the result on.
            Action<ResultInfo> doAnswer = new Action<ResultInfo>((ResultInfo resultInfo) => {
                if (lockProgress != null) {
                    lockProgress.CancelRequest();
                    Log.Write ("END LOCK SyncV4");
                }
                _doAnswer(resultInfo);
            });
            // locked is set before any work so that the RPC result callback, if it later reports a
            // failure, does not send a second Unknown answer.
            Action on_lock = () => {
                locked = true;
                try {
                    if (lockProgress != null)
                        Log.Write ("BEGIN LOCK SyncV4");
                    doAnswer(BackgroungUpdateProject(project, progress));
                } catch (Exception ex) {
                    Log.Write (ex.ToString ());
                    doAnswer(new ResultInfo(Result.Unknown, ex.ToString(), ex));
                }
            };

            // When another peer holds the lock, the caller gets Result.Busy and no update is run.
            Action on_busy = new Action(() => {
                _doAnswer(new ResultInfo(Result.Busy));
            });

            // The lock is keyed by the project's folder name. Its callbacks fire when the lock is
            // busy, when it is acquired, on an event ignored here, and when the RPC call finishes.
            if (HostApp.runtime == HostApp.Runtime.Rotor4 ||
                HostApp.runtime == HostApp.Runtime.Blender) {
                var projectFolderContainer = project.GetProjectReference().FolderName;
                var service = ServiceClient.Singleton.appMaster.appShare.rpc;
                lockProgress = service.requestLock("rpcLockHostDB",
                    MsgArg.SerializeToBytes(new MsgArg { asString = projectFolderContainer }),
                    new Action<ProgressAsyncInterface, int>((ProgressAsyncInterface prs, int peerId) => {
                        on_busy();
                    }),
                    new Action<ProgressAsyncInterface>((ProgressAsyncInterface prs) => {
                        on_lock();
                    }),
                    new Action<ProgressAsyncInterface, int>((ProgressAsyncInterface prs, int peerId) => {
                    }),
                    new Action<RPC.Result>((RPC.Result res) => {
                        // On an RPC failure, the caller's progress is cancelled unless the lock
                        // request was already cancelled. An Unknown "rpc.error" answer is sent
                        // only if the update never started.
                        if (res != RPC.Result.OK) {
                            if (lockProgress != null && !lockProgress.isCancelRequest())
                                progress.CancelRequest();
                            if (!locked)
                                _doAnswer(new ResultInfo(Result.Unknown, "rpc.error"));
                        }
                    })
                );
            } else {
                System.Threading.ThreadPool.QueueUserWorkItem(_ => on_lock());
            }
        }

        #region CloudUpdate

        /// <summary>
        /// A non-BelbevikProject answers true at once on the caller's thread. Otherwise the header
        /// is fetched on the thread pool, the permissions it carries are applied, and the project's
        /// own Prj4_RightChangesCheck gives the answer on the main thread.
        /// </summary>
        public static void Request_RightChangesCheck(Project project, Action<bool> answer)
        {
            if (project is BelbevikProject) {
                BelbevikProject.ClearProjectInfoCache();
                System.Threading.ThreadPool.QueueUserWorkItem(_ => {
                    try {
                        BelbevikProjectInfo header;
                        if (project.IsDisposed) {
                            // This early false is given on the pool thread, unlike the other
                            // answers, which go through MainThreadActions.
                            answer(false);
                            return;
                        }
                        var res = BelbevikProject.GetHeader(
                            project.GetProjectReference(),
                            out header);
                        MainThreadActions.Add(() => {
                            // Disposal is checked again on the main thread, because the project
                            // can be disposed while the header is being fetched.
                            if (!res.IsOk || project.IsDisposed) {
                                answer(false);
                                return;
                            }
                            Marker.api.SetPermissions(
                                project.GetProjectReference(),
                                header.Permisions,
                                true);
                            answer((project as BelbevikProject).Prj4_RightChangesCheck());
                        });
                    } catch (Exception) {
                        MainThreadActions.Add(() => {
                            answer(false);
                        });
                    }
                });
            } else
                answer(true);
        }

        /// <summary>
        /// Follows the same flow as Request_RightChangesCheck but without clearing the info cache.
        /// A non-BelbevikProject answers ResultInfo.Ok at once, and a failed header fetch passes
        /// its ResultInfo to answer unchanged.
        /// </summary>
        public static void Request_RightChangesRollback(Project project, Action<ResultInfo> answer)
        {
            if (project is BelbevikProject) {
                System.Threading.ThreadPool.QueueUserWorkItem(_ => {
                    try {
                        BelbevikProjectInfo header;
                        if (project.IsDisposed) {
                            answer(new ResultInfo(Result.Unknown));
                            return;
                        }
                        var res = BelbevikProject.GetHeader(
                            project.GetProjectReference(),
                            out header);
                        MainThreadActions.Add(() => {
                            if (!res.IsOk || project.IsDisposed) {
                                answer(res);
                                return;
                            }
                            Marker.api.SetPermissions(
                                project.GetProjectReference(),
                                header.Permisions,
                                true);
                            // The freshly fetched header is passed to the rollback after its
                            // permissions have been applied.
                            answer((project as BelbevikProject).Prj4_RightChangesRollback(header));
                        });
                    } catch (Exception ex) {
                        MainThreadActions.Add(() => {
                            answer(new ResultInfo(Result.Unknown, null, ex));
                        });
                    }
                });
            } else
                answer(ResultInfo.Ok);
        }
        #endregion

        /// <summary>
        /// Commits the project's current revision. It requires a current user name and a local
        /// copy, and returns OK_Equal without committing when the viewer branch has no changes.
        /// After a successful commit it sends an UpdateRevision project operation, but only when
        /// the network client exists and is ready.
        /// </summary>
        static ResultInfo PutProject4(
            BelbevikProject project,
            string userComments,
            BelbevikProgressArgs progress = null,
            bool checkPermissions = true)
        {
            if (progress == null)
                progress = new BelbevikProgressArgs("PutProject", null, 0.0f, 1.0f, 1.0f);
            
            // A missing author or local copy also stores the message in ErrorMessage, besides
            // returning it.
            if (string.IsNullOrEmpty(CurrentUser.Name)) {
                ErrorMessage = "No author";
                return new ResultInfo(Result.Unknown, ErrorMessage);
            }

            if (project.Params.Empty) {
                ErrorMessage = "no local copy (possible no checkout called)";
                return new ResultInfo(Result.BadProjectReference, ErrorMessage);
            }

            if (!project.prj4_is_viewer_branch_changed())
                return new ResultInfo(Result.OK_Equal);

            var resInfo = project.commitV4(
                project.currentProjectRev, progress, checkPermissions);
            if (resInfo.IsOk) {
                if (NetworkBaseClient.Instance != null && NetworkBaseClient.Instance.IsReady) {
                    var msg = new global::Notifier.protocol.ProjectOperation ();
                    msg.code = global::Notifier.protocol.ProjectOperation.Code.UpdateRevision;
                    NetworkBaseClient.Instance.OpProject_Operation (msg);
                }
            }
            return resInfo;
        }

        /// <summary>
        /// New-project props are written before the first commit, and the commit is skipped if
        /// writing them fails. Permission checking is always on here.
        /// </summary>
        static ResultInfo PutNewProject4(
            BelbevikProject project,
            string userComments,
            BelbevikProgressArgs progress = null)
        {
            if (progress == null)
                progress = new BelbevikProgressArgs("PutNewProject", null, 0.0f, 1.0f, 1.0f);

            var resInfo = project.updateNewProjectPropsV4();
            if (!resInfo.IsOk)
                return resInfo;
            
            resInfo = project.commitV4(project.currentProjectRev, progress, true);
            return resInfo;
        }

        /// <summary>
        /// Blocks the calling thread, polling every 10 ms for up to two minutes until the current
        /// user reaches UserState.Info. It returns Canceled on a cancel request or on timeout, with
        /// a message for the timeout, and InternetNotFound if the connection is lost.
        /// </summary>
        public static ResultInfo WaitUpdateUserCapsInfo(ProgressAsyncInterface progress)
        {
            DateTime waitleft = DateTime.Now + new TimeSpan(0,2,0);
            while (Web.LastConnected &&
                   UserInfo.CurrentUser.State != UserInfo.UserState.Info) {
                if (progress != null && progress.isCancelRequest())
                    return new ResultInfo(Result.Canceled);
                if (DateTime.Now > waitleft)
                    return new ResultInfo(Result.Canceled, "WaitUpdateUserCapsInfo Timeout");
                System.Threading.Thread.Sleep (10);
            }

            // This is reached both when the user state is ready and when the connection dropped,
            // so connectivity is checked again before returning Ok.
            if (!Web.LastConnected)
                return new ResultInfo(Result.InternetNotFound);
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Syncs a project, or a project reference when project is null, on a worker thread, after
        /// waiting for user capability info. Under Rotor4 or Blender it waits for the service
        /// connection and takes the host DB lock unless alreadyLocked is set. answer is called on a
        /// worker, RPC callback or calling thread.
        /// </summary>
        public static void SyncV4(
            Project project,
            ProjectReference projectReference,
            int revision,
            bool sendStats,
            Action<Project, ResultInfo, bool> answer,
            ProgressAsyncInterface progress,
            bool alreadyLocked = false,
            bool checkPermissions = true)
        {
            #region checkIPCService
            if (HostApp.runtime == HostApp.Runtime.Rotor4 ||
                HostApp.runtime == HostApp.Runtime.Blender) {
                // If the service does not connect, the caller gets ServiceUnavailable
                // synchronously and no work is queued.
                bool IPCServiceInitialized = ServiceClient.Singleton.WaitConnect(30);
                 if (!IPCServiceInitialized) {
                     answer(null, new ResultInfo(Result.ServiceUnavailable, "DorviLin is unavailable"), false);
                     return;
                 }
            }
            #endregion checkIPCService
            ProgressAsyncInterface lockProgress = null;
            // Every answer from on_lock goes through here, so the lock, when held, is released
            // before the caller sees the result.
            var doAnswer = new Action<Project, ResultInfo, bool>(
                delegate(Project prj, ResultInfo resultInfo, bool updated) {
                    if (lockProgress != null) {
                        lockProgress.CancelRequest();
                        Log.Write ("END LOCK SyncV4");
                    }
                    answer(prj, resultInfo, updated);
                });
            Action on_lock = new Action(() => {
                try {
                    if (lockProgress != null)
                        Log.Write ("BEGIN LOCK SyncV4");

                    var resInfo = WaitUpdateUserCapsInfo(progress);
                    if (!resInfo.IsOk) {
                        doAnswer(project, resInfo, false);
                        return;
                    }

                    // With an open project, it updates and commits in one step; with only a
                    // reference, it opens or updates the project from that reference.
                    if (project != null) {
                        bool updated = UpdateAndCommit(project, out resInfo, sendStats, progress, checkPermissions);
                        doAnswer(project, resInfo, updated);
                    } else {
                        bool updated;
                        var pr = Update(
                            projectReference,
                            out resInfo,
                            out updated,
                            sendStats,
                            revision,
                            progress,
                            false);
                        // On a network error for a folder-storage project, the folder copy is
                        // reopened. If that copy is not empty, is on the viewer branch and has no
                        // recorded changes, it is committed instead, and that project is answered
                        // with updated false.
                        if (resInfo.res == Result.NetworkError &&
                            !string.IsNullOrEmpty(projectReference.FilePath) &&
                            pr != null &&
                            pr.IsFolderStorage) {

                            var cp = BelbevikProject.OpenFolderStorage(
                                                projectReference.FilePath,
                                                null);
                            if (!cp.Prj4_IsEmpty() &&
                                cp.currentProjectRev.branch_type == ProjectBranchType.viewer &&
                                cp.Prj4_PropAsInt(ralveto.db.ProjectPropType.hasChanges) == 0 ) {

                                // Bridges the two progress systems during Commit: a cancel request
                                // sets the static BelbevikProgressArgs.Canceled, and
                                // progressCallback events forward transfer totals and the progress
                                // value to the caller's progress. Both hooks are removed after
                                // Commit returns.
                                Action cancelListener = () => BelbevikProgressArgs.Canceled = true;
                                var cpArgs = new BelbevikProgressArgs("Sync", null, 0.0f, 1.0f, 1.0f);
                                progress.AddCancelRequestListener(cancelListener);
                                EventHandler<BelbevikProgressArgs> handler = ( object obj, BelbevikProgressArgs args) => {
                                    var info = ScoreCounter.GetScoreInfo ();
                                    if (info != null) {
                                        progress.setOperation((int)info.operation, info.transferredBytes, info.totalBytes);
                                    }
                                    progress.@set(args.Value);
                                };
                                progressCallback += handler;
                                resInfo = Commit(null, false, string.Empty, null, cp, null, cpArgs, true);
                                progressCallback -= handler;
                                progress.RemCancelRequestListener(cancelListener);
                                doAnswer(cp, resInfo, false);
                                return;
                            } else {
                                // A reopened copy that does not qualify is disposed, and the
                                // answer carries the project and result from Update.
                                cp.Dispose();
                            }
                        }
                        doAnswer(pr, resInfo, updated);
                    }
                } catch(Exception ex) {
                    Log.Write (ex.ToString ());
                    doAnswer(null, new ResultInfo(Result.Unknown, ex.ToString ()), false);
                }
            });

            // The lock key is FilePath's folder name unless FilePath is empty. For example,
            // BucketName "b" with no FilePath gives "b", while any non-empty FilePath wins even
            // when a bucket is set.
            if (HostApp.runtime == HostApp.Runtime.Rotor4 ||
                HostApp.runtime == HostApp.Runtime.Blender) {
                if (!alreadyLocked) {
                    string projectFolderContainer;
                    if (string.IsNullOrEmpty(projectReference.BucketName))
                        projectFolderContainer = ProjectReference.GetFolderName(projectReference.FilePath);
                    else if (string.IsNullOrEmpty(projectReference.FilePath))
                        projectFolderContainer = projectReference.BucketName;
                    else
                        projectFolderContainer = ProjectReference.GetFolderName(projectReference.FilePath);
                    // On an RPC failure the caller gets RpcError directly, bypassing doAnswer,
                    // since no lock was obtained; on OK the sync runs on the thread pool.
                    lockProgress = ServiceClient.Singleton.appMaster.appShare.rpc.requestLock("rpcLockHostDB",
                        MsgArg.SerializeToBytes(new MsgArg { asString = projectFolderContainer }),
                        new Action<RPC.Result>((RPC.Result res) => {
                            if (res != RPC.Result.OK) {
                                var dbg = String.Format("DorviLin rpc.error {0}", res.ToString());
                                answer(null, new ResultInfo(Result.RpcError, dbg), false);
                            } else {
                                System.Threading.ThreadPool.QueueUserWorkItem(_ => on_lock());
                            }
                        })
                    );
                } else {
                    // With alreadyLocked, lockProgress stays null, so doAnswer releases nothing
                    // and the lock begin and end messages are not logged.
                    System.Threading.ThreadPool.QueueUserWorkItem(_ => on_lock());
                }
            } else {
                System.Threading.ThreadPool.QueueUserWorkItem(_ => on_lock());
            }
        }

        /// <summary>
        /// Makes a working-folder name from "P_" plus a valid file name, cut to 32 characters. If
        /// that folder exists, it adds _01, _02 and so on until a name is free, so the final name
        /// can be longer than 32. For example, existing P_Demo and P_Demo_01 give P_Demo_02.
        /// </summary>
        static ResultInfo prj4_createProjectFolder(string name, out string folder_name)
        {
            folder_name = null;

            try {
                folder_name = "P_" + ralveto.Utils.GetValidFileName(name);
                if (folder_name.Length > 32)
                    folder_name = folder_name.Substring(0, 32);

                if (Directory.Exists(
                    Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, folder_name))) {
                    int i = 1;
                    while (true) {
                        // D2 pads the suffix to at least two digits; from 100 on it prints all
                        // digits.
                        var fname = string.Format("{0}_{1:D2}", folder_name, i++);
                        if (!Directory.Exists(
                            Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, fname))) {
                            folder_name = fname;
                            break;
                        }
                    }
                }

                var full_name = Path.Combine(
                                    ralveto.Utils.GlobalConfig.WorkingFolder,
                                    folder_name);
                Directory.CreateDirectory(full_name);

                return ResultInfo.Ok;
            } catch (Exception ex) {
                Log.Write(ex.ToString());
                return new ResultInfo(Result.Unknown, "Don't create project cache folder", ex);
            }
        }

        static ResultInfo Prj4_CreateProject(CreateProjectParams prms, out Project _project)
        {
            _project = null;
            var resInfo = ResultInfo.Ok;

            string folderPath = null;
            Project project = null;
            // Disposes the project and deletes its folder recursively, ignoring delete errors. It
            // does nothing while project is still null.
            Action onError = () => {
                if (project != null) {
                    project.Dispose();
                    project = null;
                    if (!string.IsNullOrEmpty(folderPath)) {
                        try {
                            Directory.Delete(folderPath, true);
                        } catch {
                        }
                    }
                }
            };

            if (string.IsNullOrEmpty(prms.name))
                return new ResultInfo(Result.InvalidParameter, "Project name is empty");

            string folder_name;
            resInfo = prj4_createProjectFolder(prms.name, out folder_name);
            if (!resInfo.IsOk)
                return resInfo;

            folderPath = Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, folder_name);

            // A cloud project waits for user capability info, initializes a revision in folder
            // storage, then commits it with the license id. A local project always uses a full
            // scene, no shared location, and no commit.
            if (prms.is_cloud) {
                resInfo = WaitUpdateUserCapsInfo(null);
                if (!resInfo.IsOk) {
                    onError();
                    return resInfo;
                }

                project = BelbevikProject.OpenOrCreateFolderStorage(
                    ProjectReference.MakeFilePath(folder_name),
                    null);
                var newRev = project.initProjectV4(
                    prms.name,
                    prms.is_full_scene,
                    prms.shared_location_path);
                // A null new revision is reported as DirectoryAccessError after cleanup.
                if (newRev == null) {
                    onError();
                    return new ResultInfo(Result.DirectoryAccessError);
                }
                // The new revision must be selected before its params are read and before the
                // first commit uses it.
                project.Prj4_selectRevisonById(newRev.id, false);
                project.Prj4_getRevisionParamsLocal(null);
                resInfo = Commit(
                    ProjectReference.MakeFilePath(folder_name),
                    true,
                    null,
                    null,
                    project as BelbevikProject,
                    prms.license.id.ToString(),
                    null,
                    true);
                if (!resInfo.IsOk) {
                    onError();
                    return resInfo;
                }
            } else {
                project = Project.OpenOrCreateFolderStorage(
                    ProjectReference.MakeFilePath(folder_name));
                var newRev = project.initProjectV4(prms.name, true, null);
                if (newRev == null) {
                    onError();
                    return new ResultInfo(Result.DirectoryAccessError);
                }
                project.Prj4_selectRevisonById(newRev.id, false);

                project.Prj4_getRevisionParamsLocal();
            }
            // On success the project goes out through _project. For a cloud project resInfo is the
            // commit result; for a local project it stays Ok.
            _project = project;
            return resInfo;
        }

        /// <summary>
        /// Creates the project on the thread pool. By default the answer is posted to the main
        /// thread; with answerInMainThread false it runs on the pool thread. An exception gives
        /// Unknown with a null project.
        /// </summary>
        public static void Prj4_RequestCreateProject(
            CreateProjectParams prms,
            Action<ResultInfo,Project> answer,
            bool answerInMainThread = true)
        {
            var ans = new Action<ResultInfo, Project>(
            delegate(ResultInfo res, Project prj) {
                if (answer != null) {
                    if (answerInMainThread)
                        MainThreadActions.Add(() => answer(res, prj));
                    else
                        answer(res, prj);
                }
            });
            System.Threading.ThreadPool.QueueUserWorkItem(_ => {
                try {
                    Project prj;
                    ResultInfo res;
                    res = Prj4_CreateProject(prms, out prj);
                    ans(res, prj);
                } catch (Exception ex) {
                    ans(new ResultInfo(Result.Unknown, null, ex), null);
                }
            });
        }
    }
}
