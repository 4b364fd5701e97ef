/*
 * Wraps the server calls for project headers, project fields, thumbnails, licence roles, project
 * teams and invitations in RevisionControl. Most operations come as a pair: a private do… method
 * makes one server call and turns the JSON reply into results, and a public Request_… method runs
 * it through delegate BeginInvoke on a thread-pool thread. That method collects the outcome with
 * EndInvoke and posts the caller's answer onto RevisionControl.workersQueue with AddAnswer. Lists
 * and result objects are created by the Request_ method, filled on the worker thread, and handed
 * to the answer once the call ends. Project-team and invite requests check IsCloudProject first
 * and, for other projects, answer ERROR_ABORT at once on the calling thread. The title and
 * thumbnail edits also answer synchronously, and UserHelper.useLic switches team reads and
 * invitations to the licence-based server methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ralveto;
using ICSharpCode.SharpZipLib.Tar;
using LitJson;

namespace amazon.lib {
    public static partial class RevisionControl {

        /// <summary>
        /// Reads only the project header. The parsed BelbevikProjectInfo is thrown away and the
        /// caller gets the raw JSON.
        /// </summary>
        private static Result doProjectGet(ProjectReference projectReference, out LitJson.JsonData data) {
            // out parameters cannot be used inside a lambda, so the header JSON is captured in
            // this local and copied to data after Try returns; if it is never assigned, data comes
            // back null.
            LitJson.JsonData _data = null;
            ResultInfo res = Try(() =>
            {
                BelbevikProjectInfo projectInfo;
                return BelbevikProject.GetHeader(projectReference, out projectInfo, out _data);
            }, "doProjectGet");
            data = _data;
            // Only the Result code of the ResultInfo is returned; any message it carries is
            // dropped.
            return res.res;
        }
        public static void Request_ProjectGet(ProjectReference projectReference, Action<Result, LitJson.JsonData> answer){
            LitJson.JsonData data;
            // Binding doProjectGet to a delegate type lets it run asynchronously through
            // BeginInvoke; the delegate's signature has to match doProjectGet, including the out
            // parameter.
            Delegate_ProjectGet del = doProjectGet;
            // The data passed here only fills the out slot; the real value is read back through
            // EndInvoke in the callback, which runs on a thread-pool thread after doProjectGet
            // finishes.
            del.BeginInvoke(projectReference, out data, (IAsyncResult ar) => {
                try {
                    // EndInvoke returns doProjectGet's result and fills data; it rethrows any
                    // exception raised inside the call, which then lands in the catch below.
                    Result res = del.EndInvoke(out data, ar);
                    if (answer != null) {
                        // The answer is not invoked here but queued on workersQueue, so it runs
                        // wherever that queue is drained rather than on this worker thread; res
                        // and data are captured by the lambda.
                        RevisionControl.workersQueue.AddAnswer(() => answer(res, data));
                    }
                } catch (Exception e) {
                    e.ToString();
                    if (answer != null) {
                        // On an exception the caller still gets an answer, with ERROR_ABORT and no
                        // JSON.
                        RevisionControl.workersQueue.AddAnswer(() => answer(Result.ERROR_ABORT, null));
                    }
                }
            }, null);
        }
        /// <summary>
        /// Sends one key/value pair for the project, identified by its bucket name under
        /// PROJECT_ID_TAG, to the projectEdit method as a flat parameter array [PROJECT_ID_TAG,
        /// bucket, key, value]; the reply JSON is ignored and only the result code is returned.
        /// </summary>
        internal static Result doProjectEditField(ProjectReference projectReference, string key, string value) {
            return Try(() =>
            {
                Result res1;
                LitJson.JsonData data1 = Web.Request(Web.Methods.projectEdit, out res1, new string[] { Web.PROJECT_ID_TAG, projectReference.BucketName, key, value });
                return res1;
            }, "doProjectEditField");
        }
        /// <summary>
        /// Same asynchronous pattern as Request_ProjectGet: the edit runs on a thread-pool thread
        /// and the answer, with the result or ERROR_ABORT on an exception, is queued on
        /// workersQueue.
        /// </summary>
        public static void Request_ProjectEditField(ProjectReference projectReference, string key, string value, Action<Result> answer){
            Delegate_ProjectEditField del = doProjectEditField;
            del.BeginInvoke(projectReference, key, value, (IAsyncResult ar) => {
                try {
                    Result res = del.EndInvoke(ar);
                    if (answer != null) {
                        RevisionControl.workersQueue.AddAnswer(() => answer(res));
                    }
                } catch (Exception e) {
                    e.ToString();
                    if (answer != null) {
                        RevisionControl.workersQueue.AddAnswer(() => answer(Result.ERROR_ABORT));
                    }
                }
            }, null);
        }
        /// <summary>
        /// Unlike the Request_ methods built on BeginInvoke, this runs Prj4_UpdateTitle on the
        /// calling thread and calls answer directly before returning; only the Result part of the
        /// ResultInfo is passed on.
        /// </summary>
        public static void Request_ProjectEditTitle(ralveto.Project project, string new_title, Action<Result> answer) {
            ResultInfo res = project.Prj4_UpdateTitle(new_title, true);
            if (answer != null) {
                answer(res.res);
            }
        }
        public static void Request_EditThumbnail(MemoryStream screenshotStream, string contentType, ralveto.Project project, Action<Result> answer) {
            // The local-or-cloud flag for the update is taken from project.IsLocal.
            var res = project.Prj4_UpdateTrumb(screenshotStream, contentType, project.IsLocal);
            // The projects list is notified of the changed thumbnail whatever result the update
            // returned.
            projectsListDoProjectTrumbChanged(project);
            // answer is called synchronously on this thread, not through workersQueue.
            if (answer != null) {
                answer(res.res);
            }
        }
        /// <summary>
        /// Uploads a screenshot as the preview picture of the project named by Params.bucketName. A
        /// null stream counts as nothing to upload and returns OK without any request.
        /// </summary>
        internal static Result EditThumbnail(MemoryStream screenshotStream, string contentType, ralveto.ProjectParams Params) {
            return Try(() => {
                var res = Result.OK;
                if (screenshotStream == null) {
                    return Result.OK;
                }
                // The stream goes as a single multipart form part named "pic" with file name "s1"
                // and the given content type.
                var multFD = new Web.MultipartFormDataItem() {
                    content = screenshotStream,
                    content_type = contentType,
                    name = "pic",
                    filename = "s1"
                };
                // The title parameter is set to the current DateTime.Now tick count, so each
                // upload sends a different value; the reply JSON is not used.
                LitJson.JsonData data = Web.Upload(Web.Methods.screenShotUploadPreview,
                    new List<Web.MultipartFormDataItem>() {multFD}, out res,
                    new string[] {Web.PROJECT_ID_TAG, Params.bucketName, "title", DateTime.Now.Ticks.ToString()});
                // A failed upload is logged with its result code, and that code is returned to the
                // caller.
                if (res != Result.OK)
                {
                    Log.Write("Error uploading screenshot [{0}]", res);
                }
                return res;
            }, "EditThumbnail");          
        }
        /// <summary>
        /// Fills the caller's list with role headers from the licenseRoleList reply, which is read
        /// as an array: each element becomes an EdAccessRoleHeader and only those passing IsValid
        /// are added. A failed request or null reply leaves the list unchanged and returns the
        /// ResultInfo. Example: a reply of three entries, one of them invalid, adds two headers.
        /// </summary>
        private static ResultInfo doLicenseRoleList(int licenseId, List<EdAccessRoleHeader> list) {
            return Try(() => {
                ResultInfo res;
                LitJson.JsonData data = Web.Request(Web.Methods.licenseRoleList, out res,
                    Web.LICENSE_ID_TAG, licenseId.ToString()
                );
                if (res.res == Result.OK && data != null) {
                    var count = data.Count;
                    for (int i = 0; i < count; ++i) {
                        var one = data[i];
                        var it = new EdAccessRoleHeader(one);
                        if (it.IsValid()) {
                            list.Add(it);
                        }
                    }
                }
                return res;
            }, "doLicenseRoleList");
        }
        /// <summary>
        /// The list is created here and filled by doLicenseRoleList on a worker thread; the same
        /// list object reaches the answer together with licenseId, so the caller can tell which
        /// licence the roles belong to.
        /// </summary>
        public static void Request_LicenseRoleList(int licenseId, Action<ResultInfo, int, List<EdAccessRoleHeader>> answer) {
            List<RevisionControl.EdAccessRoleHeader> list = new List<RevisionControl.EdAccessRoleHeader>();
            Delegate_LicenseRoleList del = doLicenseRoleList;
            del.BeginInvoke(licenseId, list, (IAsyncResult ar) => {
                try {
                    ResultInfo res = del.EndInvoke(ar);
                    if (answer != null) {
                        RevisionControl.workersQueue.AddAnswer(() => answer(res, licenseId, list));
                    }
                } catch (Exception e) {
                    Log.Write(e.ToString());
                    if (answer != null) {
                        // On an exception the answer gets the exception inside the ResultInfo and
                        // the list as it stood, which may hold headers added before the failure.
                        RevisionControl.workersQueue.AddAnswer(() => answer(new ResultInfo(Result.ERROR_ABORT, e.Message, e), licenseId, list));
                    }
                }
            }, null);
        }

        /// <summary>
        /// Loads one role's details by licence id and role id and writes the reply into the role
        /// object through role.set; the object is only touched when the request succeeded and
        /// returned data.
        /// </summary>
        private static ResultInfo doLicenseRole(int licenseId, int role_id, EdAccessRole role) {
            return Try(() => {
                ResultInfo res;
                LitJson.JsonData data = Web.Request(Web.Methods.licenseRole, out res,
                    Web.LICENSE_ID_TAG, licenseId.ToString(),
                    "id", role_id.ToString()
                );
                if (res.res == Result.OK && data != null) {
                    role.set(data);
                }
                return res;
            }, "doLicenseRole");
        }
        public static void Request_LicenseRole(int licenseId, EdAccessRoleHeader role_header, Action<ResultInfo, EdAccessRole> answer) {
            // The EdAccessRole is built from the header before the request, so on a normal return
            // the answer receives an object carrying at least that header, even if the server
            // result is not OK; only the exception path passes null.
            var role = new RevisionControl.EdAccessRole(role_header);
            Delegate_LicenseRole del = doLicenseRole;
            // The role id for the request comes from the header, while the role object itself is
            // filled in place on the worker thread.
            del.BeginInvoke(licenseId, role_header.Id, role, (IAsyncResult ar) => {
                try {
                    ResultInfo res = del.EndInvoke(ar);
                    if (answer != null) {
                        RevisionControl.workersQueue.AddAnswer(() => answer(res, role));
                    }
                } catch (Exception e) {
                    Log.Write(e.ToString());
                    if (answer != null) {
                        RevisionControl.workersQueue.AddAnswer(() => answer(new ResultInfo(Result.ERROR_ABORT, e.Message, e), null));
                    }
                }
            }, null);
        }
        /// <summary>
        /// Creates a role under the licence from role.header.Name and the permissions serialized by
        /// toJson. On success the reply is read as an array and only its first element is used: it
        /// becomes a new header whose Name is overwritten with the name that was sent, and that
        /// header is handed to role.set. An empty or missing reply leaves role as it was.
        /// </summary>
        private static ResultInfo doLicenseRoleCreate(int licenseId, RevisionControl.EdAccessRole role) {
            return Try(() => {
                ResultInfo res;
                LitJson.JsonData data = Web.Request(Web.Methods.licenseRoleCreate, out res,
                    Web.LICENSE_ID_TAG, licenseId.ToString(),
                    "name", role.header.Name,
                    "permissions", role.permissions.toJson()
                );
                if (res.res == Result.OK && data != null && data.Count > 0) {
                    var one = data[0];
                    var it = new EdAccessRoleHeader(one);
                    it.Name = role.header.Name;
                    role.set(it);
                }
                return res;
            }, "doLicenseRoleCreate");
        }
        /// <summary>
        /// On success the answer gets the same role object that was passed in, updated in place by
        /// doLicenseRoleCreate; on an exception it gets null instead.
        /// </summary>
        public static void Request_LicenseRoleCreate(int licenseId, EdAccessRole role, Action<ResultInfo, EdAccessRole> answer) {
            Delegate_LicenseRoleCreate del = doLicenseRoleCreate;
            del.BeginInvoke(licenseId, role, (IAsyncResult ar) => {
                try {
                    ResultInfo res = del.EndInvoke(ar);
                    if (answer != null) {
                        RevisionControl.workersQueue.AddAnswer(() => answer(res, role));
                    }
                } catch (Exception e) {
                    Log.Write(e.ToString());
                    if (answer != null) {
                        RevisionControl.workersQueue.AddAnswer(() => answer(new ResultInfo(Result.ERROR_ABORT, e.Message, e), null));
                    }
                }
            }, null);
        }
        /// <summary>
        /// Sends the role's id, name and serialized permissions to licenseRoleEdit; the role object
        /// is not updated from the reply, and only the ResultInfo is returned.
        /// </summary>
        private static ResultInfo doLicenseRoleEdit(int licenseId, EdAccessRole role) {
            return Try(() => {
                ResultInfo res;
                LitJson.JsonData data = Web.Request(Web.Methods.licenseRoleEdit, out res,
                    Web.LICENSE_ID_TAG, licenseId.ToString(),
                    "id", role.header.Id.ToString(),
                    "name", role.header.Name,
                    "permissions", role.permissions.toJson()
                );
                if (res.res == Result.OK && data != null) {
                }
                return res;
            }, "doLicenseRoleEdit");
        }
        /// <summary>
        /// As with creation, the answer receives the caller's role object, or null if the call
        /// threw.
        /// </summary>
        public static void Request_LicenseRoleEdit(int licenseId, EdAccessRole role, Action<ResultInfo, EdAccessRole> answer) {
            Delegate_LicenseRoleEdit del = doLicenseRoleEdit;
            del.BeginInvoke(licenseId, role, (IAsyncResult ar) => {
                try {
                    ResultInfo res = del.EndInvoke(ar);
                    if (answer != null) {
                        RevisionControl.workersQueue.AddAnswer(() => answer(res, role));
                    }
                } catch (Exception e) {
                    Log.Write(e.ToString());
                    if (answer != null) {
                        RevisionControl.workersQueue.AddAnswer(() => answer(new ResultInfo(Result.ERROR_ABORT, e.Message, e), null));
                    }
                }
            }, null);
        }
        /// <summary>
        /// Deletes a role from a licence. A migrate_id of 0 is taken as none, and the migrateId
        /// parameter is then left out entirely; any other value, for example role 7 with migrate_id
        /// 3, sends id=7 and migrateId=3.
        /// </summary>
        private static ResultInfo doLicenseRoleDelete(int licenseId, int role_id, int migrate_id) {
            return Try(() => {
                ResultInfo res;
                LitJson.JsonData data;
                if (migrate_id != 0) {
                    data = Web.Request(Web.Methods.licenseRoleDelete, out res,
                         Web.LICENSE_ID_TAG, licenseId.ToString(),
                         "id", role_id.ToString(),
                         "migrateId", migrate_id.ToString()
                         );
                } else {
                    data = Web.Request(Web.Methods.licenseRoleDelete, out res,
                         Web.LICENSE_ID_TAG, licenseId.ToString(),
                         "id", role_id.ToString()
                         );
                }
                if (res.res == Result.OK && data != null) {
                }
                return res;
            }, "doLicenseRoleDelete");
        }
        /// <summary>
        /// Answers with the ResultInfo alone; a thrown exception becomes ERROR_ABORT carrying the
        /// exception message and object.
        /// </summary>
        public static void Request_LicenseRoleDelete(int licenseId, int role_id, int migrate_id, Action<ResultInfo> answer) {
            Delegate_LicenseRoleDelete del = doLicenseRoleDelete;
            del.BeginInvoke(licenseId, role_id, migrate_id, (IAsyncResult ar) => {
                try {
                    ResultInfo res = del.EndInvoke(ar);
                    if (answer != null) {
                        RevisionControl.workersQueue.AddAnswer(() => answer(res));
                    }
                } catch (Exception e) {
                    Log.Write(e.ToString());
                    if (answer != null) {
                        RevisionControl.workersQueue.AddAnswer(() => answer(new ResultInfo(Result.ERROR_ABORT, e.Message, e)));
                    }
                }
            }, null);
        }
        /// <summary>
        /// Sets the role of one team member in a project: the project by bucket name, the member by
        /// uid and the role by role_id, all sent as text. Only the ResultInfo is returned.
        /// </summary>
        private static ResultInfo doProjectTeamRoleEdit(ProjectReference projectReference, string uid, int role_id) {
            return Try(() => {
                ResultInfo res;
                LitJson.JsonData data = Web.Request(Web.Methods.projectTeamRoleEdit, out res,
                    Web.PROJECT_ID_TAG, projectReference.BucketName,
                    "role_id", role_id.ToString(),
                    "member_id", uid
                );
                return res;
            }, "doProgectTeamRoleEdit");
        }
        public static void Request_ProjectTeamRoleEdit(ProjectReference projectReference, string uid, int role_id, Action<ResultInfo> answer) {
            // Non-cloud projects are rejected before any thread work: answer runs at once on the
            // calling thread with ERROR_ABORT and no message, and nothing is queued.
            if (!projectReference.IsCloudProject()) {
                if (answer != null) {
                    answer(new ResultInfo(Result.ERROR_ABORT, null, null));
                }
                return;
            }
            Delegate_ProjectTeamRoleEdit del = doProjectTeamRoleEdit;
            del.BeginInvoke(projectReference, uid, role_id, (IAsyncResult ar) => {
                try {
                    ResultInfo res = del.EndInvoke(ar);
                    if (answer != null) {
                        RevisionControl.workersQueue.AddAnswer(() => answer(res));
                    }
                } catch (Exception e) {
                    Log.Write(e.ToString());
                    if (answer != null) {
                        RevisionControl.workersQueue.AddAnswer(() => answer(new ResultInfo(Result.ERROR_ABORT, e.Message, e)));
                    }
                }
            }, null);
        }
        /// <summary>
        /// Sends the project's bucket name and the member uid to projectTeamRoleDelete; the reply
        /// body is not read.
        /// </summary>
        private static ResultInfo doProjectTeamRoleDelete(ProjectReference projectReference, string uid) {
            return Try(() => {
                ResultInfo res;
                LitJson.JsonData data = Web.Request(Web.Methods.projectTeamRoleDelete, out res,
                    Web.PROJECT_ID_TAG, projectReference.BucketName,
                    "member_id", uid
                );
                return res;
            }, "doProjectTeamRoleDelete");
        }
        public static void Request_ProjectTeamRoleDelete(ProjectReference projectReference, string uid, Action<ResultInfo> answer) {
            if (!projectReference.IsCloudProject()) {
                if (answer != null) {
                    answer(new ResultInfo(Result.ERROR_ABORT, null, null));
                }
                return;
            }
            Delegate_ProjectTeamRoleDelete del = doProjectTeamRoleDelete;
            del.BeginInvoke(projectReference, uid, (IAsyncResult ar) => {
                try {
                    ResultInfo res = del.EndInvoke(ar);
                    if (answer != null) {
                        RevisionControl.workersQueue.AddAnswer(() => answer(res));
                    }
                } catch (Exception e) {
                    Log.Write(e.ToString());
                    if (answer != null) {
                        RevisionControl.workersQueue.AddAnswer(() => answer(new ResultInfo(Result.ERROR_ABORT, e.Message, e)));
                    }
                }
            }, null);
        }
        /// <summary>
        /// Reads a project's team into the caller's list. byLicense selects projectFullTeam instead
        /// of projectTeam, and entries are taken from the reply's "entities" array. A reply without
        /// an "entities" array, or a failed request, adds nothing and returns the result code.
        /// </summary>
        private static Result doProjectTeam(ProjectReference projectReference, bool all, bool byLicense, List<ralveto.Project.TeamUser> team) {
            return Try(() => {
                Result res;
                LitJson.JsonData data = Web.Request(byLicense ? Web.Methods.projectFullTeam : Web.Methods.projectTeam, out res,
                    Web.PROJECT_ID_TAG, projectReference.BucketName
                );
                LitJson.JsonData data2;
                if (res == Result.OK && data != null && data.TryGetValue("entities", out data2) && data2.IsArray) {
                    var count = data2.Count;
                    for (int i = 0; i < count; ++i) {
                        var it = new ralveto.Project.TeamUser(data2[i]);
                        // With all false only users passing IsValid are added; with all true every
                        // entry is kept.
                        if (all || it.IsValid()) {
                            team.Add(it);
                        }
                    }
                }
                return res;
            }, "doProjectTeam");
        }
        /// <summary>
        /// all defaults to false, so only valid members are listed unless the caller asks for every
        /// entry.
        /// </summary>
        public static void Request_ProjectTeam(ProjectReference projectReference, Action<Result, ProjectReference, List<ralveto.Project.TeamUser>> answer, bool all = false) {
            if (!projectReference.IsCloudProject()) {
                if (answer != null) {
                    answer(Result.ERROR_ABORT, projectReference, null);
                }
                return;
            }
            List<ralveto.Project.TeamUser> team = new List<ralveto.Project.TeamUser>();
            Delegate_ProjectTeam del = doProjectTeam;
            // UserHelper.useLic is read here on the calling thread and passed as byLicense, so a
            // later change to it does not affect this request.
            del.BeginInvoke(projectReference, all, UserHelper.useLic, team, (IAsyncResult ar) => {
                try {
                    Result res = del.EndInvoke(ar);
                    if (answer != null) {
                        RevisionControl.workersQueue.AddAnswer(() => answer(res, projectReference, team));
                    }
                } catch (Exception e) {
                    Log.Write(e.ToString());
                    if (answer != null) {
                        // On an exception the answer still gets the team list, possibly partly
                        // filled, unlike the non-cloud case, which passes null.
                        RevisionControl.workersQueue.AddAnswer(() => answer(Result.ERROR_ABORT, projectReference, team));
                    }
                }
            }, null);
        }
        /// <summary>
        /// Reads the current user's licences from the server into UserInfo.CurrentUser (SetLicenses) and answers on
        /// the answers queue.
        /// </summary>
        public static void UpdateUserLicensesAsync(Action<Result> answer) {
            // Func<Result> wrapping the request so it can be started with BeginInvoke; the
            // licences are stored only when the request succeeded, data is non-null and a current
            // user exists, yet the Result is returned in every case.
            Func<Result> del = () => Try(() => {
                Result res;
                LitJson.JsonData data = Web.Request(Web.Methods.userLicenses, out res);
                if (res == Result.OK && data != null && vim.UserInfo.CurrentUser != null) {
                    vim.UserInfo.CurrentUser.SetLicenses(data);
                }
                return res;
            }, "UpdateUserLicenses");
            // Unlike the Request_ methods, the catch only replaces the result, and answer is
            // queued from one place for both success and failure.
            del.BeginInvoke((IAsyncResult ar) => {
                Result res;
                try {
                    res = del.EndInvoke(ar);
                } catch (Exception e) {
                    Log.Write(e.ToString());
                    res = Result.ERROR_ABORT;
                }
                if (answer != null) {
                    RevisionControl.workersQueue.AddAnswer(() => answer(res));
                }
            }, null);
        }
        /// <summary>
        /// Every user of a licence's team (valid or not), from its "entities" array; answers on the answers queue.
        /// </summary>
        public static void GetLicenseTeam(int licenseId, Action<Result, List<ralveto.Project.TeamUser>> answer) {
            // The list is created before the worker starts and captured by both lambdas, so the
            // answer receives the same list the worker filled.
            List<ralveto.Project.TeamUser> team = new List<ralveto.Project.TeamUser>();
            Func<Result> del = () => Try(() => {
                Result res;
                LitJson.JsonData data = Web.Request(Web.Methods.licenseGetTeam, out res,
                    Web.LICENSE_ID_TAG, licenseId.ToString()
                );
                LitJson.JsonData data2;
                // Unlike doProjectTeam, every entry is added with no IsValid filter; without an
                // "entities" array in the reply the list stays empty.
                if (res == Result.OK && data != null && data.TryGetValue("entities", out data2) && data2.IsArray) {
                    for (int i = 0; i < data2.Count; ++i) {
                        team.Add(new ralveto.Project.TeamUser(data2[i]));
                    }
                }
                return res;
            }, "GetLicenseTeam");
            del.BeginInvoke((IAsyncResult ar) => {
                Result res;
                try {
                    res = del.EndInvoke(ar);
                } catch (Exception e) {
                    Log.Write(e.ToString());
                    res = Result.ERROR_ABORT;
                }
                if (answer != null) {
                    // On an exception the result is ERROR_ABORT, but the list is still passed,
                    // holding whatever was added before the failure.
                    RevisionControl.workersQueue.AddAnswer(() => answer(res, team));
                }
            }, null);
        }
        /// <summary>
        /// Reads a project's full licence-based team: doProjectTeam is called with all and
        /// byLicense both true, whatever UserHelper.useLic says, so every entry from
        /// projectFullTeam is returned, valid or not.
        /// </summary>
        public static void Request_LicenseTeam(ProjectReference projectReference, Action<Result, ProjectReference, List<ralveto.Project.TeamUser>> answer) {
            if (!projectReference.IsCloudProject()) {
                if (answer != null) {
                    answer(Result.ERROR_ABORT, projectReference, null);
                }
                return;
            }
            List<ralveto.Project.TeamUser> team = new List<ralveto.Project.TeamUser>();
            Delegate_ProjectTeam del = doProjectTeam;
            del.BeginInvoke(projectReference, true, true, team, (IAsyncResult ar) => {
                try {
                    Result res = del.EndInvoke(ar);
                    if (answer != null) {
                        RevisionControl.workersQueue.AddAnswer(() => answer(res, projectReference, team));
                    }
                } catch (Exception e) {
                    Log.Write(e.ToString());
                    if (answer != null) {
                        RevisionControl.workersQueue.AddAnswer(() => answer(Result.ERROR_ABORT, projectReference, team));
                    }
                }
            }, null);
        }
        /// <summary>
        /// Invites a list of emails to a project with one role, serializing the emails to a JSON
        /// array for the invitations parameter. The reply is parsed whenever it is non-null, even
        /// when the result is not OK, filling the caller's result with the link, slot counts and
        /// per-email outcomes.
        /// </summary>
        private static ResultInfo doProjectTeamRoleInvite(ProjectReference projectReference, IList<string> emails, int role_id, ProjectTeamRoleInviteResult result) {
            return Try(() => {
                ResultInfo res;
                LitJson.JsonData data = Web.Request(Web.Methods.projectTeamRoleInvite, out res,
                    Web.PROJECT_ID_TAG, projectReference.BucketName,
                    "role_id", role_id.ToString(),
                    "invitations", LitJson.JsonMapper.ToJson(emails)
                );
                if (data != null) {
                    // link, slots_busy and slots_total are written straight into the result's
                    // fields; a missing "slots" object leaves both counts untouched.
                    data.TryGetValue("link", out result.link);
                    LitJson.JsonData data1;
                    if (data.TryGetValue("slots", out data1)) {
                        data1.TryGetValue("busy", out result.slots_busy);
                        data1.TryGetValue("total", out result.slots_total);
                    }
                    // Reads one category array from the reply and adds a Member per entry,
                    // carrying that category, its email and its numeric code turned into a Result
                    // by Web.convertResult. A missing or empty array adds nothing.
                    Action<string, ProjectTeamRoleInviteResult.Member.Category> act = (string key, ProjectTeamRoleInviteResult.Member.Category category) => {
                        LitJson.JsonData data2;
                        if (!data.TryGetValue(key, out data2) || data2.Count == 0) {
                            return;
                        }
                        foreach (LitJson.JsonData it in data2) {
                            var member = new ProjectTeamRoleInviteResult.Member();
                            member.category = category;
                            it.TryGetValue("email", out member.email);
                            int code = 0;
                            it.TryGetValue("code", out code);
                            member.result = Web.convertResult(code);
                            result.members.Add(member);
                        }
                    };
                    // Categories are appended in this fixed order, so result.members lists
                    // invited, then added, then guests, then changed members.
                    act("invited", ProjectTeamRoleInviteResult.Member.Category.Invited);
                    act("added", ProjectTeamRoleInviteResult.Member.Category.Added);
                    act("guests", ProjectTeamRoleInviteResult.Member.Category.Guests);
                    act("changed", ProjectTeamRoleInviteResult.Member.Category.Changed);
                }
                return res;
            }, "doProjectTeamRoleInvite");
        }
        public static void Request_ProjectTeamRoleInvite(ProjectReference projectReference, IList<string> emails, int role_id, Action<ResultInfo, ProjectTeamRoleInviteResult> answer) {
            if (!projectReference.IsCloudProject()) {
                if (answer != null) {
                    answer(new ResultInfo(Result.ERROR_ABORT, null, null), null);
                }
                return;
            }
            // The result object is shared with the worker; the answer receives it on a normal
            // return and null if the call threw.
            ProjectTeamRoleInviteResult result = new RevisionControl.ProjectTeamRoleInviteResult();
            Delegate_ProjectTeamRoleInvite del = doProjectTeamRoleInvite;
            del.BeginInvoke(projectReference, emails, role_id, result, (IAsyncResult ar) => {
                try {
                    ResultInfo res = del.EndInvoke(ar);
                    if (answer != null) {
                        RevisionControl.workersQueue.AddAnswer(() => answer(res, result));
                    }
                } catch (Exception e) {
                    Log.Write(e.ToString());
                    if (answer != null) {
                        RevisionControl.workersQueue.AddAnswer(() => answer(new ResultInfo(Result.ERROR_ABORT, e.Message, e), null));
                    }
                }
            }, null);
        }
        /// <summary>
        /// Single-email invite used when UserHelper.useLic is off: it posts the project under
        /// "pid", the email and the numeric access level. It builds no messages, so the answer's
        /// message list is always null on this path.
        /// </summary>
        private static ProjectTeamInviteResult doProjectTeamInvite(ProjectReference projectReference, string email, ProjectAccess access) {
            var resinfo = Try(() => {
                ResultInfo res;
                LitJson.JsonData data = Web.Request(Web.Methods.projectTeamInvite, out res,
                    "pid", projectReference.BucketName,
                    "email", email,
                    "accessLevel", ((int)access).ToString()
                );
                if (res.res == Result.OK && data != null) {
                }
                return res;
            }, "doProjectTeamInvite");
            return new ProjectTeamInviteResult() {
                res = resinfo,
                messages = null
            };
        }
        /// <summary>
        /// Turns one reply array into a single readable line and appends it to messages4. Each
        /// entry's "user" is named by User.GetFullName, falling back to its "email", and quoted;
        /// names are joined by ", ". text1 goes before the names when text1IsPrefix is true and
        /// after them otherwise, and text2 always comes last. Example: guests Ann and Bob with
        /// prefix P and suffix S give "P 'Ann', 'Bob' S".
        /// </summary>
        private static void processList(string key, LitJson.JsonData data, string text1, string text2, bool text1IsPrefix, List<string> messages4) {
            LitJson.JsonData arr;
            // A missing key or an empty array adds nothing at all, not even the padding entries.
            if (!data.TryGetValue(key, out arr) || arr.Count == 0) {
                return;
            }
            var sb = new System.Text.StringBuilder();
            if (text1IsPrefix && !string.IsNullOrEmpty(text1)) {
                sb.Append(text1);
                sb.Append(' ');
            }
            bool first = true;
            foreach (LitJson.JsonData it in arr) {
                if (first) {
                    first = false;
                } else {
                    sb.Append(", ");
                }

                LitJson.JsonData user;
                if (it.TryGetValue("user", out user)) {
                    string name = User.GetFullName(user);
                    // The email is only looked up when the full name is empty; when both are
                    // missing the entry is logged and contributes no name.
                    if (string.IsNullOrEmpty(name) && !user.TryGetValue("email", out name)) {
                        Log.Write("user without name & email");
                    } else {
                        sb.AppendFormat("'{0}'", name);
                    }
                }
            }
            if (!text1IsPrefix && !string.IsNullOrEmpty(text1)) {
                sb.Append(' ');
                sb.Append(text1);
            }
            if (!string.IsNullOrEmpty(text2)) {
                sb.Append(' ');
                sb.Append(text2);
            }
            // Each message takes four slots: the text followed by three nulls. This matches the
            // overflow case in doProjectTeamInvite2, which fills the same four slots with text,
            // link, link label and closing text.
            messages4.Add(sb.ToString());
            messages4.Add(null);
            messages4.Add(null);
            messages4.Add(null);
        }
        /// <summary>
        /// Fallback localizer used when getLocalizedText is unset; it returns the enum member's
        /// name, so LocalizedId.TeamInviteAdded gives "TeamInviteAdded".
        /// </summary>
        static string GetLocalizedText(LocalizedId id) {
            return id.ToString();
        }
        /// <summary>
        /// Licence-based invite. jEmails is JSON text, sent as is in the invitations parameter
        /// along with the numeric access level; the reply is turned into ready-made message lines
        /// in ret.messages.
        /// </summary>
        private static ProjectTeamInviteResult doProjectTeamInvite2(ProjectReference projectReference, string jEmails, ProjectAccess access) {
            ProjectTeamInviteResult ret = new ProjectTeamInviteResult();
            ret.res = Try(() => {
                ResultInfo res;
                int nEmails = 0;
                string jCopy = jEmails;
                // The JSON is parsed only to count the invitees for the overflow message. ToObject
                // throws on malformed JSON, ending the call before any request is sent.
                var jTemp = LitJson.JsonMapper.ToObject(jEmails);
                nEmails = jTemp.Count;
                LitJson.JsonData data = Web.Request(Web.Methods.projectTeamInvite2, out res,
                    "pid", projectReference.BucketName,
                    "invitations", jEmails,
                    "access", ((int)access).ToString()
                );
                if (data != null) {
                    int slots_busy = 0;
                    // Both counts stay 0 when the reply has no "slots" object.
                    int slots_total = 0;
                    {
                        LitJson.JsonData data1;
                        if (data.TryGetValue("slots", out data1)) {
                            data1.TryGetValue("busy", out slots_busy);
                            data1.TryGetValue("total", out slots_total);
                        }
                    }
                    // getLocalizedText is filled lazily with the enum-name fallback, so the calls
                    // below never go through a null delegate.
                    if (getLocalizedText == null) {
                        getLocalizedText = GetLocalizedText;
                    }
                    // A non-null reply always yields a message list, which stays empty when the
                    // result is neither OK nor ERROR_INVITE_MORE_LICENCES; a null reply leaves
                    // messages null.
                    ret.messages = new List<string>();
                    if (res.res == Result.OK) {
                        processList("invited", data, getLocalizedText(LocalizedId.TeamInviteInvited), string.Empty, false, ret.messages);
                        // The team-size text is formatted with slots_busy as {0} and slots_total
                        // as {1} and is appended after the line for added members.
                        var text2 = string.Format(getLocalizedText(LocalizedId.TeamInviteTeamSize), slots_busy, slots_total);
                        processList("added", data, getLocalizedText(LocalizedId.TeamInviteAdded), text2, false, ret.messages);
                        processList("guests", data, getLocalizedText(LocalizedId.TeamInviteGuest1), getLocalizedText(LocalizedId.TeamInviteGuest2), true, ret.messages);
                    } else if (res.res == Result.ERROR_INVITE_MORE_LICENCES) {
                        // When more licences are needed, one overflow message is built with
                        // slots_busy, slots_total, the invitee count and the raw jEmails text as
                        // format arguments {0} to {3}.
                        var sb = new System.Text.StringBuilder();
                        sb.AppendFormat(
                            getLocalizedText(LocalizedId.TeamInviteLicenseOverflow),
                            slots_busy,
                            slots_total,
                            nEmails,
                            jCopy
                        );
                        // The reply's link is wrapped in a userAuthAndRedirect request string that
                        // passes it as the url parameter, and the four slots are filled in order:
                        // message, link, link label, closing text.
                        string link = string.Empty;
                        data.TryGetValue("link", out link);
                        link = Web.MakeRequestString(Web.Methods.userAuthAndRedirect, true, new string[] { "url", link });
                        ret.messages.Add(sb.ToString());
                        ret.messages.Add(link);
                        ret.messages.Add(getLocalizedText(LocalizedId.TeamInviteLinkToManage));
                        ret.messages.Add(").");
                    }
                }
                return res;
            }, "doProjectTeamInvite2");
            return ret;
        }
        public static void Request_ProjectTeamInvite(ProjectReference projectReference, string email, ProjectAccess access, Action<ResultInfo, List<string>> answer) {
            if (!projectReference.IsCloudProject()) {
                if (answer != null) {
                    answer(new ResultInfo(Result.ERROR_ABORT, null, null), null);
                }
                return;
            }
            // The invite method is picked by UserHelper.useLic when the request starts. Both share
            // one signature, but doProjectTeamInvite reads the string argument as a single email
            // and doProjectTeamInvite2 reads it as JSON email text.
            Delegate_ProjectTeamInvite del = UserHelper.useLic ? new Delegate_ProjectTeamInvite(doProjectTeamInvite2) : new Delegate_ProjectTeamInvite(doProjectTeamInvite);
            del.BeginInvoke(projectReference, email, access, (IAsyncResult ar) => {
                ProjectTeamInviteResult ret;
                try {
                    ret = del.EndInvoke(ar);
                } catch (Exception e) {
                    Log.Write(e.ToString());
                    // A thrown exception becomes ERROR_ABORT with its message but no exception
                    // object, and no messages.
                    ret = new RevisionControl.ProjectTeamInviteResult() { res = new ResultInfo(Result.ERROR_ABORT, e.Message, null) };
                }
                if (answer != null) {
                    // ret.res and ret.messages are read only after the call has ended; messages
                    // may be null.
                    RevisionControl.workersQueue.AddAnswer(() => answer(ret.res, ret.messages));
                }
            }, null);
        }
        /// <summary>
        /// Shares the project, named by bucket name under "pid", with the member given by member_id
        /// through projectShare; only the ResultInfo is returned.
        /// </summary>
        private static ResultInfo doProjectTeamShare(ProjectReference projectReference, string member_id) {
            return Try(() => {
                ResultInfo res;
                LitJson.JsonData data = Web.Request(Web.Methods.projectShare, out res,
                    "pid", projectReference.BucketName,
                    "member_id", member_id
                );
                return res;
            }, "doProjectTeamShare");
        }
        public static void Request_ProjectTeamShare(ProjectReference projectReference, string member_id, Action<ResultInfo> answer) {
            if (!projectReference.IsCloudProject()) {
                if (answer != null) {
                    answer(new ResultInfo(Result.ERROR_ABORT, null, null));
                }
                return;
            }
            Delegate_ProjectTeamShare del = doProjectTeamShare;
            del.BeginInvoke(projectReference, member_id, (IAsyncResult ar) => {
                // ret is always assigned by EndInvoke or by the catch, so the answer is queued
                // exactly once for either outcome.
                ResultInfo ret = new ResultInfo();
                try {
                    ret = del.EndInvoke(ar);
                } catch (Exception e) {
                    Log.Write(e.ToString());
                    ret = new ResultInfo(Result.ERROR_ABORT, e.Message, null);
                }
                if (answer != null) {
                    RevisionControl.workersQueue.AddAnswer(() => answer(ret));
                }
            }, null);
        }
        /// <summary>
        /// Changes a member's access level. With UserHelper.useLic the member and access go as
        /// separate parameters to projectTeamEditAccess2; otherwise a one-element "rights" JSON
        /// array is built by string concatenation. Example: uid "42" and access value 2 give
        /// [{"id":42,"accesslevel":2}]; the uid goes in unquoted, so it has to be numeric text for
        /// the JSON to be valid.
        /// </summary>
        private static Result doProjectTeamEditAccess(ProjectReference projectReference, string uid, ProjectAccess access) {
            return Try(() => {
                Result res;
                LitJson.JsonData data = null;
                if (UserHelper.useLic) {
                    data = Web.Request(Web.Methods.projectTeamEditAccess2, out res,
                        Web.PROJECT_ID_TAG, projectReference.BucketName,
                        "member_id", uid,
                        "access", ((int)access).ToString()
                    );
                } else {
                    data = Web.Request(Web.Methods.projectTeamEditAccess, out res,
                        Web.PROJECT_ID_TAG, projectReference.BucketName,
                        "rights", "[{\"id\":" + uid + ",\"accesslevel\":" + ((int)access) + "}]"
                    );
                }
                if (res == Result.OK && data != null) {
                }
                return res;
            }, "doProjectTeamEditAccess");
        }
    }
}
