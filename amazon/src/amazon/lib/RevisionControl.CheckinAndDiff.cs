/*
 * Implements the check-in, revert, conflict, removal, log, diff and unlock operations of the
 * revision-control facade, along with the private commit pipeline behind them. Most public methods
 * delegate: Checkin calls Commit, Revert and ResolveConflict call Update with a chosen mode, and
 * OverwriteProject runs UpdateProject2 in replace mode and then commits the same opened project.
 * PutProject is the core commit step. It checks the local revision against the shared
 * S3Sample.RemoteHeader, turns changed entry names into scene-change flags, uploads scenes through
 * PutScene, commits the remaining files, and then calls FinishingProject to write the new revision
 * header and the local params. Diff methods compare two remote revisions, a loaded local scene
 * against its remote vim table, or two scene files read from disk. Outcomes travel as Result or
 * ResultInfo codes, and the code returns early on negative values; error text goes into the static
 * ErrorMessage and StackTrace members.
 */
using ralveto;
using ralveto.scene;
using Aliyun.OSS;
using ICSharpCode.SharpZipLib.Core;
using LitJson;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using amazon.lib.difference;
using System.Text;

namespace amazon.lib
{
    using BelbevikTuple = System.Tuple<
                                System.Func<ralveto.scene.Scene, System.DateTime, BelbevikProgressArgs, ralveto.scene.Scene>,
                                ralveto.ProjectReference,
                                string,
                                string,
                                System.DateTime
                                >;
    public static partial class RevisionControl
    {
        #region APIs
        /// <summary>
        /// Commits the project at projectPath with the comment "New". It passes no ticket and no
        /// opened project, and forwards licenseId to Commit.
        /// </summary>
        public static ResultInfo Checkin (string projectPath, string licenseId, bool sendStats = true, bool showShare = false)
        {
            // SendStatistics is a static property, so this setting stays in effect for later
            // operations until another Checkin changes it.
            SendStatistics = sendStats;
            return Commit(projectPath, true, "New", null, null, licenseId);
        }

        /// <summary>
        /// Revert changes made to the project..
        /// </summary>
        /// <param name="projectPath"></param>
        /// <returns></returns>
        public static Result Revert (string projectPath, ITicket ticket)
        {
            // Revert is only an Update call in UpdateMode.Revert; all the work happens inside
            // Update.
            return Update (projectPath, ticket, UpdateMode.Revert);
        }

        public static Result ResolveConflict (string projectPath, ITicket ticket, bool bUseMine)
        {
            // bUseMine set to true selects ConflictUseMine and false selects ConflictUseYours;
            // Update then applies the chosen side.
            return Update (projectPath, ticket, bUseMine ? UpdateMode.ConflictUseMine : UpdateMode.ConflictUseYours);
        }

        /// <summary>
        /// Replaces the local copy from the server and then commits on top of it. Both steps share
        /// a single "Sync" progress object.
        /// </summary>
        public static Result OverwriteProject (string projectPath, ITicket ticket)
        {
            var progress = new BelbevikProgressArgs("Sync");
            var projectReference = new ProjectReference(projectPath);
            // The two child progress weights add up to 1: 0.1 goes to the update and 0.9 to the
            // commit.
            float scaleUpdate = 0.1f;
            float scaleCommit = 0.9f;
            ResultInfo res;
            // The project opened by the update is handed straight to Commit, so the commit works
            // on the freshly replaced copy. The using block disposes of it only after both steps
            // are done.
            using (var project = UpdateProject2(projectReference, out res, ticket, null, UpdateMode.ReplaceLocalCopy, -1, progress.Child(scaleUpdate, "update", 1f))) {
                // A negative update result returns before anything is committed.
                if (res.res < 0)
                    return res.res;
                // Only the Result part of Commit's ResultInfo is returned to the caller.
                return Commit(projectPath, false, string.Empty, ticket, project, null, progress.Child(scaleCommit, "commit", 1f), true).res;
            }
        }

        /// <summary>
        /// Archives the remote project, falling back to a hard remove, and then clears local
        /// caches. The remote part runs only when BucketName is set, and the local part runs only
        /// when FilePath is set.
        /// </summary>
        public static ResultInfo RemoveProject(ProjectReference reference)
        {
            var infoRes = Try(() => {
                User user;
                User.GetUser(out user);
                Start(user, "delete project", reference.BucketName);
                // res starts as Ok, so a reference with an empty BucketName skips all remote work
                // and still reports Ok.
                var res = ResultInfo.Ok;
                BelbevikProjectInfo header = null;
                if (!string.IsNullOrEmpty(reference.BucketName))
                {
                    try
                    {
                        // If GetHeader throws, the exception is only logged. res is still Ok in
                        // that case, so the archive request below is still sent.
                        res = BelbevikProject.GetHeader(reference, out header);
                    } catch (Exception e) {
                        Log.Write("ERROR : RemoveProject.project.get: {0}", e.Message);
                    }
                    if (res.res == Result.OK)
                    {
                        res = Web.TryWithHandle500(() => {
                            ResultInfo resultInfo;
                            try {
                                // Archiving is tried first. A WebException with ProtocolError
                                // status (an HTTP error response) falls back to projectRemove, and
                                // any other network failure is rethrown.
                                Web.Request(Web.Methods.projectArchive, out resultInfo, Web.PROJECT_ID_TAG, reference.BucketName);
                            } catch (System.Net.WebException e) {
                                if (e.Status == System.Net.WebExceptionStatus.ProtocolError) {
                                    Web.Request(Web.Methods.projectRemove, out resultInfo, Web.PROJECT_ID_TAG, reference.BucketName);
                                }
                                else
                                    throw;
                            }
                            return resultInfo;
                        }, "projectRemove");
                    }
                    // Both plain OK and ARCHIVE_SUCCESS count as success and mark the project as
                    // archived in the local project list.
                    if (res.res == Result.OK || res.res == Result.ARCHIVE_SUCCESS)
                    {
                        projectsListDoArchiveProject(reference.BucketName);
                    }
                }
                // Local caches are cleared whenever a file path is set, whatever the remote
                // outcome was.
                if (!string.IsNullOrEmpty(reference.FilePath))
                {
                    ClearCaches(reference);
                }
                return res;
            }, "RemoveProject");
            return infoRes;
        }
        
        ///<summary> Show project's logs </summary>
        public static ResultInfo ShowLog(ITicket ticket, string bucketName)
        {
            var infoRes = Try(() => {
                List<amazon.lib.db.ProjectRevJson> bucketKeys;
                int total = 0;
                // Asks for the revision list starting at 0 with a limit of 99999, so the history
                // normally comes back in a single page.
                var res = BelbevikProject.updateV4_RequestPage(bucketName, Web.Methods.projectGetRevisions, 0, 99999, 0, ref total, out bucketKeys);
                if (!res.IsOk || bucketKeys == null)
                    return res;

                var sb = new StringBuilder();

                // The first listed revision gets the highest number. For example, three revisions
                // are printed with indices 2, 1 and 0 in list order.
                int i = bucketKeys.Count-1;
            
                foreach (var k in bucketKeys)
                {
                    var short_date = DateTime.Now;
                    string user; string msg = string.Empty; string projVer;

                    user = k.author.fullname;

                    var unkn = "unkn";
                    projVer = unkn;
                    // revision contains valid-format desc
                    msg = k.description;

                    RevisionDesc desc;
                    // If the description holds structured revision parameters, the message becomes
                    // the formatted size, a comma and the embedded description, and the version
                    // comes from the parsed desc. Otherwise the raw description stays as the
                    // message and the version comes from project_version.
                    if (BelbevikProject.readParamsFromDesc(msg, out desc))
                    {
                        // The shared builder is emptied before appendSizeString writes into it,
                        // because it is reused for the log line below.
                        sb.Length = 0;
                        msg = Log.appendSizeString(sb, desc.size) + "," + desc.description;
                        projVer = desc.projectVersion;
                    }
                    else
                    {
                        try
                        {
                            projVer = k.project_version;
                        } catch (KeyNotFoundException) {
                        }
                    }
                    string client = unkn;
                    
                    // created is parsed with the invariant culture. If parsing fails, TryParse
                    // sets short_date to DateTime.MinValue.
                    DateTime.TryParse(k.created, CultureInfo.InvariantCulture, DateTimeStyles.None, out short_date);
                
                    ///display each project's revision
                    sb.Length = 0;

                    // Each log line is a space followed by fields separated by non-breaking spaces
                    // (U+00A0): index, author, local time and project version. A ",msg:" suffix is
                    // added when a message exists.
                    sb.Append(" ");
                    sb.Append('\u00A0');
                    sb.Append(i--);
                    sb.Append('\u00A0');
                    // A null author is printed as "<unknown> ".
                    sb.Append(user == null ? "<unknown> " : user);
                    sb.Append('\u00A0');
                    sb.Append(short_date.ToLocalTime());
                    sb.Append('\u00A0');
                    sb.Append(projVer);

                    if (!string.IsNullOrEmpty(msg))
                    {
                        sb.Append(",msg:");sb.Append(msg);
                    }
                    Log.Write("{0}", sb.ToString());
                }
                // An empty revision list also returns Ok, with nothing logged.
                return ResultInfo.Ok;
            }, "ShowLog"); 
            return infoRes;
        }
        ///<summary> Show project-revision2 differences from revision1 </summary>
        ///<param name="ticket"> user-ticket </param>
        ///<param name="bucketName"> project's bucketName/projectName </param>
        ///<param name="revA"> 1st revision </param>
        ///<param name="revB"> 2nd revision </param>
        ///<returns> differences report</returns>
        public static IDictionary<string, ralveto.difference.Changes> ShowDiff(ITicket ticket, string bucketName, int revA, int revB)
        {
            // Compares two remote revisions and prints each category's changes. The returned map
            // stays null if the body stops before ProcessExisting runs its callback.
            User user = null;
            IDictionary<string, ralveto.difference.Changes> categoryMap = null;
            Try(() => {
                var progress = new BelbevikProgressArgs("ShowDiff");
                Log.StartCounting();
                var date = DateTime.Now;
                var ms = new MemoryStream();
                // bucketName is passed both as the path and as the second argument of Create.
                var project = BelbevikProject.Create (bucketName, bucketName, FileAccess.ReadWrite);

                // The user lookup is scoped to the project's bucket, and a negative result ends
                // the body at once.
                var getUserres = User.GetUser(null, out user, true, project.Params.bucketName);
                if (getUserres < 0)
                    return getUserres;

                var res = Result.OK;
                // ProcessExisting with ConnectBoth runs the callback below, and only the Result
                // part of its ResultInfo is kept.
                res = S3Sample.ProcessExisting(user, project, () => {
                    var remoteHeader = S3Sample.RemoteHeader;
                    // Categories are cleaned and a new map is created, so each call builds its
                    // report from empty.
                    project.CleanCategories();
                    categoryMap = new Dictionary<string, ralveto.difference.Changes>();
                    // Miscellaneous files are compared first, and a negative result stops before
                    // the scenes are compared.
                    res = MiscFilesDiff(revA, revB, categoryMap);
                    if (res < 0)
                        return new ResultInfo (res, null, null);

                    // If ScenesDiff returns NO_CHANGES, res keeps the misc-file result; any other
                    // scene result replaces it.
                    var res_scenes = ScenesDiff(project, revA, revB, ref categoryMap);
                    if (res_scenes != Result.NO_CHANGES)
                        res = res_scenes;

                    return new ResultInfo(res, null, null);
                }, S3Sample.ProcessFlags.ConnectBoth, true, null, "ShowDiff").res;
                // Printing happens after ProcessExisting returns, using whatever the callback put
                // into categoryMap.
                foreach (var s in categoryMap) {
                    difference.Utils.PrintCatDiffs (s.Key, s.Value);
                }
                return Result.OK;
            });
            return categoryMap;
        }
        ///<summary> Show Scene-revision2 differences from revision1 </summary>
        #region ShowDiff()
        public static IDictionary<string, ralveto.difference.Changes> ShowDiff (ITicket ticket, ralveto.Project project, string vimName, out Result res, string[] chunks = null)
        {
            // Compares the loaded local scene with the remote vim table of vimName. When chunks is
            // given, only one chunk is compared: chunks[0] is the id fetched from the remote
            // database, and chunks[1] is the id of the local chunk in the scene. project must be a
            // BelbevikProject, because the as-cast yields null otherwise.
            var belbevikProject = project as BelbevikProject;
            IDictionary<string, ralveto.difference.Changes> categoryMap = null;
            res = Result.OK;
            User user;
            res = User.GetUser(null, out user, true, project.Params.bucketName);
            if (res < 0)
                return null;

            Start (user, "show diff", null);
            // Turns off writing chunks as ids in the Belbevik serializer before the scene is
            // loaded and serialized.
            Belbevik.SetWriteChunksAsId(false);
            DateTime date = DateTime.Now;
            var cb = new BelbevikProgressArgs ("LoadScene");
            var scene = belbevikProject.LoadScene (vimName, ref date, cb);
            // If the scene cannot be loaded, the method returns null and res still holds the
            // GetUser result.
            if (scene == null || !scene.IsLoaded)
                return null;
            string vimTableRevA = null;
            ulong? revA;
            long sizeRevA;
            DateTime lastModifiedRevA;
            // Fetches the remote vim table text of the scene, together with its revision, size and
            // last-modified time.
            res = belbevikProject.LoadVimTableRemoteCopy (vimName, out vimTableRevA, out revA, out sizeRevA, out lastModifiedRevA);
            if (chunks != null) {
                ulong sceneChunkLocalCopy;
                VimTable srcTable = Belbevik.Deserialize<VimTable> (vimTableRevA);
                // chunks must have at least two entries. The first is parsed as the remote chunk
                // id and the second as the local chunk id.
                Extensions.tryParse(chunks[0], out sceneChunkLocalCopy);
                ulong chunkId;
                Extensions.tryParse (chunks[1], out chunkId);
                ralveto.scene.Chunk dstItem = scene.chunksHashMap[chunkId];
                var remoteChunk = new StringBuilder ();

                var localp = new List<string> ();
                var strs2 = new List<string> ();
                // localStr is the text form of the local chunk and becomes the local side of the
                // GetChanges call below.
                string localStr = difference.Utils.chunk2string (dstItem);
                localp.AddRange (difference.Utils.Split (dstItem));
                string strRemote = null;

                /// Scene
                string vimName2 = " ";
                try
                {
                    // Only materials, objects and lights are compared. Each branch fetches the
                    // chunk with the same id from its own database collection (Materials, Objects
                    // or Lights) and turns it into text the same way as the local chunk. Meshes,
                    // lightmap textures and all other kinds return null.
                    if (dstItem is ralveto.scene.Material)
                    {
                        vimName2 = " Material";
                        res = S3Sample.ProcessExisting(user, belbevikProject, () => {
                            ralveto.scene.Material mat;
                            // The id is formatted with the invariant culture, so the database key
                            // does not depend on the locale.
                            S3Sample.DBClient.GetChunk<ralveto.scene.Material>(sceneChunkLocalCopy.ToString(CultureInfo.InvariantCulture), out mat, "Materials");
                            strRemote = difference.Utils.chunk2string (mat);
                            strs2.AddRange (difference.Utils.Split (mat));
                            return new ResultInfo(Result.OK, null, null);
                        }, S3Sample.ProcessFlags.ConnectDB, true, null, null).res;
                    }
                    else if (dstItem is ralveto.scene.Object)
                    {
                        vimName2 = " Object";
                        res = S3Sample.ProcessExisting(user, belbevikProject, () => {
                            ralveto.scene.Object mat;
                            S3Sample.DBClient.GetChunk<ralveto.scene.Object>(sceneChunkLocalCopy.ToString(CultureInfo.InvariantCulture), out mat, "Objects");
                            strRemote = difference.Utils.chunk2string (mat);
                            strs2.AddRange (difference.Utils.Split (mat));
                            return new ResultInfo(Result.OK, null, null);
                        }, S3Sample.ProcessFlags.ConnectDB, true, null, null).res;
                    }
                    else if (dstItem is ralveto.scene.Light)
                    {
                        vimName2 = " Light";
                        res = S3Sample.ProcessExisting(user, belbevikProject, () => {
                            ralveto.scene.Light mat;
                            S3Sample.DBClient.GetChunk<ralveto.scene.Light>(sceneChunkLocalCopy.ToString(CultureInfo.InvariantCulture), out mat, "Lights");
                            strRemote = difference.Utils.chunk2string (mat);
                            strs2.AddRange (difference.Utils.Split (mat));
                            return new ResultInfo(Result.OK, null, null);
                        }, S3Sample.ProcessFlags.ConnectDB, true, null, null).res;
                    }
                    else if (dstItem is ralveto.scene.Mesh)
                    {
                        return null;
                    }
                    else if (dstItem is ralveto.scene.LightMapTexture)
                    {
                        return null;
                    }
                    else
                    {
                        return null;
                    }
                } catch (System.Net.WebException e) {
                    // Only WebException is caught here. Its message and stack trace are stored in
                    // the shared members before null is returned.
                    Log.Write ("Show diff : Error : [{0}]", e.Message);
                    ErrorMessage = e.Message;
                    StackTrace = e.StackTrace;
                    return null;
                }
                // A non-OK fetch result is logged and put into ErrorMessage as text, and null is
                // returned.
                if (res != Result.OK)
                {
                    Log.Write ("Show diff : Error : [{0}]", res);
                    ErrorMessage = res.ToString();
                    return null;
                }
                // Builds the map key. For example, a material with remote id 42 gets the key "
                // Material [42, 0]"; the second slot is always the literal "0".
                vimName2 +=  string.Format(" [{0}, {1}]", sceneChunkLocalCopy.ToString(CultureInfo.InvariantCulture), "0");
                // The remote text is the first argument and the local text the second, so the
                // changes read from remote to local.
                ralveto.difference.Changes scenechDiff = Belbevik.GetChanges (strRemote, localStr);
                // If neither deleted nor inserted is set, an empty map is returned instead of
                // null, which separates "no differences" from failure.
                if (scenechDiff.deleted == null && scenechDiff.inserted == null)
                    return new Dictionary<string, ralveto.difference.Changes>();
                categoryMap = new Dictionary<string, ralveto.difference.Changes>();
                categoryMap.Add (vimName2, scenechDiff);
            } else {
                // Whole-scene case: the serialized local scene is compared with the remote vim
                // table text. If an exception occurs, categoryMap stays null and the error is
                // recorded.
                string localValue = Belbevik.Serialize (scene);

                try {
                    Belbevik.GetChangedChunks (vimTableRevA, localValue, false, out categoryMap, null);
                } catch (Exception e) {
                    ErrorMessage = e.Message;
                    StackTrace = e.StackTrace;
                    Log.Write (e.Message);
                }
            }
            return categoryMap;
        }
        #endregion
        #region ShowSceneDiff2()
        /// <summary>
        /// Loads two scene files into new Scene2 objects, collects their chunks, and compares them
        /// with the overload below. Both loaded scenes are also returned through the out
        /// parameters.
        /// </summary>
        public static IDictionary<string, ralveto.difference.Changes> ShowSceneDiff2 (string sceneName1, string sceneName2, string vimName, out Result res, out ralveto.scene.Scene sceneA, out ralveto.scene.Scene sceneB, string[] chunks = null)
        {
            var scene1 = new Scene2 (null);
            var scene2 = new Scene2 (null);
            sceneA = scene1;
            sceneB = scene2;
			// Each file load gets half of the "LoadScene" progress.
			var progress = new BelbevikProgressArgs ("LoadScene");
			using (FileStream fs = File.OpenRead (sceneName1)) {
				// ErrorMessage takes the return value of each load, so after both loads it holds
				// the second load's value.
				ErrorMessage = scene1.LoadFromStream (fs, progress.Child (0.5f, "load scene1", 1f));
            }
            // Chunks are collected right after each load, before the comparison looks up chunks by
            // id.
            scene1.CollectChunks (null);
			using (FileStream fs = File.OpenRead (sceneName2)) {
				ErrorMessage = scene2.LoadFromStream (fs, progress.Child (0.5f, "load scene2", 1f));
            }
            scene2.CollectChunks (null);
            return ShowSceneDiff2 (scene1, scene2, vimName, out res, chunks);
        }
        /// <summary>
        /// Compares two scenes already in memory. Both must be Scene2 instances, because the
        /// as-casts give null otherwise.
        /// </summary>
        public static IDictionary<string, ralveto.difference.Changes> ShowSceneDiff2 (ralveto.scene.Scene sceneA, ralveto.scene.Scene sceneB, string vimName, out Result res, string[] chunks = null)
        {
            IDictionary<string, ralveto.difference.Changes> categoryMap = null;
            res = Result.OK;

            var scene1 = sceneA as Scene2;
            var scene2 = sceneB as Scene2;
            // Unlike the remote ShowDiff, both ids are looked up locally: chunks[0] in sceneA and
            // chunks[1] in sceneB.
            if (chunks != null) {
                ulong sceneChunkLocalCopy;
                Extensions.tryParse(chunks[0], out sceneChunkLocalCopy);
                ulong chunkId;
                Extensions.tryParse (chunks[1], out chunkId);
                ralveto.scene.Chunk dstItem = scene1.chunksHashMap[sceneChunkLocalCopy];
                         
                ralveto.scene.Chunk srcItem = scene2.chunksHashMap[chunkId];

                string localStr = difference.Utils.chunk2string (dstItem);

                string strRemote = null;

                /// Scene
                string vimName2 = " ";
                try
                {
                    // The kind of the sceneA chunk picks the branch, and the sceneB chunk is cast
                    // with as to that same kind before it is turned into text. Meshes, lightmap
                    // textures and other kinds return null.
                    if (dstItem is ralveto.scene.Material)
                    {
                        var src = srcItem as ralveto.scene.Material;
                        vimName2 = " Material";
                        strRemote = difference.Utils.chunk2string (src);
                    }
                    else if (dstItem is ralveto.scene.Object)
                    {
                        var src = srcItem as ralveto.scene.Object;
                        vimName2 = " Object";
                        strRemote = difference.Utils.chunk2string (src);
                    }
                    else if (dstItem is ralveto.scene.Light)
                    {
                        var src = srcItem as ralveto.scene.Light;
                        vimName2 = " Light";
                        strRemote = difference.Utils.chunk2string (src);
                    }
                    else if (dstItem is ralveto.scene.Mesh)
                    {
                        return null;
                    }
                    else if (dstItem is ralveto.scene.LightMapTexture)
                    {
                        return null;
                    }
                    else
                    {
                        return null;
                    }
                } catch (System.Net.WebException e) {
                    Log.Write ("Show diff : Error : [{0}]", e.Message);
                    ErrorMessage = e.Message;
                    StackTrace = e.StackTrace;
                    return null;
                }
                if (res != Result.OK)
                {
                    Log.Write ("Show diff : Error : [{0}]", res);
                    ErrorMessage = res.ToString();
                    return null;
                }
                // Uses the same key format as the remote diff, for example " Light [7, 0]" for id
                // 7 in sceneA.
                vimName2 +=  string.Format(" [{0}, {1}]", sceneChunkLocalCopy.ToString(CultureInfo.InvariantCulture), "0");
                // sceneA's text comes first and sceneB's second, so the changes read from A to B.
                ralveto.difference.Changes scenechDiff = Belbevik.GetChanges (localStr, strRemote);
                if (scenechDiff.deleted == null && scenechDiff.inserted == null)
                    return new Dictionary<string, ralveto.difference.Changes>();
                categoryMap = new Dictionary<string, ralveto.difference.Changes>();
                categoryMap.Add (vimName2, scenechDiff);
            } else {
                // Whole-scene case: both scenes are serialized and compared from A to B. If an
                // exception occurs, categoryMap stays null and the error is recorded.
                string localValue = Belbevik.Serialize (scene1);
                string remoteValue = Belbevik.Serialize (scene2);
                try {
                    Belbevik.GetChangedChunks (localValue, remoteValue, false, out categoryMap, null);
                } catch (Exception e) {
                    ErrorMessage = e.Message;
                    StackTrace = e.StackTrace;
                    Log.Write (e.Message);
                }
            }
            return categoryMap;
        }
        #endregion
        /// <summary>
        /// Reads a date from JSON that holds either a Unix time in seconds or a date string, and
        /// returns it in local time. Null or unparsable input returns default(DateTime).
        /// </summary>
        internal static DateTime getDate(JsonData jDate)
        {
            var date = new DateTime();
            if (jDate != null)
            {
                string str = jDate.ToString();
                double seconds;
                if (double.TryParse(str, out seconds))
                {
                    // The epoch DateTime has Kind Unspecified, which ToLocalTime treats as UTC, so
                    // the seconds are read as UTC. For example, 86400 is one day after the epoch,
                    // in UTC.
                    date = new DateTime(1970, 1, 1, 0, 0, 0, 0).AddSeconds(seconds).ToLocalTime();
                }
                else if (DateTime.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                {
                    // A parsed string is also converted with ToLocalTime. A string with no offset
                    // is therefore treated as UTC.
                    date = date.ToLocalTime();
                }
            }
            return date;
        }
        #region ListProjects()
        /// <summary>
        /// Wraps the full ListProjects overload and returns only the Result code of its ResultInfo.
        /// </summary>
        internal static ICollection<S3Sample.ProjectInfo> ListProjectsRes(ITicket ticket, int page, int commentsAtPage, out Result res, out int total, bool hideBadProjects)
        {
            ResultInfo resInfo;
            var lst = ListProjects (ticket, page, commentsAtPage, out resInfo, out total, hideBadProjects, null);
            res = resInfo.res;
            return lst;
        }
        public static ICollection<S3Sample.ProjectInfo> ListProjects(ITicket ticket, out ResultInfo res, bool hideBadProjects = true)
        {
            int total;
            // Passes page 0 and 0 items per page; the full overload decides what those values
            // mean.
            return ListProjects(ticket, 0, 0, out res, out total, hideBadProjects, null);
        }
        public static ICollection<S3Sample.ProjectInfo> ListProjects(ITicket ticket, int page, int commentsAtPage, out ResultInfo res, out int total, bool hideBadProjects = true)
        {
            return ListProjects(ticket, page, commentsAtPage, out res, out total, hideBadProjects, null);
        }
        #endregion
        /// <summary>
        /// Unlocks only when the fresh header reports LOCKED_OTHER. In every other case nothing
        /// changes, and Ok is returned whatever the outcome.
        /// </summary>
        public static ResultInfo UnlockProject(ITicket ticket, string projectPath)
        {
            using (var project = BelbevikProject.Create(projectPath, null, FileAccess.ReadWrite))
            {
                User user;
                var res = User.GetUser(out user, true, project.Params.bucketName);
                if (!res.IsSucceeded)
                    return res;
                Start(user, "unlock project", projectPath);

                // The project info cache is cleared first, so GetHeader does not reuse cached
                // project info when it reads the lock state.
                BelbevikProject.ClearProjectInfoCache();
                BelbevikProjectInfo header;
                var r = BelbevikProject.GetHeader(project.GetProjectReference(), out header);
                if (r.res == Result.LOCKED_OTHER)
                {
                    BelbevikProject.Unlock(project.Params.bucketName);
                }
                return ResultInfo.Ok;
            }
        }
        /// <summary>
        /// Unlocks by bucket name and returns Unlock's result. A LOCKED_OTHER result from GetUser
        /// does not stop the unlock.
        /// </summary>
        public static Result UnlockProject(string bucketName)
        {
            return Try(() =>
            {
                using (var project = RevisionControl.CreateProject(bucketName))
                {
                    User user;
                    var res = User.GetUser(null, out user, true, project.Params.bucketName);
                    if (res < 0 && res!= Result.LOCKED_OTHER)
                        return res;
                    return BelbevikProject.Unlock(bucketName);
                }
            }, "UnlockProject");
        }
        #endregion
        #region Members
        public static string StackTrace
        {
            get { return string.Empty; }
            internal set { stackTrace = value; }
        }
		/// <summary>
		/// Set by Checkin from its sendStats argument.
		/// </summary>
		internal static bool SendStatistics {get;set;}
        #endregion

        #region Private methods
        #region FinishingProject()
        /// <summary>
        /// Completes a commit by turning the remote header into the new revision and saving local
        /// params. It records the version, camera position and comments, stamps revision numbers on
        /// changed parts, and puts the header. Only after the header is written does it clear the
        /// incomplete and needCommit flags and write the project params.
        /// </summary>
        static Result FinishingProject(BelbevikProject project, int revision, BelbevikProjectInfo header, BelbevikProject.Changes changes, DateTime date, bool writeRemotedChunks, string comments, string userComment, BelbevikProgressArgs progress)
        {
            var strrevision = revision.ToString(CultureInfo.InvariantCulture);
            // Params.revision takes the new number first, so the settings and params written later
            // carry it.
            project.Params.revision = strrevision;

            /// store revisions of objects
            var revData = header.revision;
            // The saved project version and camera position come from the local project.
            revData.desc.projectVersion = getProjectVersionForSave(project);
            revData.desc.camPos = project.Params.campos;
            revData.description = comments;
            // preliminary revisions
            int oldVimedRevision = revData.desc.vimedRevision;
            // The previous per-part revisions are kept so that parts whose value is unset or not
            // synced can fall back to them.
            int oldSkyRevision = revData.desc.skyRevision;
            int oldWatermarkRevision = revData.desc.watermarkRevision;
            int oldSettingsRevision = revData.desc.settingsRevision;

            // Each flagged part stores its CRC in the header and takes the new revision number;
            // unflagged parts keep their current Params value. For example, committing revision 7
            // with only Sky flagged sets skyCRC and makes skyRevision 7, while vimedRevision stays
            // unchanged.
            if ((changes.flags & BelbevikProject.SceneChangedFlags.Vimed) != BelbevikProject.SceneChangedFlags.None)
            {
                revData.desc.vimedCRC = changes.vimedCRC;
                project.Params.vimedRevision = revision;
            }
            if ((changes.flags & BelbevikProject.SceneChangedFlags.Sky) != BelbevikProject.SceneChangedFlags.None)
            {
                revData.desc.skyCRC = changes.skyCRC;
                project.Params.skyRevision = revision;
            }
            if ((changes.flags & BelbevikProject.SceneChangedFlags.Watermark) != BelbevikProject.SceneChangedFlags.None)
            {
                revData.desc.watermarkCRC = changes.watermarkCRC;
                project.Params.watermarkRevision = revision;
            }
            if ((changes.flags & BelbevikProject.SceneChangedFlags.Settings) != BelbevikProject.SceneChangedFlags.None)
            {
                revData.desc.settingsCRC = changes.settingsCRC;
                project.Params.settingsRevision = revision;
            }
            if ((changes.flags & BelbevikProject.SceneChangedFlags.Viewer) != BelbevikProject.SceneChangedFlags.None)
            {
                project.Params.viewerRevision = revision;
            }
            // When UnityHelper.UnityRuntime is set, a negative part revision is replaced by the
            // value from the previous header.
            if (Amazon.Util.UnityHelper.UnityRuntime) {
				// if Vimed wasn't changed in actual revision then it's set to -1
                if (project.Params.vimedRevision < 0)
                {
                    project.Params.vimedRevision = oldVimedRevision;
                }
                if (project.Params.skyRevision < 0)
                {
                    project.Params.skyRevision = oldSkyRevision;
                }
                if (project.Params.watermarkRevision < 0)
                {
                    project.Params.watermarkRevision = oldWatermarkRevision;
                }
                if (project.Params.settingsRevision < 0)
                {
                    project.Params.settingsRevision = oldSettingsRevision;
                }
            }
            else
			{
                // Otherwise, with SyncVimed on, a change to the viewer alone also moves
                // vimedRevision to the new revision.
                if (project.Params.SyncVimed && (changes.flags & BelbevikProject.SceneChangedFlags.Vimed) == BelbevikProject.SceneChangedFlags.None
                    && (changes.flags & BelbevikProject.SceneChangedFlags.Viewer) != BelbevikProject.SceneChangedFlags.None)
                {
                    project.Params.vimedRevision = revision;
                }
            }

            // The header takes the vimed and sky revisions from Params only when SyncVimed is on;
            // otherwise the previous header values stay.
            revData.desc.vimedRevision = project.Params.SyncVimed ? project.Params.vimedRevision : oldVimedRevision;
            revData.desc.skyRevision = project.Params.SyncVimed ? project.Params.skyRevision : oldSkyRevision;
            revData.desc.watermarkRevision = project.Params.watermarkRevision;
            revData.desc.settingsRevision = project.Params.settingsRevision;
            revData.desc.viewerRevision = project.Params.viewerRevision;

            // PutProject passes false here, so that commit path does not write settings at this
            // point.
            if (writeRemotedChunks)
            {
                project.WriteSettings();
            }
            // Progress goes to 0.2 after params, 0.6 after async writes finish, 0.8 after the
            // header is put, and 1 at the end.
            progress.SetValue(0.20f);

            // reset remote data for first revision
            if (revision == 0)
            {
                // For the first revision, the header's bucket, creator and name are filled in from
                // the project and the current user.
                header.bucketName = project.Params.bucketName;
                header.creator = CurrentUser.Name;
                header.Name = project.Name;
            }
            if (project.IsOpened)
                revData.size = project.GetProjectSize();
            
            revData.number = revision;
            revData.desc.description = comments;
            revData.desc.userComment = userComment;

            // Pending async writes are finished before the header is put, so the header is
            // published only after them.
            S3Sample.FinishAsyncWriteTasks ();
            progress.SetValue (0.6f);

            // write
            var res = BelbevikProject.PutHeader(header, CurrentUser);
            progress.SetValue (0.8f);
            // If PutHeader fails, the method returns before the flags are cleared. The local
            // params therefore still show the project as incomplete or needing a commit.
            if (res<0)
                return res;
			project.Params.incompleted = false;
            project.Params.needCommit = false;

            // delete trash  clean resources for commited project
            project.Params.bucketNameBeforeDetaching = string.Empty;
            // Detaching bookkeeping is cleared, and the params are written with the commit date.
            project.Params.revisionBeforeDetaching = string.Empty;
            project.WriteProjectParams(CurrentUser.Name, date, true);
            progress.SetValue (1f);

            return Result.OK;
        }
        #endregion

        /// <summary>
        /// Returns the remote project table for a revision. An incomplete project gets an empty
        /// list and no remote read is made.
        /// </summary>
        static List<ProjectFile> getRemoteVimFiles(string remoteRevisionStr, bool incompleted)
        {
            List<ProjectFile> remote;

            if (incompleted)
                remote = new List<ProjectFile>();
            else {
                var date = new DateTime ();
                string resbucketName;
                RevisionDesc desc;
                string source_user;
                // Only the file list is used; the bucket name, description, user and date outputs
                // are discarded.
                remote = readRemoteProjectTable (remoteRevisionStr, out resbucketName, out desc, out source_user, ref date, false);
            }
            return remote;
        }

        static string extractName(string str, ralveto.Project.FileType type)
        {
            // File entries are JSON misc-file items, and their title is the name. All other types
            // go through ProjectFile.ExtractName.
            if (type == ralveto.Project.FileType.File) {
                var item = JsonMapper.ToObject<ralveto.Project.MiscFileItem>(str);
                return item.title;
            }
            return ProjectFile.ExtractName(str);

        }

        /// <summary>
        /// Commits local changes as the next revision. It checks the author, the local copy and the
        /// revision against S3Sample.RemoteHeader, turns changed entries into scene flags, uploads
        /// scenes, commits the other files, and then finishes the revision header. The scene result
        /// is returned, and resMiscFiles reports the misc-file result separately.
        /// </summary>
        static Result PutProject(BelbevikProject project, string userComments, DateTime projectDate, out Result resMiscFiles, BelbevikProgressArgs progress = null)
        {
            resMiscFiles = Result.NO_CHANGES;
            ErrorMessage = string.Empty;
            if (progress == null)
                progress = new BelbevikProgressArgs("PutProject");
            // A commit needs a named current user as the author.
            if (string.IsNullOrEmpty(CurrentUser.Name))
            {
                ErrorMessage = "No author";
                return Result.BAD_REQUEST;
            }
			if (project.Params.Empty)
            {
                ErrorMessage = "no local copy (possible no checkout called)";
                return Result.ERROR;
            }
            // prepare revision number
            int localRevision;
            // Params.revision must hold an integer string.
            if (!int.TryParse(project.Params.revision, out localRevision))
            {
                ErrorMessage += " No local revisionId";
                return Result.ERROR; // No local revisionId
            }
            var remoteHeader = null as BelbevikProjectInfo;
            // Only equal revision numbers can be committed. For example, with local 5, remote 6
            // returns ERROR, remote 4 returns BAD_REQUEST, and remote 5 goes on to commit.
            remoteHeader = S3Sample.RemoteHeader;
            // remote project is new
            if (remoteHeader.revision.number > localRevision)
            {
                return Result.ERROR;
            }
            if (Amazon.Util.UnityHelper.UnityRuntime)
            {
                // An empty remote version, or one below the local version, is taken as a scene
                // changed outside the producer.
                if (string.IsNullOrEmpty(remoteHeader.revision.desc.projectVersion)
                    || ralveto.ProjectParams.CompareVersions(remoteHeader.revision.desc.projectVersion, project.Params.version) < 0
                ) {
                    ErrorMessage = "Local scene was changed. Unable to sync. You must sync project in producer before.";
                    return Result.CONFLICT_LOCAL;
                }
            }
            // cleanup local copy needed
            if (remoteHeader.revision.number < localRevision)
            {
                ErrorMessage = string.Format("PutProject : local revision({0}) > remote revision({1}). Need to cleanup local copy", localRevision, remoteHeader.revision.number);
                return Result.BAD_REQUEST;
            }
            // finally, ready for producing Commit
            var changes = project.GetChanges (Belbevik.GetChanges);

            // Changes are keyed by entry name, such as "scene.vimed". The revision advances by one
            // unless the project is in cure mode or the previous commit was incomplete; in those
            // cases the same number is reused. For example, local 5 normally commits as 6, but an
            // incomplete project at 5 commits as 5 again.
            if (!project.cureMode && !project.Params.incompleted)
            {
                localRevision += 1;
            }

            var versionNumber = localRevision.ToString(CultureInfo.InvariantCulture);

            var resScenes = Result.NO_CHANGES;

            BelbevikProject.Changes flags = new BelbevikProject.Changes ();
            string skipInfo = string.Empty;
            // This is the share of progress for committing misc files. It grows to fill the bar
            // when no scene is committed.
            float scaleForCommitMisc = 0.2f;
			if (!Amazon.Util.UnityHelper.UnityRuntime) {

				/// calculate 'changes'
				if (changes.TryGetValue ("scene.vimed", out var localsScene)) {
					// With SyncVimed on, a vimed change is always flagged, and its CRC is parsed
					// from the second field of the first inserted entry; a failed parse leaves
					// vimedCRC at 0. With SyncVimed off, the entry is dropped and noted in
					// skipInfo.
					if (project.Params.SyncVimed) {
						/// force send vimedscene value
						flags.flags |= BelbevikProject.SceneChangedFlags.Vimed;
						string hash;
						ProjectFile.ExtractNameAndSecond (localsScene.inserted [0], out hash);
						long.TryParse (hash, out flags.vimedCRC);
					} else {
						changes.Remove ("scene.vimed");
						skipInfo = "; skipped vimed.";
					}
				}
				if (changes.TryGetValue (".scene/viewer/scene", out localsScene)) {
					flags.flags |= BelbevikProject.SceneChangedFlags.Viewer;
				}
				if (changes.TryGetValue (".sky/panorama", out localsScene)) {
					// Sky changes follow the same SyncVimed rule as vimed changes.
					if (project.Params.SyncVimed) {
						flags.flags |= BelbevikProject.SceneChangedFlags.Sky;
					} else {
						changes.Remove (".sky/panorama");
						skipInfo += "; skipped sky.";
					}
				}
				if (changes.TryGetValue ("watermark", out localsScene)) {
					flags.flags |= BelbevikProject.SceneChangedFlags.Watermark;
				}
				if (changes.TryGetValue (".vzr/settings", out localsScene)) {
					flags.flags |= BelbevikProject.SceneChangedFlags.Settings;
				}

                // Committing any scene flag needs Write access in the remote header. Without it,
                // every scene-type entry is removed from changes, so the misc-file commit does not
                // upload them either.
                if (flags.flags != BelbevikProject.SceneChangedFlags.None)		// scene files were changed
				{
                    if (remoteHeader.accessLevel < S3Sample.RightLevel.Write)
                    {       ///skip modifing scene
                        ErrorMessage = "Write changes skipped due insufficent access level";
                        Log.Write (ErrorMessage);

                        changes.Remove ("scene.vimed");
                        changes.Remove (".scene/viewer/scene");
                        changes.Remove (".sky/panorama");
                        changes.Remove ("watermark");
                        changes.Remove (".vzr/settings");
                        resScenes = Result.NO_CHANGES;
                    }
                    else {
                        // PutScene takes flags by ref and may change them. Settings are written
                        // only when it returns OK.
                        resScenes = project.PutScene(ref flags, DateTime.Now, localRevision, null, progress.Child(0.75f, "putscenes", 1f));
                        if (resScenes == Result.OK)
                        {
                            project.WriteSettings();
                        }
                    }
				}

                /// do not commit the sceneFile.
                if (resScenes == Result.NO_CHANGES)
				{
                    // When no scene is committed, misc files get the progress up to 0.95. For
                    // example, progress at 0.1 leaves 0.85 for them. The viewer entry and the
                    // flags are cleared.
                    scaleForCommitMisc = 0.95f - progress.Value;
                    changes.Remove(".scene/viewer/scene");
                    flags.flags = BelbevikProject.SceneChangedFlags.None;
                }
                if (resScenes != Result.OK && resScenes != Result.NO_CHANGES)
                {
                    return resScenes;
                }

                // A changed camera position alone makes a revision. Campos is flagged, a
                // placeholder ".campos" entry is added, and NO_CHANGES becomes OK so that
                // FinishingProject runs.
                if (S3Sample.RemoteHeader.revision.desc.camPos != project.Params.campos)
                {
                    flags.flags |= BelbevikProject.SceneChangedFlags.Campos;
                    changes.Add(".campos", null);
                    if (resScenes == Result.NO_CHANGES)
                        resScenes = Result.OK;
                }
			}
			else
            {
                /// skip scene in viewerABS
                changes.Remove(".scene/viewer/scene");
            }
            // LogStopwatch times the misc-file commit and records its result text.
            using (var mf_sw = new ralveto.Utils.LogStopwatch("CommitMiscFiles")) {
                resMiscFiles = project.CommitMiscFiles(changes, progress.Child(scaleForCommitMisc, "commitmiscfiles", 1f));
                mf_sw.ExtInfo = "res = " + resMiscFiles;
            }
            if (resMiscFiles != Result.OK && resMiscFiles != Result.NO_CHANGES)
            {
                return resMiscFiles;
            }

            // When only misc files changed, no revision header is written, but the local params
            // are still saved with projectDate.
            if (resMiscFiles != Result.NO_CHANGES && resScenes == Result.NO_CHANGES)
                project.WriteProjectParams(CurrentUser.Name, projectDate, false);

            // A revision is finished only when scenes or the camera produced changes. Its comments
            // are built from the change list, with the skip notes added at the end.
            if (resScenes != Result.NO_CHANGES)
            {
                // calculate commit comments
                var comments = string.Empty;
                buildComments(ref comments, changes);
                comments += skipInfo;
                var ff = FinishingProject(project, localRevision, S3Sample.RemoteHeader, flags, projectDate, false, comments, userComments, progress.Child(0.05f, null, 1f));
                if (ff < 0)
                {
                    return ff;
                }
            }
            S3Sample.FinishAsyncWriteTasks(); // wait for async writes
            progress.SetValue(1f);
            return resScenes;
        }

        static void AddStatsEvent(string bucketName, string @event)
        {
        }

		/// <summary>
		/// return scales of operations: get remote table; commit
		/// </summary>
		/// <returns> <c>true</c>, if sync progress scales was gotten, <c>false</c> otherwise.</returns>
		/// <param name="projectPath">source file path for check</param>
		/// <param name="updateScale">scale of operation update after finish</param>
		/// <param name="commitScale">scale of operation's commit after finish</param>
		static bool getSyncProgressScales(string projectPath, out float updateScale, out float commitScale)
		{
            // A missing file, or any error while checking for it, counts as a first sync. The
            // update then gets the whole bar (1 and 0); otherwise update and commit get 0.5 each.
            bool firstTime = true;
            try {
                firstTime = !File.Exists(projectPath);
            }
            catch {
                firstTime = true;
            }
            if(firstTime)
            {
				updateScale = 1f;
				commitScale = 0f;
			} else {
				updateScale = commitScale = 0.5f;
			}
            return firstTime;
        }
        static Result MiscFilesDiff(int revA, int revB, IDictionary<string, ralveto.difference.Changes> categoryMap)
        {
            return Result.OK;
        }
        /// <summary>
        /// Reads the project tables of both revisions, and for each changed scene compares the two
        /// revisions' vim tables chunk by chunk. Chunk changes are stored under
        /// "scenes.&lt;scene&gt;.&lt;chunk key&gt;", and the table-level changes under "scenes.".
        /// </summary>
        static Result ScenesDiff(BelbevikProject project, int revA, int revB, ref IDictionary<string, ralveto.difference.Changes> categoryMap)
        {
            string resbucketName;
            var date = new DateTime ();
            RevisionDesc revAdesc;
            string user_source;
            var revAremote = readRemoteProjectTable(revA.ToString(CultureInfo.InvariantCulture), out resbucketName, out revAdesc, out user_source, ref date, false);
            RevisionDesc revBdesc;
            var revBremote = readRemoteProjectTable(revB.ToString(CultureInfo.InvariantCulture), out resbucketName, out revBdesc, out user_source, ref date, false);

            var projChanges = Belbevik.GetChanges(revAremote, revBremote);
            List<string> added, changed, deleted;
            var l = new List<string>();
            // If GetLists returns false, there are no table differences and nothing is added to
            // the map.
            if (!projChanges.GetLists(out added, out changed, out deleted, out l, new VimItemCompare(), null))
                return Result.NO_CHANGES;

            const string catScenesTag = "scenes.";

            var updateProgress = new BelbevikProgressArgs("ScenesDiff"); // for skipping updated scene only
            // 1) Changed Scenes
            foreach (var vimName in changed) {
                string fPath;
                // The scene name is the first part of the entry. For example, a scene "Hall" gives
                // the path "Hall/vimTable" and the tag "scenes.Hall.".
                var sceneName = ProjectFile.ExtractNameAndSecond(vimName, out fPath);
                var vt_path_name = sceneName + "/vimTable";
                var sceneMemory = new List<string>();
                var sceneCatTag = catScenesTag + sceneName + '.';

                string remoteTagA = null;
                string remoteTagB = null;
                // Both revisions' vim tables are fetched with one shared progress object.
                var remA = BelbevikProject.getRemoteVimTable (vt_path_name, revA, 0, ref remoteTagA, updateProgress);
                var remB = BelbevikProject.getRemoteVimTable (vt_path_name, revB, 0, ref remoteTagB, updateProgress);
                IDictionary<string, ralveto.difference.Changes> sceneMap;
                Belbevik.GetChangedChunks (remA, remB, false, out sceneMap, null);
                // Assigning through the indexer replaces any existing key instead of throwing.
                if (sceneMap != null)
                    foreach (var kv in sceneMap)
                        categoryMap[sceneCatTag + kv.Key] = kv.Value;
            }
            // add root!!
            categoryMap.Add(catScenesTag, projChanges);
            return Result.OK;
        }
        #endregion

	}

}
